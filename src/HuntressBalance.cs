/*
 * Holds the Huntress tuning values (Blink cooldown, Arrow Rain damage multiplier and vertical
 * reach) and the replacement descriptions for her utility and special skills. GetDescription
 * returns null for any other token, so a caller can keep the game's text.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace FendaRel
{
    internal static class HuntressBalance
    {
        internal const float BlinkCooldown = 6f;
        /// <summary>
        /// Matches the text's 5% bonus; the quoted 236.25% equals 225% × 1.05.
        /// </summary>
        internal const float ArrowRainDamageMultiplier = 1.05f;
        /// <summary>
        /// The 100 m vertical reach named in the special's description text.
        /// </summary>
        internal const float ArrowRainVerticalReach = 100f;

        /// <summary>
        /// Token matching is exact; the literal text must stay in step with BlinkCooldown,
        /// ArrowRainDamageMultiplier and ArrowRainVerticalReach by hand.
        /// </summary>
        internal static string GetDescription(string token)
        {
            switch (token)
            {
                case "HUNTRESS_UTILITY_DESCRIPTION": return "<style=cIsUtility>Disappear</style> and <style=cIsUtility>teleport</style> forward. <color=#C586FF><b>Base cooldown: 6 seconds.</b></color>";
                case "HUNTRESS_SPECIAL_DESCRIPTION": return "<style=cIsUtility>Teleport</style> into the sky. Target an area to rain arrows, <style=cIsUtility>slowing</style> all enemies and dealing <style=cIsDamage><color=#C586FF><b>236.25%</b></color> damage per second</style>. <color=#C586FF><b>Deals 5% more damage than normal. Hits enemies up to 100m above its horizontal area, including through platforms; falling-arrow visuals fill the column.</b></color>";
                default: return null;
            }
        }
    }
}
