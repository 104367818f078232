/*
 * Lets the local player drop a temporary marker. Once per frame, Tick checks for the place key and
 * hands off to TempMarks.PlaceFromCrosshair, unless text is being typed, the map or another window
 * is open, or the player is dead. TryRayMarchTerrain is a separate helper that finds where a ray
 * meets the generated terrain or the water surface.
 */
using UnityEngine;

namespace Icons
{
    /// <summary>
    /// Временная синяя метка (по умолчанию F6): на том, что в прицеле, — существо, игрок, корабль или поверхность земли.
    /// </summary>
    internal static class QuickPin
    {
        /// <summary>
        /// Heights below this are raised to it, so a ray over the sea stops at the water surface
        /// rather than the seabed.
        /// </summary>
        private const float WaterLevel = 30f;
        private const float MaxRayDistance = 3000f;

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (!Plugin.PlaceMarkKey.Value.IsDown())
            {
                return;
            }
            if (UiUtil.TypingInField() || MapAccess.IsMapOpen() || MapAccess.AnyWindowOpen() || player.IsDead())
            {
                return;
            }
            TempMarks.PlaceFromCrosshair(player);
        }

        /// <summary>
        /// Samples along dir every 8 units up to 3000, at most 375 samples, and stops at the first
        /// sample at or below max(terrain height, water level); dir must be unit length for t to be
        /// in meters. Returns false when there is no generator or nothing is hit.
        /// </summary>
        internal static bool TryRayMarchTerrain(Vector3 origin, Vector3 dir, out Vector3 point)
        {
            point = Vector3.zero;
            var generator = WorldGenerator.instance;
            if (generator == null)
            {
                return false;
            }
            const float step = 8f;
            var prev = origin;
            for (float t = step; t <= MaxRayDistance; t += step)
            {
                var p = origin + dir * t;
                var surface = Mathf.Max(generator.GetHeight(p.x, p.z), WaterLevel);
                if (p.y <= surface)
                {
                    // Уточняем пересечение бисекцией между последним «над» и первым «под» поверхностью.
                    var lo = prev;
                    var hi = p;
                    // Eight halvings shrink the 8 m bracket to 8/256 = 0.03125 m. hi stays at or
                    // below the surface, so the returned point lies on the ground side.
                    for (var i = 0; i < 8; i++)
                    {
                        var mid = (lo + hi) * 0.5f;
                        var midSurface = Mathf.Max(generator.GetHeight(mid.x, mid.z), WaterLevel);
                        if (mid.y <= midSurface)
                        {
                            hi = mid;
                        }
                        else
                        {
                            lo = mid;
                        }
                    }
                    point = hi;
                    return true;
                }
                prev = p;
            }
            return false;
        }
    }
}
