/*
 * Wraps a single on-screen text label that is backed by either a TextMeshProUGUI or a legacy Unity
 * Text. The constructor picks TMP when RuneFont offers a TMP font and otherwise builds a legacy
 * Text through UiUtil. Every property and SetStyle then forwards to whichever component was
 * created. Callers use one API and never need to know which backend is in use.
 */
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Icons
{
    // Текст таблички в стиле игровых рун. Когда TMP-шрифт с рунами нашёлся —
    // ставим его на TextMeshProUGUI; иначе используем обычный Unity Text
    // (с рунным шрифтом, если он есть) и обводку.
    internal sealed class NameLabel
    {
        /// <summary>
        /// After construction exactly one of legacy and tmp is non-null. Every member checks tmp !=
        /// null to choose the backing component.
        /// </summary>
        private readonly Text legacy;
        private readonly TextMeshProUGUI tmp;

        internal NameLabel(Transform parent, string goName, int size, TextAnchor anchor, Color color)
        {
            // The font search has to run before TmpFont is read, so that the branch below sees the
            // result of the lookup.
            RuneFont.EnsureSearched();
            if (RuneFont.TmpFont != null)
            {
                var go = new GameObject(goName, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                tmp = go.AddComponent<TextMeshProUGUI>();
                tmp.font = RuneFont.TmpFont;
                tmp.fontSize = size;
                tmp.color = color;
                tmp.alignment = ToTmpAlignment(anchor);
                tmp.text = "";
                // TMP с raycastTarget=true блокирует клики мыши по
                // панели под собой; таблички должны быть только визуальными.
                tmp.raycastTarget = false;
                // With wrapping off and overflow allowed, the label stays on one line and can
                // spill past its rect instead of breaking or being clipped.
                DisableWrapping(tmp);
                tmp.overflowMode = TextOverflowModes.Overflow;
                // Gives the TMP label a solid black outline, the counterpart of the outline added
                // in the legacy branch.
                tmp.outlineWidth = 0.2f;
                tmp.outlineColor = new Color32(0, 0, 0, 255);
            }
            else
            {
                // The legacy label also starts empty. The rune font replaces the default font only
                // when a legacy rune font was found.
                legacy = UiUtil.MakeText(parent, goName, "", size, anchor, color);
                if (RuneFont.LegacyFont != null) legacy.font = RuneFont.LegacyFont;
                UiUtil.AddOutline(legacy);
            }
        }

        internal string text
        {
            get { return tmp != null ? tmp.text : legacy.text; }
            set { if (tmp != null) tmp.text = value; else legacy.text = value; }
        }

        /// <summary>
        /// This property is write-only, so callers cannot read the colour back through the wrapper.
        /// </summary>
        internal Color color
        {
            set { if (tmp != null) tmp.color = value; else legacy.color = value; }
        }

        /// <summary>
        /// Measured by whichever component backs the label, using its current text and size.
        /// </summary>
        internal float preferredWidth
        {
            get { return tmp != null ? tmp.preferredWidth : legacy.preferredWidth; }
        }

        internal RectTransform rectTransform
        {
            get { return tmp != null ? tmp.rectTransform : legacy.rectTransform; }
        }

        internal GameObject gameObject
        {
            get { return tmp != null ? tmp.gameObject : legacy.gameObject; }
        }

        /// <summary>
        /// Restyles an existing label. For TMP the anchor goes through the same mapping the
        /// constructor uses.
        /// </summary>
        internal void SetStyle(int size, TextAnchor anchor)
        {
            if (tmp != null) { tmp.fontSize = size; tmp.alignment = ToTmpAlignment(anchor); }
            else { legacy.fontSize = size; legacy.alignment = anchor; }
        }

        // Отключение переносов для разных версий TMP через рефлексию:
        // сначала textWrappingMode = NoWrap, если его нет или установка
        // не удалась — enableWordWrapping = false; если нет ни того,
        // ни другого, оставляем как есть.
        private static void DisableWrapping(TextMeshProUGUI t)
        {
            var type = t.GetType();
            var wm = type.GetProperty("textWrappingMode");
            if (wm != null && wm.CanWrite && wm.PropertyType.IsEnum)
            {
                try
                {
                    // Enum.Parse throws if that enum has no NoWrap member. The catch then falls
                    // through to the older property instead of failing label creation.
                    wm.SetValue(t, Enum.Parse(wm.PropertyType, "NoWrap"), null);
                    return;
                }
                catch { }
            }
            // Reached when textWrappingMode is missing, not writable or not an enum, or when
            // setting it threw.
            var ew = type.GetProperty("enableWordWrapping");
            if (ew != null && ew.CanWrite)
                ew.SetValue(t, false, null);
        }

        // Маппинг TextAnchor -> TextAlignmentOptions для TMP.
        private static TextAlignmentOptions ToTmpAlignment(TextAnchor a)
        {
            // For example, UpperCenter becomes Top and MiddleLeft becomes Left. Every TextAnchor
            // value has a case, and the default returns Center as a fallback.
            switch (a)
            {
                case TextAnchor.LowerLeft: return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter: return TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight: return TextAlignmentOptions.BottomRight;
                case TextAnchor.MiddleLeft: return TextAlignmentOptions.Left;
                case TextAnchor.MiddleCenter: return TextAlignmentOptions.Center;
                case TextAnchor.MiddleRight: return TextAlignmentOptions.Right;
                case TextAnchor.UpperLeft: return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperRight: return TextAlignmentOptions.TopRight;
                case TextAnchor.UpperCenter: return TextAlignmentOptions.Top;
                default: return TextAlignmentOptions.Center;
            }
        }
    }
}
