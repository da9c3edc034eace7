// Stand-in for BepInEx.Bootstrap.Chainloader: creates each [BepInPlugin] of an assembly on one manager object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        // Adds every plugin type of the assembly (not loaded, or taken away since) as a component of the manager
        // object, so its Awake runs as the engine would run it.
        public static List<PluginInfo> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
            }
            var loaded = new List<PluginInfo>();
            var types = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                            && t.GetCustomAttribute<BepInPlugin>() != null);
            foreach (Type type in types)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                // A plugin taken away with its manager object (the host's Stop) loads again.
                if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.Instance != null)
                {
                    continue;
                }
                // The plugin's constructor enters it in PluginInfos.
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                loaded.Add(plugin.Info);
            }
            return loaded;
        }
    }
}
