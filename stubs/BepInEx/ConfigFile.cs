// Stand-in for BepInEx's configuration: ConfigFile binds typed entries to a .cfg file of
// "[Section]" headers and "Key = value" lines ("#" lines describe the entry). Values stored in
// the file for keys nobody has bound yet are kept and written back, so a later Bind reads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Section and key are taken as given here, while BepInEx's ConfigDefinition throws
        /// ArgumentException for whitespace at the start or end, or for characters such as '=',
        /// '[', ']', quotes, tab or newline.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// The bounds are not checked here, while BepInEx throws ArgumentException when minValue is
        /// not below maxValue; a reversed range such as 10 to 0 makes Clamp give 10 for any value
        /// under 10 and 0 for all others.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() { return ConfigFile.Write(BoxedValue); }

        // An unreadable text leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            // A text that fails to parse is dropped silently here, while BepInEx logs a warning
            // that names the setting and the value.
            if (ConfigFile.TryRead(value, SettingType, out var read)) BoxedValue = read;
        }

        protected object Clamp(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        // Setting a new value clamps it, raises SettingChanged and (with SaveOnConfigSet) saves the file.
        public T Value
        {
            get { return _value; }
            set
            {
                value = (T)Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            SaveOnConfigSet = true;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries[key]; } }
        public ICollection<ConfigDefinition> Keys { get { return _entries.Keys; } }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return _entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // The same section and key give the same entry; a value stored in the file is read in.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is accepted here and read back through Convert.ChangeType, while BepInEx's
            // Bind throws ArgumentException for a type its converter does not support.
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var found))
                return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out var stored))
            {
                entry.SetSerializedValue(stored);
                _orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) { return _entries.Remove(key); }

        // Reads the file: values of bound entries are set, the rest kept as orphans.
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var all = _entries.Keys.Concat(_orphans.Keys)
                .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
            var text = new StringBuilder();
            string section = null;
            foreach (var d in all)
            {
                if (d.Section != section) text.Append(section == null ? "" : "\n").Append('[').Append(d.Section).Append("]\n");
                section = d.Section;
                text.Append('\n');
                if (_entries.TryGetValue(d, out var e))
                {
                    foreach (var line in e.Description.Description.Split('\n').Where(l => l.Length > 0)) text.Append("## ").Append(line).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(d.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                else text.Append(d.Key).Append(" = ").Append(_orphans[d]).Append('\n');
            }
            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }

        // The file form of a value: invariant numbers, lower-case bools, enum names, shortcuts' text.
        internal static string Write(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f && !(value is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            // Strings are written as they stand, so one that holds a newline splits into separate
            // lines on Reload; BepInEx escapes backslashes, quotes and newlines in strings and
            // unescapes them when it reads them.
            return value?.ToString() ?? "";
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
