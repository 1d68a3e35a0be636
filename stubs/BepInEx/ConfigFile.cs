// Stand-in for BepInEx's configuration file: ConfigFile, ConfigEntryBase, ConfigEntry<T> and SettingChangedEventArgs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueConverter.ToText(BoxedValue, SettingType);

        // Text that does not parse as the setting's type is ignored.
        public void SetSerializedValue(string value)
        {
            if (ConfigValueConverter.TryParse(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        // Same as SetSerializedValue but without change events or saving; used when binding.
        internal void LoadSerializedValue(string value)
        {
            if (ConfigValueConverter.TryParse(value, SettingType, out object parsed))
            {
                SetBoxed(parsed, false);
            }
        }

        internal abstract void SetBoxed(object value, bool notify);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            Set(defaultValue, false);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set => Set(value, true);
        }

        public override object BoxedValue
        {
            get => _value;
            set => Set((T)value, true);
        }

        internal override void SetBoxed(object value, bool notify) => Set((T)value, notify);

        private void Set(T value, bool notify)
        {
            if (Description.AcceptableValues != null)
            {
                value = (T)Description.AcceptableValues.Clamp(value);
            }
            if (EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }
            _value = value;
            if (notify)
            {
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
    }

    public class ConfigFile
    {
        private readonly object _gate = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _bindOrder = new List<ConfigDefinition>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            if (File.Exists(ConfigFilePath))
            {
                Read();
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        // Values read from the file that no bound entry has claimed yet. Callers may edit this live.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ICollection<ConfigDefinition> Keys => _bindOrder.AsReadOnly();
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Settings of type " + typeof(T) + " are not supported.");
            }
            AcceptableValueBase acceptable = configDescription?.AcceptableValues;
            if (acceptable != null && !acceptable.ValueType.IsAssignableFrom(typeof(T)))
            {
                throw new ArgumentException("The acceptable values of " + definition + " are for " + acceptable.ValueType + ", not " + typeof(T) + ".");
            }
            lock (_gate)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new InvalidOperationException(definition + " is already bound as " + existing.SettingType + ".");
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (OrphanedEntries.TryGetValue(definition, out string raw))
                {
                    entry.LoadSerializedValue(raw);
                    OrphanedEntries.Remove(definition);
                }
                _entries.Add(definition, entry);
                _bindOrder.Add(definition);
                Save();
                return entry;
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }

        public void Save()
        {
            lock (_gate)
            {
                // Orphans are read afresh on every save, since callers edit the dictionary between saves.
                List<KeyValuePair<ConfigDefinition, string>> orphans = OrphanedEntries.Where(o => !_entries.ContainsKey(o.Key)).ToList();
                IEnumerable<string> sections = _bindOrder.Select(d => d.Section).Concat(orphans.Select(o => o.Key.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);

                var text = new StringBuilder();
                bool first = true;
                foreach (string section in sections)
                {
                    if (!first)
                    {
                        text.AppendLine();
                    }
                    first = false;
                    text.AppendLine("[" + section + "]");
                    bool hadEntries = false;
                    foreach (ConfigDefinition def in _bindOrder.Where(d => d.Section == section))
                    {
                        ConfigEntryBase entry = _entries[def];
                        text.AppendLine();
                        if (entry.Description.Description.Length > 0)
                        {
                            foreach (string line in entry.Description.Description.Replace("\r\n", "\n").Split('\n'))
                            {
                                text.AppendLine("## " + line);
                            }
                        }
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ConfigValueConverter.ToText(entry.DefaultValue, entry.SettingType));
                        text.AppendLine(def.Key + " = " + entry.GetSerializedValue());
                        hadEntries = true;
                    }
                    bool firstOrphan = true;
                    foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans.Where(o => o.Key.Section == section))
                    {
                        if (firstOrphan && hadEntries)
                        {
                            text.AppendLine();
                        }
                        firstOrphan = false;
                        text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        // [Section] lines, "key = value" lines split at the first '=', '#' comments; every value becomes an orphan.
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
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                if (key.Length > 0)
                {
                    OrphanedEntries[new ConfigDefinition(section, key)] = line.Substring(eq + 1).Trim();
                }
            }
        }
    }
}
