using System;
using UnityEngine;

namespace Brimevel.Iconsee
{
    // A chat message about what killed a player, for everyone on the server who has the mod.
    //
    // Damage to the local player remembers its source from the last hit:
    //   hit.GetAttacker() — a player or a mob;
    //   otherwise a falling tree or log nearby — "A tree penetrated ...";
    //   otherwise the hit type.
    // On death the source (if recent enough) is sent to everyone (RPC Icons_Death, payload "kind|value"), and everyone
    // with the mod (including the victim) adds a line to the chat.

    internal static class DeathMessages
    {
        private const string RpcName = "Icons_Death";
        /// <summary>
        /// A hit older than 8 s at the moment of death is ignored, and the message falls back to
        /// "hit|Undefined".
        /// </summary>
        private const float HitMemorySeconds = 8f;

        private const float TreeCheckRadius = 3.5f;
        private const float TreeMinSpeed = 1.5f;

        /// <summary>
        /// Starting at -100 keeps the first death from matching the memory window before any hit
        /// has been recorded.
        /// </summary>
        private static float lastTime = -100f;
        private static string lastKind; // Mob / player / tree / hit type
        private static string lastValue; // (name) or hit type

        internal static void Register(ZRoutedRpc rpc)
        {
            lastTime = -100f;
            rpc.Register<string, string>(RpcName, RpcReceive);
        }

        // A falling thing near the hit: a falling tree or other wood.
        private static bool NearFallingTree(Vector3 pos)
        {
            Collider[] cols = Physics.OverlapSphere(pos, TreeCheckRadius);
            foreach (Collider col in cols)
            {
                if (col == null) continue;
                Transform t = col.transform;
                bool named = false;
                // The name check walks up at most 5 levels of parents, since the collider may sit
                // on a child of the object named as a tree or log.
                for (int up = 0; up < 5 && t != null; up++, t = t.parent)
                {
                    string nm = t.name;
                    if (nm.IndexOf("Tree", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        nm.IndexOf("Log", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        named = true;
                        break;
                    }
                }
                if (!named) continue;
                Rigidbody rb = col.attachedRigidbody;
                // Squared speeds are compared: 1.5 m/s becomes 2.25, which avoids a square root.
                // Sleeping or slow wood does not count.
                if (rb != null && !rb.IsSleeping() && rb.linearVelocity.sqrMagnitude >= TreeMinSpeed * TreeMinSpeed)
                    return true;
            }
            return false;
        }

        // Damage to the player: remember who (for the death message).
        internal static void OnDamage(Character target, HitData hit)
        {
            if (!Plugin.DeathChatMessages.Value) return;
            if (target == null || hit == null) return;
            if (target != Player.m_localPlayer) return;
            // Zero-damage hits do not overwrite the remembered source.
            if (hit.GetTotalDamage() <= 0f) return;

            Character attacker = hit.GetAttacker();
            if (attacker != null)
            {
                Player pl = attacker as Player;
                if (pl != null)
                {
                    lastKind = "player";
                    lastValue = pl.GetPlayerName();
                }
                else
                {
                    lastKind = "mob";
                    // The raw m_name token is sent, so each recipient localizes it into their own
                    // language.
                    lastValue = attacker.m_name; // Localized by the recipient
                }
            }
            else if (NearFallingTree(target.transform.position))
            {
                lastKind = "tree";
                lastValue = "";
            }
            else
            {
                lastKind = "hit";
                lastValue = hit.m_hitType.ToString();
            }
            lastTime = Time.time;
        }

        internal static void OnPlayerDeath(Player player)
        {
            if (!Plugin.DeathChatMessages.Value) return;
            if (player == null || player != Player.m_localPlayer) return;

            string kind = "hit";
            string value = "Undefined";
            if (Time.time - lastTime <= HitMemorySeconds && lastKind != null)
            {
                kind = lastKind;
                value = lastValue;
            }
            // The memory is cleared, so a later death without new hits does not reuse this source.
            lastTime = -100f;

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            // The kind and the value are joined with '|'. The receiver splits at the first '|', so
            // the value itself may contain '|'.
            rpc.InvokeRoutedRPC(0L, RpcName, player.GetPlayerName(), kind + "|" + value);
        }

        private static void RpcReceive(long sender, string playerName, string payload)
        {
            // Payloads over 200 characters or with empty fields are dropped.
            if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(payload) || payload.Length > 200) return;
            int sep = payload.IndexOf('|');
            // A value of 0 or less rejects both a missing separator and an empty kind.
            if (sep <= 0) return;
            string kind = payload.Substring(0, sep);
            string value = payload.Substring(sep + 1);

            if (kind == "tree")
            {
                if (Chat.instance != null)
                    Chat.instance.AddString(string.Format(Loc.T("death.tree"), playerName));
                return;
            }

            string source;
            string v = "m"; // Verb form; a hit type entry may name another one after '|'
            if (kind == "mob")
                source = Localization.instance != null ? Localization.instance.Localize(value) : value;
            else if (kind == "player")
                source = value;
            else
            {
                string t;
                // Unknown hit types fall back to the Undefined entry rather than showing a raw
                // key.
                if (!Loc.TryGet("death.hit." + value, out t)) t = Loc.T("death.hit.Undefined");
                // A localized entry of the form "source|verbKey" changes the verb form used for
                // this cause from the default "m".
                string[] parts = t.Split('|');
                source = parts[0];
                if (parts.Length > 1) v = parts[1];
            }

            string verb = Loc.T("death.verb." + v);
            // A language's death.fmt puts cause, verb and victim in its own word order.
            string fmt;
            string line = Loc.TryGet("death.fmt", out fmt)
                ? string.Format(fmt, source, verb, playerName)
                : source + " " + verb + " " + playerName;

            if (Chat.instance != null)
                Chat.instance.AddString(line);
        }
    }
}
