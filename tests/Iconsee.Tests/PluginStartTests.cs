using System.IO;
using Xunit;

namespace Iconsee.Tests
{
    public class PluginStartTests
    {
        private static readonly string[] Keys =
        {
            "Language", "IconArmorColor", "RecolorOwnArrow", "MapColor", "Opacity", "Size", "ToggleKey", "ShowLabel",
            "ClampToScreenEdge", "HideWithinMeters", "HeightOffset", "BehindPlayer", "PlaceKey", "Seconds", "Color",
            "ShowShipMarkers", "ShowTeammateIcons", "TeammateIconOpacity", "TeammateIconSize", "TeammateIconMax",
            "IconsShowBeyond", "IconsClampToScreenEdge", "ShowTeamPanel", "TeamPanelMaxRows", "TeamPanelPosition",
            "TeamPanelScale", "TeamPanelCompactBelow", "TeamPanelOffsetX", "TeamPanelOffsetY", "DeathChatMessages",
            "SignStyle", "SkipIntro", "PanelOffsetX", "PanelOffsetY", "DebugLayout", "Enabled", "AltCursor",
            "ExtraBosses", "GamepadKey", "PanelScale",
        };

        [Fact]
        public void PluginStartsWithEveryEntryItsPatchesAndTicks()
        {
            using var host = new HostProcess();
            host.Run("wait 3");
            string cfg = File.ReadAllText(Path.Combine(host.Data, "config", "melrorio.Iconsee.valheim.cfg"));
            foreach (string key in Keys) Assert.Contains("\n" + key + " = ", cfg);
            // Every patch target and game field was found: nothing is warned about.
            Assert.DoesNotContain(host.All, l => l.StartsWith("[log Warning]"));
            // Net registered the modules' calls for this world: the status and colour broadcasts go out.
            Assert.Contains(host.All, l => l.StartsWith("[rpc send] Icons_Status3"));
            Assert.Contains(host.All, l => l.StartsWith("[rpc send] Icons_SetArmor"));
            host.AssertNoErrors();
        }
    }
}
