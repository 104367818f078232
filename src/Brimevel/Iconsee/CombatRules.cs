using System;
using System.Collections.Generic;

namespace Brimevel.Iconsee
{
    // Scoring math.
    internal sealed class LeaderEntry
    {
        public long Id;
        public string Name;
        public int Points;
        public int Fights;
        public int Place;      // competition rank on Points (1,1,3)
        public long LastUtc;   // freshest fight fought, decides the name shown
    }

    internal static class CombatRules
    {
        /// <summary>
        /// Two-decimal rounding used for every damage comparison, so 10.004 and 10.001 both count
        /// as 10.00 and tie.
        /// </summary>
        private static double Q(double v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        // Share of a hit's damage that actually landed: `appliedTotal` is the
        // hit's total and `healthBefore` the boss's HP when the hit arrived.
        // NaN is treated as unknown.
        internal static double LandedFraction(double healthBefore, double appliedTotal)
        {
            // Unknown inputs credit the whole hit rather than none of it.
            if (double.IsNaN(appliedTotal) || double.IsNaN(healthBefore)) return 1.0;
            if (appliedTotal <= 0.0) return 1.0;
            if (healthBefore <= 0.0) return 0.0;
            // Overkill is scaled down: a boss with 30 HP left taking a 120-damage hit gives 0.25.
            return healthBefore >= appliedTotal ? 1.0 : healthBefore / appliedTotal;
        }

        // Participants are ranked by damage and score their count down: with
        // 5 on the board, the winner scores 5 and the last one scores 1.
        // Competition ranking: equal damage shares one rank and the next rank
        // skips (1,1,3).
        internal static int PointsFor(int rank, int participants)
        {
            // With 5 participants, rank 1 scores 5 and rank 3 scores 3. The floor of 1 keeps a
            // rank beyond the count from scoring zero or less.
            int p = participants - rank + 1;
            return p < 1 ? 1 : p;
        }

        // ---- Fast-kill integrity -------------------------------------
        // One day of seconds.
        internal const int MaxValidFightSeconds = 86400;

        internal static bool IsValidKill(FightRecord r)
        {
            // A valid kill needs a finished fight, a finite duration in (0, 86400] seconds, a set
            // finish time and at least one scoring participant.
            if (r == null || !r.Finished) return false;
            double d = r.Duration;
            if (double.IsNaN(d) || double.IsInfinity(d)) return false;
            if (d <= 0.0 || d > MaxValidFightSeconds) return false;
            if (r.FinishedUtc <= 0L) return false;
            return CountParticipants(r) > 0;
        }

        internal static int CountParticipants(FightRecord r)
        {
            // Mirror RankFight eligibility: rounded damage > 0.
            int n = 0;
            for (int i = 0; i < r.Players.Count; i++)
                if (Q(r.Players[i].Damage) > 0.0) n++;
            return n;
        }

        // Damage order, ties broken by ID. Rank is a competition rank on the
        // rounded damage.
        internal static List<RankedPlayer> RankFight(FightRecord r)
        {
            List<RankedPlayer> list = new List<RankedPlayer>();
            if (r == null) return list;
            for (int i = 0; i < r.Players.Count; i++)
            {
                FightPlayer p = r.Players[i];
                // Players whose damage rounds to 0.00 are left out and do not count toward the
                // participant total.
                if (Q(p.Damage) <= 0.0) continue;
                list.Add(new RankedPlayer { Id = p.Id, Name = p.Name, Damage = p.Damage });
            }
            list.Sort(delegate(RankedPlayer a, RankedPlayer b)
            {
                int c = Q(b.Damage).CompareTo(Q(a.Damage));
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });

            int participants = list.Count;
            int rank = 0;
            for (int i = 0; i < participants; i++)
            {
                RankedPlayer cur = list[i];
                // A new rank starts only when the rounded damage changes: damages 100, 100, 50
                // give ranks 1, 1, 3 and points 3, 3, 1.
                if (i == 0 || Q(list[i - 1].Damage) != Q(cur.Damage)) rank = i + 1;
                cur.Rank = rank;
                cur.Points = PointsFor(rank, participants);
                list[i] = cur;
            }
            return list;
        }

        // bossPrefab null = every boss fought. Deterministic order throughout.
        // The newest display name wins.
        internal static List<LeaderEntry> Leaderboard(IEnumerable<FightRecord> fights, string bossPrefab)
        {
            Dictionary<long, LeaderEntry> agg = new Dictionary<long, LeaderEntry>();
            foreach (FightRecord r in fights)
            {
                if (r == null || !r.Finished) continue;
                if (bossPrefab != null && !string.Equals(r.BossPrefab, bossPrefab, StringComparison.Ordinal)) continue;
                List<RankedPlayer> ranked = RankFight(r);
                for (int i = 0; i < ranked.Count; i++)
                {
                    RankedPlayer p = ranked[i];
                    LeaderEntry e;
                    if (!agg.TryGetValue(p.Id, out e))
                    {
                        e = new LeaderEntry { Id = p.Id, Name = p.Name };
                        agg[p.Id] = e;
                    }
                    e.Points += p.Points;
                    e.Fights++;
                    // LastUtc starts at 0 and the test is >=, so the first fight always sets a
                    // name, and an equal finish time lets the later record win.
                    if (r.FinishedUtc >= e.LastUtc) { e.LastUtc = r.FinishedUtc; e.Name = p.Name; }
                }
            }

            List<LeaderEntry> list = new List<LeaderEntry>(agg.Values);
            list.Sort(delegate(LeaderEntry a, LeaderEntry b)
            {
                int c = b.Points.CompareTo(a.Points);
                if (c != 0) return c;
                // The name order only arranges the list; Place below depends on Points alone.
                c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);  // name tiebreak
                return c != 0 ? c : a.Id.CompareTo(b.Id);
            });

            int place = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (i == 0 || list[i - 1].Points != list[i].Points) place = i + 1;
                list[i].Place = place;
            }
            return list;
        }

        // Score-relevant main bosses by prefab name; the config list is an
        // additive opt-in.
        private static readonly HashSet<string> MainBosses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader",
            // The frozen phases are the same encounter — all three count.
            "FrozenKing", "FrozenKing_p2", "FrozenKing_p3",
        };

        internal static bool IsMainBoss(Character c)
        {
            if (c == null || !c.IsBoss()) return false;
            string p = c.gameObject.name;
            // Unity appends "(Clone)" to spawned object names. Because the test is i > 0, a name
            // that starts with it is left untouched.
            int i = p.IndexOf("(Clone)", StringComparison.Ordinal);
            if (i > 0) p = p.Substring(0, i);
            p = p.Trim();
            if (MainBosses.Contains(p)) return true;
            // Extra boss names are read from config on every call: comma-separated, trimmed and
            // compared case-insensitively.
            string extras = Plugin.CombatExtraBosses != null ? Plugin.CombatExtraBosses.Value : null;
            if (string.IsNullOrEmpty(extras)) return false;
            string[] parts = extras.Split(',');
            for (int j = 0; j < parts.Length; j++)
                if (string.Equals(parts[j].Trim(), p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The HUD family picker: every boss that has finished fights, prefab-sorted.
        internal static List<string> BossTypes(IEnumerable<FightRecord> fights)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            foreach (FightRecord r in fights)
                if (r != null && r.Finished && !string.IsNullOrEmpty(r.BossPrefab)) set.Add(r.BossPrefab);
            List<string> list = new List<string>(set);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        internal static Dictionary<string, FightRecord> FastestKills(IEnumerable<FightRecord> fights)
        {
            Dictionary<string, FightRecord> best = new Dictionary<string, FightRecord>(StringComparer.Ordinal);
            foreach (FightRecord r in fights)
            {
                // Invalid kills and records without a boss prefab never enter the table.
                if (!IsValidKill(r) || string.IsNullOrEmpty(r.BossPrefab)) continue;
                FightRecord cur;
                if (!best.TryGetValue(r.BossPrefab, out cur) || IsBetter(r, cur))
                    best[r.BossPrefab] = r;
            }
            return best;
        }

        // Shortest duration, then earliest finish, then smallest key, so the
        // result does not depend on the scan order.
        private static bool IsBetter(FightRecord a, FightRecord b)
        {
            int c = a.Duration.CompareTo(b.Duration);
            if (c != 0) return c < 0;
            c = a.FinishedUtc.CompareTo(b.FinishedUtc);
            if (c != 0) return c < 0;
            return string.CompareOrdinal(a.Key, b.Key) < 0;
        }
    }
}
