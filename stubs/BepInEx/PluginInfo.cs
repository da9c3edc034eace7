// Stand-in for BepInEx.PluginInfo: what the chainloader knows of one loaded plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance, string location)
        {
            Metadata = metadata;
            Instance = instance;
            Location = location;
        }

        public BepInPlugin Metadata { get; }

        public BaseUnityPlugin Instance { get; }

        public string Location { get; }
    }
}
