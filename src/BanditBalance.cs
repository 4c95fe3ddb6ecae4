/*
 * Holds the fixed Blast numbers, the horizontal layout of up to six stock pips, and a per-body
 * clock that enforces the minimum gap between shots.
 */
using System;

namespace FendaRel {
    internal static class BanditBalance {
        internal const int BlastBaseCharges = 6;
        internal const float BlastMinimumBaseInterval = 0.3f;
        internal const float BlastSpreadMultiplier = 0.5f;
        internal const float BlastBloomMultiplier = 0.5f;
        internal const float BlastRadiusMultiplier = 1.2f;
        internal const float StockPipSpacing = 8f;

        internal static float GetStockPipX(int pipIndex, int activeStockCount) {
            // Clamps the count to 1..6 and centres the pips on zero. With 6 stocks, pip 0 is at
            // -20 and pip 5 at 20. With 4 stocks, pips 0–3 span -12 to 12.
            int displayedCharges = Math.Max(1, Math.Min(activeStockCount, BlastBaseCharges));
            return (pipIndex - (displayedCharges - 1) * 0.5f) * StockPipSpacing;
        }

        internal static string GetDescription(string token) {
            if(token == "BANDIT2_PRIMARY_ALT_DESCRIPTION")
                return "Fire a rifle blast for <style=cIsDamage>330% damage</style>. " +
                    "Can hold up to <color=#C586FF><b>6 bullets</b></color>. " +
                    "<color=#C586FF><b>Pierces enemies, stopping at terrain. Shot radius is 20% larger. Spread and bloom are reduced by 50%. Fires at most once every 0.3 seconds, independent of attack speed, reloads and skill interrupts.</b></color>";
            return null;
        }
    }

    internal sealed class BlastShotClock {
        /// <summary>
        /// Starts at negative infinity, so the first shot is always allowed. A shot at time 10
        /// blocks until 10.3.
        /// </summary>
        float nextShot = float.NegativeInfinity;
        internal bool CanFire(float now) => now >= nextShot;
        internal void RecordShot(float now) => nextShot = now + BanditBalance.BlastMinimumBaseInterval;
    }
}
