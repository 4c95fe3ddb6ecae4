/*
 * Holds the False Son tuning constants, config strings and Mono.Cecil rewrites of game method
 * bodies. Each patch finds instructions by the fields or methods they reference, checks that the
 * surrounding instructions match what it expects, and throws InvalidOperationException when they
 * do not, before editing the instruction list in place. The Site methods only locate and return
 * one anchor instruction. GetDescription supplies replacement tooltip text for four False Son
 * tokens and the Lunar Ruin keyword.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;

namespace FendaRel;

static class FalseSonBalance
{
    internal const string ConfigSection = "False Son";
    internal const string ConfigKey = "EnableFalseSonChanges";
    internal const string ConfigDescription = "Enable False Son growth tuning, laser Lunar Ruin and bug fixes. Restart after changing this setting.";

    /// <summary>
    /// 0.04, i.e. 4% per Growth; PatchGrowth writes it in place of both the move-speed and
    /// attack-speed bonus fields.
    /// </summary>
    internal const float SpeedPerGrowth = 4f / 100f;
    internal const float ArmorAndRegenPerGrowth = 2f;
    /// <summary>
    /// Consecutive per-target hit ticks LaserRuinCounter needs before Hit returns true.
    /// </summary>
    internal const int TicksPerRuin = 24;
    internal const float RuinDuration = 5f;

    /// <summary>
    /// Turns each of the four tamperedHeart static-field loads into a float constant, so the method
    /// no longer reads those fields: the two speed fields become 0.04 and any other name becomes 2.
    /// Ldsfld and ldc.r4 both push one value, so the stack is unchanged.
    /// </summary>
    internal static void PatchGrowth(MethodBody body)
    {
        var bonuses = body.Instructions.Where(i => i.OpCode == OpCodes.Ldsfld && i.Operand is FieldReference f
            && f.DeclaringType.FullName == "RoR2.FalseSonController" && f.Name.StartsWith("tamperedHeart")).ToArray();
        if (bonuses.Length != 4) throw new InvalidOperationException("False Son growth bonus layout changed.");
        foreach (var instruction in bonuses)
        {
            string name = ((FieldReference)instruction.Operand).Name;
            instruction.OpCode = OpCodes.Ldc_R4;
            instruction.Operand = name == "tamperedHeartMoveSpeed" || name == "tamperedHeartAttackSpeed"
                ? SpeedPerGrowth : ArmorAndRegenPerGrowth;
        }
    }

    /// <summary>
    /// Single throws unless the method has exactly one call to BulletAttack.Fire.
    /// </summary>
    internal static Instruction BulletFireSite(MethodBody body) => body.Instructions.Single(i => i.Operand is MethodReference r && r.DeclaringType.FullName == "RoR2.BulletAttack" && r.Name == "Fire");

    /// <summary>
    /// Returns the conv.i4 that turns the product with secondaryRefillPercentage into an integer;
    /// conv.i4 truncates toward zero, so 50% of one stock, 0.5, becomes 0.
    /// </summary>
    internal static Instruction BurstRoundSite(MethodBody body)
    {
        var read = body.Instructions.Single(i => i.Operand is FieldReference f && f.Name == "secondaryRefillPercentage");
        if (read.Next.OpCode != OpCodes.Mul || read.Next.Next.OpCode != OpCodes.Conv_I4)
            throw new InvalidOperationException("Laser Burst refill layout changed.");
        return read.Next.Next;
    }

    internal static Instruction DeathMarkDotSite(MethodBody body) => body.Instructions.Single(i => i.Operand is MethodReference r && r.Name == "HasDotActive");

    /// <summary>
    /// Replaces ldarg.0; ldfld laserEffect in front of two op_Implicit calls with ldnull; nop, so
    /// each call receives null instead of the field. Stack depth is unchanged, and editing in place
    /// keeps the Instruction objects any branches point to.
    /// </summary>
    internal static void PatchLaserVisuals(MethodBody body)
    {
        var updates = body.Instructions.Where(i => i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference f
            && f.Name == "laserEffect" && i.Next.Operand is MethodReference m && m.Name == "op_Implicit").ToArray();
        if (updates.Length != 2 || updates.Any(i => i.Previous.OpCode != OpCodes.Ldarg_0))
            throw new InvalidOperationException("Laser visual update layout changed.");
        foreach (var update in updates)
        {
            update.Previous.OpCode = OpCodes.Ldnull;
            update.OpCode = OpCodes.Nop;
            update.Operand = null;
        }
    }

    /// <summary>
    /// Moves the copy of DamageInfo.damage into its local to two instructions before the lunarruin
    /// reference, turns the seven-instruction store into DamageInfo.damage into adding the ldloc.s
    /// local to that damage local, and nops the later copy. Reusing the original Instruction
    /// objects keeps branch targets valid.
    /// </summary>
    internal static void PatchRuinDamage(MethodBody body)
    {
        // A snapshot, so indices into it stay the same after the insertions below.
        var instructions = body.Instructions.ToArray();
        int flag = Array.FindIndex(instructions, i => i.Operand is FieldReference f && f.Name == "lunarruin");
        int damageAssignment = Array.FindIndex(instructions, flag, i => i.OpCode == OpCodes.Stfld
            && i.Operand is FieldReference f && f.DeclaringType.FullName == "RoR2.DamageInfo" && f.Name == "damage");
        int ruinDamageAssignment = Array.FindIndex(instructions, damageAssignment, i => i.OpCode == OpCodes.Stloc_S
            && i.Previous.Operand is FieldReference f && f.DeclaringType.FullName == "RoR2.DamageInfo" && f.Name == "damage");
        // FindIndex returns -1 when nothing matches, which these comparisons also catch.
        if (flag < 2 || damageAssignment < flag || ruinDamageAssignment < damageAssignment
            || instructions[damageAssignment - 6].OpCode != OpCodes.Ldloc_0
            || instructions[damageAssignment - 2].OpCode != OpCodes.Ldloc_S
            || instructions[ruinDamageAssignment - 3].OpCode != OpCodes.Ldloc_0)
            throw new InvalidOperationException("Lunar Ruin incoming-damage layout changed.");
        var damage = (VariableDefinition)instructions[ruinDamageAssignment].Operand;
        var ruinScale = (VariableDefinition)instructions[damageAssignment - 2].Operand;
        var il = body.GetILProcessor();
        // Every copy goes before the same anchor, so the four land in their original order.
        for (int i = ruinDamageAssignment - 3; i <= ruinDamageAssignment; i++)
        {
            var copy = Instruction.Create(OpCodes.Nop);
            copy.OpCode = instructions[i].OpCode;
            copy.Operand = instructions[i].Operand;
            il.InsertBefore(instructions[flag - 2], copy);
        }
        for (int i = damageAssignment - 6; i <= damageAssignment; i++)
        {
            instructions[i].OpCode = OpCodes.Nop;
            instructions[i].Operand = null;
        }
        // The first four nopped slots now load the damage local and the ldloc.s local, add them
        // and store back into the damage local; the other three stay nop.
        instructions[damageAssignment - 6].OpCode = OpCodes.Ldloc;
        instructions[damageAssignment - 6].Operand = damage;
        instructions[damageAssignment - 5].OpCode = OpCodes.Ldloc;
        instructions[damageAssignment - 5].Operand = ruinScale;
        instructions[damageAssignment - 4].OpCode = OpCodes.Add;
        instructions[damageAssignment - 3].OpCode = OpCodes.Stloc;
        instructions[damageAssignment - 3].Operand = damage;
        // The later copy is dropped, since the local already holds the damage plus the added
        // value.
        for (int i = ruinDamageAssignment - 3; i <= ruinDamageAssignment; i++)
        {
            instructions[i].OpCode = OpCodes.Nop;
            instructions[i].Operand = null;
        }
    }

    /// <summary>
    /// Null for any other token, so the caller can fall back to the game's text.
    /// </summary>
    internal static string GetDescription(string token)
    {
        switch (token)
        {
        case "FALSESON_PASSIVE_DESCRIPTION":
            return "Unused Lunar Spikes give <style=cIsUtility><color=#C586FF><b>+4% attack speed</b></color></style> and <style=cIsUtility><color=#C586FF><b>+2 armor</b></color></style>. Used spikes give <style=cIsUtility><color=#C586FF><b>+4% movement speed</b></color></style> and <style=cIshealing><color=#C586FF><b>+2 health regeneration</b></color></style>.";
        case "FALSESON_SPECIAL_DESCRIPTION":
            return "<style=cIsUtility>Charge</style> a rapidly hitting laser dealing <style=cIsDamage>240%-1400% damage</style> for <style=cIsUtility>4s</style> and <style=cIsUtility>refill</style> Lunar Spikes. Increases in <style=cIsUtility>duration</style> through <style=cIsHealing>Growth</style>. <color=#C586FF><b>Hits refresh existing Lunar Ruin to 5 seconds and inflict another stack every 24 consecutive ticks per enemy (about 3 seconds at base attack speed). Misses and new casts reset streaks. Beam visuals update every rendered frame.</b></color>";
        case "FALSESON_SPECIAL_ALT1_DESCRIPTION":
            return "Fire a piercing laser for <style=cIsDamage>1250% damage</style>, refilling <style=cIsUtility>50%</style> Lunar Spikes. Increases in stock by <style=cIsHealing>Growth</style>. <color=#C586FF><b>Lunar Spike refill rounds up, including one-stock loadouts.</b></color>";
        case "FALSESON_UTILITY_DESCRIPTION":
            return "Dash a short distance, generating an explosion of <style=cIsDamage>200% damage</style> for every enemy hit. <style=cIsUtility>Two uses</style>. <color=#C586FF><b>The zero-damage detection sweep cannot proc items; explosions retain their normal proc coefficient.</b></color>";
        case "KEYWORD_LUNARRUIN":
            return "<style=cKeywordName>Lunar Ruin</style><style=cSub>Enemies hit take <style=cIsDamage>+10%</style> more damage from all sources and reduces healing for <style=cIsUtility>5 seconds.</style> <i>Lunar Ruin can stack.</i></style> <color=#C586FF><b>Bonus damage no longer multiplies the shared damage packet. Lunar Ruin counts only once toward Death Mark.</b></color>";
        default:
            return null;
        }
    }
}
