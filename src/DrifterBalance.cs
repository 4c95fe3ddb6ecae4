/*
 * Changes Drifter's Tornado Slam. IL hooks multiply each read of turnSpeed in the charge and spin
 * states by 3. A JunkPickup.FixedUpdate hook pulls free Junk toward the nearest spinning Drifter
 * on the same team, and a language hook replaces the skill text. DrifterBalance holds the numbers,
 * the IL rewrite and the pull math. DrifterChanges installs the hooks, keeps a removal for each in
 * its cleanup list, and undoes them in reverse when setup throws. The pull runs on the server
 * after the game's own update and only steers the pickup's velocity.
 */
using BepInEx.Logging;
using EntityStates;
using EntityStates.Drifter;
using IL.EntityStates.Drifter;
using MonoMod.Cil;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mono.Cecil.Cil;
using FieldReference = Mono.Cecil.FieldReference;
using MethodReference = Mono.Cecil.MethodReference;
using OpCode = Mono.Cecil.Cil.OpCode;
using Object = UnityEngine.Object;

namespace FendaRel
{
    internal static class DrifterBalance
    {
        /// <summary>
        /// Pushed as a float after each turnSpeed load, so the state uses three times the field's
        /// value; 90 becomes 270.
        /// </summary>
        internal const float SteeringMultiplier = 3f;
        /// <summary>
        /// Pull tuning: radius in meters, top speed, and the most the velocity may change per
        /// second.
        /// </summary>
        internal const float JunkPullRadius = 15f;
        internal const float JunkPullSpeed = 30f;
        internal const float JunkPullAcceleration = 60f;

        /// <summary>
        /// Collects every ldfld of turnSpeed on TornadoSlam or ChargeTornadoSlam and requires
        /// exactly expected of them. A different count throws before any instruction is inserted,
        /// leaving the body as it was.
        /// </summary>
        internal static void PatchSteeringReads(MethodBody body, int expected)
        {
            Instruction[] reads = body.Instructions.Where(i =>
            {
                if (i.OpCode != OpCodes.Ldfld)
                {
                    return false;
                }
                FieldReference field = i.Operand as FieldReference;
                return field != null && field.Name == "turnSpeed" &&
                    (field.DeclaringType.FullName == "EntityStates.Drifter.TornadoSlam" ||
                     field.DeclaringType.FullName ==
                        "EntityStates.Drifter.ChargeTornadoSlam");
            }).ToArray();
            if (reads.Length != expected)
            {
                throw new InvalidOperationException("Tornado Slam steering layout changed.");
            }
            ILProcessor processor = body.GetILProcessor();
            // Each read becomes "load turnSpeed, load 3, multiply". Whatever consumes the field
            // gets the tripled value, while the field itself is unchanged. The mul goes after the
            // constant to keep that order.
            foreach (Instruction read in reads)
            {
                Instruction multiplier = Instruction.Create(OpCodes.Ldc_R4, SteeringMultiplier);
                processor.InsertAfter(read, multiplier);
                processor.InsertAfter(
                    multiplier, Instruction.Create(OpCodes.Mul));
            }
        }

        /// <summary>
        /// Accepts squared distances up to 15² = 225. A NaN or negative input fails the first test
        /// and is rejected.
        /// </summary>
        internal static bool WithinPullRadius(float squaredDistance)
        {
            return squaredDistance >= 0f &&
                squaredDistance <= JunkPullRadius * JunkPullRadius;
        }

        /// <summary>
        /// Gives the speed that would cover the remaining distance in one physics step, capped at
        /// 30. A zero, negative or NaN step gives 0. With a 0.02 s step, 0.2 m gives 10, while 5 m
        /// gives 250 and is capped to 30, so the junk slows as it closes in.
        /// </summary>
        internal static float PullSpeed(float distance, float deltaTime)
        {
            return !(deltaTime > 0f) ? 0f : Math.Min(
                JunkPullSpeed, Math.Max(0f, distance) / deltaTime);
        }

        /// <summary>
        /// Returns the alternate utility text for its single token and null for everything else,
        /// letting the caller fall back to the game's string.
        /// </summary>
        internal static string GetDescription(string token)
        {
            if (token == "DRIFTER_UTILITY_ALT_DESCRIPTION")
            {
                return "Spin forwards, smacking enemies for " +
                    "<style=cIsDamage>220% damage</style> per hit with a chance to " +
                    "drop <style=cIsUtility>Junk</style>, and then slam for " +
                    "<style=cIsDamage>600%</style>. <style=cIsUtility>Ricochets</style> " +
                    "off of heavy enemies. Cancel with Primary Skill or by jumping. " +
                    "<color=#C586FF><b>Charge and spin steering are 3x normal. While " +
                    "spinning, pull unclaimed allied Junk within 15m toward you, " +
                    "with line of sight.</b></color>";
            }

            return null;
        }
    }

    /// <summary>
    /// Holds the Drifter hooks. All four gameplay hooks are gated on the Utility slot.
    /// </summary>
    internal sealed class DrifterChanges : IDisposable
    {
        private readonly ManualLogSource log;
        private readonly List<Action> cleanup = new List<Action>();

        internal DrifterChanges(ManualLogSource log) { this.log = log; }

        internal void Enable()
        {
            try
            {
                if (ChangeGroups.Enabled("Drifter", "Utility"))
                {
                    Add(() => IL.EntityStates.Drifter.TornadoSlam.OnEnter +=
                        SpinSteering,
                        () => IL.EntityStates.Drifter.TornadoSlam.OnEnter -=
                        SpinSteering);
                }
                if (ChangeGroups.Enabled("Drifter", "Utility"))
                {
                    Add(() => IL.EntityStates.Drifter.TornadoSlam.UpdateDirection +=
                        SpinDirection,
                        () => IL.EntityStates.Drifter.TornadoSlam.UpdateDirection -=
                        SpinDirection);
                }
                if (ChangeGroups.Enabled("Drifter", "Utility"))
                {
                    Add(() => IL.EntityStates.Drifter.ChargeTornadoSlam.OnEnter +=
                        ChargeSteering,
                        () => IL.EntityStates.Drifter.ChargeTornadoSlam.OnEnter -=
                        ChargeSteering);
                }
                if (ChangeGroups.Enabled("Drifter", "Utility"))
                {
                    Add(() => On.JunkPickup.FixedUpdate += PullJunk,
                        () => On.JunkPickup.FixedUpdate -= PullJunk);
                }
                // Added without a slot check. Token filtering happens in Description.
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description,
                    () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
                log.LogInfo("Drifter changes ENABLED: 3x Tornado Slam charge/spin " +
                    "steering; spinning pulls unclaimed allied Junk within 15m with " +
                    "line of sight. Native collisions, damage, speed, Junk generation " +
                    "and cancellation are preserved.");
            }
            catch (Exception exception)
            {
                // Undoes the hooks installed before the exception.
                Dispose();
                log.LogError($"Drifter setup failed; removed its hooks. {exception}");
            }
        }

        /// <summary>
        /// Install runs before the removal is recorded, so only hooks whose install returned are
        /// queued for removal.
        /// </summary>
        private void Add(Action install, Action remove)
        {
            install();
            cleanup.Add(remove);
        }

        public void Dispose()
        {
            // Runs in reverse order, with each removal caught and logged on its own so the rest
            // still run. Clearing afterward makes repeat calls do nothing.
            for (int index = cleanup.Count - 1; index >= 0; index--)
            {
                try { cleanup[index](); } catch (Exception exception) { log.LogError(exception); }
            }
            cleanup.Clear();
        }

        /// <summary>
        /// Expected read counts per method: one in TornadoSlam.OnEnter, two in UpdateDirection and
        /// one in ChargeTornadoSlam.OnEnter.
        /// </summary>
        private static void SpinSteering(MonoMod.Cil.ILContext il)
        {
            DrifterBalance.PatchSteeringReads(il.Body, 1);
        }

        private static void SpinDirection(MonoMod.Cil.ILContext il)
        {
            DrifterBalance.PatchSteeringReads(il.Body, 2);
        }

        private static void ChargeSteering(MonoMod.Cil.ILContext il)
        {
            DrifterBalance.PatchSteeringReads(il.Body, 1);
        }

        private static void PullJunk(On.JunkPickup.orig_FixedUpdate orig,
            JunkPickup self)
        {
            orig(self);
            // Runs on the server only, and after the original so the game's own update comes
            // first.
            if (!UnityEngine.Networking.NetworkServer.active || !self ||
                !self.isActiveAndEnabled)
            {
                return;
            }
            RoR2.GravitatePickup pickup = self.gravitatePickup;
            // Skips pickups without a non-kinematic rigidbody or a team filter, and pickups that
            // already have a gravitate target.
            if (!pickup || !pickup.rigidbody || pickup.rigidbody.isKinematic ||
                pickup.gravitateTarget || !pickup.teamFilter)
            {
                return;
            }

            Rigidbody body = pickup.rigidbody;
            Vector3 position = body.position;
            CharacterBody target = FindPullTarget(position,
                pickup.teamFilter.teamIndex);
            if (!target)
            {
                return;
            }
            Vector3 delta = target.corePosition - position;
            Vector3 desired = delta.normalized * DrifterBalance.PullSpeed(
                delta.magnitude, Time.fixedDeltaTime);
            // Velocity moves toward the desired vector by at most 60 × step per update. At a 0.02
            // s step that is 1.2 m/s, so the pull ramps up rather than snapping.
            body.velocity = Vector3.MoveTowards(body.velocity, desired,
                DrifterBalance.JunkPullAcceleration * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Returns the nearest living Drifter on the given team that is within 15 m, currently in
        /// TornadoSlam, and has no world geometry between it and the junk. Returns null when there
        /// is none.
        /// </summary>
        private static CharacterBody FindPullTarget(Vector3 position,
            TeamIndex team)
        {
            // Junk with no team is never pulled.
            if (team == TeamIndex.None)
            {
                return null;
            }

            CharacterBody result = null;
            float limit = DrifterBalance.JunkPullRadius * DrifterBalance.JunkPullRadius;
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!candidate || candidate.baseNameToken != "DRIFTER_BODY_NAME" ||
                    !candidate.healthComponent || !candidate.healthComponent.alive ||
                    !candidate.teamComponent || candidate.teamComponent.teamIndex != team)
                {
                    continue;
                }
                float distance = (candidate.corePosition - position).sqrMagnitude;
                // limit starts at 225 and shrinks to each accepted candidate's squared distance,
                // so a later candidate must be closer to replace the result.
                if (!DrifterBalance.WithinPullRadius(distance) || distance > limit ||
                    !Spinning(candidate))
                {
                    continue;
                }
                // Any world geometry on the line rejects the candidate, while triggers are
                // ignored. This physics query runs only after the cheaper checks pass.
                if (Physics.Linecast(position, candidate.corePosition,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                result = candidate;
                limit = distance;
            }
            return result;
        }

        /// <summary>
        /// True when any state machine on the body is currently in TornadoSlam or a state derived
        /// from it.
        /// </summary>
        private static bool Spinning(CharacterBody body)
        {
            foreach (RoR2.EntityStateMachine machine in
                body.GetComponents<RoR2.EntityStateMachine>())
            {
                if (machine && machine.state is EntityStates.Drifter.TornadoSlam)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same fallback as Commando: this set's text when allowed and present, otherwise the
        /// game's own string.
        /// </summary>
        private static string Description(
            On.RoR2.Language.orig_GetLocalizedStringByToken orig,
            RoR2.Language self, string token)
        {
            string replacement = ChangeGroups.DescriptionEnabled("Drifter", token) ?
                DrifterBalance.GetDescription(token) : null;
            return replacement ?? orig(self, token);
        }
    }
}
