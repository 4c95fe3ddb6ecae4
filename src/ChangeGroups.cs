/*
 * Maps each survivor name to its change groups, turns those into per-group toggles in the BepInEx
 * config, and answers whether a group should use the changed behaviour or a localization token
 * should show the changed text. Bind must run first to fill the lookup. Until then, and for any
 * survivor/group pair it never bound, Enabled reports true.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaRel;

internal static class ChangeGroups
{
    /// <summary>
    /// Keys are also the config section names and the survivor argument to Enabled, so callers must
    /// pass these exact spellings, such as "CHEF" or "Void Fiend".
    /// </summary>
    internal static readonly Dictionary<string, string[]> Groups = new()
    {
        ["Commando"] = ["Secondary", "Utility", "Special"],
        ["Artificer"] = ["Stats", "Primary", "Secondary", "Utility", "Special"],
        ["Bandit"] = ["Primary"],
        ["Captain"] = ["Secondary", "Utility", "Special"],
        ["Huntress"] = ["Utility", "Special"],
        ["REX"] = ["Primary", "Utility", "Special"],
        ["MUL-T"] = ["Stats", "Primary"],
        ["Engineer"] = ["Stats", "Primary", "Secondary", "Special"],
        ["Loader"] = ["Stats", "Secondary"],
        ["Acrid"] = ["Stats", "Passive", "Secondary", "Utility", "Special"],
        ["Mercenary"] = ["Primary", "Secondary", "Utility", "Special"],
        ["Railgunner"] = ["Passive", "Secondary", "Utility", "Special"],
        ["Void Fiend"] = ["Passive", "Primary", "Secondary", "Special"],
        ["False Son"] = ["Passive", "Utility", "Special"],
        ["Seeker"] = ["Utility", "Special"],
        ["CHEF"] = ["Secondary", "Utility", "Special"],
        ["Drifter"] = ["Utility"],
        ["Operator"] = ["Utility"],
    };
    private static readonly Dictionary<string, bool> values = [];

    internal static void Bind(ConfigFile config)
    {
        // Cleared so a repeated Bind rebuilds the lookup from scratch.
        values.Clear();
        foreach (var survivor in Groups)
        {
            // The survivor-wide toggle is bound only to read its stored value and is then removed,
            // so its value becomes the default for each group toggle below. For example, "MUL-T"
            // yields the key "EnableMULTChanges".
            var key = survivor.Key.Replace(" ", "").Replace("-", "");
            var master = config.Bind(survivor.Key, "Enable" + key + "Changes", true);
            var value = master.Value;
            config.Remove(master.Definition);
            foreach (var group in survivor.Value)
                values[survivor.Key + "/" + group] = config.Bind(
                    survivor.Key,
                    "Enable" + group + "Changes",
                    value,
                    "Enable " + survivor.Key + " " + group + " changes and descriptions. Restart the game after changing this setting.").Value;
        }
        config.Save();
    }

    /// <summary>
    /// A missing pair counts as enabled, so lookups made before Bind, or for an unlisted group,
    /// return true.
    /// </summary>
    internal static bool Enabled(string survivor, string group) => !values.TryGetValue(survivor + "/" + group, out var value) || value;
    /// <summary>
    /// Unlike Enabled, this throws KeyNotFoundException for a survivor that is not in Groups.
    /// </summary>
    internal static bool Any(string survivor) => Groups[survivor].Any(group => Enabled(survivor, group));
    /// <summary>
    /// Both groups must be on, matching DescriptionEnabled, where each of these two Artificer
    /// descriptions follows the other group.
    /// </summary>
    internal static bool SwapArtificer => Enabled("Artificer", "Utility") && Enabled("Artificer", "Special");

    internal static bool DescriptionEnabled(string survivor, string token)
    {
        // Checks run in order and the first match wins. The freezing keyword follows
        // SharedFreezeChanges.Active rather than any survivor group.
        if (token == "KEYWORD_FREEZING") return SharedFreezeChanges.Active;
        if (token == "KEYWORD_LUNARRUIN" || token == "KEYWORD_LOWHEALTHPROTECTION" || token.Contains("CAPTAIN_SUPPLY") || token == "KEYWORD_FRUITING")
            return Enabled(survivor, "Special");
        if (survivor == "Artificer")
        {
            if (token == "MAGE_UTILITY_ICE_DESCRIPTION") return Enabled(survivor, "Special");
            if (token == "MAGE_SPECIAL_LIGHTNING_DESCRIPTION") return Enabled(survivor, "Utility");
        }
        // Matches the group name as a substring. For example,
        // "CHEF_SECONDARY_ALT_BOOST_DESCRIPTION" contains "_SECONDARY" and follows Secondary. A
        // token that matches no group keeps its description enabled.
        foreach (var group in new[] { "Passive", "Primary", "Secondary", "Utility", "Special" })
            if (token.Contains("_" + group.ToUpperInvariant())) return Enabled(survivor, group);
        return true;
    }
}
