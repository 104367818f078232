/*
 * Draws world-anchored HUD markers from pooled icon-and-label objects. Each tick BuildContext
 * fills one shared HudContext, or returns null when the map, a window, hidden HUD or death should
 * hide every marker. TrackedPins, TempMarks and TeamHud then call Add during Collect, and each Add
 * claims the next pooled marker. Markers left unclaimed are deactivated afterwards. Two persistent
 * canvases exist: a screen overlay, and a camera-space canvas whose plane sits 0.35 units farther
 * from the camera than the player. With BehindPlayer on, that second canvas receives markers
 * overlapping the player's screen rectangle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Icons
{
    // Общий контекст одного тика: камера и игрок считаются один раз на все источники маркеров
    internal sealed class HudContext
    {
        public Camera Cam;
        public Player Player;
        public Vector3 PlayerPos;
        public Rect PlayerRect;
        /// <summary>
        /// When false, PlayerRect is not valid and no marker goes to the depth canvas.
        /// </summary>
        public bool HasPlayerRect;
    }

    internal static class HudMarkers
    {
        /// <summary>
        /// One instance reused every tick, so anything holding it sees values overwritten on the
        /// next tick.
        /// </summary>
        private static readonly HudContext Shared = new HudContext();

        private sealed class Marker
        {
            public RectTransform Rt;
            public Image Icon;
            public Text Label;
            public Outline Outline;
            public string LastLabel;
        }

        private static GameObject overlayGo;
        private static RectTransform overlayRoot;
        private static GameObject depthGo;
        private static Canvas depthCanvas;
        private static RectTransform depthRoot;

        private static readonly List<Marker> Pool = new List<Marker>();
        /// <summary>
        /// Count of pooled markers claimed this tick; Add increments it and Tick hides everything
        /// from this index on.
        /// </summary>
        private static int used;

        /// <summary>
        /// Null whenever BuildContext rejected the frame.
        /// </summary>
        internal static HudContext Ctx;

        internal static void Tick()
        {
            Ctx = BuildContext();
            if (Ctx == null) { HideFrom(0); return; }

            EnsureCanvas();

            if (Plugin.BehindPlayer.Value)
            {
                Camera cam = Ctx.Cam;
                depthCanvas.worldCamera = cam;
                // E.g. a player 8 units ahead gives a plane distance of 8.35, kept between near
                // plane plus 0.05 and far plane minus 1.
                depthCanvas.planeDistance = Mathf.Clamp(
                    cam.transform.InverseTransformPoint(Ctx.PlayerPos).z + 0.35f,
                    cam.nearClipPlane + 0.05f, cam.farClipPlane - 1f);
            }

            // Reset before the sources run, so pool indices are reassigned from zero each tick.
            used = 0;
            TrackedPins.Collect(Ctx);
            TempMarks.Collect(Ctx);
            TeamHud.Collect(Ctx);

            HideFrom(used);
        }

        // Карта, скрытый HUD, смерть, открытое окно — маркеры не рисуем
        private static HudContext BuildContext()
        {
            Player player = Player.m_localPlayer;
            Camera cam = Camera.main;
            if (player == null || cam == null) return null;

            if (MapAccess.IsMapOpen() || MapAccess.HudHiddenByUser() || player.IsDead() || MapAccess.AnyWindowOpen())
                return null;

            HudContext c = Shared;
            c.Cam = cam;
            c.Player = player;
            c.PlayerPos = player.transform.position;
            c.HasPlayerRect = PlayerScreenRect(cam, c.PlayerPos, out c.PlayerRect);
            return c;
        }

        // Экранный прямоугольник персонажа для слоя «за игроком»: от ног до макушки с запасом
        private static bool PlayerScreenRect(Camera cam, Vector3 playerPos, out Rect rect)
        {
            rect = default;
            Vector3 feet = cam.WorldToScreenPoint(playerPos);
            // Takes 2.1 units above the feet as the head; a z of 0.1 or less means behind or too
            // close to the camera, so no rectangle.
            Vector3 head = cam.WorldToScreenPoint(playerPos + Vector3.up * 2.1f);
            if (feet.z <= 0.1f || head.z <= 0.1f) return false;

            float h = Mathf.Abs(head.y - feet.y);
            // Width is 60% of height, at least 20 pixels, with 10% vertical margin; e.g. height
            // 200 gives a 120 by 240 rectangle.
            float w = Mathf.Max(h * 0.6f, 20f);
            rect = Rect.MinMaxRect(feet.x - w * 0.5f, Mathf.Min(feet.y, head.y) - h * 0.1f,
                feet.x + w * 0.5f, Mathf.Max(feet.y, head.y) + h * 0.1f);
            return true;
        }

        // Холст, переживающий смену сцены
        private static GameObject NewCanvas(string name, RenderMode mode, out Canvas canvas)
        {
            GameObject go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = mode;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            // Constant pixel size with factor 1 keeps marker positions and sizes in screen pixels.
            scaler.scaleFactor = 1f;
            return go;
        }

        private static void EnsureCanvas()
        {
            // Also true after Unity destroyed the old object, which makes both canvases be
            // rebuilt.
            if (overlayGo != null) return;
            overlayGo = NewCanvas("Icons_HudMarkers", RenderMode.ScreenSpaceOverlay, out _);
            overlayRoot = (RectTransform)overlayGo.transform;
            depthGo = NewCanvas("Icons_HudMarkers_Depth", RenderMode.ScreenSpaceCamera, out depthCanvas);
            depthRoot = (RectTransform)depthGo.transform;
            Pool.Clear(); // Старые маркеры могли умереть вместе с прежним холстом
        }

        // Ленивый пул: маркеры создаются по мере надобности
        private static Marker Get(int index)
        {
            while (Pool.Count <= index) Pool.Add(Create());
            // E.g. Get(3) on an empty pool creates four markers.
            return Pool[index];
        }

        private static Marker Create()
        {
            GameObject go = new GameObject("Marker", typeof(RectTransform), typeof(Image));
            // Every new marker starts under the overlay; Add reparents it when needed.
            go.transform.SetParent(overlayRoot, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            // Anchored to the parent's bottom-left corner, so anchoredPosition is measured from
            // there.
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            Image icon = go.GetComponent<Image>();
            icon.raycastTarget = false;
            // Сохраняем пропорции спрайта
            icon.preserveAspect = true;

            Text label = UiUtil.MakeText(go.transform, "Label", "", 13, TextAnchor.UpperCenter, Color.white);
            RectTransform lrt = label.rectTransform;
            lrt.anchorMin = new Vector2(0.5f, 0f);
            lrt.anchorMax = new Vector2(0.5f, 0f);
            lrt.pivot = new Vector2(0.5f, 1f);
            lrt.sizeDelta = new Vector2(260f, 20f);
            // Top-centre pivot at the icon's bottom edge hangs the label 2 pixels below the icon.
            lrt.anchoredPosition = new Vector2(0f, -2f);
            Outline outline = UiUtil.AddOutline(label);

            return new Marker { Rt = rt, Icon = icon, Label = label, Outline = outline };
        }

        private static void HideFrom(int from)
        {
            for (int i = from; i < Pool.Count; i++)
            {
                GameObject go = Pool[i].Rt.gameObject;
                // The activeSelf check avoids redundant SetActive calls.
                if (go.activeSelf) go.SetActive(false);
            }
        }

        // clamp — маркер, у которого ориентир уже не показать: не пропадает, а прижимается к своему краю (тиммейт за холмом)
        internal static void Add(HudContext c, Sprite icon, Color color, float size,
            Vector3 world, string label, bool clamp)
        {
            if (icon == null) return;

            bool hasLabel = !string.IsNullOrEmpty(label);
            Vector2 sc = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // Margin from the screen edge is half the icon plus 28 pixels with a label or 6
            // without; e.g. 1920x1080, size 32 and a label give pad 44, mx 916, my 496.
            float pad = size * 0.5f + (hasLabel ? 28f : 6f);
            float mx = Mathf.Max(1f, sc.x - pad);
            float my = Mathf.Max(1f, sc.y - pad);
            // A position that cannot be shown returns before any marker is claimed.
            if (!UiUtil.ProjectToScreen(c.Cam, world, mx, my, clamp, out Vector2 pos)) return;

            // Extended 22 pixels downward for the label so the overlap test with the player
            // includes it.
            Rect screenRect = Rect.MinMaxRect(
                pos.x - size * 0.5f, pos.y - size * 0.5f - (hasLabel ? 22f : 0f),
                pos.x + size * 0.5f, pos.y + size * 0.5f);

            Marker m = Get(used++);
            if (!m.Rt.gameObject.activeSelf) m.Rt.gameObject.SetActive(true);

            // The depth canvas is used only when BehindPlayer is on, the player rectangle is valid
            // and it overlaps this marker.
            RectTransform parent = Plugin.BehindPlayer.Value && c.HasPlayerRect
                                   && c.PlayerRect.Overlaps(screenRect) ? depthRoot : overlayRoot;
            if (m.Rt.parent != parent) m.Rt.SetParent(parent, false);

            m.Rt.anchoredPosition = pos;
            m.Rt.sizeDelta = new Vector2(size, size);
            // Sprite and label are assigned only on change, so unchanged markers do not rebuild
            // their graphics.
            if (m.Icon.sprite != icon) m.Icon.sprite = icon;
            m.Icon.color = color;

            string text = hasLabel ? label : "";
            if (m.LastLabel != text)
            {
                m.LastLabel = text;
                m.Label.text = text;
            }
            // Label and outline follow the icon's alpha, so fading the icon fades its text too.
            m.Label.color = new Color(1f, 1f, 1f, color.a);
            m.Outline.effectColor = new Color(0f, 0f, 0f, color.a);
        }
    }
}
