using System;
using TMPro;
using UnityEngine;

namespace Icons
{
    // Шрифт в стиле игровых рун для NameLabel: ищется один раз среди загруженных
    // шрифтов игры (TMP и обычный Unity Font).
    internal static class RuneFont
    {
        private const string FontName = "Norse";
        private static bool searched;

        internal static TMP_FontAsset TmpFont { get; private set; }
        internal static Font LegacyFont { get; private set; }

        internal static void EnsureSearched()
        {
            if (searched) return;
            searched = true;
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null && f.name != null && f.name.IndexOf(FontName, StringComparison.OrdinalIgnoreCase) >= 0) { TmpFont = f; break; }
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.name != null && f.name.IndexOf(FontName, StringComparison.OrdinalIgnoreCase) >= 0) { LegacyFont = f; break; }
        }
    }
}
