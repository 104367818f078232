/*
 * A prefix hook passes the menu object to IntroSkip.Apply and a postfix passes it to
 * IntroButton.Create, each catching exceptions for Plugin.ReportOnce.
 */
using System;

namespace Brimevel.Iconsee
{
    internal static class FejdStartupPatches
    {
        public static void IntroSkipPrefix(FejdStartup __instance)
        {
            try { IntroSkip.Apply(__instance); }
            catch (Exception e) { Plugin.ReportOnce("IntroSkip", e); }
        }

        public static void IntroButtonPostfix(FejdStartup __instance)
        {
            try { IntroButton.Create(__instance); }
            catch (Exception e) { Plugin.ReportOnce("IntroButton", e); }
        }
    }
}
