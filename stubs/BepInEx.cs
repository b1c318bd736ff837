// Stand-in for BepInEx, the loader that hosts the plug-in: the plug-in attribute, the base class
// with its settings file and a console logger, and BepInEx.Configuration doing the real work of
// reading, binding and saving one settings file per plug-in GUID in the folder the host sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // Set by the host before it loads a plug-in.
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        /// <summary>
        /// Unlike BepInEx, whose log sources go to its log listeners, this stub writes each line
        /// straight to standard output and has only LogInfo and LogWarning.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags argument is ignored here, unlike BepInEx, which keeps them on the
            // description.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check is made here, unlike BepInEx, which throws when MinValue is greater than
        /// MaxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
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
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue);

        // A value that can't be read keeps the current one.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                Console.WriteLine("[Warning:BepInEx] " + Definition.Key + ": can't read \"" + value + "\", kept " + GetSerializedValue());
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                // Only the entry's own event is raised here. In BepInEx, the ConfigFile's
                // SettingChanged event also fires for the changed entry.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // The file's values that no entry is bound to; Save writes them back.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Takes the file's value for the setting when it has one, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                OrphanedEntries.Remove(definition);
                entry.SetSerializedValue(saved);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int separator = line.IndexOf('=');
                    if (separator <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, separator).Trim());
                    string value = line.Substring(separator + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally
            {
                SaveOnConfigSet = save;
            }
        }

        public void Save()
        {
            var lines = new List<string> { "## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version, "## Plugin GUID: " + _owner.GUID };
            foreach (IGrouping<string, ConfigDefinition> section in _entries.Keys.Concat(OrphanedEntries.Keys)
                         .GroupBy(definition => definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                lines.Add("");
                lines.Add("[" + section.Key + "]");
                foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    lines.Add("");
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        lines.AddRange(entry.Description.Description.Split('\n').Select(line => "## " + line));
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue));
                        lines.Add(definition.Key + " = " + entry.GetSerializedValue());
                    }
                    else
                    {
                        lines.Add(definition.Key + " = " + OrphanedEntries[definition]);
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    // Values as the file writes them: enums by name, numbers in the invariant culture, Vector2 as
    // {"x":40.0,"y":-160.0} and Color as RRGGBBAA hex.
    internal static class TomlTypeConverter
    {
        private static readonly Regex Vector2Pattern = new Regex("^\\{\\s*\"x\"\\s*:\\s*([-+0-9.eE]+)\\s*,\\s*\"y\"\\s*:\\s*([-+0-9.eE]+)\\s*\\}$");

        internal static string ConvertToString(object value)
        {
            switch (value)
            {
                case Vector2 vector:
                    return "{\"x\":" + vector.x.ToString("0.0#######", CultureInfo.InvariantCulture) + ",\"y\":" + vector.y.ToString("0.0#######", CultureInfo.InvariantCulture) + "}";
                case Color color:
                    return ColorUtility.ToHtmlStringRGBA(color);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static object ConvertToValue(string value, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(Vector2))
            {
                Match match = Vector2Pattern.Match(value);
                if (!match.Success) throw new FormatException(value);
                return new Vector2(float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Color))
            {
                if (!ColorUtility.TryParseHtmlString("#" + value, out Color color)) throw new FormatException(value);
                return color;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
