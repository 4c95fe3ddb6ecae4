/*
 * Holds the MUL-T config section, key and description text, two tuning constants, and replacement
 * descriptions for two MUL-T skills looked up by language token. GetDescription returns null for
 * any other token, which lets a caller tell that no replacement applies.
 */
using RoR2;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using UnityEngine;

namespace FendaRel
{
    internal static class MultBalance
    {
        internal const string ConfigSection = "MUL-T";
        internal const string ConfigKey = "EnableMULTChanges";
        internal const string ConfigDescription =
            "Enable all MUL-T acceleration, Scrap Launcher and Power-Saw changes and descriptions. Restart the game after changing this setting.";
        internal const float BaseAcceleration = 60f;
        internal const float PowerSawRegenDuration = 0.5f;

        /// <summary>
        /// Matching is exact and case-sensitive on the whole token. A null token matches no case
        /// and also yields null.
        /// </summary>
        internal static string GetDescription(string token)
        {
            switch (token)
            {
                case "TOOLBOT_PRIMARY_ALT2_DESCRIPTION":
                    return "Fire a rocket that explodes for <style=cIsDamage>360% damage</style>. Hold up to 4. <color=#C586FF><b>Explosions deal full damage throughout their blast radius, with no damage falloff. Reload speed scales with attack speed.</b></color>";
                case "TOOLBOT_PRIMARY_ALT3_DESCRIPTION":
                    return "Saw nearby enemies for <style=cIsDamage>1000% damage per second</style>. <color=#C586FF><b>Killing an enemy directly with the saw grants Regenerative for 0.5 seconds. DOT and item-proc kills do not trigger it.</b></color>";
            }
            return null;
        }
    }
}
