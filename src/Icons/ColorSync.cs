/*
 * Shares each client's chosen icon color with the other clients over a routed RPC and recolors
 * player pins on the map. Tick reads the config hex on every call. When the value changes, it
 * rebuilds the local choice and forces an immediate broadcast and re-apply to the player's own
 * arrow. Colors received from others are stored by player name in Others. TintOthers applies them
 * to player pins with matching names and restores pins whose player sent no valid color. Register
 * clears Others and delays the first broadcast by three seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Icons
{
    // Синхронизация выбранного цвета иконки между клиентами: каждый периодически рассылает свой цвет,
    // а мы сами перекрашиваем пины игроков на карте
    internal static class ColorSync
    {
        private const string RpcName = "Icons_SetArmor";
        /// <summary>
        /// Seconds between periodic rebroadcasts; a config change or OnOwnColorChanged sets
        /// nextBroadcast to 0 so the next Tick sends at once.
        /// </summary>
        private const float BroadcastInterval = 10f;

        /// <summary>
        /// Armor is meaningful only when Custom is true.
        /// </summary>
        private struct Choice
        {
            public bool Custom;
            public Color Armor;
        }

        // Пусто — значок без кастомного цвета, а не ошибка: ParseHex нам не подходит (тот при пустой строке ставит Color.white)
        private static Choice Make(string hex)
        {
            // A default Choice has Custom false, so null, empty or unparseable hex all give "no
            // custom color".
            Choice c = new Choice();
            if (TryParseHex(hex, out Color ci))
            {
                c.Custom = true;
                c.Armor = ci;
            }
            return c;
        }

        /// <summary>
        /// Keyed by the player name carried in the message; a later message with the same name
        /// overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<string, Choice> Others = new Dictionary<string, Choice>();

        private static Choice own;
        /// <summary>
        /// Starts null, so the first Tick with a non-null config value always rebuilds own.
        /// </summary>
        private static string lastHex;
        /// <summary>
        /// Remembers whether the own arrow was recolored, so RestoreOwn runs once after the color
        /// is turned off and not on every apply pass.
        /// </summary>
        private static bool ownApplied;
        private static float nextBroadcast;
        private static int nextOwnApply;
        private static int nextPrune;

        // Цвет из строки вроде 7FFF00 или #7FFF00; альфа всегда 1
        internal static bool TryParseHex(string hex, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(hex)) return false;
            string s = hex.Trim();
            // TryParseHtmlString reads hex only after a leading '#', so " 7fff00 " is trimmed and
            // becomes "#7fff00".
            if (!s.StartsWith("#")) s = "#" + s;
            // Alpha is forced to 1 even when the string carried its own alpha.
            if (ColorUtility.TryParseHtmlString(s, out c)) { c.a = 1f; return true; }
            return false;
        }

        internal static Color ParseHex(string hex)
        {
            return TryParseHex(hex, out Color c) ? c : Color.white;
        }

        /// <summary>
        /// Six hex digits with no '#' and no alpha, which TryParseHex accepts back.
        /// </summary>
        internal static string ToHex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        internal static bool TryGetPlayerColor(string playerName, out Color color)
        {
            color = Color.white;
            // Unknown names and names that sent an empty color both return false with white.
            if (Others.TryGetValue(playerName, out Choice ch) && ch.Custom) { color = ch.Armor; return true; }
            return false;
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            // Colors remembered from an earlier session are dropped.
            Others.Clear();
            // Не сразу: дай всем время войти в мир
            nextBroadcast = Time.time + 3f;
            rpc.Register<string, string>(RpcName, RpcReceive);
        }

        internal static void OnOwnColorChanged()
        {
            nextBroadcast = 0f;
        }

        private static void RpcReceive(long sender, string playerName, string hex)
        {
            if (string.IsNullOrEmpty(playerName) || playerName.Length > 64) return;
            // Empty names, names over 64 characters and hex over 9 characters are ignored; null
            // hex passes and becomes a non-custom choice.
            if (hex != null && hex.Length > 9) return;

            // The sender id is not used; only the name in the payload decides which entry changes.
            Others[playerName] = Make(hex);
        }

        private static void Broadcast()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            Player player = Player.m_localPlayer;
            if (rpc == null || player == null) return;
            // targetID 0 — всем
            rpc.InvokeRoutedRPC(0L, RpcName, player.GetPlayerName(), own.Custom ? ToHex(own.Armor) : "");
        }

        internal static void Tick()
        {
            // Read every tick; comparing with lastHex is how config edits are noticed.
            string cfgHex = Plugin.IconArmorColor.Value;
            if (cfgHex != lastHex)
            {
                lastHex = cfgHex;
                own = Make(cfgHex);
                nextBroadcast = 0f;
                nextOwnApply = 0;
            }

            if (Minimap.instance != null)
            {
                // Свою стрелку перекрашиваем раз в несколько кадров
                if (Time.frameCount >= nextOwnApply)
                {
                    // Re-applied every 4 frames, e.g. an apply at frame 100 makes the next one at
                    // frame 104.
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

                // Skips the pin scan until someone has sent a color.
                if (Others.Count > 0) TintOthers();
            }

            if (Player.m_localPlayer != null && Time.time >= nextBroadcast)
            {
                // The timer moves forward before sending, so a Broadcast that returns early is
                // retried only after the interval.
                nextBroadcast = Time.time + BroadcastInterval;
                Broadcast();
            }

            if (Time.frameCount >= nextPrune)
            {
                // MapAccess.PruneOriginals runs once per 600 frames.
                nextPrune = Time.frameCount + 600;
                MapAccess.PruneOriginals();
            }
        }

        // Пины игроков пересоздаются картой, поэтому Image не кешируем — перекрашиваем каждый тик
        private static void TintOthers()
        {
            List<Minimap.PinData> pins = MapAccess.Pins();
            if (pins == null) return;

            for (int p = 0; p < pins.Count; p++)
            {
                Minimap.PinData pin = pins[p];
                if (pin == null || pin.m_type != Minimap.PinType.Player) continue;
                if (string.IsNullOrEmpty(pin.m_name) || pin.m_uiElement == null) continue;
                // Pins whose name has no entry are left untouched.
                if (!Others.TryGetValue(pin.m_name, out Choice ch)) continue;

                // A player who sent no color gets MapAccess.Restore instead of a tint.
                if (ch.Custom) MapAccess.RecolorImages(pin.m_uiElement, "teammate", ch.Armor, true);
                else MapAccess.Restore(pin.m_uiElement);
            }
        }
    }
}
