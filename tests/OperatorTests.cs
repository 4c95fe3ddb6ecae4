/*
 * Drives one FIREWALL use through live game components and reads the skill slot's
 * rechargeStopwatch as the refund. A body holding the skill uses it, the shield projectile is
 * destroyed, and half the cooldown comes back only if the shield neither blocked nor dealt damage.
 * One test takes the patched ProjectileShield.BlockProjectile body and calls the delegate the
 * patch inserted before the projectile's Destroy. Other tests check that unloading removes the
 * client's refund handler and that the Operator utility switch turns off both the refund and the
 * description text.
 */
using System;
using EntityStates.Drone.DroneTech;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Cil = Mono.Cecil.Cil.OpCodes;
using Object = UnityEngine.Object;

namespace FendaRel.Tests
{
    public class OperatorTests : PluginTest
    {
        /// <summary>
        /// The body's network identity is owned by a fresh client connection, and its one skill
        /// slot holds the game's FIREWALL def; every test reads the refund from the returned slot.
        /// </summary>
        GenericSkill Body()
        {
            var body = new GameObject("OperatorBody");
            body.AddComponent<CharacterBody>();
            body.AddComponent<NetworkIdentity>().clientAuthorityOwner = new NetworkConnection();
            var slot = body.AddComponent<GenericSkill>();
            slot.skillDef = Game.Firewall;
            return slot;
        }

        /// <summary>
        /// The game's steps of one FIREWALL use: the hold starts and ends with a release that fires
        /// a shield, which spawns and stays alive.
        /// </summary>
        ProjectileController Use(GenericSkill slot)
        {
            var hold = new ChargeShield { activatorSkillSlot = slot, releaseFiresShield = true };
            hold.OnEnter();
            hold.OnExit();
            // The shield is spawned by hand and its owner is set before Start runs, so Start
            // already sees the body that used the skill.
            var shield = Object.Instantiate(Game.FirewallShield).GetComponent<ProjectileController>();
            shield.owner = slot.gameObject;
            shield.Start();
            return shield;
        }

        [Fact]
        public void UnusedFirewallRefundsHalfItsCooldownOnceItsShieldIsGone()
        {
            // A client is started first because the refund arrives through a client message
            // handler, as the unload test below shows.
            Game.StartClient();
            var slot = Body();
            var shield = Use(slot);
            // Nothing is credited while the shield is alive; 6 is half the cooldown, as
            // CooldownCredit(12f) gives 6f.
            Assert.Equal(0f, slot.rechargeStopwatch);
            Object.Destroy(shield.gameObject);
            Assert.Equal(6f, slot.rechargeStopwatch);
            Assert.Contains("its cooldown is halved", new Language().GetLocalizedStringByToken("DRONETECH_UTILITY_ALT_DESCRIPTION"));
        }

        [Fact]
        public void FirewallThatBlockedOrDealtDamageRefundsNothing()
        {
            // Object.Destroy is static, so HasThis is cleared on its reference before it goes into
            // the body the patch searches.
            var destroy = Method("UnityEngine.Object", "Destroy", typeof(void), typeof(Object));
            destroy.HasThis = false;
            var context = Patched("RoR2.Projectile.ProjectileShield.BlockProjectile",
                Instruction.Create(Cil.Ldarg_1),
                Instruction.Create(Cil.Callvirt, Method("UnityEngine.Component", "get_gameObject", typeof(GameObject))),
                Instruction.Create(Cil.Call, destroy),
                Instruction.Create(Cil.Ret));
            // The Destroy call keeps its operand object but moves to index 4: ldarg.0 and a
            // callvirt to a delegate now sit between the projectile's gameObject and the call. The
            // delegate takes that object and the shield and returns the object, which still goes
            // to Destroy.
            Assert.Equal(new[] { "ldarg.1", "callvirt", "ldarg.0", "callvirt", "call", "ret" }, OpCodes(context));
            Assert.Same(destroy, context.Body.Instructions[4].Operand);
            var block = (Func<Object, ProjectileShield, Object>)context.Delegates[context.Body.Instructions[3]];

            var blocker = Body();
            var shield = Use(blocker);
            var bullet = new GameObject("Bullet");
            // The blocked projectile comes back unchanged, so its destruction goes ahead while the
            // shield is marked as having blocked.
            Assert.Same(bullet, block(bullet, shield.GetComponent<ProjectileShield>()));
            Object.Destroy(shield.gameObject);

            var hitter = Body();
            shield = Use(hitter);
            // Damage whose inflictor is the shield counts as use, just as a block does.
            new GameObject("Victim").AddComponent<HealthComponent>().TakeDamage(new DamageInfo { inflictor = shield.gameObject, damage = 10f });
            Object.Destroy(shield.gameObject);

            // Both shields were used before they were destroyed, so neither body gets anything
            // back.
            Assert.Equal(0f, blocker.rechargeStopwatch);
            Assert.Equal(0f, hitter.rechargeStopwatch);
        }

        /// <summary>
        /// Writes only the body reference, which is the payload sent under RefundMessageId below.
        /// </summary>
        sealed class BodyMessage : MessageBase
        {
            public GameObject body;
            public override void Serialize(NetworkWriter writer) => writer.Write(body);
        }

        [Fact]
        public void UnloadTakesTheRefundHandlerOffTheRunningClientAndLeavesNewClientsWithout()
        {
            Game.StartClient();
            var slot = Body();
            // The refund message is sent once after Unload on the running client and again after a
            // new client starts; the stopwatch stays at 0 after both sends.
            Game.Unload();
            new NetworkConnection().Send(OperatorBalance.RefundMessageId, new BodyMessage { body = slot.gameObject });
            Game.StartClient();
            new NetworkConnection().Send(OperatorBalance.RefundMessageId, new BodyMessage { body = slot.gameObject });
            Assert.Equal(0f, slot.rechargeStopwatch);
        }

        [Fact]
        public void UtilitySwitchOffRefundsNothingAndKeepsTheGameText()
        {
            // The Operator utility group is off: the used shield credits nothing, and the
            // description lookup returns the raw token.
            Reload("[Operator]\nEnableUtilityChanges = false\n");
            var slot = Body();
            Object.Destroy(Use(slot).gameObject);
            Assert.Equal(0f, slot.rechargeStopwatch);
            Assert.Equal("DRONETECH_UTILITY_ALT_DESCRIPTION", new Language().GetLocalizedStringByToken("DRONETECH_UTILITY_ALT_DESCRIPTION"));
        }
    }
}
