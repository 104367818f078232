/*
 * Keeps the combat meter alive from the game loop: Tick touches the shared DpsMeter while a nearby
 * monster targets the local player, or within 20 s of the player's last attack. The aggro check is
 * throttled, and its result is held in _aggro between scans.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Brimevel.Iconsee
{
    internal static class CombatState
    {
        /// <summary>
        /// Between scans the held aggro result can be up to half a second stale.
        /// </summary>
        private const float ScanInterval = 0.5f;
        /// <summary>
        /// Compared squared against sqrMagnitude (80 × 80 = 6400), which avoids a square root per
        /// character.
        /// </summary>
        private const float AggroRange = 80f;

        private static float _nextScan;
        private static bool _aggro;

        // The fight-keeper: keeps the meter alive while a monster targets us
        // or we recently attacked.
        internal static void Tick(float now)
        {
            DpsMeter m = CombatCollector.Meter;
            Player local = Player.m_localPlayer;

            if (local != null && !local.IsDead())
            {
                if (now >= _nextScan)
                {
                    _nextScan = now + ScanInterval;
                    _aggro = ScanAggro(local);
                }
                if (_aggro) m.Touch(now);

                // Keep the fight alive for up to 20 s after our last hit,
                // anchored to the time of that hit.
                float la = TeamHud.LastAttacked;
                // Example: a last attack at 100 and now at 115 gives 15 ≤ 20, so the meter is
                // touched at 100, not 115. A value of 0 means no attack is recorded.
                if (la > 0f && now - la <= 20f)
                    m.Touch(la);
            }
            else
            {
                // _nextScan is not reset, so after revival aggro stays false until the scheduled
                // scan runs.
                _aggro = false;   // never start a fight by staring at a dead body
            }

            // Runs even with no player or a dead one, so the meter can still time the fight out.
            m.Tick(now);
        }

        private static readonly MethodInfo MGetTarget
            = AccessTools.Method(typeof(MonsterAI), "GetTargetCreature");
        private static readonly FieldInfo FTarget
            = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        private static Character TargetOf(MonsterAI ai)
        {
            // Uses the method when reflection found it, falls back to the field, and returns null
            // if neither was found.
            if (MGetTarget != null) return MGetTarget.Invoke(ai, null) as Character;
            if (FTarget != null) return FTarget.GetValue(ai) as Character;
            return null;
        }

        private static bool ScanAggro(Player local)
        {
            List<Character> all = Character.GetAllCharacters();
            if (all == null) return false;
            Vector3 lp = local.transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                if ((c.transform.position - lp).sqrMagnitude > AggroRange * AggroRange) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null) continue;
                // Stops at the first match, since one targeting monster is enough.
                if (TargetOf(ai) == local) return true;
            }
            return false;
        }
    }
}
