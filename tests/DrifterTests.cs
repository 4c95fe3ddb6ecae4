/*
 * Tests the Drifter's tornado slam changes. While TornadoSlam runs, allied junk pickups are pulled
 * toward the Drifter, and three steering methods multiply each turnSpeed read by 3.
 * DrifterBalance's radius, speed and read-count checks are tested directly.
 */
using EntityStates;
using EntityStates.Drifter;
using Mono.Cecil.Cil;
using static Mono.Cecil.Cil.OpCodes;
using RoR2;
using UnityEngine;
using Xunit;
using static FendaRel.Tests.LayoutCheck;

namespace FendaRel.Tests
{
    public class DrifterTests : PluginTest
    {
        /// <summary>
        /// Builds a turnSpeed field read for the given state type; the steering edit counts these
        /// reads.
        /// </summary>
        static Instruction TurnSpeed(string type) => I(Ldfld, Field(type, "turnSpeed", typeof(float)));

        [Fact]
        public void SpinningPullsAlliedJunkAndSteersThreeTimesAsHard()
        {
            var drifter = new GameObject("DrifterBody");
            drifter.transform.position = new Vector3(10f, 0f, 0f);
            drifter.AddComponent<CharacterBody>().baseNameToken = "DRIFTER_BODY_NAME";
            drifter.AddComponent<HealthComponent>();
            drifter.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            var machine = drifter.AddComponent<EntityStateMachine>();
            // The pull depends on the body's machine being in TornadoSlam. Setting a plain
            // BaseState turns it off, and a further step adds no speed.
            machine.SetState(new TornadoSlam());
            var junk = new GameObject("Junk");
            var pickup = junk.AddComponent<GravitatePickup>();
            pickup.rigidbody = junk.AddComponent<Rigidbody>();
            (pickup.teamFilter = junk.AddComponent<TeamFilter>()).teamIndex = TeamIndex.Player;
            junk.AddComponent<JunkPickup>().gravitatePickup = pickup;
            junk.GetComponent<JunkPickup>().FixedUpdate();
            // One 0.02 s step of 60 m/s² toward the Drifter.
            Assert.True(pickup.rigidbody.velocity == new Vector3(1.2f, 0f, 0f));
            machine.SetState(new BaseState());
            junk.GetComponent<JunkPickup>().FixedUpdate();
            Assert.True(pickup.rigidbody.velocity == new Vector3(1.2f, 0f, 0f));
            Object.Destroy(drifter);
            Object.Destroy(junk);

            // Pairs each method with its expected number of turnSpeed reads: two for
            // UpdateDirection and one for each OnEnter.
            foreach (var (method, reads) in new[] { ("EntityStates.Drifter.TornadoSlam.OnEnter", 1), ("EntityStates.Drifter.TornadoSlam.UpdateDirection", 2), ("EntityStates.Drifter.ChargeTornadoSlam.OnEnter", 1) })
            {
                var type = method.Substring(0, method.LastIndexOf('.'));
                var steering = Patched(method, reads == 1 ? new[] { I(Ldarg_0), TurnSpeed(type) } : new[] { I(Ldarg_0), TurnSpeed(type), I(Ldarg_0), TurnSpeed(type) });
                var once = new[] { "ldarg.0", "ldfld", "ldc.r4", "mul" };
                // Each read is followed by ldc.r4 3 and mul.
                Assert.Equal(reads == 1 ? once : [.. once, .. once], OpCodes(steering));
                Assert.Equal(3f, steering.Body.Instructions[2].Operand);
            }
        }

        [Fact]
        public void PullRadiusAndSpeedKeepTheirBounds()
        {
            // The radius check accepts 0 through 225 inclusive, and rejects anything above 225 and
            // any negative value.
            Assert.True(DrifterBalance.WithinPullRadius(0f));
            Assert.True(DrifterBalance.WithinPullRadius(225f));
            Assert.False(DrifterBalance.WithinPullRadius(225.01f));
            Assert.False(DrifterBalance.WithinPullRadius(-1f));
            // PullSpeed gives 10 for 0.2 over a 0.02 s step and is held to 30 for 10. A negative
            // input, a zero step and a NaN step all give 0.
            Assert.Equal(30f, DrifterBalance.PullSpeed(10f, .02f));
            Assert.Equal(10f, DrifterBalance.PullSpeed(.2f, .02f), 4);
            Assert.Equal(0f, DrifterBalance.PullSpeed(-1f, .02f));
            Assert.Equal(0f, DrifterBalance.PullSpeed(10f, 0f));
            Assert.Equal(0f, DrifterBalance.PullSpeed(10f, float.NaN));
        }

        [Fact]
        public void SteeringPatchThrowsOnAChangedReadCountBeforeEditing()
        {
            // Two reads of turnSpeed from different types are refused whether one or two reads are
            // expected.
            ThrowsUnchanged(il => DrifterBalance.PatchSteeringReads(il.Body, 2), TurnSpeed("EntityStates.Drifter.TornadoSlam"), TurnSpeed("EntityStates.Drifter.SlamBase"));
            ThrowsUnchanged(il => DrifterBalance.PatchSteeringReads(il.Body, 1), TurnSpeed("EntityStates.Drifter.TornadoSlam"), TurnSpeed("EntityStates.Drifter.ChargeTornadoSlam"));
        }
    }
}
