/*
 * Rebalances Artificer by installing hooks and IL patches, each gated by ChangeGroups settings,
 * and by editing shared game assets when the catalogs load them: the MageBody prefab, two skill
 * families, an unlockable and the Snapfreeze pillar projectile. Every hook is paired with its
 * removal through Add, so Dispose can take all of them off in reverse order after restoring each
 * asset value it saved. The catalog hooks capture original values only on their first call. A
 * failure in Enable or in a catalog hook calls Dispose, which removes the whole Artificer patch
 * instead of leaving part of it active.
 */
using BepInEx.Logging;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using EntityStates;
using EntityStates.Mage;
using EntityStates.Mage.Weapon;
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaRel {
    internal sealed class ArtificerChanges : IDisposable {
        readonly ManualLogSource log;
        /// <summary>
        /// Set by SwapSkills together with originalUtility and originalSpecial; Dispose writes a
        /// saved array back only when both the family and that array are non-null.
        /// </summary>
        SkillFamily utility, special;
        SkillFamily.Variant[] originalUtility, originalSpecial;
        ProjectileDamage wallDamage;
        DamageTypeCombo originalWallDamageType;
        /// <summary>
        /// Non-null only after Bodies has patched the prefab, which also means originalAcceleration
        /// holds the value to restore; Dispose clears it so the restore happens once.
        /// </summary>
        CharacterBody artificerBody;
        float originalAcceleration;
        /// <summary>
        /// The Orbital Bombardment unlock that SwapSkills renames; Dispose writes
        /// originalUnlockNameToken back into it.
        /// </summary>
        UnlockableDef snapfreezeUnlock;
        string originalUnlockNameToken;
        /// <summary>
        /// Removal actions in install order; Dispose runs them newest first.
        /// </summary>
        readonly List<Action> cleanup = new List<Action>();

        internal ArtificerChanges(ManualLogSource log) => this.log = log;

        internal void Enable() {
            // Each hook goes through Add, so a throw part-way through leaves the hooks already
            // installed registered for removal by the catch below.
            try {
                if(ChangeGroups.Enabled("Artificer", "Stats")) Add(() => On.RoR2.BodyCatalog.SetBodyPrefabs += Bodies,
                    () => On.RoR2.BodyCatalog.SetBodyPrefabs -= Bodies);
                if(ChangeGroups.Enabled("Artificer", "Utility")) Add(() => IL.EntityStates.Mage.Weapon.FireEarthShards.PlayAttackEffect += TectonicPush,
                    () => IL.EntityStates.Mage.Weapon.FireEarthShards.PlayAttackEffect -= TectonicPush);
                // When either Secondary or Special is enabled, takes one handle from
                // SharedFreezeChanges.Acquire and registers its Dispose, so releasing this patch
                // also releases that handle.
                if(ChangeGroups.Enabled("Artificer", "Secondary") || ChangeGroups.Enabled("Artificer", "Special")) cleanup.Add(SharedFreezeChanges.Acquire().Dispose);
                if(ChangeGroups.SwapArtificer) Add(() => IL.EntityStates.Mage.Weapon.PrepWall.FixedUpdate += WallInput,
                    () => IL.EntityStates.Mage.Weapon.PrepWall.FixedUpdate -= WallInput);
                if(ChangeGroups.Enabled("Artificer", "Special")) Add(() => IL.EntityStates.Mage.Weapon.PrepWall.OnExit += WallRefund,
                    () => IL.EntityStates.Mage.Weapon.PrepWall.OnExit -= WallRefund);
                if(ChangeGroups.Enabled("Artificer", "Utility")) Add(() => IL.EntityStates.Mage.FlyUpState.HandleMovements += LaunchSpeed,
                    () => IL.EntityStates.Mage.FlyUpState.HandleMovements -= LaunchSpeed);
                if(ChangeGroups.SwapArtificer) Add(() => IL.EntityStates.Mage.FlyUpState.OnEnter += LaunchSource,
                    () => IL.EntityStates.Mage.FlyUpState.OnEnter -= LaunchSource);
                if(ChangeGroups.Enabled("Artificer", "Special")) Add(() => IL.EntityStates.Mage.Weapon.Flamethrower.FixedUpdate += FlameVisuals,
                    () => IL.EntityStates.Mage.Weapon.Flamethrower.FixedUpdate -= FlameVisuals);
                if(ChangeGroups.Enabled("Artificer", "Special")) Add(() => On.EntityStates.Mage.Weapon.Flamethrower.OnEnter += FlameEnter,
                    () => On.EntityStates.Mage.Weapon.Flamethrower.OnEnter -= FlameEnter);
                if(ChangeGroups.Enabled("Artificer", "Primary")) Add(() => On.EntityStates.Mage.Weapon.FireLightningBolt.ModifyProjectileInfo += Plasma,
                    () => On.EntityStates.Mage.Weapon.FireLightningBolt.ModifyProjectileInfo -= Plasma);
                if(ChangeGroups.Enabled("Artificer", "Primary")) Add(() => GlobalEventManager.onServerDamageDealt += Slow,
                    () => GlobalEventManager.onServerDamageDealt -= Slow);
                if(ChangeGroups.SwapArtificer) Add(() => On.RoR2.Skills.SkillCatalog.SetSkillFamilies += SwapSkills,
                    () => On.RoR2.Skills.SkillCatalog.SetSkillFamilies -= SwapSkills);
                if(ChangeGroups.Enabled("Artificer", "Special")) Add(() => On.RoR2.ProjectileCatalog.SetProjectilePrefabs += WallDamageSource,
                    () => On.RoR2.ProjectileCatalog.SetProjectilePrefabs -= WallDamageSource);
                // The description hook is installed unconditionally; the per-token filtering
                // happens inside Description.
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description, () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
                log.LogInfo("Artificer changes ENABLED: acceleration 60; Plasma Bolt 310%/30% slow for 2s, Snapfreeze Special/300% damage, Ion Surge Utility/move-speed scaling capped at 2x base distance, Flamethrower 30m, aim-scaled Tectonic Blast push, Mithrix/False Son boss freeze execution 10%.");
            } catch(Exception e) {
                // Dispose runs every removal registered so far, so hooks installed before the
                // failing one come off too.
                Dispose();
                log.LogError($"Could not enable the full Artificer patch; removed its hooks. {e}");
            }
        }

        /// <summary>
        /// The removal is registered before install runs, so even an install that throws is still
        /// covered by the cleanup pass.
        /// </summary>
        void Add(Action install, Action remove) { cleanup.Add(remove); install(); }

        public void Dispose() {
            // Asset values are restored before hooks are removed. Each restore is skipped when its
            // capture never happened, and the references are nulled so a second Dispose leaves the
            // assets alone.
            if(artificerBody) artificerBody.baseAcceleration = originalAcceleration;
            artificerBody = null;
            if(utility != null && originalUtility != null) utility.variants = originalUtility;
            if(special != null && originalSpecial != null) special.variants = originalSpecial;
            if(snapfreezeUnlock != null) snapfreezeUnlock.nameToken = originalUnlockNameToken;
            snapfreezeUnlock = null;
            if(wallDamage != null) wallDamage.damageType = originalWallDamageType;
            wallDamage = null;
            originalUtility = originalSpecial = null;
            // Each removal is wrapped so that one failure is logged without stopping the rest.
            for(int i = cleanup.Count - 1; i >= 0; i--) try { cleanup[i](); } catch(Exception e) { log.LogError(e); }
            cleanup.Clear();
        }

        static void WallInput(ILContext il) => ArtificerBalance.PatchWallInput(il.Body);
        /// <summary>
        /// The refund patch is applied only with the slot swap, while PatchWallDamage runs whenever
        /// this hook exists, which is whenever the Special group is enabled.
        /// </summary>
        static void WallRefund(ILContext il) {
            if(ChangeGroups.SwapArtificer) ArtificerBalance.PatchWallRefund(il.Body);
            ArtificerBalance.PatchWallDamage(il.Body);
        }
        static void LaunchSpeed(ILContext il) {
            ILCursor c = new ILCursor(il);
            // MoveType.After puts the cursor just past the instruction that LaunchSpeedSite
            // returns, so the float it leaves on the stack passes through CappedLaunchSpeed, and
            // the result takes its place.
            c.Goto(ArtificerBalance.LaunchSpeedSite(il.Body), MoveType.After);
            c.EmitDelegate<Func<float, float>>(ArtificerBalance.CappedLaunchSpeed);
        }
        static void LaunchSource(ILContext il) => ArtificerBalance.PatchLaunchSource(il.Body);
        static void TectonicPush(ILContext il) {
            // Finds the state's own aimVector field reference among the method's operands; First
            // throws if no instruction uses it.
            FieldReference aim = il.Body.Instructions.Select(i => i.Operand).OfType<FieldReference>()
                .First(f => f.DeclaringType.FullName == "EntityStates.Mage.Weapon.FireEarthShards" && f.Name == "aimVector");
            ILCursor c = new ILCursor(il);
            c.Goto(ArtificerBalance.TectonicPushSite(il.Body), MoveType.After);
            // Pushes this.aimVector behind the speed already on the stack, so the delegate
            // receives both values, and its product replaces the speed for the rest of the method.
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldfld, aim);
            c.EmitDelegate<Func<float, Vector3, float>>((speed, direction) => speed * ArtificerBalance.TectonicPushMultiplier(direction.y));
        }

        void Bodies(On.RoR2.BodyCatalog.orig_SetBodyPrefabs orig, GameObject[] prefabs) {
            try {
                // Only the first catalog call patches anything. Single throws unless exactly one
                // prefab is named MageBody, and the catch turns that into a full Dispose.
                if(!artificerBody) {
                    CharacterBody body = prefabs.Single(p => p.name == "MageBody").GetComponent<CharacterBody>();
                    if(!body) throw new InvalidOperationException("Artificer's body prefab was not found.");
                    originalAcceleration = body.baseAcceleration;
                    artificerBody = body;
                    body.baseAcceleration = ArtificerBalance.BaseAcceleration;
                }
            } catch(Exception e) {
                Dispose();
                log.LogError($"Artificer stat patch failed; disabled Artificer changes. {e}");
            }
            // orig runs whether or not the patch succeeded, so the catalog still receives the
            // prefabs.
            orig(prefabs);
        }

        void SwapSkills(On.RoR2.Skills.SkillCatalog.orig_SetSkillFamilies orig, SkillFamily[] families) {
            try {
                // originalUtility doubles as the "already swapped" flag, so repeated catalog calls
                // do not swap the slots back.
                if(originalUtility == null) {
                    SkillFamily utility = families.Single(f => f.name == "MageBodyUtilityFamily");
                    SkillFamily special = families.Single(f => f.name == "MageBodySpecialFamily");
                    // For example, if Snapfreeze sits at utility index 1 and Orbital Bombardment
                    // at special index 1, the clones below trade those two entries, and every
                    // other variant stays at its index.
                    int iceVariant = Array.FindIndex(utility.variants, v => v.skillDef.skillNameToken == "MAGE_UTILITY_ICE_NAME");
                    int orbitalVariant = Array.FindIndex(special.variants, v => v.skillDef.skillNameToken == "MAGE_SPECIAL_LIGHTNING_NAME");
                    if(iceVariant < 0 || orbitalVariant < 0) throw new InvalidOperationException("Artificer's original skill variants were not found.");
                    // The edits go into clones. The live arrays stay untouched until the
                    // assignments at the end, and they are kept for Dispose.
                    SkillFamily.Variant[] utilityVariants = (SkillFamily.Variant[])utility.variants.Clone(), specialVariants = (SkillFamily.Variant[])special.variants.Clone();
                    utilityVariants[iceVariant] = special.variants[orbitalVariant];
                    specialVariants[orbitalVariant] = utility.variants[iceVariant];
                    UnlockableDef orbitalUnlock = special.variants[orbitalVariant].unlockableDef;
                    // Only the FlyUp unlock is moved. Any other or missing unlock aborts the swap
                    // before any shared state is changed.
                    if(!orbitalUnlock || orbitalUnlock.cachedName != "Skills.Mage.FlyUp") throw new InvalidOperationException("Orbital Bombardment's unlock requirement was not found.");
                    // The variant that moves into Utility loses its unlock, and the variant that
                    // moves into Special takes over Orbital Bombardment's unlock.
                    utilityVariants[iceVariant].unlockableDef = null;
                    specialVariants[orbitalVariant].unlockableDef = orbitalUnlock;
                    snapfreezeUnlock = orbitalUnlock;
                    originalUnlockNameToken = orbitalUnlock.nameToken;
                    // The renamed token is answered by ArtificerDescription, and Dispose restores
                    // the saved name.
                    orbitalUnlock.nameToken = "BALANCEPATCH_SNAPFREEZE_UNLOCK_NAME";
                    this.utility = utility;
                    this.special = special;
                    originalUtility = utility.variants;
                    originalSpecial = special.variants;
                    utility.variants = utilityVariants;
                    special.variants = specialVariants;
                    log.LogInfo("Artificer skill slots swapped; Ion Surge unlocked by default, Orbital Bombardment unlocks Snapfreeze; other variants preserved.");
                }
            } catch(Exception e) {
                Dispose();
                log.LogError($"Artificer skill swap failed; disabled Artificer changes. {e}");
            }
            // orig receives the families whose variant arrays have already been replaced, or left
            // as they were if the swap failed.
            orig(families);
        }

        void WallDamageSource(On.RoR2.ProjectileCatalog.orig_SetProjectilePrefabs orig, GameObject[] prefabs) {
            try {
                if(wallDamage == null) {
                    // As in Bodies, Single throws unless exactly one pillar prefab matches. The
                    // whole damage type is saved even without the swap so that Dispose always has
                    // a value to write back.
                    ProjectileDamage damage = prefabs.Single(p => p.name == "MageIcewallPillarProjectile").GetComponent<ProjectileDamage>();
                    if(!damage) throw new InvalidOperationException("Snapfreeze projectile damage was not found.");
                    originalWallDamageType = damage.damageType;
                    wallDamage = damage;
                    if(ChangeGroups.SwapArtificer) damage.damageType.damageSource = DamageSource.Special;
                }
            } catch(Exception e) {
                Dispose();
                log.LogError($"Artificer projectile patch failed; disabled Artificer changes. {e}");
            }
            orig(prefabs);
        }

        static void Plasma(On.EntityStates.Mage.Weapon.FireLightningBolt.orig_ModifyProjectileInfo orig, FireLightningBolt self, ref FireProjectileInfo info) {
            // orig runs first, so only the damage it set is overwritten, with body damage times
            // PlasmaDamage. If the state has no CharacterBody, orig's value stands.
            orig(self, ref info);
            CharacterBody body = self.outer.GetComponent<CharacterBody>();
            if(body) info.damage = body.damage * ArtificerBalance.PlasmaDamage;
        }

        static void Slow(DamageReport report) {
            // Runs only on the server and skips rejected hits, hits with no victim body and hits
            // without an inflictor object.
            if(!NetworkServer.active || !report.victimBody || report.damageInfo.rejected || !report.damageInfo.inflictor) return;
            ProjectileController p = report.damageInfo.inflictor.GetComponent<ProjectileController>();
            if(!p || p.catalogIndex < 0) return;
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(p.catalogIndex);
            // The slow applies only when the inflictor's catalog prefab is the basic lightning
            // bolt, so other projectiles that reach this event are ignored.
            if(prefab && prefab.name == "MageLightningboltBasic") report.victimBody.AddTimedBuff(JunkContent.Buffs.Slow30, ArtificerBalance.SlowDuration);
        }

        static void FlameEnter(On.EntityStates.Mage.Weapon.Flamethrower.orig_OnEnter orig, Flamethrower self) {
            // Set before orig so that the original OnEnter already works with the new range.
            self.maxDistance = ArtificerBalance.FlameRange;
            orig(self);
        }
        static void FlameVisuals(ILContext il) {
            // Collects every store into either flamethrower effect field.
            Instruction[] sites = il.Body.Instructions.Where(i => i.OpCode == OpCodes.Stfld && i.Operand is FieldReference field
                && (field.Name == "leftFlamethrowerEffectInstance" || field.Name == "rightFlamethrowerEffectInstance")).ToArray();
            // Requires exactly two such stores, each directly preceded by a call named
            // Instantiate. Otherwise it throws instead of patching an unknown layout.
            if(sites.Length != 2 || sites.Any(i => !(i.Previous.Operand is MethodReference call && call.Name == "Instantiate"))) throw new InvalidOperationException("Flamethrower effect creation layout changed.");
            foreach(Instruction site in sites) {
                ILCursor c = new ILCursor(il);
                // Inserting before the stfld runs the freshly instantiated effect through
                // ExtendFlame, so the field holds the stretched instance.
                c.Goto(site, MoveType.Before);
                c.EmitDelegate<Func<GameObject, GameObject>>(ExtendFlame);
            }
        }
        static GameObject ExtendFlame(GameObject effect) {
            // A null effect is passed back unchanged, so the field store still sees what
            // Instantiate returned.
            if(!effect) return effect;
            Vector3 s = effect.transform.localScale;
            s.z *= ArtificerBalance.FlameLengthScale;
            effect.transform.localScale = s;
            foreach(ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = particles.main;
                // Hierarchy scaling makes the child particle systems follow the stretched
                // transform instead of ignoring the parent's z scale.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            return effect;
        }

        static string ArtificerDescription(string token) {
            if(ChangeGroups.SwapArtificer) {
                // The swap-only texts: the renamed unlock's display name and the achievement text
                // that names Snapfreeze as its reward.
                if(token == "BALANCEPATCH_SNAPFREEZE_UNLOCK_NAME") return "Artificer: Snapfreeze";
                if(token == "ACHIEVEMENT_MAGEAIRBORNEMULTIKILL_DESCRIPTION") return "As Artificer, kill 15 enemies before touching the ground. <color=#C586FF><b>Unlocks Snapfreeze.</b></color>";
            }
            string desc = ArtificerBalance.GetDescription(token);
            // Without the swap, the slot-change phrases are cut out of the ArtificerBalance texts.
            // A null result means the token is not changed here.
            if(!ChangeGroups.SwapArtificer && desc != null) desc = desc.Replace("Special slot.", "").Replace("Utility slot. ", "");
            return desc;
        }
        static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token) =>
            ChangeGroups.DescriptionEnabled("Artificer", token) ? ArtificerDescription(token) ?? orig(self, token) : orig(self, token);
    }
}
