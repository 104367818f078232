/*
 * Holds the rectangle helpers the combat tests import through using static. Rect reads x, y, width
 * and height from a ui line, and Center turns them into a mouse command at the middle. The tests
 * drive a host's map and HUD: middle-click tracking of pins and its saved JSON file, HUD markers
 * and their edge clamping, the side panels' placement and offsets, and recovery from damaged
 * tracked and ship files.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Iconsee.Tests
{
    public class MapTests
    {
        // x, y, w, h of the first "rect (x:.., y:.., w:.., h:..)" in a line.
        internal static float[] Rect(string line)
        {
            // Numbers may carry a minus sign and a decimal point but no exponent. If the line has
            // no match, the groups are empty and float.Parse throws.
            Match m = Regex.Match(line, @"\(x:([-\d.]+), y:([-\d.]+), w:([-\d.]+), h:([-\d.]+)\)");
            return Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        internal static string Center(string line)
        {
            float[] r = Rect(line);
            // Invariant culture keeps the decimal point a dot both when reading and when writing.
            // A rect at x 100 with w 40 gives a mouse x of 120.
            return "mouse " + (r[0] + r[2] / 2).ToString(CultureInfo.InvariantCulture) + " " + (r[1] + r[3] / 2).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The file name starts with the world, Meadows. The _ships file beside it is excluded, and
        /// exactly one file must remain.
        /// </summary>
        private static string TrackedFile(HostProcess h) => File.ReadAllText(Directory.GetFiles(Path.Combine(h.Data, "config", "Icons"), "Meadows_*.json").Single(f => !f.Contains("_ships")));

        [Fact]
        public void TrackedPinIsToggledShownOnTheHudSavedAndUntracked()
        {
            using var h = new HostProcess(null, "--quiet-rpc");
            h.Run("pin 100 50 Icon0 Home");
            h.Run("pin -200 10 Icon1 Mine");
            h.Run("map open");
            // The mouse sits over the Home pin, and a middle-click tracks it. The pin turns red
            // and its key, 1000,500 for the pin at 100 50, is saved.
            h.Run("mouse 1060 590");
            Assert.Contains("[hud] Pin is now tracked", h.Run("middle"));
            Assert.Contains("color #FF2A2AFF", h.Run("pins")[0]);
            Assert.Equal("{\"keys\":[\"1000,500\"]}", TrackedFile(h));

            // A shift-click is the vanilla map's: it pings and tracks nothing.
            h.Run("hold LeftShift");
            // This spot is over the Mine pin, which is tracked later with a plain middle-click.
            h.Run("mouse 760 550");
            var shift = h.Run("middle");
            Assert.Contains(shift, l => l.StartsWith("[game] ping at"));
            Assert.DoesNotContain(shift, l => l.StartsWith("[hud]"));
            h.Run("release LeftShift");

            // On the HUD: the icon with name and distance, and at the screen edge when behind.
            h.Run("map close");
            h.Run("look 100 43 50");
            string label = h.Ui("/Icons_HudMarkers").Single(l => l.Contains("/Label"));
            // The name and the distance are separated by two spaces.
            Assert.Contains("text \"Home  112 m\"", label);
            // Behind the player it is drawn on the depth canvas, still where the pin shows on the screen.
            float[] behind = Rect(h.Ui("/Icons_HudMarkers_Depth/Marker ").Single());
            // Only x and width are compared, each rounded to whole pixels.
            Assert.Equal(new[] { 944f, 32f }, new[] { behind[0], behind[2] }.Select(v => System.MathF.Round(v)));
            h.Run("look -100 43 -50");
            float[] r = Rect(h.Ui("/Icons_HudMarkers").Single(l => l.EndsWith("sprite mapicon_icon0")));
            // Looking the other way, the marker must come within 60 px of an edge of the 1920 by
            // 1080 screen these bounds imply.
            Assert.True(r[1] < 60f || r[0] < 60f || r[0] + r[2] > 1860f || r[1] + r[3] > 1020f, "clamped to the edge: " + string.Join(",", r));

            // F7 hides and shows the HUD icons.
            Assert.Contains("[hud] Tracked pins: hidden", h.Run("key F7"));
            Assert.DoesNotContain(h.Ui("/Icons_HudMarkers"), l => l.Contains("sprite mapicon_icon0"));
            Assert.Contains("[hud] Tracked pins: shown", h.Run("key F7"));

            // Saved per world and player: the pin is still tracked after re-entering.
            h.Run("menu");
            h.Run("world");
            h.Run("map open");
            Assert.Contains("color #FF2A2AFF", h.Run("pins").Single(l => l.Contains("Home")));

            // Removing the pin on the open map untracks it.
            h.Run("unpin 0");
            Assert.Equal("{\"keys\":[]}", TrackedFile(h));

            // The map's clear button drops every tracked pin.
            h.Run("mouse 760 550");
            Assert.Contains("[hud] Pin is now tracked", h.Run("middle"));
            h.Run(Center(h.Ui("/Hud/large/Icons_ClearPanel/ClearTrackedButton").Single()));
            h.Run("click");
            Assert.Equal("{\"keys\":[]}", TrackedFile(h));
            // The button turns back to white once nothing is tracked.
            Assert.Contains("color #FFFFFFFF", h.Ui("/Hud/large/Icons_ClearPanel/ClearTrackedButton").Single());
            h.AssertNoErrors();
        }

        [Fact]
        public void SidePanelsSitAboveTheIconColumnAndFollowTheOffsets()
        {
            using var h = new HostProcess(null, "--quiet-rpc");
            // With DebugLayout on, the host logs the map UI layout; that log line is checked
            // below.
            h.Run("config UI DebugLayout true");
            h.Run("map open");
            // The trailing space selects each panel object itself, not its children.
            float[] column = Rect(h.Ui("/Hud/large/PinTypes ").Single());
            float[] clear = Rect(h.Ui("/Hud/large/Icons_ClearPanel ").Single());
            float[] swatches = Rect(h.Ui("/Hud/large/Icons_Panel ").Single());
            // Same width and centre as the column's backdrop, stacked upward above it.
            Assert.Equal(column[2], clear[2]);
            Assert.Equal(column[0], clear[0]);
            // A larger y is higher on screen in these rects, so each panel's bottom lies above the
            // top of the one below it.
            Assert.True(clear[1] > column[1] + column[3] && swatches[1] > clear[1] + clear[3]);
            Assert.Contains(h.All, l => l.StartsWith("[log Info] Icons map UI:") );

            h.Run("config UI PanelOffsetX -100");
            h.Run("config UI PanelOffsetY 20");
            h.Run("wait 1");
            float[] moved = Rect(h.Ui("/Hud/large/Icons_ClearPanel ").Single());
            // Both offsets move the panel by exactly their amounts, compared to one decimal place.
            Assert.Equal(clear[0] - 100f, moved[0], 1);
            Assert.Equal(clear[1] + 20f, moved[1], 1);
            h.AssertNoErrors();
        }

        [Fact]
        public void CorruptTrackedAndShipFilesAreWarnedAboutAndStartEmpty()
        {
            // The directory is made here, so HostProcess does not delete it afterwards.
            string data = HostProcess.NewDataDir();
            string dir = Path.Combine(data, "config", "Icons");
            Directory.CreateDirectory(dir);
            // The tracked file breaks off in the middle of its array, and the ships file is not
            // JSON at all.
            File.WriteAllText(Path.Combine(dir, "Meadows_Viking.json"), "{\"keys\":[\"1000,500\"");
            File.WriteAllText(Path.Combine(dir, "Meadows_Viking_ships.json"), "ships");
            using var h = new HostProcess(data, "--quiet-rpc");
            h.Run("pin 100 50 Icon0 Home");
            Assert.Contains(h.All, l => l.StartsWith("[log Warning] Failed to read tracked pins: "));
            Assert.Contains(h.All, l => l.StartsWith("[log Warning] Failed to read ship markers: "));
            // Both files start empty: no pin is shown as tracked and no ship marker is drawn.
            Assert.DoesNotContain(h.Run("pins"), l => l.Contains("color #FF2A2AFF") || l.Contains("mapicon_ship"));
            h.AssertNoErrors();
        }
    }
}
