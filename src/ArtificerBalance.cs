/*
 * Holds Artificer tuning values and helpers that find or rewrite IL in game methods through
 * Mono.Cecil method bodies. Each IL helper scans a body's instructions for one field or method
 * reference. It checks the match count and nearby opcodes against an expected layout and throws
 * InvalidOperationException on any difference, before any instruction is edited. Some helpers
 * patch instructions in place; others return the matches for a caller to patch. Plain functions
 * supply the clamped launch speed, an aim-based push multiplier, per-body freeze execute
 * thresholds and replacement skill text.
 */
using System;
using System.Linq;
using EntityStates.Mage.Weapon;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;

namespace FendaRel {
	static class ArtificerBalance {
		internal const float BaseAcceleration = 60f;
		internal const float PlasmaDamage = 3.1f;
		internal const float SnapfreezeDamage = 3f;
		internal const float SlowDuration = 2f;
		internal const float LaunchSpeed = 7f;
		internal const float FlameRange = 30f;
		internal const float FlameLengthScale = 1.5f;

		/// <summary>
		/// Swaps both static loads of PrepWall.damageCoefficient for the constant SnapfreezeDamage
		/// (3). The count is checked first, so a body with one or three reads is left untouched.
		/// </summary>
		internal static void PatchWallDamage(MethodBody body) {
			var sites = body.Instructions.Where(i => {
				var f = i.Operand as FieldReference;
				return i.OpCode == OpCodes.Ldsfld && f != null && f.DeclaringType.FullName == "EntityStates.Mage.Weapon.PrepWall" && f.Name == "damageCoefficient";
			}).ToArray();
			if (sites.Length != 2) throw new InvalidOperationException("Snapfreeze's two wall damage reads changed.");
			foreach (var site in sites) {
				site.OpCode = OpCodes.Ldc_R4;
				site.Operand = SnapfreezeDamage;
			}
		}

		/// <summary>
		/// Clamps to the range 0 to 14. For example, 20 gives 14, -3 gives 0 and 9 stays 9.
		/// </summary>
		internal static float CappedLaunchSpeed(float moveSpeed) {
			return Math.Max(0f, Math.Min(14f, moveSpeed));
		}

		/// <summary>
		/// Clamps aimY to [-1, 1] and maps it to t = (1 - aimY) / 2, so aiming straight up gives t
		/// = 0 and straight down gives t = 1. The result rises from 0 at t = 0, through about 0.98
		/// at aimY = 0 (t = 0.5, where 20.25^-0.5 = 1/4.5), to exactly 1.2 at t = 1. The leading
		/// constant sets that 1.2 endpoint.
		/// </summary>
		internal static float TectonicPushMultiplier(float aimY) {
			double t = (1.0 - Math.Max(-1f, Math.Min(1f, aimY))) / 2.0;
			return (float)(1.2623376623376623 * (1.0 - Math.Pow(20.25, -t)));
		}

		/// <summary>
		/// Returns 0.10 for the five listed body names and 0.30 for any other name, including null.
		/// </summary>
		internal static float FrozenExecuteFraction(string bodyName) {
			switch (bodyName) {
				case "BrotherBody":
				case "BrotherHurtBody":
				case "FalseSonBossBody":
				case "FalseSonBossBodyLunarShard":
				case "FalseSonBossBodyBrokenLunarShard":
					return 0.10f;
				default:
					return 0.30f;
			}
		}

		/// <summary>
		/// Returns the only load of FireEarthShards.selfKnockbackSpeed, but only when the
		/// instruction after it calls an op_Multiply operator.
		/// </summary>
		internal static Instruction TectonicPushSite(MethodBody body) {
			var sites = body.Instructions.Where(i => {
				var f = i.Operand as FieldReference;
				return i.OpCode == OpCodes.Ldsfld && f != null && f.DeclaringType.FullName == "EntityStates.Mage.Weapon.FireEarthShards" && f.Name == "selfKnockbackSpeed";
			}).ToArray();
			if (sites.Length != 1 || (sites[0].Next.Operand as MethodReference)?.Name != "op_Multiply") throw new InvalidOperationException("Tectonic Blast self-knockback layout changed.");
			return sites[0];
		}

		/// <summary>
		/// Finds the first get_isInFrozenState call, then the first later reference to cullFraction
		/// (health bar) or to FrozenState.executeEffectPrefab. It returns the 0.30 float constants
		/// between the two, expecting one for the health bar and two otherwise.
		/// </summary>
		internal static Instruction[] FrozenExecuteSites(MethodBody body, bool healthBar) {
			var instructions = body.Instructions.ToArray();
			// The search start is floored at 0 so that a missing frozen check (-1) does not make
			// FindIndex throw. The check below reports that case instead.
			int frozen = Array.FindIndex(instructions, i => (i.Operand as MethodReference)?.Name == "get_isInFrozenState"), read = Array.FindIndex(instructions, Math.Max(0, frozen), i => {
				var f = i.Operand as FieldReference;
				return f != null && (healthBar ? f.Name == "cullFraction" : f.DeclaringType.FullName == "EntityStates.FrozenState" && f.Name == "executeEffectPrefab");
			});
			if (frozen < 0 || read <= frozen) throw new InvalidOperationException("Frozen execution block was not found.");
			var sites = instructions.Skip(frozen).Take(read - frozen).Where(i => i.OpCode == OpCodes.Ldc_R4 && (float)i.Operand == 0.30f).ToArray();
			if (sites.Length != (healthBar ? 1 : 2)) throw new InvalidOperationException("Frozen execution threshold layout changed.");
			return sites;
		}

		/// <summary>
		/// Maps a language token to replacement rich text and returns null for any token not listed
		/// here.
		/// </summary>
		internal static string GetDescription(string token) {
			switch (token) {
				case "MAGE_PRIMARY_LIGHTNING_DESCRIPTION": return "<style=cIsUtility>Rapid</style>. Fire a bolt for <style=cIsDamage><color=#C586FF><b>310%</b></color> damage</style> that <style=cIsDamage>explodes</style> in a small area. Hold up to 4. <color=#C586FF><b>Direct and splash hits slow enemies by 30% for 2 seconds.</b></color>";
				case "MAGE_UTILITY_ICE_DESCRIPTION": return "<style=cIsUtility>Freezing</style>. Create a barrier that hurts enemies for <style=cIsDamage><color=#C586FF><b>300%</b></color> damage</style>. <color=#C586FF><b>Special slot.</b></color>";
				case "MAGE_SPECIAL_LIGHTNING_DESCRIPTION": return "<style=cIsDamage>Stunning</style>. Burst into the sky, dealing <style=cIsDamage>800% damage</style>. <color=#C586FF><b>Utility slot. Launch distance scales with movement speed, capped at twice the vanilla base distance.</b></color>";
				case "MAGE_SPECIAL_FIRE_DESCRIPTION": return "<style=cIsDamage>Ignite</style>. Burn all enemies in front of you for <style=cIsDamage>2000% damage</style>. <color=#C586FF><b>Reaches 30 meters; hand effects extend forward by 50%.</b></color>";
				case "MAGE_UTILITY_ALT_DESCRIPTION": return "Fire a spread of shards that deal <style=cIsDamage>8x100% damage</style> and <style=cIsUtility>oil</style> enemies. <color=#C586FF><b>Aiming downward provides more aerial knockback.</b></color>";
				case "MAGE_SECONDARY_ICE_DESCRIPTION": return "<style=cIsUtility>Freezing</style>. Charge up a <style=cIsDamage>piercing</style> nano-spear that deals <style=cIsDamage>400%-1200%</style> damage. <color=#C586FF><b>Frozen Mithrix and False Son bosses execute below 10% health; other enemies retain the 30% threshold.</b></color>";
				case "KEYWORD_FREEZING": return "<style=cKeywordName>Freezing</style><style=cSub>Freeze enemies in place. Frozen enemies are <style=cIsHealth>instantly killed</style> if below <style=cIsHealth>30%</style> health.</style> <color=#C586FF><b>Frozen Mithrix and False Son bosses execute below 10% health; other enemies retain the 30% threshold.</b></color>";
				default: return null;
			}
		}

		internal static void PatchWallInput(MethodBody body) { ReplaceField(body, "RoR2.InputBankTest", "skill3", "skill4"); }
		internal static void PatchWallRefund(MethodBody body) { ReplaceField(body, "RoR2.SkillLocator", "utility", "special"); }

		/// <summary>
		/// Requires exactly one reference to type.from, with any opcode. It repoints that reference
		/// to a field named `to` on the same declaring type with the same field type.
		/// </summary>
		static void ReplaceField(MethodBody body, string type, string from, string to) {
			var sites = body.Instructions.Where(i => {
				var f = i.Operand as FieldReference;
				return f != null && f.DeclaringType.FullName == type && f.Name == from;
			}).ToArray();
			if (sites.Length != 1) throw new InvalidOperationException($"Expected one {type}.{from}, found {sites.Length}.");
			var old = (FieldReference)sites[0].Operand;
			sites[0].Operand = new FieldReference(to, old.FieldType, old.DeclaringType);
		}

		/// <summary>
		/// Returns the only ldfld of a field named moveSpeedStat, and only when `this` is loaded
		/// just before it.
		/// </summary>
		internal static Instruction LaunchSpeedSite(MethodBody body) {
			var sites = body.Instructions.Where(i => {
				var f = i.Operand as FieldReference;
				return i.OpCode == OpCodes.Ldfld && f != null && f.Name == "moveSpeedStat";
			}).ToArray();
			if (sites.Length != 1 || sites[0].Previous.OpCode != OpCodes.Ldarg_0) throw new InvalidOperationException("Ion Surge movement layout changed.");
			return sites[0];
		}

		/// <summary>
		/// Finds the single store to DamageTypeCombo.damageSource. It requires the value just
		/// before it to be the constant 8 and rewrites that load to the constant 4.
		/// </summary>
		internal static void PatchLaunchSource(MethodBody body) {
			var sites = body.Instructions.Where(i => {
				var f = i.Operand as FieldReference;
				return i.OpCode == OpCodes.Stfld && f != null && f.FullName == "RoR2.DamageSource RoR2.DamageTypeCombo::damageSource";
			}).ToArray();
			if (sites.Length != 1 || sites[0].Previous.OpCode != OpCodes.Ldc_I4_8) throw new InvalidOperationException("Ion Surge damage source layout changed.");
			sites[0].Previous.OpCode = OpCodes.Ldc_I4_4;
		}
	}
}
