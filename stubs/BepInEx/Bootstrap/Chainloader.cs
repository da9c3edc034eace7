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

        // Adds every plugin type of the assembly (not yet loaded) as a component of the manager
        // object, so its Awake runs as the engine would run it.
        public static List<PluginInfo> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                // Plugins whose manager object was destroyed are gone with it, so they load anew.
                ManagerObject = new GameObject("BepInEx_Manager");
                PluginInfos.Clear();
            }
            var loaded = new List<PluginInfo>();
            var types = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                            && t.GetCustomAttribute<BepInPlugin>() != null);
            foreach (Type type in types)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(metadata.GUID))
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
