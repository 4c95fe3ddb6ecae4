/*
 * Tests Commando's changes on stub bodies and projectiles: FMJ damage, the shotgun's proc
 * coefficient, the dodge's armor buff, the grenade's bounce, FMJ's pierce growth, and the
 * constants that replace FireBarrage's static reads. Body and Projectile build objects from lists
 * of component types. Bounce registers prefabs and reports the speed after a hit. Read builds
 * ldsfld instructions for FireBarrage fields, which Patched and Refuses match against.
 */
using System;
using System.Linq;
using EntityStates.Commando;
using EntityStates.Commando.CommandoWeapon;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Op = Mono.Cecil.Cil.OpCodes;

namespace FendaRel.Tests
{
    public class CommandoTests : PluginTest
    {
        const string Barrage = "EntityStates.Commando.CommandoWeapon.FireBarrage";

        /// Takes the bodies this test made out of the game's static lists.
        static GameObject Body(TeamIndex team)
        {
            var o = Make("Body", typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(SphereCollider), typeof(EntityStateMachine));
            o.GetComponent<TeamComponent>().teamIndex = team;
            return o;
        }

        /// Registers the prefabs; returns the speed of a player's first-kind projectile after hitting target at 20 m/s.
        static float Bounce(GameObject target, params GameObject[] prefabs)
        {
            // Only the first prefab is instantiated and fired. The others are registered so that
            // their own handling is also present.
            ProjectileCatalog.SetProjectilePrefabs(prefabs);
            var thrown = UnityEngine.Object.Instantiate(prefabs[0]);
            thrown.GetComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            thrown.GetComponent<Rigidbody>().velocity = new Vector3(0f, 0f, 20f);
            // Raises a collision with the target's collider directly. The z speed afterwards shows
            // whether the hit slowed the projectile.
            thrown.GetComponent<ProjectileController>().OnCollisionEnter(new Collision { collider = target.GetComponent<SphereCollider>() });
            return thrown.GetComponent<Rigidbody>().velocity.z;
        }

        static GameObject Projectile(string name) => Make(name, typeof(ProjectileController), typeof(TeamFilter), typeof(Rigidbody), typeof(ProjectileOverlapAttack));

        static Instruction Read(string name, Type type) => Instruction.Create(Op.Ldsfld, Field(Barrage, name, type));

        [Fact]
        public void CommandoJob()
        {
            var commando = Body(TeamIndex.Player);
            var machine = commando.GetComponent<EntityStateMachine>();
            var info = new FireProjectileInfo { damage = 1f };
            new FireFMJ { outer = machine }.ModifyProjectileInfo(ref info);
            // FireFMJ turns a damage of 1 into 12 × 3.2 = 38.4.
            Assert.Equal(12f * 3.2f, info.damage, 4);
            var attack = new BulletAttack();
            new FireShotgunBlast { outer = machine }.ModifyBulletAttack(ref attack);
            Assert.Equal(0.7f, attack.procCoefficient);
            new DodgeState { outer = machine }.OnEnter();
            Assert.Equal(0.5f, commando.GetComponent<CharacterBody>().timedBuffs.Single(b => b.buffIndex == RoR2Content.Buffs.ArmorBoost.buffIndex).timer);

            var fmj = Projectile("FMJRamping");
            // A player's grenade that hits a monster leaves at 10 of its 20 m/s.
            Assert.Equal(10f, Bounce(Body(TeamIndex.Monster), Projectile("CommandoGrenadeProjectile"), fmj));
            var pierce = UnityEngine.Object.Instantiate(fmj).GetComponent<ProjectileOverlapAttack>();
            pierce.AddToDamageCoefficient(0.2f);
            // On a copy of the FMJ prefab, the same 0.2 pierce step ends at 1.8. An unrelated
            // projectile ends at 1.2.
            Assert.Equal(1.8f, pierce.damageCoefficient, 4);

            var shots = Read("baseBulletCount", typeof(int));
            Patched(Barrage + ".OnEnter", shots, Instruction.Create(Op.Ret));
            var damage = Read("damageCoefficient", typeof(float));
            Patched(Barrage + ".FireBullet", damage);
            // Patched edits these instruction objects in place, so shots now reads ldc.i4 8 and
            // damage reads ldc.r4 1.15.
            Assert.Equal(new[] { (Op.Ldc_I4, (object)8), (Op.Ldc_R4, 1.15f) }, new[] { shots, damage }.Select(i => (i.OpCode, i.Operand)));
        }

        [Fact]
        public void BarragePatchesRefuseAChangedLayoutBeforeEditing()
        {
            // The OnEnter edit refuses a body with no baseBulletCount read. The FireBullet edit
            // refuses two damageCoefficient reads.
            Refuses(Barrage + ".OnEnter", Instruction.Create(Op.Ret));
            Refuses(Barrage + ".FireBullet", Read("damageCoefficient", typeof(float)), Read("damageCoefficient", typeof(float)));
        }

        [Fact]
        public void ArmorOnlyForDodgeItselfOnTheServer_BounceAndPierceOnlyForTheirProjectiles()
        {
            var commando = Body(TeamIndex.Player);
            new DerivedDodge { outer = commando.GetComponent<EntityStateMachine>() }.OnEnter();
            NetworkServer.active = false;
            new DodgeState { outer = commando.GetComponent<EntityStateMachine>() }.OnEnter();
            // A dodge subclass on the server and the dodge itself off the server both leave no
            // timed buff.
            Assert.Empty(commando.GetComponent<CharacterBody>().timedBuffs);
            // NetworkServer.active is static, so it is restored for the rest of the test.
            NetworkServer.active = true;

            // A grenade that hits its own team keeps its 20 m/s, and so does a projectile that is
            // not the grenade.
            Assert.Equal(20f, Bounce(commando, Projectile("CommandoGrenadeProjectile")));
            var other = Projectile("OtherProjectile");
            Assert.Equal(20f, Bounce(Body(TeamIndex.Monster), other));
            other.GetComponent<ProjectileOverlapAttack>().AddToDamageCoefficient(0.2f);
            Assert.Equal(1.2f, other.GetComponent<ProjectileOverlapAttack>().damageCoefficient, 4);
        }

        class DerivedDodge : DodgeState { }
    }
}
