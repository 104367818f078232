/*
 * Postfix hooks on the player: a death goes to DeathMessages.OnPlayerDeath, and a placed or
 * removed piece counts as a build action for TeamActivity; exceptions go to Plugin.ReportOnce, one
 * key per hook.
 */
using System;

namespace Brimevel.Iconsee
{
    internal static class PlayerPatches
    {
        public static void DeathPostfix(Player __instance)
        {
            try { DeathMessages.OnPlayerDeath(__instance); }
            catch (Exception e) { Plugin.ReportOnce("Death", e); }
        }

        /// <summary>
        /// Only a piece the game reports as placed counts as building.
        /// </summary>
        public static void TryPlacePiecePostfix(Player __instance, bool __result)
        {
            try { if (__result) TeamActivity.OnBuildAction(__instance); }
            catch (Exception e) { Plugin.ReportOnce("PlacePiece", e); }
        }

        /// <summary>
        /// Harmony passes the removal's return value as __result, so only a removal reported as
        /// done counts.
        /// </summary>
        public static void RemovePiecePostfix(Player __instance, bool __result)
        {
            try { if (__result) TeamActivity.OnBuildAction(__instance); }
            catch (Exception e) { Plugin.ReportOnce("RemovePiece", e); }
        }
    }
}
