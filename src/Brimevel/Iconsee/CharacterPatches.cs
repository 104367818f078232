/*
 * Passes a damaged Character and its HitData to DeathMessages, then to TeamHud; an exception goes
 * to Plugin.ReportOnce and skips any later handler.
 */
using System;

namespace Brimevel.Iconsee
{
    internal static class CharacterPatches
    {
        public static void DamagePostfix(Character __instance, HitData __0)
        {
            try
            {
                DeathMessages.OnDamage(__instance, __0);
                TeamHud.OnDamage(__instance, __0);
            }
            catch (Exception e) { Plugin.ReportOnce("Damage", e); }
        }
    }
}
