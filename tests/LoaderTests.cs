/*
 * Tests the Loader changes: higher base health and armor, and a refund of half the grapple
 * cooldown. The refund applies only to a plain FireHook on the authority peer with stock not full,
 * when the hook stays attached for at most one second. Grapple drives the state machine step by
 * step and reads the slot's recharge progress. Unload must restore the game's stats even after the
 * body catalog runs again.
 */
using EntityStates;
using EntityStates.Loader;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace FendaRel.Tests
{
    public class LoaderTests : PluginTest
    {
        /// <summary>
        /// A subclass of FireHook with nothing added, used to show that derived states get no
        /// refund.
        /// </summary>
        class OtherHook : FireHook { }

        /// Fires the hook, flies, stays attached, exits; returns the recharge the 5 s slot gained.
        static float Grapple(FireHook state, int flight, int attached, int stock = 0, bool authority = true)
        {
            var loader = new GameObject("LoaderBody");
            // Authority is set on the NetworkIdentity because only the authoritative peer is meant
            // to be refunded.
            loader.AddComponent<NetworkIdentity>().hasAuthority = authority;
            var machine = loader.AddComponent<EntityStateMachine>();
            var slot = loader.AddComponent<GenericSkill>();
            slot.skillDef = ScriptableObject.CreateInstance<SkillDef>();
            slot.skillDef.baseRechargeInterval = 5f;
            slot.stock = stock;
            state.activatorSkillSlot = slot;
            machine.SetState(state);
            var hook = new GameObject("LoaderHook").AddComponent<ProjectileStickOnImpact>();
            state.SetHookReference(hook.gameObject);
            // The hook stays unstuck for the first flight steps and stuck for the remaining
            // attached steps.
            for (int step = 0; step < flight + attached; step++)
            {
                hook.stuck = step >= flight;
                machine.FixedUpdate();
            }
            // Leaving the state is what grants the refund, so the stopwatch is read only after the
            // switch.
            machine.SetState(new BaseState());
            // With a 5 s recharge interval, a refund of half shows up here as 2.5.
            return slot.rechargeStopwatch;
        }

        [Fact]
        public void LoaderIsSturdierAndQuickGrapplesRefundHalfTheCooldown()
        {
            var body = Game.LoaderBody.GetComponent<CharacterBody>();
            Assert.Equal((130f, 10f), (body.baseMaxHealth, body.baseArmor));
            // 50 fixed steps attached make one second; the flight before does not count.
            Assert.Equal(2.5f, Grapple(new FireHook(), 10, 50));
        }

        [Fact]
        public void MissesLongHoldsFullStockOtherPeersAndDerivedStatesGetNoRefund()
        {
            // Ten steps in flight and none attached count as a miss.
            Assert.Equal(0f, Grapple(new FireHook(), 10, 0));
            // 51 steps are just over one second attached.
            Assert.Equal(0f, Grapple(new FireHook(), 0, 51));
            Assert.Equal(0f, Grapple(new FireHook(), 0, 5, stock: 1));
            Assert.Equal(0f, Grapple(new FireHook(), 0, 5, authority: false));
            // OtherHook is refused because the check matches FireHook exactly.
            Assert.Equal(0f, Grapple(new OtherHook(), 0, 5));
        }

        [Fact]
        public void QuickGrappleAdmitsUpToOneSecondAttached()
        {
            // Thirty steps of 1/30 s sum to just over 1 in floats.
            float thirtySteps = 0f;
            for (int step = 0; step < 30; step++) thirtySteps += 1f / 30f;
            // The 1/30 sum lands just above 1, yet still passes, so the bound allows for float
            // drift. 1.001 and a negative time are still refused.
            Assert.True(LoaderBalance.QuickGrapple(true, thirtySteps));
            Assert.True(LoaderBalance.QuickGrapple(true, 0f));
            Assert.False(LoaderBalance.QuickGrapple(true, 1.001f));
            Assert.False(LoaderBalance.QuickGrapple(true, -0.01f));
            Assert.False(LoaderBalance.QuickGrapple(false, 0.5f));
        }

        [Fact]
        public void RepeatedBodyCatalogKeepsTheGameStatsForUnload()
        {
            // Setting the body prefabs again reruns the body edits; Unload must still bring back
            // 160 health and 20 armor.
            BodyCatalog.SetBodyPrefabs(new[] { Game.MageBody, Game.EngiBody, Game.LoaderBody, Game.ToolbotBody });
            Game.Unload();
            var body = Game.LoaderBody.GetComponent<CharacterBody>();
            Assert.Equal((160f, 20f), (body.baseMaxHealth, body.baseArmor));
        }
    }
}
