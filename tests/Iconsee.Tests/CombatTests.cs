/*
 * Drives a separate host process with typed commands (spawn, hit, wait, key, mouse, click) and
 * reads the combat analyzer back from the host's "ui" dump, where each panel cell is an object
 * path of row and column. The tests check whose damage the meter counts, how a boss fight between
 * two joined hosts is recorded, stored, shared and ranked, when the cursor and wheel act on the
 * panel, and how a fight ends without a player's last hit. Spawned creatures are addressed as c1,
 * c2 and so on in spawn order.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Iconsee.Tests.MapTests;

namespace Iconsee.Tests
{
    // The combat analyzer through the host: meter, attribution, boss fights, the panel.
    public class CombatTests
    {
        /// <summary>
        /// Ui matches by prefix, so the trailing space after the column keeps "C1" from also
        /// matching "C10" or the cell's child objects. SingleOrDefault throws on two matches, and a
        /// missing cell yields an empty string, so the caller's Assert.Contains fails on it.
        /// </summary>
        private static string Cell(HostProcess h, int row, int col) =>
            h.Ui("/Icons_CombatAnalyzer/Panel/Row" + row + "/C" + col + " ").SingleOrDefault() ?? "";

        /// <summary>
        /// Moves the mouse to the centre of the first button label whose text is exactly the given
        /// one, then clicks. Callers hold LeftAlt first, because without it the panel ignores
        /// clicks.
        /// </summary>
        private static void ClickLabel(HostProcess h, string text)
        {
            h.Run(Center(h.Ui("/Icons_CombatAnalyzer/Panel/Btn/Label").First(l => l.Contains("text \"" + text + "\""))));
            h.Run("click");
        }

        [Fact]
        public void MeterCountsOwnTamedAndDotDamageAndTheKeyTogglesThePanel()
        {
            using var h = new HostProcess(null, "--quiet-rpc");
            h.Run("spawn Troll 0 3");
            // The panel object does not exist at all before the toggle key is pressed.
            Assert.Empty(h.Ui("/Icons_CombatAnalyzer"));
            h.Run("key F8");
            // Two hits of 20 land within one second: the total cell shows 40 and the current-DPS
            // cell shows 40.0.
            h.Run("hit c1 20");
            h.Run("wait 0.5");
            h.Run("hit c1 20");
            h.Run("wait 0.3");
            Assert.Contains("text \"40\"", Cell(h, 2, 1));
            Assert.Contains("text \"40.0\"", Cell(h, 0, 1));
            Assert.Contains("text \"Current DPS\"", Cell(h, 0, 0));

            // A tamed wolf's bite is its tamer's.
            h.Run("spawn Wolf 1 1 tamed");
            // The wolf is c2, and its 30 is added to the player's 40, giving 70.
            h.Run("hit c1 30 from c2");
            h.Run("wait 0.3");
            Assert.Contains("text \"70\"", Cell(h, 2, 1));
            // Burning and poison ticks go to whoever set them, a wild creature's hits to nobody.
            h.Run("hit c1 50 fire");
            // 70 + 50 fire + 25 poison = 145, once the six-second wait has let every tick land.
            h.Run("hit c1 25 poison");
            h.Run("wait 6");
            Assert.Contains("text \"145\"", Cell(h, 2, 1));
            // The greyling is spawned without "tamed", so its 30 on c1 leaves the total at 145.
            h.Run("spawn Greyling 3 3");
            h.Run("hit c1 30 from c3");
            h.Run("wait 0.3");
            Assert.Contains("text \"145\"", Cell(h, 2, 1));

            // Pressing the key again removes the panel object entirely.
            h.Run("key F8");
            Assert.Empty(h.Ui("/Icons_CombatAnalyzer"));
            h.AssertNoErrors();
        }

        [Fact]
        public void BossFightOfTwoHostsIsRecordedStoredSharedAndRanked()
        {
            // Astrid listens and Bjorn connects. Each host has its own data directory, so each
            // stores its own copy of the fight.
            var (a, b) = HostProcess.Pair(extra: "--quiet-rpc");
            using (a) using (b)
            {
                // The boss is spawned on Astrid's host, where it is c1; Bjorn's host addresses it
                // by name.
                a.Run("spawn Eikthyr 0 10");
                // The alternating waits let the spawn reach Bjorn's host before he hits it.
                HostProcess.Both(a, b, "wait 0.5", 2);
                a.Run("hit c1 100");
                b.Run("hit Eikthyr 150");
                HostProcess.Both(a, b, "wait 1", 2);
                // Live while it lasts: the record rides on the boss's ZDO and reaches the peer.
                a.Run("key F8");
                // Alt must be held, or the click on the tab is ignored.
                a.Run("hold LeftAlt");
                ClickLabel(a, "Boss damage");
                Assert.Contains("text \"[LIVE] Eikthyr", a.Ui("/Icons_CombatAnalyzer/Panel/SelBg/SelLabel").Single());
                // After 100 + 150 + 100 the boss has 150 left, so Bjorn's 400 kills it. His 300 of
                // the 500 dealt is 60.0%, and Astrid's 200 puts her in the second row.
                a.Run("hit c1 100");
                b.Run("hit Eikthyr 400");
                HostProcess.Both(a, b, "wait 1", 3);
                // Bjorn's killing blow counts only what the boss had left: 150 + 150.
                b.Run("key F8");
                b.Run("hold LeftAlt");
                ClickLabel(b, "Boss damage");
                foreach (HostProcess h in new[] { a, b })
                {
                    h.Run("wait 0.3");
                    Assert.Contains("text \"Bjorn\"", Cell(h, 1, 0));
                    Assert.Contains("text \"300\"", Cell(h, 1, 1));
                    Assert.Contains("text \"60.0%\"", Cell(h, 1, 2));
                    Assert.Contains("text \"Astrid\"", Cell(h, 2, 0));
                    Assert.DoesNotContain("[LIVE]", h.Ui("/Icons_CombatAnalyzer/Panel/SelBg/SelLabel").Single());
                    // Each data directory must hold exactly one combat_*.txt, and the fight line
                    // in it carries the boss prefab between pipes.
                    string file = Directory.GetFiles(Path.Combine(h.Data, "config", "Icons"), "combat_*.txt").Single();
                    Assert.Contains("|Eikthyr|", File.ReadAllText(file));
                }
                // Only Astrid's log is searched for the finish line.
                Assert.Contains(a.All, l => l.Contains("Combat Analyzer: fight finished: Eikthyr, players=2, stored=True"));

                // Sub-tab, Rank tab with its boss filter, and the wheel.
                ClickLabel(a, "Damage types");
                // The hits were given no type, and they are listed as Blunt.
                Assert.Contains("text \"Blunt\"", Cell(a, 1, 0));
                ClickLabel(a, "Rankings");
                // Rankings opens on the all-bosses filter. With two players, the first scores 2
                // points and the second 1.
                Assert.Contains("text \"All bosses\"", a.Ui("/Icons_CombatAnalyzer/Panel/SelBg/SelLabel").Single());
                Assert.Contains("text \"Bjorn\"", Cell(a, 1, 1));
                Assert.Contains("text \"2\"", Cell(a, 1, 2));
                Assert.Contains("text \"1\"", Cell(a, 2, 2));
                // ">" steps the filter from all bosses to the first boss type.
                ClickLabel(a, ">");
                Assert.Contains("text \"Eikthyr\"", a.Ui("/Icons_CombatAnalyzer/Panel/SelBg/SelLabel").Single());
                ClickLabel(a, "Fastest kill");
                Assert.Contains("text \"Eikthyr\"", Cell(a, 1, 0));
                // The fastest-kill row names the boss and the number of players in that fight.
                Assert.Contains("text \"2 pl.\"", Cell(a, 1, 3));
                a.AssertNoErrors();
                b.AssertNoErrors();
            }
        }

        [Fact]
        public void CursorIsFreedOnlyWhileAltIsHeldAndTheWheelScrolls()
        {
            using var h = new HostProcess(null, "--quiet-rpc");
            h.Run("spawn Eikthyr 0 10");
            // Twelve hits of 10, one per damage type, give the types sub-tab twelve rows.
            foreach (string type in new[] { "damage", "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit", "nonplayer" })
                h.Run("hit c1 10 " + type);
            // Six seconds let the fire and poison ticks finish.
            h.Run("wait 6");
            h.Run("key F8");
            // Without Alt a click on a tab does nothing.
            h.Run(Center(h.Ui("/Icons_CombatAnalyzer/Panel/Btn/Label").First(l => l.Contains("text \"Boss damage\""))));
            h.Run("click");
            Assert.Contains("text \"Current DPS\"", Cell(h, 0, 0));
            // With Alt held, the same click at the same spot now opens Boss damage.
            h.Run("hold LeftAlt");
            h.Run("click");
            ClickLabel(h, "Damage types");
            // Twelve types and the header: one row more than fits, so the wheel moves by one.
            string first = Cell(h, 1, 0);
            // A negative step scrolls down by one row, so row 1 shows a different type; the
            // positive step brings it back.
            h.Run("scroll -1");
            Assert.NotEqual(first, Cell(h, 1, 0));
            h.Run("scroll 1");
            Assert.Equal(first, Cell(h, 1, 0));
            // Once Alt is released, the wheel no longer scrolls the panel.
            h.Run("release LeftAlt");
            h.Run("scroll -1");
            Assert.Equal(first, Cell(h, 1, 0));
            h.AssertNoErrors();
        }

        [Fact]
        public void BossFightEndsWithoutAPlayersLastHitAndTheBossFlagMakesAnExtraBoss()
        {
            using var h = new HostProcess(null, "--quiet-rpc");
            h.Run("spawn Eikthyr 0 10");
            // The wolf is spawned without "tamed", so its 100 belongs to no player.
            h.Run("spawn Wolf 2 2");
            h.Run("hit c1 100 from c2");
            // kill c1 finishes the boss without any player's hit. The fight is still stored, with
            // zero players.
            h.Run("kill c1");
            Assert.Contains(h.All, l => l.Contains("Combat Analyzer: fight finished: Eikthyr, players=0, stored=True"));
            // Troll is listed in ExtraBosses and the spawn carries the boss flag, so the troll's
            // fight is recorded, and the player's 50 counts it as a one-player fight.
            h.Run("config Combat ExtraBosses Troll");
            h.Run("spawn Troll 3 3 boss");
            h.Run("hit c3 50");
            h.Run("kill c3");
            Assert.Contains(h.All, l => l.Contains("Combat Analyzer: fight finished: Troll, players=1, stored=True"));
            h.AssertNoErrors();
        }
    }
}
