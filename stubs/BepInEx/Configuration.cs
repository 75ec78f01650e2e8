// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file of [Section] and
// "Key = Value" lines, read when the ConfigFile is created and written back whole on Bind, on each
// change and on Save. Values are text for bool, int, float (invariant culture), string and enums.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives: its section and key.</summary>
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
    }

    /// <summary>The text written above a setting and the values it accepts (null: any).</summary>
    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>A restriction on a setting's values.</summary>
    public abstract partial class AcceptableValueBase
    {
        /// <summary>Returns the accepted value nearest to value.</summary>
        public abstract object Clamp(object value);

        /// <summary>The "# ..." line written to the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue; Clamp holds a value to that range.</summary>
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    /// <summary>A bound setting, without its type.</summary>
    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? new ConfigDescription("");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>The value as an object; setting it goes through the typed Value.</summary>
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);

        /// <summary>Holds value to the acceptable values, if the description has any.</summary>
        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    /// <summary>A bound setting of type T. SettingChanged is raised only when Value really changes.</summary>
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        /// <summary>Starts at value (the file's saved value or the default), held to the acceptable values.</summary>
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>Carries the entry whose value changed.</summary>
    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>
    /// A .cfg file. Created, it reads the file's values; Bind returns an entry holding the saved value
    /// if the file had one (else the default). The whole file is written on Bind, on each change
    /// while SaveOnConfigSet is true, and on Save. Values the file has but nobody bound are kept.
    /// </summary>
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Read();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Every bound entry.</summary>
        public ICollection<ConfigEntryBase> Values => _entries.Values;

        /// <summary>Whether each change of a value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any entry's value changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Returns the entry for the definition, creating it if it is new: it takes the file's value
        /// if the file had one, else the default. Binding the same definition again returns the
        /// same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!IsSupported(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            }
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            T value = defaultValue;
            if (_orphans.TryGetValue(configDefinition, out string text))
            {
                _orphans.Remove(configDefinition);
                if (TryFromText(text, typeof(T), out object saved))
                {
                    value = (T)saved;
                }
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, value, configDescription);
            _entries[configDefinition] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>
        /// Writes every entry (and every value the file had that nobody bound), by section and key:
        /// "## " description lines, the setting type, default value and acceptable values, then
        /// "Key = Value".
        /// </summary>
        public void Save()
        {
            var lines = new Dictionary<ConfigDefinition, string>();
            foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans)
            {
                lines[orphan.Key] = orphan.Key.Key + " = " + orphan.Value + Environment.NewLine;
            }
            foreach (ConfigEntryBase entry in _entries.Values)
            {
                var block = new StringBuilder();
                if (!string.IsNullOrEmpty(entry.Description.Description))
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        block.AppendLine("## " + line.TrimEnd('\r'));
                    }
                }
                block.AppendLine("# Setting type: " + entry.SettingType.Name);
                block.AppendLine("# Default value: " + ToText(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null)
                {
                    block.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                }
                else if (entry.SettingType.IsEnum)
                {
                    block.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                }
                block.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                lines[entry.Definition] = block.ToString();
            }

            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigDefinition> section in lines.Keys.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]");
                text.AppendLine();
                foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    text.Append(lines[definition]);
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Called by an entry whose value changed: saves if SaveOnConfigSet, then raises SettingChanged.</summary>
        internal void OnSettingChanged(ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedEntry));
        }

        /// <summary>Reads "[Section]" and "Key = Value" lines; blank lines and "#" comments are skipped.</summary>
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                _orphans[definition] = line.Substring(split + 1).Trim();
            }
        }

        private static bool IsSupported(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum;

        /// <summary>A value as the file writes it: bools in lower case, numbers in the invariant culture, strings escaped.</summary>
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case bool b:
                    return b ? "true" : "false";
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                case string s:
                    return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                default:
                    return value.ToString();
            }
        }

        /// <summary>Converts the file's text back to a value of the type; false if it does not convert.</summary>
        internal static bool TryFromText(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool) && bool.TryParse(text, out bool b))
            {
                value = b;
            }
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                value = i;
            }
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                value = f;
            }
            else if (type == typeof(string))
            {
                value = Unescape(text);
            }
            else if (type.IsEnum)
            {
                try
                {
                    value = Enum.Parse(type, text, true);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            return value != null;
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
                }
                else
                {
                    result.Append(text[i]);
                }
            }
            return result.ToString();
        }
    }
}
