using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Brimevel.Iconsee
{
    // Presence signal: decides what the local player is currently doing.
    //
    // Detection (among the actions still inside their hold window, the most recent wins):
    //  - building    — OnBuildAction for the local player.
    //  - chopping    — a melee attack by the local player with an axe-skill tool.
    //  - mining      — a melee attack by the local player with a pickaxe-skill tool.
    //  - cooking     — OnCookingAction for the local player.
    //  - fishing     — holding a fishing rod with a FishingFloat within 40 m.
    //  - afk         — no movement, attack, blocking, open window or detected action for 3 minutes.
    internal static class TeamActivity
    {
        private static readonly FieldInfo FAttackChar = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo FAttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly FieldInfo FRightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");

        internal const int None = 0;
        internal const int Afk = 1;
        internal const int Cooking = 2;
        internal const int Building = 3;
        internal const int Mining = 4;
        internal const int Fishing = 5;
        internal const int Chopping = 6;

        // How long a detected action keeps the flag up.
        private const float ChopHold = 3.0f;
        private const float MineHold = 3.0f;
        private const float BuildHold = 4.0f;
        private const float CookHold = 7.5f;
        private const float FishHold = 3.0f;
        private const float IdleSeconds = 180.0f;
        private const float FishRadius = 40.0f;
        /// <summary>
        /// Far enough in the past that every hold window has expired, and below any real time so
        /// Consider's "newer" test works from the start.
        /// </summary>
        private const float Never = -1000f;

        private static float lastChop = Never;
        private static float lastMine = Never;
        private static float lastBuild = Never;
        private static float lastCook = Never;
        private static float lastFish = Never;
        private static float lastActive; // detected movement/combat/window/action
        private static float nextCheck;

        private static Vector3 lastPos;
        private static bool hasLastPos;

        // Null-safe; only the local player counts.
        internal static void OnMeleeAttack(Attack attack)
        {
            if (attack == null || FAttackChar == null || FAttackWeapon == null) return;
            Character c = FAttackChar.GetValue(attack) as Character;
            if (c == null || c != Player.m_localPlayer) return;
            ItemDrop.ItemData wpn = FAttackWeapon.GetValue(attack) as ItemDrop.ItemData;
            // Only tools with a tool tier above zero count, so ordinary weapons with the same
            // skill don't flag chopping or mining.
            if (wpn == null || wpn.m_shared == null || wpn.m_shared.m_toolTier <= 0) return;
            float now = Time.time;
            if (wpn.m_shared.m_skillType == Skills.SkillType.Pickaxes) lastMine = now;
            else if (wpn.m_shared.m_skillType == Skills.SkillType.Axes) lastChop = now;
            else return;
            lastActive = now;
        }

        internal static void OnBuildAction(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            float now = Time.time;
            lastBuild = lastActive = now;
        }

        internal static void OnCookingAction(Humanoid user)
        {
            if (user == null || user != Player.m_localPlayer) return;
            float now = Time.time;
            lastCook = lastActive = now;
        }

        // Drop all cached activity.
        internal static void Reset()
        {
            lastChop = lastMine = lastBuild = lastCook = lastFish = Never;
            // Idle is counted from the reset moment, so a reset never reports afk straight away.
            lastActive = Time.time;
            // Cleared so the first poll after a reset counts as movement instead of comparing
            // against a stale position.
            hasLastPos = false;
        }

        // Current local activity (one of the constants above). Movement and fishing are polled
        // at most every 0.5 s.
        internal static int Current(Player player)
        {
            float now = Time.time;
            if (now >= nextCheck)
            {
                // Throttled to every 0.5 s; the hold windows are seconds long, so a late poll
                // doesn't drop a flag.
                nextCheck = now + 0.5f;
                Poll(player, now);
            }

            int best = None;
            float bestTime = Never;
            Consider(Building, lastBuild, BuildHold, now, ref best, ref bestTime);
            Consider(Chopping, lastChop, ChopHold, now, ref best, ref bestTime);
            Consider(Mining, lastMine, MineHold, now, ref best, ref bestTime);
            Consider(Cooking, lastCook, CookHold, now, ref best, ref bestTime);
            Consider(Fishing, lastFish, FishHold, now, ref best, ref bestTime);
            // Any held action beats afk and None; afk needs 180 s with nothing recorded.
            if (best != None) return best;
            return (now - lastActive) >= IdleSeconds ? Afk : None;
        }

        // A candidate wins if it's in its hold window and newer than the best so far.
        private static void Consider(int activity, float last, float hold, float now,
            ref int best, ref float bestTime)
        {
            // Ties keep the earlier candidate, since equal times fail the strict "newer" test.
            if ((now - last) > hold || last <= bestTime) return;
            best = activity;
            bestTime = last;
        }

        // Movement (more than ~20 cm since the last poll), combat in progress, an open window,
        // and a fishing float near the player while a fishing rod is held.
        private static void Poll(Player player, float now)
        {
            Vector3 pos = player.transform.position;
            // Squared distance 0.04 equals 0.2 m, avoiding a square root.
            bool moved = !hasLastPos || (pos - lastPos).sqrMagnitude > 0.04f;
            hasLastPos = true;
            lastPos = pos;
            if (moved || player.InAttack() || player.IsBlocking() || MapAccess.AnyWindowOpen())
                lastActive = now;

            // Fishing-float proximity.
            ItemDrop.ItemData right = FRightItem != null ? FRightItem.GetValue(player) as ItemDrop.ItemData : null;
            if (right == null || right.m_shared == null || right.m_shared.m_skillType != Skills.SkillType.Fishing) return;
            List<FishingFloat> floats = FishingFloat.GetAllInstances();
            if (floats == null) return;
            for (int i = 0; i < floats.Count; i++)
            {
                FishingFloat f = floats[i];
                if (f == null) continue;
                float d = (f.transform.position - pos).sqrMagnitude;
                // Compared squared: 40 m gives 1600.
                if (d < FishRadius * FishRadius)
                {
                    lastFish = lastActive = now;
                    return;
                }
            }
        }
    }
}
