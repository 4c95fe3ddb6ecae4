/*
 * Adjusts Huntress balance at runtime through hooks. When the matching change groups are enabled,
 * it lowers Blink's recharge in the skill catalog, locates the Arrow Rain projectile in the
 * projectile catalog, scales Arrow Rain damage once the game has loaded, and gives each spawned
 * Arrow Rain zone a tall box hitbox with matching falling-arrow particles. The catalog hooks
 * record their targets and original values in fields, and the load callback checks those fields
 * before it changes damage. Every hook goes through Add, so Dispose can restore the recorded
 * values and remove the hooks in reverse order. Any setup error goes through Fail, which does the
 * same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EntityStates.Huntress;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace FendaRel
{
    internal sealed class HuntressChanges : IDisposable {
        private readonly ManualLogSource log;
        /// <summary>
        /// Blink's skill definition once it is found in the catalog, and its recharge before the
        /// change so Dispose can put it back; null means Blink was not changed.
        /// </summary>
        private SkillDef blink;
        private float originalBlinkCooldown;
        /// <summary>
        /// The Arrow Rain prefab and its damage zone. A non-null zone marks the projectile lookup
        /// as done, and the damage callback requires it before changing damage.
        /// </summary>
        private GameObject arrowRainPrefab;
        private ProjectileDotZone arrowRainZone;
        /// <summary>
        /// The damage coefficient before scaling. It is written back only when damageChanged is
        /// set, so a run that never scaled damage leaves the coefficient alone.
        /// </summary>
        private float originalDamage;
        private bool damageChanged;
        /// <summary>
        /// Removal actions in install order; Dispose runs them backwards.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();
        /// <summary>
        /// Marks zone instances that are already extended. Keys are held weakly, so entries go away
        /// with destroyed zones and need no cleanup.
        /// </summary>
        private readonly ConditionalWeakTable<ProjectileDotZone, ExtendedMarker> extendedZones
            = new ConditionalWeakTable<ProjectileDotZone, ExtendedMarker>();

        internal HuntressChanges(ManualLogSource log) {
            this.log = log;
        }

        /// <summary>
        /// Installs each hook whose change group is enabled; the description hook is always
        /// installed. A throw part way through calls Fail, which removes whatever was already
        /// installed.
        /// </summary>
        internal void Enable() {
            try {
                if (ChangeGroups.Enabled("Huntress", "Utility")) {
                    Add(() => On.RoR2.Skills.SkillCatalog.SetSkillDefs += SkillDefs,
                        () => On.RoR2.Skills.SkillCatalog.SetSkillDefs -= SkillDefs);
                }
                if (ChangeGroups.Enabled("Huntress", "Special")) {
                    Add(() => On.RoR2.ProjectileCatalog.SetProjectilePrefabs += Projectiles,
                        () => On.RoR2.ProjectileCatalog.SetProjectilePrefabs -= Projectiles);
                }
                if (ChangeGroups.Enabled("Huntress", "Special")) {
                    Add(() => On.RoR2.Projectile.ProjectileDotZone.Start += ExtendArrowRain,
                        () => On.RoR2.Projectile.ProjectileDotZone.Start -= ExtendArrowRain);
                }
                if (ChangeGroups.Enabled("Huntress", "Special")) {
                    Add(() => RoR2Application.onLoad += ApplyArrowRainDamage,
                        () => RoR2Application.onLoad -= ApplyArrowRainDamage);
                }
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description,
                    () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
                log.LogInfo("Huntress changes ENABLED: Blink cooldown 6s; Arrow Rain +5% damage and 100m upward hit volume with matching falling arrows. Native proc coefficient retained.");
            } catch (Exception error) {
                Fail(error);
            }
        }

        /// <summary>
        /// The removal is recorded before install runs, so Dispose still tries to remove a hook
        /// whose install threw.
        /// </summary>
        private void Add(Action install, Action remove) {
            cleanup.Add(remove);
            install();
        }

        /// <summary>
        /// Dispose runs first, so the game is restored before the error is logged.
        /// </summary>
        private void Fail(Exception error) {
            Dispose();
            log.LogError($"Huntress setup failed; restored its values and removed its hooks. {error}");
        }

        /// <summary>
        /// Restores changed values and clears captured targets. Then it removes hooks newest first,
        /// each in its own try so one failure doesn't stop the rest. Afterwards cleanup is empty
        /// and the flags are reset, so a second call has no effect.
        /// </summary>
        public void Dispose() {
            if (blink != null) blink.baseRechargeInterval = originalBlinkCooldown;
            if (damageChanged) ArrowRain.damageCoefficient = originalDamage;
            blink = null;
            arrowRainPrefab = null;
            arrowRainZone = null;
            damageChanged = false;
            for (int i = cleanup.Count - 1; i >= 0; i--) {
                try { cleanup[i](); } catch (Exception error) { log.LogError($"Huntress hook cleanup failed: {error}"); }
            }
            cleanup.Clear();
        }

        /// <summary>
        /// Acts on each catalog load until Blink is found. Single requires exactly one skill with
        /// the utility token and throws on none or several, which leads to Fail. The recharge is
        /// changed before orig, so the catalog registers the edited definition.
        /// </summary>
        private void SkillDefs(On.RoR2.Skills.SkillCatalog.orig_SetSkillDefs orig, SkillDef[] skillDefs) {
            try {
                if (blink == null) {
                    blink = skillDefs.Single(s => s.skillNameToken == "HUNTRESS_UTILITY_NAME");
                    originalBlinkCooldown = blink.baseRechargeInterval;
                    blink.baseRechargeInterval = HuntressBalance.BlinkCooldown;
                }
            } catch (Exception error) { Fail(error); }
            orig(skillDefs);
        }

        /// <summary>
        /// Resolves Arrow Rain once. It prefers the prefab referenced by the ArrowRain state when
        /// that prefab is in the list. Otherwise it needs exactly one prefab whose name contains
        /// ArrowRain, in any case, and carries a ProjectileDotZone. Both fields are set only after
        /// the zone and controller are confirmed.
        /// </summary>
        private void Projectiles(On.RoR2.ProjectileCatalog.orig_SetProjectilePrefabs orig, GameObject[] prefabs) {
            try {
                if (arrowRainZone == null) {
                    GameObject arrowRain = ArrowRain.projectilePrefab;
                    if (arrowRain == null || !prefabs.Contains(arrowRain)) {
                        arrowRain = prefabs.Single(p => p.name.IndexOf("ArrowRain",
                                System.StringComparison.OrdinalIgnoreCase) >= 0
                            && p.GetComponent<ProjectileDotZone>());
                    }
                    ProjectileDotZone zone = arrowRain.GetComponent<ProjectileDotZone>();
                    ProjectileController controller = arrowRain.GetComponent<ProjectileController>();
                    if (zone == null || controller == null) throw new InvalidOperationException("Arrow Rain's projectile layout changed.");
                    arrowRainPrefab = arrowRain;
                    arrowRainZone = zone;
                }
            } catch (Exception error) { Fail(error); }
            orig(prefabs);
        }

        /// <summary>
        /// A load callback, made one-shot by damageChanged. With a multiplier of 1.05, a
        /// coefficient of 2 would become 2.1, and the unscaled value is kept for Dispose.
        /// </summary>
        private void ApplyArrowRainDamage() {
            try {
                if (!damageChanged) {
                    // This needs each installed catalog hook to have captured its target first. If
                    // one did not, the throw rolls back every Huntress change.
                    if (ArrowRain.damageCoefficient <= 0f || (ChangeGroups.Enabled("Huntress", "Utility") && blink == null) || arrowRainZone == null)
                        throw new InvalidOperationException("Huntress catalog setup was incomplete.");
                    originalDamage = ArrowRain.damageCoefficient;
                    ArrowRain.damageCoefficient *= HuntressBalance.ArrowRainDamageMultiplier;
                    damageChanged = true;
                    log.LogInfo($"Huntress catalog setup ready: Arrow Rain damage {originalDamage:0.###} -> {ArrowRain.damageCoefficient:0.###}.");
                }
            } catch (Exception error) { Fail(error); }
        }

        // Each spawned Arrow Rain instance gets one new box hitbox reaching 100m above the zone,
        // replacing its hitbox group and switching that instance from sphere overlap to box overlap.
        private void ExtendArrowRain(On.RoR2.Projectile.ProjectileDotZone.orig_Start orig, ProjectileDotZone self) {
            try {
                // Matches instances by prefab-name prefix, since spawned clones carry the prefab's
                // name plus a suffix. Zones already in extendedZones are skipped, so a repeated
                // Start adds no second box.
                if (arrowRainPrefab && self
                    && self.gameObject.name.StartsWith(arrowRainPrefab.name, StringComparison.Ordinal)
                    && !extendedZones.TryGetValue(self, out _)) {
                    HitBoxGroup group = self.GetComponent<HitBoxGroup>();
                    if (group == null || group.hitBoxes == null || group.hitBoxes.Length == 0)
                        throw new InvalidOperationException("Arrow Rain's hitbox group was not found.");

                    // The box runs from the lower of the zone origin and the original hitbox's
                    // bottom edge up to the reach above the zone. Example with a reach of 100: a
                    // zone at y 10 and a hitbox centred there with height 6 give bottom 7 and top
                    // 110, so the box is centred at 58.5 with height 103.
                    Transform original = group.hitBoxes[0].transform;
                    Vector3 baseScale = original.lossyScale;
                    float bottom = Mathf.Min(self.transform.position.y,
                        original.position.y - Mathf.Abs(baseScale.y) * 0.5f);
                    float top = self.transform.position.y + HuntressBalance.ArrowRainVerticalReach;
                    GameObject extension = new GameObject("ZalriroArrowRainVerticalHitbox");
                    extension.layer = original.gameObject.layer;
                    extension.transform.position = new Vector3(original.position.x,
                        (bottom + top) * 0.5f, original.position.z);
                    // Rotation, position and scale are set in world terms while the object has no
                    // parent. SetParent with true then keeps that world placement and size under
                    // the zone.
                    extension.transform.rotation = Quaternion.identity;
                    extension.transform.localScale = new Vector3(Mathf.Abs(baseScale.x), top - bottom, Mathf.Abs(baseScale.z));
                    extension.transform.SetParent(self.transform, true);
                    HitBox box = extension.AddComponent<HitBox>();
                    box.showAsSphere = false;
                    group.hitBoxes = new[] { box };
                    self.isSphereOverlap = false;
                    extendedZones.Add(self, new ExtendedMarker());
                    // The visuals receive the box's world centre and size. Their failure is logged
                    // inside and does not undo the hitbox.
                    ExtendArrowRainVisuals(self, extension.transform.position, extension.transform.lossyScale);
                }
            } catch (Exception error) { log.LogError($"Could not extend an Arrow Rain hit volume; that instance remains vanilla. {error}"); }
            // orig runs in every case, including after a logged failure, so the zone always
            // starts.
            orig(self);
        }

        /// <summary>
        /// Reshapes only particle systems named ArrowsFalling, including inactive ones, into a box
        /// that fills the hit volume.
        /// </summary>
        private void ExtendArrowRainVisuals(ProjectileDotZone zone, Vector3 center, Vector3 size) {
            try {
                ParticleSystem[] streams = zone.GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem stream in streams) {
                    if (stream.name != "ArrowsFalling") continue;
                    // Cleared before moving, so particles already emitted don't linger at the old
                    // spot.
                    stream.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    stream.transform.position = center;
                    stream.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                    Vector3 spawnScale = stream.transform.lossyScale;
                    var main = stream.main;
                    // World simulation leaves emitted arrows in world space. Shape scaling applies
                    // the transform's scale to the emitter shape only, and AlwaysSimulate keeps
                    // the system running when it is culled. The particle cap is raised to at least
                    // 4096 for the larger volume.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.scalingMode = ParticleSystemScalingMode.Shape;
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                    main.maxParticles = Math.Max(main.maxParticles, 4096);
                    // Each box axis is divided by the stream's own world scale, so that once Shape
                    // scaling multiplies it back, the emitter matches the hit volume.
                    var shape = stream.shape;
                    shape.shapeType = ParticleSystemShapeType.Box;
                    // Local Z is the vertical extent after the 90-degree X rotation.
                    shape.scale = new Vector3(size.x / Mathf.Abs(spawnScale.x), size.z / Mathf.Abs(spawnScale.y),
                        size.y / Mathf.Abs(spawnScale.z));
                    // Emission grows with height relative to the Arrow Rain radius, which is
                    // floored at 1. For example, a height of 103 over a radius of 10 multiplies
                    // the rate by 10.3.
                    var emission = stream.emission;
                    emission.rateOverTimeMultiplier *= size.y / Mathf.Max(1f, ArrowRain.arrowRainRadius);
                    ParticleSystemRenderer renderer = stream.GetComponent<ParticleSystemRenderer>();
                    // The local bounds cover the box plus 4 units per axis, which is 2 on each
                    // side.
                    if (renderer) renderer.localBounds = new Bounds(Vector3.zero, shape.scale + Vector3.one * 4f);
                    stream.Play(true);
                }
            } catch (Exception error) {
                log.LogError($"Could not extend Arrow Rain visuals: {error}");
            }
        }

        /// <summary>
        /// Replacement text is used only when the token's group allows it and a replacement exists.
        /// A null from either path falls through to the game's own lookup.
        /// </summary>
        private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token) {
            return (ChangeGroups.DescriptionEnabled("Huntress", token) ? HuntressBalance.GetDescription(token) : null)
                ?? orig(self, token);
        }

        /// <summary>
        /// Empty value for extendedZones; only the presence of a key matters.
        /// </summary>
        private sealed class ExtendedMarker { }
    }
}
