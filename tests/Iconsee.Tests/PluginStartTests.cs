/*
 * Starts a host with default arguments, lets it run for three seconds, and checks what the
 * plugin's start produced. It reads the config file back as Section.Key names, checks that no
 * warning was logged, and looks for the two broadcasts sent for the world.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Iconsee.Tests
{
    public class PluginStartTests
    {
        /// <summary>
        /// Section.Key names that must be written. Entries beyond these are allowed, since only
        /// Keys minus the written set is checked.
        /// </summary>
        private static readonly string[] Keys =
        {
            "General.Language", "Player.IconArmorColor", "Player.RecolorOwnArrow", "TrackedPins.MapColor",
            "TrackedPins.Opacity", "TrackedPins.Size", "TrackedPins.ToggleKey", "TrackedPins.ShowLabel",
            "TrackedPins.ClampToScreenEdge", "TrackedPins.HideWithinMeters", "TrackedPins.HeightOffset",
            "TrackedPins.BehindPlayer", "TempMarker.PlaceKey", "TempMarker.Seconds", "TempMarker.Color",
            "TempMarker.Opacity", "TempMarker.Size", "Ships.ShowShipMarkers", "Team.ShowTeammateIcons",
            "Team.TeammateIconOpacity", "Team.TeammateIconSize", "Team.TeammateIconMax", "Team.IconsShowBeyond",
            "Team.IconsClampToScreenEdge", "Team.ShowTeamPanel", "Team.TeamPanelMaxRows", "Team.TeamPanelPosition",
            "Team.TeamPanelScale", "Team.TeamPanelCompactBelow", "Team.TeamPanelOffsetX", "Team.TeamPanelOffsetY",
            "Extras.DeathChatMessages", "Extras.SignStyle", "Extras.SkipIntro", "UI.PanelOffsetX", "UI.PanelOffsetY",
            "UI.DebugLayout", "Combat.Enabled", "Combat.AltCursor", "Combat.ExtraBosses", "Combat.ToggleKey",
            "Combat.GamepadKey", "Combat.PanelScale",
        };

        [Fact]
        public void PluginStartsWithEveryEntryItsPatchesAndTicks()
        {
            // No arguments besides the data directory, unlike the other host tests.
            using var host = new HostProcess();
            // Three seconds of running lets the broadcasts checked below go out.
            host.Run("wait 3");
            // Every entry under its own section.
            var written = new HashSet<string>();
            string section = "";
            foreach (string line in File.ReadAllLines(Path.Combine(host.Data, "config", "melrorio.Iconsee.valheim.cfg")))
            {
                // A "[Section]" line sets the section for the lines after it. An entry line is cut
                // at its first " = ", giving for example General.Language.
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains(" = ")) written.Add(section + "." + line.Substring(0, line.IndexOf(" = ")));
            }
            // Empty when every expected entry was written.
            Assert.Empty(Keys.Except(written));
            // Every patch target and game field was found: nothing is warned about.
            Assert.DoesNotContain(host.All, l => l.StartsWith("[log Warning]"));
            // Net registered the modules' calls for this world: the status and colour broadcasts go out.
            Assert.Contains(host.All, l => l.StartsWith("[rpc send] Icons_Status3"));
            Assert.Contains(host.All, l => l.StartsWith("[rpc send] Icons_SetArmor"));
            host.AssertNoErrors();
        }
    }
}
