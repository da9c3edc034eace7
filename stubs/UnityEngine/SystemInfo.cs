// Stand-in for UnityEngine.SystemInfo, a type of the Unity engine: what the machine offers.
namespace UnityEngine
{
    public static class SystemInfo
    {
        // The stand-in has a screen (see Screen) that draws nothing; it is not a machine without
        // graphics, so the mod builds its panels as on a player's machine.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.OpenGLCore;
    }
}
