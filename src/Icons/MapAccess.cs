using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Icons
{
    // Access to the private game state this mod needs: pin list, map roots, marker
    // prefabs. Field lookups are resolved once, so a renamed field just disables the matching
    // feature instead of throwing. No private game method is called.
    internal static class MapAccess
    {
        /// <summary>
        /// Each lookup yields null when the field does not exist. Every accessor below checks for
        /// that and returns null, false or a default instead of reading.
        /// </summary>
        private static readonly FieldInfo FPins = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo FLargeRoot = AccessTools.Field(typeof(Minimap), "m_largeRoot");
        private static readonly FieldInfo FSmallRoot = AccessTools.Field(typeof(Minimap), "m_smallRoot");
        private static readonly FieldInfo FSelectedType = AccessTools.Field(typeof(Minimap), "m_selectedType");
        private static readonly FieldInfo FUserHidden = AccessTools.Field(typeof(Hud), "m_userHidden");
        private static readonly string[] MarkerNames = { "m_smallMarker", "m_largeMarker", "m_smallShipMarker", "m_largeShipMarker" };
        private static readonly FieldInfo[] FMarkers = BuildMarkerFields();

        /// <summary>
        /// Missing names are dropped, so positions in FMarkers do not line up with MarkerNames.
        /// Code that needs a specific marker matches on FieldInfo.Name.
        /// </summary>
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

        // Call once after resolution: one warning per missing field.
        internal static void CheckFields()
        {
            Warn(FPins, "Minimap.m_pins");
            Warn(FLargeRoot, "Minimap.m_largeRoot");
            Warn(FSmallRoot, "Minimap.m_smallRoot");
            Warn(FSelectedType, "Minimap.m_selectedType");
            // Marker fields are only counted: fewer than two of the four resolved gives one
            // combined warning.
            if (FMarkers.Length < 2) Plugin.Log.LogWarning(Loc.T("log.fieldMissing") + "Minimap.m_smallMarker/m_largeMarker");
        }

        private static void Warn(FieldInfo f, string name)
        {
            if (f == null) Plugin.Log.LogWarning(Loc.T("log.fieldMissing") + name);
        }

        internal static List<Minimap.PinData> Pins()
        {
            Minimap map = Minimap.instance;
            return map == null || FPins == null ? null : FPins.GetValue(map) as List<Minimap.PinData>;
        }

        internal static GameObject LargeRoot()
        {
            Minimap map = Minimap.instance;
            return map == null || FLargeRoot == null ? null : FLargeRoot.GetValue(map) as GameObject;
        }

        internal static GameObject SmallRoot()
        {
            Minimap map = Minimap.instance;
            return map == null || FSmallRoot == null ? null : FSmallRoot.GetValue(map) as GameObject;
        }

        internal static bool IsMapOpen()
        {
            GameObject large = LargeRoot();
            return large != null && large.activeInHierarchy;
        }

        internal static Minimap.PinType SelectedPinType()
        {
            Minimap map = Minimap.instance;
            if (map != null && FSelectedType != null)
            {
                object v = FSelectedType.GetValue(map);
                if (v is Minimap.PinType) return (Minimap.PinType)v;
            }
            // Returned when the map or field is unavailable or holds an unexpected type.
            return Minimap.PinType.Icon3;
        }

        // Corner minimap's actual screen rect, measured from the game's own frame. Vanilla layout
        // as the fallback: a 250 px square inset 12 px from the screen corner, scaled to 1080p.
        internal static Rect SmallMapScreenRect()
        {
            GameObject small = SmallRoot();
            RectTransform t = small != null ? small.transform as RectTransform : null;
            if (t != null)
            {
                Rect r = UiUtil.ScreenRect(t);
                // A measured rect is used only when both sides exceed 40 px, its width stays below
                // half the screen width and its height below 60% of the screen height. Anything
                // else falls through to the vanilla layout.
                if (r.width > 40f && r.height > 40f && r.width < Screen.width * 0.5f && r.height < Screen.height * 0.6f) return r;
            }
            // Example: at 1920x1080, scale is 1 and the rect spans x 1658 to 1908, y 818 to 1068. At
            // 2160 px height the inset is 24 px and the side 500 px.
            float scale = Screen.height / 1080f;
            float right = Screen.width - 12f * scale;
            float top = Screen.height - 12f * scale;
            return Rect.MinMaxRect(right - 250f * scale, top - 250f * scale, right, top);
        }

        // Hud.m_userHidden is private and on some builds a per instance field: with no readable
        // value this reports visible.
        internal static bool HudHiddenByUser()
        {
            if (FUserHidden == null) return false;
            object instance = null;
            // A static field is read with a null instance.
            if (!FUserHidden.IsStatic)
            {
                if (Hud.instance == null) return false;
                instance = Hud.instance;
            }
            object v = FUserHidden.GetValue(instance);
            return v is bool && (bool)v;
        }

        // Any game window over the map.
        internal static bool AnyWindowOpen()
        {
            return InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible();
        }

        /// <summary>
        /// Null until both the local player and the network instance exist; callers must handle
        /// that.
        /// </summary>
        internal static string SaveKey()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null) return null;
            return Sanitize(ZNet.instance.GetWorldName() + "_" + player.GetPlayerName());
        }

        internal static string Sanitize(string s)
        {
            // Every invalid file-name character becomes '_', e.g. "A/B" gives "A_B". Names that
            // differ only in such characters end up with the same key.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        internal static string DataPath(string key, string suffix)
        {
            // Result: the BepInEx config folder, then "Icons", then key followed by suffix.
            return Path.Combine(Path.Combine(Paths.ConfigPath, "Icons"), key + suffix);
        }

        // Scales the own player arrow to 70% of vanilla size on the small and the big map.
        internal static void SetOwnArrowScale()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            for (int i = 0; i < FMarkers.Length; i++)
            {
                string name = FMarkers[i].Name;
                // Only the player arrows; ship markers keep their size.
                if (name != "m_smallMarker" && name != "m_largeMarker") continue;
                RectTransform rt = FMarkers[i].GetValue(map) as RectTransform;
                if (rt == null) continue;
                // Absolute scale, so repeated calls do not compound.
                rt.localScale = Vector3.one * 0.7f;
            }
        }

        /// <summary>
        /// All resolved markers, ship markers included; an empty list when the map is absent.
        /// </summary>
        internal static List<RectTransform> MarkerRects()
        {
            List<RectTransform> rects = new List<RectTransform>();
            Minimap map = Minimap.instance;
            if (map == null) return rects;
            for (int i = 0; i < FMarkers.Length; i++)
            {
                RectTransform rt = FMarkers[i].GetValue(map) as RectTransform;
                if (rt != null) rects.Add(rt);
            }
            return rects;
        }

        private struct Orig
        {
            public Color Color;
            public Sprite Sprite;
            public Image.Type Type;
        }

        private static readonly Dictionary<Image, Orig> Originals = new Dictionary<Image, Orig>();
        private static readonly HashSet<string> LoggedTags = new HashSet<string>();

        private static bool IsCheckImage(Image img)
        {
            // Case-insensitive substring match, so any object whose name contains "check" in any
            // case counts.
            return img.gameObject.name.IndexOf("check", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Recolors the icon images below a root, skipping check images. With armorOnly the sprite
        // is recolored by SpriteRecolor.Armor and the original tint kept; otherwise the sprite is
        // fully recolored, or the image tinted when no recolored sprite is available. Original
        // sprites, colors and draw types are remembered for Restore. Structure is logged once per tag.
        internal static void RecolorImages(Transform root, string tag, Color color, bool armorOnly)
        {
            if (root == null) return;
            Image[] images = root.GetComponentsInChildren<Image>(true);
            LogStructure(tag, images);
            for (int k = 0; k < images.Length; k++)
            {
                Image img = images[k];
                if (img == null || IsCheckImage(img)) continue;
                Orig orig;
                // The first sprite and color seen are kept. Later calls always recolor from the
                // original sprite, never from an already recolored one, and Restore returns that
                // original.
                if (!Originals.TryGetValue(img, out orig))
                {
                    orig = new Orig { Color = img.color, Sprite = img.sprite, Type = img.type };
                    Originals[img] = orig;
                }
                // Images with no sprite are recorded but never tinted.
                if (orig.Sprite == null) continue;
                Sprite recolored = armorOnly ? SpriteRecolor.Armor(orig.Sprite, color) : SpriteRecolor.Full(orig.Sprite, color);
                if (recolored != null)
                {
                    // Assigned only on change.
                    if (img.sprite != recolored) img.sprite = recolored;
                    img.color = armorOnly ? orig.Color : Color.white;
                    // The recolored sprite is drawn as a plain image.
                    if (img.type != Image.Type.Simple) img.type = Image.Type.Simple;
                }
                else if (!armorOnly)
                {
                    img.color = color;
                }
            }
        }

        internal static void Restore(Transform root)
        {
            if (root == null) return;
            Image[] images = root.GetComponentsInChildren<Image>(true);
            for (int k = 0; k < images.Length; k++)
            {
                Orig orig;
                // Images RecolorImages never saw have no record and keep their current look.
                // Records stay in the dictionary after restoring.
                if (images[k] == null || !Originals.TryGetValue(images[k], out orig)) continue;
                images[k].sprite = orig.Sprite;
                images[k].color = orig.Color;
                images[k].type = orig.Type;
            }
        }

        internal static void RecolorOwn(Color color)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            for (int i = 0; i < FMarkers.Length; i++)
            {
                string name = FMarkers[i].Name;
                if (name != "m_smallMarker" && name != "m_largeMarker") continue;
                RectTransform rt = FMarkers[i].GetValue(map) as RectTransform;
                if (rt == null) continue;
                RecolorImages(rt, "own:" + name, color, false);
            }
        }

        internal static void RestoreOwn()
        {
            // Restores every marker rect, ship markers included, though RecolorOwn only touches
            // the player arrows.
            List<RectTransform> rects = MarkerRects();
            for (int i = 0; i < rects.Count; i++) Restore(rects[i]);
        }

        // Drops recolor records whose image has been destroyed.
        internal static void PruneOriginals()
        {
            List<Image> dead = null;
            foreach (KeyValuePair<Image, Orig> kv in Originals)
            {
                // Destroyed Unity objects compare equal to null. They are collected first because
                // the dictionary cannot change while it is enumerated.
                if (kv.Key == null)
                {
                    if (dead == null) dead = new List<Image>();
                    dead.Add(kv.Key);
                }
            }
            if (dead == null) return;
            for (int i = 0; i < dead.Count; i++) Originals.Remove(dead[i]);
        }

        private static void LogStructure(string tag, Image[] images)
        {
            // HashSet.Add returns false for a tag seen before: one log line per tag per session.
            if (!LoggedTags.Add(tag)) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(Loc.T("log.iconParts")).Append(tag).Append(": ");
            for (int i = 0; i < images.Length; i++)
            {
                Image img = images[i];
                if (img == null) continue;
                sb.Append(img.gameObject.name).Append('[').Append(img.sprite != null ? img.sprite.name : "-").Append("] ");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        // The icon part of a pin prefab: the Image whose sprite is pin.m_icon, else the first non
        // check Image in the prefab.
        internal static Image PinImage(Minimap.PinData pin)
        {
            if (pin == null || pin.m_uiElement == null) return null;
            Image first = null;
            Image[] images = pin.m_uiElement.GetComponentsInChildren<Image>(true);
            for (int k = 0; k < images.Length; k++)
            {
                Image img = images[k];
                if (img == null) continue;
                // A sprite match wins even on an image whose name contains "check"; the fallback
                // skips those. Null when no image qualifies.
                if (pin.m_icon != null && img.sprite == pin.m_icon) return img;
                if (first == null && !IsCheckImage(img)) first = img;
            }
            return first;
        }
    }
}
