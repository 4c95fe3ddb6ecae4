/*
 * Checks the Railgunner and Polar field changes through patched method bodies and live game
 * states. Weak-point radii are scaled in both places that read them, a still heavy shot loses its
 * self-knockback, a fire sound is quieter for a listener who is not the shooter, and the cryo shot
 * widens its bullet. Polar mine and field prefabs are inspected for size, fuse and damage, allies
 * jumping inside the field get a velocity boost, and the fall-damage check is extended to protect
 * allies. Other tests cover a repeated catalog load, Unload restoring prefab values, site finders
 * throwing before any edit, and the pure rules in RailgunnerBalance.
 */
using System;
using EntityStates;
using EntityStates.Railgunner.Weapon;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using Op = Mono.Cecil.Cil.OpCodes;
using static FendaRel.RailgunnerBalance;

namespace FendaRel.Tests
{
    public class RailgunnerTests : PluginTest
    {
        static Instruction I(OpCode op) => Instruction.Create(op);
        /// <summary>
        /// Loads one of HurtBox's static float radius fields, the instruction the radius patches
        /// look for.
        /// </summary>
        static Instruction Radius(string name) => Instruction.Create(Op.Ldsfld, Field("RoR2.HurtBox", name, typeof(float)));
        static Instruction ImmunityCheck() => Instruction.Create(Op.Call, Method("RoR2.GlobalEventManager", "IsImmuneToFallDamage", typeof(bool), typeof(CharacterBody)));

        /// <summary>
        /// Builds a grounded player-team body with the components the shot and jump code reach;
        /// position lets the jump tests place it relative to a Polar field.
        /// </summary>
        static CharacterBody Character(string name, Vector3 position = default)
        {
            var owner = new GameObject(name);
            owner.transform.position = position;
            owner.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            owner.AddComponent<CharacterMotor>().isGrounded = true;
            owner.AddComponent<InputBankTest>();
            owner.AddComponent<EntityStateMachine>();
            return owner.AddComponent<CharacterBody>();
        }

        /// <summary>
        /// The shot runs in a fresh body's state machine at the given velocity. selfKnockbackForce
        /// must still read 1000 afterwards, so only appliedKnockback shows whether the push was
        /// removed.
        /// </summary>
        static float Knockback(BaseFireSnipe shot, Vector3 velocity)
        {
            var body = Character("RailgunnerBody");
            body.characterMotor.velocity = velocity;
            body.GetComponent<EntityStateMachine>().SetState(shot);
            shot.OnFireBulletAuthority(default);
            Assert.Equal(1000f, shot.selfKnockbackForce);
            return shot.appliedKnockback;
        }

        /// <summary>
        /// Jumps with an upward speed of 10 and returns the resulting y velocity, so 10 means no
        /// boost.
        /// </summary>
        static float Jump(Vector3 position, bool vault = false)
        {
            var body = Character("Ally", position);
            GenericCharacterMain.ApplyJumpVelocity(body.characterMotor, body, 0f, 10f, vault);
            return body.characterMotor.velocity.y;
        }

        [Fact]
        public void WeakPointsShrinkStillShotsDoNotPushOthersHearThemQuieterCryoWidens()
        {
            // Each reader gets a constant multiply after the load: 0.7 for the plain radius and
            // 0.49, which is 0.7 squared, for the squared one, so both shrink the same circle.
            foreach (var (method, radius, scale) in new[] { ("RoR2.UI.SniperTargetViewer.OnTargetDiscovered", "sniperTargetRadius", 0.7f), ("RoR2.BulletAttack.IsSniperTargetHit", "sniperTargetRadiusSqr", 0.49f) })
            {
                var context = Patched(method, Radius(radius), I(Op.Pop), I(Op.Ret));
                Assert.Equal(new[] { "ldsfld", "ldc.r4", "mul", "pop", "ret" }, OpCodes(context));
                Assert.Equal(scale, (float)context.Body.Instructions[1].Operand, 5);
            }
            // A heavy shot fired while standing still applies no self-knockback.
            Assert.Equal(0f, Knockback(new FireSnipeHeavy(), Vector3.zero));

            // While the local user has no cached body, the listener is not the shooter and hears
            // the fire at half volume; once the shooter is that user's body, its own alt fire
            // plays at full volume.
            var shooter = Character("RailgunnerBody");
            shooter.baseNameToken = "RAILGUNNER_BODY_NAME";
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            var listener = new GameObject("Listener");
            listener.transform.SetParent(rig.transform, false);
            listener.AddComponent<AkAudioListener>();
            var user = new LocalUser { cameraRigController = rig };
            LocalUserManager.readOnlyLocalUsersList.Add(user);
            Util.PlaySound("Play_railgunner_m2_fire", shooter.gameObject);
            var emitter = shooter.GetComponentInChildren<AkGameObj>().gameObject;
            Assert.Equal(0.5f, AkSoundEngine.OutputBusVolumes[(emitter, listener)]);
            user.cachedBody = shooter;
            Util.PlaySound("Play_railgunner_m2_alt_fire", shooter.gameObject);
            Assert.Equal(1f, AkSoundEngine.OutputBusVolumes[(emitter, listener)]);
            // The local user and listener are removed again so later tests do not see an extra
            // listener.
            LocalUserManager.readOnlyLocalUsersList.Remove(user);
            UnityEngine.Object.Destroy(listener);
            // Cryo scales the bullet radius by 1.2, so 2 becomes 2.4.
            var bullet = new BulletAttack { radius = 2f };
            new FireSnipeCryo().ModifyBullet(bullet);
            Assert.Equal(2.4f, bullet.radius, 4);
        }

        [Fact]
        public void PolarFieldIsWideHarmlessPushesAndLiftsAndProtectsAllies()
        {
            // The mine blast, the field's ward and its collider all use 15, the blast never hits
            // its owner, and the fuse is 0.1 s.
            var blast = Game.PolarMine.GetComponent<ProjectileExplosion>();
            Assert.Equal((15f, AttackerFiltering.NeverHitSelf), (blast.blastRadius, blast.blastAttackerFiltering));
            Assert.Equal((15f, 15f), (Game.PolarField.GetComponent<BuffWard>().radius, Game.PolarField.GetComponent<SphereCollider>().radius));
            Assert.Equal(0.1f, Game.PolarMine.GetComponent<ProjectileFuse>().fuse, 5);
            // A fired mine deals no damage, and its force 10 becomes 1500.
            var mine = new FireProjectileInfo { damage = 50f, force = 10f };
            new FireMineBlinding().ModifyProjectileInfo(ref mine);
            Assert.Equal((0f, 1500f), (mine.damage, mine.force));

            // With a player field at the origin and radius 15, an ally 15 m away stands on the
            // edge and counts as inside, so jump speed 10 becomes 10 times sqrt 2. At 16 m it is
            // outside, and a vault gets no boost even at the centre.
            UnityEngine.Object.Instantiate(Game.PolarField).GetComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            Assert.Equal(10f * (float)Math.Sqrt(2), Jump(new Vector3(0f, 0f, 15f)), 4);
            Assert.Equal(10f, Jump(new Vector3(0f, 0f, 16f)));
            Assert.Equal(10f, Jump(Vector3.zero, vault: true));
            // After the patch, the game's immunity result stays on the stack, arguments 1 and 2
            // are loaded, and a delegate takes all three and returns the bool the method keeps
            // using.
            var landing = Patched("RoR2.GlobalEventManager.OnCharacterHitGroundServer", ImmunityCheck(), I(Op.Pop), I(Op.Ret));
            Assert.Equal(new[] { "call", "ldarg.1", "ldarg.2", "callvirt", "pop", "ret" }, OpCodes(landing));
            // Given false from the game, the delegate returns true for the player-team ally
            // standing in the field placed above, and false once that body is on the monster team.
            var protects = landing.Delegates[landing.Body.Instructions[3]];
            var ally = Character("Ally");
            Assert.Equal(true, protects.DynamicInvoke(false, ally, new CharacterMotor.HitGroundInfo()));
            ally.teamComponent.teamIndex = TeamIndex.Monster;
            Assert.Equal(false, protects.DynamicInvoke(false, ally, new CharacterMotor.HitGroundInfo()));
        }

        [Fact]
        public void MovingOrCryoShotsKeepTheirPushAndARepeatedCatalogKeepsTheFuse()
        {
            // A moving light shot and a still cryo shot keep the full 1000 push.
            Assert.Equal(1000f, Knockback(new FireSnipeLight(), new Vector3(0f, 0f, 1f)));
            Assert.Equal(1000f, Knockback(new FireSnipeCryo(), Vector3.zero));
            // Setting the projectile prefabs a second time must not apply the fuse change again,
            // so the fuse stays 0.1 instead of being scaled twice.
            ProjectileCatalog.SetProjectilePrefabs(new[] { Game.ArrowRain, Game.IceWall, Game.ScrapGrenade, Game.PolarMine, Game.PolarField, Game.Syringe, Game.FruitSeed, Game.CrocoBreath });
            Assert.Equal(0.1f, Game.PolarMine.GetComponent<ProjectileFuse>().fuse, 5);
            Game.Unload();
            // Unload puts back the prefab's fuse of 1 and blast radius of 10.
            Assert.Equal((1f, 10f), (Game.PolarMine.GetComponent<ProjectileFuse>().fuse, Game.PolarMine.GetComponent<ProjectileExplosion>().blastRadius));
        }

        [Fact]
        public void SiteFindersThrowOnAChangedLayoutBeforeEditing()
        {
            // Each body breaks a layout a patch expects: no immunity call, two of them, the
            // squared field where the plain one is read, or two loads of the same field.
            foreach (var (method, body) in new[]
            {
                ("RoR2.GlobalEventManager.OnCharacterHitGroundServer", new[] { I(Op.Ret) }),
                ("RoR2.GlobalEventManager.OnCharacterHitGroundServer", new[] { ImmunityCheck(), ImmunityCheck(), I(Op.Ret) }),
                ("RoR2.UI.SniperTargetViewer.OnTargetDiscovered", new[] { Radius("sniperTargetRadiusSqr"), I(Op.Ret) }),
                ("RoR2.BulletAttack.IsSniperTargetHit", new[] { Radius("sniperTargetRadiusSqr"), Radius("sniperTargetRadiusSqr"), I(Op.Ret) }),
            })
            {
                var definition = new MethodDefinition("M", MethodAttributes.Public, Type("System.Void"));
                foreach (var instruction in body) definition.Body.Instructions.Add(instruction);
                Assert.NotEmpty(ILHooks.For(method));
                // Every hook registered for the method must throw InvalidOperationException, and
                // the instruction list must still hold the same objects afterwards.
                foreach (var manipulate in ILHooks.For(method)) Assert.Throws<InvalidOperationException>(() => manipulate(new ILContext(definition)));
                Assert.Equal(body, definition.Body.Instructions);
            }
        }

        [Fact]
        public void PolarAndListenerRules()
        {
            // The edge is inside; past it, a negative distance, no radius, an enemy or inactive ward are not.
            Assert.True(InsidePolar(225f, 15f, true, true));
            // The first argument is a squared distance: 225 is 15 squared, so 225.1 is just past
            // the edge.
            Assert.DoesNotContain(true, new[] { InsidePolar(225.1f, 15f, true, true), InsidePolar(-1f, 15f, true, true),
                InsidePolar(0f, 0f, true, true), InsidePolar(1f, 15f, false, true), InsidePolar(1f, 15f, true, false) });
            // Only the middle combination halves the volume.
            Assert.Equal((1f, 0.5f, 1f), (ListenerVolume(true, true), ListenerVolume(false, true), ListenerVolume(false, false)));
            // The multiplier squared is 2, so the multiplier is sqrt 2, and a boosted jump of 10
            // becomes about 14.14.
            Assert.Equal(2f, PolarJumpVelocityMultiplier * PolarJumpVelocityMultiplier, 5);
        }
    }
}
