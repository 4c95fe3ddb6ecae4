/*
 * Applies the Seeker balance changes through game hooks. IL edits slow Reprieve flight, weaken its
 * turning as speed rises, and make UnlockGateEffects store false into seekerSelfRevive. Method
 * hooks let Palm Blast at gate 7 grant Saving Grace, and let a low-health hit spend Saving Grace
 * on a potion heal. SeekerBalance holds the IL rewrites, formulas and replacement text.
 * SeekerChanges installs each hook through Add so that Dispose can undo the hooks and the keyword
 * edits in reverse order, and config groups choose which hooks are installed.
 */
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaRel;

/// <summary>
/// Every patch method finds its anchor with Single, which throws unless exactly one instruction
/// matches, so a changed method layout throws rather than patching an arbitrary match.
/// </summary>
internal static class SeekerBalance
{
    internal const string ConfigSection = "Seeker";
    internal const string ConfigKey = "EnableSeekerChanges";
    internal const string ConfigDescription = "Enable slower Reprieve movement/turning, low-health Saving Grace and Palm Blast Saving Grace. Restart after changing this setting.";
    internal const float ReprieveSpeedMultiplier = .9F;
    internal const float MinimumReprieveTurnMultiplier = .2F;
    internal const byte MaxTranquility = 7;

    /// <summary>
    /// With enter, ldc.r4 .9 goes before the stfld and mul between the two, so startingSpeed is
    /// stored already scaled. Otherwise both go after the ldfld, so each read of trueEndSpeed is
    /// scaled while the field keeps its value. Example: 20 becomes 18.
    /// </summary>
    internal static void PatchReprieveSpeed(Mono.Cecil.Cil.MethodBody body, bool enter)
    {
        var speedAccess = body.Instructions.Single(i => i.OpCode == (enter ? OpCodes.Stfld : OpCodes.Ldfld) &&
            i.Operand is FieldReference { DeclaringType.FullName: "RoR2.SojournVehicleBase" } f && f.Name == (enter ? "startingSpeed" : "trueEndSpeed"));
        var il = body.GetILProcessor();
        var multiply = Instruction.Create(OpCodes.Ldc_R4, ReprieveSpeedMultiplier);
        if (enter) il.InsertBefore(speedAccess, multiply); else il.InsertAfter(speedAccess, multiply);
        il.InsertAfter(multiply, Instruction.Create(OpCodes.Mul));
    }

    /// <summary>
    /// Right after the turnSpeedCoeficient load, this pushes currentSpeed, startingSpeed and
    /// trueEndSpeed times .9, then calls ReprieveTurnCoefficient, which consumes all four floats
    /// and leaves the adjusted coefficient in the original's place. The maximum is scaled here
    /// because trueEndSpeed is only scaled where MyFixedUpdate reads it. The two extra field
    /// references reuse the type and declaring type of currentSpeed.
    /// </summary>
    internal static void PatchReprieveTurn(Mono.Cecil.Cil.MethodBody body)
    {
        var coefficient = body.Instructions.Single(i => i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference { Name: "turnSpeedCoeficient" });
        var currentSpeed = (FieldReference)body.Instructions.Single(i => i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference { Name: "currentSpeed" }).Operand;
        var il = body.GetILProcessor();
        var previous = coefficient;
        foreach (var fieldName in new[] { "currentSpeed", "startingSpeed", "trueEndSpeed" })
        {
            var load = Instruction.Create(OpCodes.Ldarg_0);
            il.InsertAfter(previous, load);
            previous = Instruction.Create(OpCodes.Ldfld, new FieldReference(fieldName, currentSpeed.FieldType, currentSpeed.DeclaringType));
            il.InsertAfter(load, previous);
        }
        var multiply = Instruction.Create(OpCodes.Ldc_R4, ReprieveSpeedMultiplier);
        il.InsertAfter(previous, multiply);
        var scaleMaximum = Instruction.Create(OpCodes.Mul);
        il.InsertAfter(multiply, scaleMaximum);
        var method = typeof(SeekerBalance).GetMethod(nameof(ReprieveTurnCoefficient), BindingFlags.NonPublic | BindingFlags.Static)!;
        il.InsertAfter(scaleMaximum, Instruction.Create(OpCodes.Call, body.Method.Module.ImportReference(method)));
    }

    /// <summary>
    /// The speed fraction is clamped to 0..1. With start 10, maximum 30 and speed 20, the fraction
    /// is .5, so the result is native * (1 - .8 * .5) = .6 native; a speed of 30 or more gives .2
    /// native. If the maximum does not exceed the start, the fraction jumps from 0 to 1 once speed
    /// passes the start.
    /// </summary>
    internal static float ReprieveTurnCoefficient(float nativeCoefficient, float speed, float startingSpeed, float maximumSpeed)
    {
        var speedFraction = maximumSpeed > startingSpeed
            ? Math.Max(0F, Math.Min(1F, (speed - startingSpeed) / (maximumSpeed - startingSpeed)))
            : speed > startingSpeed ? 1F : 0F;
        return nativeCoefficient * (1F - (1F - MinimumReprieveTurnMultiplier) * speedFraction);
    }

    /// <summary>
    /// Requires the value stored into seekerSelfRevive to be a literal ldc.i4.1 and turns it into
    /// ldc.i4.0, so that store writes false; any other layout throws.
    /// </summary>
    internal static void PatchSelfReviveGrant(Mono.Cecil.Cil.MethodBody body)
    {
        var store = body.Instructions.Single(i => i.OpCode == OpCodes.Stfld && i.Operand is FieldReference { Name: "seekerSelfRevive" });
        if (store.Previous.OpCode != OpCodes.Ldc_I4_1) throw new InvalidOperationException("Meditate self-revive grant layout changed.");
        store.Previous.OpCode = OpCodes.Ldc_I4_0;
    }

    internal static bool CanConsumeGrace(bool alive, bool lowHealth, bool seeker, bool hasGrace, bool spent, bool defensesDisabled)
        => alive && lowHealth && seeker && hasGrace && !spent && !defensesDisabled;

    /// <summary>
    /// Returns text for three tokens and null for every other token, which Description treats as
    /// keeping the game's text.
    /// </summary>
    internal static string GetDescription(string token) => token switch
    {
        "SEEKER_UTILITY_ALT1_DESCRIPTION" => "Gain <style=cIsHealing>barrier</style> and take <style=cIsUtility>flight</style>. Total <style=cIsHealing>barrier</style> loss or impact creates a <style=cIsUtility>cyclone</style>, <style=cIsHealing>healing</style> allies, and dealing <style=cIsDamage>200% damage</style> per second. <color=#C586FF><b>Flight speed is 10% lower. Turning starts at normal strength and decreases linearly with speed to 80% lower at maximum flight speed.</b></color>",
        "KEYWORD_LOWHEALTHPROTECTION" => "<style=cKeywordName>Saving Grace</style><style=cSub>All living Survivors gain +7% to all stats. <color=#C586FF><b>When Seeker survives damage at 25% combined health or lower, Saving Grace is consumed to instantly heal 75% of maximum health instead of self-reviving. Available once per stage; Meditate retains its ally effects.</b></color></style>",
        "SEEKER_SPECIAL_ALT1_DESCRIPTION" => "<style=cIsUtility>Charge</style> a <style=cIsDamage>piercing</style>, spectral hand that deals <style=cIsDamage>400%-700% damage</style> and <style=cIsHealing>heals</style> allies. <style=cIsDamage>Multihit</style> three characters to gain <style=cIsUtility>Tranquility</style> and <style=cIsHealing>barrier</style>. <color=#C586FF><b>Reaching 7 Tranquility grants Saving Grace to living Survivors. Does not revive dead allies.</b></color>",
        _ => null
    };
}

/// <summary>
/// Every hook is paired with its removal in cleanup, and SkillDefs also appends keyword restores
/// there, so Dispose undoes every change made so far.
/// </summary>
internal sealed class SeekerChanges(ManualLogSource log) : IDisposable
{
    private readonly List<Action> cleanup = [];

    internal void Enable()
    {
        try
        {
            if (ChangeGroups.Enabled(SeekerBalance.ConfigSection, "Utility")) Add(() => IL.RoR2.ReprieveVehicle.OnPassengerEnter += ReprieveEnter, () => IL.RoR2.ReprieveVehicle.OnPassengerEnter -= ReprieveEnter);
            if (ChangeGroups.Enabled(SeekerBalance.ConfigSection, "Utility")) Add(() => IL.RoR2.ReprieveVehicle.MyFixedUpdate += ReprieveSpeed, () => IL.RoR2.ReprieveVehicle.MyFixedUpdate -= ReprieveSpeed);
            if (ChangeGroups.Enabled(SeekerBalance.ConfigSection, "Utility")) Add(() => IL.RoR2.ReprieveVehicle.FixedUpdateMovement += ReprieveTurn, () => IL.RoR2.ReprieveVehicle.FixedUpdateMovement -= ReprieveTurn);
            if (ChangeGroups.Enabled(SeekerBalance.ConfigSection, "Special")) Add(() => IL.RoR2.SeekerController.UnlockGateEffects += MeditateGrace, () => IL.RoR2.SeekerController.UnlockGateEffects -= MeditateGrace);
            if (ChangeGroups.Enabled(SeekerBalance.ConfigSection, "Special")) Add(() => On.RoR2.SeekerController.UnlockPalmBlastEffects += PalmGrace, () => On.RoR2.SeekerController.UnlockPalmBlastEffects -= PalmGrace);
            if (ChangeGroups.Enabled(SeekerBalance.ConfigSection, "Special")) Add(() => On.RoR2.HealthComponent.UpdateLastHitTime += LowHealthGrace, () => On.RoR2.HealthComponent.UpdateLastHitTime -= LowHealthGrace);
            if (ChangeGroups.Enabled(SeekerBalance.ConfigSection, "Special")) Add(() => On.RoR2.Skills.SkillCatalog.SetSkillDefs += SkillDefs, () => On.RoR2.Skills.SkillCatalog.SetSkillDefs -= SkillDefs);
            // Installed whatever the groups say; Description itself decides per token whether
            // replacement text applies.
            Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description, () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
            log.LogInfo("Seeker changes ENABLED: Reprieve speed -10%, turning scales linearly from normal at starting speed to -80% at maximum speed; Saving Grace replaces Seeker self-revive with native low-health potion heal; Palm Blast grants Saving Grace at 7 Tranquility. Meditate ally revives and Grace stats preserved.");
        }
        catch (Exception e)
        {
            // A failed setup removes the hooks installed so far, so the game is not left
            // half-patched.
            Dispose();
            log.LogError($"Seeker setup failed; removed hooks and restored skill keywords. {e}");
        }
    }

    private void Add(Action install, Action remove)
    {
        // The removal is recorded before install runs, so a hook that throws still gets its
        // removal attempted.
        cleanup.Add(remove);
        install();
    }

    public void Dispose()
    {
        // Reverse order undoes later changes first, and each removal has its own try so that one
        // failure is logged without skipping the rest.
        for (var i = cleanup.Count - 1; i >= 0; i--)
        {
            try { cleanup[i](); } catch (Exception e) { log.LogError(e); }
        }
        // Cleared afterwards, so a second Dispose does nothing.
        cleanup.Clear();
    }

    private static void ReprieveEnter(ILContext il) => SeekerBalance.PatchReprieveSpeed(il.Body, enter: true);
    private static void ReprieveSpeed(ILContext il) => SeekerBalance.PatchReprieveSpeed(il.Body, enter: false);
    private static void ReprieveTurn(ILContext il) => SeekerBalance.PatchReprieveTurn(il.Body);
    private static void MeditateGrace(ILContext il) => SeekerBalance.PatchSelfReviveGrant(il.Body);

    private static void PalmGrace(On.RoR2.SeekerController.orig_UnlockPalmBlastEffects orig, SeekerController self, byte gate)
    {
        // The game's own effects run first, and the addition only runs on the server once gate
        // reaches 7.
        orig(self, gate);
        if (!NetworkServer.active || gate < SeekerBalance.MaxTranquility) return;
        // Goes through every connected player, not only Seekers.
        foreach (var controller in PlayerCharacterMasterController.instances)
        {
            if (!controller || !controller.isConnected) continue;
            var master = controller.master;
            var body = master ? master.GetBody() : null;
            // Skips players who are dead, already spent Grace (seekerRevivedOnce), or already hold
            // RevitalizeBuff or SeekerRevivedOnce, so repeated gate 7 unlocks do not stack grants.
            if (!body || !body.healthComponent || !body.healthComponent.alive || master.seekerRevivedOnce ||
                body.HasBuff(DLC2Content.Buffs.RevitalizeBuff) || body.HasBuff(DLC2Content.Buffs.SeekerRevivedOnce)) continue;
            master.seekerRevitalize = true;
            body.AddUnmanagedBuff(DLC2Content.Buffs.RevitalizeBuff.buffIndex, 1);
        }
    }

    private static void LowHealthGrace(On.RoR2.HealthComponent.orig_UpdateLastHitTime orig, HealthComponent self, float damage, Vector3 position, bool silent, GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage)
    {
        // Checked before the original runs, on the server only, for positive damage, and only
        // while body and master exist.
        if (NetworkServer.active && damage > 0F && self.body && self.body.master)
        {
            var body = self.body;
            var master = body.master;
            // The SeekerController component converts to true only when the body has one, so only
            // Seekers can spend Grace; DisableDefenses blocks it.
            if (SeekerBalance.CanConsumeGrace(self.alive, self.isHealthLow, body.GetComponent<SeekerController>(), body.HasBuff(DLC2Content.Buffs.RevitalizeBuff),
                                              master.seekerRevivedOnce, body.HasBuff(DLC4Content.Buffs.DisableDefenses)))
            {
                // Clearing both grant flags and setting seekerRevivedOnce spends Grace, so
                // CanConsumeGrace and PalmGrace refuse this master afterwards.
                master.seekerSelfRevive = false;
                master.seekerRevitalize = false;
                master.seekerRevivedOnce = true;
                body.RemoveUnmanagedBuff(DLC2Content.Buffs.RevitalizeBuff, 1);
                if (!body.HasBuff(DLC2Content.Buffs.SeekerRevivedOnce)) body.AddBuff(DLC2Content.Buffs.SeekerRevivedOnce);
                // Heals through the game's health potion routine in place of a revive.
                HealthComponent.TriggerHealthPotion(self);
            }
        }
        // The original always runs, whether or not Grace was spent.
        orig(self, damage, position, silent, attacker, delayedDamage, firstHitOfDelayedDamage);
    }

    private void SkillDefs(On.RoR2.Skills.SkillCatalog.orig_SetSkillDefs orig, SkillDef[] defs)
    {
        foreach (var def in defs)
        {
            if (def.skillNameToken != "SEEKER_SPECIAL_ALT1_NAME") continue;
            string[] original = def.keywordTokens;
            // Skips definitions that already list the keyword, so repeated catalog loads do not
            // add it twice.
            if (Array.IndexOf(original, "KEYWORD_LOWHEALTHPROTECTION") < 0)
            {
                var keywords = new List<string>(original) { "KEYWORD_LOWHEALTHPROTECTION" };
                // Restores the exact array seen here, unless the definition has been destroyed.
                cleanup.Add(() => { if (def) def.keywordTokens = original; });
                def.keywordTokens = keywords.ToArray();
            }
        }
        orig(defs);
    }

    /// <summary>
    /// Uses the replacement only when the Seeker description group enables the token and
    /// GetDescription has text for it.
    /// </summary>
    private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token) =>
        ChangeGroups.DescriptionEnabled("Seeker", token) ? SeekerBalance.GetDescription(token) ?? orig(self, token) : orig(self, token);
}
