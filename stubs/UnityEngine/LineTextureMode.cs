// Stand-in for UnityEngine.LineTextureMode, a type of the Unity engine: how a texture runs along a line.
namespace UnityEngine
{
    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }
}
