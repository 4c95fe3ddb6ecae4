/*
 * Holds tuning constants and stateless helpers for the TREEBOT skills: a movement-speed scaling
 * for a launch acceleration, a hit-eligibility predicate, a checked stack increment, replacement
 * description text keyed by token, and an IL rewrite. The helpers share nothing but the constants,
 * and each one takes its inputs from the caller. The IL rewrite edits a Cecil method body in place
 * so that its single Fruiting buff check always reads as false.
 */
using System;
using System.Linq;
using BepInEx;
using EntityStates;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace FendaRel
{
    internal static class RexBalance
    {
        internal const float HarvestDamage = 1.0f;
        internal const float HarvestRecovery = 0.25f;
        internal const float DisperseRadius = 13.0f;
        internal const float EnemyPushSpeed = 20.0f;
        internal const float EnemyLiftSpeed = 8.0f;
        internal const float ClayDunestriderPushMultiplier = 1.5f;
        internal const float LaunchMultiplier = 0.9f;
        internal const float WeakenDuration = 4.0f;
        internal const int StacksPerHarvest = 5;
        internal const float FruitDuration = 10.0f;
        internal const float FruitChance = 0.2f;
        internal const float FruitBonusDamage = 4.0f;
        internal const float FruitHealing = 0.15f;

        /// <summary>
        /// Lets movement speed count at half strength. With moveSpeed 14 and base 7, the ratio is
        /// 2, so the result is acceleration × 1.5 / 2 = 0.75 × acceleration. A ratio of 1 leaves
        /// the value unchanged.
        /// </summary>
        internal static float LaunchAcceleration(float acceleration, float moveSpeed, float baseMoveSpeed)
        {
            // A zero or negative base speed falls back to a ratio of 1, which avoids dividing by
            // zero.
            float speedRatio = baseMoveSpeed > 0f ? moveSpeed / baseMoveSpeed : 1f;
            // Written as a negated comparison so that a NaN ratio, as well as a non-positive one,
            // returns the acceleration unchanged.
            if (!(speedRatio > 0f))
            {
                return acceleration;
            }
            return acceleration * (1f + (speedRatio - 1f) * 0.5f) / speedRatio;
        }

        /// <summary>
        /// Every condition must hold for a hit to qualify, and damage of exactly 0 is rejected.
        /// </summary>
        internal static bool IsEligibleHit(
            bool rejected,
            bool delayedSecondHalf,
            bool isDot,
            bool hasProcChain,
            bool skillSource,
            bool allied,
            float damageDealt) => !rejected
            && !delayedSecondHalf
            && !isDot
            && !hasProcChain
            && skillSource
            && allied
            && damageDealt > 0f;

        /// <summary>
        /// The checked context throws OverflowException near int.MaxValue instead of wrapping. For
        /// example, 3 becomes 8.
        /// </summary>
        internal static int StacksAfterHarvest(int currentStacks) => checked(currentStacks + StacksPerHarvest);

        /// <summary>
        /// Any token without a case here yields null.
        /// </summary>
        internal static string GetDescription(string token)
        {
            switch (token)
            {
                case "TREEBOT_PRIMARY_DESCRIPTION":
                    return "Fire 3 syringes for <style=cIsDamage>3x80% damage</style>. The last syringe <style=cIsDamage>Weakens</style> and <style=cIsHealing>heals for 60% of damage dealt</style>. <color=#C586FF><b>Final syringe proc coefficient is 1.0; the first two remain 0.5.</b></color>";
                case "TREEBOT_UTILITY_DESCRIPTION":
                    return "Fire a <style=cIsUtility>Sonic Boom</style> that <style=cIsDamage>Weakens</style> all enemies hit. <color=#C586FF><b>The sonic boom fires directly underneath you in a 13m radius, pushing enemies up and away with 20 outward speed and 8 upward lift before mass resistance, and applying Weaken for 4 seconds. Clay Dunestriders receive 1.5x knockback. Add an upward impulse to your current momentum, from ground or air, at 90% of the original base airborne push strength, with half movement-speed scaling. A pale-green range ring expands to 13m and fades over 0.65 seconds.</b></color>";
                case "TREEBOT_SPECIAL_ALT1_DESCRIPTION":
                    return "Fire a bolt that deals <style=cIsDamage><color=#C586FF><b>100%</b></color> damage</style> and <style=cIsDamage>injects</style> an enemy. <color=#C586FF><b>Apply Weaken for 4 seconds and add 5 shared Fruiting stacks, refreshing the entire pool to 10 seconds. Allied direct skill hits, including minions, have a flat 20% chance to consume one stack, deal 400% of the triggering attacker's damage stat and drop a fruit that heals 15% HP. DOT and item-proc hits cannot trigger it; bonus damage cannot crit or trigger on-hit effects. No extra fruit drops on death.</b></color> <color=#C586FF><b>Recovery: 0.25 seconds at base attack speed.</b></color>";
                default:
                    return null;
            }
        }

		internal static void PatchFruitDeathBuffCheck(MethodBody body)
		{
			// Collects every static load of the Fruiting buff, so the guard below can demand that
			// there is exactly one.
			Instruction[] checks = body.Instructions
				.Where(i => i.OpCode == OpCodes.Ldsfld && i.Operand is Mono.Cecil.FieldReference field
					&& field.FullName == "RoR2.BuffDef RoR2.RoR2Content/Buffs::Fruiting")
				.ToArray();
			// Requires the exact shape ldloc.3, ldsfld Fruiting, a call named HasBuff, then a
			// conditional branch. Any other layout throws instead of patching the wrong code.
			if (checks.Length != 1 || checks[0].Previous.OpCode != OpCodes.Ldloc_3 || !(checks[0].Next.Operand is Mono.Cecil.MethodReference method) || method.Name != "HasBuff" || checks[0].Next.Next.OpCode.FlowControl != FlowControl.Cond_Branch)
			{
				throw new InvalidOperationException("The vanilla Fruiting death-drop condition changed.");
			}
			Instruction first = checks[0];
			// Instructions are overwritten rather than removed, so branch targets pointing at them
			// stay valid. The two loads become nops and the call becomes ldc.i4.0, which leaves
			// one false on the stack where the bool was. The branch therefore sees a balanced
			// stack and always acts on false.
			first.Previous.OpCode = OpCodes.Nop;
			first.Previous.Operand = null;
			first.OpCode = OpCodes.Nop;
			first.Operand = null;
			first.Next.OpCode = OpCodes.Ldc_I4_0;
			first.Next.Operand = null;
		}
	}
}
