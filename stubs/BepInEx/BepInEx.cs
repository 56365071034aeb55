// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin, the Chainloader that
// loads plug-ins from a folder, ConfigFile with its cfg file format, and ManualLogSource.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID; MinimumVersion = new Version(MinimumDependencyVersion);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Here a plug-in not created by the Chainloader throws; BepInEx instead builds its own
            // PluginInfo from the BepInPlugin attribute.
            Info = Chainloader.Loading ?? throw new InvalidOperationException("Plug-ins are created by the Chainloader");
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        internal static PluginInfo Loading;
        internal static string ConfigPath = ".";
        private static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>
        /// Loads every plug-in DLL in the folder into the caller's load context, orders the plug-ins so
        /// that dependencies come first, and creates each on one manager object (which calls Awake).
        /// </summary>
        public static void Start(string pluginPath, string configPath)
        {
            ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var found = new List<(Type Type, BepInPlugin Meta, BepInDependency[] Needs, string Path)>();
            foreach (string file in Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta != null) found.Add((type, meta, type.GetCustomAttributes<BepInDependency>().ToArray(), file));
                }
            }
            Log.LogMessage($"{found.Count} plugins to load");
            while (found.Count > 0)
            {
                var next = found.FirstOrDefault(p => p.Needs.All(d => PluginInfos.ContainsKey(d.DependencyGUID) || !found.Any(f => f.Meta.GUID == d.DependencyGUID)));
                if (next.Type == null) next = found[0];
                found.Remove(next);
                // Every dependency counts as hard here, and a missing one or one below its minimum
                // version stops the load; BepInEx also has soft dependencies that do not block
                // loading.
                BepInDependency missing = next.Needs.FirstOrDefault(d => !PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo have) || have.Metadata.Version < d.MinimumVersion);
                if (missing != null)
                {
                    Log.LogError($"Could not load [{next.Meta.Name} {next.Meta.Version}] because it has missing dependencies: {missing.DependencyGUID} (v{missing.MinimumVersion} or newer)");
                    continue;
                }
                var info = new PluginInfo { Metadata = next.Meta, Location = next.Path };
                Log.LogInfo($"Loading [{next.Meta.Name} {next.Meta.Version}]");
                PluginInfos[next.Meta.GUID] = info;
                Loading = info;
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(next.Type); }
                catch (Exception error) { Log.LogError($"Error loading [{next.Meta.Name}]: {error}"); }
                finally { Loading = null; }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Write(string level, object data) => EngineLoop.Output($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Text(MinValue)} to {Text(MaxValue)}";
        private static string Text(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse resets the entry to its default here; BepInEx logs a
            // warning and keeps the current value.
            try { BoxedValue = ConfigFile.Read(value, SettingType); }
            catch (Exception) { BoxedValue = DefaultValue; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = Clamp(defaultValue); }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Clamp(T input) => Description?.AcceptableValues is { } range ? (T)range.Clamp(input) : input;
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphaned = new();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath; owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            orphaned.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphaned[definition] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphaned.TryGetValue(definition, out string stored))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entry.SetSerializedValue(stored); }
                finally { SaveOnConfigSet = save; }
                orphaned.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
                text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            var all = entries.Keys.Select(d => (d, (ConfigEntryBase)entries[d], (string)null))
                .Concat(orphaned.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(item => item.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach ((ConfigDefinition definition, ConfigEntryBase entry, string raw) in section.OrderBy(item => item.Item1.Key, StringComparer.Ordinal))
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description))
                            text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + Write(entry.DefaultValue));
                        if (entry.Description?.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        else if (entry.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    }
                    text.AppendLine($"{definition.Key} = {raw ?? entry.GetSerializedValue()}").AppendLine();
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when value is not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        internal static object Read(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
