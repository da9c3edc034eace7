// Stand-in for BepInEx.BaseUnityPlugin: a plugin component that gets its metadata, config file and log source on creation.
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo(metadata, this, GetType().Assembly.Location);
            // A class without BepInPlugin falls back here to its type's full name as the id and
            // its short name as the log source. BepInEx itself throws InvalidOperationException
            // when the attribute is missing.
            string id = metadata != null ? metadata.GUID : GetType().FullName;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, id + ".cfg"), false, metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata != null ? metadata.Name : GetType().Name);
            Chainloader.PluginInfos[id] = Info;
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
