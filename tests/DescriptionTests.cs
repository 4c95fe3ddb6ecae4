/*
 * Checks each revised skill description by survivor and skill group. While the group is on, the
 * text carries the revised colour markup and the matching name token is left as it was. After a
 * reload that turns the group's switch off, the description comes back as its bare token, like the
 * untouched name.
 */
using RoR2;
using Xunit;

namespace FendaRel.Tests
{
    public class DescriptionTests : PluginTest
    {
        [Theory]
        [InlineData("COMMANDO_UTILITY_DESCRIPTION", "Commando", "Utility")]
        [InlineData("MAGE_PRIMARY_LIGHTNING_DESCRIPTION", "Artificer", "Primary")]
        [InlineData("BANDIT2_PRIMARY_ALT_DESCRIPTION", "Bandit", "Primary")]
        [InlineData("CAPTAIN_SECONDARY_DESCRIPTION", "Captain", "Secondary")]
        [InlineData("HUNTRESS_SPECIAL_DESCRIPTION", "Huntress", "Special")]
        [InlineData("TREEBOT_PRIMARY_DESCRIPTION", "REX", "Primary")]
        [InlineData("TOOLBOT_PRIMARY_ALT2_DESCRIPTION", "MUL-T", "Primary")]
        [InlineData("ENGI_SECONDARY_DESCRIPTION", "Engineer", "Secondary")]
        [InlineData("LOADER_SECONDARY_DESCRIPTION", "Loader", "Secondary")]
        [InlineData("CROCO_SECONDARY_DESCRIPTION", "Acrid", "Secondary")]
        [InlineData("MERC_UTILITY_DESCRIPTION", "Mercenary", "Utility")]
        [InlineData("RAILGUNNER_SECONDARY_DESCRIPTION", "Railgunner", "Secondary")]
        [InlineData("FALSESON_UTILITY_DESCRIPTION", "False Son", "Utility")]
        [InlineData("SEEKER_UTILITY_ALT1_DESCRIPTION", "Seeker", "Utility")]
        [InlineData("CHEF_SPECIAL_ALT1_DESCRIPTION", "CHEF", "Special")]
        [InlineData("DRIFTER_UTILITY_ALT_DESCRIPTION", "Drifter", "Utility")]
        [InlineData("VOIDSURVIVOR_PRIMARY_DESCRIPTION", "Void Fiend", "Primary")]
        [InlineData("DRONETECH_UTILITY_ALT_DESCRIPTION", "Operator", "Utility")]
        public void RevisedWhileTheGroupIsOnAndTheGamesTextOtherwise(string token, string survivor, string group)
        {
            var language = new Language();
            Assert.Contains("<color=#C586FF>", language.GetLocalizedStringByToken(token));
            var name = token.Replace("DESCRIPTION", "NAME");
            // The name token comes back unchanged, which is the same result the description gives
            // once its group is off.
            Assert.Equal(name, language.GetLocalizedStringByToken(name));
            // The config text holds the survivor's section with its Enable{group}Changes key set
            // to false.
            Reload($"[{survivor}]\nEnable{group}Changes = false\n");
            Assert.Equal(token, language.GetLocalizedStringByToken(token));
        }
    }
}
