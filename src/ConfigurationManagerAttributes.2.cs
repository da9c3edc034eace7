using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Core;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Read by name by the configuration manager; only the field's name and type matter.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        // true when the config belongs to the server and clients must not edit
        // their local copy; false when the config is a client's own preference.
        public bool? IsAdminOnly;
    }
}
