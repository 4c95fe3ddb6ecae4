/*
 * Checks the plugin's Acrid changes against small hand-built bodies that carry only the components
 * each rule reads. Blight durations, per-tick proc coefficients, the spawn and leap invincibility
 * buffs, the breath's blight cadence and the skill values restored on unload are each driven
 * through real game calls. `BlightStacks` counts the Blight stacks still active on a victim that
 * has already been given a `DotController`. The pure helpers `AcridBalance`, `BlightProcBudget`
 * and `BreathTickSequence` are also checked directly, so a wrong number can be traced either to
 * the formula or to the hook that applies it.
 */
using System.Collections.Generic;
using EntityStates;
using EntityStates.Croco;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace FendaRel.Tests
{
    public class AcridTests : PluginTest
    {
        /// <summary>
        /// Health defaults to 1000 so that repeated test hits never kill the body; a value of 0
        /// makes the body count as dead.
        /// </summary>
        static GameObject Character(string name, float health = 1000f)
        {
            var character = new GameObject(name);
            character.AddComponent<CharacterBody>();
            character.AddComponent<HealthComponent>().health = health;
            character.AddComponent<EntityStateMachine>();
            return character;
        }

        /// <summary>
        /// The body is named `CrocoBody` so that hooks keyed on the Acrid body name apply, and it
        /// enters `Spawn` at once so the spawn protection is in place before the method returns.
        /// </summary>
        static CharacterBody Spawned(float health = 1000f)
        {
            var acrid = Character("CrocoBody", health);
            acrid.GetComponent<EntityStateMachine>().SetState(new Spawn());
            return acrid.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// `EvaluateDotStacksForType` advances the simulation by `seconds` and reports the stacks
        /// that remain. `GetComponent` returns null when the victim never received a DotController,
        /// so this helper must only be used after a dot has been applied.
        /// </summary>
        static int BlightStacks(GameObject victim, float seconds)
        {
            victim.GetComponent<DotController>().EvaluateDotStacksForType(DotController.DotIndex.Blight, seconds, out int remaining);
            return remaining;
        }

        [Fact]
        public void BlightLastsEightSecondsAndEachTickSharesOneProc()
        {
            // The skill values are read first, which shows the catalog edits are already applied
            // when the test starts.
            Assert.Equal(2.5f, Game.Neurotoxin.baseRechargeInterval);
            Assert.Equal((1, 8f), (Game.FrenziedLeap.baseMaxStock, Game.FrenziedLeap.baseRechargeInterval));
            GameObject victim = Character("Victim"), a = Character("A"), b = Character("B");
            // Attacker a inflicts three stacks and b inflicts one, so the recorded procs can be
            // told apart by their size.
            foreach (var attacker in new[] { a, a, a, b })
            {
                // Each stack asks for a 3 s duration; the later check at 7.9 s only passes if the
                // plugin stretches Blight to eight seconds.
                var info = new InflictDotInfo { victimObject = victim, attackerObject = attacker, dotIndex = DotController.DotIndex.Blight, duration = 3f, damageMultiplier = 1f };
                DotController.InflictDot(ref info);
            }
            var procs = new List<float>();
            // Proc coefficients are rounded to five places so that float noise from the share
            // division does not break the exact array comparison.
            On.RoR2.GlobalEventManager.hook_ProcessHitEnemy record = (orig, self, info, hit) => { procs.Add((float)System.Math.Round(info.procCoefficient, 5)); orig(self, info, hit); };
            On.RoR2.GlobalEventManager.ProcessHitEnemy += record;
            // The hook is removed in `finally` so that a failed assertion cannot leave it
            // recording hits in later tests.
            try { Assert.Equal(4, BlightStacks(victim, 7.9f)); }
            finally { On.RoR2.GlobalEventManager.ProcessHitEnemy -= record; }
            // Four stacks give 0.4 per tick: A's three stacks 0.3 on its first hit, B's one 0.1.
            Assert.Equal(new[] { 0.3f, 0.1f }, procs);
        }

        [Fact]
        public void SpawnIsShieldedLeapIsPoisonousAndBreathBlightsEveryFourthTick()
        {
            // `Spawned` already grants `HiddenInvincibility`.
            var body = Spawned();
            var acrid = body.gameObject;
            var machine = acrid.GetComponent<EntityStateMachine>();
            Assert.True(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            var leap = new ChainableLeap();
            machine.SetState(leap);
            // Entering the leap must not stack a second invincibility buff. The spawn grant turns
            // into one timed buff of 2 s.
            Assert.Equal(1, body.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(2f, Assert.Single(body.timedBuffs).timer);

            var croco = acrid.AddComponent<CrocoDamageTypeController>();
            // The leap blast is checked before a blight passive is set up, so it reflects the
            // default poison passive.
            Assert.Equal(DamageType.Stun1s | DamageType.PoisonOnHit, leap.GetBlastDamageType().damageType);
            croco.blightSkillDef = ScriptableObject.CreateInstance<SkillDef>();
            croco.passiveSkillSlot = acrid.AddComponent<GenericSkill>();
            croco.passiveSkillSlot.skillDef = croco.blightSkillDef;
            var breath = new Breath();
            machine.SetState(breath);
            // With the blight passive selected, the breath projectile keeps a Generic damage type;
            // the blight is applied per tick by the cloud.
            breath.FireProjectile();
            Assert.Equal(DamageType.Generic, breath.projectileDamageType.damageType);
            var cloud = Object.Instantiate(Game.CrocoBreath);
            var victim = Character("Victim");
            for (int tick = 1; tick <= 9; tick++)
            {
                victim.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { attacker = acrid, inflictor = cloud, damage = 1f });
                // Integer division traces the cadence. Ticks 1–4 give 1 stack, ticks 5–8 give 2
                // and tick 9 gives 3, so blight lands on ticks 1, 5 and 9 only.
                Assert.Equal((tick + 3) / 4, BlightStacks(victim, 0f));
            }
            Assert.Equal(DamageType.BlightOnHit, croco.GetDamageType().damageType);
        }

        [Fact]
        public void SpawnTailNeedsALivingBodyAndProtectionNeedsTheServer()
        {
            // The body is spawned with zero health, so it is dead when it leaves `Spawn`.
            var dead = Spawned(0f);
            dead.GetComponent<EntityStateMachine>().SetState(new BaseState());
            Assert.Equal(0, dead.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility));
            // With no active server, no invincibility buff is granted at spawn.
            NetworkServer.active = false;
            Assert.False(Spawned().HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        }

        [Fact]
        public void BlightProcBudgetAndBreathTickRules()
        {
            // Zero stacks of one's own, or a non-positive total, yields no proc at all. Two stacks
            // out of five yields 0.2.
            Assert.Equal(0f, AcridBalance.GetBlightProcCoefficient(0, 1));
            Assert.Equal(0f, AcridBalance.GetBlightProcCoefficient(3, -1));
            Assert.Equal(0.2f, AcridBalance.GetBlightProcCoefficient(2, 5), 5);
            // Ten stacks whose attacker is gone still count: a's 4 of 15 get 4/15, b's 1 gets 1/15, once each.
            var budget = new BlightProcBudget<string>();
            for (int stack = 0; stack < 10; stack++) budget.AddUnattributedStack();
            foreach (var attacker in new[] { "a", "a", "a", "a", "b" }) budget.AddStack(attacker);
            Assert.Equal(4f / 15f, budget.TakeProc("a"), 5);
            // A second call for the same attacker gets 0, and an attacker with no stacks gets 0 as
            // well.
            Assert.Equal(0f, budget.TakeProc("a"));
            Assert.Equal(0f, budget.TakeProc("c"));
            Assert.Equal(1f / 15f, budget.TakeProc("b"), 5);
            var breath = new BreathTickSequence();
            var blights = new List<int>();
            // The first tick applies blight and every fourth tick after it does too.
            for (int tick = 1; tick <= 9; tick++) if (breath.NextAppliesBlight()) blights.Add(tick);
            Assert.Equal(new[] { 1, 5, 9 }, blights);
        }

        [Fact]
        public void RepeatedSkillCatalogKeepsTheGameValuesForUnload()
        {
            // Feeding the catalog the same skill defs again simulates a second catalog load.
            // Unload must still restore the original 2, 2 and 10 rather than the values the plugin
            // had already applied.
            SkillCatalog.SetSkillDefs(SkillCatalog.allSkillDefs);
            Game.Unload();
            Assert.Equal((2f, 2, 10f), (Game.Neurotoxin.baseRechargeInterval, Game.FrenziedLeap.baseMaxStock, Game.FrenziedLeap.baseRechargeInterval));
        }
    }
}
