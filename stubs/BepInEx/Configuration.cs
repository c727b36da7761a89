/*
 * Stand-in for BepInEx's configuration: a settings file in BepInEx's text format ([Section],
 * "## " description and "# " detail lines, "Key = Value"), its typed entries, value ranges and
 * keyboard shortcuts. Values read from the file that no setting has bound yet wait as orphaned
 * entries until Bind takes them; unbound ones are written back as they were read. Enums and key
 * codes are kept by name, colours as RRGGBBAA, numbers in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin _ownerMetadata;
        /// <summary>Bound settings in the order they were bound, which is the order they are saved in.</summary>
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Load();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Saves the file whenever a setting's value changes.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file under keys that no setting has bound yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a key a second time returns the first entry. A value waiting in the orphaned
        /// entries becomes the setting's value and leaves them.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                OrphanedEntries.Remove(definition);
                entry.SetSerializedValue(saved);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_ownerMetadata != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                text.AppendLine("## Plugin GUID: " + _ownerMetadata.GUID);
                text.AppendLine();
            }
            var sections = _entries.Keys.Concat(OrphanedEntries.Keys).Select(definition => definition.Section)
                .Distinct().OrderBy(section => section, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                foreach (var entry in _entries.Values.Where(entry => entry.Definition.Section == section))
                {
                    text.AppendLine();
                    entry.WriteDescription(text);
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }
                foreach (var orphan in OrphanedEntries.Where(orphan => orphan.Key.Section == section))
                {
                    text.AppendLine();
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        // Nothing is bound while the constructor runs, so every value read becomes an orphan.
        private void Load()
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }
    }

    /// <summary>A setting's place in the file. Two definitions with the same section and key are equal.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
            => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>A setting's description and its acceptable values; no settings editor reads the tags here.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>Which values a setting takes. Others are brought into line when set.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        /// <summary>The line that the settings file shows above the value.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return value;
        }

        public override string ToDescriptionString()
            => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>A value that doesn't read as the setting's type is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + exception.Message);
            }
        }

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = Clamp(defaultValue);
        }

        /// <summary>Setting a different value saves the file when the file saves on every set.</summary>
        public T Value
        {
            get => _typedValue;
            set
            {
                value = Clamp(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value)
            => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>Turns setting values into the text of the settings file and back.</summary>
    internal static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(Color))
            {
                var color = (Color)value;
                return ToByte(color.r).ToString("X2") + ToByte(color.g).ToString("X2")
                    + ToByte(color.b).ToString("X2") + ToByte(color.a).ToString("X2");
            }
            // Enums, key codes among them, give their names.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, value, true);
            }
            if (type == typeof(Color))
            {
                if (value.Length != 8)
                {
                    throw new FormatException("\"" + value + "\" is not a colour in the form RRGGBBAA.");
                }
                return new Color(FromHex(value, 0), FromHex(value, 1), FromHex(value, 2), FromHex(value, 3));
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static int ToByte(float channel) => (int)Math.Round(Math.Max(0f, Math.Min(1f, channel)) * 255f);

        private static float FromHex(string value, int channel) => Convert.ToInt32(value.Substring(channel * 2, 2), 16) / 255f;
    }

    /// <summary>A main key with the keys held with it, written as "N + LeftShift".</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _keys;

        private KeyboardShortcut(KeyCode[] keys)
        {
            _keys = keys;
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => (_keys ?? new KeyCode[0]).Skip(1);

        /// <summary>Text with a key name that isn't known gives the empty shortcut.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = new List<KeyCode>();
            foreach (string name in str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse(name, out KeyCode key))
                {
                    return Empty;
                }
                keys.Add(key);
            }
            return new KeyboardShortcut(keys.ToArray());
        }
    }
}
