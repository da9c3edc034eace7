// Stand-in for BepInEx.Configuration.ConfigFile: binds settings with defaults, reads and writes them as a plain .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose settings are not bound (yet).
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;
        private bool _binding;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(configDefinition, out ConfigEntryBase found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            // There is no check here that T has a converter. BepInEx's Bind throws
            // ArgumentException for a type TomlTypeConverter cannot handle, while this stub lets
            // the fallback conversion deal with it.
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string saved))
            {
                _orphans.Remove(configDefinition);
                // The saved value replaces the default without telling anyone: nobody holds the entry yet.
                _binding = true;
                try
                {
                    entry.SetSerializedValue(saved);
                }
                finally
                {
                    _binding = false;
                }
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        // Reads the file again; bound settings take the values found there.
        public void Reload()
        {
            // Orphans from an earlier read are kept here, so a line since removed from the file
            // still comes back on Save. BepInEx clears its orphaned entries at the start of
            // Reload.
            _reloading = true;
            try
            {
                string section = string.Empty;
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
                    int equals = line.IndexOf('=');
                    if (equals < 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        _orphans[definition] = value;
                    }
                }
            }
            finally
            {
                _reloading = false;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }
            var all = _entries.Select(pair => (pair.Key, Entry: pair.Value, Value: pair.Value.GetSerializedValue()))
                .Concat(_orphans.Select(pair => (pair.Key, Entry: (ConfigEntryBase)null, pair.Value)));
            foreach (var section in all.GroupBy(item => item.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                text.AppendLine();
                foreach (var item in section.OrderBy(item => item.Key.Key, StringComparer.Ordinal))
                {
                    if (item.Entry != null)
                    {
                        if (!string.IsNullOrEmpty(item.Entry.Description.Description))
                        {
                            text.AppendLine("## " + item.Entry.Description.Description.Replace("\n", "\n## "));
                        }
                        text.AppendLine("# Setting type: " + item.Entry.SettingType.Name);
                        text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(item.Entry.DefaultValue, item.Entry.SettingType));
                        if (item.Entry.Description.AcceptableValues != null)
                        {
                            text.AppendLine(item.Entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        else if (item.Entry.SettingType.IsEnum)
                        {
                            // For an enum marked with FlagsAttribute, BepInEx also writes a note
                            // that several values can be set together, separated by commas. This
                            // stub writes only the list of names.
                            text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(item.Entry.SettingType)));
                        }
                    }
                    text.AppendLine($"{item.Key.Key} = {item.Value}");
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (_binding)
            {
                return;
            }
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }
    }
}
