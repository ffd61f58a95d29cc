// A stand-in for the host, not the host: BepInEx's configuration files (.cfg). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Check(section, nameof(section)); Check(key, nameof(key)); Section = section; Key = key; }
        static readonly char[] s_Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
        static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (value.IndexOfAny(s_Invalid) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? throw new ArgumentNullException(nameof(description)); AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                BepInEx.Logging.Logger.Internal.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        internal void WriteDescription(StreamWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description)) w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false)) w.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_Value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_Value = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => m_Value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                m_Value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A .cfg file: "[Section]" headers and "Key = Value" lines, "#" comments. Bind returns the entry with the value read from
    /// the file (or its default); the file is written (Save) listing every bound entry under its section with its description,
    /// type and default, plus any read but unbound values.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> m_Order = new List<ConfigDefinition>();
        readonly Dictionary<ConfigDefinition, string> m_Orphans = new Dictionary<ConfigDefinition, string>();
        readonly object m_Lock = new object();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: string, bool, numbers and enums");
            lock (m_Lock)
            {
                if (m_Entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                m_Entries[configDefinition] = entry; m_Order.Add(configDefinition);
                if (m_Orphans.TryGetValue(configDefinition, out var text)) { entry.SetSerializedValue(text); m_Orphans.Remove(configDefinition); }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }
        public bool Remove(ConfigDefinition key) { lock (m_Lock) { m_Order.Remove(key); return m_Entries.Remove(key); } }
        public void Clear() { lock (m_Lock) { m_Entries.Clear(); m_Order.Clear(); } }

        /// <summary>Reads the file again: bound entries take the values found, the rest are kept for saving.</summary>
        public void Reload()
        {
            lock (m_Lock)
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
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, line.Substring(0, eq).Trim()); } catch (ArgumentException) { continue; }
                    var value = line.Substring(eq + 1).Trim();
                    if (m_Entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value); else m_Orphans[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (m_Lock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (OwnerMetadata != null)
                    {
                        w.WriteLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}");
                        w.WriteLine($"## Plugin GUID: {OwnerMetadata.GUID}");
                        w.WriteLine();
                    }
                    var all = m_Order.Select(d => (def: d, entry: m_Entries[d], text: (string)null))
                        .Concat(m_Orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
                    foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + group.Key + "]");
                        w.WriteLine();
                        foreach (var (def, entry, text) in group)
                        {
                            entry?.WriteDescription(w);
                            w.WriteLine(def.Key + " = " + (entry != null ? entry.GetSerializedValue() : text));
                            w.WriteLine();
                        }
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>Text forms of the supported setting types: strings (escaped), bool, numbers (invariant culture), enums.</summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type.IsEnum || (type.IsPrimitive && type != typeof(char) && type != typeof(IntPtr) && type != typeof(UIntPtr)) || type == typeof(decimal);
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        static string Unescape(string s)
        {
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return b.ToString();
        }
    }
}
