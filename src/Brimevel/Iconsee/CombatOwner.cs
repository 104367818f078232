using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brimevel.Iconsee
{
    /// <summary>
    /// Maps an attacker to the player credited with its damage. A tamed creature is credited to its
    /// tamer by name, with a per-ZDO memory of the last resolved ID as a fallback.
    /// </summary>
    internal static class CombatOwner
    {
        // The tamed monster's tell:
        // ZDO string "follow" = tamer's PLAYER NAME. Not the UID.
        private const string FollowKey = "follow";

        private struct Mem
        {
            public long Id;      // player ID the owner had when we last resolved it
            public string Name;  // and their name at the time
        }

        /// <summary>
        /// Keyed by the creature's ZDO uid string. Entries are written only after a unique name
        /// match with a nonzero player ID.
        /// </summary>
        private static readonly Dictionary<string, Mem> Memory
            = new Dictionary<string, Mem>(StringComparer.Ordinal);
        private const int MaxMemory = 512;

        internal static void Reset() { Memory.Clear(); }

        // Player ID + name of who truly dealt damage. 0 = unknown.
        internal static long Resolve(Character attacker, out string name)
        {
            name = null;
            if (attacker == null) return 0;
            Player pl = attacker as Player;
            if (pl != null)
            {
                // 0 = ID not assigned yet. Never credit that.
                long id = pl.GetPlayerID();
                if (id == 0) return 0;
                name = pl.GetPlayerName();
                return id;
            }
            return ResolveCreature(attacker, out name);
        }

        private static long ResolveCreature(Character creature, out string name)
        {
            name = null;
            ZNetView nv = creature.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return 0;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return 0;

            string key = zdo.m_uid.ToString();
            Mem last;
            bool has = Memory.TryGetValue(key, out last);

            string follow = zdo.GetString(FollowKey, "");
            if (follow.Length > 0)
            {
                // Resolve the NAME to a live player object.
                List<Player> players = Player.GetAllPlayers();
                Player match = null;
                int matches = 0;
                bool exact = false;
                for (int i = 0; i < players.Count; i++)
                {
                    Player p = players[i];
                    if (p == null || !string.Equals(p.GetPlayerName(), follow,
                                                    StringComparison.Ordinal)) continue;
                    matches++; match = p;
                    // Several players with the tamer's name are only accepted when one of them has
                    // the remembered ID.
                    if (has && p.GetPlayerID() == last.Id) exact = true;
                }

                if (matches == 1)
                {
                    long id = match.GetPlayerID();
                    // An unassigned ID of 0 is never credited; it falls through to the memory
                    // below.
                    if (id != 0)
                    {
                        name = match.GetPlayerName();
                        Remember(key, id, name);
                        return id;
                    }
                }
                else if (matches > 1 && !exact)
                {
                    // Ambiguous (two characters share the name) and the memory
                    // is missing or a different player: refuse rather than
                    // guess.
                    return 0;
                }
                // matches > 1 && exact: ID memory disambiguates.
            }

            // Also reached when the follow string is empty, so a creature resolved once keeps its
            // last remembered owner; a follow name other than the remembered one is not theirs.
            if (has && (follow.Length == 0 || follow == last.Name))   // tamer offline: fall back to memory
            {
                name = last.Name;
                return last.Id;
            }
            return 0;           // wild / no tell / unresolvable — don't guess
        }

        private static void Remember(string zkey, long id, string name)
        {
            // At the cap the whole memory is dropped, not one entry. Offline tamers then resolve
            // to 0 until they are matched again.
            if (Memory.Count >= MaxMemory) Memory.Clear();
            Memory[zkey] = new Mem { Id = id, Name = name };
        }

        internal static Player FindPlayer(long id)
        {
            // 0 means unknown throughout, so it never matches a player.
            if (id == 0) return null;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].GetPlayerID() == id) return all[i];
            return null;
        }
    }
}
