/*
 * Collects shared instruction helpers and tests of the plugin's pure rules. These cover change
 * groups read from config, the description filter, the deferred after-damage queue, the blast shot
 * clock, the FIREWALL use tracker, and the Operator and Void Fiend site finders. LayoutCheck
 * builds loose Cecil instructions and one-method bodies, so a finder can run on a hand-made
 * layout. ThrowsUnchanged asserts that a finder given the wrong layout throws before touching it.
 * GroupRollbackTests loads a whole game with one catalog step failing and checks that only that
 * survivor's group is undone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using Xunit;
using static FendaRel.Tests.LayoutCheck;

namespace FendaRel.Tests
{
    // Instructions, and the check that a site finder or patch throws on a changed layout before it edits.
    internal static class LayoutCheck
    {
        /// <summary>
        /// A bare type reference with no module or scope, used for every return and parameter type
        /// these helpers build.
        /// </summary>
        static readonly TypeReference Void = new TypeReference("System", "Void", null, null);

        /// <summary>
        /// Instruction.Create checks that the operand fits the opcode. Setting both directly on a
        /// nop skips that check, so any pairing, including a null operand, can be built.
        /// </summary>
        internal static Instruction I(OpCode opCode, object operand = null)
        {
            var instruction = Instruction.Create(OpCodes.Nop);
            (instruction.OpCode, instruction.Operand) = (opCode, operand);
            return instruction;
        }

        /// <summary>
        /// The type splits at its last dot, so RoR2.Util gives namespace RoR2 and name Util; a name
        /// with no dot makes Substring throw. The result is a callvirt to an instance method with
        /// the given number of void-typed parameters.
        /// </summary>
        internal static Instruction Calling(string type, string name, int parameters = 0)
        {
            int dot = type.LastIndexOf('.');
            var method = new MethodReference(name, Void, new TypeReference(type.Substring(0, dot), type.Substring(dot + 1), null, null)) { HasThis = true };
            for (int i = 0; i < parameters; i++) method.Parameters.Add(new ParameterDefinition(Void));
            return I(OpCodes.Callvirt, method);
        }

        /// <summary>
        /// Single throws if the patch emitted no delegate or more than one; the cast through object
        /// allows any T.
        /// </summary>
        internal static T Emitted<T>(ILContext context) => (T)(object)context.Delegates.Values.Single();

        /// <summary>
        /// The given Instruction objects themselves go into a new public void method M, and its
        /// body is returned.
        /// </summary>
        internal static Mono.Cecil.Cil.MethodBody Body(params Instruction[] instructions)
        {
            var method = new MethodDefinition("M", MethodAttributes.Public, Void);
            foreach (var instruction in instructions) method.Body.Instructions.Add(instruction);
            return method.Body;
        }

        /// <summary>
        /// Opcode and operand pairs are copied before the run because a finder could edit the same
        /// objects in place. After the expected exception, the body must hold the same pairs in the
        /// same order.
        /// </summary>
        internal static void ThrowsUnchanged(Action<ILContext> patch, params Instruction[] instructions)
        {
            var (body, before) = (Body(instructions), instructions.Select(i => (i.OpCode, i.Operand)).ToArray());
            Assert.Throws<InvalidOperationException>(() => patch(new ILContext(body.Method)));
            Assert.Equal(before, body.Instructions.Select(i => (i.OpCode, i.Operand)));
        }
    }

    public class RuleTests
    {
        /// <summary>
        /// Binds the groups from a temporary file with saving on, keeps the text written back in
        /// Saved, and deletes the file. Tests end with Bind("") to reset the static group state.
        /// </summary>
        static void Bind(string config)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, config);
            ChangeGroups.Bind(new ConfigFile(path, true));
            Saved = File.ReadAllText(path);
            File.Delete(path);
        }

        static string Saved;

        [Fact]
        public void ChangeGroupsSeedFromTheOldSwitchAndCountUnboundPairsAsEnabled()
        {
            // The old Commando switch is false, so it seeds every Commando group false except
            // Utility, which the file sets true. Huntress is absent and Passive has no binding, so
            // both count as enabled.
            Bind("[Commando]\nEnableCommandoChanges = false\nEnableUtilityChanges = true\n");
            Assert.Equal(new[] { false, true, false, true, true }, new[] { ("Commando", "Secondary"), ("Commando", "Utility"), ("Commando", "Special"), ("Huntress", "Utility"), ("Commando", "Passive") }
                .Select(pair => ChangeGroups.Enabled(pair.Item1, pair.Item2)));
            // The saved file drops the old key and writes out the seeded values.
            Assert.DoesNotContain("EnableCommandoChanges", Saved);
            Assert.Contains("EnableSpecialChanges = false", Saved);
            Bind("");
        }

        [Fact]
        public void DescriptionEnabledFollowsTheSpecialTokensAndTheFirstMatchingGroup()
        {
            Bind("[Seeker]\nEnableSpecialChanges = false\n[Artificer]\nEnableUtilityChanges = false\n[REX]\nEnablePrimaryChanges = false\n");
            // With Seeker Special off, the four keyword and heal tokens are off for Seeker, while
            // its utility token stays on.
            foreach (var token in new[] { "KEYWORD_LOWHEALTHPROTECTION", "KEYWORD_LUNARRUIN", "KEYWORD_FRUITING", "CAPTAIN_SUPPLY_HEAL_DESCRIPTION" })
                Assert.False(ChangeGroups.DescriptionEnabled("Seeker", token));
            Assert.True(ChangeGroups.DescriptionEnabled("Seeker", "SEEKER_UTILITY_ALT1_DESCRIPTION"));
            Assert.True(ChangeGroups.DescriptionEnabled("Artificer", "MAGE_UTILITY_ICE_DESCRIPTION"));
            Assert.False(ChangeGroups.DescriptionEnabled("Artificer", "MAGE_SPECIAL_LIGHTNING_DESCRIPTION"));
            Assert.False(ChangeGroups.DescriptionEnabled("Artificer", "MAGE_UTILITY_ALT_DESCRIPTION"));
            // Primary is tried before Special, wherever each stands in the token; no group matched is on.
            Assert.False(ChangeGroups.DescriptionEnabled("REX", "TREEBOT_SPECIAL_PRIMARY_DESCRIPTION"));
            Assert.True(ChangeGroups.DescriptionEnabled("REX", "TREEBOT_SPECIAL_DESCRIPTION"));
            Assert.True(ChangeGroups.DescriptionEnabled("REX", "TREEBOT_BODY_NAME"));
            Bind("");

            // With no group off, freezing text is shown only while a SharedFreezeChanges lease is
            // held.
            Assert.False(ChangeGroups.DescriptionEnabled("Artificer", "KEYWORD_FREEZING"));
            var lease = SharedFreezeChanges.Acquire();
            Assert.True(ChangeGroups.DescriptionEnabled("Artificer", "KEYWORD_FREEZING"));
            lease.Dispose();
            Assert.False(ChangeGroups.DescriptionEnabled("Artificer", "KEYWORD_FREEZING"));
        }

        [Fact]
        public void AfterDamageQueueDrainsOnlyAtTheOutermostExitInOneLoop()
        {
            var queue = new AfterDamageQueue<int>();
            var applied = new List<int>();
            void Apply(int hit)
            {
                applied.Add(hit);
                if (hit != 1) return;
                queue.Enter();
                queue.Enqueue(2);
                queue.Exit(Apply);
                applied.Add(-1);
            }
            // Two Enters make the first Exit an inner one, so nothing is applied until the second.
            queue.Enter();
            queue.Enter();
            queue.Enqueue(1);
            queue.Exit(Apply);
            Assert.Empty(applied);
            queue.Exit(Apply);
            // Apply(1) enters, enqueues 2 and exits during the drain, but that inner Exit does not
            // apply 2 at once: -1 is recorded first, then the outer loop applies 2.
            Assert.Equal(new[] { 1, -1, 2 }, applied);

            queue.Enter();
            queue.Enqueue(3);
            // Clear drops the queued 3, so the following Exit applies nothing and the count stays
            // 3.
            queue.Clear();
            queue.Exit(Apply);
            Assert.Equal(3, applied.Count);
        }

        [Fact]
        public void BlastShotClockAllowsOneShotPerInterval()
        {
            var clock = new BlastShotClock();
            // A new clock can fire at any time, even at -1000.
            Assert.True(clock.CanFire(-1000f));
            clock.RecordShot(10f);
            // After a shot at 10, the interval is 0.3 s: 10.29 is refused and 10.3 is allowed.
            Assert.False(clock.CanFire(10.29f));
            Assert.True(clock.CanFire(10.3f));
        }

        [Fact]
        public void FirewallUseCompletesOnceAfterHoldingAndRefundsOnlyWhenUnused()
        {
            var use = new FirewallUse { ExpectsProjectile = true };
            // The use cannot complete before the hold has ended and the projectile has been seen,
            // and a true first argument also holds it back.
            Assert.False(use.TryComplete(false, out _));
            use.HoldingEnded = true;
            Assert.False(use.TryComplete(false, out _));
            use.SawProjectile = true;
            Assert.False(use.TryComplete(true, out _));
            // Zero damage does not count as use, so the completed use refunds, and it completes
            // only once.
            use.Damage(0f);
            Assert.True(use.TryComplete(false, out var refund));
            Assert.True(refund);
            Assert.False(use.TryComplete(false, out _));

            // Without an expected projectile, a block or a real hit completes the use with no
            // refund.
            foreach (Action<FirewallUse> used in new Action<FirewallUse>[] { u => u.Block(), u => u.Damage(5f) })
            {
                var other = new FirewallUse { HoldingEnded = true };
                used(other);
                Assert.True(other.TryComplete(false, out refund));
                Assert.False(refund);
            }
        }

        [Fact]
        public void OperatorBalanceCreditsHalfAndFindsExactlyOneDestroy()
        {
            // The credit is half the cooldown, and a negative cooldown gives 0.
            Assert.Equal(6f, OperatorBalance.CooldownCredit(12f));
            Assert.Equal(0f, OperatorBalance.CooldownCredit(-3f));
            Assert.True(OperatorBalance.IsFirewallProjectile("ShieldProjectile50"));
            Assert.False(OperatorBalance.IsFirewallProjectile("ShieldProjectile"));
            Instruction Destroy(string type = "UnityEngine.Object") => Calling(type, "Destroy", 1);
            var destroy = Destroy();
            // The finder skips RoR2.Util.Destroy and returns the one UnityEngine.Object.Destroy;
            // with none, or with two, it throws without editing.
            Assert.Same(destroy, OperatorBalance.ProjectileBlockSite(Body(Destroy("RoR2.Util"), destroy)));
            ThrowsUnchanged(il => OperatorBalance.ProjectileBlockSite(il.Body), Destroy("RoR2.Util"));
            ThrowsUnchanged(il => OperatorBalance.ProjectileBlockSite(il.Body), Destroy(), Destroy());
        }

        [Fact]
        public void VoidFiendPrimaryFallsOffAndNeedsOneParameterlessFire()
        {
            // Full damage up to 50, half from 100 on, and 75 lands midway at 0.75.
            Assert.Equal(new[] { 1f, 1f, .75f, .5f, .5f }, new[] { 0f, 50f, 75f, 100f, 300f }.Select(VoidFiendBalance.PrimaryDamageMultiplier));
            Instruction Fire(int parameters = 0) => Calling("RoR2.BulletAttack", "Fire", parameters);
            var fire = Fire();
            // A Fire taking a parameter is ignored; exactly one parameterless Fire must be
            // present.
            Assert.Same(fire, VoidFiendBalance.PrimaryFireSite(Body(Fire(1), fire)));
            ThrowsUnchanged(il => VoidFiendBalance.PrimaryFireSite(il.Body), Fire(1));
            ThrowsUnchanged(il => VoidFiendBalance.PrimaryFireSite(il.Body), Fire(), Fire());
        }
    }

    public class GroupRollbackTests : PluginTest
    {
        [Fact]
        public void AFailedCatalogStepUndoesThatSurvivorsWholeGroupOnly()
        {
            // The shared game is unloaded and replaced with a fresh MadeUpGame that has the plugin
            // loaded.
            Game.Unload();
            Game = new FendaRelExample.MadeUpGame();
            Game.Load(typeof(FendaRelPlugin).Assembly);
            // The projectile catalog comes without Arrow Rain, which Huntress looks up after the
            // skill catalog has already given Blink its new cooldown.
            On.RoR2.ProjectileCatalog.hook_SetProjectilePrefabs drop = (orig, prefabs) => orig(prefabs.Where(p => !p.name.Contains("ArrowRain")).ToArray());
            On.RoR2.ProjectileCatalog.SetProjectilePrefabs += drop;
            // The hook is removed in finally, so the filtered catalog does not outlive this load
            // even if it throws.
            try { Game.LoadCatalogs(); }
            finally { On.RoR2.ProjectileCatalog.SetProjectilePrefabs -= drop; }
            // Huntress reads as asserted: Blink's cooldown, Arrow Rain's damage and a utility text
            // left as its raw token. Drifter's text still resolves and Bandit's rifle stock is 6,
            // so other groups kept their changes.
            Assert.Equal(8f, Game.Blink.baseRechargeInterval);
            Assert.Equal(2.25f, EntityStates.Huntress.ArrowRain.damageCoefficient);
            Assert.Equal("HUNTRESS_UTILITY_DESCRIPTION", new Language().GetLocalizedStringByToken("HUNTRESS_UTILITY_DESCRIPTION"));
            Assert.NotEqual("DRIFTER_UTILITY_ALT_DESCRIPTION", new Language().GetLocalizedStringByToken("DRIFTER_UTILITY_ALT_DESCRIPTION"));
            Assert.Equal(6, Game.BanditRifle.baseMaxStock);
        }
    }
}
