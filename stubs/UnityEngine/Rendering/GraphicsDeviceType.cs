// Stand-in for UnityEngine.Rendering.GraphicsDeviceType, a type of the Unity engine: the graphics API in use.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Direct3D11 = 2,
        OpenGLCore = 17,
        Vulkan = 21
    }
}
