/*
 * Checks the Bandit rifle changes against stub game objects: a raised stock, tighter spread and
 * bloom, a shot gate timed by Time.fixedTime, and a crosshair copy that gains two stock pips in a
 * centred row. Each test ends with Game.Unload and checks that the rifle's stock is back to the
 * game's 4.
 */
using System.Linq;
using EntityStates.Bandit2.Weapon;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace FendaRel.Tests
{
    public class BanditTests : PluginTest
    {
        /// <summary>
        /// Builds a minimal Bandit body whose primary slot holds the shared rifle skill def with a
        /// stock of 3. The returned machine becomes a state's outer, which is how the states reach
        /// the body and the skill.
        /// </summary>
        EntityStateMachine Bandit()
        {
            var bandit = new GameObject("Bandit2Body");
            bandit.AddComponent<CharacterBody>();
            var skill = bandit.AddComponent<SkillLocator>().primary = bandit.AddComponent<GenericSkill>();
            skill.skillDef = Game.BanditRifle;
            skill.maxStock = 3;
            return bandit.AddComponent<EntityStateMachine>();
        }

        [Fact]
        public void BanditJob()
        {
            Assert.Equal(6, Game.BanditRifle.baseMaxStock);
            var rifle = new Bandit2FireRifle { outer = Bandit() };
            var skill = rifle.outer.GetComponent<GenericSkill>();
            rifle.OnEnter();
            Assert.Equal(0.5f, rifle.spreadBloomValue);
            var attack = new BulletAttack { radius = 1f };
            rifle.ModifyBullet(attack);
            // ModifyBullet edits the attack it is given: a radius of 1 becomes 1.2, both spread
            // scales become 0.5, and the stopper mask is set to a single layer bit.
            Assert.Equal((0.5f, 0.5f, 1.2f, 1 << 11), (attack.spreadPitchScale, attack.spreadYawScale, attack.radius, attack.stopperMask.value));
            // Yields (ready, bullets fired) pairs at 10, 10.1 and 10.5 s. The shot 0.1 s after the
            // first is not ready, and FireBullet leaves the count at 1. The shot at 10.5 s is
            // ready and counts.
            var fired = new[] { 10f, 10.1f, 10.5f }.SelectMany(now =>
            {
                Time.fixedTime = now;
                var ready = skill.CanExecute();
                rifle.FireBullet(default);
                return new[] { ready ? 1 : 0, rifle.firedBullets };
            }).ToArray();
            // Time.fixedTime is static, so it is reset before the assertion.
            Time.fixedTime = 0f;
            Assert.Equal(new[] { 1, 1, 0, 1, 1, 2 }, fired);

            // The reticle prefab's own Awake finds no pips; the game's copy of it does.
            var prefab = new GameObject("Bandit2Crosshair");
            prefab.AddComponent<HudElement>();
            prefab.AddComponent<CrosshairController>().skillStockSpriteDisplays = new[] { "Stock, 1", "Stock, 2", "Stock, 3", "Stock, 4", "Center, Available", "Dot" }.Select((name, i) =>
            {
                var pip = new GameObject(name);
                pip.transform.SetParent(prefab.transform, false);
                return new CrosshairController.SkillStockSpriteDisplay { target = pip, minimumStockCountToBeValid = i + 1, maximumStockCountToBeValid = i + 1 };
            }).ToArray();
            var reticle = Object.Instantiate(prefab).GetComponent<CrosshairController>();
            var displays = reticle.skillStockSpriteDisplays;
            // The copy holds eight displays. One keeps a maximum of 6, the rest read -1, and the
            // two new pips, Stock, 5 and Stock, 6, are parented to the copy.
            Assert.Equal(new[] { -1, -1, -1, -1, -1, 6, -1, -1 }, displays.Select(d => d.maximumStockCountToBeValid));
            Assert.Equal(new[] { "Stock, 5", "Stock, 6" }, displays.Skip(6).Select(d => d.target.name));
            Assert.Equal(new[] { 5, 6 }, displays.Skip(6).Select(d => d.minimumStockCountToBeValid));
            Assert.All(displays.Skip(6), d => Assert.Same(reticle.transform, d.target.transform.parent));
            Assert.Equal((6, 6), (prefab.transform.childCount, prefab.GetComponent<CrosshairController>().skillStockSpriteDisplays.Length));
            reticle.GetComponent<HudElement>().targetCharacterBody = skill.characterBody;
            reticle.LateUpdate();
            // With the body's stock of 3, the pips sit 8 apart from -8. The two added pips
            // continue that row at 24 and 32, and the other two displays stay at 0.
            Assert.Equal(new[] { -8f, 0f, 8f, 16f, 0f, 0f, 24f, 32f }, displays.Select(d => d.target.transform.localPosition.x));

            Game.Unload();
            Assert.Equal(4, Game.BanditRifle.baseMaxStock);
        }

        [Fact]
        public void OnlyBlastItselfIsTimedAndSteadier_StockCapturedOnce()
        {
            var other = new OtherPrimary { outer = Bandit() };
            other.OnEnter();
            Assert.Equal(1f, other.spreadBloomValue);
            // A rifle subclass fires twice at the same time and both shots count, so the gate
            // applies only to the rifle type itself.
            var derived = new DerivedRifle { outer = other.outer };
            derived.FireBullet(default);
            derived.FireBullet(default);
            Assert.Equal(2, derived.firedBullets);

            // Registering the rifle again while it is loaded must not make Unload restore the
            // raised stock.
            SkillCatalog.SetSkillDefs(new[] { Game.BanditRifle });
            Game.Unload();
            Assert.Equal(4, Game.BanditRifle.baseMaxStock);
        }

        [Fact]
        public void StockPipsAreCenteredForOneToSixStocks()
        {
            // Traces GetStockPipX(index, count): a count of 3 puts index 0 at -8, a count of 0
            // gives 0, and a count of 9 acts as 6, which puts index 0 at -20.
            Assert.Equal(new[] { -8f, 8f, 0f, -20f, 20f },
                new[] { (0, 3), (2, 3), (0, 0), (0, 9), (5, 6) }.Select(c => BanditBalance.GetStockPipX(c.Item1, c.Item2)));
        }

        class OtherPrimary : Bandit2FirePrimaryBase { }
        class DerivedRifle : Bandit2FireRifle { }
    }
}
