/*
 * Applies Railgunner changes through MonoMod On and IL hooks. Weak points are shrunk in both the
 * scope highlight and the bullet hit test, and stationary grounded scoped shots lose their
 * self-knockback. Cryocharge bullets are widened, Polar Field prefabs are reworked, and live
 * fields are tracked so allied landings and jumps inside them are altered. The secondary's fire
 * sound is quieter for other listeners, and skill descriptions are replaced. RailgunnerBalance
 * holds the constants and pure checks. RailgunnerChanges installs each hook in Enable with its
 * undo action recorded first, shares the polarFields set between the BuffWard hooks and the
 * landing/jump checks, and routes any setup failure to Fail, which tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Railgunner.Weapon;
namespace FendaRel
{
    internal static class RailgunnerBalance
    {
        internal const string ConfigSection = "Railgunner";
        internal const string ConfigKey = "EnableRailgunnerChanges";
        internal const string ConfigDescription = "Enable Railgunner weak-point, secondary sound, Polar Field Device and Cryocharge changes. Restart after changing this setting.";
        /// <summary>
        /// WeakPointScale multiplies a weak-point radius, so a radius r becomes 0.7r; squared
        /// comparisons use 0.7 × 0.7 = 0.49.
        /// </summary>
        internal const float WeakPointScale = 0.70f, SecondaryVolume = 0.50f;
        internal const float PolarRadius = 15f, PolarDamage = 0f, PolarProc = 0f, PolarForce = 1500f;
        /// <summary>
        /// DeploymentDelayMultiplier scales the prefab's existing fuse, so a fuse of f seconds
        /// becomes 0.1f seconds.
        /// </summary>
        internal const float DeploymentDelayMultiplier = 0.1f, CryoRadiusMultiplier = 1.20f, PolarJumpHeightMultiplier = 2f;
        /// <summary>
        /// Jump height grows with the square of launch speed, so doubling height needs speed times
        /// √2 ≈ 1.414 rather than times 2.
        /// </summary>
        internal static float PolarJumpVelocityMultiplier => (float)Math.Sqrt(PolarJumpHeightMultiplier);
        internal static bool IsSecondarySound(string name) => name == "Play_railgunner_m2_fire" || name == "Play_railgunner_m2_alt_fire";
        /// <summary>
        /// Only a listener resolved to someone other than the shooter gets 0.5; the shooter and any
        /// listener that could not be matched stay at 1.
        /// </summary>
        internal static float ListenerVolume(bool isShooter, bool resolved) => resolved && !isShooter ? SecondaryVolume : 1f;
        /// <summary>
        /// Compares squared distance with radius squared, so no square root is taken: with radius
        /// 15 the limit is 225, and a point 14 away (196) is inside. The edge counts as inside, and
        /// a non-positive radius never contains anything.
        /// </summary>
        internal static bool InsidePolar(float distanceSquared, float radius, bool allied, bool active)
            => active && allied && radius > 0 && distanceSquared >= 0 && distanceSquared <= radius * radius;

        /// <summary>
        /// Finds the single IsImmuneToFallDamage call in the method body and throws on zero or
        /// several, so the landing patch is never inserted at an ambiguous spot.
        /// </summary>
        internal static Instruction LandingImmunitySite(MethodBody body)
        {
            var calls = body.Instructions.Where(i => i.Operand is MethodReference method && method.DeclaringType.FullName == "RoR2.GlobalEventManager" && method.Name == "IsImmuneToFallDamage").ToArray();
            if (calls.Length != 1) throw new InvalidOperationException($"Expected one native landing immunity check; found {calls.Length}.");
            return calls[0];
        }

        /// <summary>
        /// The squared flag picks sniperTargetRadiusSqr, read by the hit test, or
        /// sniperTargetRadius, read by the highlight. Exactly one read must exist, otherwise this
        /// throws.
        /// </summary>
        internal static Instruction WeakPointSite(MethodBody body, bool squared)
        {
            var name = squared ? "sniperTargetRadiusSqr" : "sniperTargetRadius";
            var reads = body.Instructions.Where(i => i.OpCode == OpCodes.Ldsfld && i.Operand is FieldReference field && field.DeclaringType.FullName == "RoR2.HurtBox" && field.Name == name).ToArray();
            if (reads.Length != 1) throw new InvalidOperationException($"Expected one Railgunner {name} read; found {reads.Length}.");
            return reads[0];
        }

        /// <summary>
        /// Returns null for any token it does not replace, which makes Description fall back to the
        /// game's text. The freezing keyword reuses the Artificer wording.
        /// </summary>
        internal static string GetDescription(string token)
        {
            switch (token)
            {
                case "KEYWORD_FREEZING": return ArtificerBalance.GetDescription(token);
                case "RAILGUNNER_PASSIVE_DESCRIPTION": return "All <style=cIsDamage>Critical Strike Chance</style> is converted into <style=cIsDamage>Critical Strike Damage</style>. <color=#C586FF><b>Highlighted Weak Points and their hit-acceptance radius are 70% of normal size.</b></color>";
                case "RAILGUNNER_SECONDARY_DESCRIPTION": return "Activate your <style=cIsUtility>long-range scope</style>, highlighting <style=cIsDamage>Weak Points</style> and transforming your weapon into a piercing <style=cIsDamage>1000% damage</style> railgun. <color=#C586FF><b>Stationary grounded shots apply no physical self-push. Other players hear firing at 50% volume on clients running the mod; shooter volume remains normal.</b></color>";
                case "RAILGUNNER_SECONDARY_ALT_DESCRIPTION": return "Activate your <style=cIsUtility>short-range scope</style>, highlighting <style=cIsDamage>Weak Points</style> and transforming your weapon into a quick <style=cIsDamage>400% damage</style> railgun. <color=#C586FF><b>Stationary grounded shots apply no physical self-push. Other players hear firing at 50% volume on clients running the mod; shooter volume remains normal.</b></color>";
                case "RAILGUNNER_UTILITY_ALT_DESCRIPTION": return "Throw out a device that <style=cIsUtility>slows down</style> all nearby <style=cIsUtility>enemies and projectiles</style>. <color=#C586FF><b>Initial burst radius: 15m, matching the lasting field. Deploys 0.1 seconds after sticking and pushes enemies away with 1500 force. You and allies jump 100% higher inside the active bubble. Allied landings inside it take no fall damage; fall speed is unchanged.</b></color>";
                case "RAILGUNNER_SPECIAL_ALT_DESCRIPTION": return "<style=cIsUtility>Freezing</style>.  Fire <style=cIsDamage>piercing</style> round for <style=cIsDamage>2000% damage</style>. <color=#C586FF><b>Shot radius is 20% larger (2.4m). Frozen Mithrix and False Son bosses execute below 10% health; other enemies retain the 30% threshold.</b></color>";
                default: return null;
            }
        }
    }

    internal sealed class RailgunnerChanges : IDisposable
    {
        /// <summary>
        /// projectilesChanged keeps the prefab patch to one application per enable. audioWarning
        /// limits the audio fallback warning to one log entry.
        /// </summary>
        readonly ManualLogSource log; bool projectilesChanged, audioWarning;
        /// <summary>
        /// Holds undo actions in the order they were added; Dispose runs them newest first.
        /// </summary>
        readonly List<Action> cleanup = new List<Action>();
        /// <summary>
        /// Maps each sound source object to a child emitter used only for the quieter secondary
        /// sound.
        /// </summary>
        readonly Dictionary<GameObject, GameObject> soundEmitters = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Live Polar Field wards, filled and emptied by the BuffWard enable/disable hooks.
        /// </summary>
        readonly HashSet<BuffWard> polarFields = new HashSet<BuffWard>();
        internal RailgunnerChanges(ManualLogSource log) { this.log = log; }
        internal void Enable()
        {
            try
            {
                // Each change group is checked on its own, so a disabled group installs none of
                // its hooks.
                if (ChangeGroups.Enabled("Railgunner", "Secondary")) Add(() => On.EntityStates.Railgunner.Weapon.BaseFireSnipe.OnFireBulletAuthority += StationarySecondary, () => On.EntityStates.Railgunner.Weapon.BaseFireSnipe.OnFireBulletAuthority -= StationarySecondary);
                // The Special group takes a shared freeze handle and queues its Dispose, so
                // releasing it happens during cleanup.
                if (ChangeGroups.Enabled("Railgunner", "Special")) cleanup.Add(SharedFreezeChanges.Acquire().Dispose);
                if (ChangeGroups.Enabled("Railgunner", "Utility")) Add(() => On.RoR2.BuffWard.OnEnable += FieldEnabled, () => On.RoR2.BuffWard.OnEnable -= FieldEnabled);
                if (ChangeGroups.Enabled("Railgunner", "Utility")) Add(() => On.RoR2.BuffWard.OnDisable += FieldDisabled, () => On.RoR2.BuffWard.OnDisable -= FieldDisabled);
                if (ChangeGroups.Enabled("Railgunner", "Utility")) Add(() => IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer += PolarLanding, () => IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer -= PolarLanding);
                if (ChangeGroups.Enabled("Railgunner", "Utility")) Add(() => On.EntityStates.GenericCharacterMain.ApplyJumpVelocity += PolarJump, () => On.EntityStates.GenericCharacterMain.ApplyJumpVelocity -= PolarJump);
                if (ChangeGroups.Enabled("Railgunner", "Passive")) Add(() => IL.RoR2.UI.SniperTargetViewer.OnTargetDiscovered += WeakPointVisual, () => IL.RoR2.UI.SniperTargetViewer.OnTargetDiscovered -= WeakPointVisual);
                if (ChangeGroups.Enabled("Railgunner", "Passive")) Add(() => IL.RoR2.BulletAttack.IsSniperTargetHit += WeakPointHit, () => IL.RoR2.BulletAttack.IsSniperTargetHit -= WeakPointHit);
                if (ChangeGroups.Enabled("Railgunner", "Special")) Add(() => On.EntityStates.Railgunner.Weapon.FireSnipeCryo.ModifyBullet += Cryo, () => On.EntityStates.Railgunner.Weapon.FireSnipeCryo.ModifyBullet -= Cryo);
                if (ChangeGroups.Enabled("Railgunner", "Utility")) Add(() => On.EntityStates.Railgunner.Weapon.FireMineBlinding.ModifyProjectileInfo += Polar, () => On.EntityStates.Railgunner.Weapon.FireMineBlinding.ModifyProjectileInfo -= Polar);
                if (ChangeGroups.Enabled("Railgunner", "Utility")) Add(() => On.RoR2.ProjectileCatalog.SetProjectilePrefabs += Projectiles, () => On.RoR2.ProjectileCatalog.SetProjectilePrefabs -= Projectiles);
                if (ChangeGroups.Enabled("Railgunner", "Secondary")) Add(() => On.RoR2.Util.PlaySound_string_GameObject += SecondarySound, () => On.RoR2.Util.PlaySound_string_GameObject -= SecondarySound);
                // Installed regardless of groups; per-token gating happens inside Description.
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description, () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
                log.LogInfo("Railgunner changes ENABLED: 70% weak-point size; secondary firing volume normal for shooter/50% for other players; Polar Field 15m, native damage/slow, 1500 outward force, 0.1s post-stick fuse, allied landing protection and 100% higher jumps; Cryocharge radius +20% and shared freeze thresholds.");
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// The removal is queued before install runs, so Dispose still attempts removal even if
        /// install throws partway.
        /// </summary>
        void Add(Action install, Action remove) { cleanup.Add(remove); install(); }
        /// <summary>
        /// Disposes before logging, so everything already installed or patched is undone before the
        /// error is reported.
        /// </summary>
        void Fail(Exception error) { Dispose(); log.LogError($"Railgunner setup failed; restored original values and removed its hooks. {error}"); }
        public void Dispose()
        {
            // Runs undo actions in reverse, so the prefab restore that Projectiles adds later runs
            // before the hooks are removed. Each action is caught separately, so one failure does
            // not skip the rest.
            for (var i = cleanup.Count - 1; i >= 0; i--)
            {
                try { cleanup[i](); } catch (Exception error) { log.LogError(error); }
            }
            cleanup.Clear();
            foreach (var emitter in soundEmitters.Values)
            {
                if (emitter) UnityEngine.Object.Destroy(emitter);
            }
            // Resetting projectilesChanged lets a later Enable patch the prefabs again.
            soundEmitters.Clear(); polarFields.Clear(); projectilesChanged = false;
        }

        static void WeakPointVisual(ILContext il) => ScaleWeakPoint(il, false);
        static void WeakPointHit(ILContext il) => ScaleWeakPoint(il, true);
        /// <summary>
        /// Inserts a multiply right after the static field load, so the value on the stack is
        /// scaled before the native code uses it. A radius r becomes 0.7r, and a squared radius r²
        /// becomes 0.49r², which equals (0.7r)².
        /// </summary>
        static void ScaleWeakPoint(ILContext il, bool squared)
        {
            var c = new ILCursor(il);
            c.Goto(RailgunnerBalance.WeakPointSite(il.Body, squared), MoveType.After);
            c.Emit(OpCodes.Ldc_R4, squared ? RailgunnerBalance.WeakPointScale * RailgunnerBalance.WeakPointScale : RailgunnerBalance.WeakPointScale);
            c.Emit(OpCodes.Mul);
        }
        /// <summary>
        /// Lets the native setup run first, then widens the result; for example, a 2m radius
        /// becomes 2.4m.
        /// </summary>
        static void Cryo(On.EntityStates.Railgunner.Weapon.FireSnipeCryo.orig_ModifyBullet orig, FireSnipeCryo self, BulletAttack bullet)
        { orig(self, bullet); bullet.radius *= RailgunnerBalance.CryoRadiusMultiplier; }
        static void StationarySecondary(On.EntityStates.Railgunner.Weapon.BaseFireSnipe.orig_OnFireBulletAuthority orig, BaseFireSnipe self, Ray ray)
        {
            // Each step tolerates a missing component, so a shot without a body or motor takes the
            // ordinary path below.
            var body = self.outer ? self.outer.GetComponent<CharacterBody>() : null;
            var motor = body ? body.characterMotor : null;
            // Applies only to the heavy and light snipe states, when grounded, with zero move
            // input and speed at most 0.01, since 0.0001 is compared against the squared speed.
            if ((self is FireSnipeHeavy || self is FireSnipeLight) && motor && motor.isGrounded && body.inputBank && body.inputBank.moveVector.sqrMagnitude == 0f && motor.velocity.sqrMagnitude <= 0.0001f)
            {
                // Knockback is zeroed only for this call; finally restores it even if the native
                // fire throws.
                var original = self.selfKnockbackForce;
                self.selfKnockbackForce = 0f;
                try { orig(self, ray); } finally { self.selfKnockbackForce = original; }
                return;
            }
            orig(self, ray);
        }
        /// <summary>
        /// Runs the native projectile setup, then overrides damage to 0 and force to 1500.
        /// </summary>
        static void Polar(On.EntityStates.Railgunner.Weapon.FireMineBlinding.orig_ModifyProjectileInfo orig, FireMineBlinding self, ref global::RoR2.Projectile.FireProjectileInfo info)
        { orig(self, ref info); info.damage = RailgunnerBalance.PolarDamage; info.force = RailgunnerBalance.PolarForce; }
        /// <summary>
        /// Patches the catalog's prefabs the first time it is set. A failure calls Fail, but orig
        /// still runs so the catalog is always populated.
        /// </summary>
        void Projectiles(On.RoR2.ProjectileCatalog.orig_SetProjectilePrefabs orig, GameObject[] prefabs)
        {
            try
            {
                if (!projectilesChanged)
                {
                    // Single throws when the named prefab is absent or duplicated, which sends
                    // setup to Fail.
                    var mine = prefabs.Single(p => p.name == "RailgunnerMineAlt");
                    var field = prefabs.Single(p => p.name == "RailgunnerMineAltDetonated");
                    var blast = mine.GetComponent<ProjectileExplosion>();
                    var controller = mine.GetComponent<ProjectileController>();
                    var ward = field.GetComponent<BuffWard>();
                    var sphere = field.GetComponent<SphereCollider>();
                    var slow = field.GetComponent<SlowDownProjectiles>();
                    var fuse = mine.GetComponent<ProjectileFuse>();
                    // Requires every component and requires the mine's explosion child to be the
                    // field prefab before anything is changed.
                    if (!blast || !controller || !ward || !sphere || !slow || !fuse || blast.childrenProjectilePrefab != field) throw new InvalidOperationException("Polar Field's native explosion/child-field layout changed.");
                    var oldRadius = blast.blastRadius; var oldWardRadius = ward.radius; var oldSphereRadius = sphere.radius; var oldFuse = fuse.fuse; var oldFiltering = blast.blastAttackerFiltering;
                    // The restore closure captures the original values and is queued before
                    // modification. Its Unity null checks skip objects that have since been
                    // destroyed.
                    cleanup.Add(() => { if (blast) { blast.blastRadius = oldRadius; blast.blastAttackerFiltering = oldFiltering; } if (ward) ward.radius = oldWardRadius; if (sphere) sphere.radius = oldSphereRadius; if (fuse) fuse.fuse = oldFuse; });
                    // The chained assignment gives the burst, the ward and the collider the same
                    // 15m radius.
                    blast.blastRadius = ward.radius = sphere.radius = RailgunnerBalance.PolarRadius;
                    blast.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
                    // The new fuse is 0.1 times the original, for example 1s becomes 0.1s.
                    fuse.fuse = oldFuse * RailgunnerBalance.DeploymentDelayMultiplier;
                    projectilesChanged = true;
                }
            }
            catch (Exception error) { Fail(error); }
            orig(prefabs);
        }
        /// <summary>
        /// Unity names instantiated prefabs with a "(Clone)" suffix, so only spawned detonated
        /// fields are tracked.
        /// </summary>
        void FieldEnabled(On.RoR2.BuffWard.orig_OnEnable orig, BuffWard self)
        { orig(self); if (self.gameObject.name == "RailgunnerMineAltDetonated(Clone)") polarFields.Add(self); }
        void FieldDisabled(On.RoR2.BuffWard.orig_OnDisable orig, BuffWard self) { polarFields.Remove(self); orig(self); }
        /// <summary>
        /// After the native immunity call its bool is on the stack. Pushing the body and hit info
        /// lets the delegate leave native OR inside-a-field, so the existing branch sees immunity
        /// for protected landings.
        /// </summary>
        void PolarLanding(ILContext il)
        {
            var c = new ILCursor(il);
            c.Goto(RailgunnerBalance.LandingImmunitySite(il.Body), MoveType.After);
            c.Emit(OpCodes.Ldarg_1); c.Emit(OpCodes.Ldarg_2);
            c.EmitDelegate<Func<bool, CharacterBody, CharacterMotor.HitGroundInfo, bool>>((native, body, hit) => native || IsProtectedLanding(body, hit.position));
        }
        /// <summary>
        /// Vault jumps are excluded. The foot position decides whether the jumper is inside a
        /// field, and vertical speed is scaled by √2 to double height.
        /// </summary>
        void PolarJump(On.EntityStates.GenericCharacterMain.orig_ApplyJumpVelocity orig, CharacterMotor motor, CharacterBody body, float horizontal, float vertical, bool vault)
        {
            if (!vault && body && IsProtectedLanding(body, body.footPosition)) vertical *= RailgunnerBalance.PolarJumpVelocityMultiplier;
            orig(motor, body, horizontal, vertical, vault);
        }
        bool IsProtectedLanding(CharacterBody body, Vector3 position)
        {
            // A body without a team can never be protected.
            if (!body || !body.teamComponent) return false;
            foreach (var ward in polarFields)
            {
                // Entries destroyed or inactive since tracking are skipped rather than removed.
                if (!ward || !ward.isActiveAndEnabled) continue;
                var team = ward.GetComponent<TeamFilter>(); var sphere = ward.GetComponent<SphereCollider>();
                if (!team || !sphere || !sphere.enabled) continue;
                var lossy = sphere.transform.lossyScale;
                // Effective radius uses the largest absolute axis of the world scale; for example,
                // radius 15 with scale (1, 2, 1) gives 30.
                var radius = sphere.radius * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z));
                var center = sphere.transform.TransformPoint(sphere.center);
                // Requires the same team as the ward. Activity was already checked above, so true
                // is passed.
                if (RailgunnerBalance.InsidePolar((position - center).sqrMagnitude, radius, team.teamIndex == body.teamComponent.teamIndex, true)) return true;
            }
            return false;
        }
        /// <summary>
        /// Matches the listener to a local user's camera rig or one of its children. The user whose
        /// body fired hears full volume, and other matched users hear half.
        /// </summary>
        static float ListenerGain(AkAudioListener listener, CharacterBody shooter)
        {
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                var rig = user.cameraRigController;
                if (rig && (listener.transform == rig.transform || listener.transform.IsChildOf(rig.transform)))
                    return RailgunnerBalance.ListenerVolume(user.cachedBody == shooter, true);
            }
            // A listener that belongs to no local camera rig keeps full volume.
            return RailgunnerBalance.ListenerVolume(false, false);
        }
        uint SecondarySound(On.RoR2.Util.orig_PlaySound_string_GameObject orig, string sound, GameObject source)
        {
            // Sounds other than the two secondary fire events, or those without a source object,
            // pass through untouched.
            if (!source || !RailgunnerBalance.IsSecondarySound(sound)) return orig(sound, source);
            var body = source.GetComponent<CharacterBody>();
            // Only Railgunner bodies are affected, identified by their name token.
            if (!body || body.baseNameToken != "RAILGUNNER_BODY_NAME") return orig(sound, source);
            try
            {
                var listeners = AkAudioListener.DefaultListeners.ListenerList;
                // With no default listeners, per-listener gain has nothing to target.
                if (listeners.Count == 0) return orig(sound, source);
                // Reuses the source's emitter, or creates a new one if it is missing or destroyed.
                // Parenting with worldPositionStays false puts it at the source's position.
                if (!soundEmitters.TryGetValue(source, out var emitter) || !emitter)
                {
                    emitter = new GameObject("ZalriroRailgunnerSecondaryAudio");
                    emitter.transform.SetParent(source.transform, false);
                    soundEmitters[source] = emitter;
                    // AkGameObj registers the emitter with Wwise so output volumes can be set on
                    // it.
                    emitter.AddComponent<AkGameObj>();
                }
                foreach (var listener in listeners)
                {
                    // Sets the gain on each listener for this emitter only. Any non-success result
                    // throws, which drops to the original audio.
                    if (listener && AkSoundEngine.SetGameObjectOutputBusVolume(emitter, listener.gameObject, ListenerGain(listener, body)) != AKRESULT.AK_Success)
                        throw new InvalidOperationException("Wwise did not accept the secondary-only output gain.");
                }
                // Plays on the emitter, so the reduced gain affects this sound and not the
                // source's other sounds.
                return orig(sound, emitter);
            }
            catch (Exception error)
            {
                // Warns once per enable cycle, then keeps falling back to the original audio.
                if (!audioWarning) { audioWarning = true; log.LogWarning($"Railgunner secondary audio reduction unavailable; using original audio. {error}"); }
                return orig(sound, source);
            }
        }
        static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            // A token replaced by the mod but disabled by its group yields null and keeps the
            // game's text.
            string value = ChangeGroups.DescriptionEnabled("Railgunner", token) ? RailgunnerBalance.GetDescription(token) : null;
            return value ?? orig(self, token);
        }
    }
}
