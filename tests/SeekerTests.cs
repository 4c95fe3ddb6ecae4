/*
 * Checks the Seeker changes. Saving Grace gains the low-health keyword and comes from the seventh
 * palm blast unlock. It heals once per stage on a heavy hit, and meditation's self-revive grant is
 * switched off. Reprieve's speed and turn patches are checked for their inserted multiplies and
 * call, SeekerBalance's formulas are traced with numbers, and each patch must throw without
 * editing on an unexpected layout.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using static Mono.Cecil.Cil.OpCodes;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static FendaRel.Tests.LayoutCheck;

namespace FendaRel.Tests
{
    public class SeekerTests : PluginTest
    {
        /// <summary>
        /// Defaults to a float field declared on SojournVehicleBase; the layout tests pass
        /// ReprieveVehicle to build a wrong owner.
        /// </summary>
        static FieldReference Speed(string name, string type = "RoR2.SojournVehicleBase") => Field(type, name, typeof(float));

        [Fact]
        public void SavingGraceComesFromPalmBlastAndHealsAtLowHealthOncePerStage()
        {
            var grace = ScriptableObject.CreateInstance<SkillDef>();
            grace.skillNameToken = "SEEKER_SPECIAL_ALT1_NAME";
            // Adding a skill with Saving Grace's name token to the catalog is what gives it the
            // keyword.
            SkillCatalog.SetSkillDefs(SkillCatalog.allSkillDefs.Append(grace).ToArray());
            Assert.Equal(new[] { "KEYWORD_LOWHEALTHPROTECTION" }, grace.keywordTokens);

            var seeker = new GameObject("SeekerBody");
            var body = seeker.AddComponent<CharacterBody>();
            var health = seeker.AddComponent<HealthComponent>();
            var palm = seeker.AddComponent<SeekerController>();
            var player = new GameObject("SeekerMaster");
            var master = body.master = player.AddComponent<CharacterMaster>();
            master.bodyInstanceObject = seeker;
            player.AddComponent<PlayerCharacterMasterController>();
            // Unlock 6 is not enough; 7 sets the master's revitalize flag and grants the buff.
            palm.UnlockPalmBlastEffects(6);
            Assert.False(body.HasBuff(DLC2Content.Buffs.RevitalizeBuff));
            palm.UnlockPalmBlastEffects(7);
            Assert.True(master.seekerRevitalize);
            Assert.True(body.HasBuff(DLC2Content.Buffs.RevitalizeBuff));

            // The first 80-damage hit is caught and leaves 95. It sets the once-per-stage flag and
            // swaps the buff for SeekerRevivedOnce.
            health.TakeDamage(new DamageInfo { damage = 80f });
            Assert.Equal(95f, health.health);
            Assert.True(master.seekerRevivedOnce);
            Assert.False(body.HasBuff(DLC2Content.Buffs.RevitalizeBuff));
            Assert.True(body.HasBuff(DLC2Content.Buffs.SeekerRevivedOnce));
            // A later unlock does not bring the buff back, so the next 80 damage takes health from
            // 95 to 15.
            palm.UnlockPalmBlastEffects(7);
            Assert.False(body.HasBuff(DLC2Content.Buffs.RevitalizeBuff));
            health.TakeDamage(new DamageInfo { damage = 80f });
            Assert.Equal(15f, health.health);

            var meditate = Patched("RoR2.SeekerController.UnlockGateEffects", I(Ldloc_0), I(Ldc_I4_1), I(Stfld, Field("RoR2.CharacterMaster", "seekerSelfRevive", typeof(bool))));
            // The true stored into seekerSelfRevive becomes false.
            Assert.Equal(new[] { "ldloc.0", "ldc.i4.0", "stfld" }, OpCodes(meditate));
            Object.Destroy(seeker);
            Object.Destroy(player);
            Game.Unload();
            // Unload takes the added keyword back off.
            Assert.Empty(grace.keywordTokens);
        }

        [Fact]
        public void ReprieveFliesSlowerAndTurnsLessAtSpeed()
        {
            // Starting speed is multiplied by 0.9 before it is stored, and the end speed read each
            // fixed update also gets a multiply before it goes into local 0.
            var enter = Patched("RoR2.ReprieveVehicle.OnPassengerEnter", I(Ldarg_0), I(Ldloc_0), I(Stfld, Speed("startingSpeed")));
            Assert.Equal(new[] { "ldarg.0", "ldloc.0", "ldc.r4", "mul", "stfld" }, OpCodes(enter));
            Assert.Equal(.9f, enter.Body.Instructions[2].Operand);
            var fixedUpdate = Patched("RoR2.ReprieveVehicle.MyFixedUpdate", I(Ldarg_0), I(Ldfld, Speed("trueEndSpeed")), I(Stloc_0));
            Assert.Equal(new[] { "ldarg.0", "ldfld", "ldc.r4", "mul", "stloc.0" }, OpCodes(fixedUpdate));

            var movement = Patched("RoR2.ReprieveVehicle.FixedUpdateMovement",
                I(Ldarg_0), I(Ldfld, Speed("turnSpeedCoeficient", "RoR2.ReprieveVehicle")), I(Stloc_0),
                I(Ldarg_0), I(Ldfld, Speed("currentSpeed")), I(Stloc_1));
            // Field and method operands are compared by name. The turn coefficient stored in local
            // 0 now comes from ReprieveTurnCoefficient, given the original coefficient, the
            // current speed, the starting speed and the end speed times a constant.
            Assert.Equal(new[] { "ldarg.0", "turnSpeedCoeficient", "ldarg.0", "currentSpeed", "ldarg.0", "startingSpeed", "ldarg.0", "trueEndSpeed", "ldc.r4", "mul", "ReprieveTurnCoefficient", "stloc.0" },
                movement.Body.Instructions.Take(12).Select(i => i.Operand is MemberReference m ? m.Name : i.OpCode.Name));
        }

        [Fact]
        public void TurnCoefficientFallsLinearlyWithSpeedAndGraceNeedsEveryCondition()
        {
            // With start 10 and maximum 30, the coefficient 1 falls linearly: 20 gives 0.6, and 40
            // is clamped to 0.2. Below the start, 2 stays 2.
            Assert.Equal(.6f, SeekerBalance.ReprieveTurnCoefficient(1f, 20f, 10f, 30f), 5);
            Assert.Equal(.2f, SeekerBalance.ReprieveTurnCoefficient(1f, 40f, 10f, 30f), 5);
            Assert.Equal(2f, SeekerBalance.ReprieveTurnCoefficient(2f, 5f, 10f, 30f), 5);
            // A maximum not above the start is a step at the start.
            Assert.Equal(1f, SeekerBalance.ReprieveTurnCoefficient(1f, 10f, 10f, 10f), 5);
            Assert.Equal(.2f, SeekerBalance.ReprieveTurnCoefficient(1f, 11f, 10f, 5f), 5);

            // Alive, low, Seeker and holding Grace, with Grace not spent and defenses not disabled; any one flipped refuses.
            bool Grace(int flip)
            {
                // The first four flags are true and the last two false; flip -1 changes none, and
                // 0 to 5 change exactly that one.
                var f = Enumerable.Range(0, 6).Select(i => (i == flip) != (i < 4)).ToArray();
                return SeekerBalance.CanConsumeGrace(f[0], f[1], f[2], f[3], f[4], f[5]);
            }
            Assert.True(Grace(-1));
            Assert.All(Enumerable.Range(0, 6), flip => Assert.False(Grace(flip)));
        }

        [Fact]
        public void SitesThrowOnAChangedLayoutBeforeEditing()
        {
            var starting = Speed("startingSpeed");
            // The layouts used are: starting speed stored twice, the end speed declared on the
            // wrong type, the turn load without the speed load, and a local in place of the
            // constant before the self-revive store.
            ThrowsUnchanged(il => SeekerBalance.PatchReprieveSpeed(il.Body, enter: true), I(Ldloc_0), I(Stfld, starting), I(Ldloc_1), I(Stfld, starting));
            ThrowsUnchanged(il => SeekerBalance.PatchReprieveSpeed(il.Body, enter: false), I(Ldarg_0), I(Ldfld, Speed("trueEndSpeed", "RoR2.ReprieveVehicle")));
            ThrowsUnchanged(il => SeekerBalance.PatchReprieveTurn(il.Body), I(Ldarg_0), I(Ldfld, Speed("turnSpeedCoeficient", "RoR2.ReprieveVehicle")), I(Stloc_0));
            ThrowsUnchanged(il => SeekerBalance.PatchSelfReviveGrant(il.Body), I(Ldloc_0), I(Ldloc_1), I(Stfld, Field("RoR2.CharacterMaster", "seekerSelfRevive", typeof(bool))));
        }
    }
}
