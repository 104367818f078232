/*
 * Calls the plugin's rules directly inside the test process: fight ranking and leaderboards, the
 * landed fraction of a killing blow, fastest kills, the fight line codec, the DPS meter, the
 * combat store, ZDO ownership of a running fight, damage-over-time attribution, activity detection
 * and language matching. Each test sets the game singletons (ZNet, ZDOMan, ZNetScene,
 * Localization, Player.m_localPlayer) and Time.time as it needs them. The static constructor binds
 * the few config entries the rules read. Because all of this is process-wide state, the class runs
 * in a collection that is never run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Brimevel.Iconsee;
using UnityEngine;
using Xunit;

namespace Iconsee.Tests
{
    // The plugin's rules called in this process; they share the plugin's static state.
    [CollectionDefinition("plugin statics", DisableParallelization = true)]
    public class PluginStatics { }

    [Collection("plugin statics")]
    public class RulesTests
    {
        /// <summary>
        /// Every message any log source writes, stored as "Level text". It is locked because
        /// logging may come from another thread, and tests clear it before they check it.
        /// </summary>
        private static readonly List<string> Warnings = new List<string>();

        static RulesTests()
        {
            // Set before the config file is created, so test.cfg and the store's data files land
            // in a fresh temp directory.
            Paths.BepInExRootPath = HostProcess.NewDataDir();
            Plugin.Log = new ManualLogSource("test");
            // The handler is static and stays for the life of the process, so Warnings collects
            // messages from every test in this class.
            ManualLogSource.Written += (level, source, data) => { lock (Warnings) Warnings.Add(level + " " + data); };
            var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, "test.cfg"), new BepInPlugin("test", "test", "1.0"));
            // Only the three entries the rules read are bound, and Language starts as English.
            Plugin.LanguageSetting = cfg.Bind("General", "Language", LanguageMode.English, "");
            Plugin.CombatEnabled = cfg.Bind("Combat", "Enabled", true, "");
            Plugin.CombatExtraBosses = cfg.Bind("Combat", "ExtraBosses", "", "");
        }

        /// <summary>
        /// Builds a finished fight in world 7, the world the store tests open; players keep the
        /// given order.
        /// </summary>
        private static FightRecord Fight(string key, string boss, double start, double end, long utc, params (long id, string name, double dmg)[] players)
        {
            var r = new FightRecord { Key = key, WorldUid = 7, BossPrefab = boss, BossName = "$enemy_" + boss, StartTime = start, EndTime = end, FinishedUtc = utc, Finished = true };
            foreach (var p in players) r.Players.Add(new FightPlayer { Id = p.id, Name = p.name, Damage = p.dmg });
            return r;
        }

        [Fact]
        public void RankingSharesRanksOnEqualRoundedDamageAndScoresDownward()
        {
            // A's 100.001 and B's 100.004 round to the same value and share rank 1, with A listed
            // first by id. C's 50 is ranked 3, not 2, and D's 0.001 rounds to zero and drops out.
            // With three participants, the points go 3, 3, 1.
            var r = Fight("k", "Eikthyr", 0, 10, 100, (3, "C", 50), (2, "B", 100.004), (1, "A", 100.001), (4, "D", 0.001));
            List<RankedPlayer> ranked = CombatRules.RankFight(r);
            // D's damage rounds to nothing: out, and not counted among the participants.
            Assert.Equal(new long[] { 1, 2, 3 }, ranked.Select(p => p.Id));
            Assert.Equal(new[] { 1, 1, 3 }, ranked.Select(p => p.Rank));
            Assert.Equal(new[] { 3, 3, 1 }, ranked.Select(p => p.Points));
            Assert.Equal(1, CombatRules.PointsFor(7, 5));

            // Points add up over fights; a boss filter keeps that boss's fights; the newest name wins.
            var fights = new[] { r, Fight("k2", "gd_king", 0, 10, 200, (1, "A2", 10), (3, "C", 90)) };
            List<LeaderEntry> all = CombatRules.Leaderboard(fights, null);
            Assert.Equal(new[] { "A2", "B", "C" }, all.Select(e => e.Name));
            Assert.Equal(new[] { 4, 3, 3 }, all.Select(e => e.Points));
            Assert.Equal(new[] { 1, 2, 2 }, all.Select(e => e.Place));
            // In gd_king's fight alone, C's 90 beats A2's 10, so C leads.
            Assert.Equal(new[] { "C", "A2" }, CombatRules.Leaderboard(fights, "gd_king").Select(e => e.Name));
            // Each boss prefab is listed once.
            Assert.Equal(new[] { "Eikthyr", "gd_king" }, CombatRules.BossTypes(fights));
        }

        [Fact]
        public void LandedFractionCutsOverkillAndTreatsUnknownsAsWhole()
        {
            // The first argument is what the target has left and the second is the hit, as the
            // values bear out. 30 left of a 120 hit lands a quarter, 300 left lands all of it, and
            // 0 left lands nothing. NaN left, or a zero hit, counts as landed in full.
            Assert.Equal(0.25, CombatRules.LandedFraction(30, 120));
            Assert.Equal(1.0, CombatRules.LandedFraction(300, 120));
            Assert.Equal(0.0, CombatRules.LandedFraction(0, 120));
            Assert.Equal(1.0, CombatRules.LandedFraction(double.NaN, 120));
            Assert.Equal(1.0, CombatRules.LandedFraction(30, 0));
        }

        [Fact]
        public void FastestKillTakesValidKillsAndBreaksTiesByFinishThenKey()
        {
            // quick and tie both last 30 s and finished at 500, so the key decides and "a" beats
            // "b"; slow lasts 90 s. empty (no players) and unfinished are shorter but invalid, and
            // tooLong runs past the limit.
            var quick = Fight("b", "Eikthyr", 0, 30, 500, (1, "A", 10));
            var tie = Fight("a", "Eikthyr", 10, 40, 500, (1, "A", 10));
            var slow = Fight("c", "Eikthyr", 0, 90, 100, (1, "A", 10));
            var empty = Fight("d", "Eikthyr", 0, 5, 100);
            var unfinished = Fight("e", "Eikthyr", 0, 1, 100, (1, "A", 10));
            unfinished.Finished = false;
            var tooLong = Fight("f", "Eikthyr", 0, CombatRules.MaxValidFightSeconds + 1, 100, (1, "A", 10));
            Dictionary<string, FightRecord> best = CombatRules.FastestKills(new[] { slow, quick, tie, empty, unfinished, tooLong });
            Assert.Same(tie, best["Eikthyr"]);
            Assert.False(CombatRules.IsValidKill(empty));
            Assert.False(CombatRules.IsValidKill(tooLong));
        }

        [Fact]
        public void FightCodecRoundTripsAndRejectsDamagedLines()
        {
            // The name holds the separators |, ;, :, comma and %, and Revision, Hits,
            // UnknownDamage and the Fire type are set, so the round trip covers escaping and every
            // field.
            var r = Fight("w:1:2", "Eikthyr", 1.5, 9.25, 123, (5, "Odd|Name;:,%", 77.125));
            r.Revision = 4;
            r.Hits = 9;
            r.UnknownDamage = 2.5;
            r.Types[CombatTypes.Fire] = 12.75;
            string line = FightCodec.Serialize(r);
            Assert.True(FightCodec.TryParse(line, out FightRecord back));
            Assert.Equal(line, FightCodec.Serialize(back));
            Assert.Equal("Odd|Name;:,%", back.Players[0].Name);

            string[] f = line.Split('|');
            // Each of these is rejected: different first two characters, only 14 fields, a NaN
            // start time, and a player entry without its damage.
            Assert.False(FightCodec.TryParse("F2" + line.Substring(2), out _));
            Assert.False(FightCodec.TryParse(string.Join("|", f.Take(14)), out _));
            Assert.False(FightCodec.TryParse(line.Replace("|1.5|", "|NaN|"), out _));
            Assert.False(FightCodec.TryParse(line.Replace(":77.125", ""), out _));
            // Field 14 holds the players. Left empty, the line still parses, with no players.
            f[14] = "";
            Assert.True(FightCodec.TryParse(string.Join("|", f), out FightRecord none));
            Assert.Empty(none.Players);
        }

        [Fact]
        public void DpsMeterDividesByTheBurstKeepsThePeakAndLeavesAfterQuiet()
        {
            var m = new DpsMeter();
            // Add takes the amount and then the time. A lone sample of 12 reads as 12 at 10.4 s.
            // With 18 more at 12 s, the burst from 10 to 12 s gives 30 / 2 = 15.
            m.Add(12f, 10f);
            Assert.Equal(12.0, m.Current(10.4f), 3);
            m.Add(18f, 12f);
            Assert.Equal(15.0, m.Current(12f), 3);
            // Samples older than 5 s leave the window.
            Assert.Equal(18.0 / 5.0, m.Current(16f), 3);
            // At 17.5 s both samples have left the window and the current figure is 0, while the
            // peak of 15 and the total of 30 remain.
            Assert.Equal(0.0, m.Current(17.5f));
            Assert.Equal(15.0, m.MaxDps, 3);
            Assert.Equal(30.0, m.Total);
            // A NaN or negative amount is ignored and leaves the total at 30.
            m.Add(float.NaN, 18f);
            m.Add(-4f, 18f);
            Assert.Equal(30.0, m.Total);
            // Between Tick(31) and Tick(32.5) the quiet lasts long enough for the meter to drop
            // its data, its total and its peak.
            m.Tick(31f);
            Assert.True(m.HasData);
            m.Tick(32.5f);
            Assert.False(m.HasData);
            Assert.Equal(0.0, m.Total);
            Assert.Equal(0.0, m.MaxDps);
        }

        [Fact]
        public void CombatStoreSavesLoadsAndSkipsWhatItCannotUse()
        {
            // Cleared here so the check below sees only this test's warnings.
            Warnings.Clear();
            CombatStore.Open(7);
            // Add returns true only when it stores the record. A repeated key, another world's
            // record (8 against the open 7) and an unfinished fight are refused.
            Assert.True(CombatStore.Add(Fight("k1", "Eikthyr", 0, 10, 100, (1, "A", 10))));
            Assert.False(CombatStore.Add(Fight("k1", "Eikthyr", 0, 10, 100, (1, "A", 10))));
            var other = Fight("k2", "Eikthyr", 0, 10, 100);
            other.WorldUid = 8;
            Assert.False(CombatStore.Add(other));
            var unfinished = Fight("k3", "Eikthyr", 0, 10, 100);
            unfinished.Finished = false;
            Assert.False(CombatStore.Add(unfinished));
            // Saved a little after the change, not at once.
            CombatStore.Tick(1f);
            // The file the store writes for world 7.
            string path = MapAccess.DataPath("combat_7", ".txt");
            Assert.False(File.Exists(path));
            CombatStore.Tick(3.5f);
            Assert.True(File.Exists(path));
            CombatStore.Close();

            // A line that does not parse and a world-8 record are appended. On reopening only k1
            // is kept, and the warning ends with 2, matching the two appended lines.
            File.AppendAllText(path, "garbage\n" + FightCodec.Serialize(other) + "\n");
            CombatStore.Open(7);
            Assert.Equal(new[] { "k1" }, CombatStore.All.Select(r => r.Key));
            Assert.Contains(Warnings, w => w.StartsWith("Warning Failed to read the combat history") && w.EndsWith("2"));
            CombatStore.Close();

            // A file that cannot be read is not saved over.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) CombatStore.Open(7);
            Assert.True(CombatStore.Add(Fight("k4", "Eikthyr", 0, 10, 100, (1, "A", 10))));
            CombatStore.Close();
            Assert.Contains("|k1|", File.ReadAllText(path));
        }

        [Fact]
        public void OnlyTheBossOwnerRewritesTheFightAndOnlyItsOwnLastWrite()
        {
            // UID 1 is this peer. The singletons are fresh, so no ZDO or fight from another test
            // is seen; ZNet.instance is cleared at the end.
            ZNet.SetUID(1);
            ZDOMan.instance = new ZDOMan();
            ZNetScene.instance = new ZNetScene();
            ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
            CombatStore.Open(7);
            CombatFights.Reset();
            Character boss = Make<Humanoid>("Eikthyr");
            ZNetView nview = boss.GetComponent<ZNetView>();
            ZDO zdo = nview.GetZDO();
            // OnBossHit and Tick read Time.time, so it is set before each call; it is not reset
            // afterwards.
            Time.time = 2000f;
            // A's 100 starts the fight and writes it to the boss's ZDO under Iconsee_cfight.
            CombatFights.OnBossHit(boss, nview, new float[0], new List<CombatPart> { new CombatPart { Id = 1, Name = "A", Amount = 100f } });
            // The boss moves to another peer, which records a hit of its own.
            zdo.SetOwner(2);
            Assert.True(FightCodec.TryParse(zdo.GetString("Iconsee_cfight"), out FightRecord theirs));
            theirs.Players.Add(new FightPlayer { Id = 2, Name = "B", Damage = 50 });
            // The peer raises the revision as it rewrites the record.
            theirs.Revision++;
            zdo.Set("Iconsee_cfight", FightCodec.Serialize(theirs));
            string written = zdo.GetString("Iconsee_cfight");
            Time.time = 2010f;
            // While peer 2 owns the ZDO, Tick leaves its text untouched.
            CombatFights.Tick(2010f);
            Assert.Equal(written, zdo.GetString("Iconsee_cfight"));
            // Back here, the peer's record is carried on, not this peer's older one.
            zdo.SetOwner(1);
            Time.time = 2020f;
            CombatFights.Tick(2020f);
            Assert.Equal(written, zdo.GetString("Iconsee_cfight"));
            Time.time = 2030f;
            // A's new 10 is added to the peer's record: A goes from 100 to 110, and B's 50 is
            // kept.
            CombatFights.OnBossHit(boss, nview, new float[0], new List<CombatPart> { new CombatPart { Id = 1, Name = "A", Amount = 10f } });
            Assert.True(FightCodec.TryParse(zdo.GetString("Iconsee_cfight"), out FightRecord now));
            Assert.Equal(new[] { 110.0, 50.0 }, now.Players.Select(pl => pl.Damage));
            CombatStore.Close();
            ZNet.instance = null;
        }
    
        /// <summary>
        /// Builds a character of type T under a GameObject named after the prefab, with a ZNetView
        /// bound to a new ZDO at the origin. ZDOMan.instance must be set first.
        /// </summary>
        private static T Make<T>(string prefab) where T : Character
        {
            var go = new GameObject(prefab);
            T c = go.AddComponent<T>();
            go.AddComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, prefab));
            return c;
        }

        [Fact]
        public void DotTicksAreSharedByPoolAndPoisonGoesToTheLargestApplication()
        {
            ZNet.SetUID(1);
            ZDOMan.instance = new ZDOMan();
            ZNetScene.instance = new ZNetScene();
            CombatDot.Reset();
            Character target = Make<Humanoid>("Troll");
            Player a = Make<Player>("Player"), b = Make<Player>("Player");
            // The playerID on each ZDO is the id the shares report: 11 for a and 22 for b.
            a.GetComponent<ZNetView>().GetZDO().Set("playerID", 11L);
            b.GetComponent<ZNetView>().GetZDO().Set("playerID", 22L);
            // Pooling counts only between EnterHit and ExitHit, with p set as the hit's attacker.
            void Apply(Player p, int channel, float damage)
            {
                var hit = new HitData();
                hit.SetAttacker(p);
                CombatDot.EnterHit(target, hit);
                CombatDot.PoolAdd(target, channel, damage);
                CombatDot.ExitHit();
            }
            // Builds a hit of the given type carrying fire and poison amounts, and lets
            // ConsumeTick split it among the pools.
            HitData Tick(HitData.HitType type, float fire, float poison)
            {
                var t = new HitData { m_hitType = type };
                t.m_damage.m_fire = fire;
                t.m_damage.m_poison = poison;
                CombatDot.ConsumeTick(target, t);
                return t;
            }

            Apply(a, CombatTypes.Fire, 30f);
            Apply(b, CombatTypes.Fire, 10f);
            // Outside a hit nothing is pooled.
            CombatDot.PoolAdd(target, CombatTypes.Fire, 100f);
            // The pools hold 30 and 10, and the 100 added outside a hit is absent. So the 8 tick
            // splits as 30 / 40 = 0.75 and 10 / 40 = 0.25.
            Tick(HitData.HitType.Burning, 8f, 0f);
            Assert.True(CombatDot.HasSplit);
            Assert.Equal(new long[] { 11, 22 }, CombatDot.FireShares.Select(x => x.Id));
            Assert.Equal(new[] { 0.75f, 0.25f }, CombatDot.FireShares.Select(x => (float)Math.Round(x.Frac, 3)));
            // A tick larger than the pools leaves the rest unowned.
            Tick(HitData.HitType.Burning, 40f, 0f);
            Assert.Equal(0.8f, CombatDot.FireShares.Sum(x => x.Frac), 3);

            Apply(a, CombatTypes.Poison, 30f);
            Apply(b, CombatTypes.Poison, 20f);
            Tick(HitData.HitType.Poisoned, 0f, 10f);
            // Poison is not split: a's 30 beats b's 20, and a owns the whole tick.
            Assert.Equal(11, CombatDot.PoisonShares.Single().Id);
            Apply(b, CombatTypes.Poison, 20f);
            // b's extra 20 makes its application the largest, so b owns this tick.
            Tick(HitData.HitType.Poisoned, 0f, 5f);
            Assert.Equal(22, CombatDot.PoisonShares.Single().Id);

            // A plain hit is no tick: nothing is split.
            Tick(HitData.HitType.PlayerHit, 5f, 0f);
            Assert.False(CombatDot.HasSplit);
        }

        [Fact]
        public void ToolOfTierZeroIsNoChoppingAndTheLatestActionWins()
        {
            // A local player is set for the activity calls and cleared again in finally.
            Player me = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = me;
            try
            {
                Time.time = 500f;
                TeamActivity.Reset();
                // An axe skill with tool tier 0 counts as no chopping. Raising the tier to 1 makes
                // the same swing count as Chopping.
                var axe = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_skillType = Skills.SkillType.Axes } };
                TeamActivity.OnMeleeAttack(new Attack { m_character = me, m_weapon = axe });
                Assert.Equal(TeamActivity.None, TeamActivity.Current(me));
                axe.m_shared.m_toolTier = 1;
                TeamActivity.OnMeleeAttack(new Attack { m_character = me, m_weapon = axe });
                Assert.Equal(TeamActivity.Chopping, TeamActivity.Current(me));
                Time.time = 501f;
                // Each newer action replaces the current activity: building at 501 s, then cooking
                // at 502 s.
                TeamActivity.OnBuildAction(me);
                Assert.Equal(TeamActivity.Building, TeamActivity.Current(me));
                Time.time = 502f;
                TeamActivity.OnCookingAction(me);
                Assert.Equal(TeamActivity.Cooking, TeamActivity.Current(me));
                // The build's hold of 4 s is over; cooking holds for 7.5 s.
                Time.time = 505.5f;
                // 501 + 4 = 505 is already past, but 502 + 7.5 = 509.5 is not, so cooking still
                // holds at 505.5 s.
                Assert.Equal(TeamActivity.Cooking, TeamActivity.Current(me));
            }
            finally { Player.m_localPlayer = null; }
        }

        [Fact]
        public void GameLanguageIsMatchedByPrefixAndAnUnknownOneIsEnglish()
        {
            Localization.instance = new Localization();
            // Auto makes Loc follow Localization.instance.m_language. The finally block puts
            // English back for the other tests.
            Plugin.LanguageSetting.Value = LanguageMode.Auto;
            try
            {
                // Portuguese_Brazilian and Chinese_Trad match by their prefixes. Swedish matches
                // nothing and falls back to English.
                foreach (var (game, code) in new[] { ("Portuguese_Brazilian", "pt"), ("Chinese_Trad", "zh"), ("Swedish", "en"), ("Russian", "ru") })
                {
                    Localization.instance.m_language = game;
                    Assert.Equal(code, Loc.Current);
                    // T returns a text other than the key itself, so the key has a translation in
                    // each of these languages.
                    Assert.NotEqual("log.panelFallback", Loc.T("log.panelFallback"));
                }
            }
            finally { Plugin.LanguageSetting.Value = LanguageMode.English; Localization.instance = null; }
        }

        [Fact]
        public void MissingPatchTargetIsWarnedAboutUnlessItIsDeclaredOnly()
        {
            // TryPatch is private, so it is invoked through reflection. Its target,
            // Minimap.NoSuchMethod, does not exist.
            var tryPatch = typeof(Plugin).GetMethod("TryPatch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Warnings.Clear();
            // With the last argument true, the missing target is passed over without a warning.
            // With false, it warns and names the type and method.
            tryPatch.Invoke(null, new object[] { null, typeof(Minimap), "NoSuchMethod", null, typeof(MinimapPatches), "RemovePinPostfix", false, true });
            Assert.Empty(Warnings);
            tryPatch.Invoke(null, new object[] { null, typeof(Minimap), "NoSuchMethod", null, typeof(MinimapPatches), "RemovePinPostfix", false, false });
            Assert.Equal(new[] { "Warning Patch target method not found: Minimap.NoSuchMethod" }, Warnings);
        }
    }
}
