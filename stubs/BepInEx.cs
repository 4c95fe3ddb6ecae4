// Stand-in for the BepInEx plug-in loader, which no registry serves here: the plug-in base class with
// its Info, Config and Logger, a config file under BepInEx/config, and a console log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
        public abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigDefinition definition, T value, string description)
        {
            Definition = definition;
            Value = value;
            Description = description;
        }

        public T Value { get; set; }
        public override string Text => Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// Reads "[Section]" headers and "Key = value" lines; "#" starts a comment.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>
        /// saveOnInit is ignored in this stub, so a missing file is never created here, while
        /// BepInEx's ConfigFile saves a new file when the file is absent and saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = Path.GetFullPath(configPath);
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var split = line.IndexOf('=');
                    orphaned[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, while BepInEx
        /// returns the existing entry; this stub also never saves on Bind, unlike BepInEx with its
        /// default SaveOnConfigSet.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            var value = defaultValue;
            if (orphaned.TryGetValue(definition, out var text))
            {
                // Only FormatException is caught here, so an out-of-range number throws from Bind,
                // while BepInEx logs a warning and keeps the default for any parse failure.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { log.LogWarning($"Setting [{section}] {key} = {text} is not a {typeof(T).Name}; the default {defaultValue} is used."); }
            }
            orphaned.Remove(definition);
            var entry = new ConfigEntry<T>(definition, value, description);
            entries.Add(entry);
            return entry;
        }

        public bool Remove(ConfigDefinition key) =>
            entries.RemoveAll(e => e.Definition.Equals(key)) > 0 | orphaned.Remove(key);

        public void Save()
        {
            var lines = new List<string>();
            var all = entries.Select(e => (e.Definition, e.Text, e.Description))
                .Concat(orphaned.Select(o => (o.Key, o.Value, (string)null)));
            foreach (var section in all.GroupBy(e => e.Item1.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var (definition, text, description) in section)
                {
                    lines.Add("");
                    if (description != null) lines.Add("## " + description);
                    lines.Add(definition.Key + " = " + text);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
