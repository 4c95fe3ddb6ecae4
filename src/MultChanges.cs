/*
 * Installs hooks on the skill, body and projectile catalog setters that patch the Scrap Launcher
 * skill, the ToolbotBody prefab and the grenade launcher projectile before each catalog receives
 * its array, saving each original value first. The patches only land if Enable runs before those
 * catalogs are set. A server-side death handler grants Regenerative on Power Saw kills, and a
 * localization hook swaps descriptions. Every hook's removal goes into a shared list, so Dispose
 * or Fail can put back the saved values and remove every hook.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaRel
{
    // MUL-T: base acceleration 60, a falloff-free Scrap Launcher that restocks
    // with attack speed, and Power Saw kills grant 0.5s of Regenerative.
    internal sealed class MultChanges : IDisposable
    {
        private readonly ManualLogSource log;

        // original values, restored on Dispose
        private ProjectileExplosion scrapExplosion;
        private BlastAttack.FalloffModel originalScrapFalloff;
        /// <summary>
        /// These references also mark a patch as done: each catalog hook patches only while its
        /// reference is unset, so a second catalog call cannot overwrite a saved original with an
        /// already patched value.
        /// </summary>
        private CharacterBody multBody;
        private float originalAcceleration;
        private SkillDef scrapSkill;
        private bool originalAttackSpeedRestock;
        private float originalRestockMultiplier;
        /// <summary>
        /// Removal actions in install order; Dispose runs them newest first.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();

        internal MultChanges(ManualLogSource log) { this.log = log; }

        internal void Enable()
        {
            try
            {
                if (ChangeGroups.Enabled("MUL-T", "Primary"))
                    Add(() => On.RoR2.Skills.SkillCatalog.SetSkillDefs += Skills,
                        () => On.RoR2.Skills.SkillCatalog.SetSkillDefs -= Skills);

                if (ChangeGroups.Enabled("MUL-T", "Stats"))
                    Add(() => On.RoR2.BodyCatalog.SetBodyPrefabs += Bodies,
                        () => On.RoR2.BodyCatalog.SetBodyPrefabs -= Bodies);

                if (ChangeGroups.Enabled("MUL-T", "Primary"))
                    Add(() => On.RoR2.ProjectileCatalog.SetProjectilePrefabs += Projectiles,
                        () => On.RoR2.ProjectileCatalog.SetProjectilePrefabs -= Projectiles);

                if (ChangeGroups.Enabled("MUL-T", "Primary"))
                    Add(() => GlobalEventManager.onCharacterDeathServer += SawKill,
                        () => GlobalEventManager.onCharacterDeathServer -= SawKill);

                // descriptions are the one hook that is always installed: it
                // behaves as the vanilla target whenever no MUL-T group is on
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description,
                    () => On.RoR2.Language.GetLocalizedStringByToken -= Description);

                log.LogInfo("MUL-T changes ENABLED: acceleration 60; Scrap Launcher has no blast falloff and reloads with attack speed; Power-Saw kills grant 0.5s Regenerative.");
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// The removal is queued before installing, so an install that throws still leaves its
        /// removal for Dispose to run.
        /// </summary>
        private void Add(Action install, Action remove)
        {
            cleanup.Add(remove);
            install();
        }

        /// <summary>
        /// Dispose restores all saved values and removes all hooks, so one failing patch undoes
        /// every MUL-T change, not just its own.
        /// </summary>
        private void Fail(Exception error)
        {
            Dispose();
            log.LogError($"MUL-T setup failed; restored its values and removed its hooks. {error}");
        }

        /// <summary>
        /// A value is restored only if its object was captured, and references are cleared
        /// afterwards. A second call finds nothing left to restore and an empty list, so it does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (scrapSkill)
            {
                scrapSkill.attackSpeedBuffsRestockSpeed = originalAttackSpeedRestock;
                scrapSkill.attackSpeedBuffsRestockSpeed_Multiplier = originalRestockMultiplier;
            }
            scrapSkill = null;
            if (multBody) multBody.baseAcceleration = originalAcceleration;
            multBody = null;
            if (scrapExplosion) scrapExplosion.falloffModel = originalScrapFalloff;
            scrapExplosion = null;

            for (var i = cleanup.Count - 1; i >= 0; i--)
            {
                // A failing removal is logged and the loop goes on, so one bad hook cannot keep
                // the others installed.
                try { cleanup[i](); }
                catch (Exception error) { log.LogError($"MUL-T hook cleanup failed: {error}"); }
            }
            cleanup.Clear();
        }

        /// <summary>
        /// The SkillDef is edited before orig, so the catalog registers it already patched. With
        /// the flag on and the multiplier at 1, attack speed fully speeds up restocking.
        /// </summary>
        private void Skills(On.RoR2.Skills.SkillCatalog.orig_SetSkillDefs orig, SkillDef[] skills)
        {
            try
            {
                if (!scrapSkill)
                {
                    // Single throws if no skill or more than one skill has this token, which sends
                    // control to Fail.
                    var skill = skills.Single(s => s.skillNameToken == "TOOLBOT_PRIMARY_ALT2_NAME");
                    originalAttackSpeedRestock = skill.attackSpeedBuffsRestockSpeed;
                    originalRestockMultiplier = skill.attackSpeedBuffsRestockSpeed_Multiplier;
                    scrapSkill = skill;
                    skill.attackSpeedBuffsRestockSpeed = true;
                    skill.attackSpeedBuffsRestockSpeed_Multiplier = 1f;
                }
            }
            catch (Exception error) { Fail(error); }
            // Outside the try, so the catalog still gets its array even when patching failed.
            orig(skills);
        }

        private void Bodies(On.RoR2.BodyCatalog.orig_SetBodyPrefabs orig, GameObject[] prefabs)
        {
            try
            {
                if (!multBody)
                {
                    // Single throws on zero or duplicate names; a prefab without CharacterBody
                    // yields null, which the next line turns into an exception.
                    var body = prefabs.Single(p => p.name == "ToolbotBody").GetComponent<CharacterBody>();
                    if (!body) throw new InvalidOperationException("MUL-T's body prefab was not found.");
                    originalAcceleration = body.baseAcceleration;
                    multBody = body;
                    body.baseAcceleration = MultBalance.BaseAcceleration;
                }
            }
            catch (Exception error) { Fail(error); }
            orig(prefabs);
        }

        private void Projectiles(On.RoR2.ProjectileCatalog.orig_SetProjectilePrefabs orig, GameObject[] prefabs)
        {
            try
            {
                if (!scrapExplosion)
                {
                    var explosion = prefabs.Single(p => p.name == "ToolbotGrenadeLauncherProjectile")
                        .GetComponent<ProjectileImpactExplosion>();
                    // A missing component or a non-positive radius is treated as a changed prefab
                    // and aborts through Fail, leaving falloff unchanged.
                    if (!explosion || explosion.blastRadius <= 0f)
                        throw new InvalidOperationException("Scrap Launcher's explosion prefab layout changed.");
                    scrapExplosion = explosion;
                    originalScrapFalloff = explosion.falloffModel;
                    explosion.falloffModel = BlastAttack.FalloffModel.None;
                }
            }
            catch (Exception error) { Fail(error); }
            orig(prefabs);
        }

        /// <summary>
        /// Static and server-only; kills with a missing body, a same-team victim or rejected damage
        /// are ignored.
        /// </summary>
        private static void SawKill(DamageReport report)
        {
            if (!NetworkServer.active || !report.attackerBody || !report.victimBody ||
                report.attackerTeamIndex == report.victimTeamIndex || report.damageInfo.rejected) return;

            // Only direct hits by MUL-T himself count (no DoT, no proc chain),
            // from the primary or secondary slot while it holds the Power Saw.
            var attacker = report.attackerBody;
            var info = report.damageInfo;
            // The inflictor must be MUL-T's own body object, so a hit carried by a projectile or
            // another object does not count.
            if (attacker.baseNameToken != "TOOLBOT_BODY_NAME" || info.inflictor != attacker.gameObject ||
                info.dotIndex != DotController.DotIndex.None || !info.procChainMask.Equals(default(ProcChainMask)))
                return;

            var skills = attacker.skillLocator;
            if (!skills) return;
            // The damage source picks the slot to inspect; any other source gives null and no
            // buff. For example, a kill with DamageSource.Secondary while the secondary slot holds
            // the Power Saw grants the buff.
            var fired = info.damageType.damageSource == DamageSource.Primary ? skills.primary :
                        info.damageType.damageSource == DamageSource.Secondary ? skills.secondary : null;
            if (fired && fired.skillDef && fired.skillDef.skillNameToken == "TOOLBOT_PRIMARY_ALT3_NAME")
                attacker.AddTimedBuff(RoR2.RoR2Content.Buffs.CrocoRegen, MultBalance.PowerSawRegenDuration);
        }

        private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            // GetDescription returns null for tokens it does not change, so those fall through to
            // orig along with disabled groups.
            var changed = ChangeGroups.DescriptionEnabled("MUL-T", token) ? MultBalance.GetDescription(token) : null;
            return changed ?? orig(self, token);
        }
    }
}
