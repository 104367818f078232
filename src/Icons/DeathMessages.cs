/*
 * Remembers the last damaging hit on the local player and, on death, sends all clients the
 * player's name with a "kind|value" payload over a routed RPC. Kinds are player (attacker name),
 * mob (unlocalized m_name), tree (no attacker and a moving tree or log nearby) and hit (the hit
 * type). A hit older than 8 seconds, or none, becomes hit|Undefined. Each receiver turns the
 * payload into a chat line with its own localization, so the same death reads in each client's
 * language.
 */
using System;
using UnityEngine;

namespace Icons
{
    // Сообщение в чат о смерти игрока: причина берётся из последнего попадания и рассылается всем
    internal static class DeathMessages
    {
        private const string RpcName = "Icons_Death";
        private const float HitMemorySeconds = 8f;
        private const float TreeCheckRadius = 3.5f;
        private const float TreeMinSpeed = 1.5f;

        private static string lastKind;
        private static string lastValue;
        /// <summary>
        /// -100 keeps the 8-second check false until a real hit is recorded.
        /// </summary>
        private static float lastTime = -100f;

        internal static void Register(ZRoutedRpc rpc)
        {
            // После перезахода прошлое попадание уже не в счёт
            lastTime = -100f;
            rpc.Register<string, string>(RpcName, RpcReceive);
        }

        // Падающее дерево рядом с игроком: ствол или бревно, чьё тело ещё движется
        private static bool NearFallingTree(Vector3 pos)
        {
            Collider[] hits = Physics.OverlapSphere(pos, TreeCheckRadius);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i];
                if (c == null) continue;
                Transform t = c.transform;
                bool isTree = false;
                // Checks the collider's object and up to four parents for a name containing "Tree"
                // or "Log", ignoring case.
                for (int depth = 0; depth < 5 && t != null; depth++, t = t.parent)
                {
                    string n = t.name;
                    if (n.IndexOf("Tree", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Log", StringComparison.OrdinalIgnoreCase) >= 0) { isTree = true; break; }
                }
                if (!isTree) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null || rb.IsSleeping()) continue;
                // Compares squared speed against 1.5 squared, 2.25, so no square root is needed.
                if (rb.linearVelocity.sqrMagnitude >= TreeMinSpeed * TreeMinSpeed) return true;
            }
            return false;
        }

        // Последнее попадание по нам: кто или что
        internal static void OnDamage(Character target, HitData hit)
        {
            if (!Plugin.DeathChatMessages.Value) return;
            if (target == null || hit == null || target != Player.m_localPlayer) return;
            // Hits with no damage do not overwrite the remembered cause.
            if (hit.GetTotalDamage() <= 0f) return;

            Character attacker = hit.GetAttacker();
            if (attacker != null)
            {
                // Mob names are sent unlocalized and localized by each receiver.
                if (attacker is Player ap) { lastKind = "player"; lastValue = ap.GetPlayerName(); }
                else { lastKind = "mob"; lastValue = attacker.m_name; }
            }
            else if (NearFallingTree(target.transform.position))
            {
                lastKind = "tree"; lastValue = "";
            }
            else
            {
                // The hit type's enum name later becomes the key suffix in death.hit.<name>.
                lastKind = "hit"; lastValue = hit.m_hitType.ToString();
            }
            lastTime = Time.time;
        }

        internal static void OnPlayerDeath(Player player)
        {
            if (!Plugin.DeathChatMessages.Value) return;
            if (player == null || player != Player.m_localPlayer) return;

            string kind = "hit";
            string value = "Undefined";
            // E.g. a hit at time 50 and death at 57 is 7 seconds apart and is used; death at 59
            // falls back to hit|Undefined.
            if (Time.time - lastTime <= HitMemorySeconds && lastKind != null)
            {
                kind = lastKind;
                value = lastValue;
            }
            // Cleared so a later death cannot reuse this hit.
            lastTime = -100f;

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.InvokeRoutedRPC(0L, RpcName, player.GetPlayerName(), kind + "|" + value);
        }

        private static void RpcReceive(long sender, string playerName, string payload)
        {
            if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(payload) || payload.Length > 200) return;
            int i = payload.IndexOf('|');
            // Splitting at the first '|' lets the value itself contain '|'; i <= 0 rejects a
            // payload with no '|' or an empty kind.
            if (i <= 0) return;
            string kind = payload.Substring(0, i);
            string value = payload.Substring(i + 1);

            if (kind == "tree")
            {
                // The tree message is one format string with the player name inserted, not the
                // source-verb-name pattern.
                if (Chat.instance != null) Chat.instance.AddString(string.Format(Loc.T("death.tree"), playerName));
                return;
            }

            string source;
            string verbSuffix = "m";
            if (kind == "mob")
            {
                // Without a Localization instance the raw mob name is shown.
                source = Localization.instance != null ? Localization.instance.Localize(value) : value;
            }
            else if (kind == "player")
            {
                source = value;
            }
            else
            {
                if (!Loc.TryGet("death.hit." + value, out source))
                {
                    // Hit types with no localized entry use the Undefined text.
                    source = Loc.T("death.hit.Undefined");
                }
                // У типа попадания свой глагол (взорвали/утащили/сожгли), остальному — «убил»
                string[] parts = source.Split('|');
                source = parts[0];
                if (parts.Length > 1) verbSuffix = parts[1];
            }
            // For example, a localized "A|b" gives source A and key death.verb.b. Without '|', and
            // for mob or player kinds, the key is death.verb.m.
            string verb = Loc.T("death.verb." + verbSuffix);

            // E.g. source "Troll", verb "killed" and name "Ann" give "Troll killed Ann".
            string line = source + " " + verb + " " + playerName;
            if (Chat.instance != null) Chat.instance.AddString(line);
        }
    }
}
