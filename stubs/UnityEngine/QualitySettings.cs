// Stand-in for UnityEngine.QualitySettings, a type of the Unity engine: graphics quality settings; keeps what is set.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }
}
