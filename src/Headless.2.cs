using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Tells asset setup whether there is a screen for anything to draw on.
    ///
    /// A dedicated server sets graphicsDeviceType to Null. Otherwise the answer waits until
    /// ZNet says whether this session is a dedicated one.
    /// </summary>
    internal static class Headless
    {
        private static bool? _settled;

        /// <summary>
        /// Nothing built here draws anything, nothing plays, and nothing is picked.
        /// False until the session says which kind it is, so a client is never left
        /// waiting on a ZNet that has not arrived yet.
        /// </summary>
        internal static bool NoScreen
        {
            get
            {
                // Once decided, the answer is kept for the rest of the process; a false answer is
                // never cached until ZNet exists.
                if (_settled.HasValue) return _settled.Value;

                bool nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

                // A session that has not started answers nothing, except the case the game
                // itself makes certain: Null graphics is a dedicated server.
                if (!nullGraphics && ZNet.instance == null) return false;

                _settled = nullGraphics || (ZNet.instance != null && ZNet.instance.IsDedicated());
                if (_settled.Value) Jotunn.Logger.LogInfo("Innangard: no screen on this machine, so nothing here draws. The settlement, its residents and its caravans all run as usual.");
                return _settled.Value;
            }
        }
    }
}
