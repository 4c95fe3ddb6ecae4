/*
 * Holds FIREWALL's settings and helper logic, and tracks one use of the skill to decide whether
 * its cooldown is refunded. The IL helper finds the Destroy call through Mono.Cecil. FirewallUse
 * gathers block and damage events and reports completion once, with a refund when nothing was
 * used.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using On.RoR2;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaRel
{
    // FIREWALL: settings, shield projectile names, the cooldown credit and the
    // description for halving the cooldown when the shield went unused.
    internal static class OperatorBalance
    {
        internal const string ConfigSection = "Operator";
        internal const string ConfigKey = "EnableOperatorChanges";
        internal const string ConfigDescription = "Halve FIREWALL's cooldown if it blocks nothing and deals no damage. Restart after changing this setting.";
        internal const float UnusedCooldownFraction = 0.5f;
        internal const short RefundMessageId = 29873;
        internal const string SkillNameToken = "DRONETECH_UTILITY_ALT_NAME";

        internal static bool IsFirewallProjectile(string name) =>
            name == "ShieldProjectileEmpty" || name == "ShieldProjectile25" ||
            name == "ShieldProjectile50" || name == "ShieldProjectile75" ||
            name == "ShieldProjectile100";

        /// <summary>
        /// Negative intervals clamp to zero, so 12s gives a 6s credit and -3s gives 0s.
        /// </summary>
        internal static float CooldownCredit(float finalInterval) =>
            Math.Max(0f, finalInterval) * UnusedCooldownFraction;

        /// <summary>
        /// Matches any instruction whose operand is UnityEngine.Object.Destroy; Single throws if
        /// the method body has none or several.
        /// </summary>
        internal static Instruction ProjectileBlockSite(MethodBody body) => body.Instructions.Single(i =>
            i.Operand is MethodReference m && m.DeclaringType.FullName == "UnityEngine.Object" && m.Name == "Destroy");

        internal static string GetDescription(string token)
        {
            // Every other token returns null so the caller falls back.
            if (token != "DRONETECH_UTILITY_ALT_DESCRIPTION") return null;
            return "Command a drone to charge up a <style=cIsUtility>shield</style> that blocks damage. Release to fire it forward for <style=cIsDamage>200%-600% damage</style>. <color=#C586FF><b>If FIREWALL blocks nothing and deals no damage, its cooldown is halved.</b></color>";
        }
    }

    // One FIREWALL use: whether it blocked or dealt damage, and whether it may
    // complete once holding has ended and no expected shield is still alive.
    internal sealed class FirewallUse
    {
        private bool completed;
        internal bool Used { get; private set; }
        internal bool HoldingEnded { get; set; }
        internal bool ExpectsProjectile { get; set; }
        internal bool SawProjectile { get; set; }

        internal void Block() => Used = true;
        /// <summary>
        /// Zero-damage hits leave Used false, so a refund stays possible.
        /// </summary>
        internal void Damage(float dealt) { if (dealt > 0f) Used = true; }

        internal bool TryComplete(bool projectilesAlive, out bool refund)
        {
            refund = false;
            // Since && binds tighter than ||, the last test is (ExpectsProjectile &&
            // !SawProjectile). For example, with holding ended and a projectile expected but never
            // seen, this returns false. The first success sets completed, so later calls always
            // return false.
            if (completed || !HoldingEnded || projectilesAlive || ExpectsProjectile && !SawProjectile) return false;
            completed = true;
            refund = !Used;
            return true;
        }
    }
}
