/*
 * Holds the Void Fiend tuning values, the primary beam falloff formula, the locator for the
 * primary's firing call in an IL body, and the replacement skill texts; all of it is static and
 * keeps no state.
 */
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Linq;
using UnityEngine;

namespace FendaRel;

internal static class VoidFiendBalance
{
    internal const string ConfigSection = "Void Fiend";
    internal const string ConfigKey = "EnableVoidFiendChanges";
    internal const string ConfigDescription = "Enable Void Fiend primary falloff, corrupted Flood, Suppress and corruption changes. Restart after changing this setting.";
    /// <summary>
    /// Damage is full through FalloffStart and bottoms out at MinimumDamageMultiplier from
    /// FalloffEnd onward.
    /// </summary>
    internal const float FalloffStart = 50F;
    internal const float FalloffEnd = 100F;
    internal const float MinimumDamageMultiplier = .5F;
    internal const float CorruptedFloodRadius = 15F;
    internal const float CorruptedFloodSpeed = 50F;
    internal const float CorruptedFloodLifetime = 150F;
    internal const float HealFraction = .2F;
    internal const float SelfDamageFraction = -.2F;
    internal const float CorruptedCastMultiplier = .5F;
    internal const float OutOfCombatCorruption = 2F;

    internal static float PrimaryDamageMultiplier(float distance)
    {
        // At 75 m, extent is (75 - 50) / 50 = .5, giving 1 - .5 * .5 = .75. At 30 m it clamps to
        // 0, giving 1, and at 140 m it clamps to 1, giving .5.
        var extent = Math.Max(0F, Math.Min(1F, (distance - FalloffStart) / (FalloffEnd - FalloffStart)));
        return 1F - (1F - MinimumDamageMultiplier) * extent;
    }

    internal static Instruction PrimaryFireSite(MethodBody body)
    {
        // Matches any instruction whose operand is the parameterless BulletAttack.Fire, whatever
        // its opcode; zero or several matches throw, so callers only get one site.
        var sites = body.Instructions.Where(i => i.Operand is MethodReference { DeclaringType.FullName: "RoR2.BulletAttack", Name: "Fire", Parameters.Count: 0 }).ToArray();
        if (sites.Length != 1) throw new InvalidOperationException("Void Fiend normal primary firing layout changed.");
        return sites[0];
    }

    /// <summary>
    /// Null marks a token with no replacement text.
    /// </summary>
    internal static string GetDescription(string token) => token switch
    {
        "VOIDSURVIVOR_PRIMARY_DESCRIPTION" => "Fire a <style=cIsUtility>slowing</style> long-range beam for <style=cIsDamage>300% damage</style>. <color=#C586FF><b>Damage stays full through 50m, then falls linearly to 50% at 100m and beyond.</b></color>",
        "VOIDSURVIVOR_PASSIVE_DESCRIPTION" => "At full <style=cIsVoid>Corruption</style>, transform your abilities into more aggressive forms. <color=#C586FF><b>Gain 2 Corruption per second out of combat.</b></color>",
        "VOIDSURVIVOR_SECONDARY_UPRADE_TOOLTIP" => "<style=cKeywordName>【Corruption Upgrade】</style><style=cSub>Transform into a 1100% damage arcing bomb with <color=#C586FF><b>a 15m radius</b></color>.</style> <color=#C586FF><b>Launch speed: 50 m/s. Maximum flight lifetime and explosion-expiry timer: 150s. Impacts still detonate normally.</b></color>",
        "VOIDSURVIVOR_SPECIAL_DESCRIPTION" => "Crush <style=cIsVoid>25% Corruption</style> to heal yourself for <style=cIsHealing><color=#C586FF><b>20% maximum health</b></color></style>.",
        "VOIDSURVIVOR_SPECIAL_UPRADE_TOOLTIP" => "<style=cKeywordName>【Corruption Upgrade】</style><style=cSub>Transform to crush <color=#C586FF><b>20% health</b></color> to gain 25% Corruption instead.</style> <color=#C586FF><b>Charge and recovery are each 50% shorter: 1 second total at base attack speed.</b></color>",
        _ => null
    };
}
