using System;

namespace Brimevel.Iconsee
{
    internal static class ChatPatches
    {
        /// <summary>
        /// The map's middle click pings through Chat.SendPing; the ping is skipped when that click
        /// toggled a tracked pin. On error vanilla runs.
        /// </summary>
        public static bool SendPingPrefix()
        {
            try { return !TrackedPins.TryToggleUnderCursor(); }
            catch (Exception e) { Plugin.ReportOnce("SendPing", e); return true; }
        }
    }
}
