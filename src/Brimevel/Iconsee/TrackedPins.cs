/*
 * Pins are remembered by position rather than by object: each tracked pin is the 0.1 m grid cell
 * of its x and z, kept in a set and written as "x,z" strings to a JSON file per world key. Tick
 * loads that file when the world key changes, recolours matching map pins and handles the toggle
 * key. TryToggleUnderCursor flips the pin under the mouse when called from map click hooks,
 * OnPinRemoved untracks a deleted pin, and Collect adds a HUD marker for each tracked pin. Every
 * change to the set is written at once by Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Brimevel.Iconsee
{
    [Serializable]
    public class TrackedFile
    {
        /// <summary>
        /// For example, a pin at x 12.34, z -5.06 is stored as "123,-51".
        /// </summary>
        public List<string> keys = new List<string>(); // positions are saved on a 0.1m grid
    }

    // Per-world list of map pins the player wants watched on the HUD.
    // Clicking a pin on the open map flips it between normal and tracked; shift-clicks are
    // left to the vanilla map.
    internal static class TrackedPins
    {
        /// <summary>
        /// Any two pins in the same cell share tracked state.
        /// </summary>
        private static readonly HashSet<Vector2Int> Tracked = new HashSet<Vector2Int>();
        /// <summary>
        /// Pins whose image was tinted, so they can be set back to white once untracked.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> Painted = new HashSet<Minimap.PinData>();

        // the toggle key shows or hides the whole tracked pin HUD overlay
        private static bool hudVisible = true;

        /// <summary>
        /// World key whose file is loaded; null means no world, which disables Save, clicks and the
        /// HUD.
        /// </summary>
        private static string loadedKey;
        // Set when the world's file could not be read; Save then leaves it as it is.
        private static bool readFailed;

        /// <summary>
        /// Frame number of the next pass that drops stale entries from Painted.
        /// </summary>
        private static int nextPrune;
        /// <summary>
        /// Last colour string parsed, so the hex is reparsed only when the setting changes.
        /// </summary>
        private static string lastMapColorHex;
        private static Color mapColor = new Color(1f, 0.16f, 0.16f, 1f);

        private static int decidedFrame = -1;
        private static bool decidedBlock;

        /// <summary>
        /// Height is ignored; x and z are scaled by 10 and rounded to the nearest integer.
        /// </summary>
        private static Vector2Int Key(Vector3 p)
        {
            return new Vector2Int(Mathf.RoundToInt(p.x * 10f), Mathf.RoundToInt(p.z * 10f));
        }

        /// <summary>
        /// True only when a tracked key matches a current non-player pin, so keys left over from
        /// deleted pins do not count.
        /// </summary>
        internal static bool HasAny()
        {
            if (Tracked.Count == 0) return false;
            var pins = MapAccess.Pins();
            if (pins == null) return false;
            for (var i = 0; i < pins.Count; i++)
            {
                var pin = pins[i];
                if (pin == null || pin.m_type == Minimap.PinType.Player) continue;
                if (Tracked.Contains(Key(pin.m_pos))) return true;
            }
            return false;
        }

        internal static bool IsTracked(Vector3 pos)
        {
            return Tracked.Contains(Key(pos));
        }

        /// <summary>
        /// Writes the file only when the set actually changed, so repeating the same state does not
        /// touch the disk.
        /// </summary>
        internal static void SetTracked(Vector3 pos, bool on)
        {
            var key = Key(pos);
            var changed = on ? Tracked.Add(key) : Tracked.Remove(key);
            if (changed) Save();
        }

        // decided once per frame, so every click hook of the same frame gets the same answer
        internal static bool TryToggleUnderCursor()
        {
            if (decidedFrame == Time.frameCount) return decidedBlock;
            decidedFrame = Time.frameCount;
            decidedBlock = Decide();
            return decidedBlock;
        }

        /// <summary>
        /// Returns true when the click is taken here, and false with the map closed, no world
        /// loaded or Shift held. Among non-player pins whose visible icon, grown by 4 px on each
        /// side, contains the mouse, the one with the nearest centre wins. A ping pin is taken
        /// without toggling; any other pin flips between tracked and normal and shows a message.
        /// </summary>
        private static bool Decide()
        {
            if (loadedKey == null || !MapAccess.IsMapOpen()) return false;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return false;
            var pins = MapAccess.Pins();
            if (pins == null) return false;

            Vector2 mouse = Input.mousePosition;
            Minimap.PinData best = null;
            var bestDist = float.MaxValue;
            for (var i = 0; i < pins.Count; i++)
            {
                var pin = pins[i];
                if (pin == null || pin.m_type == Minimap.PinType.Player) continue;
                var ui = pin.m_uiElement;
                if (ui == null || !ui.gameObject.activeInHierarchy) continue;
                var rect = UiUtil.ScreenRect(ui);
                rect = Rect.MinMaxRect(rect.xMin - 4f, rect.yMin - 4f, rect.xMax + 4f, rect.yMax + 4f);
                if (!rect.Contains(mouse)) continue;
                var d = (rect.center - mouse).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = pin;
                }
            }
            if (best == null) return false;
            if (best.m_type == Minimap.PinType.Ping) return true;

            var on = !IsTracked(best.m_pos);
            SetTracked(best.m_pos, on);
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(on ? "msg.pinTracked" : "msg.pinUntracked"));
            return true;
        }

        // called from Minimap.RemovePin prefix
        internal static void OnPinRemoved(Minimap.PinData pin)
        {
            // Only saved pins removed while the map is open are untracked; a removal with the map
            // closed keeps its key.
            if (pin == null || pin.m_type == Minimap.PinType.Player || !pin.m_save) return;
            if (!MapAccess.IsMapOpen()) return;
            SetTracked(pin.m_pos, false);
        }

        /// <summary>
        /// On a world-key change, both sets are cleared before reading, so nothing carries over
        /// between worlds. A missing file leaves an empty set with readFailed false, so the first
        /// Save creates it. Entries that are not two integers are skipped, and an exception sets
        /// readFailed while keeping whatever was parsed so far.
        /// </summary>
        private static void EnsureLoaded()
        {
            var key = MapAccess.SaveKey();
            if (key == null)
            {
                if (loadedKey != null)
                {
                    loadedKey = null;
                    Tracked.Clear();
                    Painted.Clear();
                }
                return;
            }
            if (key == loadedKey) return;

            loadedKey = key;
            readFailed = false;
            Tracked.Clear();
            Painted.Clear();
            try
            {
                var path = MapAccess.DataPath(key, ".json");
                if (!File.Exists(path)) return;
                var f = JsonUtility.FromJson<TrackedFile>(File.ReadAllText(path));
                if (f == null || f.keys == null) return;
                foreach (var k in f.keys)
                {
                    var parts = k.Split(',');
                    int x, z;
                    if (parts.Length == 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out z))
                        Tracked.Add(new Vector2Int(x, z));
                }
            }
            catch (Exception e)
            {
                readFailed = true;
                Plugin.Log.LogWarning(Loc.T("log.loadFailed") + e.Message);
            }
        }

        /// <summary>
        /// Saves only when something was actually removed.
        /// </summary>
        internal static void ClearAll()
        {
            if (Tracked.Count == 0) return;
            Tracked.Clear();
            Save();
        }

        /// <summary>
        /// Rewrites the whole set, creating the folder first; a failure is logged and the in-memory
        /// set is kept.
        /// </summary>
        private static void Save()
        {
            // Without a loaded world, or when its file could not be read, changes stay in memory
            // only.
            if (loadedKey == null || readFailed) return;
            try
            {
                var path = MapAccess.DataPath(loadedKey, ".json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var f = new TrackedFile();
                foreach (var v in Tracked) f.keys.Add(v.x + "," + v.y);
                File.WriteAllText(path, JsonUtility.ToJson(f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Loc.T("log.saveFailed") + e.Message);
            }
        }

        /// <summary>
        /// Loading must run first, because PaintPins and the toggle key work on the current world's
        /// set.
        /// </summary>
        internal static void Tick()
        {
            EnsureLoaded();
            if (loadedKey == null) return; // map not available yet (loading screen)
            PaintPins();
            HandleToggleKey();
        }

        private static void HandleToggleKey()
        {
            if (!Plugin.ToggleKey.Value.IsDown() || UiUtil.TypingInField()) return;
            hudVisible = !hudVisible;
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(hudVisible ? "msg.shown" : "msg.hidden"));
        }

        /// <summary>
        /// Tints tracked pins with the configured colour and sets untracked ones it had tinted back
        /// to white. Every 120 frames, pins no longer in the map list are dropped from Painted so
        /// removed pins are not kept referenced.
        /// </summary>
        private static void PaintPins()
        {
            if (Tracked.Count == 0 && Painted.Count == 0) return;

            var pins = MapAccess.Pins();
            if (pins == null) return;

            var hex = Plugin.TrackedMapColor.Value;
            if (hex != lastMapColorHex)
            {
                lastMapColorHex = hex;
                mapColor = ColorSync.ParseHex(hex);
            }

            for (var i = 0; i < pins.Count; i++)
            {
                var pin = pins[i];
                if (pin == null || pin.m_type == Minimap.PinType.Player) continue;
                if (Tracked.Contains(Key(pin.m_pos)))
                {
                    var img = MapAccess.PinImage(pin);
                    if (img == null) continue;
                    img.color = mapColor;
                    Painted.Add(pin);
                }
                else if (Painted.Remove(pin))
                {
                    var img = MapAccess.PinImage(pin);
                    if (img != null) img.color = Color.white;
                }
            }

            if (Time.frameCount >= nextPrune)
            {
                nextPrune = Time.frameCount + 120;
                Painted.RemoveWhere(p => !pins.Contains(p));
            }
        }

        // death pins take the local player's name, everything else its name, localized
        private static string PinName(Minimap.PinData pin)
        {
            if (pin.m_type == Minimap.PinType.Death)
            {
                var self = Player.m_localPlayer;
                if (self != null) return self.GetPlayerName();
            }
            var name = pin.m_name;
            if (string.IsNullOrEmpty(name)) return "";
            // Names starting with $ are localization tokens and go through the game's Localize.
            if (name.StartsWith("$") && Localization.instance != null)
                name = Localization.instance.Localize(name);
            return name;
        }

        /// <summary>
        /// Distance is horizontal only, and pins closer than HideWithin are skipped. Height comes
        /// from the terrain at the pin plus HeightOffset; a ground height of 0.01 or less is
        /// treated as unknown and the player's height is used instead. For example, ground 32 with
        /// offset 2 puts the marker at y 34.
        /// </summary>
        internal static void Collect(HudContext c)
        {
            if (!hudVisible) return;
            if (loadedKey == null || Tracked.Count == 0) return;
            var pins = MapAccess.Pins();
            if (pins == null) return;

            var opacity = Mathf.Clamp01(Plugin.Opacity.Value);
            var size = Mathf.Max(4f, Plugin.IconSize.Value);
            var showLabel = Plugin.ShowLabel.Value;
            var clamp = Plugin.ClampToEdge.Value;
            var hideWithin = Plugin.HideWithin.Value;
            var heightOffset = Plugin.HeightOffset.Value;
            var tint = new Color(1f, 1f, 1f, opacity);

            for (var i = 0; i < pins.Count; i++)
            {
                var pin = pins[i];
                if (pin == null || pin.m_icon == null || pin.m_type == Minimap.PinType.Player) continue;
                if (!Tracked.Contains(Key(pin.m_pos))) continue;

                var dx = pin.m_pos.x - c.PlayerPos.x;
                var dz = pin.m_pos.z - c.PlayerPos.z;
                var dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist < hideWithin) continue; // don't hug ourselves when standing on it

                var pos = pin.m_pos;
                var g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
                pos.y = (g > 0.01f ? g : c.PlayerPos.y) + heightOffset;

                string label = null;
                if (showLabel)
                {
                    var name = PinName(pin);
                    label = (name.Length > 0 ? name + "  " : "") + UiUtil.FormatDistance(dist);
                }
                HudMarkers.Add(c, pin.m_icon, tint, size, pos, label, clamp);
            }
        }
    }
}
