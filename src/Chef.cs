/*
 * Applies CHEF balance changes through runtime hooks, each installed only when its config group is
 * on. ChefChanges.Enable installs every hook through Add, which records a matching remover, and
 * Dispose runs those removers in reverse and restores any motor still altered. The Roll changes
 * share state: RollStarted saves a motor's step handling and slope limit in rollMotors and
 * overrides them, RollExited puts them back, and the obstruction, projection and after-update
 * hooks strip upward speed while rolling. Ice Box shots take angle offsets from an IceBoxVolley
 * kept for each IceBox state, and descriptions come from ChefBalance when the token's group is on.
 */
using BepInEx.Logging;
using EntityStates.Chef;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Mono.Cecil;
using Mono.Cecil.Cil;
using static EntityStates.GenericCharacterMain;
using Random = System.Random;

namespace FendaRel;

internal static class ChefBalance
{
    /// <summary>
    /// BoostedIceDamage is the coefficient written into the boosted shot, where 10 is the 1000% in
    /// the description. RollSlopeLimit is in degrees.
    /// </summary>
    internal const float IceCubeSpreadDegrees = 2.5f, RollSlopeLimit = 60f, BoostedIceDamage = 10f;
    /// <summary>
    /// True only on the update where the motor was stably grounded before, is not grounded now, and
    /// no forced ungrounding was requested.
    /// </summary>
    internal static bool CancelCrestLift(bool wasGrounded, bool grounded, bool forcedUnground) => wasGrounded && !grounded && !forcedUnground;
    /// <summary>
    /// Caps the upward speed left after a collision at the upward speed held before it, and at zero
    /// if the body was falling. Before 2 and after 5 gives 2; before -1 and after 4 gives 0; before
    /// 3 and after 1 keeps 1.
    /// </summary>
    internal static float CollisionUpSpeed(float before, float after) => Math.Min(after, Math.Max(0f, before));

    /// <summary>
    /// Returns null for tokens it has no text for, so the caller falls back to the game's string.
    /// </summary>
    internal static string? GetDescription(string token) => token switch
    {
        "CHEF_SECONDARY_ALT_DESCRIPTION" => "<style=cIsUtility>Frost</style>. Launch ice cubes for <style=cIsDamage>3x150% damage</style>. <color=#C586FF><b>One randomly selected cube flies straight; the other two each have independent random spread within a 2.5-degree cone.</b></color>",
        "CHEF_SECONDARY_ALT_BOOST_DESCRIPTION" => "<style=cKeywordName>Boost</style><style=cSub><style=cIsUtility>Freezing</style>. Boosting Ice Box launches 1 large ice cube for <style=cIsDamage><color=#C586FF><b>1000%</b></color> damage</style>.</style>",
        "CHEF_SECONDARY_ALT_BOOST_DESCRIPTION_SKILL" => "<style=cSub><style=cIsUtility>Freezing</style>. Launches 1 large ice cube for <style=cIsDamage><color=#C586FF><b>1000%</b></color> damage</style>.</style>",
        "CHEF_UTILITY_DESCRIPTION" => "<style=cIsDamage>Stunning</style>. Charge the rolling pin to <style=cIsUtility>speed</style> forward, dealing <style=cIsDamage>300%-600% damage</style>. <color=#C586FF><b>Automatic step climbing is disabled with a 60-degree walkable slope limit (or the original motor limit if lower) while rolling. Steep collisions and ramp crests cannot create upward launch speed; deliberate jumps remain available.</b></color>",
        "CHEF_SPECIAL_ALT1_DESCRIPTION" => "Emit a blast attack dealing <style=cIsDamage>400%</style> damage, inflicting <style=cIsDamage>Ignite</style> or <style=cIsUtility>Frost</style>. <style=cIsUtility>Boosts</style> the next Skill used. <color=#C586FF><b>Can be used during Roll without ending it.</b></color>",
        _ => null
    };
}

internal sealed class IceBoxVolley
{
    /// <summary>
    /// Holds one (yaw, pitch) pair per cube of a three-cube cast. The straight cube keeps the
    /// default (0, 0).
    /// </summary>
    private readonly (float yaw, float pitch)[] offsets = new (float, float)[3];
    internal IceBoxVolley(Random random)
    {
        // Picks which of the three slots stays straight. Each of the other two gets a random
        // direction around the circle and a radius from 0.5 to 2.5 degrees, split into its two
        // parts by sine and cosine.
        var straight = random.Next(3);
        for (var i = 0; i < offsets.Length; i++)
        {
            if (i == straight) continue;
            var angle = random.NextDouble() * Math.PI * 2;
            var distance = .5 + random.NextDouble() * 2;
            offsets[i] = ((float)(Math.Sin(angle) * distance), (float)(Math.Cos(angle) * distance));
        }
    }
    /// <summary>
    /// Maps a fired count of 1 to 3 onto slots 0 to 2. Counts outside that range are clamped, so 0
    /// uses slot 0 and 5 uses slot 2.
    /// </summary>
    internal (float yaw, float pitch) Offset(int firedCount) => offsets[Math.Clamp(firedCount - 1, 0, 2)];
}

internal sealed class ChefChanges : IDisposable
{
    private readonly ManualLogSource log;
    private readonly List<Action> cleanup = [];
    /// <summary>
    /// Keeps one volley per IceBox state instance, so every cube of a cast shares one draw. Weak
    /// keys let finished states be collected, and Dispose swaps in a fresh table.
    /// </summary>
    private ConditionalWeakTable<IceBox, IceBoxVolley> iceVolleys = new();
    private readonly Random spreadRandom = new();
    /// <summary>
    /// Stores the original step handling and slope limit of each motor currently in a Roll.
    /// Membership here is also how RollAfterMovement tells that a motor is rolling.
    /// </summary>
    private readonly Dictionary<KinematicCharacterController.KinematicCharacterMotor, (KinematicCharacterController.StepHandlingMethod steps, float slope)> rollMotors = [];
    /// <summary>
    /// Signatures for MonoMod Hook targets, with the original method passed first. The projection
    /// pair takes velocity by ref so the hook can change the caller's vector.
    /// </summary>
    private delegate Vector3 ObstructionOrig(KinematicCharacterController.KinematicCharacterMotor self, Vector3 normal, bool stable);
    private delegate Vector3 ObstructionHook(ObstructionOrig orig, KinematicCharacterController.KinematicCharacterMotor self, Vector3 normal, bool stable);
    private delegate void ProjectionOrig(KinematicCharacterController.KinematicCharacterMotor self, ref Vector3 velocity, Vector3 normal, bool stable);
    private delegate void ProjectionHook(ProjectionOrig orig, KinematicCharacterController.KinematicCharacterMotor self, ref Vector3 velocity, Vector3 normal, bool stable);

    internal ChefChanges(ManualLogSource log) => this.log = log;

    internal void Enable()
    {
        // Any failure, such as a reflection lookup returning null or an IL lookup that throws,
        // lands in the catch, which removes whatever was installed so far.
        try
        {
            if (ChangeGroups.Enabled("CHEF", "Utility")) Add(() => On.EntityStates.Chef.RolyPoly.StartRolyPoly += RollStarted, () => On.EntityStates.Chef.RolyPoly.StartRolyPoly -= RollStarted);
            if (ChangeGroups.Enabled("CHEF", "Utility")) Add(() => On.EntityStates.Chef.RolyPoly.OnExit += RollExited, () => On.EntityStates.Chef.RolyPoly.OnExit -= RollExited);
            if (ChangeGroups.Enabled("CHEF", "Utility")) Add(() => On.RoR2.CharacterMotor.AfterCharacterUpdate += RollAfterMovement, () => On.RoR2.CharacterMotor.AfterCharacterUpdate -= RollAfterMovement);
            if (ChangeGroups.Enabled("CHEF", "Secondary")) Add(() => IL.EntityStates.Chef.IceBox.FireIceCube += IceSpread, () => IL.EntityStates.Chef.IceBox.FireIceCube -= IceSpread);
            if (ChangeGroups.Enabled("CHEF", "Secondary")) Add(() => IL.EntityStates.Chef.IceBox.FireBoostedIceCube += BoostedDamage, () => IL.EntityStates.Chef.IceBox.FireBoostedIceCube -= BoostedDamage);
            if (ChangeGroups.Enabled("CHEF", "Special")) Add(() => IL.EntityStates.Chef.YesChef.OnEnter += PreserveRoll, () => IL.EntityStates.Chef.YesChef.OnEnter -= PreserveRoll);
            if (ChangeGroups.Enabled("CHEF", "Special")) Add(() => On.EntityStates.GenericCharacterMain.HandleMovements += YesChefMovement, () => On.EntityStates.GenericCharacterMain.HandleMovements -= YesChefMovement);
            if (ChangeGroups.Enabled("CHEF", "Special")) Add(() => On.EntityStates.GenericCharacterMain.PerformInputs += YesChefInputs, () => On.EntityStates.GenericCharacterMain.PerformInputs -= YesChefInputs);
            // Installed regardless of groups, because DescriptionEnabled decides per token.
            Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description, () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
            if (ChangeGroups.Enabled("CHEF", "Utility"))
            {
                // The (Vector3, bool) overload is requested explicitly, and a null lookup throws
                // so the catch undoes the partial setup. The Hook is live once constructed, so its
                // Dispose serves as the remover.
                var obstruction = new Hook(typeof(KinematicCharacterController.KinematicCharacterMotor).GetMethod("GetObstructionNormal", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(Vector3), typeof(bool)], null) ?? throw new MissingMethodException("KCC.GetObstructionNormal"), (ObstructionHook)RollObstruction);
                cleanup.Add(obstruction.Dispose);
                var projection = new Hook(typeof(KinematicCharacterController.KinematicCharacterMotor).GetMethod("HandleVelocityProjection", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingMethodException("KCC.HandleVelocityProjection"), (ProjectionHook)RollProjection);
                cleanup.Add(projection.Dispose);
            }
            log.LogInfo("CHEF changes ENABLED: Ice Box randomly selects one straight cube per cast, with two random trajectories and 1000% boost; Yes CHEF preserves Roll; Roll disables step climbing, caps slopes at 60 degrees and prevents collision/crest launches.");
        }
        catch (Exception ex)
        {
            Dispose();
            log.LogError($"CHEF setup failed; removed its hooks. {ex}");
        }
    }

    /// <summary>
    /// Records the remover only after the install succeeds, so cleanup never removes a hook that
    /// was not added.
    /// </summary>
    private void Add(Action install, Action remove) { install(); cleanup.Add(remove); }
    public void Dispose()
    {
        // Motors are restored before the hooks are removed. The keys are copied because
        // RestoreRollMotor removes entries during the loop.
        foreach (var motor in rollMotors.Keys.ToArray()) RestoreRollMotor(motor);
        // Runs removers newest first. A remover that throws is logged without stopping the rest.
        for (var i = cleanup.Count - 1; i >= 0; i--) try { cleanup[i](); } catch (Exception ex) { log.LogError(ex); }
        cleanup.Clear();
        iceVolleys = new ConditionalWeakTable<IceBox, IceBoxVolley>();
    }

    private void IceSpread(ILContext il)
    {
        // Single requires exactly one store to a field named rotation and throws otherwise,
        // failing the hook. The cursor lands before that store, with the computed rotation already
        // on the stack.
        var store = il.Body.Instructions.Single(i => i.OpCode == OpCodes.Stfld && i.Operand is FieldReference { Name: "rotation" });
        var c = new ILCursor(il);
        c.Goto(store);
        // Pushes the fired count and the state, so the delegate receives (rotation, count, state)
        // and the store writes its result.
        c.Emit(OpCodes.Ldarg_0);
        // The field reference is taken from the first instruction that names iceCubesFired, so the
        // emitted load reads that same field.
        var fired = (FieldReference)il.Body.Instructions.First(i => i.Operand is FieldReference { Name: "iceCubesFired" }).Operand;
        c.Emit(OpCodes.Ldfld, fired);
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Func<Quaternion, int, IceBox, Quaternion>>((Quaternion rotation, int fired, IceBox state) =>
        {
            // GetValue creates the volley on the first cube of a state and reuses it for the rest.
            // The pair is applied as the Euler x angle, then the y angle, on top of the original
            // rotation.
            var (yaw, pitch) = iceVolleys.GetValue(state, _ => new IceBoxVolley(spreadRandom)).Offset(fired);
            return rotation * Quaternion.Euler(yaw, pitch, 0);
        });
    }

    private static void BoostedDamage(ILContext il)
    {
        // Right after the coefficient field is loaded, its value is popped and replaced by the
        // constant, so the shot uses 10 whatever the field holds.
        var load = il.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference { Name: "boostedProjectileDmgCoefficient" });
        var c = new ILCursor(il);
        c.Goto(load, MoveType.After);
        c.Emit(OpCodes.Pop);
        c.Emit(OpCodes.Ldc_R4, ChefBalance.BoostedIceDamage);
    }

    /// <summary>
    /// Checks the state machine named Body. A null or destroyed object fails the Unity truth test
    /// and yields false.
    /// </summary>
    private static bool IsRolling(GameObject body) =>
        body && EntityStateMachine.FindByCustomName(body, "Body")?.state is RolyPoly;

    private static void PreserveRoll(ILContext il)
    {
        // Right after the single FindByCustomName call in OnEnter, its result is swapped for null
        // when that machine is in a Roll, so the rest of OnEnter does not receive the rolling
        // machine.
        var find = il.Body.Instructions.Single(i => i.Operand is MethodReference { Name: "FindByCustomName" });
        var c = new ILCursor(il);
        c.Goto(find, MoveType.After);
        c.EmitDelegate<Func<EntityStateMachine, EntityStateMachine>>(machine => machine && machine.state is RolyPoly ? null : machine);
    }

    private static void YesChefMovement(On.EntityStates.GenericCharacterMain.orig_HandleMovements orig, EntityStates.GenericCharacterMain self)
    {
        // Only YesChef on a rolling body skips the base movement and input handling; every other
        // state calls through to the original.
        if (self is YesChef && self.outer && IsRolling(self.outer.gameObject)) return;
        orig(self);
    }
    private static void YesChefInputs(On.EntityStates.GenericCharacterMain.orig_PerformInputs orig, EntityStates.GenericCharacterMain self)
    {
        if (self is YesChef && self.outer && IsRolling(self.outer.gameObject)) return;
        orig(self);
    }

    private static Vector3 RollObstruction(ObstructionOrig orig, KinematicCharacterController.KinematicCharacterMotor self, Vector3 normal, bool stable)
    {
        var picked = orig(self, normal, stable);
        // An upDot above zero but below the cosine of the stable slope limit means an
        // upward-facing surface too steep to stand on. With a 60-degree limit the cosine is 0.5,
        // so a face tilted 70 degrees from up, with a dot of about 0.34, qualifies.
        var upDot = Vector3.Dot(normal, self.CharacterUp);
        if (!stable && upDot > 0 && upDot < Mathf.Cos(self.MaxStableSlopeAngle * Mathf.Deg2Rad) && IsRolling(self.gameObject))
        {
            // Flattening the picked normal onto the plane perpendicular to up makes the slope act
            // as a vertical wall, so sliding along it cannot push the body upward. A near-zero
            // result, of length 0.01 or less, keeps the original normal.
            var wall = Vector3.ProjectOnPlane(picked, self.CharacterUp);
            if (wall.sqrMagnitude > .0001f) return wall.normalized;
        }
        return picked;
    }

    private void RollStarted(On.EntityStates.Chef.RolyPoly.orig_StartRolyPoly orig, RolyPoly self)
    {
        var motor = self.outer ? self.outer.GetComponent<RoR2.CharacterMotor>()?.Motor : null;
        // Saves the originals only when the motor is not already tracked, so a repeated start
        // cannot overwrite them with roll values. Min keeps a lower original slope limit.
        if (motor && !rollMotors.ContainsKey(motor))
        {
            rollMotors.Add(motor, (motor.StepHandling, motor.MaxStableSlopeAngle));
            motor.StepHandling = KinematicCharacterController.StepHandlingMethod.None;
            motor.MaxStableSlopeAngle = Mathf.Min(motor.MaxStableSlopeAngle, ChefBalance.RollSlopeLimit);
        }
        // If the original start throws, the overrides are undone before rethrowing, so the motor
        // is not left altered.
        try { orig(self); }
        catch { if (motor) RestoreRollMotor(motor); throw; }
    }

    private void RollExited(On.EntityStates.Chef.RolyPoly.orig_OnExit orig, RolyPoly self)
    {
        var motor = self.outer ? self.outer.GetComponent<RoR2.CharacterMotor>()?.Motor : null;
        // The finally block restores the motor even when the original exit throws.
        try { orig(self); }
        finally { if (motor) RestoreRollMotor(motor); }
    }

    private void RestoreRollMotor(KinematicCharacterController.KinematicCharacterMotor motor)
    {
        // Untracked motors are ignored. A destroyed motor is not written to, but its entry is
        // still dropped so the dictionary does not keep it.
        if (rollMotors.TryGetValue(motor, out var values))
        {
            if (motor)
            {
                motor.StepHandling = values.steps;
                motor.MaxStableSlopeAngle = values.slope;
            }
            rollMotors.Remove(motor);
        }
    }

    private static void RollProjection(ProjectionOrig orig, KinematicCharacterController.KinematicCharacterMotor self, ref Vector3 velocity, Vector3 normal, bool stable)
    {
        // Compares the upward speed before and after the original projection and removes any
        // excess over CollisionUpSpeed. This applies only to unstable hits while rolling;
        // projection on stable ground is untouched.
        var before = Vector3.Dot(velocity, self.CharacterUp);
        orig(self, ref velocity, normal, stable);
        if (!stable && IsRolling(self.gameObject))
        {
            var after = Vector3.Dot(velocity, self.CharacterUp);
            var excessUp = after - ChefBalance.CollisionUpSpeed(before, after);
            if (excessUp > 0) velocity -= self.CharacterUp * excessUp;
        }
    }

    private void RollAfterMovement(On.RoR2.CharacterMotor.orig_AfterCharacterUpdate orig, RoR2.CharacterMotor self, float deltaTime)
    {
        var motor = self.Motor;
        // Runs before the original update. When a tracked motor has just left stable ground
        // without a forced unground, any upward base velocity is removed, so rolling over a crest
        // does not lift the body.
        if (motor && rollMotors.ContainsKey(motor) && ChefBalance.CancelCrestLift(motor.LastGroundingStatus.IsStableOnGround, motor.GroundingStatus.IsStableOnGround, motor.MustUnground()))
        {
            var up = Vector3.Dot(motor.BaseVelocity, motor.CharacterUp);
            if (up > 0) motor.BaseVelocity -= motor.CharacterUp * up;
        }
        orig(self, deltaTime);
    }

    /// <summary>
    /// Uses the replacement text only when the token's group is on and ChefBalance has text for it;
    /// otherwise returns the game's string.
    /// </summary>
    private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, RoR2.Language self, string token) =>
        ChangeGroups.DescriptionEnabled("CHEF", token) ? ChefBalance.GetDescription(token) ?? orig(self, token) : orig(self, token);
}
