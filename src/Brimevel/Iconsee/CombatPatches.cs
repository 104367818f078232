/*
 * Hooks game methods at runtime with Harmony so a combat tracker and a combat cursor can observe
 * and steer play. Damage hooks pair a prefix and postfix through Harmony's __state, so
 * CombatCollector sees each hit before and after it lands, and death is reported separately. The
 * RPC damage hooks bracket a hit with CombatDot.EnterHit and ExitHit, while the fire, spirit and
 * poison hooks pool queued damage by type. The input hooks read CombatCursor.Active to hold back
 * mouse look, input and attack or block controls while the cursor is up. Nearly every hook catches
 * its own exceptions and reports each source key through Plugin.ReportOnce.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Brimevel.Iconsee
{
    internal static class CombatPatches
    {
        internal static void Apply(Harmony harmony)
        {
            Hook(harmony, typeof(Character), "ApplyDamage", "ApplyDamagePrefix", "ApplyDamagePostfix");
            Hook(harmony, typeof(Character), "OnDeath", null, "DeathPostfix");
            Hook(harmony, typeof(Character), "RPC_Damage", "RpcDamagePrefix", "RpcDamagePostfix");
            Hook(harmony, typeof(Character), "AddFireDamage", "PoolFirePrefix", null);
            Hook(harmony, typeof(Character), "AddSpiritDamage", "PoolSpiritPrefix", null);
            Hook(harmony, typeof(Character), "AddPoisonDamage", "PoolPoisonPrefix", null);
            Hook(harmony, typeof(GameCamera), "UpdateMouseCapture", "MouseCapturePrefix", null);
            Hook(harmony, typeof(PlayerController), "TakeInput", "TakeInputPrefix", null);
            // The result is kept because TakeInputPrefix only lets the original input pass once
            // SetControls is known to be hooked and clearing attack and block.
            CombatCursor.ControlsPatched = Hook(harmony, typeof(Player), "SetControls", "SetControlsPrefix", null);
            // Quiet, so a missing or failing SetMouseLook patch leaves no warning.
            Hook(harmony, typeof(Player), "SetMouseLook", "MouseLookPrefix", null, quiet: true);
        }

        /// <summary>
        /// Returns true only when the patch was applied; a method not found or an exception yields
        /// false. Prefix and postfix name static methods of this class, and a null name leaves that
        /// side unpatched.
        /// </summary>
        private static bool Hook(Harmony harmony, Type type, string method, string prefix, string postfix, bool quiet = false)
        {
            try
            {
                MethodBase original = AccessTools.Method(type, method);
                if (original == null)
                {
                    if (!quiet)
                        Plugin.Log.LogWarning(Loc.T("log.patchMissing") + type.Name + "." + method);
                    return false;
                }
                harmony.Patch(original,
                    prefix != null ? new HarmonyMethod(typeof(CombatPatches), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(CombatPatches), postfix) : null);
                return true;
            }
            catch (Exception e)
            {
                if (!quiet)
                    Plugin.Log.LogWarning(Loc.T("log.patchFailed") + type.Name + "." + method + " — " + e.Message);
                return false;
            }
        }

        public static void ApplyDamagePrefix(Character __instance, HitData __0, out float __state)
        {
            // Defaults to -1 so that if Before throws, the postfix sees a negative state and skips
            // After; a negative value returned by Before skips it as well.
            __state = -1f;
            try { __state = CombatCollector.Before(__instance, __0); }
            catch (Exception e) { Plugin.ReportOnce("CombatBefore", e); }
        }

        public static void ApplyDamagePostfix(Character __instance, HitData __0, float __state)
        {
            if (__state < 0f) return;
            try { CombatCollector.After(__instance, __0, __state); }
            catch (Exception e) { Plugin.ReportOnce("CombatAfter", e); }
        }

        public static void DeathPostfix(Character __instance)
        {
            try { CombatCollector.OnDeath(__instance); }
            catch (Exception e) { Plugin.ReportOnce("CombatDeath", e); }
        }

        public static void RpcDamagePrefix(Character __instance, HitData __1)
        {
            // Entry is only recorded while combat tracking is enabled.
            try { if (Plugin.CombatEnabled.Value) CombatDot.EnterHit(__instance, __1); }
            catch (Exception e) { Plugin.ReportOnce("CombatRpcEnter", e); }
        }

        public static void RpcDamagePostfix()
        {
            // Runs without a guard or the enabled check, so ExitHit is called on every RPC hit,
            // including ones that never entered.
            CombatDot.ExitHit();
        }

        public static void PoolFirePrefix(Character __instance, float __0)
        {
            try { CombatDot.PoolAdd(__instance, CombatTypes.Fire, __0); }
            catch (Exception e) { Plugin.ReportOnce("CombatPool", e); }
        }

        public static void PoolSpiritPrefix(Character __instance, float __0)
        {
            try { CombatDot.PoolAdd(__instance, CombatTypes.Spirit, __0); }
            catch (Exception e) { Plugin.ReportOnce("CombatPool", e); }
        }

        public static void PoolPoisonPrefix(Character __instance, float __0)
        {
            try { CombatDot.PoolAdd(__instance, CombatTypes.Poison, __0); }
            catch (Exception e) { Plugin.ReportOnce("CombatPool", e); }
        }

        public static bool MouseCapturePrefix()
        {
            // A true result from Update skips the game's mouse capture; after an exception it
            // returns true so the original still runs.
            try { return !CombatCursor.Update(); }
            catch (Exception e) { Plugin.ReportOnce("CombatCursor", e); return true; }
        }

        public static bool TakeInputPrefix(bool __0, ref bool __result)
        {
            if (!CombatCursor.Active) return true;
            // When __0 is false and SetControls is hooked, the original runs, and
            // SetControlsPrefix then strips attack and block; otherwise the result is forced to
            // false and the original skipped.
            if (!__0 && CombatCursor.ControlsPatched) return true;
            __result = false;
            return false;
        }

        public static void SetControlsPrefix(
            ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            // Only attack and block flags are cleared, so other controls still reach the player.
            if (!CombatCursor.Active) return;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
        }

        public static bool MouseLookPrefix()
        {
            // Mouse look is skipped while the cursor is active.
            return !CombatCursor.Active;
        }
    }
}
