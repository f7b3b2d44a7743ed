// Stand-in for BepInEx, the plugin loader: plugins, config files, logging and the chainloader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)
                ? info
                : new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Folders of the loader. The root is BEPINEX_ROOT, else ./BepInEx, unless the host calls SetRoot first.
    /// </summary>
    public static class Paths
    {
        private static string root;

        public static void SetRoot(string path) => root = Path.GetFullPath(path);

        public static string BepInExRootPath
        {
            get
            {
                if (root == null)
                {
                    string env = Environment.GetEnvironmentVariable("BEPINEX_ROOT");
                    SetRoot(string.IsNullOrEmpty(env) ? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx") : env);
                }
                return Folder(root);
            }
        }

        /// <summary>
        /// This stub creates the folder on every read. In BepInEx, ConfigPath is a plain path set
        /// when the loader starts.
        /// </summary>
        public static string ConfigPath => Folder(Path.Combine(BepInExRootPath, "config"));

        private static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Values read from the file whose definition nobody has bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ICollection<ConfigDefinition> Keys => entries.Keys.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"{definition} is already bound with type {existing.SettingType.Name}");
            T initial = defaultValue;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                if (ValueText.TryParse(typeof(T), text, out object parsed)) initial = (T)parsed;
                OrphanedEntries.Remove(definition);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, initial, configDescription);
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                  .Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
            else
                sb.Append("## Settings file\n");
            var all = entries.Select(e => (def: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('\n').Append('[').Append(section.Key).Append("]\n");
                foreach (var item in section)
                {
                    sb.Append('\n');
                    item.entry?.WriteDescription(sb);
                    sb.Append(item.def.Key).Append(" = ").Append(item.value).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>Reads the file again: bound entries take its values, the rest become orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(line.Substring(eq + 1).Trim());
                else OrphanedEntries[definition] = line.Substring(eq + 1).Trim();
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
            var acceptable = Description.AcceptableValues;
            if (acceptable != null && acceptable.ValueType != settingType)
                throw new ArgumentException($"{definition}: acceptable values of type {acceptable.ValueType.Name} for a {settingType.Name} setting");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.Serialize(BoxedValue);

        /// <summary>Parses the text into the value; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            if (ValueText.TryParse(SettingType, value, out object parsed)) BoxedValue = parsed;
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ValueText.Serialize(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T initialValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(initialValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is greater than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ValueText.Serialize(MinValue) + " to " + ValueText.Serialize(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("No acceptable values given");
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ValueText.Serialize(a)));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>The text form of setting values in the .cfg file (invariant culture, enums by name).</summary>
    internal static class ValueText
    {
        public static string Serialize(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case Enum e: return e.ToString();
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            if (text == null) return false;
            text = text.Trim();
            if (type == typeof(string)) value = text;
            else if (type.IsEnum)
            {
                if (Enum.TryParse(type, text, true, out object e) && Enum.IsDefined(type, e)) value = e;
            }
            else if (type == typeof(bool))
            {
                if (bool.TryParse(text, out bool b)) value = b;
            }
            else if (type == typeof(int))
            {
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            }
            else if (type == typeof(float))
            {
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            }
            else
            {
                try { value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { }
            }
            return value != null;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, for the host to read back.</summary>
        public static readonly List<string> Logged = new List<string>();

        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Each line goes straight to the console and to the static Logged list. In BepInEx, a log
        /// source raises a log event that its registered listeners, such as the console and disk
        /// logs, write out.
        /// </summary>
        private void Write(string level, object data)
        {
            string line = "[" + level + ": " + sourceName + "] " + data;
            lock (Logged) Logged.Add(line);
            System.Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static UnityEngine.GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static T LoadPlugin<T>() where T : BaseUnityPlugin => (T)LoadPlugin(typeof(T));

        /// <summary>
        /// Loads a plugin as the loader does: registers its info, then adds it to the manager object,
        /// which runs its constructor (Logger, Config) and then Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin))
                ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute");
            if (PluginInfos.TryGetValue(metadata.GUID, out var loaded) && loaded.Instance != null)
                return loaded.Instance;
            if (manager == null)
            {
                manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}
