/*
 * Changes Bandit's Blast primary: raises the rifle SkillDef's stock when the skill catalog loads,
 * scales bloom, spread and radius, lets shots pass through characters, and limits how often a body
 * can fire through a per-body shot clock. RecordBlastShot creates and advances the clocks, and
 * CanFireBlast refuses execution while a body's clock is not ready. The crosshair hooks add two
 * pips to Bandit's reticle on Awake and recentre all six every LateUpdate, using the layout that
 * Awake stored. Dispose restores the stock, removes the hooks newest first and drops every shot
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Bandit2.Weapon;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace FendaRel
{
    internal sealed class BanditChanges : IDisposable
    {
        private readonly ManualLogSource log;
        private SkillDef rifleSkill;
        private int originalMaxStock;
        private readonly List<Action> cleanup = new List<Action>();
        /// <summary>
        /// Weak-keyed, so an entry disappears with its crosshair or body and is never what keeps
        /// either one alive.
        /// </summary>
        private readonly ConditionalWeakTable<CrosshairController, Transform[]> stockPipLayouts =
            new ConditionalWeakTable<CrosshairController, Transform[]>();
        /// <summary>
        /// Not readonly because Dispose swaps in an empty table.
        /// </summary>
        private ConditionalWeakTable<CharacterBody, BlastShotClock> shotClocks =
            new ConditionalWeakTable<CharacterBody, BlastShotClock>();

        internal BanditChanges(ManualLogSource log)
        {
            this.log = log;
        }

        internal void Enable()
        {
            try
            {
                if (ChangeGroups.Enabled("Bandit", "Primary"))
                    Add(delegate { On.RoR2.Skills.SkillCatalog.SetSkillDefs += SkillDefs; }, delegate { On.RoR2.Skills.SkillCatalog.SetSkillDefs -= SkillDefs; });
                if (ChangeGroups.Enabled("Bandit", "Primary"))
                    Add(delegate { On.EntityStates.Bandit2.Weapon.Bandit2FirePrimaryBase.OnEnter += ReduceBloom; }, delegate { On.EntityStates.Bandit2.Weapon.Bandit2FirePrimaryBase.OnEnter -= ReduceBloom; });
                if (ChangeGroups.Enabled("Bandit", "Primary"))
                    Add(delegate { On.RoR2.GenericSkill.CanExecute += CanFireBlast; }, delegate { On.RoR2.GenericSkill.CanExecute -= CanFireBlast; });
                if (ChangeGroups.Enabled("Bandit", "Primary"))
                    Add(delegate { On.EntityStates.GenericBulletBaseState.FireBullet += RecordBlastShot; }, delegate { On.EntityStates.GenericBulletBaseState.FireBullet -= RecordBlastShot; });
                if (ChangeGroups.Enabled("Bandit", "Primary"))
                    Add(delegate { On.EntityStates.Bandit2.Weapon.Bandit2FireRifle.ModifyBullet += ReduceSpread; }, delegate { On.EntityStates.Bandit2.Weapon.Bandit2FireRifle.ModifyBullet -= ReduceSpread; });
                if (ChangeGroups.Enabled("Bandit", "Primary"))
                    Add(delegate { On.RoR2.UI.CrosshairController.Awake += ExpandBanditStockDisplay; }, delegate { On.RoR2.UI.CrosshairController.Awake -= ExpandBanditStockDisplay; });
                if (ChangeGroups.Enabled("Bandit", "Primary"))
                    Add(delegate { On.RoR2.UI.CrosshairController.LateUpdate += CenterBanditStockPips; }, delegate { On.RoR2.UI.CrosshairController.LateUpdate -= CenterBanditStockPips; });
                // The description hook is installed unconditionally; Description checks each token
                // itself.
                Add(delegate { On.RoR2.Language.GetLocalizedStringByToken += Description; }, delegate { On.RoR2.Language.GetLocalizedStringByToken -= Description; });
                log.LogInfo("Bandit changes ENABLED: Blast has 6 rounds, a 0.3s minimum firing interval, 50% lower spread and bloom, 20% larger shot radius and enemy piercing.");
            }
            catch (Exception error)
            {
                // Dispose removes the hooks already installed, so a partial install does not stay
                // active.
                Dispose();
                log.LogError($"Could not enable the full Bandit patch; removed its hooks. {error}");
            }
        }

        private void Add(Action install, Action remove)
        {
            cleanup.Add(remove);
            install();
        }

        public void Dispose()
        {
            // Skipped when the catalog hook never captured the skill. The reference is nulled so
            // that a second Dispose leaves the stock alone.
            if (rifleSkill != null)
                rifleSkill.baseMaxStock = originalMaxStock;
            rifleSkill = null;

            for (int i = cleanup.Count - 1; i >= 0; i--)
            {
                try
                {
                    cleanup[i]();
                }
                catch (Exception error)
                {
                    log.LogError(error);
                }
            }
            cleanup.Clear();
            // A fresh table forgets every recorded shot time, so no body is still throttled
            // afterwards.
            shotClocks = new ConditionalWeakTable<CharacterBody, BlastShotClock>();
        }

        private void SkillDefs(On.RoR2.Skills.SkillCatalog.orig_SetSkillDefs orig, SkillDef[] skillDefs)
        {
            try
            {
                if (rifleSkill == null)
                {
                    // Array.Find returns null when no SkillDef has the token, and the check below
                    // turns that into a full Dispose.
                    SkillDef candidate = Array.Find(skillDefs,
                        skill => skill.skillNameToken == "BANDIT2_PRIMARY_ALT_NAME");
                    if (!candidate)
                        throw new InvalidOperationException("Bandit Blast's rifle SkillDef was not found.");
                    rifleSkill = candidate;
                    originalMaxStock = candidate.baseMaxStock;
                    // Changed before orig, so the catalog registers the raised stock.
                    candidate.baseMaxStock = BanditBalance.BlastBaseCharges;
                }
            }
            catch (Exception error)
            {
                Dispose();
                log.LogError($"Bandit stock patch failed; disabled Bandit changes. {error}");
            }
            orig(skillDefs);
        }

        private static void ReduceBloom(On.EntityStates.Bandit2.Weapon.Bandit2FirePrimaryBase.orig_OnEnter orig, EntityStates.Bandit2.Weapon.Bandit2FirePrimaryBase self)
        {
            // The exact type check leaves the other Bandit primaries and any subclasses unscaled.
            // Scaling before orig lets the original OnEnter use the reduced bloom.
            if (self.GetType() == typeof(EntityStates.Bandit2.Weapon.Bandit2FireRifle))
                self.spreadBloomValue *= BanditBalance.BlastBloomMultiplier;
            orig(self);
        }

        private bool CanFireBlast(On.RoR2.GenericSkill.orig_CanExecute orig, GenericSkill self)
        {
            CharacterBody body = self.characterBody;
            BlastShotClock clock;
            // Blocks only the rifle skill, and only for a body whose clock exists. That clock is
            // created on the body's first recorded shot, so the first shot always goes through.
            if (self.skillDef == rifleSkill && body && shotClocks.TryGetValue(body, out clock) && !clock.CanFire(Time.fixedTime))
                return false;
            return orig(self);
        }

        private void RecordBlastShot(On.EntityStates.GenericBulletBaseState.orig_FireBullet orig, EntityStates.GenericBulletBaseState self, Ray ray)
        {
            if (self.GetType() == typeof(EntityStates.Bandit2.Weapon.Bandit2FireRifle) && self.outer != null)
            {
                CharacterBody body = self.outer.GetComponent<CharacterBody>();
                // Only the instance with effective authority keeps a clock. Elsewhere the bullet
                // fires unthrottled.
                if (body != null && body.hasEffectiveAuthority)
                {
                    BlastShotClock clock = shotClocks.GetValue(body, _ => new BlastShotClock());
                    // A shot inside the interval is dropped entirely because orig is skipped. A
                    // shot that passes records the current fixed time before firing.
                    if (!clock.CanFire(Time.fixedTime))
                        return;
                    clock.RecordShot(Time.fixedTime);
                }
            }
            orig(self, ray);
        }

        private static void ReduceSpread(On.EntityStates.Bandit2.Weapon.Bandit2FireRifle.orig_ModifyBullet orig, EntityStates.Bandit2.Weapon.Bandit2FireRifle self, RoR2.BulletAttack attack)
        {
            // Runs after orig, so each scale multiplies whatever the original ModifyBullet set.
            orig(self, attack);
            attack.spreadPitchScale *= BanditBalance.BlastSpreadMultiplier;
            attack.spreadYawScale *= BanditBalance.BlastSpreadMultiplier;
            attack.radius *= BanditBalance.BlastRadiusMultiplier;
            // With only the world layer as stopper, the bullet continues through characters and
            // stops at terrain.
            attack.stopperMask = RoR2.LayerIndex.world.mask;
        }

        private void ExpandBanditStockDisplay(On.RoR2.UI.CrosshairController.orig_Awake orig, global::RoR2.UI.CrosshairController self)
        {
            orig(self);
            // Only Bandit's reticle is extended; other crosshairs are left untouched.
            if (!self || !self.name.StartsWith("Bandit2Crosshair", StringComparison.Ordinal))
                return;
            try
            {
                var displays = self.skillStockSpriteDisplays;
                int[] existing = new int[4];
                // Looks up the four existing stock pips by name, and any missing pip aborts the
                // extension.
                for (int stock = 1; stock <= 4; stock++)
                {
                    int index = Array.FindIndex(displays, display => display.target && display.target.name == $"Stock, {stock}");
                    if (index < 0) throw new InvalidOperationException($"Reticle stock pip {stock} was not found.");
                    existing[stock - 1] = index;
                }
                int center = Array.FindIndex(displays, display => display.target && display.target.name == "Center, Available");
                if (center < 0) throw new InvalidOperationException("Reticle center marker was not found.");
                int template = existing[3];
                for (int i = 0; i < displays.Length; i++)
                {
                    var entry = displays[i];
                    if (!entry.target) continue;
                    // Entries are structs, so each edited copy is written back. The edits land in
                    // the old array, and Array.Resize below copies them into the new one.
                    if (Array.IndexOf(existing, i) >= 0 || i == center) { entry.maximumStockCountToBeValid = -1; displays[i] = entry; }
                }
                var templateDisplay = displays[template];
                Transform parent = templateDisplay.target.transform.parent;
                // Array.Resize replaces the field with a longer copy while displays keeps the old
                // array, so the new entries go at indices displays.Length and displays.Length + 1.
                Array.Resize(ref self.skillStockSpriteDisplays, displays.Length + 2);
                for (int stock = 5; stock <= 6; stock++)
                {
                    // Each extra pip is a clone of pip 4 under the same parent. It starts inactive
                    // and counts as valid from its own stock number upward.
                    GameObject pip = UnityEngine.Object.Instantiate(templateDisplay.target, parent);
                    pip.name = $"Stock, {stock}";
                    pip.SetActive(false);
                    var copy = templateDisplay;
                    copy.target = pip;
                    copy.minimumStockCountToBeValid = stock;
                    copy.maximumStockCountToBeValid = -1;
                    self.skillStockSpriteDisplays[displays.Length + stock - 5] = copy;
                }

                var layout = new Transform[6];
                for (int stock = 1; stock <= 4; stock++) layout[stock - 1] = displays[existing[stock - 1]].target.transform;
                for (int stock = 5; stock <= 6; stock++) layout[stock - 1] = self.skillStockSpriteDisplays[displays.Length + stock - 5].target.transform;
                // The stored layout is the only thing that turns on recentring. If any step above
                // throws, no layout is stored and LateUpdate leaves this crosshair alone.
                stockPipLayouts.Add(self, layout);
            }
            catch (Exception error)
            {
                log.LogError($"Could not extend Bandit's Blast reticle to six stock pips. {error}");
            }
        }

        private void CenterBanditStockPips(On.RoR2.UI.CrosshairController.orig_LateUpdate orig, global::RoR2.UI.CrosshairController self)
        {
            orig(self);
            Transform[] layout;
            // Applies only to crosshairs that ExpandBanditStockDisplay extended, and only once
            // orig has run for this frame.
            if (!self || !stockPipLayouts.TryGetValue(self, out layout) || !self.hudElement)
                return;

            CharacterBody body = self.hudElement.targetCharacterBody;
            if (!body) return;
            var skills = body.skillLocator;
            if (!skills) return;
            GenericSkill primary = skills.primary;
            if (!primary) return;

            // Uses the primary's live maxStock, which GetStockPipX clamps to 1..6. With 4 stocks,
            // pips 0–3 land at -12..12, while the two extra pips are placed at 20 and 28.
            int maximumStock = primary.maxStock;
            for (int index = 0; index < layout.Length; index++)
            {
                if (!layout[index]) continue;
                Vector3 position = layout[index].localPosition;
                position.x = BanditBalance.GetStockPipX(index, maximumStock);
                layout[index].localPosition = position;
            }
        }

        private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token)
        {
            // Tokens that are not enabled or have no replacement text fall through to the game's
            // string.
            string changed = ChangeGroups.DescriptionEnabled("Bandit", token) ? BanditBalance.GetDescription(token) : null;
            return changed ?? orig(self, token);
        }
    }
}
