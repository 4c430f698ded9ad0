// Stand-in for BepInEx.Configuration: a ConfigFile that writes "[Section]" headers,
// "## description" comments and "Key = Value" lines to its .cfg, reads them back when created,
// keeps values no setting has claimed in the private field OrphanedEntries (and writes them
// back on save), and saves whenever a value changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags;
        }
        public static ConfigDescription Empty => new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type t) { ValueType = t; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Real BepInEx throws when MinValue is not below MaxValue; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T min, T max) : base(typeof(T)) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + Toml.Write(MinValue) + " to " + Toml.Write(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// Real BepInEx rejects an empty list in the constructor; here an empty list is accepted
        /// and Clamp then fails on AcceptableValues[0].
        /// </summary>
        public AcceptableValueList(params T[] values) : base(typeof(T)) { AcceptableValues = values; }
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => Toml.Write(v)));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? ConfigDescription.Empty;
        }
        public string GetSerializedValue() => Toml.Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = Toml.Read(text, SettingType); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("Config value of " + Definition + " could not be read: " + e.Message); }
        }
        protected object ClampValue(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { _value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> OrphanedEntries = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => Entries.Keys;
        public ConfigEntryBase this[ConfigDefinition d] => Entries[d];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Unlike BepInEx, no ConfigReloaded event is raised and the file has no SettingChanged
        /// event of its own; only the per-entry SettingChanged exists here.
        /// </summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (Entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[def] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (Entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            Entries[def] = entry;
            if (OrphanedEntries.TryGetValue(def, out var text))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
                OrphanedEntries.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase e) { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = Entries.Keys.Select(k => k.Section).Concat(OrphanedEntries.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in Entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    sb.Append('\n');
                    foreach (var d in e.Description.Description.Split('\n')) if (d.Trim().Length > 0) sb.Append("## ").Append(d.Trim()).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Toml.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                foreach (var o in OrphanedEntries.Where(o => o.Key.Section == section))
                    sb.Append('\n').Append(o.Key.Key).Append(" = ").Append(o.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }
        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && Modifiers.All(Input.GetKey);
        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", _keys);
        public static KeyboardShortcut Deserialize(string s)
        {
            // BepInEx's own Deserialize logs and returns Empty on a bad key name and also splits
            // on spaces, commas and similar separators; this one splits only on '+' and throws,
            // which SetSerializedValue turns into a warning.
            var keys = s.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return keys.Length == 0 || keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override string ToString() => Serialize();
        public override bool Equals(object o) => o is KeyboardShortcut k && k.Serialize() == Serialize();
        public override int GetHashCode() => Serialize().GetHashCode();
    }

    internal static class Toml
    {
        public static string Write(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            KeyboardShortcut k => k.Serialize(),
            _ => v.ToString(),
        };

        public static object Read(string s, Type t)
        {
            // Strings are stored raw here, while BepInEx escapes them on write and unescapes them
            // on read, so a value containing a line break or backslash is saved differently.
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
