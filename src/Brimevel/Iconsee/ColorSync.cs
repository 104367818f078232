using System.Collections.Generic;
using UnityEngine;

namespace Brimevel.Iconsee
{
    // Color of the sword and shield on player icons, shared between players with the mod.
    //
    //   Own:    the chosen color (IconArmorColor) is applied to the own arrow on the map. Flag off or empty color → restore.
    //   Others: their player pins on the map are tinted with the color they sent; this is reapplied periodically.
    //
    //   Colors: exchange RPC (player name + HEX) on change plus a periodic broadcast. No color = the default look.
    internal static class ColorSync
    {
        /// <summary>
        /// Every client with the mod must use this exact name, or colors are not exchanged.
        /// </summary>
        private const string RpcName = "Icons_SetArmor";

        private struct Choice
        {
            public bool Custom; // No color = default look
            public Color Armor;
        }

        private static Choice own;
        private static string lastHex;
        private static bool ownApplied;

        // Other players' colors (only those we received): player name → color or none (default look).
        private static readonly Dictionary<string, Choice> Others = new Dictionary<string, Choice>();
        private static float nextBroadcast; // Broadcast own color
        private const float BroadcastInterval = 10f;
        /// <summary>
        /// Frame-based counters start at 0, so on the first frame with a minimap both the own-arrow
        /// step and the teammate-tint step run at once.
        /// </summary>
        private static int nextOwnApply; // Own application ~every 4 frames (so the map refresh does not restore it)
        private static int nextTintOthers; // Tinting of teammates' pins ~every 8 frames
        private static int nextPrune;

        // ---------- Color parsing ----------

        // HEX RRGGBB (with or without the leading '#') → the color; false if unparsable.
        internal static bool TryParseHex(string hex, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(hex)) return false;
            string h = hex.Trim();
            // ColorUtility only parses HTML-style strings, so a missing '#' is added. For example,
            // "FF2A2A" becomes "#FF2A2A".
            if (!h.StartsWith("#")) h = "#" + h;
            if (!ColorUtility.TryParseHtmlString(h, out c)) return false;
            // Alpha is forced to 1, so a value that carries its own alpha never makes the icon
            // transparent.
            c.a = 1f;
            return true;
        }

        internal static Color ParseHex(string hex)
        {
            Color c;
            return TryParseHex(hex, out c) ? c : Color.white;
        }

        // Color → HEX RRGGBB (no '#').
        internal static string ToHex(Color c)
        {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// A failed parse returns the default Choice (Custom false), so bad input means the default
        /// look, not white.
        /// </summary>
        private static Choice Make(string hex)
        {
            Choice c = new Choice();
            Color a;
            if (TryParseHex(hex, out a))
            {
                c.Custom = true;
                c.Armor = a;
            }
            return c;
        }

        // Know this player's color?
        internal static bool TryGetPlayerColor(string playerName, out Color color)
        {
            color = Color.white;
            Choice c;
            if (Others.TryGetValue(playerName, out c) && c.Custom)
            {
                color = c.Armor;
                return true;
            }
            return false;
        }

        // ---------- RPC ----------

        internal static void Register(ZRoutedRpc rpc)
        {
            // Colors from a previous session are dropped on each registration, so stale players
            // are not tinted.
            Others.Clear();
            // The first broadcast waits 3 s after registration rather than firing immediately.
            nextBroadcast = Time.time + 3f; // after server connects
            rpc.Register<string, string>(RpcName, RpcReceive);
        }

        // Own color changed (SettingChanged) — broadcast sooner than on the next cycle.
        internal static void OnOwnColorChanged()
        {
            nextBroadcast = 0f;
        }

        private static void RpcReceive(long sender, string playerName, string hex)
        {
            // Empty names and names over 64 characters are ignored, which limits the size of the
            // dictionary keys.
            if (string.IsNullOrEmpty(playerName) || playerName.Length > 64) return;
            // Null passes through and becomes a non-custom choice. Only strings longer than 9
            // characters are rejected.
            if (hex != null && hex.Length > 9) return; // Empty (no color) or 'RRGGBB'/'#RRGGBB'
            Others[playerName] = Make(hex); // Empty color = the player reverted to the default look
        }

        private static void Broadcast()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            Player p = Player.m_localPlayer;
            if (rpc == null || p == null) return;
            // An empty HEX tells receivers to revert this player to the default look.
            rpc.InvokeRoutedRPC(0L, RpcName, p.GetPlayerName(), own.Custom ? ToHex(own.Armor) : "");
        }

        // ---------- Application ----------

        internal static void Tick()
        {
            string hex = Plugin.IconArmorColor.Value;
            // lastHex starts null, so the first tick always builds the own choice, even when the
            // setting is empty.
            if (hex != lastHex)
            {
                lastHex = hex;
                own = Make(hex);
                nextBroadcast = 0f; // Announce the new color promptly
                nextOwnApply = 0;
            }

            // Players' and own colors on the map.
            if (Minimap.instance != null)
            {
                if (Time.frameCount >= nextOwnApply)
                {
                    nextOwnApply = Time.frameCount + 4;
                    if (own.Custom && Plugin.RecolorOwnArrow.Value)
                    {
                        MapAccess.RecolorOwn(own.Armor);
                        ownApplied = true;
                    }
                    else if (ownApplied)
                    {
                        MapAccess.RestoreOwn();
                        ownApplied = false;
                    }
                }
                if (Others.Count > 0 && Time.frameCount >= nextTintOthers)
                {
                    nextTintOthers = Time.frameCount + 8;
                    TintOthers();
                }
            }

            // Broadcast own color.
            if (Player.m_localPlayer != null && Time.time >= nextBroadcast)
            {
                nextBroadcast = Time.time + BroadcastInterval;
                Broadcast();
            }

            // 600 frames is about 10 s at 60 fps. The interval scales with frame rate.
            if (Time.frameCount >= nextPrune)
            {
                nextPrune = Time.frameCount + 600;
                MapAccess.PruneOriginals();
            }
        }

        // Apply each teammate's color to their player pin on the map.
        private static void TintOthers()
        {
            List<Minimap.PinData> pins = MapAccess.Pins();
            if (pins == null) return;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData p = pins[i];
                // Only player pins with a name and a live UI element can be matched to a received
                // color by player name.
                if (p == null || p.m_type != Minimap.PinType.Player || string.IsNullOrEmpty(p.m_name)) continue;
                if (p.m_uiElement == null) continue;
                Choice c;
                if (!Others.TryGetValue(p.m_name, out c)) continue;
                if (c.Custom)
                    MapAccess.RecolorImages(p.m_uiElement, "teammate", c.Armor, true);
                else
                    MapAccess.Restore(p.m_uiElement);
            }
        }
    }
}
