/*
 * Changes Void Fiend's balance through hooks on body and projectile catalog loading, on the
 * primary beam's IL, on three Suppress states and on localized-string lookup. Enable installs each
 * hook group only when ChangeGroups enables it. The catalog hooks edit the shared prefabs once,
 * and the stored references act as the "already changed" flags. Any exception in Enable or in a
 * catalog hook goes through Fail, so a partial setup is rolled back by the same path as a normal
 * shutdown.
 */
using BepInEx.Logging;
using EntityStates.VoidSurvivor.Weapon;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FendaRel;

/// <summary>
/// Applies the Void Fiend changes and records each original value; Dispose, which Fail also calls,
/// writes them back and removes the hooks newest first.
/// </summary>
internal sealed class VoidFiendChanges : IDisposable
{
    private readonly ManualLogSource log;
    /// <summary>
    /// Holds one removal per Add, in install order, so the newest hook sits at the end.
    /// </summary>
    private readonly List<Action> cleanup = [];
    /// <summary>
    /// Non-null means the body prefab has been changed and originalOutOfCombatCorruption holds the
    /// value to put back.
    /// </summary>
    private VoidSurvivorController controller;
    private float originalOutOfCombatCorruption;
    /// <summary>
    /// floodFlight and floodExplosion are set together, and only floodExplosion is tested as the
    /// flag for both.
    /// </summary>
    private ProjectileSimple floodFlight;
    private ProjectileImpactExplosion floodExplosion;
    /// <summary>
    /// Radius and expiry come from the explosion component; speed and lifetime come from the flight
    /// component.
    /// </summary>
    private float originalFloodRadius, originalFloodExpiry, originalFloodSpeed, originalFloodLifetime;

    internal VoidFiendChanges(ManualLogSource log)
    {
        this.log = log;
    }

    internal void Enable()
    {
        try
        {
            if (ChangeGroups.Enabled("Void Fiend", "Passive"))
                Add(() => On.RoR2.BodyCatalog.SetBodyPrefabs += Bodies, () => On.RoR2.BodyCatalog.SetBodyPrefabs -= Bodies);
            if (ChangeGroups.Enabled("Void Fiend", "Primary"))
                Add(() => IL.EntityStates.VoidSurvivor.Weapon.FireHandBeam.OnEnter += PrimaryFalloff, () => IL.EntityStates.VoidSurvivor.Weapon.FireHandBeam.OnEnter -= PrimaryFalloff);
            if (ChangeGroups.Enabled("Void Fiend", "Secondary"))
                Add(() => On.RoR2.ProjectileCatalog.SetProjectilePrefabs += Projectiles, () => On.RoR2.ProjectileCatalog.SetProjectilePrefabs -= Projectiles);
            if (ChangeGroups.Enabled("Void Fiend", "Special"))
            {
                Add(() => On.EntityStates.VoidSurvivor.Weapon.CrushCorruption.OnEnter += Heal, () => On.EntityStates.VoidSurvivor.Weapon.CrushCorruption.OnEnter -= Heal);
                Add(() => On.EntityStates.VoidSurvivor.Weapon.ChargeCrushHealth.OnEnter += CorruptedCharge, () => On.EntityStates.VoidSurvivor.Weapon.ChargeCrushHealth.OnEnter -= CorruptedCharge);
                Add(() => On.EntityStates.VoidSurvivor.Weapon.CrushHealth.OnEnter += CorruptedCrush, () => On.EntityStates.VoidSurvivor.Weapon.CrushHealth.OnEnter -= CorruptedCrush);
            }
            // The description hook is added whatever the groups are, because Description checks
            // each token itself.
            Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description, () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
            log.LogInfo("Void Fiend changes ENABLED: primary damage falls from 100% at 50m to 50% at 100m; corrupted Flood 15m radius, 50 m/s, 150s lifetime; Suppress heals 20%, corrupted Suppress crushes 20% health with half-length charge and recovery; 2 Corruption per second out of combat.");
        }
        catch (Exception error)
        {
            // Any hook that was added before the throw is still removed, because Add listed its
            // removal first.
            Fail(error);
        }
    }

    /// <summary>
    /// The removal is recorded before installing, so if install throws, Dispose still runs it.
    /// </summary>
    private void Add(Action install, Action remove)
    {
        cleanup.Add(remove);
        install();
    }

    private void Fail(Exception error)
    {
        Dispose();
        log.LogError($"Void Fiend setup failed; restored its values and removed its hooks. {error}");
    }

    public void Dispose()
    {
        // Unity's bool conversion is false for null or destroyed objects, so a value is only
        // written back to a prefab that still exists.
        if (controller) controller.corruptionPerSecondOutOfCombat = originalOutOfCombatCorruption;
        if (floodExplosion)
        {
            floodExplosion.blastRadius = originalFloodRadius;
            floodExplosion.lifetime = originalFloodExpiry;
            floodFlight.desiredForwardSpeed = originalFloodSpeed;
            floodFlight.lifetime = originalFloodLifetime;
        }
        // Cleared so a later catalog pass captures fresh originals and a repeated Dispose skips
        // the restores.
        controller = null;
        floodFlight = null;
        floodExplosion = null;
        // Runs backwards so the newest hook comes off first. Each removal has its own try, so one
        // failure does not stop the rest.
        for (int i = cleanup.Count - 1; i >= 0; i--)
        {
            try { cleanup[i](); }
            catch (Exception error) { log.LogError($"Void Fiend hook cleanup failed: {error}"); }
        }
        // Emptied so that a later Dispose, for example after Fail, does not run the removals
        // twice.
        cleanup.Clear();
    }

    private void Bodies(On.RoR2.BodyCatalog.orig_SetBodyPrefabs orig, GameObject[] prefabs)
    {
        try
        {
            // Only the first pass captures, so a repeat pass cannot record the changed rate.
            if (!controller)
            {
                // Single throws when no prefab, or more than one, has this name. GetComponent
                // gives null when the component is missing. Both cases reach Fail.
                var found = prefabs.Single(p => p.name == "VoidSurvivorBody").GetComponent<VoidSurvivorController>();
                if (!found) throw new InvalidOperationException("Void Fiend's body prefab layout changed.");
                // The original is read before the new rate is written, so Dispose restores the
                // game's own value.
                originalOutOfCombatCorruption = found.corruptionPerSecondOutOfCombat;
                controller = found;
                found.corruptionPerSecondOutOfCombat = VoidFiendBalance.OutOfCombatCorruption;
            }
        }
        catch (Exception error) { Fail(error); }
        // orig runs even after a failure so the catalog still loads.
        orig(prefabs);
    }

    private void Projectiles(On.RoR2.ProjectileCatalog.orig_SetProjectilePrefabs orig, GameObject[] prefabs)
    {
        try
        {
            if (!floodExplosion)
            {
                var bomb = prefabs.Single(p => p.name == "VoidSurvivorCorruptedFloodProjectile");
                var flight = bomb.GetComponent<ProjectileSimple>();
                var explosion = bomb.GetComponent<ProjectileImpactExplosion>();
                // Both components are checked before any field changes, so a layout mismatch
                // leaves the prefab untouched.
                if (!flight || !explosion) throw new InvalidOperationException("Corrupted Flood's projectile layout changed.");
                originalFloodRadius = explosion.blastRadius;
                originalFloodExpiry = explosion.lifetime;
                originalFloodSpeed = flight.desiredForwardSpeed;
                originalFloodLifetime = flight.lifetime;
                floodFlight = flight;
                floodExplosion = explosion;
                // Impact detonation is left as the game has it; only the timers, speed and radius
                // change.
                explosion.blastRadius = VoidFiendBalance.CorruptedFloodRadius;
                // The explosion's expiry and the flight's lifetime get the same value, so the
                // bomb's detonation timer and its flight time end together.
                explosion.lifetime = VoidFiendBalance.CorruptedFloodLifetime;
                flight.desiredForwardSpeed = VoidFiendBalance.CorruptedFloodSpeed;
                flight.lifetime = VoidFiendBalance.CorruptedFloodLifetime;
            }
        }
        catch (Exception error) { Fail(error); }
        // Runs after the edits, so the catalog registers the changed prefab.
        orig(prefabs);
    }

    private static void PrimaryFalloff(ILContext il)
    {
        // PrimaryFireSite finds the index of the Fire call. Before places the cursor ahead of it,
        // so the bullet is on top of the stack when the delegate runs.
        var cursor = new ILCursor(il);
        // The delegate sits between the bullet and its Fire call and returns the bullet, so Fire
        // still consumes it.
        cursor.Goto(VoidFiendBalance.PrimaryFireSite(il.Body), MoveType.Before);
        cursor.EmitDelegate<Func<BulletAttack, BulletAttack>>(bullet =>
        {
            // Added to each bullet as it is fired, and it uses each hit's own distance, so hits
            // from one shot can scale differently.
            bullet.modifyOutgoingDamageCallback += (BulletAttack attack, ref BulletAttack.BulletHit hit, DamageInfo info) =>
                info.damage *= VoidFiendBalance.PrimaryDamageMultiplier(hit.distance);
            return bullet;
        });
    }

    /// <summary>
    /// The Suppress values are set before orig because OnEnter reads them there.
    /// </summary>
    private static void Heal(On.EntityStates.VoidSurvivor.Weapon.CrushCorruption.orig_OnEnter orig, CrushCorruption self)
    {
        // Overwritten on every entry, so the heal is a fixed fraction rather than scaled from the
        // game's value.
        self.selfHealFraction = VoidFiendBalance.HealFraction;
        orig(self);
    }

    private static void CorruptedCharge(On.EntityStates.VoidSurvivor.Weapon.ChargeCrushHealth.orig_OnEnter orig, ChargeCrushHealth self)
    {
        // A multiplier is applied to this instance's duration, for example 0.5 turns a 1 s charge
        // into 0.5 s.
        self.baseDuration *= VoidFiendBalance.CorruptedCastMultiplier;
        orig(self);
    }

    /// <summary>
    /// A negative heal fraction is what crushes health.
    /// </summary>
    private static void CorruptedCrush(On.EntityStates.VoidSurvivor.Weapon.CrushHealth.orig_OnEnter orig, CrushHealth self)
    {
        self.selfHealFraction = VoidFiendBalance.SelfDamageFraction;
        // Uses the same multiplier as the charge state, so the charge and the crush both shorten
        // together.
        self.baseDuration *= VoidFiendBalance.CorruptedCastMultiplier;
        orig(self);
    }

    private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
    {
        // GetDescription may give null for a token it does not cover, and then ?? falls back to
        // the game's own text, as it does for a disabled token.
        var text = ChangeGroups.DescriptionEnabled("Void Fiend", token) ? VoidFiendBalance.GetDescription(token) : null;
        return text ?? orig(self, token);
    }
}
