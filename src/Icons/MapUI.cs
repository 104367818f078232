using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Icons
{
    // The sidebar on the big map: a close x that clears the tracked pins, and below it a
    // vertical column of color swatches, one per palette color.
    internal static class MapUI
    {
        private static readonly Color ClearRed = new Color(0.95f, 0.2f, 0.15f, 1f);
        private static readonly Color ClearFlash = Color.white;

        private static GameObject panel, clearPanel;
        private static Image panelImage, clearPanelImage, clearIcon;
        private static readonly List<Image> Borders = new List<Image>();
        private static bool wasOpen;
        private static bool styled;
        private static bool fallbackLogged;
        private static bool dumped;
        private static float nextLayout;
        private static int quickLayouts;
        private static readonly Vector3[] Corners = new Vector3[4];

        internal static void Tick()
        {
            GameObject large = MapAccess.LargeRoot();
            if (large == null) return;
            // Runs whenever the root exists, open or not. A panel destroyed along with its map
            // root compares equal to null and is rebuilt.
            if (panel == null) Build(large);

            if (!large.activeInHierarchy)
            {
                wasOpen = false;
                return;
            }
            // The map was just opened: both panels go on top, and the layout runs again a few
            // times in quick succession.
            if (!wasOpen)
            {
                wasOpen = true;
                // The swatch panel goes last so it draws over the close panel; both end up above
                // the map's own children.
                clearPanel.transform.SetAsLastSibling();
                panel.transform.SetAsLastSibling();
                nextLayout = 0f;
                quickLayouts = 3;
            }

            // Unscaled time, so the layout keeps running while the game is paused. After opening,
            // layouts run at 0, 0.1, 0.2 and 0.3 s, then every 0.5 s.
            if (Time.unscaledTime >= nextLayout)
            {
                nextLayout = Time.unscaledTime + (quickLayouts > 0 ? 0.1f : 0.5f);
                if (quickLayouts > 0) quickLayouts--;
                Layout(large);
            }

            // Borders are built in palette order, so index i here is palette index i.
            for (int i = 0; i < Borders.Count; i++) Borders[i].color = IsSelected(i) ? UiUtil.SelectColor : UiUtil.NoBorder;

            // Red while something is tracked, white when the list is empty.
            clearIcon.color = TrackedPins.HasAny() ? ClearRed : ClearFlash;
        }

        private static void Build(GameObject largeRoot)
        {
            // A rebuild starts from an empty list and takes the backdrop style again.
            Borders.Clear();
            styled = false;
            clearPanelImage = UiUtil.MakeImage(largeRoot.transform, "Icons_ClearPanel", new Color(0f, 0f, 0f, 0.6f));
            clearPanel = clearPanelImage.gameObject;
            clearIcon = UiUtil.MakeImage(clearPanel.transform, "ClearTrackedButton", ClearRed);
            clearIcon.sprite = IconDraw.Cross();
            clearIcon.preserveAspect = true;
            Button clearButton = clearIcon.gameObject.AddComponent<Button>();
            clearButton.targetGraphic = clearIcon;
            clearButton.onClick.AddListener(OnClearTracked);

            panelImage = UiUtil.MakeImage(largeRoot.transform, "Icons_Panel", new Color(0f, 0f, 0f, 0.6f));
            panel = panelImage.gameObject;

            // One swatch per palette color; its border image shows the selection.
            for (int i = 0; i < Palette.Hex.Length; i++)
            {
                // Copy of the loop variable: the lambda would otherwise capture the shared i, and
                // every swatch would see Palette.Hex.Length.
                int index = i;
                Image border = UiUtil.MakeSwatch(panel.transform, "Swatch" + i, ColorSync.ParseHex(Palette.Hex[i]), () => OnPickColor(index));
                Borders.Add(border);
            }
        }

        private static bool IsSelected(int i)
        {
            // Ignores a leading '#' and letter case, so "#FF0000" selects the swatch "ff0000".
            return string.Equals(Plugin.IconArmorColor.Value.TrimStart('#'), Palette.Hex[i], System.StringComparison.OrdinalIgnoreCase);
        }

        private static void OnPickColor(int index)
        {
            UiSound.PlayClick();
            // choosing the active color again clears it
            Plugin.IconArmorColor.Value = IsSelected(index) ? "" : Palette.Hex[index];
        }

        private static void OnClearTracked()
        {
            UiSound.PlayClick();
            TrackedPins.ClearAll();
        }

        private static void Layout(GameObject root)
        {
            RectTransform parent = root.transform as RectTransform;
            if (parent == null || panel == null) return;
            Rect pr = parent.rect;
            // Skips frames where the root has no real size yet.
            if (pr.width < 10f || pr.height < 10f) return;

            // Reference: the highest square icon at the right edge of the map, and the backdrop
            // behind it when there is one.
            Image top;
            Rect topRect;
            bool found = FindTopIcon(parent, pr, out top, out topRect);
            Rect bRect = default(Rect);
            Image backdrop = null;
            bool haveBackdrop = found && FindBackdrop(parent, top, topRect.height, out bRect, out backdrop);
            if (found) DumpOnce(parent, top);

            // Icon size, column width, column center and bottom of the close panel. No reference
            // icon: right edge fallback at 62% of the height with a 3.8% of height icon.
            float sz, width, cx, ty;
            if (!found)
            {
                // Example: a panel height of 1000 gives sz 38, width 57, cx 51.3 left of xMax and
                // ty 620 above yMin.
                sz = pr.height * 0.038f;
                width = sz * 1.5f;
                cx = pr.xMax - width * 0.9f;
                ty = pr.yMin + pr.height * 0.62f;
                if (!fallbackLogged) { fallbackLogged = true; Plugin.Log.LogWarning(Loc.T("log.panelFallback")); }
            }
            else
            {
                sz = topRect.height;
                // The gap above the reference is 70% of the icon height.
                float vis = sz * 0.7f;
                if (haveBackdrop)
                {
                    width = bRect.width;
                    cx = bRect.center.x;
                    ty = bRect.yMax + vis;
                }
                else
                {
                    width = sz * 1.5f;
                    cx = topRect.center.x;
                    // Example: sz 40 with no backdrop gives width 60 and ty 38.8 above the icon's
                    // top.
                    ty = topRect.yMax + sz * 0.27f + vis;
                }
            }
            // User offsets apply in every branch, after the reference position.
            cx += Plugin.PanelX.Value;
            ty += Plugin.PanelY.Value;
            float gap = sz * 0.7f;

            // Adopt the vanilla backdrop's sprite and tint so the panels match the map sheet.
            if (backdrop != null && !styled)
            {
                // Styled once per build; later layouts keep the first backdrop's look.
                styled = true;
                CopyStyle(backdrop, panelImage);
                CopyStyle(backdrop, clearPanelImage);
            }

            // Close x centered in its own panel.
            float icon = Mathf.Min(sz * 0.9f, width * 0.8f);
            float pad = (width - icon) * 0.5f;
            // This equals width, so the close panel is a width by width square. E.g. width 60 and
            // sz 40 give icon 36 and pad 12.
            float bw = icon + pad * 2f;
            Place((RectTransform)clearPanel.transform, cx, ty, width, bw, pr);
            RectTransform cir = clearIcon.rectTransform;
            cir.anchorMin = new Vector2(0.5f, 0.5f);
            cir.anchorMax = new Vector2(0.5f, 0.5f);
            cir.pivot = new Vector2(0.5f, 0.5f);
            cir.sizeDelta = new Vector2(icon, icon);
            cir.anchoredPosition = Vector2.zero;

            // The swatch panel starts one gap above the close panel and grows upward.
            float y = ty + bw + gap;
            float sw = Mathf.Min(sz * 0.8f, width * 0.8f);
            float sg = sw * 0.22f;
            float spad = (width - sw) * 0.5f;
            int n = Palette.Hex.Length;
            // Example: sz 40, width 60 and 8 colors give sw 32, sg 7.04, spad 14 and ph 333.28.
            float ph = n * sw + (n - 1) * sg + spad * 2f;

            // With too little height left up to the top edge, swatches and gaps shrink until
            // the column fits.
            float maxPh = pr.yMax - y - 4f;
            // One factor for swatch, gap and padding lands ph exactly on maxPh, 4 px below the top
            // edge. With 20 px or less available nothing shrinks.
            if (maxPh > 20f && ph > maxPh)
            {
                float f = maxPh / ph;
                sw *= f;
                sg *= f;
                spad *= f;
                ph = maxPh;
            }

            Place((RectTransform)panel.transform, cx, y, width, ph, pr);
            // Ring thickness scales with the swatch, at least 1.5 px
            float ringPx = Mathf.Max(1.5f, sw * 0.07f);
            for (int i = 0; i < Borders.Count; i++)
            {
                RectTransform rt = Borders[i].rectTransform;
                rt.anchorMin = new Vector2(0.5f, 1f);
                rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(sw, sw);
                // Stacked downward from the panel top, so palette index 0 is the top swatch.
                rt.anchoredPosition = new Vector2(0f, -(spad + i * (sw + sg)));
                UiUtil.SetSwatchRing(Borders[i], ringPx);
            }
        }

        private static void CopyStyle(Image from, Image to)
        {
            to.sprite = from.sprite;
            to.type = from.type;
            to.color = from.color;
            to.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
        }

        // parent anchored at center with pivot (0.5, 0): centered, bottom at "bottom"
        private static void Place(RectTransform rt, float centerX, float bottom, float w, float h, Rect pr)
        {
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(w, h);
            // pr is in the parent's local space; subtracting its center converts to the center
            // anchor whatever the parent's pivot.
            rt.anchoredPosition = new Vector2(centerX - pr.center.x, bottom - pr.center.y);
        }

        // The square icon whose center is highest among those in the right 15% of the panel.
        // Excluded are our own panels, pin markers and the player markers, children included.
        private static bool FindTopIcon(RectTransform parent, Rect pr, out Image top, out Rect topRect)
        {
            top = null;
            topRect = default(Rect);
            HashSet<Transform> exclude = new HashSet<Transform>();
            List<global::Minimap.PinData> pins = MapAccess.Pins();
            if (pins != null)
            {
                for (int i = 0; i < pins.Count; i++)
                    if (pins[i] != null && pins[i].m_uiElement != null) exclude.Add(pins[i].m_uiElement);
            }
            List<RectTransform> marks = MapAccess.MarkerRects();
            for (int i = 0; i < marks.Count; i++) exclude.Add(marks[i]);
            float bestTop = float.MinValue;
            // Inactive objects are not collected.
            Image[] imgs = parent.GetComponentsInChildren<Image>(false);
            for (int i = 0; i < imgs.Length; i++)
            {
                Image img = imgs[i];
                // Skips hidden and nearly transparent images.
                if (img == null || img.sprite == null || !img.enabled || img.color.a < 0.05f) continue;
                if (img.transform.IsChildOf(clearPanel.transform) || img.transform.IsChildOf(panel.transform)) continue;
                if (IsExcluded(img.transform, exclude)) continue;
                Rect r = LocalRect(parent, img.rectTransform);
                // With a 1000 px panel only icons 20 to 90 px tall qualify.
                if (r.height < pr.height * 0.02f || r.height > pr.height * 0.09f) continue;
                // excludes the thin underline and long strips; the reference icon is square
                float aspect = r.width / Mathf.Max(0.001f, r.height);
                if (aspect < 0.75f || aspect > 1.33f) continue;
                // only icons in the right 15% of the panel
                if (r.center.x >= pr.xMin + pr.width * 0.85f && r.center.y > bestTop)
                {
                    // Strictly greater: on equal heights the first image found stays.
                    bestTop = r.center.y;
                    top = img;
                    topRect = r;
                }
            }
            return top != null;
        }

        private static bool IsExcluded(Transform t, HashSet<Transform> exclude)
        {
            int hops = 0;
            // Checks the transform itself and at most five ancestors; pin parts nested deeper are
            // not excluded.
            while (t != null && hops++ < 6)
            {
                if (exclude.Contains(t)) return true;
                t = t.parent;
            }
            return false;
        }

        // Walks up from the icon through at most four wrappers: the first enabled image 1.3 to
        // 2.8 times the icon width and at least 1.3 times its height is the backdrop.
        private static bool FindBackdrop(RectTransform parent, Image top, float iconSize, out Rect rect, out Image image)
        {
            rect = default(Rect);
            image = null;
            Transform t = top.transform.parent;
            // The map root itself is never a candidate. A transform without a RectTransform or an
            // enabled Image still uses up a hop.
            for (int hops = 0; hops < 4 && t != null && t != parent; hops++, t = t.parent)
            {
                RectTransform rt = t as RectTransform;
                if (rt == null) continue;
                Image img = t.GetComponent<Image>();
                if (img == null || !img.enabled) continue;
                Rect r = LocalRect(parent, rt);
                // Example: a 40 px icon accepts a backdrop 52 to 112 px wide and at least 52 px
                // tall.
                if (r.width < iconSize * 1.3f || r.width > iconSize * 2.8f || r.height < iconSize * 1.3f) continue;
                rect = r;
                image = img;
                return true;
            }
            return false;
        }

        private static Rect LocalRect(RectTransform parent, RectTransform rt)
        {
            // Corners is a shared buffer, overwritten on every call.
            rt.GetWorldCorners(Corners);
            Vector3 a = parent.InverseTransformPoint(Corners[0]);
            Vector3 b = parent.InverseTransformPoint(Corners[2]);
            // Corners 0 and 2 are bottom-left and top-right; min and max keep the rect valid when
            // the transform is flipped or rotated.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        // Debug only: one dump per session when DebugLayout is on, nothing otherwise.
        private static void DumpOnce(RectTransform parent, Image top)
        {
            if (dumped || !Plugin.DebugLayout.Value) return;
            dumped = true;
            StringBuilder sb = new StringBuilder("Icons map UI:");
            Transform t = top.transform;
            // Starts at the icon itself and covers at most six levels, stopping below the map
            // root.
            for (int hops = 0; hops < 6 && t != null && t != parent; hops++, t = t.parent)
            {
                sb.Append("\n  ").Append(t.name).Append(" [");
                Component[] comps = t.GetComponents<Component>();
                for (int c = 0; c < comps.Length; c++) if (comps[c] != null) sb.Append(comps[c].GetType().Name).Append(' ');
                sb.Append(']');
                RectTransform rt = t as RectTransform;
                if (rt != null)
                {
                    Rect r = LocalRect(parent, rt);
                    sb.Append(" rect=(").Append(Mathf.RoundToInt(r.x)).Append(',').Append(Mathf.RoundToInt(r.y)).Append(' ').Append(Mathf.RoundToInt(r.width)).Append('x').Append(Mathf.RoundToInt(r.height)).Append(')');
                }
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }
}
