using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Brimevel.Iconsee
{
    // Small builders and helpers shared by the mod's UI: images, texts, layout, screen rects,
    // projection of world points onto the screen, and the colour swatches.
    internal static class UiUtil
    {
        internal static readonly Color ValheimYellow = new Color(1f, 0.8f, 0.35f, 1f);
        internal static readonly Color SelectColor = new Color(1f, 0.92f, 0.55f, 1f);
        internal static readonly Color NoBorder = new Color(0f, 0f, 0f, 0f);
        private static readonly Vector3[] Corners = new Vector3[4];

        internal static Image MakeImage(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.color = color;
            return img;
        }

        internal static Text MakeText(Transform parent, string name, string text, int size, TextAnchor anchor, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.text = text;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = color;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            return t;
        }

        internal static Outline AddOutline(Graphic g)
        {
            Outline o = g.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 1f);
            o.effectDistance = new Vector2(1f, -1f);
            return o;
        }

        // Places rt by its top-left corner, x to the right and y down from the parent's top-left.
        internal static void TopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        // Fills the parent, inset on every side.
        internal static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        // The rect on screen, in pixels (overlay canvases place world units at screen pixels).
        internal static Rect ScreenRect(RectTransform rt)
        {
            rt.GetWorldCorners(Corners);
            return Rect.MinMaxRect(Mathf.Min(Corners[0].x, Corners[2].x), Mathf.Min(Corners[0].y, Corners[2].y),
                                   Mathf.Max(Corners[0].x, Corners[2].x), Mathf.Max(Corners[0].y, Corners[2].y));
        }

        /// <summary>
        /// A world point on the screen. Without clamp a point behind the camera or off screen gives
        /// false. With clamp such a point is pinned, in its direction from the centre, to the edge
        /// of the box of half-extents hx, hy around the centre.
        /// </summary>
        internal static bool ProjectToScreen(Camera cam, Vector3 world, float hx, float hy, bool clamp, out Vector2 pos)
        {
            Vector3 sp = cam.WorldToScreenPoint(world);
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            pos = new Vector2(sp.x, sp.y);
            bool behind = sp.z <= 0f;
            bool onScreen = !behind && sp.x >= 0f && sp.x <= Screen.width && sp.y >= 0f && sp.y <= Screen.height;
            if (!clamp) return onScreen;

            Vector2 d = pos - center;
            // Behind the camera the projection is mirrored, so the direction is turned back.
            if (behind) d = -d;
            if (d.sqrMagnitude < 0.0001f) d = new Vector2(0f, -1f);
            if (!behind && Mathf.Abs(d.x) <= hx && Mathf.Abs(d.y) <= hy) return true;
            float s = Mathf.Min(Mathf.Abs(d.x) > 0.0001f ? hx / Mathf.Abs(d.x) : float.MaxValue,
                                Mathf.Abs(d.y) > 0.0001f ? hy / Mathf.Abs(d.y) : float.MaxValue);
            pos = center + d * s;
            return true;
        }

        internal static string FormatDistance(float meters)
        {
            if (meters < 1000f) return Mathf.RoundToInt(meters).ToString(CultureInfo.InvariantCulture) + " " + Loc.T("unit.m");
            return (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " " + Loc.T("unit.km");
        }

        // True while a text field has the keyboard: chat, the console, the game's text input or
        // any focused input field.
        internal static bool TypingInField()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible()) return true;
            GameObject sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (sel == null) return false;
            TMP_InputField tmp = sel.GetComponent<TMP_InputField>();
            if (tmp != null && tmp.isFocused) return true;
            InputField field = sel.GetComponent<InputField>();
            return field != null && field.isFocused;
        }

        /// <summary>
        /// A round colour swatch: the returned ring shows the selection through its colour, and a
        /// click on the disc inside runs onClick.
        /// </summary>
        internal static Image MakeSwatch(Transform parent, string name, Color color, UnityAction onClick)
        {
            Image ring = MakeImage(parent, name, NoBorder);
            ring.sprite = IconDraw.Ring();
            // Only the inner disc takes clicks; the ring only shows selection via its color.
            ring.raycastTarget = false;
            Image disc = MakeImage(ring.transform, "Fill", color);
            disc.sprite = IconDraw.Disc();
            Stretch(disc.rectTransform, 3f); // inset for the ring's thickness
            Button btn = disc.gameObject.AddComponent<Button>();
            btn.targetGraphic = disc;
            btn.onClick.AddListener(onClick);
            return ring;
        }

        // The disc sits inside the ring by the ring's thickness.
        internal static void SetSwatchRing(Image ring, float ringPx)
        {
            Stretch((RectTransform)ring.transform.GetChild(0), ringPx);
        }
    }

    // The swatch colours, RRGGBB, shared by the map palette and the sign presets.
    internal static class Palette
    {
        internal static readonly string[] Hex =
        {
            "FF2A2A", "FF8C1A", "FFD700", "3CDC3C", "1EC8FF", "1E6BFF", "B450FF", "FFFFFF"
        };
    }

    // The game's UI click, played through the sound of its own buttons.
    internal static class UiSound
    {
        private static ButtonSfx source;

        internal static void PlayClick()
        {
            if (source == null)
            {
                ButtonSfx[] all = Object.FindObjectsOfType<ButtonSfx>();
                source = all.Length > 0 ? all[0] : null;
            }
            if (source != null && source.m_sfxPrefab != null)
                Object.Instantiate(source.m_sfxPrefab, null);
        }
    }
}
