using System;
using BepInEx.Configuration;

namespace Innangard
{
    // Attribute holder read by name by the configuration manager.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable so an entry can leave the admin-only flag unstated.
        /// </summary>
        public bool? IsAdminOnly;
    }
}
