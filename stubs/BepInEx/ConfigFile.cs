// Stand-in for BepInEx's configuration file: ConfigFile, ConfigEntryBase, ConfigEntry<T> and SettingChangedEventArgs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs { }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            // BepInEx throws when the description's acceptable values are for another type than
            // the setting; this stub makes no such check.
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueConverter.ToText(BoxedValue);

        // Text that does not parse as the setting's type is ignored.
        public void SetSerializedValue(string value) => SetSerialized(value, true);

        internal void SetSerialized(string value, bool notify)
        {
            // Text that fails to parse is dropped silently here, while BepInEx logs a warning for
            // it; both keep the old value.
            if (ConfigValueConverter.TryParse(value, SettingType, out object parsed)) SetBoxed(parsed, notify);
        }

        internal abstract void SetBoxed(object value, bool notify);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => Set(defaultValue, false);

        public event EventHandler SettingChanged;

        public T Value { get => _value; set => Set(value, true); }

        public override object BoxedValue { get => _value; set => Set((T)value, true); }

        internal override void SetBoxed(object value, bool notify) => Set((T)value, notify);

        // Clamped by the entry's range; a real change fires the entry's event, then the file's, and saves.
        private void Set(T value, bool notify)
        {
            if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            if (!notify) return;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _bindOrder = new List<ConfigDefinition>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        // Values read from the file that no bound entry has claimed yet; callers may edit it live.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ICollection<ConfigDefinition> Keys => _bindOrder;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // A new entry takes its orphan's value, where there is one, and the orphan is dropped.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            // No check here that T is a supported setting type, and such a type falls back to
            // KeyboardShortcut parsing; BepInEx throws at Bind for a type its converter does not
            // support.
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.Remove(definition, out string raw)) entry.SetSerialized(raw, false);
            _entries.Add(definition, entry);
            _bindOrder.Add(definition);
            Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
            Save();
        }

        // Sections in name order, each entry with its description as comments, then the orphans still held.
        public void Save()
        {
            // Unlike BepInEx, this stub writes no header naming the plugin and no acceptable-value
            // line for ranged entries.
            var text = new StringBuilder();
            foreach (string section in _bindOrder.Select(d => d.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in _bindOrder.Where(d => d.Section == section).Select(d => _entries[d]))
                {
                    text.AppendLine();
                    foreach (string line in entry.Description.Description.Split('\n')) text.AppendLine("## " + line);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigValueConverter.ToText(entry.DefaultValue));
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section)) text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                text.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // [Section] lines and "key = value" lines split at the first '='; '#' lines are comments.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }
}
