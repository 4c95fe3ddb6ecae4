/*
 * Tests the Huntress changes. Blink's recharge and Arrow Rain's damage coefficient are set on load
 * and restored on unload. Arrow Rain zones are reshaped per instance: the hit box is stretched
 * upward with sphere overlap turned off, and the falling-arrow stream is scaled to match. Other
 * dot zones and the prefab keep their values.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using ArrowRainState = EntityStates.Huntress.ArrowRain;

namespace FendaRel.Tests
{
    public class HuntressTests : PluginTest
    {
        /// A zone at y 10 whose 15 x 4 x 15 hit box sits on it, with a falling-arrow stream.
        static ProjectileDotZone Zone(GameObject zone)
        {
            zone.transform.position = new Vector3(0f, 10f, 0f);
            var box = new GameObject("Hitbox").AddComponent<HitBox>();
            box.transform.localScale = new Vector3(15f, 4f, 15f);
            box.transform.SetParent(zone.transform, false);
            zone.AddComponent<HitBoxGroup>().hitBoxes = new[] { box };
            new GameObject("ArrowsFalling").AddComponent<ParticleSystem>().transform.SetParent(zone.transform, false);
            // Reuses the prefab's existing ProjectileDotZone, so Zone also works on the Arrow Rain
            // prefab.
            return zone.GetComponent<ProjectileDotZone>() ?? zone.AddComponent<ProjectileDotZone>();
        }

        [Fact]
        public void HuntressJob()
        {
            Assert.Equal(6f, Game.Blink.baseRechargeInterval);
            // Arrow Rain's damage coefficient changes only once onLoad runs.
            RoR2Application.onLoad();
            Assert.Equal(2.25f * 1.05f, ArrowRainState.damageCoefficient, 4);

            var prefabArrows = Zone(Game.ArrowRain).GetComponentInChildren<ParticleSystem>();
            var zone = UnityEngine.Object.Instantiate(Game.ArrowRain).GetComponent<ProjectileDotZone>();
            var second = UnityEngine.Object.Instantiate(Game.ArrowRain).GetComponent<ProjectileDotZone>();
            zone.Start();
            second.Start();
            var box = zone.GetComponent<HitBoxGroup>().hitBoxes[0];
            Assert.False(zone.isSphereOverlap);
            // The original 4 m box centred at y 10 runs from 8 to 12. A 102 m box centred at 59
            // still starts at 8 and now reaches 110.
            Assert.Equal(new Vector3(0f, 59f, 0f), box.transform.position);
            Assert.Equal(new Vector3(15f, 102f, 15f), box.transform.lossyScale);
            var arrows = zone.GetComponentInChildren<ParticleSystem>();
            // The particle shape's third axis carries the height, so the stream covers the same
            // 102 m.
            Assert.Equal(new Vector3(15f, 15f, 102f), arrows.shape.scale);
            Assert.Equal(new Vector3(0f, 59f, 0f), arrows.transform.position);
            // Each instance gets 4096 particles and a rate of 1020, the prefab's 10 times the new
            // height of 102. The prefab itself stays at 1000 and 10.
            Assert.Equal((4096, 1020f), (arrows.main.maxParticles, arrows.emission.rateOverTimeMultiplier));
            Assert.Equal(1020f, second.GetComponentInChildren<ParticleSystem>().emission.rateOverTimeMultiplier);
            Assert.Equal((1000, 10f), (prefabArrows.main.maxParticles, prefabArrows.emission.rateOverTimeMultiplier));
            // Starting a zone again keeps the same hit box, so a second Start does not reshape it
            // twice.
            zone.Start();
            Assert.Same(box, zone.GetComponent<HitBoxGroup>().hitBoxes[0]);

            Game.Unload();
            Assert.Equal(2.25f, ArrowRainState.damageCoefficient);
        }

        [Fact]
        public void OtherZonesKeepTheirHitVolume()
        {
            // A zone named as Acrid's breath keeps sphere overlap and its 4 m box, so only Arrow
            // Rain is reshaped.
            var zone = Zone(new GameObject("CrocoBreathProjectile(Clone)"));
            zone.Start();
            Assert.True(zone.isSphereOverlap);
            Assert.Equal(4f, zone.GetComponent<HitBoxGroup>().hitBoxes[0].transform.lossyScale.y);
        }
    }
}
