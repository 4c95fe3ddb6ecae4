/*
 * Drives Captain's tazer, orbital skills and healing ward through stub bodies, and checks both the
 * revised effects and the switches that turn them off. Taser hits each victim with shock damage
 * from a player-team Captain and reports the Slow50 buff. Orbitals installs a scene that blocks
 * orbital skills and clears it afterwards. Ward builds a player-team ward with a radius of 10 that
 * heals 10% per pulse.
 */
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace FendaRel.Tests
{
    public class CaptainTests : PluginTest
    {
        /// Takes the bodies this test made out of the game's static lists.
        static HealthComponent Member(TeamIndex team, float health = 100f)
        {
            var o = new GameObject("Body");
            // Each body carries Captain's name token and cannot be stunned unless a test turns
            // stunning on.
            o.AddComponent<CharacterBody>().baseNameToken = "CAPTAIN_BODY_NAME";
            o.AddComponent<TeamComponent>().teamIndex = team;
            o.AddComponent<SetStateOnHurt>().canBeStunned = false;
            var locator = o.AddComponent<SkillLocator>();
            locator.utility = o.AddComponent<GenericSkill>();
            locator.special = o.AddComponent<GenericSkill>();
            var member = o.AddComponent<HealthComponent>();
            member.health = health;
            return member;
        }

        /// Captain's tazer hits each victim; returns which were slowed.
        static bool[] Taser(uint chain, params HealthComponent[] victims)
        {
            var captain = Member(TeamIndex.Player).gameObject;
            foreach (var victim in victims)
                victim.TakeDamage(new DamageInfo { attacker = captain, damage = 1f, procChainMask = new ProcChainMask { mask = chain },
                    damageType = new DamageTypeCombo { damageType = DamageType.Shock5s, damageSource = DamageSource.Secondary } });
            return victims.Select(v => v.body.HasBuff(RoR2Content.Buffs.Slow50)).ToArray();
        }

        /// In a scene that blocks orbitals: which of Captain's utility and special slots can use one.
        static bool[] Orbitals()
        {
            var locator = Member(TeamIndex.Player).GetComponent<SkillLocator>();
            var scene = SceneCatalog.mostRecentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
            scene.blockOrbitalSkills = true;
            var orbital = ScriptableObject.CreateInstance<CaptainOrbitalSkillDef>();
            orbital.skillNameToken = "CAPTAIN_UTILITY_NAME";
            // A slot counts only if the skill can run, is ready and keeps its name token while the
            // scene blocks orbitals.
            var result = new[] { locator.utility, locator.special }.Select(slot => orbital.CanExecute(slot) && orbital.IsReady(slot) && orbital.GetCurrentNameToken(slot) == "CAPTAIN_UTILITY_NAME").ToArray();
            Assert.True(scene.blockOrbitalSkills);
            // The scene def is static, so it is cleared for later tests.
            SceneCatalog.mostRecentSceneDef = null;
            return result;
        }

        static HealingWard Ward(string name)
        {
            var ward = new GameObject(name).AddComponent<HealingWard>();
            ward.gameObject.AddComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            ward.radius = 10f;
            ward.healFraction = 0.1f;
            return ward;
        }

        [Fact]
        public void CaptainJob()
        {
            var stunnable = Member(TeamIndex.Monster);
            stunnable.GetComponent<SetStateOnHurt>().canBeStunned = true;
            stunnable.GetComponent<SetStateOnHurt>().targetStateMachine = stunnable.gameObject.AddComponent<EntityStateMachine>();
            var wisp = Member(TeamIndex.Monster);
            // Only the body that cannot be stunned is slowed, and its single timed buff lasts 5
            // seconds.
            Assert.Equal(new[] { true, false }, Taser(0, wisp, stunnable));
            Assert.Equal(5f, wisp.body.timedBuffs.Single().timer);

            Assert.Equal(new[] { true, true }, Orbitals());

            var allies = new[] { 500f, 400f, 500f }.Select(health => Member(TeamIndex.Player, health)).ToArray();
            foreach (var ally in allies) (ally.fullHealth, ally.barrier) = (500f, 70f);
            allies[2].transform.position = new Vector3(0f, 0f, 20f);
            Ward("CaptainHealingWard(Clone)").HealOccupants();
            // A 10% pulse of 500 is 50. The ally at full health takes it as barrier, capped so
            // that 70 rises only to 100. The ally at 400 is healed to 450 with no barrier. The
            // ally 20 m away is outside the radius and unchanged.
            Assert.Equal(new[] { (500f, 100f), (450f, 70f), (500f, 70f) }, allies.Select(a => (a.health, a.barrier)));
        }

        [Fact]
        public void CaptainHooksFollowTheirChecksAndSwitches()
        {
            // A hit with a non-zero proc chain mask does not slow.
            Assert.False(Taser(1, Member(TeamIndex.Monster)).Single());
            var ally = Member(TeamIndex.Player);
            var ward = Ward("HealingWard");
            ward.HealOccupants();
            NetworkServer.active = false;
            Assert.False(Taser(0, Member(TeamIndex.Monster)).Single());
            ward.name = "CaptainHealingWard";
            ward.HealOccupants();
            // The ally gains no barrier from a ward with another name, nor from Captain's ward
            // while the server is inactive.
            Assert.Equal(0f, ally.barrier);

            Reload("[Captain]\nEnableUtilityChanges = false\n");
            // With utility changes off, only the special slot still works in a blocking scene.
            Assert.Equal(new[] { false, true }, Orbitals());
        }

        [Fact]
        public void BarrierGrantFillsOnlyUpToTheCap()
        {
            // GetBarrierGrant(barrier, full health, amount) fills toward a cap of 100 at 500 full
            // health. At 70 it grants 30 of 50, at 120 it grants nothing, and a negative amount
            // grants nothing.
            Assert.Equal(new[] { 30f, 50f, 0f, 0f },
                new[] { (70f, 50f), (0f, 50f), (120f, 50f), (0f, -5f) }.Select(c => CaptainBalance.GetBarrierGrant(c.Item1, 500f, c.Item2)));
        }
    }
}
