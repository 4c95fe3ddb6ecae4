/*
 * Holds Engineer tuning values, the setting's names and help text, and replacement descriptions
 * for three Engineer skill tokens. GetDescription returns null for any other token, so a caller
 * can keep the game's text.
 */
using BepInEx.Logging;
using EntityStates;
using EntityStates.Engi.EngiWeapon;
using EntityStates.Engi.Mine;
using IL.RoR2;
using MonoMod.Cil;
using On.RoR2;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using System;
using UnityEngine;
using UnityEngine.Networking;
using Mono.Cecil.Cil;
using MethodReference = Mono.Cecil.MethodReference;
using OpCode = Mono.Cecil.Cil.OpCode;
using Object = UnityEngine.Object;

namespace FendaRel
{
    internal static class EngineerBalance
    {
        /// <summary>
        /// Section, key and help text of the Engineer setting. The text says a restart is needed.
        /// </summary>
        internal const string ConfigSection = "Engineer";
        internal const string ConfigKey = "EnableEngineerChanges";
        internal const string ConfigDescription =
            "Enable all Engineer stat, skill and TR58 Carbonizer Turret changes and " +
            "descriptions. Restart the game after changing this setting.";
        internal const float BaseDamage = 13f;
        internal const float LevelDamage = 2.6f;
        /// <summary>
        /// 1 / 1.1 is about 0.909, so multiplying a 1.1 s duration by it gives 1 s.
        /// </summary>
        internal const float GrenadeChargeDurationMultiplier = 1f / 1.1f; // 10% faster.
        /// <summary>
        /// 1000 / 300 is about 3.33, so a 300% damage coefficient scaled by it becomes 1000%,
        /// matching the secondary's description.
        /// </summary>
        internal const float PressureMineFullDamageScale = 1000f / 300f;

        /// <summary>
        /// Maps the primary, secondary and alternate special tokens to their new text. Unmatched
        /// tokens give null.
        /// </summary>
        internal static string GetDescription(string token)
        {
            switch (token)
            {
                case "ENGI_PRIMARY_DESCRIPTION":
                    return "Charge up to <style=cIsDamage>8</style> grenades that deal " +
                        "<style=cIsDamage>100% damage</style> each. <color=#C586FF><b>" +
                        "Charges 10% faster, retaining attack-speed scaling.</b></color>";

                case "ENGI_SECONDARY_DESCRIPTION":
                    return "Place a two-stage mine that deals <style=cIsDamage>300% damage" +
                        "</style>, or <style=cIsDamage><color=#C586FF><b>1000%</b></color>" +
                        " damage</style> if fully armed. Can place up to 4.";

                case "ENGI_SPECIAL_ALT1_DESCRIPTION":
                    return "Place a <style=cIsUtility>mobile</style> turret that <style=cIsUtility>" +
                        "inherits all your items.</style> Fires a laser for <style=cIsDamage>" +
                        "200% damage per second</style> that <style=cIsUtility>slows enemies" +
                        "</style>. Can place up to 2. <color=#C586FF><b>Can fire while " +
                        "sprinting. Sprints while chasing, strafing and following.</b></color>";

                default:
                    return null;
            }
        }
    }
}
