/*
 * Tests CHEF's roll, Yes Chef and Ice Box changes. Some states run on stub motors; IL edits are
 * applied to short instruction lists built with LayoutCheck's I, Field and Method. Patched returns
 * the edited method, so OpCodes can inspect it and Emitted can run the inserted code.
 * ThrowsUnchanged checks that an edit refuses a layout it does not expect before it changes
 * anything. ChefBalance and IceBoxVolley are tested directly with fixed inputs.
 */
using System;
using System.Linq;
using EntityStates;
using EntityStates.Chef;
using KinematicCharacterController;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using static Mono.Cecil.Cil.OpCodes;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static FendaRel.Tests.LayoutCheck;

namespace FendaRel.Tests
{
    public class ChefTests : PluginTest
    {
        /// <summary>
        /// Builds a call to EntityStateMachine.FindByCustomName, which is the anchor for the
        /// YesChef.OnEnter edit.
        /// </summary>
        static Instruction FindBody() => I(Call, Method("RoR2.EntityStateMachine", "FindByCustomName", typeof(EntityStateMachine), typeof(GameObject), typeof(string)));

        [Fact]
        public void RollCannotClimbOrLaunchAndYesChefKeepsIt()
        {
            var chef = new GameObject("ChefBody");
            var machine = chef.AddComponent<EntityStateMachine>();
            machine.customName = "Body";
            chef.AddComponent<RoR2.CharacterMotor>();
            var motor = chef.AddComponent<KinematicCharacterMotor>();
            motor.MaxStableSlopeAngle = 70f;
            var roll = new RolyPoly();
            machine.SetState(roll);
            // The roll changes the motor directly. The 70 set above is the value that must return
            // once the roll ends.
            roll.StartRolyPoly();
            Assert.Equal(StepHandlingMethod.None, motor.StepHandling);
            Assert.Equal(60f, motor.MaxStableSlopeAngle);

            // A 70-degree face is walled off, and sliding into it gains no upward speed.
            var steep = new Vector3(Mathf.Cos(20f * Mathf.Deg2Rad), Mathf.Cos(70f * Mathf.Deg2Rad), 0f);
            Assert.True(motor.GetObstructionNormal(steep, false) == new Vector3(1f, 0f, 0f));
            var velocity = new Vector3(-10f, 0f, 0f);
            motor.HandleVelocityProjection(ref velocity, steep, false);
            Assert.Equal(0f, velocity.y, 4);
            Assert.True(velocity.x < 0f);
            motor.LastGroundingStatus.IsStableOnGround = true;
            motor.BaseVelocity = new Vector3(5f, 3f, 0f);
            // On stable ground, the motor's update removes the upward part of the base velocity,
            // so (5, 3, 0) becomes (5, 0, 0).
            chef.GetComponent<RoR2.CharacterMotor>().AfterCharacterUpdate(.02f);
            Assert.True(motor.BaseVelocity == new Vector3(5f, 0f, 0f));

            var yesChef = new YesChef { outer = chef.AddComponent<EntityStateMachine>() };
            bool moved = false, acted = false;
            // While the Body machine rolls, YesChef's movement and input handlers never reach the
            // original methods.
            HookDispatch.Chain<On.EntityStates.GenericCharacterMain.orig_HandleMovements>(_ => moved = true)(yesChef);
            HookDispatch.Chain<On.EntityStates.GenericCharacterMain.orig_PerformInputs>(_ => acted = true)(yesChef);
            Assert.False(moved || acted);
            var enter = Patched("EntityStates.Chef.YesChef.OnEnter", I(Ldarg_0), FindBody(), I(Stloc_0));
            Assert.Equal(new[] { "ldarg.0", "call", "callvirt", "stloc.0" }, OpCodes(enter));
            // The inserted code maps the found machine to the one that is kept. The rolling Body
            // machine becomes null, and YesChef's own machine passes through.
            var keep = Emitted<Func<EntityStateMachine, EntityStateMachine>>(enter);
            Assert.Null(keep(machine));
            Assert.Same(yesChef.outer, keep(yesChef.outer));

            // Leaving the roll restores the motor's step handling and slope, and lets YesChef's
            // movement through again.
            machine.SetState(new GenericCharacterMain());
            Assert.Equal(StepHandlingMethod.Standard, motor.StepHandling);
            Assert.Equal(70f, motor.MaxStableSlopeAngle);
            HookDispatch.Chain<On.EntityStates.GenericCharacterMain.orig_HandleMovements>(_ => moved = true)(yesChef);
            Assert.True(moved);
            UnityEngine.Object.Destroy(chef);
        }

        [Fact]
        public void IceBoxSpreadsTwoOfThreeCubesAndBoostHits1000Percent()
        {
            var fired = Field("EntityStates.Chef.IceBox", "iceCubesFired", typeof(int));
            // The pattern increments iceCubesFired, then stores local 0 as the projectile
            // rotation. The edit inserts a call after ldloc.0 that takes the rotation, the updated
            // cube count and the state.
            var spread = Patched("EntityStates.Chef.IceBox.FireIceCube",
                I(Ldarg_0), I(Ldarg_0), I(Ldfld, fired), I(Ldc_I4_1), I(Add), I(Stfld, fired),
                I(Ldloca_S, new VariableDefinition(Type("RoR2.Projectile.FireProjectileInfo"))), I(Ldloc_0),
                I(Stfld, Field("RoR2.Projectile.FireProjectileInfo", "rotation", typeof(Quaternion))));
            Assert.Equal(new[] { "ldloc.0", "ldarg.0", "ldfld", "ldarg.0", "callvirt", "stfld" }, OpCodes(spread).Skip(7));
            var aim = Emitted<Func<Quaternion, int, IceBox, Quaternion>>(spread);
            var state = new IceBox();
            // Gives each cube's angle in degrees from straight ahead. Math.Min keeps rounding
            // above 1 out of Math.Acos.
            double[] Angles() => new[] { 1, 2, 3 }.Select(n => Math.Acos(Math.Min(1f, Vector3.Dot(aim(Quaternion.identity, n, state) * Vector3.forward, Vector3.forward))) * 180 / Math.PI).ToArray();
            var angles = Angles();
            Assert.Single(angles, a => a < .01);
            Assert.Equal(2, angles.Count(a => a > .49 && a < 2.51));
            // Every cube of one cast reads the same volley.
            Assert.Equal(angles, Angles());

            var boosted = Patched("EntityStates.Chef.IceBox.FireBoostedIceCube", I(Ldarg_0), I(Ldfld, Field("EntityStates.Chef.IceBox", "boostedProjectileDmgCoefficient", typeof(float))), I(Stloc_0));
            // The boosted shot still reads boostedProjectileDmgCoefficient, but it pops that value
            // and stores ChefBalance.BoostedIceDamage instead.
            Assert.Equal(new[] { "ldarg.0", "ldfld", "pop", "ldc.r4", "stloc.0" }, OpCodes(boosted));
            Assert.Equal(ChefBalance.BoostedIceDamage, boosted.Body.Instructions[3].Operand);
        }

        [Fact]
        public void RollLimitsAndVolleyFollowTheirRules()
        {
            // CancelCrestLift is true only when the first flag is set and the other two are clear.
            Assert.True(ChefBalance.CancelCrestLift(true, false, false));
            Assert.False(ChefBalance.CancelCrestLift(true, false, true));
            Assert.False(ChefBalance.CancelCrestLift(false, false, false));
            Assert.False(ChefBalance.CancelCrestLift(true, true, false));
            // CollisionUpSpeed cases: a negative first value gives 0, 5 is cut to a limit of 3,
            // and a limit of -4 wins even over 0.
            Assert.Equal(0f, ChefBalance.CollisionUpSpeed(-2f, 3f));
            Assert.Equal(1f, ChefBalance.CollisionUpSpeed(1f, 3f));
            Assert.Equal(3f, ChefBalance.CollisionUpSpeed(5f, 3f));
            Assert.Equal(-4f, ChefBalance.CollisionUpSpeed(0f, -4f));

            // Across 20 seeds, each volley has exactly one centred cube and two offsets with a
            // length between 0.5 and 2.5.
            for (int seed = 0; seed < 20; seed++)
            {
                var volley = new IceBoxVolley(new System.Random(seed));
                var offsets = Enumerable.Range(1, 3).Select(volley.Offset).ToArray();
                Assert.Single(offsets, o => o == (0f, 0f));
                Assert.All(offsets.Where(o => o != (0f, 0f)), o => Assert.InRange(Math.Sqrt(o.yaw * o.yaw + o.pitch * o.pitch), .4999, 2.5001));
                // Cube numbers outside 1 to 3 take the nearest end: 0 reads cube 1 and 4 reads
                // cube 3.
                Assert.Equal(offsets[0], volley.Offset(0));
                Assert.Equal(offsets[2], volley.Offset(4));
            }
        }

        [Fact]
        public void HooksThrowOnAChangedLayoutBeforeEditing()
        {
            var rotation = Field("RoR2.Projectile.FireProjectileInfo", "rotation", typeof(Quaternion));
            // Each edit is given a layout it does not expect: a doubled rotation store, a static
            // read of the boosted coefficient, or two FindByCustomName calls.
            ThrowsUnchanged(ILHooks.For("EntityStates.Chef.IceBox.FireIceCube").Single().Invoke, I(Ldloc_0), I(Stfld, rotation), I(Ldloc_0), I(Stfld, rotation));
            ThrowsUnchanged(ILHooks.For("EntityStates.Chef.IceBox.FireBoostedIceCube").Single().Invoke, I(Ldarg_0), I(Ldsfld, Field("EntityStates.Chef.IceBox", "boostedProjectileDmgCoefficient", typeof(float))));
            ThrowsUnchanged(ILHooks.For("EntityStates.Chef.YesChef.OnEnter").Single().Invoke, FindBody(), FindBody());
        }
    }
}
