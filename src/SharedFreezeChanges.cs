/*
 * Shares the two frozen-execution IL hooks between any number of users through a reference count.
 * The first Acquire installs them, each returned lease releases its count once, and the last
 * release removes them.
 */
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using System;

namespace FendaRel;

internal static class SharedFreezeChanges
{
    /// <summary>
    /// Number of outstanding leases; the hooks are installed exactly while it is above zero.
    /// </summary>
    private static int owners;

    internal static bool Active => owners > 0;

    internal static IDisposable Acquire()
    {
        if (owners == 0)
        {
            try
            {
                IL.RoR2.HealthComponent.TakeDamageProcess += FrozenExecution;
                IL.RoR2.HealthComponent.GetHealthBarValues += FrozenHealthBar;
            }
            catch
            {
                // If either install throws, both are removed and the count stays unchanged.
                IL.RoR2.HealthComponent.TakeDamageProcess -= FrozenExecution;
                IL.RoR2.HealthComponent.GetHealthBarValues -= FrozenHealthBar;
                throw;
            }
        }
        owners++;
        return new Lease();
    }

    private static void FrozenExecution(ILContext il) => PatchFrozenThreshold(il, healthBar: false);
    private static void FrozenHealthBar(ILContext il) => PatchFrozenThreshold(il, healthBar: true);

    private static void PatchFrozenThreshold(ILContext il, bool healthBar)
    {
        foreach (var site in ArtificerBalance.FrozenExecuteSites(il.Body, healthBar))
        {
            // At each site, the float left on the stack goes with this HealthComponent to a
            // delegate. The delegate returns the frozen execute fraction for the body's name, or
            // the original value when there is no body.
            var cursor = new ILCursor(il);
            cursor.Goto(site, MoveType.After);
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate((float vanilla, HealthComponent health) => health.body
                ? ArtificerBalance.FrozenExecuteFraction(BodyCatalog.GetBodyName(health.body.bodyIndex))
                : vanilla);
        }
    }

    private sealed class Lease : System.IDisposable
    {
        private bool disposed;
        public void Dispose()
        {
            // A repeated Dispose on one lease is ignored, so it cannot release another owner's
            // count.
            if (disposed) return;
            disposed = true;
            if (--owners != 0) return;
            IL.RoR2.HealthComponent.TakeDamageProcess -= FrozenExecution;
            IL.RoR2.HealthComponent.GetHealthBarValues -= FrozenHealthBar;
        }
    }
}
