/*
 * Checks that loading writes the config switches and applies the Huntress utility change. Unload
 * returns Blink to 8 s and its description token to the game's text. Turning the utility switch
 * off leaves only that group as the game has it, while Arrow Rain's damage change still applies.
 */
using System.IO;
using RoR2;
using Xunit;

namespace FendaRel.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void LoadWritesSwitchesAndUnloadRestores()
        {
            var config = File.ReadAllText(ConfigPath);
            Assert.Contains("[Huntress]", config);
            Assert.Contains("EnableUtilityChanges = true", config);
            Assert.Equal(6f, Game.Blink.baseRechargeInterval);
            Game.Unload();
            Assert.Equal(8f, Game.Blink.baseRechargeInterval);
            // A new Language returns the token itself, so no replacement description is left
            // behind.
            Assert.Equal("HUNTRESS_UTILITY_DESCRIPTION", new Language().GetLocalizedStringByToken("HUNTRESS_UTILITY_DESCRIPTION"));
        }

        [Fact]
        public void SwitchSetFalseKeepsThatGroupAsTheGameHasIt()
        {
            Reload("[Huntress]\nEnableUtilityChanges = false\n");
            Assert.Equal(8f, Game.Blink.baseRechargeInterval);
            Assert.Equal("HUNTRESS_UTILITY_DESCRIPTION", new Language().GetLocalizedStringByToken("HUNTRESS_UTILITY_DESCRIPTION"));
            // Arrow Rain belongs to another group, so its coefficient keeps the 5% increase.
            Assert.Equal(2.25f * 1.05f, EntityStates.Huntress.ArrowRain.damageCoefficient, 4);
        }
    }
}
