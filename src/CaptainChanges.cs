/*
 * Rebalances three Captain skills by hooking game methods and events, and puts back every hook it
 * installed when it is disposed. CaptainBalance holds the pure numbers, the ward-name check and
 * the replacement skill texts, and CaptainChanges installs the hooks that use them. Enable
 * installs each hook through Add, which records the matching removal, and Dispose runs those
 * removals in reverse. The orbital hooks clear the current scene's orbital block only for the
 * length of one original call. The Healing Beacon hook notes which allies are already full before
 * the original heal runs, then gives those allies barrier afterwards.
 */
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace FendaRel
{
    /// <summary>
    /// Keeps Captain's tazer shocking behavior while giving enemies that cannot
    /// be shocked a five-second 50% Slow. The Healing Beacon grants allies already
    /// at full health each healing tick as barrier, up to 20% maximum health;
    /// existing barrier is otherwise untouched.
    ///
    /// The orbital abilities of the Safe Travels stay available in hidden realms.
    /// </summary>
    internal static class CaptainBalance
    {
        /// <summary>
        /// Share of an ally's full health that the barrier from GetBarrierGrant may fill, counting
        /// barrier the ally already has.
        /// </summary>
        internal const float HealingBeaconBarrierFraction = 0.2f;
        /// <summary>
        /// Seconds the Slow50 buff lasts when TaserSlow applies it.
        /// </summary>
        internal const float TaserSlowDuration = 5f;

        internal static bool IsHealingWardName(string name)
        {
            // Unity appends "(Clone)" to instantiated objects, so both the prefab name and a
            // spawned copy's name match.
            return name == "CaptainHealingWard" || name == "CaptainHealingWard(Clone)";
        }

        /// <summary>
        /// Returns the barrier to add for one tick: the tick, clamped to zero or more, but no more
        /// than the room left under the cap. With fullHealth 500 the cap is 100; at barrier 30 the
        /// room is 70, so a tick of 50 gives 50 and a tick of 90 gives 70. At barrier 120 the room
        /// is clamped to 0, so nothing is granted.
        /// </summary>
        internal static float GetBarrierGrant(float currentBarrier, float fullHealth, float healingTick)
        {
            float barrierCap = Math.Max(0f, fullHealth * HealingBeaconBarrierFraction - currentBarrier);
            return Math.Min(Math.Max(0f, healingTick), barrierCap);
        }

        internal static string GetDescription(string token)
        {
            // Only these five tokens get replacement text. Any other token returns null, so the
            // caller falls back to the game's own string.
            switch (token)
            {
                case "CAPTAIN_SECONDARY_DESCRIPTION":
                    return
                        "<style=cIsDamage>Shocking</style>. Fire a fast tazer that deals " +
                        "<style=cIsDamage>100% damage</style>. Travels farther if bounced. " +
                        "<color=#C586FF><b>Enemies that cannot be shocked are slowed by " +
                        "50% for 5 seconds instead.</b></color>";

                case "CAPTAIN_SUPPLY_HEAL_DESCRIPTION":
                    return
                        "<style=cIsHealing>Heal</style> all nearby allies for " +
                        "<style=cIsHealing>10%</style> of their <style=cIsHealing>maximum health</style> every second. <color=#C586FF><b>Allies already at full combined health instead gain each healing tick as barrier, up to 20% maximum health. Existing barrier is never removed.</b></color>";

                case "CAPTAIN_UTILITY_DESCRIPTION":
                    return
                        "<style=cIsDamage>Stunning</style>. Request up to <style=cIsDamage>3</style> Orbital Probes from the " +
                        "<style=cIsDamage>UES Safe Travels</style>. Each probe deals " +
                        "<style=cIsDamage>1000% damage</style>. <color=#C586FF><b>Available in hidden realms.</b></color>";

                case "CAPTAIN_UTILITY_ALT1_DESCRIPTION":
                    return
                        "<style=cIsDamage>Stunning</style>. Request a <style=cIsDamage>kinetic strike</style> from the " +
                        "<style=cIsDamage>UES Safe Travels</style>. After <style=cIsUtility>20 seconds</style>, it deals " +
                        "<style=cIsDamage>40,000% damage</style> to ALL characters. <color=#C586FF><b>Available in hidden realms.</b></color>";

                case "CAPTAIN_SPECIAL_DESCRIPTION":
                    return
                        "Request a <style=cIsUtility>permanent</style> Supply Beacon. Can only be requested " +
                        "<style=cIsUtility>twice per stage</style>. <color=#C586FF><b>Available in hidden realms.</b></color>";

                default:
                    return null;
            }
        }
    }

    internal sealed class CaptainChanges : IDisposable
    {
        private readonly BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// Removal actions in install order. Dispose runs them backwards and then empties the list.
        /// </summary>
        private readonly System.Collections.Generic.List<Action> cleanup = new System.Collections.Generic.List<Action>();

        internal CaptainChanges(BepInEx.Logging.ManualLogSource log)
        {
            this.log = log;
        }

        internal void Enable()
        {
            try
            {
                // The taser event is added only when its group is on. The orbital hooks below are
                // always added and check the Special or Utility group per slot on each call.
                if (ChangeGroups.Enabled("Captain", "Secondary"))
                    Add(delegate { GlobalEventManager.onServerDamageDealt += TaserSlow; }, delegate { GlobalEventManager.onServerDamageDealt -= TaserSlow; });
                Add(delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.GetCurrentIcon += OrbitalIcon; }, delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.GetCurrentIcon -= OrbitalIcon; });
                Add(delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.GetCurrentNameToken += OrbitalName; }, delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.GetCurrentNameToken -= OrbitalName; });
                Add(delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.GetCurrentDescriptionToken += OrbitalDescription; }, delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.GetCurrentDescriptionToken -= OrbitalDescription; });
                Add(delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.CanExecute += OrbitalCanExecute; }, delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.CanExecute -= OrbitalCanExecute; });
                Add(delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.IsReady += OrbitalIsReady; }, delegate { On.RoR2.Skills.CaptainOrbitalSkillDef.IsReady -= OrbitalIsReady; });

                if (ChangeGroups.Enabled("Captain", "Special"))
                    Add(delegate { On.RoR2.HealingWard.HealOccupants += HealingBeacon; }, delegate { On.RoR2.HealingWard.HealOccupants -= HealingBeacon; });

                Add(delegate { On.RoR2.Language.GetLocalizedStringByToken += Description; }, delegate { On.RoR2.Language.GetLocalizedStringByToken -= Description; });
                log.LogInfo("Captain changes ENABLED: taser slows shock-immune enemies by 50% for 5s; orbital Utility/Special " +
                            "available in hidden realms; Healing Beacon converts full-health ticks into barrier up to 20% maximum health.");
            }
            catch (Exception error)
            {
                // Takes out whatever hooks were added before the failure, so the patch is never
                // left half applied.
                Dispose();
                log.LogError($"Could not enable the full Captain patch; removed its hooks. {error}");
            }
        }

        private void Add(Action install, Action remove)
        {
            // The removal is recorded before install runs, so cleanup also covers a hook whose
            // install throws partway through.
            cleanup.Add(remove);
            install();
        }

        public void Dispose()
        {
            // Runs in reverse install order. A failing removal is logged and the loop moves on to
            // the rest.
            for (int i = cleanup.Count - 1; i >= 0; i--)
            {
                try
                {
                    cleanup[i]();
                }
                catch (Exception error)
                {
                    log.LogError($"Captain hook cleanup failed: {error}");
                }
            }
            // Emptying the list makes a second Dispose do nothing.
            cleanup.Clear();
        }

        // In scenes that block orbital skills, the block is lifted only while
        // the hooked orbital call runs, and only for the enabled slot.
        private static bool OrbitalEnabled(GenericSkill slot)
        {
            // A slot that is the body's special slot is checked under "Special", and any other
            // slot under "Utility". A missing slot, body or skill locator disables the bypass.
            return slot && slot.characterBody && slot.characterBody.skillLocator &&
                   ChangeGroups.Enabled("Captain", slot == slot.characterBody.skillLocator.special ? "Special" : "Utility");
        }

        private static T WithoutOrbitalBlock<T>(GenericSkill slot, Func<T> action)
        {
            SceneDef scene = SceneCatalog.mostRecentSceneDef;
            // The block is only touched when it is set, so the finally below puts back the value
            // it actually had.
            if (!OrbitalEnabled(slot) || !scene || !scene.blockOrbitalSkills)
                return action();
            try
            {
                scene.blockOrbitalSkills = false;
                return action();
            }
            finally
            {
                // Runs even if the original call throws, so the scene keeps blocking orbital
                // skills outside the hooked call.
                scene.blockOrbitalSkills = true;
            }
        }

        private static Sprite OrbitalIcon(On.RoR2.Skills.CaptainOrbitalSkillDef.orig_GetCurrentIcon orig, CaptainOrbitalSkillDef self, GenericSkill slot)
        {
            return WithoutOrbitalBlock(slot, () => orig(self, slot));
        }

        private static string OrbitalName(On.RoR2.Skills.CaptainOrbitalSkillDef.orig_GetCurrentNameToken orig, CaptainOrbitalSkillDef self, GenericSkill slot)
        {
            return WithoutOrbitalBlock(slot, () => orig(self, slot));
        }

        private static string OrbitalDescription(On.RoR2.Skills.CaptainOrbitalSkillDef.orig_GetCurrentDescriptionToken orig, CaptainOrbitalSkillDef self, GenericSkill slot)
        {
            return WithoutOrbitalBlock(slot, () => orig(self, slot));
        }

        private static bool OrbitalCanExecute(On.RoR2.Skills.CaptainOrbitalSkillDef.orig_CanExecute orig, CaptainOrbitalSkillDef self, GenericSkill slot)
        {
            return WithoutOrbitalBlock(slot, () => orig(self, slot));
        }

        private static bool OrbitalIsReady(On.RoR2.Skills.CaptainOrbitalSkillDef.orig_IsReady orig, CaptainOrbitalSkillDef self, GenericSkill slot)
        {
            return WithoutOrbitalBlock(slot, () => orig(self, slot));
        }

        private static bool IsCaptainHealingBeacon(HealingWard ward)
        {
            return CaptainBalance.IsHealingWardName(ward.gameObject.name);
        }

        private static void TaserSlow(DamageReport report)
        {
            // Runs only on the server, and only for a hit that was not rejected, on a living
            // victim, between different teams.
            if (!UnityEngine.Networking.NetworkServer.active || !report.attackerBody || !report.victimBody || !report.victim.alive ||
                report.damageInfo.rejected || report.attackerTeamIndex == report.victimTeamIndex)
                return;

            DamageInfo info = report.damageInfo;
            // Requires Captain's secondary damage that carries Shock5s and comes from a direct
            // hit. A damage-over-time tick, a hit with no proc coefficient, or a hit that is part
            // of a proc chain is ignored.
            if (report.attackerBody.baseNameToken != "CAPTAIN_BODY_NAME" || info.damageType.damageSource != DamageSource.Secondary ||
                (info.damageType.damageType & DamageType.Shock5s) == 0 || info.dotIndex != DotController.DotIndex.None ||
                info.procCoefficient <= 0f || !info.procChainMask.Equals(default(ProcChainMask)))
                return;

            SetStateOnHurt shocking = report.victimBody.GetComponent<SetStateOnHurt>();
            // A victim whose SetStateOnHurt can be stunned and has a target state machine counts
            // as shockable, so it keeps the normal shock and gets no slow.
            if (shocking && shocking.canBeStunned && shocking.targetStateMachine)
                return;

            // Any victim that fails that check is treated as shock-immune and gets the slow
            // instead.
            report.victimBody.AddTimedBuff(RoR2Content.Buffs.Slow50, CaptainBalance.TaserSlowDuration);
        }

        private static void HealingBeacon(On.RoR2.HealingWard.orig_HealOccupants orig, HealingWard self)
        {
            // Wards other than Captain's, and all clients, run the original heal unchanged.
            if (!UnityEngine.Networking.NetworkServer.active || !IsCaptainHealingBeacon(self))
            {
                orig(self);
                return;
            }

            // Built before the original heal runs. Afterwards, healed allies would also read as
            // full, so this captures only allies that were full beforehand.
            var fullAllies = new System.Collections.Generic.List<HealthComponent>();
            TeamFilter filter = self.GetComponent<TeamFilter>();
            if (filter)
            {
                // Squared distances are compared, so no square root is needed for each member.
                float radiusSquared = self.radius * self.radius;
                Vector3 center = self.transform.position;
                foreach (TeamComponent teamMember in TeamComponent.GetTeamMembers(filter.teamIndex))
                {
                    // Team members without a HealthComponent, dead ones, and ones outside the
                    // radius are skipped.
                    HealthComponent ally = teamMember ? teamMember.GetComponent<HealthComponent>() : null;
                    if (!ally || !ally.alive || (teamMember.transform.position - center).sqrMagnitude > radiusSquared)
                        continue;
                    if (ally.combinedHealth >= ally.fullCombinedHealth)
                        fullAllies.Add(ally);
                }
            }

            orig(self);

            foreach (HealthComponent ally in fullAllies)
            {
                // An ally can die or be destroyed during the original heal, so each one is checked
                // again.
                if (!ally || !ally.alive)
                    continue;
                // Recomputes the heal this ward would give. With healPoints 0, healFraction 0.1
                // and fullHealth 500, the tick is 50.
                float tick = self.healPoints + ally.fullHealth * self.healFraction;
                float barrier = CaptainBalance.GetBarrierGrant(ally.barrier, ally.fullHealth, tick);
                // A zero grant, meaning the ally is already at the cap, adds no barrier.
                if (barrier > 0f)
                    ally.AddBarrier(barrier);
            }
        }

        private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token)
        {
            // Replacement text is used only when its change group is enabled and the token is one
            // of the five. Otherwise the original lookup runs.
            string changed = ChangeGroups.DescriptionEnabled("Captain", token) ? CaptainBalance.GetDescription(token) : null;
            return changed ?? orig(self, token);
        }
    }
}
