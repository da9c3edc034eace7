using UnityEngine;
using UnityEngine.Rendering;

namespace Innangard
{
    /// <summary>
    /// Knows whether this machine has anything to draw, so that the parts of the mod which only make pictures do not run
    /// where there is nobody to see them.
    ///
    /// A machine with a Null graphics device has no screen. Otherwise the answer is whether this is a dedicated server,
    /// which can only be known once ZNet exists; until then the answer is "has a screen" and is not stored.
    /// </summary>
    internal static class Headless
    {
        /// <summary>
        /// Stays null until the answer is final. After that it is never worked out again.
        /// </summary>
        private static bool? _settled;

        internal static bool NoScreen
        {
            get
            {
                if (_settled.HasValue)
                {
                    return _settled.Value;
                }

                bool nothingToDrawWith = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
                // With a graphics device but no ZNet yet, the answer is "has a screen" and is not
                // stored, so later calls ask again.
                if (!nothingToDrawWith && ZNet.instance == null)
                {
                    return false;
                }
                // Stored for the rest of the session, even if a different ZNet comes along later.
                _settled = nothingToDrawWith || (ZNet.instance != null && ZNet.instance.IsDedicated());

                if (_settled.Value)
                {
                    // Logged at most once, because every later call returns the stored value
                    // before reaching this point.
                    Jotunn.Logger.LogInfo("Innangard: no screen on this machine, so nothing here draws. The settlement, its residents and its caravans all run as usual.");
                }
                return _settled.Value;
            }
        }
    }
}
