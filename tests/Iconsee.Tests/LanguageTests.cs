/*
 * Starts a French-language host whose player is Ylva. It checks that the panel's first tab and the
 * fall-death chat message follow language changes made while the host runs, until General.Language
 * names a language of its own.
 */
using System.Linq;
using Xunit;

namespace Iconsee.Tests
{
    public class LanguageTests
    {
        /// <summary>
        /// The first tab label in the dump is the DPS meter's.
        /// </summary>
        private static string FirstTab(HostProcess h) => h.Ui("/Icons_CombatAnalyzer/Panel/Btn/Label").First();

        [Fact]
        public void PanelAndDeathMessageFollowTheGameLanguageUnlessTheOptionForcesOne()
        {
            using var h = new HostProcess(null, "--quiet-rpc", "--lang", "French", "--name", "Ylva");
            h.Run("key F8");
            Assert.Contains("text \"Compteur DPS\"", FirstTab(h));
            // A 150 fall hit kills Ylva, which posts the death message to chat.
            h.Run("hit me 150 fall");
            h.Run("wait 0.5");
            Assert.Equal("[chat] La gravité a humilié Ylva", h.All.Last(l => l.StartsWith("[chat]")));

            h.Run("respawn");
            h.Run("lang English");
            // Each language change is checked only after a second's wait.
            h.Run("wait 1");
            Assert.Contains("text \"DPS meter\"", FirstTab(h));
            h.Run("lang Russian");
            h.Run("wait 1");
            Assert.Contains("text \"Счётчик DPS\"", FirstTab(h));
            h.Run("respawn");
            h.Run("hit me 150 fall");
            h.Run("wait 0.5");
            Assert.Equal("[chat] Гравитация унизила Ylva", h.All.Last(l => l.StartsWith("[chat]")));

            // The option wins over the game's language.
            h.Run("respawn");
            h.Run("lang French");
            h.Run("config General Language English");
            h.Run("wait 1");
            Assert.Contains("text \"DPS meter\"", FirstTab(h));
            h.AssertNoErrors();
        }
    }
}
