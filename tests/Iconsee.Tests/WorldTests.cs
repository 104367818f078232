/*
 * Runs one or two hosts through console commands to check ship markers on the map, the colour and
 * size tiles on the sign text box, and the main-menu intro button. Ship markers are checked for
 * following, toggling, forgetting, peer-loaded ships and surviving a return to the menu; sign
 * tiles for the markup they wrap around the text and which tile they light for it; the intro
 * button across two runs that share one data directory.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Iconsee.Tests.MapTests;

namespace Iconsee.Tests
{
    // Jobs of ships, signs and the main menu.
    public class WorldTests
    {
        [Fact]
        public void ShipMarkersFollowShipsToggleForgetAndReturnAfterReentering()
        {
            var (a, b) = HostProcess.Pair(extra: "--quiet-rpc");
            using (a) using (b)
            {
                a.Run("ship spawn 20 20");
                a.Run("ship spawn -30 40");
                a.Run("wait 1");
                // Two spawned ships must give exactly two Karve pins with the ship sprite.
                Assert.Equal(2, a.Run("pins").Count(l => l.Contains("\"Karve\"") && l.Contains("sprite mapicon_ship")));
                a.Run("ship move c1 60 20");
                a.Run("wait 1");
                // A loaded ship's pin carries its live height of 30, while after re-entering the
                // world it is listed at height 0.
                Assert.Contains(a.Run("pins"), l => l.Contains("\"Karve\" at (60, 30, 20)"));

                // The ship button turns the markers and the option off and on.
                a.Run("map open");
                // The button sits in the ship panel on the large map; each click flips
                // ShowShipMarkers and removes or restores both pins.
                a.Run(Center(a.Ui("/Hud/large/Icons_ClearPanel/Icons_ShipPanel/ShipButton").Single()));
                a.Run("click");
                Assert.Equal("false", a.Config("ShowShipMarkers"));
                Assert.DoesNotContain(a.Run("pins"), l => l.Contains("\"Karve\""));
                a.Run("click");
                Assert.Equal("true", a.Config("ShowShipMarkers"));
                Assert.Equal(2, a.Run("pins").Count(l => l.Contains("\"Karve\"")));

                // A pin removed on the open map stays gone.
                var pins = a.Run("pins");
                // unpin takes the pin's index in the listing, found here by the second ship's
                // position; three seconds later only one Karve pin must remain.
                a.Run("unpin " + pins.FindIndex(l => l.Contains("at (-30, 30, 40)")));
                a.Run("wait 3");
                Assert.Single(a.Run("pins"), l => l.Contains("\"Karve\""));
                a.Run("map close");

                // A ship only the other host has loaded is marked here too.
                b.Run("move 400 40 400");
                b.Run("ship spawn 410 410");
                HostProcess.Both(a, b, "wait 1", 3);
                // b moves near (400, 400) and spawns the ship there, so a only learns of it
                // through b, listed at height 0.
                Assert.Contains(a.Run("pins"), l => l.Contains("\"Karve\" at (410, 0, 410)"));

                // Back after leaving and re-entering the world, the forgotten one still gone.
                a.Run("menu");
                a.Run("world");
                var again = a.Run("pins");
                Assert.Contains(again, l => l.Contains("\"Karve\" at (60, 0, 20)"));
                Assert.Contains(again, l => l.Contains("\"Karve\" at (410, 0, 410)"));
                // Exactly two: the moved ship and the peer's, with the unpinned one not restored.
                Assert.Equal(2, again.Count(l => l.Contains("\"Karve\"")));
                a.AssertNoErrors();
            }
        }

        [Fact]
        public void SignTilesWrapTheTextAndOnlySignsGetThem()
        {
            using var h = new HostProcess(null, "--quiet-rpc");
            h.Run("sign 2 2");
            h.Run("edit c1");
            h.Run("type Hello");
            var tiles = h.Ui("/Hud/TextInput/Icons_SignPanel");
            // Eight tiles have a Color path with a Fill child.
            Assert.Equal(8, tiles.Count(l => l.Contains("/Color") && l.Contains("/Fill ")));
            h.Run(Center(tiles.Single(l => l.Contains("/Color2/Fill "))));
            h.Run("click");
            h.Run(Center(tiles.Single(l => l.Contains("/Size2/Fill "))));
            h.Run("click");
            // The ring of each chosen tile lights up.
            tiles = h.Ui("/Hud/TextInput/Icons_SignPanel");
            Assert.Contains("color #FFEB8CFF", tiles.Single(l => l.Contains("/Color2 ")));
            Assert.Contains("color #FFEB8CFF", tiles.Single(l => l.Contains("/Size2 ")));
            // Keys typed into the box are not the mod's.
            Assert.DoesNotContain(h.Run("key F6"), l => l.StartsWith("[hud]"));
            // Color2 wraps the text in #FFD700 and Size2 in 75%, with the colour outside the size.
            Assert.Contains("[game] sign text: <color=#FFD700><size=75%>Hello</size></color>", h.Run("confirm"));

            // Picking the chosen colour again takes it off.
            h.Run("edit c1");
            h.Run(Center(tiles.Single(l => l.Contains("/Color2/Fill "))));
            h.Run("click");
            // Only the colour is removed; the size stays.
            Assert.Contains("[game] sign text: <size=75%>Hello</size>", h.Run("confirm"));

            h.Run("portal 3 3");
            h.Run("edit c2");
            // A portal's text box gets no tiles.
            Assert.Empty(h.Ui("/Hud/TextInput/Icons_SignPanel"));
            h.AssertNoErrors();
        }

        [Fact]
        public void IntroButtonTogglesSkipIntroAndTheIntroIsSkipped()
        {
            // Both host runs share this data directory, so the SkipIntro set in the first is read
            // by the second.
            string data = HostProcess.NewDataDir();
            using (var h = new HostProcess(data, "--menu", "--quiet-rpc"))
            {
                Assert.Contains("[game] intro video plays", h.All.Concat(h.Run("frames 1")));
                var button = h.Ui("/MainMenu/Buttons/Icons_IntroButton");
                Assert.Contains("text \"INTRO\"", button.Single(l => l.Contains("/Text ")));
                h.Run(Center(button[0]));
                h.Run("click");
                Assert.Equal("true", h.Config("SkipIntro"));
                // Turning skip on greys the label to #737373FF.
                Assert.Contains("color #737373FF", h.Ui("/MainMenu/Buttons/Icons_IntroButton/Text").Single());
            }
            using (var h = new HostProcess(data, "--menu", "--quiet-rpc"))
            {
                // The prefix set before the game read the flag.
                Assert.Contains("[game] intro video skipped", h.All.Concat(h.Run("frames 1")));
                h.Run(Center(h.Ui("/MainMenu/Buttons/Icons_IntroButton ").Single()));
                h.Run("click");
                Assert.Equal("false", h.Config("SkipIntro"));
            }
        }

        [Fact]
        public void SignStyleIsReadFromEachWrapperAloneABareSizeOnlyWhenAPresetAndTheTilesGoWhenSwitchedOff()
        {
            using var h = new HostProcess(null, "--quiet-rpc");
            // Lit returns the last path segment of each lit tile, taken from the second
            // space-separated field of its UI line.
            string[] Lit() => h.Ui("/Hud/TextInput/Icons_SignPanel").Where(l => l.Contains("color #FFEB8CFF"))
                .Select(l => l.Split(' ')[1].Split('/').Last()).ToArray();
            h.Run("sign 2 2");
            h.Run("edit c1");
            h.Run("type <color=#FFD700>Hi</color>");
            Assert.Equal(new[] { "Color2" }, Lit());
            h.Run("type <size=50%>Hi</size>");
            Assert.Equal(new[] { "Size1" }, Lit());
            h.Run("type <size=75>Hi</size>");
            // Both "50%" and the bare "75" map to a preset tile, Size1 and Size2.
            Assert.Equal(new[] { "Size2" }, Lit());
            // Any other bare size is no style: a pick wraps the text whole.
            h.Run("type <size=30>Hi</size>");
            // A bare 30 matches no preset, so no tile lights and picking Size2 later wraps the
            // whole text, inner size tag included, as confirm shows.
            Assert.Empty(Lit());
            h.Run(Center(h.Ui("/Hud/TextInput/Icons_SignPanel/Size2/Fill ").Single()));
            h.Run("click");
            // Switched off while the box is open, the tiles go.
            h.Run("config Extras SignStyle false");
            // The tiles go at once, yet the pick made before still applies on confirm.
            Assert.Empty(h.Ui("/Hud/TextInput/Icons_SignPanel"));
            Assert.Contains("[game] sign text: <size=75%><size=30>Hi</size></size>", h.Run("confirm"));
            h.AssertNoErrors();
        }
    }
}
