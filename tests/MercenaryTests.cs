/*
 * Tests the Mercenary changes. The third swing marks Merc as Expose Ready, and its live hitbox
 * carries into a skill used meanwhile. Rising Thunder is shorter and hits harder. Movement states
 * pass each step's motion through the plugin, so speed changes keep the distance covered. Each IL
 * edit is checked on a patched body and on bodies it must refuse. The HitboxLifetime,
 * ContinuesAbility, MovementIntegral and MovementWindow helpers are tested on their own.
 */
using System;
using System.Linq;
using EntityStates;
using EntityStates.Merc;
using EntityStates.Merc.Weapon;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using Op = Mono.Cecil.Cil.OpCodes;
using static FendaRel.MercenaryBalance;

namespace FendaRel.Tests
{
    public class MercenaryTests : PluginTest
    {
        static Instruction I(OpCode op) => Instruction.Create(op);
        static Instruction I(OpCode op, FieldReference field) => Instruction.Create(op, field);
        static Instruction I(OpCode op, MethodReference method) => Instruction.Create(op, method);
        static FieldReference Velocity => Field("RoR2.CharacterMotor", "velocity", typeof(Vector3));
        static FieldReference RootMotion => Field("RoR2.CharacterMotor", "rootMotion", typeof(Vector3));
        static MethodReference Age => Method("EntityStates.EntityState", "get_fixedAge", typeof(float));
        static MethodReference Add => Method("UnityEngine.Vector3", "op_Addition", typeof(Vector3), typeof(Vector3), typeof(Vector3));
        /// <summary>
        /// Shorthand for a float static on a Merc state type.
        /// </summary>
        static FieldReference Static(string type, string name) => Field(M + type, name, typeof(float));
        const string M = "EntityStates.Merc.";

        /// Each manipulator recorded for the method throws on this body and leaves it as it was.
        static void Rejects(string gameMethod, params Instruction[] body)
        {
            // A bare void method holding only the given instructions.
            var method = new MethodDefinition("M", MethodAttributes.Public, Type("System.Void"));
            foreach (var instruction in body) method.Body.Instructions.Add(instruction);
            var manipulators = ILHooks.For(gameMethod);
            Assert.NotEmpty(manipulators);
            // Every manipulator recorded for the game method must throw InvalidOperationException
            // on this body.
            foreach (var manipulate in manipulators) Assert.Throws<InvalidOperationException>(() => manipulate(new ILContext(method)));
            // The list compares equal to the original instructions, so nothing was inserted or
            // removed before the throw.
            Assert.Equal(body, method.Body.Instructions);
        }

        [Fact]
        public void ThirdSwingIsExposeReadyAndItsHitboxLastsThroughASkill()
        {
            // Registering the buff defs again makes the plugin's Expose Ready buff findable by
            // name.
            BuffCatalog.SetBuffDefs(BuffCatalog.buffDefs);
            var ready = Assert.Single(BuffCatalog.buffDefs, b => b.name == "Expose Ready");
            var merc = new GameObject("MercBody");
            var body = merc.AddComponent<CharacterBody>();
            merc.AddComponent<HealthComponent>();
            var model = new GameObject("mdlMerc");
            model.transform.SetParent(merc.transform, false);
            merc.AddComponent<ModelLocator>().modelTransform = model.transform;
            // The animator reports the sword parameter as live, the state in which the swing's
            // hitbox is active.
            model.AddComponent<Animator>().floats["Sword.active"] = 1f;
            var sword = new GameObject("SwordHitbox");
            sword.transform.SetParent(model.transform, false);
            var group = model.AddComponent<HitBoxGroup>();
            group.hitBoxes = new[] { sword.AddComponent<HitBox>() };
            var slot = merc.AddComponent<GenericSkill>();
            slot.skillDef = ScriptableObject.CreateInstance<SkillDef>();
            slot.skillDef.activationState = new SerializableEntityStateType(typeof(BaseState));
            // Step 2 is the third swing of the combo, and age 0.6 puts it at its firing point.
            var swing = new GroundLight2 { step = 2, mecanimHitboxActiveParameter = "Sword.active", fixedAge = 0.6f };
            merc.AddComponent<EntityStateMachine>().SetState(swing);
            Assert.True(swing.GetShouldFire());
            var attack = new OverlapAttack { hitBoxGroup = group };
            // Modifying the third swing's attack is what grants Expose Ready.
            swing.AuthorityModifyOverlapAttack(attack);
            Assert.True(body.HasBuff(ready));
            // A skill used while the sword is live takes the hitbox along after the swing ends.
            var skillMachine = merc.AddComponent<EntityStateMachine>();
            // A skill is started in a second machine while the sword is still live, then the swing
            // itself ends.
            skillMachine.SetState(slot.skillDef.InstantiateNextState(slot));
            swing.outer.SetState(new BaseState());
            RoR2Application.onFixedUpdate();
            attack.Reset();
            Assert.Equal(1, attack.fireCount);
            // During the skill the attack uses another hit box group, and Merc keeps Expose Ready.
            Assert.NotSame(group, attack.hitBoxGroup);
            Assert.True(body.HasBuff(ready));
            // When the skill ends, the attack gets its own group back and the buff is removed.
            skillMachine.SetState(new BaseState());
            Assert.Same(group, attack.hitBoxGroup);
            Assert.False(body.HasBuff(ready));
        }

        [Fact]
        public void RisingThunderHitsForSixAndIsAQuarterShorter()
        {
            var duration = I(Op.Ldsfld, Static("Uppercut", "baseDuration"));
            var damage = I(Op.Ldsfld, Static("Uppercut", "baseDamageCoefficient"));
            // The duration load is followed by a division by attack speed, and the damage load is
            // popped.
            var context = Patched(M + "Uppercut.OnEnter", duration, I(Op.Ldarg_0),
                I(Op.Ldfld, Field("EntityStates.BaseState", "attackSpeedStat", typeof(float))), I(Op.Div), I(Op.Pop), damage, I(Op.Pop), I(Op.Ret));
            Assert.Equal(new[] { "ldsfld", "ldc.r4", "mul", "ldarg.0", "ldfld", "div", "pop", "ldc.r4", "pop", "ret" }, OpCodes(context));
            // Duration gains a multiply by 0.75, a quarter shorter, and the damage coefficient is
            // replaced by the constant 6.
            Assert.Equal((0.75f, 6f), ((float)duration.Next.Operand, (float)damage.Operand));
        }

        [Fact]
        public void MovementEditsFeedEachStepThroughThePluginAndWhirlwindKeepsItsTravel()
        {
            // After the velocity local is loaded, both FixedUpdate edits insert ldarg.0,
            // get_fixedAge and a callvirt. The plugin therefore sees the velocity, the state and
            // its age before the store.
            var whirlwind = Patched(M + "WhirlwindBase.FixedUpdate", I(Op.Ldarg_0), I(Op.Ldloc_0), I(Op.Stfld, Velocity), I(Op.Ldarg_0), I(Op.Call, Age), I(Op.Pop), I(Op.Ret));
            var curve = Method("UnityEngine.AnimationCurve", "Evaluate", typeof(float), typeof(float));
            var uppercut = Patched(M + "Uppercut.FixedUpdate", I(Op.Ldnull), I(Op.Ldarg_0), I(Op.Call, Age), I(Op.Callvirt, curve), I(Op.Pop), I(Op.Ldarg_0), I(Op.Ldloc_1), I(Op.Stfld, Velocity), I(Op.Ret));
            foreach (var context in new[] { whirlwind, uppercut })
                Assert.Equal(new[] { "ldarg.0", "ldarg.0", "call", "callvirt", "stfld" }, OpCodes(context).SkipWhile(o => !o.StartsWith("ldloc")).Skip(1).Take(5));
            foreach (var dash in new[] { "Assaulter2.AuthorityFixedUpdate", "FocusedAssaultDash.AuthorityFixedUpdate", "EvisDash.FixedUpdate" })
            {
                // In each dash, the ldloc.0 motion is passed with the state through a plugin call
                // before the op_Addition into rootMotion.
                var context = Patched(M + dash, I(Op.Ldsfld, Static("EvisDash", "dashDuration")), I(Op.Pop), I(Op.Ldloc_1), I(Op.Ldloc_0), I(Op.Call, Add), I(Op.Stfld, RootMotion), I(Op.Ret));
                Assert.Equal(new[] { "ldloc.0", "ldarg.0", "callvirt", "call", "stfld", "ret" }, OpCodes(context).TakeLast(6));
            }
            var prep = Patched(M + "PrepAssaulter2.OnEnter", I(Op.Ldsfld, Static("PrepAssaulter2", "baseDuration")), I(Op.Pop), I(Op.Ldsfld, Static("PrepAssaulter2", "baseDuration")), I(Op.Pop), I(Op.Ret));
            // Only the second baseDuration load is divided by attack speed; the first is left
            // alone.
            Assert.Equal(new[] { "ldsfld", "pop", "ldsfld", "ldarg.0", "callvirt", "pop", "ret" }, OpCodes(prep));
            Assert.Equal(new[] { "ldsfld", "ldarg.0", "callvirt", "pop", "ret" }, OpCodes(Patched(M + "EvisDash.OnEnter", I(Op.Ldsfld, Static("EvisDash", "dashPrepDuration")), I(Op.Pop), I(Op.Ret))));
            // A 0.5 s base duration at attack speed 2 becomes 0.25 s.
            Assert.Equal(0.25f, prep.Delegates.Values.Single().DynamicInvoke(0.5f, new BaseState { attackSpeedStat = 2f }));

            // At double attack speed Whirlwind lasts half as long and still covers 1 s x 7 m/s.
            var merc = new GameObject("MercBody");
            merc.AddComponent<CharacterBody>();
            merc.AddComponent<CharacterDirection>();
            var motor = merc.AddComponent<CharacterMotor>();
            var state = new WhirlwindBase { attackSpeedStat = 2f };
            merc.AddComponent<EntityStateMachine>().SetState(state);
            var step = whirlwind.Delegates.Values.Single();
            // At age 0.25 and double speed, Whirlwind is halfway through its 0.5 s, so half of the
            // 7 m, 3.5 m, goes into root motion. The returned velocity is unchanged, and the 5 m/s
            // it moves in this fixed step is taken off the root motion.
            Assert.Equal(new Vector3(0f, 0f, 5f), step.DynamicInvoke(new Vector3(0f, 0f, 5f), state, 0.25f));
            Assert.Equal(3.5f - 5f * Time.fixedDeltaTime, motor.rootMotion.z, 4);
            // Past the end, or at an earlier age, nothing more is added.
            foreach (var age in new[] { 0.5f, 0.75f, 0.25f }) step.DynamicInvoke(Vector3.zero, state, age);
            Assert.Equal(7f - 5f * Time.fixedDeltaTime, motor.rootMotion.z, 4);
        }

        [Fact]
        public void EditsThrowOnAChangedLayoutBeforeEditing()
        {
            // Near misses: a multiply where Uppercut divides, no curve call, two velocity stores,
            // no age call in Assaulter2, and only one PrepAssaulter2 duration load.
            Rejects(M + "Uppercut.OnEnter", I(Op.Ldsfld, Static("Uppercut", "baseDuration")), I(Op.Ldarg_0),
                I(Op.Ldfld, Field("EntityStates.BaseState", "attackSpeedStat", typeof(float))), I(Op.Mul), I(Op.Ldsfld, Static("Uppercut", "baseDamageCoefficient")), I(Op.Ret));
            Rejects(M + "Uppercut.FixedUpdate", I(Op.Ldarg_0), I(Op.Call, Age), I(Op.Ldloc_1), I(Op.Stfld, Velocity), I(Op.Ret));
            Rejects(M + "WhirlwindBase.FixedUpdate", I(Op.Ldarg_0), I(Op.Call, Age), I(Op.Ldloc_0), I(Op.Stfld, Velocity), I(Op.Ldloc_0), I(Op.Stfld, Velocity), I(Op.Ret));
            Rejects(M + "Assaulter2.AuthorityFixedUpdate", I(Op.Ldarg_0), I(Op.Ldloc_0), I(Op.Stfld, RootMotion), I(Op.Ret));
            Rejects(M + "PrepAssaulter2.OnEnter", I(Op.Ldsfld, Static("PrepAssaulter2", "baseDuration")), I(Op.Ret));
            Rejects(M + "EvisDash.OnEnter", I(Op.Ldarg_0), I(Op.Ret));
        }

        [Fact]
        public void HitboxLifetimeAndAbilityContinuationRules()
        {
            // Waiting, then Primary, then Ability once; a primary that closes first is Finished for good.
            var lifetime = new HitboxLifetime();
            lifetime.ObservePrimary(false);
            Assert.False(lifetime.Extend(true));
            lifetime.ObservePrimary(true);
            Assert.Equal((false, true, false), (lifetime.Extend(false), lifetime.Extend(true), lifetime.Extend(true)));
            lifetime.ObservePrimary(false);
            // The primary closed while the ability held the hitbox, so the stage moves to Ability.
            Assert.Equal(HitboxStage.Ability, lifetime.Stage);
            var ended = new HitboxLifetime();
            foreach (var active in new[] { true, false, true }) ended.ObservePrimary(active);
            Assert.Equal((HitboxStage.Finished, false), (ended.Stage, ended.Extend(true)));
            // A state continues an ability only when it follows an earlier state of the same move;
            // the reverse order does not count.
            Assert.True(ContinuesAbility(M + "WhirlwindEntry", M + "WhirlwindAir"));
            Assert.True(ContinuesAbility(M + "EvisDash", M + "Evis"));
            Assert.False(ContinuesAbility(M + "Evis", M + "EvisDash"));
            Assert.False(ContinuesAbility(M + "PrepAssaulter2", M + "Evis"));
        }

        [Fact]
        public void MovementIntegralAndWindowRules()
        {
            var constant = new MovementIntegral(t => 1f);
            // The integral runs from 0 with time clamped to [0, 1]. A constant 1 gives 0 before
            // the start, 0.5 halfway, and 1 at or past the end.
            Assert.Equal((0f, 0.5f, 1f, 1f), (constant.At(-1f), constant.At(0.5f), constant.At(1f), constant.At(2f)));
            Assert.Equal(0.5f, new MovementIntegral(t => t).At(1f), 5);
            var window = new MovementWindow();
            // Take hands out at most dt per call until 0.05 is used up: 0.02, 0.02, then the last
            // 0.01, then 0. The rounding absorbs float error.
            Assert.Equal(new[] { 0.02f, 0.02f, 0.01f, 0f }, new[] { 0.02f, 0.02f, 0.02f, 0.02f }.Select(dt => (float)Math.Round(window.Take(0.05f, dt), 6)));
        }
    }
}
