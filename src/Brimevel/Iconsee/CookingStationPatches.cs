/*
 * Three postfix hooks that report the humanoid who acted to TeamActivity.OnCookingAction; each
 * catches any exception so that it never reaches the hooked game method and passes it to
 * Plugin.ReportOnce under its own key.
 */
using System;

namespace Brimevel.Iconsee
{
    internal static class CookingStationPatches
    {
        public static void UseItemPostfix(Humanoid __0)
        {
            try { TeamActivity.OnCookingAction(__0); }
            catch (Exception e) { Plugin.ReportOnce("CookUseItem", e); }
        }

        public static void InteractPostfix(Humanoid __0)
        {
            try { TeamActivity.OnCookingAction(__0); }
            catch (Exception e) { Plugin.ReportOnce("CookInteract", e); }
        }

        /// <summary>
        /// __1 is the user; __0 is the switch that was used.
        /// </summary>
        public static void AddFoodPostfix(Humanoid __1)
        {
            try { TeamActivity.OnCookingAction(__1); }
            catch (Exception e) { Plugin.ReportOnce("CookAddFood", e); }
        }
    }
}
