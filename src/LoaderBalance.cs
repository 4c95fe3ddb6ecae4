/*
 * Applies Loader balance. LoaderBalance holds the stat values, the quick-grapple rule and the
 * replacement description, and LoaderChanges applies them through hooks. The body catalog hook
 * sets the Loader's base health and armor once and remembers the old values. Three FireHook hooks
 * share a per-state record: SetHookReference stores the hook's stick component, FixedUpdate
 * accumulates attached time, and OnExit decides on a cooldown refund and drops the record. Add
 * queues each hook's removal, and Dispose, also reached through Fail, runs the removals newest
 * first after restoring stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using EntityStates;
using EntityStates.Loader;
using Mono.Cecil.Cil;

namespace FendaRel
{
    internal static class LoaderBalance
    {
        internal const string ConfigSection = "Loader";
        internal const string ConfigKey = "EnableLoaderChanges";
        internal const string ConfigDescription = "Enable all Loader stat and Grapple Fist changes and descriptions. Restart the game after changing this setting.";
        internal const float BaseHealth = 130f;
        internal const float BaseArmor = 10f;

        /// <summary>
        /// True only for an attached grapple lasting 0 to 1 second. The small allowance above 1
        /// covers float drift from summing fixed steps, since fifty 0.02-second steps can total a
        /// hair over 1.
        /// </summary>
        internal static bool QuickGrapple(bool attached, float seconds) {
            return attached && seconds >= 0f && seconds <= 1.00001f;
        }

        /// <summary>
        /// Returns null for every other token, so the caller falls back to the game's text.
        /// </summary>
        internal static string GetDescription(string token) {
            switch (token) {
                case "LOADER_SECONDARY_DESCRIPTION":
                    return "Fire your gauntlet forward, <style=cIsUtility>pulling</style> you to the target. <color=#C586FF><b>Grapple for 1 second or less of attached time to reduce the cooldown by 50%. Flight time does not count; misses receive no refund.</b></color>";
                default:
                    return null;
            }
        }
    }

    internal sealed class LoaderChanges : IDisposable {
        private readonly ManualLogSource log;
        /// <summary>
        /// The Loader's prefab body. Its Unity truthiness marks whether stats were changed and need
        /// restoring.
        /// </summary>
        private CharacterBody loaderBody;
        private float originalHealth;
        private float originalArmor;
        private readonly List<Action> cleanup = new List<Action>();
        /// <summary>
        /// Per-FireHook attachment records, keyed weakly so that state instances no longer
        /// referenced elsewhere don't keep them alive.
        /// </summary>
        private readonly ConditionalWeakTable<FireHook, GrappleTime> grappleTimes = new ConditionalWeakTable<FireHook, GrappleTime>();

        internal LoaderChanges(ManualLogSource log) {
            this.log = log;
        }

        internal void Enable() {
            try {
                if (ChangeGroups.Enabled("Loader", "Stats")) {
                    Add(() => On.RoR2.BodyCatalog.SetBodyPrefabs += Bodies,
                        () => On.RoR2.BodyCatalog.SetBodyPrefabs -= Bodies);
                }
                if (ChangeGroups.Enabled("Loader", "Secondary")) {
                    Add(() => On.EntityStates.Loader.FireHook.FixedUpdate += GrappleUpdate,
                        () => On.EntityStates.Loader.FireHook.FixedUpdate -= GrappleUpdate);
                }
                if (ChangeGroups.Enabled("Loader", "Secondary")) {
                    Add(() => On.EntityStates.Loader.FireHook.SetHookReference += GrappleReference,
                        () => On.EntityStates.Loader.FireHook.SetHookReference -= GrappleReference);
                }
                if (ChangeGroups.Enabled("Loader", "Secondary")) {
                    Add(() => On.EntityStates.Loader.FireHook.OnExit += GrappleExit,
                        () => On.EntityStates.Loader.FireHook.OnExit -= GrappleExit);
                }
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description,
                    () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
                log.LogInfo("Loader changes ENABLED: 130 health, 10 armor and Grapple Fist refunds half its cooldown after attachments of 1s or less.");
            } catch (Exception error) {
                Fail(error);
            }
        }

        private void Add(Action install, Action remove) {
            cleanup.Add(remove);
            install();
        }

        private void Fail(Exception error) {
            Dispose();
            log.LogError($"Loader setup failed; restored its values and removed its hooks. {error}");
        }

        /// <summary>
        /// Restores stats, then removes hooks newest first. Each removal has its own try, so one
        /// failure doesn't block the rest.
        /// </summary>
        public void Dispose() {
            if (loaderBody) {
                loaderBody.baseMaxHealth = originalHealth;
                loaderBody.baseArmor = originalArmor;
            }
            loaderBody = null;
            for (int i = cleanup.Count - 1; i >= 0; i--) {
                try { cleanup[i](); } catch (Exception error) { log.LogError($"Loader hook cleanup failed: {error}"); }
            }
            cleanup.Clear();
        }

        /// <summary>
        /// Changes the prefab once, before orig registers it. Single throws unless exactly one
        /// prefab is named LoaderBody. The original values are captured before being overwritten,
        /// so Dispose can restore them.
        /// </summary>
        private void Bodies(On.RoR2.BodyCatalog.orig_SetBodyPrefabs orig, GameObject[] prefabs) {
            try {
                if (!loaderBody) {
                    loaderBody = prefabs.Single(p => p.name == "LoaderBody").GetComponent<CharacterBody>();
                    if (!loaderBody) throw new InvalidOperationException("Loader body prefab layout changed.");
                    originalHealth = loaderBody.baseMaxHealth;
                    originalArmor = loaderBody.baseArmor;
                    loaderBody.baseMaxHealth = LoaderBalance.BaseHealth;
                    loaderBody.baseArmor = LoaderBalance.BaseArmor;
                }
            } catch (Exception error) { Fail(error); }
            orig(prefabs);
        }

        // Attachment time is tracked only on the actor's authoritative instance, from the hook's
        // stick-on-impact state.
        private void GrappleReference(On.EntityStates.Loader.FireHook.orig_SetHookReference orig, FireHook self, GameObject hook) {
            orig(self, hook);
            // An exact type match leaves subclasses of FireHook untouched. GetValue reuses an
            // existing record, so a second reference replaces only the stick component.
            if (self.GetType() == typeof(FireHook) && hook) {
                grappleTimes.GetValue(self, _ => new GrappleTime()).stick = hook.GetComponent<ProjectileStickOnImpact>();
            }
        }

        private void GrappleUpdate(On.EntityStates.Loader.FireHook.orig_FixedUpdate orig, FireHook self) {
            // Time is added before orig, once per fixed step while the stick component reports
            // stuck. attached stays true once set even if the hook comes loose, and seconds counts
            // only the stuck steps.
            if (self.GetType() == typeof(FireHook) && Util.HasEffectiveAuthority(self.outer.networkIdentity)
                && grappleTimes.TryGetValue(self, out GrappleTime record)
                && record.stick && record.stick.stuck) {
                record.attached = true;
                record.seconds += Time.fixedDeltaTime;
            }
            orig(self);
        }

        private void GrappleExit(On.EntityStates.Loader.FireHook.orig_OnExit orig, FireHook self) {
            // The refund decision and the skill slot are read before orig ends the state. The
            // record is then removed whether or not a refund is given. Adding half the final
            // recharge interval to the stopwatch moves recharge forward by that much; for example,
            // a 5-second interval gains 2.5 seconds. There is no refund while stock is full.
            bool refund = self.GetType() == typeof(FireHook) && Util.HasEffectiveAuthority(self.outer.networkIdentity)
                && grappleTimes.TryGetValue(self, out GrappleTime record) && LoaderBalance.QuickGrapple(record.attached, record.seconds);
            GenericSkill slot = self.activatorSkillSlot;
            orig(self);
            grappleTimes.Remove(self);
            if (refund && slot && slot.stock < slot.maxStock) slot.rechargeStopwatch += slot.GetFinalRechargeInterval() * 0.5f;
        }

        private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token) {
            return (ChangeGroups.DescriptionEnabled("Loader", token) ? LoaderBalance.GetDescription(token) : null)
                ?? orig(self, token);
        }

        /// <summary>
        /// A mutable record per throw: stick stays null until a hook is referenced, and seconds
        /// counts only the steps spent stuck.
        /// </summary>
        private sealed class GrappleTime {
            internal ProjectileStickOnImpact stick;
            internal bool attached;
            internal float seconds;
        }
    }
}
