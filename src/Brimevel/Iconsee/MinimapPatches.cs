using System;

namespace Brimevel.Iconsee
{
    internal static class MinimapPatches
    {
        /// <summary>
        /// Runs after vanilla removal, so both modules drop their record of a pin that is already
        /// gone.
        /// </summary>
        public static void RemovePinPostfix(Minimap.PinData __0)
        {
            try
            {
                TrackedPins.OnPinRemoved(__0);
                ShipMarkers.OnPinRemoved(__0);
            }
            catch (Exception e) { Plugin.ReportOnce("RemovePin", e); }
        }

        /// <summary>
        /// Skips vanilla only when a pin under the cursor was toggled; on error vanilla runs.
        /// </summary>
        public static bool MiddleClickPrefix()
        {
            try { return !TrackedPins.TryToggleUnderCursor(); }
            catch (Exception e) { Plugin.ReportOnce("MiddleClick", e); return true; }
        }
    }
}
