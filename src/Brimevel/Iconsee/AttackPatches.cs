/*
 * Hands each Attack to TeamActivity.OnMeleeAttack; any exception goes to Plugin.ReportOnce instead
 * of propagating.
 */
using System;

namespace Brimevel.Iconsee
{
    internal static class AttackPatches
    {
        public static void MeleePostfix(Attack __instance)
        {
            try { TeamActivity.OnMeleeAttack(__instance); }
            catch (Exception e) { Plugin.ReportOnce("MeleeAttack", e); }
        }
    }
}
