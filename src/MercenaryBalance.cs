/*
 * Static helpers for the Mercenary changes. It holds configuration text, Rising Thunder's damage
 * and duration values, Cecil IL routines that edit and inspect Uppercut's methods, a predicate
 * naming which state transitions continue one ability, a stage tracker for the third-swing hitbox
 * window, and replacement skill descriptions. The IL routines locate every instruction they need
 * and check the surrounding layout before changing anything. They throw InvalidOperationException
 * when the shape differs.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using MonoMod.Cil;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using EntityStates;
using EntityStates.Merc;
using Mono.Cecil.Cil;
namespace FendaRel
{
    internal static class MercenaryBalance
    {
        internal const string ConfigSection = "Mercenary";
        internal const string ConfigKey = "EnableMercenaryChanges";
        internal const string ConfigDescription = "Enable Expose Ready, Rising Thunder tuning, and attack-speed-independent travel for Whirlwind, both utilities and Eviscerate's entry dash. Restart after changing this setting.";
        internal const float RisingThunderDamage = 6f;
        internal const float RisingThunderDurationMultiplier = 0.75f;

        /// <summary>
        /// Stages of the third swing's hitbox window, as tracked by HitboxLifetime.
        /// </summary>
        internal enum HitboxStage {
            Waiting,
            Primary,
            Ability,
            Finished
        }

        /// <summary>
        /// Expects the baseDuration load to be followed by ldarg.0, a load of attackSpeedStat and
        /// div. It inserts a multiply by 0.75 right after the field load, giving baseDuration ×
        /// 0.75 / attack speed; for example, a base of 1 at attack speed 1.5 becomes 0.5 instead of
        /// 0.667. The damage load is rewritten in place into the constant 6, so the static field is
        /// no longer read there. Both lookups and the layout check run before any edit.
        /// </summary>
        internal static void PatchUppercutEnter(Mono.Cecil.Cil.MethodBody body) {
            Instruction baseDuration = body.Instructions.Single(i => i.OpCode == OpCodes.Ldsfld
                && i.Operand is Mono.Cecil.FieldReference f && f.DeclaringType.FullName == "EntityStates.Merc.Uppercut"
                && f.Name == "baseDuration");
            Instruction damage = body.Instructions.Single(i => i.OpCode == OpCodes.Ldsfld
                && i.Operand is Mono.Cecil.FieldReference f && f.DeclaringType.FullName == "EntityStates.Merc.Uppercut"
                && f.Name == "baseDamageCoefficient");
            if (!(baseDuration.Next.OpCode == OpCodes.Ldarg_0 && baseDuration.Next.Next.Operand is Mono.Cecil.FieldReference speed
                && speed.Name == "attackSpeedStat"
                && baseDuration.Next.Next.Next.OpCode == OpCodes.Div))
                throw new InvalidOperationException("Rising Thunder duration layout changed.");
            var processor = body.GetILProcessor();
            Instruction scale = Instruction.Create(OpCodes.Ldc_R4, RisingThunderDurationMultiplier);
            processor.InsertAfter(baseDuration, scale);
            processor.InsertAfter(scale, Instruction.Create(OpCodes.Mul));
            damage.OpCode = OpCodes.Ldc_R4;
            damage.Operand = RisingThunderDamage;
        }

        /// <summary>
        /// Inspects without editing. It returns the single store to CharacterMotor.velocity whose
        /// value comes from local 1, and it also requires an AnimationCurve.Evaluate call somewhere
        /// in the body. Zero or several such stores throw.
        /// </summary>
        internal static Instruction UppercutMovementSite(Mono.Cecil.Cil.MethodBody body) {
            Instruction[] verticalVelocity = body.Instructions.Where(i => i.OpCode == OpCodes.Stfld
                && i.Operand is Mono.Cecil.FieldReference f
                && f.FullName == "UnityEngine.Vector3 RoR2.CharacterMotor::velocity"
                && i.Previous.OpCode == OpCodes.Ldloc_1).ToArray();
            if (verticalVelocity.Length != 1 || !body.Instructions.Any(i => i.Operand is Mono.Cecil.MethodReference m
                && m.DeclaringType.FullName == "UnityEngine.AnimationCurve" && m.Name == "Evaluate")) {
                throw new InvalidOperationException("Rising Thunder movement curve layout changed.");
            }
            return verticalVelocity[0];
        }

        /// <summary>
        /// Compares full state type names in the given direction. Only the four
        /// entry-to-continuation pairs return true, so the reverse order or any other pair is
        /// false.
        /// </summary>
        internal static bool ContinuesAbility(string from, string to) {
            return (from == "EntityStates.Merc.WhirlwindEntry" && (to == "EntityStates.Merc.WhirlwindGround" || to == "EntityStates.Merc.WhirlwindAir"))
                || (from == "EntityStates.Merc.PrepAssaulter2" && to == "EntityStates.Merc.Assaulter2")
                || (from == "EntityStates.Merc.FocusedAssaultPrep" && to == "EntityStates.Merc.FocusedAssaultDash")
                || (from == "EntityStates.Merc.EvisDash" && to == "EntityStates.Merc.Evis");
        }

        /// <summary>
        /// A one-way tracker. Waiting moves to Primary when the hitbox is seen active. Primary
        /// moves to Finished when the hitbox is seen inactive, unless Extend has already moved it
        /// to Ability. ObservePrimary ignores Ability and Finished, so an extended window ends only
        /// through Finish.
        /// </summary>
        internal sealed class HitboxLifetime {
            internal HitboxStage Stage { get; private set; }

            internal void ObservePrimary(bool hitboxActive) {
                if (Stage == HitboxStage.Waiting && hitboxActive) Stage = HitboxStage.Primary;
                else if (Stage == HitboxStage.Primary && !hitboxActive) Finish();
            }

            /// <summary>
            /// Succeeds once, and only from Primary while the hitbox is still active. Any other
            /// call returns false and leaves the stage unchanged.
            /// </summary>
            internal bool Extend(bool hitboxStillActive) {
                if (Stage != HitboxStage.Primary || !hitboxStillActive) return false;
                Stage = HitboxStage.Ability;
                return true;
            }
            internal void Finish() { Stage = HitboxStage.Finished; }
        }

        /// <summary>
        /// Returns null for any other token, so the caller uses the game's text.
        /// </summary>
        internal static string GetDescription(string token) {
            switch (token) {
                case "MERC_PRIMARY_DESCRIPTION":
                    return "<style=cIsUtility>Agile</style>. Slice in front for <style=cIsDamage>130% damage</style>. Every 3rd hit strikes in a greater area and <style=cIsUtility>Exposes</style> enemies. <color=#C586FF><b>Gain Expose Ready while the third swing's hitbox is active. Using a skill during this window keeps that sword hitbox and buff active until the skill finishes or is interrupted. The sword follows you, retaining its original damage, Expose and already-hit enemies; it cannot repeatedly hit the same enemy.</b></color>";
                case "MERC_SECONDARY_ALT1_DESCRIPTION":
                    return "Unleash a slicing uppercut, dealing <style=cIsDamage><color=#C586FF><b>600%</b></color> damage</style> and sending you airborne. <color=#C586FF><b>Base duration is 25% shorter. Attack speed shortens the movement animation without reducing travel distance.</b></color>";
                case "MERC_SECONDARY_DESCRIPTION":
                    return "Quickly slice horizontally twice, dealing <style=cIsDamage>2x200% damage</style>. If airborne, slice vertically instead. <color=#C586FF><b>Attack speed shortens the movement animation without reducing travel distance.</b></color>";
                case "MERC_UTILITY_DESCRIPTION":
                    return "<style=cIsDamage>Stunning</style>. Dash forward, dealing <style=cIsDamage>300% damage</style>. If you hit an enemy, <style=cIsDamage>you can dash again</style>, up to <style=cIsDamage>3</style> total. <color=#C586FF><b>Attack speed shortens the movement animation without reducing travel distance.</b></color>";
                case "MERC_UTILITY_ALT1_DESCRIPTION":
                    return "<style=cIsDamage>Stunning</style>. Dash forward, dealing <style=cIsDamage>700% damage</style> and <style=cIsUtility>Exposing</style> enemies after <style=cIsUtility>1 second</style>. <color=#C586FF><b>Attack speed shortens the movement animation without reducing travel distance.</b></color>";
                case "MERC_SPECIAL_DESCRIPTION":
                    return "Target the nearest enemy, attacking them for <style=cIsDamage>110% damage</style> repeatedly. <style=cIsUtility>You cannot be hit for the duration</style>. <color=#C586FF><b>Attack speed shortens the preparation and entry dash without reducing base dash distance; the target-searching and damage phase remain unchanged.</b></color>";
                default:
                    return null;
            }
        }
    }
}
