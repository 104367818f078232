using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Brimevel.Iconsee
{
    // Quick styling for Sign text: a small Valheim-style tile below the vanilla TextInput panel with
    // color and size swatches that wrap the whole signpost text in rich-text tags (e.g. <color=#ffd700>
    // <size=75%>TEXT</size></color>). Tags are plain text, so the sign's existing word-wrap applies.
    // Colors come from the shared Palette. Sign-only.
    internal static class SignTweaks
    {
        // TextInput's private panel object.
        private static readonly FieldInfo FPanel = AccessTools.Field(typeof(TextInput), "m_panel");

        /// <summary>
        /// Reflection lookup resolves once at type load; when the private field is absent the whole
        /// sign tile stays off instead of failing per frame.
        /// </summary>
        internal static bool Available => FPanel != null;

        // The input field isn't serialized and has no accessor — grab it off TextInput's panel.
        private static TMP_InputField ResolveInputField()
        {
            if (TextInput.instance == null || FPanel == null) return null;
            GameObject panel = FPanel.GetValue(TextInput.instance) as GameObject;
            if (panel == null) return null;
            TMP_InputField f = panel.GetComponentInChildren<TMP_InputField>(true);
            // The warning is logged only once per session so a missing field doesn't spam the log
            // every frame.
            if (f == null && !warnedNoField)
            {
                warnedNoField = true;
                Plugin.Log.LogWarning(Loc.T("log.fieldMissing") + "TextInput panel → TMP_InputField");
            }
            return f;
        }

        // ---------------- open/close watcher ----------------

        private static bool isSign;
        private static GameObject panel;
        private static bool warnedNoField;

        // Called with the text receiver — carries no text.
        internal static void OnRequestText(object receiver)
        {
            // Matched by type name, so any receiver whose class is called "Sign" counts; a null
            // receiver turns the tile off.
            isSign = receiver != null && receiver.GetType().Name == "Sign";
        }

        internal static void Tick()
        {
            if (!Available) return;
            // Hides the tile whenever the option is off, the text box closes or the receiver isn't
            // a sign, but keeps the object so reopening skips a rebuild.
            if (!Plugin.SignStyle.Value || !TextInput.IsVisible() || !isSign)
            {
                if (panel != null && panel.activeSelf) panel.SetActive(false);
                return;
            }
            // Built lazily on the first visible sign; a second null check covers the build bailing
            // out when the host panel has no RectTransform.
            if (panel == null) Build();
            if (panel == null) return;
            if (!panel.activeSelf) panel.SetActive(true);
            // Re-parsed every frame so highlights follow hand edits to the text, not just swatch
            // clicks.
            RefreshSelection();
        }

        // ---------------- style interpretation ----------------

        private static readonly Regex ColorSizeWrapped = new Regex(@"^<color=(#[0-9A-Fa-f]{6})><size=(\d+)%>([\s\S]*)</size></color>$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Parse tries the combined color-then-size wrapper first; if the single-tag patterns ran
        /// first, the color pattern would also match the combined form and leave the size tags
        /// inside Inner.
        /// </summary>
        private static readonly Regex ColorWrapped = new Regex(@"^<color=(#[0-9A-Fa-f]{6})>([\s\S]*)</color>$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Sizes, bare or with %, are accepted only when the number is one of SizePercents, so an
        /// arbitrary &lt;size=30&gt; or &lt;size=60%&gt; is left alone.
        /// </summary>
        private static readonly Regex SizeWrapped = new Regex(@"^<size=(\d+)>([\s\S]*)</size>$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex SizePercentWrapped = new Regex(@"^<size=(\d+)%>([\s\S]*)</size>$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private struct Style
        {
            public string ColorHex; // null = no color
            /// <summary>
            /// SizeIndex is 1-based into SizePercents: 1 means 25%, 4 means 100%.
            /// </summary>
            public int SizeIndex;   // 0 = none
            public string Inner;
        }

        private static Style Parse(string text)
        {
            // Inner defaults to the whole text, so unrecognised markup is kept and any new style
            // wraps around it rather than replacing it.
            Style s = new Style { ColorHex = null, SizeIndex = 0, Inner = text ?? "" };
            string t = text ?? "";
            Match m = ColorSizeWrapped.Match(t);
            // ColorHex is stored without '#', matching the Palette.Hex form it is compared against
            // in RefreshSelection.
            if (m.Success && FindSizeIndex(m.Groups[2].Value) > 0) { s.ColorHex = m.Groups[1].Value.TrimStart('#'); s.SizeIndex = FindSizeIndex(m.Groups[2].Value); s.Inner = m.Groups[3].Value; return s; }
            m = ColorWrapped.Match(t);
            if (m.Success) { s.ColorHex = m.Groups[1].Value.TrimStart('#'); s.Inner = m.Groups[2].Value; return s; }
            m = SizePercentWrapped.Match(t);
            if (m.Success && FindSizeIndex(m.Groups[1].Value) > 0) { s.SizeIndex = FindSizeIndex(m.Groups[1].Value); s.Inner = m.Groups[2].Value; return s; }
            m = SizeWrapped.Match(t);
            if (m.Success)
            {
                int idx = FindSizeIndex(m.Groups[1].Value); // bare <size=75>
                // A bare size that isn't a known step is treated as no style at all, so the text
                // is kept whole.
                if (idx > 0) { s.SizeIndex = idx; s.Inner = m.Groups[2].Value; return s; }
            }
            return s; // unknown shape — leave untouched
        }

        private static readonly int[] SizePercents = new[] { 25, 50, 75, 100 };
        /// <summary>
        /// Label glyph sizes rise with the step, so each "A" previews its size; both arrays must
        /// stay the same length as the four size buttons.
        /// </summary>
        private static readonly int[] LabelFontSizes = new[] { 10, 13, 17, 21 };

        private static int FindSizeIndex(string value)
        {
            int v;
            // A non-numeric value maps to 0 (no size); so does any number not in the table.
            if (!int.TryParse(value, out v)) return 0;
            for (int i = 0; i < SizePercents.Length; i++)
                if (SizePercents[i] == v) return i + 1;
            return 0;
        }

        private static string Build(Style style)
        {
            string s = style.Inner ?? "";
            // Size goes inside color so the output is exactly the shape ColorSizeWrapped reads
            // back, e.g. <color=#ffd700><size=75%>TEXT</size></color>.
            if (style.SizeIndex >= 1 && style.SizeIndex <= SizePercents.Length)
                s = "<size=" + SizePercents[style.SizeIndex - 1] + "%>" + s + "</size>";
            if (!string.IsNullOrEmpty(style.ColorHex))
                s = "<color=#" + style.ColorHex + ">" + s + "</color>";
            return s;
        }

        // ---------------- UI ----------------

        private static readonly Color FallbackPanelColor = new Color(0.14f, 0.11f, 0.07f, 0.93f);
        private static readonly Color SizeButtonColor = new Color(0.22f, 0.17f, 0.1f, 0.95f);
        private static readonly List<Image> ColorBorders = new List<Image>();
        private static readonly List<Image> SizeBorders = new List<Image>();

        private static void Build()
        {
            GameObject host = FPanel.GetValue(TextInput.instance) as GameObject;
            RectTransform hostRt = host != null ? host.transform as RectTransform : null;
            if (hostRt == null) return;

            int colors = Palette.Hex.Length;
            const float ColorButton = 28f, ColorGap = 8f;
            const float PanelPadding = 12f, RowGap = 10f, SizeButtonSize = 28f, SizeButtonGap = 8f;
            // The width fits the color row plus the padding on both sides; with 8 colors that is
            // 8*28 + 7*8 + 24 = 304.
            float panelW = colors * ColorButton + (colors - 1) * ColorGap + (PanelPadding * 2);
            // The height is two 28-unit rows plus the row gap and top and bottom padding:
            // 28+28+10+24 = 90.
            float panelH = ColorButton + SizeButtonSize + RowGap + (PanelPadding * 2);

            Image bg = UiUtil.MakeImage(hostRt, "Icons_SignPanel", FallbackPanelColor);
            panel = bg.gameObject;
            CopyVanillaBackground(host, bg);

            RectTransform brt = bg.rectTransform;
            // Anchored at the bottom centre of the host with the pivot at its top edge, so the
            // tile hangs 8 units below the input panel.
            brt.anchorMin = new Vector2(0.5f, 0f);
            brt.anchorMax = new Vector2(0.5f, 0f);
            brt.pivot = new Vector2(0.5f, 1f);
            brt.sizeDelta = new Vector2(panelW, panelH);
            brt.anchoredPosition = new Vector2(0f, -8f);

            // Lists are cleared before refilling so their indexes line up with Palette.Hex and the
            // size steps.
            ColorBorders.Clear();
            SizeBorders.Clear();

            // Top row: colors.
            for (int i = 0; i < colors; i++)
            {
                // The loop index is copied so each click closure captures its own value instead of
                // the shared loop variable.
                int index = i;
                Image swatch = MakeRoundButton(panel.transform, "Color" + i, ColorSync.ParseHex(Palette.Hex[i]), () => OnPickColor(index));
                UiUtil.TopLeft(swatch.rectTransform, PanelPadding + i * (ColorButton + ColorGap), PanelPadding, ColorButton, ColorButton);
                ColorBorders.Add(swatch);
            }
            // Bottom row: sizes, with an "A" glyph label.
            const float SizeTotalWidth = 4 * SizeButtonSize + 3 * SizeButtonGap;
            // The size row is centred under the wider color row.
            float sizeLeft = (panelW - SizeTotalWidth) * 0.5f;
            for (int i = 0; i < SizePercents.Length; i++)
            {
                // Buttons map to 1-based SizeIndex values; 0 is reserved for no size.
                int index = i + 1;
                Image btn = MakeRoundButton(panel.transform, "Size" + i, SizeButtonColor, () => OnPickSize(index));
                UiUtil.TopLeft(btn.rectTransform, sizeLeft + i * (SizeButtonSize + SizeButtonGap),
                    PanelPadding + ColorButton + RowGap, SizeButtonSize, SizeButtonSize);
                // Labels go under the disc (child 0) so they sit on the clickable fill.
                Text t = UiUtil.MakeText(btn.transform.GetChild(0), "A", "A", LabelFontSizes[i], TextAnchor.MiddleCenter, UiUtil.ValheimYellow);
                UiUtil.Stretch(t.rectTransform, 0f);
                SizeBorders.Add(btn);
            }
        }

        // A clickable swatch: a ring drawn behind the disc — the ring is the highlight outline.
        private static Image MakeRoundButton(Transform parent, string name, Color fill, UnityEngine.Events.UnityAction onClick)
        {
            return UiUtil.MakeSwatch(parent, name, fill, onClick);
        }

        // Borrow a background (sprite + type + color) from one of the TextInput panel's own
        // child images — the largest one is the panel's backing plate. Layout (size,
        // position) is overridden by the builder afterwards; only the look is copied.
        private static void CopyVanillaBackground(GameObject host, Image target)
        {
            Image[] imgs = host.GetComponentsInChildren<Image>(true);
            Image best = null;
            float bestArea = 0f;
            for (int i = 0; i < imgs.Length; i++)
            {
                Image img = imgs[i];
                // The tile's own image is skipped, since it is already a child of the host when
                // this runs.
                if (img == null || img.sprite == null || img == target) continue;
                Rect r = img.rectTransform.rect;
                float area = r.width * r.height;
                if (area > bestArea) { best = img; bestArea = area; }
            }
            if (best == null) return;
            target.sprite = best.sprite;
            target.type = best.type;
            target.color = best.color;
            target.pixelsPerUnitMultiplier = best.pixelsPerUnitMultiplier;
        }

        // ---------------- interaction ----------------

        private static void RefreshSelection()
        {
            TMP_InputField f = ResolveInputField();
            if (f == null) return;
            Style s = Parse(f.text);
            for (int i = 0; i < ColorBorders.Count; i++)
            {
                // Case-insensitive compare, because the parsed hex keeps whatever case the user
                // typed.
                bool sel = !string.IsNullOrEmpty(s.ColorHex) && string.Equals(s.ColorHex, Palette.Hex[i], System.StringComparison.OrdinalIgnoreCase);
                ColorBorders[i].color = sel ? UiUtil.SelectColor : UiUtil.NoBorder;
            }
            for (int i = 0; i < SizeBorders.Count; i++)
            {
                bool sel = s.SizeIndex == i + 1;
                SizeBorders[i].color = sel ? UiUtil.SelectColor : UiUtil.NoBorder;
            }
        }

        private static void ApplyChange(System.Func<Style, Style> change)
        {
            TMP_InputField f = ResolveInputField();
            if (f == null) return;
            Style s = Parse(f.text);
            s = change(s);
            string built = Build(s);
            // The whole text is rebuilt, then the caret moves to the end so it never lands inside
            // a tag.
            f.text = built;
            f.caretPosition = built.Length;
            f.ForceLabelUpdate();
        }

        private static void OnPickColor(int index)
        {
            UiSound.PlayClick();
            string hex = Palette.Hex[index];
            ApplyChange(style =>
            {
                // Clicking the active color toggles it off; another color replaces it.
                bool same = !string.IsNullOrEmpty(style.ColorHex) && string.Equals(style.ColorHex, hex, System.StringComparison.OrdinalIgnoreCase);
                style.ColorHex = same ? null : hex;
                return style;
            });
        }

        private static void OnPickSize(int index)
        {
            UiSound.PlayClick();
            ApplyChange(style =>
            {
                // The same toggle rule applies to size: clicking the selected step clears it.
                style.SizeIndex = style.SizeIndex == index ? 0 : index;
                return style;
            });
        }
    }
}
