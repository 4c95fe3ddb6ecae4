/*
 * Tests that the Void Fiend changes take effect while the plugin is loaded, and that the game's
 * own values come back after Game.Unload or when the secondary changes are switched off. They read
 * live components of the Corrupted Flood projectile and the survivor body, and they run skill
 * states' OnEnter. They also check the primary beam's IL patch through Patched, which gives back
 * the edited instructions and the delegates placed in them.
 */
using System;
using System.Linq;
using EntityStates.VoidSurvivor.Weapon;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Projectile;
using Xunit;
using Op = Mono.Cecil.Cil.OpCodes;

namespace FendaRel.Tests
{
    public class VoidFiendTests : PluginTest
    {
        /// <summary>
        /// Both properties fetch the component again on every access, so after Unload or Reload
        /// they show what the prefab then holds.
        /// </summary>
        ProjectileSimple Flight => Game.CorruptedFlood.GetComponent<ProjectileSimple>();
        ProjectileImpactExplosion Explosion => Game.CorruptedFlood.GetComponent<ProjectileImpactExplosion>();

        [Fact]
        public void DescriptionsShow()
        {
            foreach (var token in new[] { "VOIDSURVIVOR_PRIMARY_DESCRIPTION", "VOIDSURVIVOR_PASSIVE_DESCRIPTION", "VOIDSURVIVOR_SECONDARY_UPRADE_TOOLTIP", "VOIDSURVIVOR_SPECIAL_UPRADE_TOOLTIP" })
                Assert.Equal(VoidFiendBalance.GetDescription(token), new Language().GetLocalizedStringByToken(token));
        }

        [Fact]
        public void CorruptedFloodValuesInForceAndRestored()
        {
            // Tuple order is blast radius, explosion lifetime, forward speed, flight lifetime;
            // after Unload the same fields must read the game's numbers.
            Assert.Equal((15f, 150f, 50f, 150f), (Explosion.blastRadius, Explosion.lifetime, Flight.desiredForwardSpeed, Flight.lifetime));
            Game.Unload();
            Assert.Equal((10f, 5f, 70f, 5f), (Explosion.blastRadius, Explosion.lifetime, Flight.desiredForwardSpeed, Flight.lifetime));
        }

        [Fact]
        public void PassiveRateInForceAndRestored()
        {
            var controller = Game.VoidSurvivorBody.GetComponent<VoidSurvivorController>();
            Assert.Equal(2f, controller.corruptionPerSecondOutOfCombat);
            Game.Unload();
            Assert.Equal(0f, controller.corruptionPerSecondOutOfCombat);
        }

        [Fact]
        public void SuppressValuesInForceAfterOnEnter()
        {
            var heal = new CrushCorruption();
            var charge = new ChargeCrushHealth();
            var crush = new CrushHealth();
            // The asserts come after OnEnter, so they check the values as they stand once each
            // state has entered.
            heal.OnEnter();
            charge.OnEnter();
            crush.OnEnter();
            Assert.Equal(0.2f, heal.selfHealFraction);
            Assert.Equal(0.5f, charge.baseDuration);
            Assert.Equal((-0.2f, 0.5f), (crush.selfHealFraction, crush.baseDuration));
        }

        [Fact]
        public void PrimaryFalloffLandsAtFireSite()
        {
            // The method body is replaced with a small stub (load this, call BulletAttack.Fire,
            // return), so the patch has to find the Fire call in it.
            var context = Patched("EntityStates.VoidSurvivor.Weapon.FireHandBeam.OnEnter",
                Instruction.Create(Op.Ldarg_0),
                Instruction.Create(Op.Callvirt, Method("RoR2.BulletAttack", "Fire", typeof(void))),
                Instruction.Create(Op.Ret));
            var fire = context.Body.Instructions.Single(i => i.Operand is MethodReference { Name: "Fire" });
            // The delegate stored on the instruction just before Fire is the inserted edit, which
            // takes and returns the BulletAttack.
            var edit = (Func<BulletAttack, BulletAttack>)context.Delegates[fire.Previous];
            // Exactly one callvirt is inserted between ldarg.0 and the Fire call.
            Assert.Equal(["ldarg.0", "callvirt", "callvirt", "ret"], OpCodes(context));
            var bullet = new BulletAttack();
            Assert.Same(bullet, edit(bullet));
            var info = new DamageInfo { damage = 100f };
            var hit = new BulletAttack.BulletHit { distance = 75f };
            // With 100 damage and a hit distance of 75, the callback on the bullet must leave 75
            // damage, checked to three decimal places.
            bullet.modifyOutgoingDamageCallback(bullet, ref hit, info);
            Assert.Equal(75f, info.damage, 3);
        }

        [Fact]
        public void SecondarySwitchedOffLeavesFloodAsTheGameHasIt()
        {
            // With secondary changes off, the flood and its tooltip token stay as they were before
            // the patch, but the passive rate of 2 still applies.
            Reload("[Void Fiend]\nEnableSecondaryChanges = false\n");
            Assert.Equal((10f, 5f, 70f, 5f), (Explosion.blastRadius, Explosion.lifetime, Flight.desiredForwardSpeed, Flight.lifetime));
            Assert.Equal("VOIDSURVIVOR_SECONDARY_UPRADE_TOOLTIP", new Language().GetLocalizedStringByToken("VOIDSURVIVOR_SECONDARY_UPRADE_TOOLTIP"));
            Assert.Equal(2f, Game.VoidSurvivorBody.GetComponent<VoidSurvivorController>().corruptionPerSecondOutOfCombat);
        }
    }
}
