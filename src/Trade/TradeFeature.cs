using BepInEx;

namespace Innangard.Trade
{
    /// <summary>Whether trade between settlements is in effect.</summary>
    internal static class TradeFeature
    {
        internal static bool Enabled
        {
            // Off when the config entry is not bound.
            get { return InnConfig.TradeEnabled != null && InnConfig.TradeEnabled.Value; }
        }

        /// <summary>
        /// Whether settlements are given names.
        /// </summary>
        internal static bool Naming { get { return true; } }
    }
}
