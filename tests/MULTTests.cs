/*
 * Tests the MUL-T changes: higher acceleration, Scrap Launcher grenades without damage falloff,
 * attack speed speeding up its restock, and a short regeneration buff on Power Saw kills. The kill
 * tests build a player MUL-T with the saw as primary and have it kill a Lemurian. Any deviation
 * must give no buff: a dot, a proc chain, another damage source, or a client. The game values must
 * survive repeated catalog loads.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace FendaRel.Tests
{
    public class MULTTests : PluginTest
    {
        /// <summary>
        /// A bare body with team, health and a name token; the name tokens are how MUL-T and his
        /// target are told apart here.
        /// </summary>
        static CharacterBody Body(string token, TeamIndex team)
        {
            var owner = new GameObject(token);
            owner.AddComponent<TeamComponent>().teamIndex = team;
            owner.AddComponent<HealthComponent>();
            var body = owner.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            return body;
        }

        /// MUL-T kills an enemy with the Power Saw in his primary slot; returns MUL-T.
        static CharacterBody SawKill(Action<DamageInfo> vary = null)
        {
            // The saw is recognised through the primary slot's skill name token.
            var mult = Body("TOOLBOT_BODY_NAME", TeamIndex.Player);
            var slot = mult.gameObject.AddComponent<GenericSkill>();
            slot.skillDef = ScriptableObject.CreateInstance<SkillDef>();
            slot.skillDef.skillNameToken = "TOOLBOT_PRIMARY_ALT3_NAME";
            mult.gameObject.AddComponent<SkillLocator>().primary = slot;
            // 1000 damage from a Primary source kills the fresh Lemurian outright.
            var info = new DamageInfo { attacker = mult.gameObject, inflictor = mult.gameObject, damage = 1000f };
            info.damageType.damageSource = DamageSource.Primary;
            // vary changes one property of the hit before it lands, so each negative case differs
            // from the passing one by one thing.
            vary?.Invoke(info);
            Body("LEMURIAN_BODY_NAME", TeamIndex.Monster).healthComponent.TakeDamage(info);
            return mult;
        }

        [Fact]
        public void MultAcceleratesScrapHasNoFalloffAndSawKillsRegenerate()
        {
            Assert.Equal(60f, Game.ToolbotBody.GetComponent<CharacterBody>().baseAcceleration);
            Assert.Equal(BlastAttack.FalloffModel.None, Game.ScrapGrenade.GetComponent<ProjectileImpactExplosion>().falloffModel);
            Assert.True(Game.ScrapLauncher.attackSpeedBuffsRestockSpeed);
            // Exactly one timed buff, CrocoRegen, with 0.5 s on its timer.
            var regen = Assert.Single(SawKill().timedBuffs);
            Assert.Equal((RoR2Content.Buffs.CrocoRegen.buffIndex, 0.5f), (regen.buffIndex, regen.timer));
        }

        [Fact]
        public void OnlyDirectSawKillsOnTheServerRegenerate()
        {
            // A bleed tick, a non-zero proc chain mask and a Utility source each keep the buff
            // off.
            Assert.Empty(SawKill(info => info.dotIndex = DotController.DotIndex.Bleed).timedBuffs);
            Assert.Empty(SawKill(info => info.procChainMask.mask = 1).timedBuffs);
            Assert.Empty(SawKill(info => info.damageType.damageSource = DamageSource.Utility).timedBuffs);
            // With the server inactive, even a plain saw kill gives nothing.
            NetworkServer.active = false;
            Assert.Empty(SawKill().timedBuffs);
        }

        [Fact]
        public void RepeatedCatalogLoadsKeepTheGameValuesForUnload()
        {
            // Repeats the skill, body and projectile catalog loads so the edits run again before
            // Unload.
            SkillCatalog.SetSkillDefs(SkillCatalog.allSkillDefs);
            BodyCatalog.SetBodyPrefabs(new[] { Game.MageBody, Game.EngiBody, Game.LoaderBody, Game.ToolbotBody });
            ProjectileCatalog.SetProjectilePrefabs(new[] { Game.ArrowRain, Game.IceWall, Game.ScrapGrenade, Game.PolarMine, Game.PolarField, Game.Syringe, Game.FruitSeed, Game.CrocoBreath });
            Game.Unload();
            // The game values come back afterwards: acceleration 80, linear falloff, and restock
            // not tied to attack speed.
            Assert.Equal(80f, Game.ToolbotBody.GetComponent<CharacterBody>().baseAcceleration);
            Assert.Equal(BlastAttack.FalloffModel.Linear, Game.ScrapGrenade.GetComponent<ProjectileImpactExplosion>().falloffModel);
            Assert.False(Game.ScrapLauncher.attackSpeedBuffsRestockSpeed);
        }
    }
}
