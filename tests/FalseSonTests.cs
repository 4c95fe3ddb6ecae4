/*
 * Tests for the False Son balance, in two styles. In the first, a small instruction body is run
 * through Patched for a named game method, and the resulting opcodes and operands are compared.
 * Emitted then turns the inserted call into a delegate that is invoked directly. In the second,
 * stub game objects drive the real states to check runtime behaviour: ruin on the 24th consecutive
 * laser tick, ruin refresh, and the beam following the aim. ThrowsUnchanged feeds each edit site a
 * near-miss layout that it must refuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates.FalseSon;
using Mono.Cecil;
using Mono.Cecil.Cil;
using static Mono.Cecil.Cil.OpCodes;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using Xunit;
using static FendaRel.Tests.LayoutCheck;

namespace FendaRel.Tests
{
    public class FalseSonTests : PluginTest
    {
        /// <summary>
        /// Used both as the type-name prefix for the laser's methods and as the owner of its
        /// laserEffect field.
        /// </summary>
        const string Laser = "EntityStates.FalseSon.LaserFatherCharged";
        /// <summary>
        /// Field references are built from type and member names so that the hand-made bodies hold
        /// the same operands the edits look for.
        /// </summary>
        static readonly FieldReference Ruin = Field("RoR2.DLC2Content/Buffs", "lunarruin", typeof(BuffDef)), Effect = Field(Laser, "laserEffect", typeof(GameObject)),
            InfoDamage = Field("RoR2.DamageInfo", "damage", typeof(float)), Refill = Field("EntityStates.FalseSon.LaserFatherBurstPrep", "secondaryRefillPercentage", typeof(float));
        /// <summary>
        /// The implicit bool conversion on UnityEngine.Object, which the laser's FixedUpdate calls
        /// to test whether its effect exists.
        /// </summary>
        static readonly MethodReference IsSet = Method("UnityEngine.Object", "op_Implicit", typeof(bool), typeof(UnityEngine.Object));

        // TakeDamageProcess's Lunar Ruin block: the bonus goes onto DamageInfo.damage, which is then read into a local.
        static Instruction[] RuinBlock(VariableDefinition damage, VariableDefinition scale, bool changed = false)
        {
            // The DamageInfo is reached through a closure field, so every load of damage goes
            // through this reference.
            var info = Field("RoR2.HealthComponent/DisplayClass", "damageInfo", typeof(DamageInfo));
            // Both the Brfalse_S operand and the list entry must be this same Instruction object,
            // or the branch would point outside the body.
            var skip = I(Ldloc_0);
            // With changed set, the first damage write reads from ldarg.1 instead of the closure
            // local, giving a layout the ruin edit must refuse.
            return [I(Ldarg_0), I(Call, Method("RoR2.HealthComponent", "get_body", typeof(CharacterBody))),
                I(Ldsfld, Ruin), I(Callvirt, Method("RoR2.CharacterBody", "HasBuff", typeof(bool), typeof(BuffDef))),
                I(Brfalse_S, skip), I(Ldc_R4, 1f), I(Stloc_S, scale),
                changed ? I(Ldarg_1) : I(Ldloc_0), I(Ldfld, info), I(Dup), I(Ldfld, InfoDamage), I(Ldloc_S, scale), I(Add), I(Stfld, InfoDamage),
                skip, I(Ldfld, info), I(Ldfld, InfoDamage), I(Stloc_S, damage), I(Ret)];
        }

        [Fact]
        public void GrowthAndDashSweepAreRetuned()
        {
            // Four static loads stand in for the tampered-heart growth values; after patching each
            // load has become a constant.
            var growth = Patched("RoR2.CharacterBody.ComputeTamperedHeartBonus", new[] { "MoveSpeed", "AttackSpeed", "Armor", "Regen" }
                .Select(n => I(Ldsfld, Field("RoR2.FalseSonController", "tamperedHeart" + n, typeof(float)))).ToArray());
            // Operands come back in load order, so move speed and attack speed become .04 while
            // armor and regen become 2.
            Assert.Equal(new object[] { .04f, .04f, 2f, 2f }, growth.Body.Instructions.Select(i => i.Operand));

            // The edit inserts a callvirt between InitMeleeOverlap and the store, so the new
            // OverlapAttack passes through the plugin first.
            var step = Patched("EntityStates.FalseSon.StepBrothers.OnEnter", I(Ldarg_0), I(Call, Method("EntityStates.BasicMeleeAttack", "InitMeleeOverlap", typeof(OverlapAttack))), I(Stloc_0));
            Assert.Equal(new[] { "ldarg.0", "call", "callvirt", "stloc.0" }, OpCodes(step));
            // The inserted call returns the attack with its procCoefficient set to 0, so the dash
            // sweep no longer procs.
            Assert.Equal(0f, Emitted<Func<OverlapAttack, OverlapAttack>>(step)(new OverlapAttack()).procCoefficient);
        }

        [Fact]
        public void LaserInflictsRuinEvery24ConsecutiveTicksAndRefreshesIt()
        {
            // The edit inserts ldarg.0 and a callvirt before Fire, so the BulletAttack and the
            // current state go to the plugin, which returns the bullet.
            var fire = Patched(Laser + ".FireBullet", I(Ldloc_0), I(Callvirt, Method("RoR2.BulletAttack", "Fire", typeof(void))));
            Assert.Equal(new[] { "ldloc.0", "ldarg.0", "callvirt", "callvirt" }, OpCodes(fire));
            var modify = Emitted<Func<BulletAttack, LaserFatherCharged, BulletAttack>>(fire);
            var state = new LaserFatherCharged();
            var hurtBox = new GameObject("Target").AddComponent<HurtBox>();
            hurtBox.healthComponent = hurtBox.gameObject.AddComponent<HealthComponent>();
            // One laser tick: FireBullet runs on the state, then the modified bullet's damage
            // callback is called for a hit on the same hurt box. The result is whether that hit
            // was given LunarRuin.
            bool Tick()
            {
                state.FireBullet(null, default, "Muzzle", 100f);
                var (bullet, hit, info) = (modify(new BulletAttack(), state), new BulletAttack.BulletHit { hitHurtBox = hurtBox }, new DamageInfo());
                bullet.modifyOutgoingDamageCallback(bullet, ref hit, info);
                return info.damageType.damageType == DamageType.LunarRuin;
            }
            // Of 24 consecutive ticks on one target, only the 24th inflicts ruin.
            Assert.Equal(new[] { 24 }, Enumerable.Range(1, 24).Where(_ => Tick()));
            // Another 23 ticks would make tick 48 inflict ruin if the streak carried over. OnEnter
            // resets it, so the next ruin again lands on tick 24 of the fresh run.
            for (int i = 0; i < 23; i++) Tick();
            state.OnEnter();
            Assert.Equal(new[] { 24 }, Enumerable.Range(1, 24).Where(_ => Tick()));

            var falseSon = new GameObject("FalseSonBody");
            falseSon.AddComponent<FalseSonController>();
            var victim = new GameObject("Victim");
            var body = victim.AddComponent<CharacterBody>();
            // The victim gets a ruin buff whose timer is cut to 1 s and a 5 s ruin dot. After 4 s
            // of dot time, about 1 s of that stack remains.
            body.AddTimedBuff(DLC2Content.Buffs.lunarruin, 5f);
            body.timedBuffs[0].timer = 1f;
            var ruin = new InflictDotInfo { victimObject = victim, attackerObject = falseSon, dotIndex = DotController.DotIndex.LunarRuin, duration = 5f };
            DotController.InflictDot(ref ruin);
            var dot = DotController.FindDotController(victim);
            dot.EvaluateDotStacksForType(DotController.DotIndex.LunarRuin, 4f, out _);
            // A Special-source hit from False Son, using the laser's per-tick proc coefficient,
            // must push both the buff and the dot back to full length.
            GlobalEventManager.instance.ProcessHitEnemy(new DamageInfo
            {
                attacker = falseSon, inflictor = falseSon, procCoefficient = LaserFatherCharged.procCoefficientPerTick,
                damageType = new DamageTypeCombo { damageSource = DamageSource.Special },
            }, victim);
            // The timer is back at 5 instead of 1, so the buff was refreshed.
            Assert.Equal(5f, body.timedBuffs[0].timer);
            // 4.5 s more would have ended the unrefreshed stack after 1 s; one stack still active
            // proves the dot was refreshed too.
            dot.EvaluateDotStacksForType(DotController.DotIndex.LunarRuin, 4.5f, out var left);
            Assert.Equal(1, left);
            foreach (var made in new[] { hurtBox.gameObject, falseSon, victim }) UnityEngine.Object.Destroy(made);
        }

        [Fact]
        public void RuinDamageDeathMarkBurstAndVisualsArePatched()
        {
            // Only False Son's manipulator edits TakeDamageProcess with the shared freeze off.
            Reload("[Artificer]\nEnableSecondaryChanges = false\nEnableSpecialChanges = false\n[Railgunner]\nEnableSpecialChanges = false\n");
            // Two float locals are passed to RuinBlock so the assertions can check which local
            // each patched instruction uses.
            VariableDefinition damage = new(Type("System.Single")), scale = new(Type("System.Single"));
            var process = Patched("RoR2.HealthComponent.TakeDamageProcess", RuinBlock(damage, scale));
            // After patching, the damage is read into its local before the ruin check. The ruin
            // bonus is then added to that local instead of to DamageInfo.damage. The old field
            // write and the later reread are turned into nops, so the skip label keeps a target
            // and the stack stays balanced.
            Assert.Equal(new[] { "ldloc.0", "ldfld", "ldfld", "stloc.s", "ldarg.0", "call", "ldsfld", "callvirt", "brfalse.s", "ldc.r4", "stloc.s",
                "ldloc", "ldloc", "add", "stloc", "nop", "nop", "nop", "nop", "nop", "nop", "nop", "ret" }, OpCodes(process));
            // Index 3 stores damage and indices 11 to 14 load damage and scale and store damage,
            // so the bonus lands on the local read at 3.
            Assert.Equal(new object[] { damage, damage, scale, damage }, new[] { 3, 11, 12, 14 }.Select(i => process.Body.Instructions[i].Operand));

            // The HasDotActive call in ProcDeathMark is replaced by a callvirt with the same stack
            // shape, so the surrounding opcodes stay the same.
            var mark = Patched("RoR2.GlobalEventManager.ProcDeathMark", I(Ldloc_0), I(Ldc_I4, 7),
                I(Callvirt, Method("RoR2.DotController", "HasDotActive", typeof(bool), typeof(DotController.DotIndex))), I(Stloc_1));
            Assert.Equal(new[] { "ldloc.0", "ldc.i4", "callvirt", "stloc.1" }, OpCodes(mark));
            var victim = new GameObject("Victim");
            foreach (var index in new[] { DotController.DotIndex.LunarRuin, DotController.DotIndex.Burn })
            {
                var dot = new InflictDotInfo { victimObject = victim, dotIndex = index, duration = 5f };
                DotController.InflictDot(ref dot);
            }
            var active = Emitted<Func<DotController, DotController.DotIndex, bool>>(mark);
            var dots = DotController.FindDotController(victim);
            // The victim carries both LunarRuin and Burn. The replaced check reports Burn as
            // active but not LunarRuin, so ruin alone no longer counts toward Death Mark.
            Assert.False(active(dots, DotController.DotIndex.LunarRuin));
            Assert.True(active(dots, DotController.DotIndex.Burn));
            UnityEngine.Object.Destroy(victim);

            // The edit inserts a call between the refill multiply and conv.i4, so the round count
            // is adjusted before truncation.
            var burst = Patched("EntityStates.FalseSon.LaserFatherBurstPrep.OnEnter", I(Ldloc_0), I(Conv_R4), I(Ldsfld, Refill), I(Mul), I(Conv_I4));
            Assert.Equal(new[] { "ldloc.0", "conv.r4", "ldsfld", "mul", "callvirt", "conv.i4" }, OpCodes(burst));
            // 2.3 becomes 3 and not 2, so the inserted call rounds up before the integer
            // conversion.
            Assert.Equal(3f, Emitted<Func<float, float>>(burst)(2.3f));

            // The laser's FixedUpdate tests its effect twice. Both tests have their ldarg.0 and
            // field load replaced by ldnull and nop, so the check runs on null and sees false.
            var visuals = Patched(Laser + ".FixedUpdate",
                I(Ldarg_0), I(Ldfld, Effect), I(Call, IsSet), I(Pop), I(Ldarg_0), I(Ldfld, Effect), I(Call, IsSet), I(Pop));
            Assert.Equal(new[] { "ldnull", "nop", "call", "pop", "ldnull", "nop", "call", "pop" }, OpCodes(visuals));
        }

        [Fact]
        public void BeamVisualFollowsTheAimEveryFrame()
        {
            var falseSon = new GameObject("FalseSonBody");
            falseSon.AddComponent<CharacterBody>();
            falseSon.AddComponent<InputBankTest>().aimOrigin = Vector3.up;
            // The state needs an outer machine on a body with an InputBankTest, because Update
            // reads the aim from there.
            var state = new LaserFatherCharged { outer = falseSon.AddComponent<EntityStateMachine>() };
            var effect = new GameObject("Laser");
            Transform origin = new GameObject("Origin").transform, end = new GameObject("End").transform;
            origin.position = new Vector3(0f, 2f, 0f);
            // These laser fields are non-public instance fields, so they are set through
            // reflection.
            void Set(string name, object value) => typeof(LaserFatherCharged).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(state, value);
            Set("laserEffect", effect);
            Set("laserOriginTransformStanding", origin);
            Set("laserEffectEnd", end);
            state.Update();
            // One Update parents the beam effect to the standing origin at its position and places
            // the end maxDistance along the aim from aimOrigin. Here that aim is straight forward
            // from Vector3.up.
            Assert.Same(origin, effect.transform.parent);
            Assert.True(effect.transform.position == origin.position);
            Assert.True(end.position == Vector3.up + Vector3.forward * LaserFatherCharged.maxDistance);
            foreach (var made in new[] { falseSon, effect, origin.gameObject, end.gameObject }) UnityEngine.Object.Destroy(made);
        }

        [Fact]
        public void SitesThrowOnAChangedLayoutBeforeEditing()
        {
            var heart = Field("RoR2.FalseSonController", "tamperedHeartArmor", typeof(float));
            // Each body below is a near miss for its edit site: three heart loads where growth
            // expects its own set, two Fire calls, conv.r4 after the multiply, no HasDotActive
            // call, and a second effect test reading from ldloc.0.
            ThrowsUnchanged(il => FalseSonBalance.PatchGrowth(il.Body), I(Ldsfld, heart), I(Ldsfld, heart), I(Ldsfld, heart));
            var fire = Method("RoR2.BulletAttack", "Fire", typeof(void));
            ThrowsUnchanged(il => FalseSonBalance.BulletFireSite(il.Body), I(Callvirt, fire), I(Callvirt, fire));
            ThrowsUnchanged(il => FalseSonBalance.BurstRoundSite(il.Body), I(Ldsfld, Refill), I(Mul), I(Conv_R4));
            ThrowsUnchanged(il => FalseSonBalance.DeathMarkDotSite(il.Body), I(Ldloc_0), I(Ret));
            ThrowsUnchanged(il => FalseSonBalance.PatchLaserVisuals(il.Body),
                I(Ldarg_0), I(Ldfld, Effect), I(Call, IsSet), I(Ldloc_0), I(Ldfld, Effect), I(Call, IsSet));
            var local = new VariableDefinition(Type("System.Single"));
            // The ruin block with ldarg.1 in place of the closure local must also be refused
            // unchanged.
            ThrowsUnchanged(il => FalseSonBalance.PatchRuinDamage(il.Body), RuinBlock(local, local, changed: true));
            // StepBrothers.OnEnter is tested through the recorded manipulator itself, with a body
            // that never calls InitMeleeOverlap.
            ThrowsUnchanged(ILHooks.For("EntityStates.FalseSon.StepBrothers.OnEnter").Single().Invoke, I(Ldarg_0), I(Ret));
        }

        [Fact]
        public void RuinCounterCountsConsecutiveTicksPerTarget()
        {
            var counter = new LaserRuinCounter();
            var ruins = new List<int>();
            for (int tick = 1; tick <= 60; tick++)
            {
                // BeginTick starts a tick, and every Hit before the next BeginTick belongs to it.
                counter.BeginTick();
                // Target 2 is hit only every other tick, so its streak keeps restarting and never
                // reaches 24.
                if (tick % 2 == 0) Assert.False(counter.Hit(2));
                // Target 1 misses tick 30, so its streak restarts and the ticks from 31 to 54 make
                // the next 24.
                if (tick == 30) continue;
                if (counter.Hit(1)) ruins.Add(tick);
                // A second hit on the same target in the same tick never completes a streak.
                Assert.False(counter.Hit(1));
            }
            // A tick without a hit restarts the streak; a second hit in one tick never counts.
            Assert.Equal(new[] { 24, 54 }, ruins);
        }
    }
}
