/*
 * Remembers cooking stations the local player interacted with, each with an expiry 60 seconds
 * after the last interaction. IsCooking reports whether any remembered, unexpired station has a
 * collider within 3 units of a position. Tick removes expired entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Icons
{
    // Станции готовки, с которыми недавно взаимодействовал локальный игрок
    internal static class CookingHud
    {
        // Куда-то ещё отошёл — считаем, что уже не варит: иначе пометка залипнет навсегда
        private const float ActiveWindow = 60f;
        private const float StationRadius = 3f;

        private static readonly Dictionary<CookingStation, float> Interacted = new Dictionary<CookingStation, float>();
        private static readonly List<CookingStation> Dead = new List<CookingStation>();
        /// <summary>
        /// OverlapSphereNonAlloc fills at most 16 colliders, so stations beyond the first 16 hits
        /// are not checked.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[16];

        internal static void OnInteract(CookingStation station, object user)
        {
            if (station == null) return;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return;
            // A repeat interaction pushes the expiry forward, e.g. at time 100 it becomes 160.
            Interacted[station] = Time.time + ActiveWindow;
        }

        internal static bool IsCooking(Vector3 pos)
        {
            if (Interacted.Count == 0) return false;
            int n = Physics.OverlapSphereNonAlloc(pos, StationRadius, Hits);
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i];
                if (c == null) continue;
                // GetComponentInParent lets colliders on child objects of a station count.
                CookingStation st = c.GetComponentInParent<CookingStation>();
                if (st == null) continue;
                if (Interacted.TryGetValue(st, out float exp) && Time.time < exp) return true;
            }
            return false;
        }

        internal static void Tick()
        {
            if (Interacted.Count == 0) return;
            // Expired keys are gathered first and removed afterwards, because changing a
            // Dictionary during its foreach throws.
            Dead.Clear();
            foreach (KeyValuePair<CookingStation, float> kv in Interacted)
                if (Time.time >= kv.Value) Dead.Add(kv.Key);
            for (int i = 0; i < Dead.Count; i++) Interacted.Remove(Dead[i]);
        }
    }
}
