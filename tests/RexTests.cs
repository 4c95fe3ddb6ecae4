/*
 * Checks the REX changes. It covers the syringe and fruit-seed prefabs, the fruit-seed state
 * values, a seed hit that applies five Fruiting stacks and Weak, harvesting a stack with skill
 * hits, and the sonic boom launching REX while pushing and weakening a nearby enemy. The patched
 * death handler and sonic boom bodies are checked for their shape, and their inserted delegates
 * are invoked directly. Other tests cover server-only pushing, the exact-state rule, refusal on an
 * unexpected layout and the pure formulas in RexBalance. Unload restores the prefab values.
 */
using System;
using System.Linq;
using EntityStates.Treebot;
using EntityStates.Treebot.Weapon;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Op = Mono.Cecil.Cil.OpCodes;

namespace FendaRel.Tests
{
    public class RexTests : PluginTest
    {
        const string Boom = "EntityStates.Treebot.Weapon.FireSonicBoom.OnEnter", Death = "RoR2.GlobalEventManager.OnCharacterDeath";

        /// Takes the bodies this test made out of the game's static lists.
        static GameObject Make(float x, TeamIndex team, params Type[] types)
        {
            var o = new GameObject("Body");
            foreach (var type in types.Append(typeof(CharacterBody))) o.AddComponent(type);
            // Bodies lie on the x axis only, so Disperse can put the enemy exactly 3 m from REX.
            o.AddComponent<TeamComponent>().teamIndex = team;
            o.transform.position = new Vector3(x, 0f, 0f);
            return o;
        }

        /// <summary>
        /// The name get_active goes to NetworkServer and every other name to EntityState, which
        /// covers the three call targets in the boom layout.
        /// </summary>
        static Instruction Call(string name, Type returns) =>
            Instruction.Create(Op.Call, Method(name == "get_active" ? "UnityEngine.Networking.NetworkServer" : "EntityStates.EntityState", name, returns));
        /// <summary>
        /// The death patch looks for this sequence: a body loaded from a local, the Fruiting buff,
        /// a HasBuff call, and a branch on false. ldloc.3 gives the expected layout and ldloc.2 an
        /// unexpected one.
        /// </summary>
        static Instruction[] DeathCheck(OpCode load) => new[] { Instruction.Create(load), Instruction.Create(Op.Ldsfld, Field("RoR2.RoR2Content/Buffs", "Fruiting", typeof(BuffDef))),
            Instruction.Create(Op.Callvirt, Method("RoR2.CharacterBody", "HasBuff", typeof(bool), typeof(BuffDef))), Instruction.Create(Op.Brfalse_S, Instruction.Create(Op.Ret)) };

        /// REX at x and an enemy 3 m away; REX enters the state. Returns REX's upward speed, the enemy's push and whether it is weakened.
        static (float, Vector3, bool) Disperse(FireSonicBoom state, float x)
        {
            var enemy = Make(x + 3f, TeamIndex.Monster, typeof(HealthComponent), typeof(CharacterMotor), typeof(HurtBox));
            enemy.GetComponent<HurtBox>().healthComponent = enemy.GetComponent<HealthComponent>();
            state.outer = Make(x, TeamIndex.Player, typeof(CharacterMotor), typeof(EntityStateMachine)).GetComponent<EntityStateMachine>();
            // Only OnEnter runs, so the returned values are what entry alone applies.
            state.OnEnter();
            return (state.outer.GetComponent<CharacterMotor>().velocity.y, enemy.GetComponent<CharacterMotor>().velocity, enemy.GetComponent<CharacterBody>().HasBuff(RoR2Content.Buffs.Weak));
        }

        (float, DamageType, bool) Prefabs() => (Game.Syringe.GetComponent<ProjectileController>().procCoefficient, Game.FruitSeed.GetComponent<ProjectileDamage>().damageType.damageType, Game.Fruiting.canStack);

        [Fact]
        public void RexJob()
        {
            // While loaded, the values are syringe proc 1, a Generic seed damage type and stacking
            // Fruiting.
            Assert.Equal((1f, DamageType.Generic, true), Prefabs());
            var seed = new TreebotFireFruitSeed();
            seed.OnEnter();
            Assert.Equal((1f, 0.25f), (seed.damageCoefficient, seed.baseDuration));

            var rex = Make(0f, TeamIndex.Player);
            var victim = Make(0f, TeamIndex.Monster, typeof(HealthComponent)).GetComponent<HealthComponent>();
            // Health is set high so no hit kills the victim and the final health can be checked
            // exactly.
            victim.health = 1e6f;
            victim.TakeDamage(new DamageInfo { attacker = rex, inflictor = UnityEngine.Object.Instantiate(Game.FruitSeed), damage = 1f });
            Assert.Equal((5, true), (victim.body.GetBuffCount(Game.Fruiting), victim.body.HasBuff(RoR2Content.Buffs.Weak)));
            // Each skill hit drops a fruit at a 20 % chance: one stack goes and a 4 x 12 bonus hit follows.
            int hits = 0;
            // The loop stops as soon as one stack is gone. The cap of 300 only ends a run that
            // never drops a fruit.
            for (; victim.body.GetBuffCount(Game.Fruiting) == 5 && hits < 300; hits++)
                victim.TakeDamage(new DamageInfo { attacker = rex, damage = 1f, damageType = new DamageTypeCombo { damageSource = DamageSource.Primary } });
            // Health starts at 1e6 and loses 1 for the seed hit, 1 for each skill hit and 48 for
            // the 4 x 12 bonus.
            Assert.Equal((4, 1e6f - 1f - hits - 48f), (victim.body.GetBuffCount(Game.Fruiting), victim.health));

            // REX at x = 100 rises at 36. The enemy 3 m along x is pushed 20 along x and 8 upward,
            // both scaled by 0.972, and is weakened.
            var (launch, push, weak) = Disperse(new FireSonicBoom(), 100f);
            Assert.Equal((36f, true), (launch, weak));
            // Vector3 == compares within a small tolerance, and push.ToString() becomes the
            // failure message.
            Assert.True(push == new Vector3(20f * 0.972f, 8f * 0.972f, 0f), push.ToString());

            // The load and buff read become nops and the HasBuff call becomes a 0, so the branch
            // is always taken. The instruction count stays at four.
            Assert.Equal(new[] { "nop", "nop", "ldc.i4.0", "brfalse.s" }, OpCodes(Patched(Death, DeathCheck(Op.Ldloc_3))));
            var boom = Patched(Boom, Instruction.Create(Op.Ldarg_0), Call("GetAimRay", typeof(Ray)), Call("get_active", typeof(bool)), Call("get_isAuthority", typeof(bool)));
            // After each of the three calls, ldarg.0 and a delegate call are inserted, at indices
            // 3, 6 and 9; each delegate takes the call's result and the state.
            Assert.Equal(new[] { "ldarg.0", "call", "ldarg.0", "callvirt", "call", "ldarg.0", "callvirt", "call", "ldarg.0", "callvirt" }, OpCodes(boom));
            object Run(int index, object value, FireSonicBoom state) => boom.Delegates[boom.Body.Instructions[index]].DynamicInvoke(value, state);
            var exact = new FireSonicBoom { outer = rex.AddComponent<EntityStateMachine>() };
            var derived = new DerivedBoom { outer = exact.outer };
            var aim = new Ray(Vector3.up, Vector3.forward);
            // For the exact FireSonicBoom, the aim ray becomes a downward ray from the origin and
            // both the server and authority checks read false. The derived state gets every value
            // back unchanged.
            Assert.Equal(new object[] { new Ray(Vector3.zero, Vector3.down), aim, false, true, false, true },
                new[] { 3, 6, 9 }.SelectMany(i => new[] { exact, derived }.Select(state => Run(i, i == 3 ? aim : true, state))));

            Game.Unload();
            // After Unload the values are syringe proc 0.5, FruitOnHit and non-stacking.
            Assert.Equal((0.5f, DamageType.FruitOnHit, false), Prefabs());
        }

        [Fact]
        public void DisperseOnlyForTheExactStatePushOnlyOnTheServer()
        {
            // Each call uses its own x, so bodies left from earlier calls stay 100 m away. A
            // derived state gets no launch, no push and no Weak.
            Assert.Equal((0f, Vector3.zero, false), Disperse(new DerivedBoom(), 200f));
            NetworkServer.active = false;
            // With the server off, REX still launches at 36, but the enemy is neither pushed nor
            // weakened.
            Assert.Equal((36f, Vector3.zero, false), Disperse(new FireSonicBoom(), 300f));
        }

        [Fact]
        public void RexPatchesRefuseAChangedLayoutBeforeEditing()
        {
            // Each call passes a wrong layout: the death check on local 2, and the boom with a
            // second GetAimRay in place of ldarg.0.
            Refuses(Death, DeathCheck(Op.Ldloc_2));
            Refuses(Boom, Call("GetAimRay", typeof(Ray)), Call("GetAimRay", typeof(Ray)), Call("get_active", typeof(bool)), Call("get_isAuthority", typeof(bool)));
        }

        [Fact]
        public void RexFormulas()
        {
            // A zero or NaN in either tested spot leaves the base 80 unchanged; otherwise 14 and 7
            // give 60, and 3.5 and 7 give 120.
            Assert.Equal(new[] { 60f, 120f, 80f, 80f, 80f }, new[] { (14f, 7f), (3.5f, 7f), (7f, 0f), (0f, 7f), (float.NaN, 7f) }.Select(c => RexBalance.LaunchAcceleration(80f, c.Item1, c.Item2)));
            Assert.True(RexBalance.IsEligibleHit(false, false, false, false, true, true, 1f));
            // Starting from the one eligible combination, flipping any single input, including
            // proc 1 to 0, makes the hit ineligible.
            for (int k = 0; k < 7; k++)
            {
                var b = new[] { false, false, false, false, true, true, true };
                b[k] = !b[k];
                Assert.False(RexBalance.IsEligibleHit(b[0], b[1], b[2], b[3], b[4], b[5], b[6] ? 1f : 0f));
            }
            Assert.Equal(8, RexBalance.StacksAfterHarvest(3));
            // The arithmetic is checked, so int.MaxValue throws instead of wrapping.
            Assert.Throws<OverflowException>(() => RexBalance.StacksAfterHarvest(int.MaxValue));
        }

        /// <summary>
        /// An empty subclass, used to show the patches act only on the exact FireSonicBoom type.
        /// </summary>
        class DerivedBoom : FireSonicBoom { }
    }
}
