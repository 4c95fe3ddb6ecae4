/*
 * Installs IL and On hooks that retune the False Son survivor for each enabled config group, and
 * removes them in reverse order on Dispose or as soon as any install throws. The laser special
 * relies on several hooks working together. OnEnter drops the state's Ruin counter, and each
 * FireBullet tick starts a new counter tick. An IL edit attaches a damage callback to every
 * bullet, which asks that counter whether to add Lunar Ruin. A ProcessHitEnemy hook refreshes
 * existing Ruin timers on laser hits. A per-frame EntityState.Update hook re-aims the beam
 * visuals, and a Language hook swaps in skill descriptions.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.FalseSon;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using LaserBurstPrep = EntityStates.FalseSon.LaserFatherBurstPrep;

namespace FendaRel
{
    internal sealed class FalseSonChanges : IDisposable
    {
        private readonly ManualLogSource log;
        /// <summary>
        /// Undo actions in install order; Dispose runs them backwards so later hooks come off
        /// before earlier ones.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();
        /// <summary>
        /// One counter per live laser state; the weak table does not keep a finished state alive,
        /// and Dispose replaces the table so no counter outlives the hooks.
        /// </summary>
        private ConditionalWeakTable<LaserFatherCharged, LaserRuinCounter> counters = new ConditionalWeakTable<LaserFatherCharged, LaserRuinCounter>();

        internal FalseSonChanges(ManualLogSource log) { this.log = log; }

        /// <summary>
        /// Any exception from a hook install, including the InvalidOperationException thrown by
        /// Step when its pattern is not found, lands in the catch below, which tears down every
        /// hook added so far.
        /// </summary>
        internal void Enable()
        {
            try
            {
                if (ChangeGroups.Enabled("False Son", "Passive")) Add(() => IL.RoR2.CharacterBody.ComputeTamperedHeartBonus += Growth, () => IL.RoR2.CharacterBody.ComputeTamperedHeartBonus -= Growth);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => IL.RoR2.HealthComponent.TakeDamageProcess += RuinDamage, () => IL.RoR2.HealthComponent.TakeDamageProcess -= RuinDamage);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => IL.RoR2.GlobalEventManager.ProcDeathMark += DeathMark, () => IL.RoR2.GlobalEventManager.ProcDeathMark -= DeathMark);
                if (ChangeGroups.Enabled("False Son", "Utility")) Add(() => IL.EntityStates.FalseSon.StepBrothers.OnEnter += Step, () => IL.EntityStates.FalseSon.StepBrothers.OnEnter -= Step);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => IL.EntityStates.FalseSon.LaserFatherBurstPrep.OnEnter += BurstRefill, () => IL.EntityStates.FalseSon.LaserFatherBurstPrep.OnEnter -= BurstRefill);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => IL.EntityStates.FalseSon.LaserFatherCharged.FireBullet += LaserBullet, () => IL.EntityStates.FalseSon.LaserFatherCharged.FireBullet -= LaserBullet);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => On.EntityStates.FalseSon.LaserFatherCharged.OnEnter += LaserEnter, () => On.EntityStates.FalseSon.LaserFatherCharged.OnEnter -= LaserEnter);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => On.EntityStates.FalseSon.LaserFatherCharged.FireBullet += LaserTick, () => On.EntityStates.FalseSon.LaserFatherCharged.FireBullet -= LaserTick);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => On.RoR2.GlobalEventManager.ProcessHitEnemy += LaserHit, () => On.RoR2.GlobalEventManager.ProcessHitEnemy -= LaserHit);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => IL.EntityStates.FalseSon.LaserFatherCharged.FixedUpdate += LaserFixed, () => IL.EntityStates.FalseSon.LaserFatherCharged.FixedUpdate -= LaserFixed);
                if (ChangeGroups.Enabled("False Son", "Special")) Add(() => On.EntityStates.EntityState.Update += StateUpdate, () => On.EntityStates.EntityState.Update -= StateUpdate);
                // Installed regardless of groups, because Description checks per token whether its
                // group is enabled.
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description, () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
                log.LogInfo("False Son changes ENABLED: growth 4% speed/2 armor/2 regen; laser refreshes Ruin and applies it every 24 consecutive ticks; Ruin damage/Death Mark, dash procs, Burst refill and laser visuals fixed.");
            }
            catch (Exception error) { Dispose(); log.LogError("False Son setup failed; restored values and removed hooks. " + error); }
        }

        /// <summary>
        /// The undo action is recorded before install runs, so a failing install still has its
        /// removal attempted by Dispose.
        /// </summary>
        private void Add(Action install, Action remove) { cleanup.Add(remove); install(); }
        public void Dispose()
        {
            // Each removal is wrapped on its own, so one failing unhook is logged and the rest
            // still run.
            for (int i = cleanup.Count - 1; i >= 0; i--) try { cleanup[i](); } catch (Exception error) { log.LogError(error); }
            cleanup.Clear();
            counters = new ConditionalWeakTable<LaserFatherCharged, LaserRuinCounter>();
        }

        private static void RuinDamage(ILContext il) { FalseSonBalance.PatchRuinDamage(il.Body); }

        private static void LaserFixed(ILContext il) { FalseSonBalance.PatchLaserVisuals(il.Body); }

        /// <summary>
        /// Reflection handles for DoT stacks and timed buffs, which LaserHit reads and writes to
        /// refresh Lunar Ruin timers in place.
        /// </summary>
        private static readonly FieldInfo DotStacks = typeof(DotController).GetField("dotStackList", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Type DotStackType = typeof(DotController).GetNestedType("DotStack", BindingFlags.NonPublic);
        private static readonly FieldInfo DotIndex = DotStackType.GetField("dotIndex"), DotTimer = DotStackType.GetField("timer"), DotDuration = DotStackType.GetField("totalDuration");
        private static readonly FieldInfo TimedBuffs = typeof(CharacterBody).GetField("timedBuffs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly Type TimedBuffType = typeof(CharacterBody).GetNestedType("TimedBuff", BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo TimedIndex = TimedBuffType.GetField("buffIndex"), TimedTimer = TimedBuffType.GetField("timer"), TimedDuration = TimedBuffType.GetField("totalDuration");

        private static void BurstRefill(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // The cursor stops before the instruction at the site, so the float it is about to
            // consume is replaced by its ceiling, e.g. 2.3 becomes 3.
            cursor.Goto(FalseSonBalance.BurstRoundSite(il.Body), MoveType.Before);
            cursor.EmitDelegate<Func<float, float>>(value => Mathf.Ceil(value));
        }

        private static void DeathMark(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // The instruction at the site is removed, and the delegate consumes the same
            // DotController and DotIndex from the stack. It reports LunarRuin as not active and
            // defers to HasDotActive for every other index.
            cursor.Goto(FalseSonBalance.DeathMarkDotSite(il.Body), MoveType.Before); cursor.Remove();
            cursor.EmitDelegate<Func<DotController, DotController.DotIndex, bool>>((dot, index) => index != DotController.DotIndex.LunarRuin && dot.HasDotActive(index));
        }

        private static void Growth(ILContext il) { FalseSonBalance.PatchGrowth(il.Body); }

        private static void Step(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // MoveType.After leaves the cursor just past the InitMeleeOverlap call, with its
            // returned OverlapAttack on the stack for the delegate.
            if (!cursor.TryGotoNext(MoveType.After, i => i.Operand is MethodReference c && c.Name == "InitMeleeOverlap")) throw new InvalidOperationException("Step of the Brothers overlap creation changed.");
            // Returns the same attack so the original code keeps using it, now with proc
            // coefficient 0 for the dash.
            cursor.EmitDelegate<Func<OverlapAttack, OverlapAttack>>(a => { a.procCoefficient = 0f; return a; });
        }
        /// <summary>
        /// BeginTick runs before orig, so every hit during this FireBullet call counts toward the
        /// same tick.
        /// </summary>
        private void LaserTick(On.EntityStates.FalseSon.LaserFatherCharged.orig_FireBullet orig, LaserFatherCharged self, Transform model, Ray ray, string muzzle, float distance)
        { counters.GetValue(self, _ => new LaserRuinCounter()).BeginTick(); orig(self, model, ray, muzzle, distance); }
        /// <summary>
        /// Dropping the entry makes each new firing start from a fresh counter rather than one left
        /// over from an earlier use of the same state object.
        /// </summary>
        private void LaserEnter(On.EntityStates.FalseSon.LaserFatherCharged.orig_OnEnter orig, LaserFatherCharged self) { counters.Remove(self); orig(self); }

        private void LaserBullet(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            cursor.Goto(FalseSonBalance.BulletFireSite(il.Body), MoveType.Before);
            // Pushes the state beside the BulletAttack already on the stack; the delegate consumes
            // both and returns the bullet, so the fire call at the site proceeds unchanged.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<BulletAttack, LaserFatherCharged, BulletAttack>>((bullet, state) =>
            {
                LaserRuinCounter counter = counters.GetValue(state, _ => new LaserRuinCounter());
                bullet.modifyOutgoingDamageCallback += (BulletAttack attack, ref BulletAttack.BulletHit hit, DamageInfo info) =>
                {
                    HealthComponent victim = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
                    // The counter is asked only for real, non-rejected hits on a health component,
                    // keyed by that component's instance id.
                    if (victim && !info.rejected && counter.Hit(victim.GetInstanceID())) info.damageType |= DamageType.LunarRuin;
                };
                return bullet;
            });
        }

        private static void LaserHit(On.RoR2.GlobalEventManager.orig_ProcessHitEnemy orig, GlobalEventManager self, DamageInfo info, GameObject victim)
        {
            // Picks out False Son laser ticks: server only, attacker is also the inflictor,
            // Special damage source, no proc chain bits beyond the one the mask clears, the
            // laser's per-tick proc coefficient, not a DoT tick, and an attacker with
            // FalseSonController.
            if (NetworkServer.active && !info.rejected && info.attacker && info.inflictor == info.attacker
                && info.damageType.damageSource == DamageSource.Special && (info.procChainMask.mask & 0xFBFFFFFFu) == 0u
                && info.procCoefficient == LaserFatherCharged.procCoefficientPerTick && info.dotIndex == DotController.DotIndex.None
                && info.attacker.GetComponent<FalseSonController>())
            {
                CharacterBody body = victim ? victim.GetComponent<CharacterBody>() : null;
                if (body)
                {
                    // Raises each Lunar Ruin buff timer to at least its total duration, e.g. timer
                    // 1.5 with total 6 becomes 6, and never lowers a longer timer.
                    foreach (object buff in (System.Collections.IEnumerable)TimedBuffs.GetValue(body))
                        if ((BuffIndex)TimedIndex.GetValue(buff) == DLC2Content.Buffs.lunarruin.buffIndex)
                            TimedTimer.SetValue(buff, Mathf.Max((float)TimedTimer.GetValue(buff), (float)TimedDuration.GetValue(buff)));
                    DotController dot = DotController.FindDotController(victim);
                    if (dot)
                        foreach (object stack in (System.Collections.IEnumerable)DotStacks.GetValue(dot))
                            if ((DotController.DotIndex)DotIndex.GetValue(stack) == DotController.DotIndex.LunarRuin)
                                DotTimer.SetValue(stack, Mathf.Max((float)DotTimer.GetValue(stack), (float)DotDuration.GetValue(stack)));
                }
            }
            orig(self, info, victim);
        }

        /// <summary>
        /// Built once when the type initializes; a missing field throws MissingFieldException there
        /// instead of failing later inside a per-frame update.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> VisualFields = BuildVisualFields();

        private static Dictionary<string, FieldInfo> BuildVisualFields()
        {
            var output = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
            foreach (string name in new[] { "laserEffect", "laserOriginTransformSprinting", "laserOriginTransformStanding", "laserEffectEnd", "muzzleTransform", "lockedOnHurtBox" })
                output.Add(name, typeof(LaserFatherCharged).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? throw new MissingFieldException(typeof(LaserFatherCharged).FullName, name));
            return output;
        }

        private static T VisualField<T>(LaserFatherCharged state, string name) => (T)VisualFields[name].GetValue(state);

        /// <summary>
        /// Runs for every entity state each frame; only LaserFatherCharged continues past the type
        /// check, after the original Update has already run.
        /// </summary>
        private static void StateUpdate(On.EntityStates.EntityState.orig_Update orig, EntityStates.EntityState self)
        {
            orig(self);
            if (!(self is LaserFatherCharged laser)) return;

            var effect = VisualField<GameObject>(laser, "laserEffect");
            if (!effect || !laser.outer) return;
            CharacterBody body = laser.outer.GetComponent<CharacterBody>();
            if (!body) return;

            // The beam origin follows the sprint state, so the effect is reparented every frame in
            // case the pose changed.
            Transform origin = VisualField<Transform>(laser, body.isSprinting ? "laserOriginTransformSprinting" : "laserOriginTransformStanding");
            Transform end = VisualField<Transform>(laser, "laserEffectEnd");
            if (!origin || !end) return;

            Transform laserEffect = effect.transform;
            laserEffect.SetParent(origin); laserEffect.position = origin.position;

            InputBankTest input = body.inputBank;
            // Without an input bank, aims along the body's forward direction from its position.
            Ray ray = input ? new Ray(input.aimOrigin, input.aimDirection) : new Ray(body.transform.position, body.transform.forward);
            Transform muzzle = VisualField<Transform>(laser, "muzzleTransform");
            HurtBox lockedTarget = VisualField<HurtBox>(laser, "lockedOnHurtBox");
            Vector3 rayOrigin = muzzle ? muzzle.position : ray.origin;

            Vector3 hitPoint;
            LayerMask hitscanMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            // A locked-on hurtbox overrides aiming; otherwise aim assist adjusts the ray, and a
            // miss within maxDistance ends the beam at that distance along the ray.
            if (lockedTarget)
            {
                hitPoint = lockedTarget.transform.position;
            }
            else
            {
                TrajectoryAimAssist.ApplyTrajectoryAimAssist(ref ray, LaserFatherCharged.maxDistance, body.gameObject, 1f);
                hitPoint = Util.CharacterRaycast(body.gameObject, ray, out RaycastHit worldHit,
                    LaserFatherCharged.maxDistance, hitscanMask, QueryTriggerInteraction.Ignore)
                    ? worldHit.point : ray.GetPoint(LaserFatherCharged.maxDistance);
            }

            Ray beam = new Ray(rayOrigin, hitPoint - rayOrigin);
            // A second cast from the muzzle toward the aim point cuts the beam at the first world
            // or entity surface in between. That surface can differ from the aim hit when the
            // muzzle and aim origin are apart.
            if (Util.CharacterRaycast(body.gameObject, beam, out RaycastHit blocker, (hitPoint - rayOrigin).magnitude, hitscanMask, QueryTriggerInteraction.UseGlobal))
                hitPoint = blocker.point;
            laserEffect.rotation = Util.QuaternionSafeLookRotation(hitPoint - rayOrigin);
            end.position = hitPoint;
        }

        private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            // A null replacement, from a disabled group or an unlisted token, falls through to the
            // game's own text.
            string replacement = ChangeGroups.DescriptionEnabled("False Son", token) ? FalseSonBalance.GetDescription(token) : null;
            return replacement ?? orig(self, token);
        }
    }
}
