// Stand-in for BepInEx.Configuration.ConfigEntryBase: one setting of a config file, seen without its type.
using System;

namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription(string.Empty);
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
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                // The warning goes straight to standard output here, whereas BepInEx writes it
                // through its own logger at warning level.
                Console.WriteLine($"[Warning:    Config] Could not read {Definition} = \"{value}\": {e.Message}");
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        // Tells the owning file (if any) that this setting changed.
        protected void OnSettingChanged(object sender)
        {
            ConfigFile?.OnSettingChanged(sender, this);
        }
    }
}
