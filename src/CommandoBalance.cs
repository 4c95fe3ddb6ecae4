/*
 * Rebalances Commando skills through MonoMod hooks. Two IL hooks rewrite constants inside
 * FireBarrage, and On hooks adjust Phase Round, Phase Blast, the dodge state and grenade
 * collisions after the original methods run. A language hook swaps in new skill descriptions.
 * CommandoBalance holds the numbers, the description texts and the IL rewriting helper.
 * CommandoChanges installs the hooks in Enable and records a matching removal for each in a shared
 * cleanup list. Dispose walks that list backwards, and Enable calls it itself when any install
 * throws, so it does not keep a partial set of hooks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using FieldReference = Mono.Cecil.FieldReference;

namespace FendaRel
{
    /// <summary>
    /// Holds the tuning values and description strings that the hooks read, plus the IL helper that
    /// the two barrage hooks call.
    /// </summary>
    internal static class CommandoBalance
    {
        /// <summary>
        /// 0.8 × 4 gives 3.2. ModifyPhaseRound multiplies this by the body's damage stat, which
        /// matches the 320% in the description.
        /// </summary>
        internal const float PhaseRoundDamage = 0.800f * 4f;
        /// <summary>
        /// 0.2 × 4 gives 0.8. This is passed as the per-pierce increment for the FMJRamping
        /// projectile and matches the 80% in the text.
        /// </summary>
        internal const float PhaseRoundPierceBonus = 0.2f * 4f;
        /// <summary>
        /// Proc coefficient written onto every bullet attack that Phase Blast configures.
        /// </summary>
        internal const float PhaseBlastProc = 0.7f;
        /// <summary>
        /// Seconds of the ArmorBoost buff granted when a plain dodge begins.
        /// </summary>
        internal const float DiveArmorDuration = 0.5f;
        /// <summary>
        /// Integer constant that replaces the read of FireBarrage.baseBulletCount in OnEnter.
        /// </summary>
        internal const int BarrageBaseShots = 8;
        /// <summary>
        /// Float constant that replaces the read of FireBarrage.damageCoefficient in FireBullet.
        /// </summary>
        internal const float BarrageDamage = 1.15f;

        /// <summary>
        /// Factor applied to the grenade's velocity after it touches an enemy body, so 20 m/s
        /// becomes 10 m/s.
        /// </summary>
        internal const float GrenadeEnemyBounceSpeedMultiplier = 0.5f;

        /// <summary>
        /// Prefab names compared against ProjectileCatalog entries to tell which projectile a
        /// controller belongs to.
        /// </summary>
        internal const string PhaseRoundProjectile = "FMJRamping";
        internal const string GrenadeProjectile = "CommandoGrenadeProjectile";

        /// <summary>
        /// Section, key and help text of the single setting for the whole Commando group. The text
        /// says a restart is needed.
        /// </summary>
        internal const string ConfigSection = "Commando";
        internal const string ConfigKey = "EnableCommandoChanges";
        internal const string ConfigDescription =
            "Enable all Commando balance changes and their descriptions. " +
            "False leaves every Commando ability unchanged by this mod. " +
            "Restart the game after changing this setting.";

        /// <summary>
        /// Returns replacement text for five Commando skill tokens. Any other token gives null, so
        /// the Description hook falls back to the game's own string.
        /// </summary>
        internal static string GetDescription(string token)
        {
            switch (token)
            {
                case "COMMANDO_SECONDARY_DESCRIPTION":
                    return "Fire a <style=cIsDamage>piercing</style> bullet for " +
                        "<style=cIsDamage><color=#C586FF><b>320%</b></color> damage</style>. " +
                        "Deals <style=cIsDamage><color=#C586FF><b>80%</b></color></style> more " +
                        "damage every time it passes through an enemy.";

                case "COMMANDO_SECONDARY_ALT1_DESCRIPTION":
                    return "Fire two close-range blasts that deal <style=cIsDamage>" +
                        "8x200% damage</style> total. <color=#C586FF><b>Each pellet has a " +
                        "0.7 proc coefficient.</b></color>";

                case "COMMANDO_UTILITY_DESCRIPTION":
                    return "<style=cIsUtility>Roll</style> a short distance. " +
                        "<color=#C586FF><b>Gain 200 armor for 0.5 seconds.</b></color>";

                case "COMMANDO_SPECIAL_DESCRIPTION":
                    return "<style=cIsDamage>Stunning</style>. Fire repeatedly for " +
                        "<style=cIsDamage><color=#C586FF><b>115%</b></color> damage</style> per " +
                        "bullet. The number of shots increases with attack speed. " +
                        "<color=#C586FF><b>Fires 8 shots at base attack speed.</b></color>";

                case "COMMANDO_SPECIAL_ALT1_DESCRIPTION":
                    return "Throw a grenade that explodes for <style=cIsDamage>700% damage" +
                        "</style>. Can hold up to 2. <color=#C586FF><b>Bounces off enemies " +
                        "with 50% less speed.</b></color>";

                default:
                    return null;
            }
        }

        /// <summary>
        /// After this rewrite, OnEnter loads a constant 8 where it read baseBulletCount, so the
        /// value no longer comes from that field.
        /// </summary>
        internal static void PatchBarrageShots(MethodBody body)
        {
            ReplaceStaticField(body, "EntityStates.Commando.CommandoWeapon.FireBarrage",
                "baseBulletCount", OpCodes.Ldc_I4, BarrageBaseShots);
        }

        internal static void PatchBarrageDamage(MethodBody body)
        {
            ReplaceStaticField(body, "EntityStates.Commando.CommandoWeapon.FireBarrage",
                "damageCoefficient", OpCodes.Ldc_R4, BarrageDamage);
        }

        /// <summary>
        /// Finds every ldsfld of the named static field. Only when exactly one exists does it turn
        /// that instruction in place into the given constant load. Zero or several matches throw
        /// before anything changes, so an unexpected method layout leaves the method untouched.
        /// </summary>
        private static void ReplaceStaticField(MethodBody body, string type,
            string name, OpCode opcode, object value)
        {
            Instruction target = null;
            int count = 0;
            foreach (Instruction instruction in body.Instructions)
            {
                if (instruction.OpCode != OpCodes.Ldsfld)
                {
                    continue;
                }
                FieldReference field = instruction.Operand as FieldReference;
                // Matches on both the declaring type's full name and the field name, so a
                // same-named field on another type is ignored.
                if (field != null && field.DeclaringType.FullName == type &&
                    field.Name == name)
                {
                    target = instruction;
                    count++;
                }
            }
            if (count != 1 || target == null)
            {
                throw new InvalidOperationException(
                    $"Expected one {type}.{name} read, found {count}. " +
                    "No changes applied to this method.");
            }
            // The existing instruction object is edited rather than replaced, so any branch that
            // targets it still lands on it.
            target.OpCode = opcode;
            target.Operand = value;
        }
    }

    /// <summary>
    /// Owns the Commando hooks for one enable and dispose cycle. Each installed hook is paired with
    /// a removal kept in cleanup.
    /// </summary>
    internal sealed class CommandoChanges : IDisposable
    {
        private readonly ManualLogSource log;
        /// <summary>
        /// Removal actions in install order. Dispose runs them last to first.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();

        internal CommandoChanges(ManualLogSource log) { this.log = log; }

        internal void Enable()
        {
            try
            {
                // Each gameplay hook is installed only when ChangeGroups.Enabled returns true for
                // Commando and the named slot. The grenade collision hook is tied to the Special
                // slot.
                if (ChangeGroups.Enabled("Commando", "Special"))
                {
                    Add(() => IL.EntityStates.Commando.CommandoWeapon
                        .FireBarrage.OnEnter += PatchBarrageShots,
                        () => IL.EntityStates.Commando.CommandoWeapon
                        .FireBarrage.OnEnter -= PatchBarrageShots);
                }
                if (ChangeGroups.Enabled("Commando", "Special"))
                {
                    Add(() => IL.EntityStates.Commando.CommandoWeapon
                        .FireBarrage.FireBullet += PatchBarrageDamage,
                        () => IL.EntityStates.Commando.CommandoWeapon
                        .FireBarrage.FireBullet -= PatchBarrageDamage);
                }
                if (ChangeGroups.Enabled("Commando", "Secondary"))
                {
                    Add(() => On.EntityStates.Commando.CommandoWeapon
                        .FireFMJ.ModifyProjectileInfo += ModifyPhaseRound,
                        () => On.EntityStates.Commando.CommandoWeapon
                        .FireFMJ.ModifyProjectileInfo -= ModifyPhaseRound);
                }
                if (ChangeGroups.Enabled("Commando", "Secondary"))
                {
                    Add(() => On.RoR2.Projectile.ProjectileOverlapAttack
                        .AddToDamageCoefficient += ModifyPhaseRoundPierce,
                        () => On.RoR2.Projectile.ProjectileOverlapAttack
                        .AddToDamageCoefficient -= ModifyPhaseRoundPierce);
                }
                if (ChangeGroups.Enabled("Commando", "Secondary"))
                {
                    Add(() => On.EntityStates.Commando.CommandoWeapon
                        .FireShotgunBlast.ModifyBulletAttack += ModifyPhaseBlast,
                        () => On.EntityStates.Commando.CommandoWeapon
                        .FireShotgunBlast.ModifyBulletAttack -= ModifyPhaseBlast);
                }
                if (ChangeGroups.Enabled("Commando", "Utility"))
                {
                    Add(() => On.EntityStates.Commando.DodgeState.OnEnter +=
                        BeginTacticalDive, () => On.EntityStates.Commando
                        .DodgeState.OnEnter -= BeginTacticalDive);
                }
                if (ChangeGroups.Enabled("Commando", "Special"))
                {
                    Add(() => On.RoR2.Projectile.ProjectileController
                        .OnCollisionEnter += GrenadeCollision,
                        () => On.RoR2.Projectile.ProjectileController
                        .OnCollisionEnter -= GrenadeCollision);
                }

                // Added without any slot check. Filtering per token happens inside Description
                // through DescriptionEnabled.
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description,
                    () => On.RoR2.Language.GetLocalizedStringByToken -= Description);

                log.LogInfo("Commando changes ENABLED: Phase Round 320%/+80%, " +
                    "Phase Blast proc 0.7, Dive +200 armor/0.5s, Suppressive Fire " +
                    "8x115%, enemy grenade bounce speed -50%. Double Tap is vanilla.");
            }
            catch (Exception exception)
            {
                // Removes every hook registered before the failure, rather than keeping a partial
                // set.
                Dispose();
                log.LogError($"Could not enable the full Commando patch; removed its hooks. {exception}");
            }
        }

        /// <summary>
        /// The removal is recorded before install runs, so a hook whose install throws still gets
        /// its removal attempted by Dispose.
        /// </summary>
        private void Add(Action install, Action remove)
        {
            cleanup.Add(remove);
            install();
        }

        public void Dispose()
        {
            // Runs removals in reverse install order. Each one is caught separately, so a failing
            // removal does not stop the rest.
            for (int index = cleanup.Count - 1; index >= 0; index--)
            {
                try
                {
                    cleanup[index]();
                }
                catch (Exception exception)
                {
                    log.LogError($"Commando hook cleanup failed: {exception}");
                }
            }
            // Clearing the list makes a second Dispose call do nothing.
            cleanup.Clear();
        }

        /// <summary>
        /// Thin adapters that hand the hooked method body to CommandoBalance. Its exceptions leave
        /// the hook, and Enable's catch handles any that surface during install.
        /// </summary>
        private static void PatchBarrageShots(MonoMod.Cil.ILContext il)
        {
            CommandoBalance.PatchBarrageShots(il.Body);
        }

        private static void PatchBarrageDamage(MonoMod.Cil.ILContext il)
        {
            CommandoBalance.PatchBarrageDamage(il.Body);
        }

        /// <summary>
        /// Lets the original fill in the projectile info, then overwrites its damage with the
        /// body's damage times 3.2. For example, a body damage of 12 gives 38.4. If the state's
        /// object has no CharacterBody, the original damage stays.
        /// </summary>
        private static void ModifyPhaseRound(
            On.EntityStates.Commando.CommandoWeapon.FireFMJ.orig_ModifyProjectileInfo orig,
            EntityStates.Commando.CommandoWeapon.FireFMJ self,
            ref FireProjectileInfo info)
        {
            orig(self, ref info);
            RoR2.CharacterBody body = self.outer.GetComponent<RoR2.CharacterBody>();
            if (body)
            {
                info.damage = body.damage * CommandoBalance.PhaseRoundDamage;
            }
        }

        /// <summary>
        /// True only for a live controller with a non-negative catalog index whose catalog prefab
        /// has exactly the given name. Negative indices are rejected before the lookup.
        /// </summary>
        private static bool IsProjectile(RoR2.Projectile.ProjectileController controller,
            string prefabName)
        {
            if (!controller || controller.catalogIndex < 0)
            {
                return false;
            }
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(controller.catalogIndex);
            return prefab && prefab.name == prefabName;
        }

        /// <summary>
        /// Swaps the increment passed to AddToDamageCoefficient for 0.8, but only on Phase Round
        /// projectiles. Other overlap attacks forward their own value unchanged, and the original
        /// still applies whichever value it receives.
        /// </summary>
        private static void ModifyPhaseRoundPierce(
            On.RoR2.Projectile.ProjectileOverlapAttack.orig_AddToDamageCoefficient orig,
            RoR2.Projectile.ProjectileOverlapAttack self, float value)
        {
            if (IsProjectile(self.GetComponent<RoR2.Projectile.ProjectileController>(),
                CommandoBalance.PhaseRoundProjectile))
            {
                value = CommandoBalance.PhaseRoundPierceBonus;
            }
            orig(self, value);
        }

        /// <summary>
        /// Runs the original setup first, so any proc coefficient it sets is then overwritten with
        /// 0.7.
        /// </summary>
        private static void ModifyPhaseBlast(
            On.EntityStates.Commando.CommandoWeapon.FireShotgunBlast.orig_ModifyBulletAttack orig,
            EntityStates.Commando.CommandoWeapon.FireShotgunBlast self,
            ref RoR2.BulletAttack attack)
        {
            orig(self, ref attack);
            attack.procCoefficient = CommandoBalance.PhaseBlastProc;
        }

        /// <summary>
        /// After the original OnEnter, grants ArmorBoost for 0.5 s, on the server only. The exact
        /// type comparison skips states derived from DodgeState, so only the plain dodge gets the
        /// buff.
        /// </summary>
        private static void BeginTacticalDive(
            On.EntityStates.Commando.DodgeState.orig_OnEnter orig,
            EntityStates.Commando.DodgeState self)
        {
            orig(self);
            if (!UnityEngine.Networking.NetworkServer.active ||
                self.GetType() != typeof(EntityStates.Commando.DodgeState))
            {
                return;
            }
            RoR2.CharacterBody body = self.outer.GetComponent<RoR2.CharacterBody>();
            if (body)
            {
                body.AddTimedBuff(RoR2.RoR2Content.Buffs.ArmorBoost,
                    CommandoBalance.DiveArmorDuration);
            }
        }

        /// <summary>
        /// After the original collision handling, slows a Commando grenade that struck a body on
        /// another team. It runs on the server or on a prediction copy, so predicted grenades on
        /// clients slow the same way.
        /// </summary>
        private static void GrenadeCollision(
            On.RoR2.Projectile.ProjectileController.orig_OnCollisionEnter orig,
            RoR2.Projectile.ProjectileController self, UnityEngine.Collision collision)
        {
            orig(self, collision);
            if (!self || (!UnityEngine.Networking.NetworkServer.active && !self.isPrediction) ||
                !IsProjectile(self, CommandoBalance.GrenadeProjectile) || !collision.collider)
            {
                return;
            }
            // The health component comes from the hit HurtBox when there is one, otherwise from
            // the collider's parents.
            HurtBox hurtBox = collision.collider.GetComponent<HurtBox>();
            HealthComponent health = hurtBox ? hurtBox.healthComponent :
                collision.collider.GetComponentInParent<HealthComponent>();
            // Terrain, bodies without a team component, a grenade without a team filter, and
            // same-team bodies all leave the velocity alone.
            if (!health || !health.body || !health.body.teamComponent || !self.teamFilter ||
                health.body.teamComponent.teamIndex == self.teamFilter.teamIndex)
            {
                return;
            }
            Rigidbody body = self.GetComponent<Rigidbody>();
            // Kinematic bodies are skipped because physics does not drive their velocity.
            if (body && !body.isKinematic)
            {
                body.velocity *= CommandoBalance.GrenadeEnemyBounceSpeedMultiplier;
            }
        }

        /// <summary>
        /// Returns this set's text when DescriptionEnabled allows the token and GetDescription has
        /// one. Otherwise it returns the game's own lookup result.
        /// </summary>
        private static string Description(
            On.RoR2.Language.orig_GetLocalizedStringByToken orig,
            RoR2.Language self, string token)
        {
            string replacement =
                ChangeGroups.DescriptionEnabled("Commando", token) ?
                CommandoBalance.GetDescription(token) : null;
            return replacement ?? orig(self, token);
        }
    }
}
