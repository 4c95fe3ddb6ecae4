/*
 * Checks Engineer's loaded values against the game's own: body damage, grenade charge timing, the
 * Carbonizer beam's sprint rules, the turret AI's sprinting, and the fully armed mine's damage
 * scale. The second test loads again and then checks that Unload still restores the game's values,
 * so a second load must not record the changed values as the originals.
 */
using EntityStates.Engi.EngiWeapon;
using EntityStates.Engi.Mine;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using Xunit;

namespace FendaRel.Tests
{
    public class EngineerTests : PluginTest
    {
        [Fact]
        public void EngineerHitsHarderChargesFasterArmsHarderAndTurretSprints()
        {
            var body = Game.EngiBody.GetComponent<CharacterBody>();
            Assert.Equal((13f, 2.6f), (body.baseDamage, body.levelDamage));
            Assert.Equal(2f, ChargeGrenades.baseTotalDuration, 5);
            Assert.Equal(1f, ChargeGrenades.baseMaxChargeTime, 5);
            Assert.False(Game.CarbonizerBeam.cancelSprintingOnActivation || Game.CarbonizerBeam.canceledFromSprinting);
            var drivers = Game.TurretMaster.GetComponents<AISkillDriver>();
            // Only the turret's first driver is set to sprint.
            Assert.True(drivers[0].shouldSprint);
            Assert.False(drivers[1].shouldSprint);
            // Only the fully armed state is scaled, not the arming states it derives from.
            BaseMineArmingState full = new MineArmingFull(), arming = new BaseMineArmingState();
            full.OnEnter();
            arming.OnEnter();
            Assert.Equal((10f / 3f, 1f), (full.damageScale, arming.damageScale));
        }

        [Fact]
        public void RepeatedLoadsKeepTheGameValuesForUnload()
        {
            // Running onLoad and resetting the master, skill and body catalogs acts as a second
            // load over values that are already changed.
            RoR2Application.onLoad();
            MasterCatalog.SetEntries(MasterCatalog.masterPrefabs);
            SkillCatalog.SetSkillDefs(SkillCatalog.allSkillDefs);
            BodyCatalog.SetBodyPrefabs(new[] { Game.MageBody, Game.EngiBody, Game.LoaderBody, Game.ToolbotBody });
            Assert.Equal(2f, ChargeGrenades.baseTotalDuration, 5);
            Game.Unload();
            Assert.Equal((2.2f, 1.1f), (ChargeGrenades.baseTotalDuration, ChargeGrenades.baseMaxChargeTime));
            var body = Game.EngiBody.GetComponent<CharacterBody>();
            Assert.Equal((14f, 2.8f), (body.baseDamage, body.levelDamage));
            Assert.False(Game.TurretMaster.GetComponents<AISkillDriver>()[0].shouldSprint);
            Assert.True(Game.CarbonizerBeam.cancelSprintingOnActivation);
        }
    }
}
