/*
 * Rebalances REX by hooking game methods: it edits prefab values when the projectile and buff
 * catalogs are built, rewrites Disperse into a blast centred on the user's feet, and replaces
 * fruiting with a stacking on-hit mechanic run on the server. Enable registers each hook through
 * Add so that Dispose can restore the captured prefab values and unhook everything in reverse
 * order. Setup errors caught in Enable or in the catalog and load hooks call Dispose. A Harvest
 * hit stacks the fruiting buff and records the attacker's team. Later eligible hits from that team
 * consume a stack, spawn a healing fruit and queue a bonus hit, which FinishDamage applies once
 * the current damage call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
namespace FendaRel
{
    internal sealed class RexChanges : IDisposable
    {
        /// <summary>
        /// Receives the one-time visual-failure warning, setup errors and errors thrown by
        /// individual hook removals.
        /// </summary>
        private readonly ManualLogSource log;
        /// <summary>
        /// Removal actions in the order their hooks were installed; Dispose runs them from last to
        /// first.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();
        /// <summary>
        /// Team of the most recent Harvest attacker per marked body. Entries are weakly keyed, so
        /// they vanish with the body, and they are only read while the body still has fruiting
        /// stacks.
        /// </summary>
        private readonly ConditionalWeakTable<CharacterBody, FruitingTeam> fruitTeams = new ConditionalWeakTable<CharacterBody, FruitingTeam>();
        /// <summary>
        /// DamageInfo instances currently applied by ApplyBonus, so DamageDealt ignores them and a
        /// bonus hit can never roll another fruit.
        /// </summary>
        private readonly HashSet<DamageInfo> bonusHits = new HashSet<DamageInfo>();
        /// <summary>
        /// Bonus hits queued during damage processing and drained through Exit in FinishDamage.
        /// </summary>
        private readonly AfterDamageQueue<BonusHit> pendingBonuses = new AfterDamageQueue<BonusHit>();
        /// <summary>
        /// Drone objects whose gatling OnEnter is running; hits they deal during that call count as
        /// skill hits.
        /// </summary>
        private readonly Stack<GameObject> untaggedDroneShots = new Stack<GameObject>();
        /// <summary>
        /// Each prefab reference below is paired with its original value, so Dispose can put it
        /// back only when the reference was captured.
        /// </summary>
        private ProjectileController finalSyringe;
        private float originalProc;
        private ProjectileDamage harvestProjectile;
        private DamageTypeCombo originalHarvestType;
        private BuffDef fruitBuff;
        private bool originalStackable;
        private GameObject fruitPrefab;
        /// <summary>
        /// Makes sure the Disperse visual failure is logged once, not on every cast.
        /// </summary>
        private bool reportedVisualFailure;
        internal RexChanges(ManualLogSource log) { this.log = log; }
        internal void Enable()
        {
            try
            {
                // Hooks for disabled change groups are never installed, so their removal actions
                // are never queued either.
                if (ChangeGroups.Enabled("REX", "Special")) Add(() => IL.RoR2.GlobalEventManager.OnCharacterDeath += FruitDeath, () => IL.RoR2.GlobalEventManager.OnCharacterDeath -= FruitDeath);
                if (ChangeGroups.Enabled("REX", "Utility")) Add(() => IL.EntityStates.Treebot.Weapon.FireSonicBoom.OnEnter += DisperseOriginal, () => IL.EntityStates.Treebot.Weapon.FireSonicBoom.OnEnter -= DisperseOriginal);
                if (ChangeGroups.Enabled("REX", "Utility")) Add(() => On.EntityStates.Treebot.Weapon.FireSonicBoom.OnEnter += Disperse, () => On.EntityStates.Treebot.Weapon.FireSonicBoom.OnEnter -= Disperse);
                if (ChangeGroups.Enabled("REX", "Special")) Add(() => On.EntityStates.Treebot.TreebotFireFruitSeed.OnEnter += Harvest, () => On.EntityStates.Treebot.TreebotFireFruitSeed.OnEnter -= Harvest);
                // Always installed, because it also captures the originals that LoadFruit requires
                // to be non-null.
                Add(() => On.RoR2.ProjectileCatalog.SetProjectilePrefabs += Projectiles, () => On.RoR2.ProjectileCatalog.SetProjectilePrefabs -= Projectiles);
                if (ChangeGroups.Enabled("REX", "Special")) Add(() => On.RoR2.BuffCatalog.SetBuffDefs += Buffs, () => On.RoR2.BuffCatalog.SetBuffDefs -= Buffs);
                if (ChangeGroups.Enabled("REX", "Special")) Add(() => RoR2Application.onLoad += LoadFruit, () => RoR2Application.onLoad -= LoadFruit);
                if (ChangeGroups.Enabled("REX", "Special")) Add(() => GlobalEventManager.onServerDamageDealt += DamageDealt, () => GlobalEventManager.onServerDamageDealt -= DamageDealt);
                if (ChangeGroups.Enabled("REX", "Special")) Add(() => On.RoR2.HealthComponent.TakeDamageProcess += FinishDamage, () => On.RoR2.HealthComponent.TakeDamageProcess -= FinishDamage);
                if (ChangeGroups.Enabled("REX", "Special")) Add(() => On.EntityStates.Drone.DroneWeapon.FireGatling.OnEnter += DroneShot, () => On.EntityStates.Drone.DroneWeapon.FireGatling.OnEnter -= DroneShot);
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description, () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
                log.LogInfo("REX changes ENABLED: final Inject proc 1.0; 13m Disperse with 20 outward/8 upward push and 1.5x Clay Dunestrider knockback; Harvest 100%/0.25s recovery; stacking Fruiting on-hit redesign.");
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// The removal is queued before install runs, so a hook whose install throws partway is
        /// still unsubscribed when Fail calls Dispose; removing a handler that was never added is
        /// harmless for events.
        /// </summary>
        private void Add(Action install, Action remove)
        {
            cleanup.Add(remove);
            install();
        }
        private void Fail(Exception error)
        {
            // Disposing here undoes the hooks already installed, so a failed setup leaves the game
            // as it was.
            Dispose();
            log.LogError($"REX setup failed; restored its prefab values and removed its hooks. {error}");
        }
        public void Dispose()
        {
            // Values are restored before the hooks are removed; nulling the fields lets a later
            // catalog rebuild capture fresh originals.
            if (finalSyringe != null) finalSyringe.procCoefficient = originalProc;
            if (harvestProjectile != null) harvestProjectile.damageType = originalHarvestType;
            if (fruitBuff != null) fruitBuff.canStack = originalStackable;
            finalSyringe = null; harvestProjectile = null; fruitBuff = null; fruitPrefab = null;
            // Each removal has its own try, so one failing unhook does not stop the remaining
            // ones.
            for (int i = cleanup.Count - 1; i >= 0; i--)
                try { cleanup[i](); } catch (Exception error) { log.LogError(error); }
            cleanup.Clear(); pendingBonuses.Clear();
        }
        private void Projectiles(On.RoR2.ProjectileCatalog.orig_SetProjectilePrefabs orig, GameObject[] prefabs)
        {
            try
            {
                // Runs once: the null check skips later catalog builds so the recorded originals
                // are never overwritten with edited values.
                if (finalSyringe == null)
                {
                    // Single throws when zero or several prefabs share the name, which sends the
                    // setup to Fail.
                    ProjectileController syringeController = prefabs.Single(p => p.name == "SyringeProjectileHealing").GetComponent<ProjectileController>();
                    ProjectileDamage harvest = prefabs.Single(p => p.name == "TreebotFruitSeedProjectile").GetComponent<ProjectileDamage>();
                    if (!syringeController || !harvest) throw new InvalidOperationException("REX projectile components were not found.");
                    finalSyringe = syringeController; originalProc = syringeController.procCoefficient;
                    // Originals are recorded even when the Primary or Special group is off, so
                    // Dispose writes back values that were never changed.
                    harvestProjectile = harvest; originalHarvestType = harvest.damageType;
                    if (ChangeGroups.Enabled("REX", "Primary")) syringeController.procCoefficient = 1f;
                    // Clearing FruitOnHit stops the game's own fruiting on Harvest hits;
                    // DamageDealt applies the stacking version instead.
                    DamageTypeCombo type = harvest.damageType; type.damageType &= ~DamageType.FruitOnHit; if (ChangeGroups.Enabled("REX", "Special")) harvest.damageType = type;
                }
            }
            catch (Exception e) { Fail(e); }
            // Called outside the try so the catalog is still built after a failure.
            orig(prefabs);
        }
        private void Buffs(On.RoR2.BuffCatalog.orig_SetBuffDefs orig, BuffDef[] defs)
        {
            // Making the buff stackable lets AddTimedBuff build up several fruiting stacks, each
            // with its own timer.
            try { if (fruitBuff == null) { fruitBuff = defs.Single(b => b.name == "bdFruiting"); originalStackable = fruitBuff.canStack; fruitBuff.canStack = true; } }
            catch (Exception e) { Fail(e); }
            orig(defs);
        }
        private void LoadFruit()
        {
            try
            {
                // The fruit pack needs a NetworkIdentity for NetworkServer.Spawn, a TeamFilter to
                // limit who can pick it up and a HealthPickup to set healing; missing catalog
                // captures also count as incomplete setup.
                fruitPrefab = RoR2.ContentManagement.ContentManager.networkedObjectPrefabs.Single(p => p.name == "TreebotFruitPack");
                if (!fruitPrefab || !fruitPrefab.GetComponent<NetworkIdentity>() || !fruitPrefab.GetComponent<TeamFilter>() || !fruitPrefab.GetComponentInChildren<HealthPickup>() || finalSyringe == null || harvestProjectile == null || fruitBuff == null)
                    throw new InvalidOperationException("REX fruit pickup or catalog setup was incomplete.");
                log.LogInfo("REX fruit pickup and stackable buff ready; using the game's networked fruit and Fruiting visual.");
            }
            catch (Exception e) { Fail(e); }
        }
        private static void Harvest(On.EntityStates.Treebot.TreebotFireFruitSeed.orig_OnEnter orig, EntityStates.Treebot.TreebotFireFruitSeed self)
        {
            // Written before orig so OnEnter reads the new damage and duration.
            self.damageCoefficient = RexBalance.HarvestDamage;
            self.baseDuration = RexBalance.HarvestRecovery;
            orig(self);
        }
        private static void FruitDeath(ILContext il) => RexBalance.PatchFruitDeathBuffCheck(il.Body);
        private static void DisperseOriginal(ILContext il)
        {
            // Only instructions with a method operand matter here; each expected call must occur
            // exactly once, or the patch points would be ambiguous.
            Instruction[] calls = il.Body.Instructions.Where(i => i.Operand is MethodReference).ToArray();
            Instruction[] aims = calls.Where(i => ((MethodReference)i.Operand).Name == "GetAimRay").ToArray();
            Instruction[] servers = calls.Where(i => ((MethodReference)i.Operand).FullName == "System.Boolean UnityEngine.Networking.NetworkServer::get_active()").ToArray();
            Instruction[] recoil = calls.Where(i => ((MethodReference)i.Operand).Name == "get_isAuthority").ToArray();
            if (aims.Length != 1 || servers.Length != 1 || recoil.Length != 1) throw new InvalidOperationException("Disperse's aim/server/recoil layout changed.");
            ILCursor c = new ILCursor(il);
            // After GetAimRay, the exact FireSonicBoom type gets a downward ray from its foot
            // position, while subclasses keep the original aim.
            c.Goto(aims[0], MoveType.After); c.Emit(OpCodes.Ldarg_0); c.EmitDelegate<Func<Ray, EntityStates.Treebot.Weapon.FireSonicBoom, Ray>>((ray, state) => state.GetType() == typeof(EntityStates.Treebot.Weapon.FireSonicBoom) ? new Ray(state.outer.GetComponent<CharacterBody>().footPosition, Vector3.down) : ray);
            // ANDing each flag with "not exactly FireSonicBoom" turns off the original server push
            // and authority recoil for the base state; Disperse does both instead.
            foreach (Instruction allow in new[] { servers[0], recoil[0] }) { c.Goto(allow, MoveType.After); c.Emit(OpCodes.Ldarg_0); c.EmitDelegate<Func<bool, EntityStates.Treebot.Weapon.FireSonicBoom, bool>>((allowed, state) => allowed && state.GetType() != typeof(EntityStates.Treebot.Weapon.FireSonicBoom)); }
        }
        private void Disperse(On.EntityStates.Treebot.Weapon.FireSonicBoom.orig_OnEnter orig, EntityStates.Treebot.Weapon.FireSonicBoom self)
        {
            // orig runs first so the state is fully set up; subclasses stop here and keep the
            // original behaviour.
            orig(self); if (self.GetType() != typeof(EntityStates.Treebot.Weapon.FireSonicBoom)) return;
            CharacterBody body = self.outer.GetComponent<CharacterBody>(); if (!body) return;
            try { RexDisperseVisual.Spawn(self.fireEffectPrefab, body.footPosition); }
            catch (Exception e) { if (!reportedVisualFailure) { reportedVisualFailure = true; log.LogWarning($"Disperse range ring unavailable; skill gameplay is unaffected. {e}"); } }
            if (NetworkServer.active) PushEnemies(body);
            if (!Util.HasEffectiveAuthority(self.outer.networkIdentity) || !body.characterMotor) return;
            // The upward speed is the launch speed that reaches airKnockbackDistance under the
            // negated acceleration from RexBalance, scaled by LaunchMultiplier.
            float upward = Trajectory.CalculateInitialYSpeedForHeight(self.airKnockbackDistance, -RexBalance.LaunchAcceleration(body.acceleration, body.moveSpeed, body.baseMoveSpeed)) * RexBalance.LaunchMultiplier;
            // massIsOne applies the force as a velocity change; resetVelocity false keeps current
            // momentum, and ignoreGroundStick lets the push lift a grounded body.
            PhysForceInfo force = PhysForceInfo.Create(); force.force = Vector3.up * upward; force.massIsOne = true; force.resetVelocity = false; force.ignoreGroundStick = true;
            body.characterMotor.ApplyForceImpulse(ref force);
        }
        private static void PushEnemies(CharacterBody source)
        {
            // A 180-degree angle filter accepts every direction, so with no line-of-sight check
            // the search covers a full sphere of DisperseRadius around the feet.
            BullseyeSearch search = new BullseyeSearch { teamMaskFilter = TeamMask.all, searchOrigin = source.footPosition, searchDirection = Vector3.down, maxAngleFilter = 180f, maxDistanceFilter = RexBalance.DisperseRadius, filterByLoS = false, sortMode = BullseyeSearch.SortMode.None };
            search.RefreshCandidates(); search.FilterOutGameObject(source.gameObject);
            BodyIndex clay = BodyCatalog.FindBodyIndex("ClayBossBody");
            // Distinct by entity gives each body one push even when several of its hurtboxes are
            // in range.
            foreach (HurtBox hurtbox in search.GetResults().Where(h => h).Distinct(default(HurtBox.EntityEqualityComparer)))
            {
                HealthComponent victim = hurtbox.healthComponent;
                // Covers every team, but the friendly-fire check decides whether each body may be
                // hit.
                if (!victim || !victim.alive || !victim.body || !FriendlyFireManager.ShouldSplashHitProceed(victim, source.teamComponent.teamIndex)) continue;
                CharacterBody body = victim.body; body.AddTimedBuff(RoR2Content.Buffs.Weak, RexBalance.WeakenDuration);
                SetStateOnHurt state = body.GetComponent<SetStateOnHurt>(); if (state) state.SetStun(-1f);
                // Flattening y makes the push purely horizontal, with lift added separately; a
                // body directly above the feet normalizes to zero and only rises.
                Vector3 toward = body.corePosition - source.footPosition; toward.y = 0f; Vector3 knock = toward.normalized * RexBalance.EnemyPushSpeed + Vector3.up * RexBalance.EnemyLiftSpeed;
                Rigidbody rigidbody = body.GetComponent<Rigidbody>();
                // Mass comes from the character motor, then the rigidbody, then 1. Scaling by mass
                // and the game's shove curve means light and heavy bodies receive different
                // shoves.
                float mass = body.characterMotor ? body.characterMotor.mass : rigidbody ? rigidbody.mass : 1f;
                float suitability = EntityStates.Treebot.Weapon.FireSonicBoom.shoveSuitabilityCurve.Evaluate(mass);
                float clayScale = clay != BodyIndex.None && body.bodyIndex == clay ? RexBalance.ClayDunestriderPushMultiplier : 1f;
                // Both true flags are passed to every pushed body, with no exceptions.
                victim.TakeDamageForce(knock * mass * suitability * clayScale, true, true);
                // A zero-damage, zero-proc hit tagged as Utility lets effects keyed to utility
                // hits fire without adding any damage.
                DamageInfo utility = new DamageInfo { attacker = source.gameObject, damage = 0f, procCoefficient = 0f, position = hurtbox.transform.position, inflictedHurtbox = hurtbox, damageType = new DamageTypeCombo { damageSource = DamageSource.Utility } };
                victim.TakeDamage(utility); GlobalEventManager.instance.OnHitEnemy(utility, body.gameObject);
            }
        }
        private static bool IsHarvest(DamageInfo info)
        {
            if (!info.inflictor) return false;
            ProjectileController projectile = info.inflictor.GetComponent<ProjectileController>();
            // Identifies Harvest by the prefab behind the inflictor's catalog index; a negative
            // index means no catalog entry.
            if (!projectile || projectile.catalogIndex < 0) return false;
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(projectile.catalogIndex);
            return prefab && prefab.name == "TreebotFruitSeedProjectile";
        }
        private void DamageDealt(DamageReport report)
        {
            // Server only, and only after LoadFruit and Buffs have captured their objects. Bonus
            // hits are skipped so they cannot chain.
            if (!NetworkServer.active || fruitPrefab == null || fruitBuff == null || !report.victimBody || !report.attackerBody || report.damageInfo.rejected || bonusHits.Contains(report.damageInfo)) return;
            CharacterBody victim = report.victimBody, attacker = report.attackerBody; DamageInfo info = report.damageInfo;
            // A hit consumes fruit only when the victim has stacks, is marked, passes RexBalance's
            // eligibility rules and wins the FruitChance roll. Skill hits are those with a skill
            // damage source, or untagged hits the top running drone deals with itself as
            // inflictor.
            if (victim.GetBuffCount(fruitBuff) > 0 && fruitTeams.TryGetValue(victim, out FruitingTeam marked) && RexBalance.IsEligibleHit(info.rejected, info.delayedDamageSecondHalf, info.dotIndex != DotController.DotIndex.None || (info.damageType.damageSource & DamageSource.DoT) != 0, !info.procChainMask.Equals(default(ProcChainMask)), ((info.damageType.damageSource & (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0 || (untaggedDroneShots.Count > 0 && untaggedDroneShots.Peek() == attacker.gameObject && info.inflictor == attacker.gameObject)) , attacker.teamComponent && attacker.teamComponent.teamIndex == marked.team, report.damageDealt) && UnityEngine.Random.value < RexBalance.FruitChance)
            {
                // One stack is spent per fruit, the oldest first.
                victim.RemoveOldestTimedBuff(fruitBuff);
                GameObject pickup = UnityEngine.Object.Instantiate(fruitPrefab, victim.corePosition, UnityEngine.Random.rotation);
                // Healing is purely fractional, and the team filter gives the fruit to the team
                // that marked the victim.
                HealthPickup pack = pickup.GetComponentInChildren<HealthPickup>(); pack.flatHealing = 0f; pack.fractionalHealing = RexBalance.FruitHealing; pickup.GetComponent<TeamFilter>().teamIndex = marked.team;
                NetworkServer.Spawn(pickup);
                // Queued instead of applied now because the victim is still inside its damage
                // processing; FinishDamage applies it afterwards.
                if (report.victim.alive) pendingBonuses.Enqueue(new BonusHit { victim = report.victim, info = new DamageInfo { attacker = attacker.gameObject, damage = attacker.damage * RexBalance.FruitBonusDamage, crit = false, procCoefficient = 0f, position = victim.corePosition, dotIndex = DotController.DotIndex.None, damageType = new DamageTypeCombo() } });
            }
            // Any direct Harvest hit that dealt damage marks the victim. Delayed second halves and
            // DoT ticks are excluded.
            if (IsHarvest(info) && !info.delayedDamageSecondHalf && info.dotIndex == DotController.DotIndex.None && report.damageDealt > 0f && report.victim.alive && attacker.teamComponent)
            {
                // All stacks are cleared and re-added, so each one gets a fresh FruitDuration.
                int stacks = RexBalance.StacksAfterHarvest(victim.GetBuffCount(fruitBuff));
                victim.ClearTimedBuffs(fruitBuff);
                for (int i = 0; i < stacks; i++) victim.AddTimedBuff(fruitBuff, RexBalance.FruitDuration);
                // The last Harvest attacker's team replaces any earlier mark.
                fruitTeams.GetValue(victim, _ => new FruitingTeam()).team = attacker.teamComponent.teamIndex;
                victim.AddTimedBuff(RoR2Content.Buffs.Weak, RexBalance.WeakenDuration);
            }
        }
        private void FinishDamage(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo info)
        {
            // Enter and Exit bracket the original damage call; Exit sits in finally so queued
            // bonuses are handed to ApplyBonus even when orig throws.
            pendingBonuses.Enter();
            try { orig(self, info); } finally { pendingBonuses.Exit(ApplyBonus); }
        }
        private void DroneShot(On.EntityStates.Drone.DroneWeapon.FireGatling.orig_OnEnter orig, EntityStates.Drone.DroneWeapon.FireGatling self)
        {
            // Pop in finally keeps the stack balanced if OnEnter throws.
            untaggedDroneShots.Push(self.outer.gameObject);
            try { orig(self); } finally { untaggedDroneShots.Pop(); }
        }
        private void ApplyBonus(BonusHit hit)
        {
            // The victim may have died between queuing and applying, so it is checked again.
            if (!NetworkServer.active || !hit.victim || !hit.victim.alive) return;
            // Registering the info before TakeDamage makes DamageDealt ignore this hit; it is
            // removed in finally either way.
            bonusHits.Add(hit.info);
            try { hit.victim.TakeDamage(hit.info); } finally { bonusHits.Remove(hit.info); }
        }
        /// <summary>
        /// A null from RexBalance, or a token whose description is disabled, falls back to the
        /// game's own text.
        /// </summary>
        private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token) => (ChangeGroups.DescriptionEnabled("REX", token) ? RexBalance.GetDescription(token) : null) ?? orig(self, token);
        /// <summary>
        /// A class wrapper, because ConditionalWeakTable only holds reference-type values.
        /// </summary>
        private sealed class FruitingTeam { internal TeamIndex team; }
        private sealed class BonusHit { internal HealthComponent victim; internal DamageInfo info; }
    }
}
