// A stand-in for the host, not the host: BepInEx's configuration files (.cfg). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Binds settings to a .cfg file: ConfigFile reads "[Section]" and "Key = Value" lines, hands
    /// matching values to bound ConfigEntry objects through TomlTypeConverter, and rewrites the
    /// whole file on each Bind. Unlike BepInEx, this stub ignores descriptions, so the written file
    /// carries no comment lines. It also converts only strings, bools and enums, where BepInEx also
    /// handles numbers and other types.
    /// </summary>
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) { }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(Type settingType) { SettingType = settingType; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(T defaultValue) : base(typeof(T)) { Value = defaultValue; }
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A .cfg file: "[Section]" headers and "Key = Value" lines, "#" comments. Bind returns the entry with the value read from
    /// the file (or its default); the file is written at each Bind, listing every bound entry under its section, plus any read
    /// but unbound values.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> m_Order = new List<ConfigDefinition>();
        readonly Dictionary<ConfigDefinition, string> m_Orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_Entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(defaultValue);
            m_Entries[definition] = entry; m_Order.Add(definition);
            if (m_Orphans.TryGetValue(definition, out var text)) { entry.SetSerializedValue(text); m_Orphans.Remove(definition); }
            Save();
            return entry;
        }

        /// <summary>Reads the file: bound entries take the values found, the rest are kept for saving.</summary>
        public void Reload()
        {
            m_Orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (m_Entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value); else m_Orphans[def] = value;
            }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var w = new StreamWriter(ConfigFilePath, false))
            {
                var all = m_Order.Select(d => (def: d, text: m_Entries[d].GetSerializedValue()))
                    .Concat(m_Orphans.Select(o => (def: o.Key, text: o.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var (def, text) in group) w.WriteLine(def.Key + " = " + text);
                    w.WriteLine();
                }
            }
        }
    }

    /// <summary>Text forms of the setting types the plug-in binds: strings, bool and enums.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType) => valueType == typeof(bool) ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        public static object ConvertToValue(string value, Type valueType)
        {
            // Strings come back exactly as written in this stub, while BepInEx unescapes sequences
            // such as \n in string values.
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            return Enum.Parse(valueType, value, true);
        }
    }
}
