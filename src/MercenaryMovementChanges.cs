/*
 * Retimes and reshapes Mercenary skill movement by hooking game entity states. On hooks record
 * per-state timing when a skill starts, and IL hooks inject delegate calls where velocity or root
 * motion is written. Enable installs each hook only when its skill group is enabled and registers
 * its removal, and Dispose removes them in reverse order and drops all recorded state. Per-state
 * data lives in a Phase kept in a weak table keyed by the EntityState. OnEnter hooks create it
 * after the original method has set the state's durations, the movement delegates read and advance
 * it, and the Reset hook discards it.
 */
namespace FendaRel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Merc;
using MonoMod.Cil;
using RoR2;
using UnityEngine;

internal sealed class MercenaryMovementChanges : IDisposable
{
    /// <summary>
    /// Removal actions are kept in install order, and Dispose runs them backwards.
    /// </summary>
    readonly List<Action> cleanup = [];
    /// <summary>
    /// Weak keys let an entry disappear along with its state object. Dispose reassigns this table,
    /// so it cannot be readonly.
    /// </summary>
    ConditionalWeakTable<EntityState, Phase> phases = new();
    /// <summary>
    /// Shared across instances and keyed by the type asked for, so a lookup through a subclass and
    /// one through its base are cached separately even when they find the same field.
    /// </summary>
    static readonly Dictionary<(Type, string), FieldInfo> fields = [];

    /// <summary>
    /// Per running state: nominalDuration is the unscaled length, duration the actual one,
    /// previousTime the progress fraction reached so far, and moveSpeed the speed captured when the
    /// phase began.
    /// </summary>
    sealed class Phase
    {
        internal float nominalDuration, duration, previousTime, moveSpeed;
        internal MovementIntegral? horizontal, vertical;
        internal readonly MovementWindow window = new();
    }

    /// <summary>
    /// Walks the type and then each base type with DeclaredOnly, because private fields declared on
    /// a base class are not returned when querying a derived type. Static fields are included,
    /// which the Uppercut curve lookup and the static duration reads rely on. A name found nowhere
    /// in the chain throws instead of returning null.
    /// </summary>
    static FieldInfo Field(Type type, string name)
    {
        if (fields.TryGetValue((type, name), out var field)) return field;
        for (var current = type; current is not null; current = current.BaseType)
        {
            field = current.GetField(
                name,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field is not null)
            {
                fields.Add((type, name), field);
                return field;
            }
        }
        throw new InvalidOperationException(
            $"Movement field {type.FullName}.{name} was not found.");
    }

    /// <summary>
    /// For a static field the instance argument is ignored. The unboxing cast throws if the field
    /// is not a float.
    /// </summary>
    static float Read(EntityState state, string name) =>
        (float)Field(state.GetType(), name).GetValue(state)!;

    /// <summary>
    /// The removal is recorded before install runs, so Dispose still attempts it if install throws.
    /// </summary>
    void Add(Action install, Action remove)
    {
        cleanup.Add(remove);
        install();
    }

    internal void Enable()
    {
        // Uppercut
        if (ChangeGroups.Enabled("Mercenary", "Secondary"))
            Add(() => On.EntityStates.Merc.Uppercut.OnEnter += UppercutEnter,
                () => On.EntityStates.Merc.Uppercut.OnEnter -= UppercutEnter);
        if (ChangeGroups.Enabled("Mercenary", "Secondary"))
            Add(() => IL.EntityStates.Merc.Uppercut.FixedUpdate += UppercutMovement,
                () => IL.EntityStates.Merc.Uppercut.FixedUpdate -= UppercutMovement);

        // Whirlwind
        if (ChangeGroups.Enabled("Mercenary", "Secondary"))
            Add(() => On.EntityStates.Merc.WhirlwindBase.OnEnter += WhirlwindEnter,
                () => On.EntityStates.Merc.WhirlwindBase.OnEnter -= WhirlwindEnter);
        if (ChangeGroups.Enabled("Mercenary", "Secondary"))
            Add(() => IL.EntityStates.Merc.WhirlwindBase.FixedUpdate += WhirlwindMovement,
                () => IL.EntityStates.Merc.WhirlwindBase.FixedUpdate -= WhirlwindMovement);

        // Assaulter 2
        if (ChangeGroups.Enabled("Mercenary", "Utility"))
            Add(() => On.EntityStates.Merc.Assaulter2.OnEnter += AssaulterEnter,
                () => On.EntityStates.Merc.Assaulter2.OnEnter -= AssaulterEnter);

        // Focused Assault
        if (ChangeGroups.Enabled("Mercenary", "Utility"))
            Add(() => On.EntityStates.Merc.FocusedAssaultDash.OnEnter += FocusedEnter,
                () => On.EntityStates.Merc.FocusedAssaultDash.OnEnter -= FocusedEnter);

        // Shared dash root-motion and animation
        if (ChangeGroups.Enabled("Mercenary", "Utility"))
            Add(() => IL.EntityStates.Merc.Assaulter2.AuthorityFixedUpdate += DashMovement,
                () => IL.EntityStates.Merc.Assaulter2.AuthorityFixedUpdate -= DashMovement);
        if (ChangeGroups.Enabled("Mercenary", "Utility"))
            Add(() => IL.EntityStates.Merc.FocusedAssaultDash.AuthorityFixedUpdate += DashMovement,
                () => IL.EntityStates.Merc.FocusedAssaultDash.AuthorityFixedUpdate -= DashMovement);
        if (ChangeGroups.Enabled("Mercenary", "Utility"))
            Add(() => IL.EntityStates.Merc.PrepAssaulter2.OnEnter += PrepAnimation,
                () => IL.EntityStates.Merc.PrepAssaulter2.OnEnter -= PrepAnimation);

        // Evis
        if (ChangeGroups.Enabled("Mercenary", "Special"))
            Add(() => On.EntityStates.Merc.EvisDash.OnEnter += EvisEnter,
                () => On.EntityStates.Merc.EvisDash.OnEnter -= EvisEnter);
        if (ChangeGroups.Enabled("Mercenary", "Special"))
            Add(() => IL.EntityStates.Merc.EvisDash.OnEnter += EvisTiming,
                () => IL.EntityStates.Merc.EvisDash.OnEnter -= EvisTiming);
        if (ChangeGroups.Enabled("Mercenary", "Special"))
            Add(() => IL.EntityStates.Merc.EvisDash.FixedUpdate += EvisMovement,
                () => IL.EntityStates.Merc.EvisDash.FixedUpdate -= EvisMovement);
        // Installed regardless of skill groups, since it only discards Phase data.
        Add(() => On.EntityStates.EntityState.Reset += Reset,
            () => On.EntityStates.EntityState.Reset -= Reset);
    }

    public void Dispose()
    {
        for (var i = cleanup.Count - 1; i >= 0; i--) cleanup[i]();
        cleanup.Clear();
        // A fresh table discards every Phase, so a later Enable starts with no leftover progress.
        phases = new();
    }

    /// <summary>
    /// ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed first.
    /// moveSpeedStat is read once here, so speed changes mid-skill do not alter the distance.
    /// </summary>
    Phase Begin(EntityState state, float nominal, float duration)
    {
        phases.Remove(state);
        var phase = new Phase {
            nominalDuration = nominal,
            duration = duration,
            moveSpeed = Read(state, "moveSpeedStat")
        };
        phases.Add(state, phase);
        return phase;
    }

    // Uppercut moves while the character performs an airborne spin.
    void UppercutEnter(On.EntityStates.Merc.Uppercut.orig_OnEnter orig, Uppercut self)
    {
        // orig runs first so the state's duration fields are already computed when they are read.
        orig(self);
        var phase = Begin(self, Read(self, "baseDuration"), Read(self, "duration"));
        var coefficient = Read(self, "moveSpeedBonusCoefficient");
        // The horizontal speed factor falls linearly from the coefficient at the start to zero at
        // the end.
        phase.horizontal = new(t => coefficient * (1 - t));
        // yVelocityCurve is a static field, hence the null instance.
        var curve = (AnimationCurve)Field(typeof(Uppercut), "yVelocityCurve").GetValue(null)!;
        phase.vertical = new(curve.Evaluate);
    }

    void WhirlwindEnter(On.EntityStates.Merc.WhirlwindBase.orig_OnEnter orig,
        WhirlwindBase self)
    {
        orig(self);
        var phase = Begin(self, Read(self, "baseDuration"), Read(self, "duration"));
        var coefficient = Read(self, "moveSpeedBonusCoefficient");
        // The factor rises linearly from the coefficient to 1. For example, a coefficient of 3
        // gives 3 + (1 - 3) * 0.5 = 2 halfway through.
        phase.horizontal = new(t => coefficient + (1 - coefficient) * t);
    }

    /// <summary>
    /// Reuses the body's own get_fixedAge reference, so First throws if the method never reads
    /// fixedAge. Pushes this.fixedAge after the value and the state that the caller pushed,
    /// matching the (native, state, age) order of CurveMovement.
    /// </summary>
    static void EmitAge(ILCursor cursor, ILContext il)
    {
        var ageMethod = il.Body.Instructions.Select(i => i.Operand)
            .OfType<Mono.Cecil.MethodReference>()
            .First(
                m => m.DeclaringType.FullName == "EntityStates.EntityState" &&
                    m.Name == "get_fixedAge");
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Call, ageMethod);
    }

    void UppercutMovement(ILContext il)
    {
        var cursor = new ILCursor(il);
        // The value the site consumes stays on top of the stack as CurveMovement's first argument.
        // The delegate returns it unchanged, so the original instruction sees the same stack.
        cursor.Goto(MercenaryBalance.UppercutMovementSite(il.Body), MoveType.Before);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        EmitAge(cursor, il);
        cursor.EmitDelegate(CurveMovement);
    }

    void WhirlwindMovement(ILContext il)
    {
        // Only a velocity store directly preceded by ldloc_0 qualifies. The Vector3 about to be
        // stored is on top of the stack just before stfld.
        var sites = il.Body.Instructions.Where(
            i => i.OpCode == Mono.Cecil.Cil.OpCodes.Stfld &&
                i.Operand is Mono.Cecil.FieldReference f &&
                f.FullName == "UnityEngine.Vector3 RoR2.CharacterMotor::velocity" &&
                i.Previous.OpCode == Mono.Cecil.Cil.OpCodes.Ldloc_0).ToArray();
        if (sites.Length != 1)
            throw new InvalidOperationException("Whirlwind movement site changed.");
        var cursor = new ILCursor(il);
        cursor.Goto(sites[0], MoveType.Before);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        EmitAge(cursor, il);
        cursor.EmitDelegate(CurveMovement);
    }

    Vector3 CurveMovement(Vector3 native, EntityState state, float age)
    {
        // A non-positive duration would make age / duration meaningless, so the native value
        // passes through untouched.
        if (!phases.TryGetValue(state, out var phase) || phase.duration <= 0) return native;
        var body = state.outer.GetComponent<CharacterBody>();
        if (!body || !body.hasEffectiveAuthority || !body.characterMotor ||
            !body.characterDirection) return native;
        var previous = phase.previousTime;
        // Progress is clamped to 0..1 and never moves backwards. For example, duration 0.5,
        // previous 0.3 and age 0.25 give current = max(0.3, 0.5) = 0.5.
        var current = Mathf.Max(previous, Mathf.Clamp01(age / phase.duration));
        phase.previousTime = Mathf.Max(previous, current);
        // Because the per-step differences telescope, a phase run from 0 to 1 covers a total set
        // by nominalDuration, not by how short duration is.
        var distance = phase.nominalDuration * phase.moveSpeed *
            (phase.horizontal!.At(current) - phase.horizontal.At(previous));
        var forward = body.characterDirection.forward;
        forward.y = 0;
        var desired = forward * distance;
        // The native horizontal displacement over one fixed step is subtracted below so that
        // desired takes its place. The vertical part is subtracted only when a vertical curve
        // supplies its own height change.
        var replaced = new Vector3(native.x, 0, native.z);
        if (phase.vertical != null)
        {
            desired.y = phase.nominalDuration *
                (phase.vertical.At(current) - phase.vertical.At(previous));
            replaced.y = native.y;
        }
        // Only root motion changes; native is returned as received so the game's own velocity
        // write still happens.
        body.characterMotor.rootMotion += desired - replaced * Time.fixedDeltaTime;
        return native;
    }

    void BeginDash(EntityState self)
    {
        Begin(self, Read(self, "baseDuration"), Read(self, "duration"));
    }

    void AssaulterEnter(On.EntityStates.Merc.Assaulter2.orig_OnEnter orig,
        Assaulter2 self)
    {
        // ignoreAttackSpeed is forced false only while orig and BeginDash run, so the duration
        // that Begin reads is computed with the flag off. The finally block restores the old value
        // even if either call throws.
        var field = Field(typeof(BasicMeleeAttack), "ignoreAttackSpeed");
        var previous = field.GetValue(self);
        field.SetValue(self, false);
        try
        {
            orig(self);
            BeginDash(self);
        }
        finally
        {
            field.SetValue(self, previous);
        }
    }

    void FocusedEnter(On.EntityStates.Merc.FocusedAssaultDash.orig_OnEnter orig,
        FocusedAssaultDash self)
    {
        var field = Field(typeof(BasicMeleeAttack), "ignoreAttackSpeed");
        var previous = field.GetValue(self);
        field.SetValue(self, false);
        try
        {
            orig(self);
            BeginDash(self);
        }
        finally
        {
            field.SetValue(self, previous);
        }
    }

    void DashMovement(ILContext il)
    {
        // Exactly one rootMotion store is expected, and the instruction before it must be the
        // op_Addition call of a += on that field.
        var sites = il.Body.Instructions.Where(
            i => i.OpCode == Mono.Cecil.Cil.OpCodes.Stfld &&
                i.Operand is Mono.Cecil.FieldReference f &&
                f.FullName == "UnityEngine.Vector3 RoR2.CharacterMotor::rootMotion").ToArray();
        if (sites.Length != 1 || sites[0].Previous.Operand is not Mono.Cecil.MethodReference method ||
            method.Name != "op_Addition")
            throw new InvalidOperationException("Mercenary dash root-motion site changed.");
        var cursor = new ILCursor(il);
        // Inserting before the addition leaves the right-hand operand on top of the stack, so
        // DashStep rescales only the amount added this step.
        cursor.Goto(sites[0].Previous, MoveType.Before);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        cursor.EmitDelegate(DashStep);
    }

    Vector3 DashStep(Vector3 native, EntityState self)
    {
        if (!phases.TryGetValue(self, out var phase) || phase.duration <= 0)
            return native;
        var step = phase.window.Take(phase.duration, Time.fixedDeltaTime);
        // When Take returns a full step, for example with nominal 0.3 and duration 0.15, the added
        // motion is doubled, so a dash half as long covers the same ground.
        return native * (phase.nominalDuration / phase.duration) * (step / Time.fixedDeltaTime);
    }

    static void PrepAnimation(ILContext il)
    {
        var loads = il.Body.Instructions.Where(
            i => i.OpCode == Mono.Cecil.Cil.OpCodes.Ldsfld &&
                i.Operand is Mono.Cecil.FieldReference f &&
                f.Name == "baseDuration").ToArray();
        // Exactly two baseDuration loads are expected, and only the value from the second is
        // divided by attack speed.
        if (loads.Length != 2)
            throw new InvalidOperationException("Blinding Assault preparation animation changed.");
        var cursor = new ILCursor(il);
        cursor.Goto(loads[1], MoveType.After);
        cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
        // The 0.01 floor keeps a zero or negative attack speed from dividing by zero or flipping
        // the sign. For example, attack speed 2 turns 0.6 into 0.3.
        cursor.EmitDelegate<Func<float, EntityState, float>>(
            (duration, state) => duration / Mathf.Max(0.01f, Read(state, "attackSpeedStat")));
    }

    void EvisEnter(On.EntityStates.Merc.EvisDash.orig_OnEnter orig, EvisDash self)
    {
        // Clearing first keeps a stale Phase for this state from being used by hooks that run
        // inside orig.
        phases.Remove(self);
        orig(self);
        // Matches the rescaling that EvisTiming applies to the dash reads: nominal is the static
        // dashDuration, and actual is that value divided by attack speed.
        Begin(self, Read(self, "dashDuration"),
            Read(self, "dashDuration") / Mathf.Max(0.01f, Read(self, "attackSpeedStat")));
    }

    static void EvisTiming(ILContext il)
    {
        // Every load of either static timing field in EvisDash is rescaled, and each load gets its
        // own cursor placed just after it.
        var sites = il.Body.Instructions.Where(
            i => i.OpCode == Mono.Cecil.Cil.OpCodes.Ldsfld &&
                i.Operand is Mono.Cecil.FieldReference f &&
                f.DeclaringType.FullName == "EntityStates.Merc.EvisDash" &&
                (f.Name == "dashDuration" || f.Name == "dashPrepDuration")).ToArray();
        if (sites.Length == 0)
            throw new InvalidOperationException("Eviscerate dash timing reads changed.");
        foreach (var load in sites)
        {
            var cursor = new ILCursor(il);
            cursor.Goto(load, MoveType.After);
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, EntityState, float>>(
                (duration, state) => duration / Mathf.Max(0.01f, Read(state, "attackSpeedStat")));
        }
    }

    void EvisMovement(ILContext il)
    {
        // FixedUpdate gets both the rescaled timing reads and the dash root-motion scaling.
        // DashMovement throws unless it finds exactly one rootMotion store here.
        EvisTiming(il);
        DashMovement(il);
    }

    // Reset is a recycle boundary; stale per-state movement data must never
    // survive it.
    void Reset(On.EntityStates.EntityState.orig_Reset orig, EntityState self)
    {
        phases.Remove(self);
        orig(self);
    }
}
