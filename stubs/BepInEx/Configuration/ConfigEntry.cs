// Stand-in for BepInEx.Configuration.ConfigEntry<T>: one bound setting that keeps its value.
namespace BepInEx.Configuration
{
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
