// Stand-in for BepInEx 5: plugin attributes, BaseUnityPlugin, the Chainloader that loads the
// [BepInPlugin] classes of given assemblies in dependency order, ConfigFile in BepInEx's text
// format (unbound entries kept as OrphanedEntries), and log sources printing to Debug.Log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        /// <summary>
        /// MinimumDependencyVersion is ignored in this stub, so any version of the dependency
        /// counts; BepInEx refuses to load a plugin whose dependency is older than that version.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) => this.DependencyGUID = DependencyGUID;
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's BepInEx/config folder; the example sets it per peer.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Load(params Assembly[] assemblies)
        {
            var log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            string Guid(Type t) => t.GetCustomAttribute<BepInPlugin>().GUID;
            while (pending.Count > 0)
            {
                var type = pending.FirstOrDefault(t => !t.GetCustomAttributes<BepInDependency>()
                    .Any(d => pending.Any(p => Guid(p) == d.DependencyGUID))) ?? pending[0];
                pending.Remove(type);
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                var missing = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID)
                    .Where(guid => !PluginInfos.ContainsKey(guid)).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                var info = PluginInfos[metadata.GUID] = new PluginInfo();
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(type); }
                catch (Exception ex)
                {
                    PluginInfos.Remove(metadata.GUID);
                    log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {ex}");
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Debug.Log($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string Describe() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
        internal static string Text(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T Value
        {
            get => value;
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        internal override object BoxedValue => Value;
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            path = configPath;
            owner = ownerMetadata;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                    else if (!line.StartsWith("#") && line.Contains('='))
                        OrphanedEntries[new ConfigDefinition(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a definition a second time makes a fresh entry here, starting from the
            // default because the file's value was already taken, and replaces the first; BepInEx
            // returns the entry already bound.
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T> { Definition = definition, Description = configDescription, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (OrphanedEntries.Remove(definition, out var text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            entries[definition] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
                text.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = entries.Keys.Concat(OrphanedEntries.Keys).OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
            foreach (var group in all.GroupBy(d => d.Section))
            {
                text.Append($"[{group.Key}]\n\n");
                foreach (var definition in group)
                {
                    if (!entries.TryGetValue(definition, out var entry))
                    {
                        text.Append($"{definition.Key} = {OrphanedEntries[definition]}\n\n");
                        continue;
                    }
                    text.Append($"## {entry.Description.Description}\n# Setting type: {entry.BoxedValue.GetType().Name}\n");
                    text.Append($"# Default value: {ConfigEntryBase.Text(entry.DefaultValue)}\n");
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.Describe() + "\n");
                    text.Append($"{definition.Key} = {ConfigEntryBase.Text(entry.BoxedValue)}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }
}
