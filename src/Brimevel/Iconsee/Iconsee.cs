/*
 * Draws icons on screen for world positions each frame from a reusable pool of UI markers. It also
 * adds a main-menu toggle that stops the startup cinematic, and offers reflection helpers for the
 * minimap and HUD. Tick fills a shared context from the local player and main camera and resets
 * the pool counter. The three collectors then call Add, and any pool entries they did not claim
 * are hidden. Add projects a world point and places its marker on an overlay canvas, or on a
 * camera-space canvas set behind the player when the option is on and the marker overlaps the
 * player's screen box. MapAccess reads private Minimap and Hud fields and stores each image's
 * original look before recolouring, so it can be restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Brimevel.Iconsee
{
    /// <summary>
    /// Per-frame snapshot handed to the collectors. BuildContext refills one shared instance every
    /// frame, so its values change on the next Tick.
    /// </summary>
    internal sealed class HudContext
    {
        public Camera Cam;
        public Player Player;
        public Vector3 PlayerPos;
        /// <summary>
        /// Screen-pixel box around the character; only meaningful while HasPlayerRect is true.
        /// </summary>
        public Rect PlayerRect;
        public bool HasPlayerRect;
    }

    internal static class HudMarkers
    {
        /// <summary>
        /// One pooled icon with its label. LastLabel caches the shown text so Text.text is assigned
        /// only when the string changes.
        /// </summary>
        private sealed class Marker
        {
            public RectTransform Rt;
            public Image Icon;
            public Text Label;
            public Outline Outline;
            public string LastLabel;
        }

        /// <summary>
        /// Reused by every BuildContext call instead of allocating a new context per frame.
        /// </summary>
        private static readonly HudContext Shared = new HudContext();
        /// <summary>
        /// Grows on demand and is only cleared when the canvases are rebuilt; entries at indexes
        /// below used are the ones shown this frame.
        /// </summary>
        private static readonly List<Marker> Pool = new List<Marker>();
        private static GameObject overlayGo;
        private static RectTransform overlayRoot;
        private static GameObject depthGo;
        private static Canvas depthCanvas;
        private static RectTransform depthRoot;
        /// <summary>
        /// Number of pool entries claimed so far this frame; Add increments it and Tick hides
        /// everything from this index on.
        /// </summary>
        private static int used;

        /// <summary>
        /// Null on frames where markers must not be drawn; otherwise points at Shared.
        /// </summary>
        internal static HudContext Ctx;

        /// <summary>
        /// Must run once per frame. Collectors rely on used being reset to zero before they add
        /// markers, and HideFrom must run after them so leftovers from the previous frame
        /// disappear.
        /// </summary>
        internal static void Tick()
        {
            Ctx = BuildContext();
            if (Ctx == null)
            {
                // No context means nothing should show, so every pooled marker is deactivated.
                HideFrom(0);
                return;
            }

            EnsureCanvas();
            if (Plugin.BehindPlayer.Value)
            {
                Camera cam = Ctx.Cam;
                // The z of the player in camera space is the distance in front of the camera along
                // its view axis.
                float depth = cam.transform.InverseTransformPoint(Ctx.PlayerPos).z;
                depthCanvas.worldCamera = cam;
                // Places the camera-space canvas 0.35 units beyond the player's depth along the
                // camera's forward axis, so markers parented to it render behind the character.
                // The clamp keeps the plane inside the camera's clip range; at 10 units deep it
                // sits at 10.35.
                depthCanvas.planeDistance = Mathf.Clamp(depth + 0.35f, cam.nearClipPlane + 0.05f, cam.farClipPlane - 1f);
            }

            used = 0;
            TrackedPins.Collect(Ctx);
            TempMarks.Collect(Ctx);
            TeamHud.Collect(Ctx);
            HideFrom(used);
        }

        /// <summary>
        /// Returns null when there is no local player or main camera, the large map is open, the
        /// user hid the HUD, the player is dead or an inventory, menu, store or text-input window
        /// is open.
        /// </summary>
        private static HudContext BuildContext()
        {
            Player player = Player.m_localPlayer;
            Camera cam = Camera.main;
            if (player == null || cam == null) return null;
            if (MapAccess.IsMapOpen() || MapAccess.HudHiddenByUser() || player.IsDead()
                || MapAccess.AnyWindowOpen())
                return null;

            HudContext ctx = Shared;
            ctx.Cam = cam;
            ctx.Player = player;
            ctx.PlayerPos = player.transform.position;
            // Writes straight into the shared context's field; PlayerRect is left as default when
            // the player is off-screen.
            ctx.HasPlayerRect = PlayerScreenRect(cam, ctx.PlayerPos, out ctx.PlayerRect);
            return ctx;
        }

        /// <summary>
        /// Builds a box from the feet to 2.1 units above them, 60% as wide as tall (at least 20 px)
        /// and padded 10% vertically. With the foot at (500,300) and head at (500,500): height 200,
        /// width 120, giving x 440–560 and y 280–520. Returns false when either point is behind or
        /// within 0.1 of the camera.
        /// </summary>
        private static bool PlayerScreenRect(Camera cam, Vector3 playerPos, out Rect rect)
        {
            rect = default;
            Vector3 foot = cam.WorldToScreenPoint(playerPos);
            Vector3 head = cam.WorldToScreenPoint(playerPos + Vector3.up * 2.1f);
            if (foot.z <= 0.1f || head.z <= 0.1f) return false;

            float height = Mathf.Abs(head.y - foot.y);
            float width = Mathf.Max(height * 0.6f, 20f);
            rect = Rect.MinMaxRect(foot.x - width * 0.5f, Mathf.Min(foot.y, head.y) - height * 0.1f,
                                   foot.x + width * 0.5f, Mathf.Max(foot.y, head.y) + height * 0.1f);
            return true;
        }

        /// <summary>
        /// The object survives scene loads, and constant pixel size at scale 1 makes sizes and
        /// positions equal to screen pixels.
        /// </summary>
        private static GameObject NewCanvas(string name, RenderMode mode, out Canvas canvas)
        {
            GameObject go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = mode;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;
            return go;
        }

        /// <summary>
        /// Runs every Tick but only builds once, while the overlay object exists. If Unity has
        /// destroyed it, the null check is true and both canvases are made again. The pool is
        /// cleared because its markers belonged to the old canvases.
        /// </summary>
        private static void EnsureCanvas()
        {
            if (overlayGo != null) return;
            overlayGo = NewCanvas("Icons_HudMarkers", RenderMode.ScreenSpaceOverlay, out Canvas canvas);
            overlayRoot = (RectTransform)overlayGo.transform;
            depthGo = NewCanvas("Icons_HudMarkers_Depth", RenderMode.ScreenSpaceCamera, out depthCanvas);
            depthRoot = (RectTransform)depthGo.transform;
            Pool.Clear();
        }

        /// <summary>
        /// Fills the pool up to the requested index, so indexes must be claimed in order starting
        /// from zero.
        /// </summary>
        private static Marker Get(int index)
        {
            while (Pool.Count <= index) Pool.Add(Create());
            return Pool[index];
        }

        /// <summary>
        /// Bottom-left anchors make anchoredPosition equal the screen position in pixels. The
        /// label's top edge hangs 2 px below the icon's bottom centre in a 260×20 box.
        /// </summary>
        private static Marker Create()
        {
            GameObject go = new GameObject("Marker", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(overlayRoot, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            Image image = go.GetComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;

            Text label = UiUtil.MakeText(go.transform, "Label", "", 13, TextAnchor.UpperCenter, Color.white);
            RectTransform lrt = label.rectTransform;
            lrt.anchorMin = new Vector2(0.5f, 0f);
            lrt.anchorMax = new Vector2(0.5f, 0f);
            lrt.pivot = new Vector2(0.5f, 1f);
            lrt.sizeDelta = new Vector2(260f, 20f);
            lrt.anchoredPosition = new Vector2(0f, -2f);
            Outline outline = UiUtil.AddOutline(label);

            return new Marker { Rt = rt, Icon = image, Label = label, Outline = outline };
        }

        /// <summary>
        /// Only calls SetActive on markers that are active, to avoid redundant state changes every
        /// frame.
        /// </summary>
        private static void HideFrom(int from)
        {
            for (int i = from; i < Pool.Count; i++)
            {
                GameObject go = Pool[i].Rt.gameObject;
                if (go.activeSelf) go.SetActive(false);
            }
        }

        /// <summary>
        /// Does nothing for a null icon or when ProjectToScreen rejects the point, and no pool
        /// entry is claimed then. The half-extents shrink by half the icon plus a margin (28 px
        /// with a label, 6 px without). On 1920×1080 with size 32 and a label, pad is 44, so hx is
        /// 916 and hy is 496.
        /// </summary>
        internal static void Add(HudContext c, Sprite icon, Color color, float size, Vector3 world, string label, bool clamp)
        {
            if (icon == null) return;
            bool hasLabel = !string.IsNullOrEmpty(label);

            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float pad = size * 0.5f + (hasLabel ? 28f : 6f);
            float hx = Mathf.Max(1f, center.x - pad);
            float hy = Mathf.Max(1f, center.y - pad);
            if (!UiUtil.ProjectToScreen(c.Cam, world, hx, hy, clamp, out Vector2 pos)) return;

            // The icon's screen box, extended 22 px downward for the label, is used only for the
            // overlap test against the player box.
            Rect rect = Rect.MinMaxRect(pos.x - size * 0.5f, pos.y - size * 0.5f - (hasLabel ? 22f : 0f),
                                        pos.x + size * 0.5f, pos.y + size * 0.5f);
            Marker m = Get(used++);
            if (!m.Rt.gameObject.activeSelf) m.Rt.gameObject.SetActive(true);

            // Markers move to the camera-space canvas only when the option is on, the player box
            // is known and the two boxes overlap; otherwise they stay on the overlay.
            RectTransform parent = Plugin.BehindPlayer.Value && c.HasPlayerRect && c.PlayerRect.Overlaps(rect)
                ? depthRoot : overlayRoot;
            // Reparenting with false keeps local values, which the following lines overwrite
            // anyway; skipped when the parent is unchanged.
            if (m.Rt.parent != parent) m.Rt.SetParent(parent, false);

            m.Rt.anchoredPosition = pos;
            m.Rt.sizeDelta = new Vector2(size, size);
            if (m.Icon.sprite != icon) m.Icon.sprite = icon;
            m.Icon.color = color;

            string text = hasLabel ? label : "";
            if (m.LastLabel != text) { m.LastLabel = text; m.Label.text = text; }
            // Label and outline always take the icon's alpha so all three fade together, while the
            // label stays white.
            m.Label.color = new Color(1f, 1f, 1f, color.a);
            m.Outline.effectColor = new Color(0f, 0f, 0f, color.a);
        }
    }

    /// <summary>
    /// Clones an existing main-menu button, found by its label, places it first among its siblings
    /// and rewires it to flip the SkipIntro setting.
    /// </summary>
    internal static class IntroButton
    {
        private static GameObject buttonObject;
        private static TMP_Text buttonText;

        internal static void Create(FejdStartup startup)
        {
            if (startup == null) return;
            try
            {
                // Creates the button only once; it is rebuilt only after Unity destroys the clone.
                if (buttonObject != null) return;
                GameObject mainMenu = startup.m_mainMenu;
                if (mainMenu == null) { Plugin.Log.LogWarning("Icons: m_mainMenu не найден."); return; }

                Button sourceButton = FindSourceButton(mainMenu);
                if (sourceButton == null) { Plugin.Log.LogWarning("Icons: не удалось найти кнопку для копирования."); return; }

                buttonObject = UnityEngine.Object.Instantiate(sourceButton.gameObject, sourceButton.transform.parent);
                buttonObject.name = "Icons_IntroButton";
                buttonObject.transform.SetSiblingIndex(0);

                // Instantiate copies the source's event entries and click listeners. Clearing the
                // triggers and replacing onClick leaves the toggle as the clone's only action.
                EventTrigger trigger = buttonObject.GetComponent<EventTrigger>();
                if (trigger != null) trigger.triggers.Clear();

                Button button = buttonObject.GetComponent<Button>();
                if (button != null)
                {
                    button.onClick = new Button.ButtonClickedEvent();
                    button.onClick.AddListener(ToggleIntro);
                }

                buttonText = buttonObject.GetComponentInChildren<TMP_Text>(true);
                // Returning here leaves the clone with the source's text, though clicks still
                // toggle the setting.
                if (buttonText == null) { Plugin.Log.LogWarning("Icons: у скопированной кнопки не найден TMP_Text."); return; }

                buttonText.text = GetIntroText();
                UpdateVisual();
            }
            catch (Exception e)
            {
                Plugin.ReportOnce("IntroButton", e);
            }
        }

        /// <summary>
        /// Searches inactive buttons too and matches the trimmed label ignoring case; returns null
        /// when no button carries that text.
        /// </summary>
        private static Button FindSourceButton(GameObject mainMenu)
        {
            foreach (Button button in mainMenu.GetComponentsInChildren<Button>(true))
            {
                if (button == null) continue;
                TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
                if (text == null) continue;
                if (text.text.Trim().Equals("Show player.log", StringComparison.OrdinalIgnoreCase))
                    return button;
            }

            return null;
        }

        private static void ToggleIntro()
        {
            Plugin.SkipIntro.Value = !Plugin.SkipIntro.Value;
            UpdateVisual();
        }

        /// <summary>
        /// Grey text marks the intro as skipped, white means it plays.
        /// </summary>
        private static void UpdateVisual()
        {
            if (buttonText == null) return;
            buttonText.text = GetIntroText();
            if (Plugin.SkipIntro.Value)
                buttonText.color = new Color(0.45f, 0.45f, 0.45f, 1f);
            else
                buttonText.color = Color.white;
        }

        /// <summary>
        /// Falls back to the English label when there is no localization instance, the language
        /// differs or the lookup throws.
        /// </summary>
        private static string GetIntroText()
        {
            try
            {
                if (Localization.instance != null && Localization.instance.GetSelectedLanguage().Equals("Russian", StringComparison.OrdinalIgnoreCase))
                    return "ИНТРО";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Icons: не удалось определить язык: " + e.Message);
            }
            return "INTRO";
        }
    }

    internal static class IntroSkip
    {
        /// <summary>
        /// Only ever clears the startup flag; with SkipIntro off it leaves the cinematics manager
        /// untouched.
        /// </summary>
        internal static void Apply(FejdStartup instance)
        {
            if (!Plugin.SkipIntro.Value || instance == null) return;
            try
            {
                CinematicsManager cm = CinematicsManager.s_instance;
                if (cm == null) { Plugin.Log.LogWarning("Icons: CinematicsManager не найден."); return; }

                cm.m_introOnStartup = false;
            }
            catch (Exception e)
            {
                Plugin.ReportOnce("IntroSkip", e);
            }
        }
    }

    internal static class MapAccess
    {
        /// <summary>
        /// Resolved once when the type is first used; any field that cannot be found stays null,
        /// and each accessor checks for that.
        /// </summary>
        private static readonly FieldInfo FPins = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo FLargeRoot = AccessTools.Field(typeof(Minimap), "m_largeRoot");
        private static readonly FieldInfo FSmallRoot = AccessTools.Field(typeof(Minimap), "m_smallRoot");
        private static readonly FieldInfo FSelectedType = AccessTools.Field(typeof(Minimap), "m_selectedType");
        private static readonly FieldInfo FUserHidden = AccessTools.Field(typeof(Hud), "m_userHidden");

        private static readonly string[] MarkerNames =
        {
            "m_smallMarker",
            "m_largeMarker",
            "m_smallShipMarker",
            "m_largeShipMarker"
        };

        /// <summary>
        /// Marker fields that cannot be found are dropped, so this array can hold fewer than four
        /// entries.
        /// </summary>
        private static readonly FieldInfo[] FMarkers = BuildMarkerFields();

        private static FieldInfo[] BuildMarkerFields()
        {
            List<FieldInfo> list = new List<FieldInfo>();
            foreach (string name in MarkerNames)
            {
                FieldInfo f = AccessTools.Field(typeof(Minimap), name);
                if (f != null) list.Add(f);
            }

            return list.ToArray();
        }

        internal static void CheckFields()
        {
            Warn(FPins, "Minimap.m_pins");
            Warn(FLargeRoot, "Minimap.m_largeRoot");
            Warn(FSmallRoot, "Minimap.m_smallRoot");
            Warn(FSelectedType, "Minimap.m_selectedType");
            // Fewer than two entries means at least one marker field is missing.
            if (FMarkers.Length < 2) Plugin.Log.LogWarning(Loc.T("log.fieldMissing") + "Minimap.m_smallMarker/m_largeMarker");
        }

        private static void Warn(FieldInfo f, string name)
        {
            if (f == null) Plugin.Log.LogWarning(Loc.T("log.fieldMissing") + name);
        }

        /// <summary>
        /// Returns the minimap's own list, not a copy, so changes to it affect the minimap
        /// directly.
        /// </summary>
        internal static List<Minimap.PinData> Pins()
        {
            Minimap m = Minimap.instance;
            if (m == null || FPins == null) return null;
            return FPins.GetValue(m) as List<Minimap.PinData>;
        }

        internal static GameObject LargeRoot()
        {
            Minimap m = Minimap.instance;
            if (m == null || FLargeRoot == null) return null;
            return FLargeRoot.GetValue(m) as GameObject;
        }

        internal static GameObject SmallRoot()
        {
            Minimap m = Minimap.instance;
            if (m == null || FSmallRoot == null) return null;
            return FSmallRoot.GetValue(m) as GameObject;
        }

        internal static bool IsMapOpen()
        {
            GameObject go = LargeRoot();
            return go != null && go.activeInHierarchy;
        }

        /// <summary>
        /// Icon3 is returned when the minimap or field is missing or the value is not a PinType.
        /// </summary>
        internal static Minimap.PinType SelectedPinType()
        {
            Minimap m = Minimap.instance;
            if (m != null && FSelectedType != null)
            {
                object v = FSelectedType.GetValue(m);
                if (v is Minimap.PinType) return (Minimap.PinType)v;
            }

            return Minimap.PinType.Icon3;
        }

        /// <summary>
        /// Accepts the measured rect only within plausible minimap sizes. Otherwise it falls back
        /// to a 250-unit square in the top-right corner, scaled to a 1080-pixel height with a
        /// 12-unit margin; at 1920×1080 that is x 1658–1908, y 818–1068.
        /// </summary>
        internal static Rect SmallMapScreenRect()
        {
            GameObject go = SmallRoot();
            RectTransform rt = go != null ? go.transform as RectTransform : null;
            if (rt != null)
            {
                Rect r = UiUtil.ScreenRect(rt);
                if (r.width > 40f && r.height > 40f && r.width < Screen.width * 0.5f && r.height < Screen.height * 0.6f)
                    return r;
            }

            float s = Screen.height / 1080f;
            float cx = Screen.width - 12f * s;
            float cy = Screen.height - 12f * s;
            return Rect.MinMaxRect(cx - 250f * s, cy - 250f * s, cx, cy);
        }

        /// <summary>
        /// Handles the field being either static or per-instance, and returns false whenever its
        /// value cannot be read as a bool.
        /// </summary>
        internal static bool HudHiddenByUser()
        {
            if (FUserHidden == null) return false;
            object instance = null;
            if (!FUserHidden.IsStatic)
            {
                if (Hud.instance == null) return false;
                instance = Hud.instance;
            }

            object v = FUserHidden.GetValue(instance);
            return v is bool && (bool)v;
        }

        internal static bool AnyWindowOpen()
        {
            return InventoryGui.IsVisible() || Menu.IsVisible() ||
                   StoreGui.IsVisible() || TextInput.IsVisible();
        }

        /// <summary>
        /// Combines world and player name, with characters invalid in file names replaced by
        /// underscores; null without a local player or network instance.
        /// </summary>
        internal static string SaveKey()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return null;
            return Sanitize(ZNet.instance.GetWorldName() + "_" + p.GetPlayerName());
        }

        internal static string Sanitize(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }

        internal static string DataPath(string key, string suffix)
        {
            // Files go into an Icons folder under the BepInEx config path, named key plus suffix.
            return Path.Combine(Path.Combine(Paths.ConfigPath, "Icons"), key + suffix);
        }

        /// <summary>
        /// Only the small and large player markers are scaled to 0.7; ship markers keep their size.
        /// </summary>
        internal static void SetOwnArrowScale()
        {
            Minimap m = Minimap.instance;
            if (m == null) return;
            for (int i = 0; i < FMarkers.Length; i++)
            {
                string name = FMarkers[i].Name;
                if (name == "m_smallMarker" || name == "m_largeMarker")
                {
                    RectTransform rt = FMarkers[i].GetValue(m) as RectTransform;
                    if (rt != null) rt.localScale = Vector3.one * 0.7f;
                }
            }
        }

        internal static List<RectTransform> MarkerRects()
        {
            List<RectTransform> list = new List<RectTransform>();
            Minimap m = Minimap.instance;
            if (m == null) return list;
            for (int i = 0; i < FMarkers.Length; i++)
            {
                RectTransform rt = FMarkers[i].GetValue(m) as RectTransform;
                if (rt != null) list.Add(rt);
            }

            return list;
        }

        private struct Orig { public Color Color; public Sprite Sprite; public Image.Type Type; }
        /// <summary>
        /// Entries for destroyed images stay here until PruneOriginals removes them.
        /// </summary>
        private static readonly Dictionary<Image, Orig> Originals = new Dictionary<Image, Orig>();

        /// <summary>
        /// Images whose object name contains "check" are skipped by recolouring and by PinImage's
        /// fallback.
        /// </summary>
        private static bool IsCheckImage(Image img)
        {
            return img.gameObject.name.IndexOf("check", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// In armour mode the recoloured sprite keeps the original tint. Otherwise the sprite is
        /// fully recoloured under a white tint, and if no sprite can be produced the image is
        /// simply tinted. A replaced sprite switches the image to Simple so sliced or tiled
        /// settings do not distort it.
        /// </summary>
        internal static void RecolorImages(Transform root, string tag, Color color, bool armorOnly)
        {
            if (root == null) return;
            Image[] images = root.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image img = images[i];
                if (img == null || IsCheckImage(img)) continue;

                Orig o;
                // The first colour, sprite and draw type seen for an image are stored once and
                // never overwritten. Later recolours always start from the true original, and
                // Restore can undo them.
                if (!Originals.TryGetValue(img, out o))
                {
                    o = new Orig { Color = img.color, Sprite = img.sprite, Type = img.type };
                    Originals[img] = o;
                }

                // Images with no original sprite are left untouched.
                if (o.Sprite == null) continue;

                Sprite recolored = armorOnly
                    ? SpriteRecolor.Armor(o.Sprite, color)
                    : SpriteRecolor.Full(o.Sprite, color);
                if (recolored != null)
                {
                    if (img.sprite != recolored) img.sprite = recolored;
                    img.color = armorOnly ? o.Color : Color.white;
                    if (img.type != Image.Type.Simple) img.type = Image.Type.Simple;
                }
                else if (!armorOnly)
                {
                    img.color = color;
                }
            }
        }

        /// <summary>
        /// Only images with stored originals change. Their entries are kept, so a later recolour
        /// still starts from the same originals.
        /// </summary>
        internal static void Restore(Transform root)
        {
            if (root == null) return;
            Image[] images = root.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Orig o;
                if (images[i] != null && Originals.TryGetValue(images[i], out o))
                {
                    images[i].sprite = o.Sprite;
                    images[i].color = o.Color;
                    images[i].type = o.Type;
                }
            }
        }

        /// <summary>
        /// Applies a full recolour to the small and large player markers only.
        /// </summary>
        internal static void RecolorOwn(Color color)
        {
            Minimap m = Minimap.instance;
            if (m == null) return;
            for (int i = 0; i < FMarkers.Length; i++)
            {
                string name = FMarkers[i].Name;
                if (name == "m_smallMarker" || name == "m_largeMarker")
                {
                    RectTransform rt = FMarkers[i].GetValue(m) as RectTransform;
                    if (rt != null) RecolorImages(rt, "own:" + name, color, false);
                }
            }
        }

        /// <summary>
        /// Restores every marker field that was found, including ship markers.
        /// </summary>
        internal static void RestoreOwn()
        {
            List<RectTransform> markers = MarkerRects();
            for (int i = 0; i < markers.Count; i++)
                Restore(markers[i]);
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null. They are collected first because removing
        /// dictionary entries during enumeration would throw.
        /// </summary>
        internal static void PruneOriginals()
        {
            List<Image> dead = null;
            foreach (KeyValuePair<Image, Orig> kv in Originals)
            {
                if (kv.Key == null)
                {
                    if (dead == null) dead = new List<Image>();
                    dead.Add(kv.Key);
                }
            }

            if (dead == null) return;
            for (int i = 0; i < dead.Count; i++)
                Originals.Remove(dead[i]);
        }

        /// <summary>
        /// Prefers the child image showing the pin's icon sprite, otherwise the first image not
        /// named as a check mark; null when the pin has no UI element or no usable image.
        /// </summary>
        internal static Image PinImage(Minimap.PinData pin)
        {
            if (pin == null || pin.m_uiElement == null) return null;
            Image first = null;
            Image[] images = pin.m_uiElement.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image img = images[i];
                if (img == null) continue;
                if (pin.m_icon != null && img.sprite == pin.m_icon) return img;
                if (first == null && !IsCheckImage(img)) first = img;
            }

            return first;
        }
    }
}
