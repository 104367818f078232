/*
 * Drives two paired hosts, or one host alone, through console commands and checks what each one
 * prints, lists as pins or shows in its UI tree. Most tests take a pair from HostProcess.Pair, run
 * an action on one host, let both wait through HostProcess.Both so the message crosses, then
 * assert on the other host's pins or UI lines. A trailing space in a Ui path keeps only that node,
 * since child lines carry a longer path before their first space. Most tests end by checking that
 * neither host logged errors.
 */
using System.Linq;
using Xunit;
using static Iconsee.Tests.MapTests;

namespace Iconsee.Tests
{
    // Jobs that two joined hosts share: marker, icon colour, team panel, teammate icons, activity
    // and death messages.
    public class TeamTests
    {
        [Fact]
        public void TemporaryMarkerFollowsItsTargetIsSharedAndExpires()
        {
            var (a, b) = HostProcess.Pair(extra: "--quiet-rpc");
            using (a) using (b)
            {
                a.Run("spawn Greyling 0 15");
                // Aiming at the creature's spot, 41 up at z 15, puts the mark on it, so the peer's
                // pin uses the Skull sprite rather than the terrain Circle.
                a.Run("look 0 41 15");
                Assert.Contains("[hud] Temporary marker placed", a.Run("key F6"));
                HostProcess.Both(a, b, "wait 0.5", 2);
                Assert.Contains(b.Run("pins"), l => l.Contains("Icon3 \"Astrid\" at (0, 41, 15)") && l.Contains("sprite Skull"));
                // The HUD label joins the host name and the distance with two spaces, here "Astrid
                // 15 m" for a target at z 15.
                Assert.Contains("text \"Astrid  15 m\"", a.Ui("/Icons_HudMarkers").Single(l => l.Contains("Astrid")));

                // The mark keeps to the creature as it moves, here and on the peer.
                a.Run("walk c1 10 20");
                HostProcess.Both(a, b, "wait 0.5", 2);
                // Only x and z are checked after the walk to (10, 20), because the creature's
                // height after moving is not fixed by the test.
                Assert.Contains(b.Run("pins"), l => l.Contains("Icon3 \"Astrid\" at (10, ") && l.Contains(", 20)"));

                // Nothing under the crosshair: no mark.
                a.Run("look 50 200 1000");
                // Aiming this far off gives no hit, so F6 reports the failure instead of placing
                // anything.
                Assert.Contains("[hud] Could not find an aim point", a.Run("key F6"));

                // The ground: a plain point on the terrain, replacing the earlier mark.
                a.Run("look 30 -100 100");
                a.Run("key F6");
                HostProcess.Both(a, b, "wait 0.5", 2);
                // Assert.Single shows the terrain point replaced the creature mark rather than
                // adding a second Icon3 pin, and it now carries the Circle sprite.
                Assert.Single(b.Run("pins"), l => l.Contains("Icon3 \"Astrid\"") && l.Contains("sprite Circle"));

                // Gone everywhere once its ten seconds are up.
                HostProcess.Both(a, b, "wait 5", 3);
                // Both hosts must drop the mark, not only the one that placed it.
                Assert.DoesNotContain(a.Run("pins"), l => l.Contains("Icon3"));
                Assert.DoesNotContain(b.Run("pins"), l => l.Contains("Icon3"));
                a.AssertNoErrors();
                b.AssertNoErrors();
            }
        }

        [Fact]
        public void IconColourIsPickedOnTheMapAndTintsThePeersPinAndIcon()
        {
            var (a, b) = HostProcess.Pair(extra: "--quiet-rpc");
            using (a) using (b)
            {
                b.Run("map open");
                // Swatch0 is the first colour tile on the open large map; Center turns its UI line
                // into a command that is run on b before the click.
                string swatch = b.Ui("/Hud/large/Icons_Panel/Swatch0/Fill").Single();
                b.Run(Center(swatch));
                Assert.Contains("[sound] sfx_gui_click", b.Run("click"));
                HostProcess.Both(a, b, "wait 0.5", 3);
                // Swatch0 stores FF2A2A in IconArmorColor, and that value becomes part of the
                // arrow sprite name mapicon_player_FF2A2A.
                Assert.Equal("FF2A2A", b.Config("IconArmorColor"));
                // The own arrow is painted, the selected swatch ringed.
                Assert.Contains("sprite mapicon_player_FF2A2A", b.Ui("/Hud/large/pin_root/player_marker").Single());
                Assert.Contains("color #FFEB8CFF", b.Ui("/Hud/large/Icons_Panel/Swatch0 ").Single());
                // The peer tints Bjorn's pin, and his far icon.
                Assert.Contains("sprite mapicon_player_FF2A2A", a.Run("pins").Single(l => l.Contains("\"Bjorn\"")));
                // A colour message from a peer with an overlong value is ignored.
                a.Run("recv Icons_SetArmor [\"Bjorn\",\"#00FF00FF00\"]");
                a.Run("wait 0.3");
                Assert.Contains("sprite mapicon_player_FF2A2A", a.Run("pins").Single(l => l.Contains("\"Bjorn\"")));
                b.Run("map close");
                // At x 100 Bjorn is beyond the nameplate range, so a shows his far icon, which
                // must carry the tint too.
                b.Run("move 100 40 0");
                HostProcess.Both(a, b, "wait 1", 2);
                Assert.Contains(a.Ui("/Icons_HudMarkers"), l => l.Contains("sprite mapicon_player_FF2A2A"));

                // Picking the same colour again clears it, and the default look comes back.
                b.Run("map open");
                b.Run(Center(swatch));
                b.Run("click");
                HostProcess.Both(a, b, "wait 0.5", 3);
                Assert.Equal("", b.Config("IconArmorColor"));
                // A space is appended to the pin line so "mapicon_player " matches the plain
                // sprite even at the very end of the line, while a tinted name like
                // mapicon_player_FF2A2A cannot match.
                Assert.Contains("sprite mapicon_player ", a.Run("pins").Single(l => l.Contains("\"Bjorn\"")) + " ");
                a.AssertNoErrors();
                b.AssertNoErrors();
            }
        }

        [Fact]
        public void TeamPanelShowsThePeersRowBadgesAndPlacementAndDropsStaleRows()
        {
            var (a, b) = HostProcess.Pair(extra: "--quiet-rpc");
            using (a)
            {
                // b is disposed inside a's block, so the later waits on a run with the peer gone,
                // which is what the stale-row check needs.
                using (b)
                {
                    b.Run("spawn Greyling 2 2");
                    // A 10-point hit leaves 90 of 100, read back on a as "90/100"; this hit and
                    // the settings below feed the badges checked in the loop.
                    b.Run("hit me 10 from c1");
                    b.Run("set rested on");
                    b.Run("set foods 3 carry");
                    b.Run("set weight 400");
                    b.Run("set eitr 20 80");
                    b.Run("equip sword");
                    // With durability 0 the sword badge is expected in #FF3333FF.
                    b.Run("set durability 0");
                    HostProcess.Both(a, b, "wait 1", 3);
                    var row = a.Ui("/Icons_TeamHUD/TeamPanel/Row");
                    Assert.Contains(row, l => l.Contains("/Row/Name ") && l.Contains("text \"Bjorn\""));
                    Assert.Contains(row, l => l.Contains("/Row/BarBg/Hp ") && l.Contains("text \"90/100\""));
                    Assert.Contains(row, l => l.Contains("/Row/Sword ") && l.Contains("color #FF3333FF"));
                    foreach (string badge in new[] { "Combat", "Rested", "Overload", "Food2", "EitrBg/EitrFill", "StamBg" })
                        Assert.Contains(row, l => l.Contains("/Row/" + badge + " "));
                    // Rect gives four numbers per UI line; index 1 plus 3 and index 0 plus 2 are
                    // compared as far edges, so the row may not pass the minimap's start on one
                    // axis and may overrun its far edge by at most 1 on the other.
                    float[] small = Rect(a.Ui("/Hud/small ").Single());
                    float[] below = Rect(a.Ui("/Icons_TeamHUD/TeamPanel/Row ").Single());
                    Assert.True(below[1] + below[3] <= small[1] && below[0] + below[2] <= small[0] + small[2] + 1f);

                    // Left of the minimap, shifted by the offsets.
                    a.Run("config Team TeamPanelPosition LeftOfMap");
                    a.Run("config Team TeamPanelOffsetY 10");
                    a.Run("wait 1");
                    float[] left = Rect(a.Ui("/Icons_TeamHUD/TeamPanel/Row ").Single());
                    Assert.True(left[0] + left[2] <= small[0]);
                    // Assert.Equal with precision 1 compares after rounding to one decimal place,
                    // so the row's edge must sit 10 beyond the minimap's, as TeamPanelOffsetY 10
                    // asks.
                    Assert.Equal(small[1] + small[3] + 10f, left[1] + left[3], 1);

                    // Compact: only the HP bar, small.
                    a.Run("config Team TeamPanelScale 0.5");
                    a.Run("wait 1");
                    row = a.Ui("/Icons_TeamHUD/TeamPanel/Row");
                    Assert.DoesNotContain(row, l => l.Contains("/Row/Sword ") || l.Contains("/Row/BarBg/Hp "));
                    // At scale 0.5 the bar background stays while the sword badge and the HP text
                    // are gone.
                    Assert.Contains(row, l => l.Contains("/Row/BarBg "));
                }
                // The peer is gone: its row stays until it is 12 s stale.
                a.Run("wait 6");
                Assert.NotEmpty(a.Ui("/Icons_TeamHUD/TeamPanel/Row "));
                a.Run("wait 7");
                Assert.Empty(a.Ui("/Icons_TeamHUD/TeamPanel/Row "));
                a.AssertNoErrors();
            }
        }

        [Fact]
        public void TeammateIconShowsOnlyBeyondTheNameplateRange()
        {
            var (a, b) = HostProcess.Pair(extra: "--quiet-rpc");
            using (a) using (b)
            {
                // At x 20 b is inside nameplate range, so no teammate icon; at 100 the label reads
                // "100 m", and at 1500 it switches to "1.5 km".
                b.Run("move 20 40 0");
                HostProcess.Both(a, b, "wait 0.5", 2);
                Assert.DoesNotContain(a.Ui("/Icons_HudMarkers"), l => l.Contains("mapicon_player"));
                b.Run("move 100 40 0");
                HostProcess.Both(a, b, "wait 0.5", 2);
                Assert.Contains(a.Ui("/Icons_HudMarkers"), l => l.Contains("text \"100 m\""));
                b.Run("move 1500 40 0");
                HostProcess.Both(a, b, "wait 0.5", 2);
                Assert.Contains(a.Ui("/Icons_HudMarkers"), l => l.Contains("text \"1.5 km\""));
            }
        }

        [Fact]
        public void ActivityReachesThePeersPanel()
        {
            var (a, b) = HostProcess.Pair(extra: "--quiet-rpc");
            using (a) using (b)
            {
                // Activity waits on both hosts, then returns the single activity icon line on a,
                // or an empty string when there is none so that Assert.Contains fails with a
                // message instead of throwing.
                string Activity() { HostProcess.Both(a, b, "wait 0.5", 2); return a.Ui("/Icons_TeamHUD/TeamPanel/Row/Activity ").SingleOrDefault() ?? ""; }
                b.Run("place");
                Assert.Contains("sprite Hammer", Activity());
                b.Run("station 2 2");
                b.Run("cook");
                Assert.Contains("sprite ChefHat", Activity());
                HostProcess.Both(a, b, "wait 8");
                b.Run("spawn Boar 0 1");
                b.Run("equip axe");
                b.Run("attack");
                Assert.Contains("sprite AxeIcon", Activity());
                b.Run("equip pickaxe");
                b.Run("attack");
                Assert.Contains("sprite Pickaxe", Activity());
                HostProcess.Both(a, b, "wait 4");
                b.Run("fish");
                Assert.Contains("sprite Fish", Activity());
                b.Run("unfish");
                // With fishing stopped and sixty seconds without action, the Zzz sprite is
                // expected.
                HostProcess.Both(a, b, "wait 60", 4);
                Assert.Contains("sprite Zzz", Activity());
                a.AssertNoErrors();
                b.AssertNoErrors();
            }
        }

        [Fact]
        public void DeathCauseReachesEveryonesChat()
        {
            var (a, b) = HostProcess.Pair(extra: "--quiet-rpc");
            using (a) using (b)
            {
                // Chat waits on both hosts and returns a's last chat line, so each check sees the
                // message as it reached the peer.
                string Chat() { HostProcess.Both(a, b, "wait 0.5", 2); return a.All.Last(l => l.StartsWith("[chat]")); }
                b.Run("spawn Greyling 0 5");
                b.Run("hit me 60 from c1");
                // Two hits of 60 kill Bjorn, and the cause names the creature that dealt them.
                b.Run("hit me 60 from c1");
                Assert.Equal("[chat] Greyling humiliated Bjorn", Chat());
                // b shows the same line, so the death message reaches both hosts.
                Assert.Equal("[chat] Greyling humiliated Bjorn", b.All.Last(l => l.StartsWith("[chat]")));
                b.Run("respawn");
                b.Run("hit me 150 fall");
                Assert.Equal("[chat] Gravity humiliated Bjorn", Chat());
                b.Run("respawn");
                b.Run("spawn tree 0 1 falling");
                b.Run("hit me 150 from none");
                // The falling tree is credited even though the hit itself names no source.
                Assert.Equal("[chat] A tree penetrated Bjorn", Chat());
                a.AssertNoErrors();
                b.AssertNoErrors();
            }
        }

        [Fact]
        public void DeathCauseIgnoresRestingLogsZeroDamageAndHitsOlderThanEightSeconds()
        {
            using var h = new HostProcess(null, "--quiet-rpc", "--name", "Ylva");
            string Chat() => h.All.Last(l => l.StartsWith("[chat]"));
            h.Run("spawn tree 0 1");
            // The tree here is resting, not falling, so the fall damage is credited to Gravity.
            h.Run("hit me 150 fall from none");
            Assert.Equal("[chat] Gravity humiliated Ylva", Chat());
            h.Run("respawn");
            h.Run("spawn Greyling 0 5");
            h.Run("hit me 10 from c2");
            // A zero-damage fall does not replace the Greyling as the cause.
            h.Run("hit me 0 fall");
            h.Run("die");
            Assert.Equal("[chat] Greyling humiliated Ylva", Chat());
            h.Run("respawn");
            h.Run("hit me 10 from c2");
            // Waiting 8.5 seconds passes the eight-second window, so the earlier hit no longer
            // counts and the cause is unknown.
            h.Run("wait 8.5");
            h.Run("die");
            Assert.Equal("[chat] An unknown force humiliated Ylva", Chat());
            h.AssertNoErrors();
        }

        [Fact]
        public void PeerMarkDeathAndShipMessagesWithBadPayloadsAreIgnored()
        {
            using var h = new HostProcess(null, "--quiet-rpc");
            // Each bad payload breaks one shape: the mark has eight fields instead of nine, the
            // death lacks "hit|" before the cause, the first ship has x for a coordinate and the
            // second has only three fields.
            h.Run("recv Icons_Mark [\"Bjorn\",\"0;;0;0;0;5;40;5\"]");
            h.Run("recv Icons_Death [\"Bjorn\",\"Fall\"]");
            h.Run("recv Icons_Ships [\"s2;x;20;Bad\\ns3;5;5\"]");
            h.Run("wait 0.5");
            Assert.DoesNotContain(h.Run("pins"), l => l.StartsWith("[pin]"));
            Assert.DoesNotContain(h.All, l => l.StartsWith("[chat]"));
            // The same messages well formed.
            h.Run("recv Icons_Mark [\"Bjorn\",\"0;;0;0;0;5;40;5;30\"]");
            h.Run("recv Icons_Death [\"Bjorn\",\"hit|Fall\"]");
            h.Run("recv Icons_Ships [\"s1;10;20;Longship\"]");
            h.Run("wait 0.5");
            var pins = h.Run("pins");
            Assert.Contains(pins, l => l.Contains("Icon3 \"Bjorn\""));
            // The well-formed ship line puts x 10 and z 20 into the pin at (10, 0, 20) under its
            // name Longship.
            Assert.Contains(pins, l => l.Contains("Icon4 \"Longship\" at (10, 0, 20)"));
            Assert.Contains(h.All, l => l == "[chat] Gravity humiliated Bjorn");
            h.AssertNoErrors();
        }
    }
}
