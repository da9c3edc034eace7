// Stand-in for BepInEx.Configuration.ConfigEntry<T>: one bound setting that keeps its value and tells of changes.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        // A free-standing entry, belonging to no file.
        public ConfigEntry(T value) : base(null, null, typeof(T), value, null)
        {
            _value = value;
        }

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                // Handlers get EventArgs.Empty in this stub, while BepInEx raises this event with
                // a SettingChangedEventArgs that names the changed entry.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
