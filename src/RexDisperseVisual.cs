/*
 * Draws a brief flat range ring on clients by borrowing a ring material from an existing sonic
 * effect and emitting one world-aligned quad particle from a new object just above the origin. The
 * particle grows and then fades, and the object and its runtime mesh are destroyed shortly after
 * its lifetime, or at once if setup throws.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaRel;

internal static class RexDisperseVisual
{
    internal const float Lifetime = .2F;

    internal static void Spawn(GameObject sonicEffect, Vector3 origin)
    {
        // Purely visual, so nothing is created unless a client is running.
        if (!NetworkClient.active) return;
        // Searches inactive children too and takes the first material whose name has the prefix
        // under ordinal comparison; the m check skips empty material slots.
        var disperseMaterial = sonicEffect.GetComponentsInChildren<ParticleSystemRenderer>(true)
                                          .SelectMany(r => r.sharedMaterials)
                                          .FirstOrDefault(m => m && m.name.StartsWith("matOmniRing1Generic", StringComparison.Ordinal));
        if (!disperseMaterial) throw new InvalidOperationException("REX's existing ring material was not found.");

        var host = new GameObject("ZalriroDisperseRangeRing");
        Mesh quad = null;
        host.transform.position = origin + Vector3.up * .15F;
        try
        {
            var particles = host.AddComponent<ParticleSystem>();
            // Stopped and cleared first because Unity does not allow changing duration while the
            // system is playing.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = Lifetime;
            main.startLifetime = Lifetime;
            main.startSpeed = 0F;
            main.startSize = 26F;
            main.startColor = new Color(.72F, .95F, .65F, .8F);
            main.startRotation3D = true;
            // A 90 degree turn about X lays the XY quad flat, and World alignment keeps it flat.
            main.startRotationX = Mathf.PI / 2F;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1;
            main.gravityModifier = 0F;

            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;

            var size = particles.sizeOverLifetime;
            size.enabled = true;
            // Linear rise (tangent 1.28 = .96 / .75) from .04 to 1 by 75% of lifetime, then held:
            // 26 * .04 = 1.04 units wide at spawn and 26 by .15 s.
            size.size = new(1F, new AnimationCurve(
                new(0F, .04F, 0F, 1.28F),
                new(.75F, 1F, 1.28F, 0F),
                new(1F, 1F, 0F, 0F)));

            var color = particles.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha holds at 1 until 75% of lifetime, when growth ends, then fades to 0.
            gradient.SetKeys(
                [new(Color.white, 0F), new(Color.white, 1F)],
                [new(1F, 0F), new(1F, .75F), new(0F, 1F)]);
            color.color = gradient;

            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            quad = new Mesh
            {
                name = "ZalriroDisperseRingQuad",
                vertices = [new(-.5F, -.5F, 0F), new(.5F, -.5F, 0F), new(.5F, .5F, 0F), new(-.5F, .5F, 0F)],
                uv = [new(0F, 0F), new(1F, 0F), new(1F, 1F), new(0F, 1F)],
                triangles = [0, 1, 2, 0, 2, 3]
            };
            quad.RecalculateBounds();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = quad;
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.sharedMaterial = disperseMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            particles.Play();
            particles.Emit(1);

            UnityEngine.Object.Destroy(host, Lifetime + .1F);
            // The mesh is built at runtime and is not freed with the host, so it gets its own
            // timed Destroy.
            UnityEngine.Object.Destroy(quad, Lifetime + .1F);
        }
        catch
        {
            UnityEngine.Object.Destroy(host);
            if (quad) UnityEngine.Object.Destroy(quad);
            throw;
        }
    }
}
