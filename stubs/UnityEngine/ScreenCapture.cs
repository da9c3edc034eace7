// Stand-in for UnityEngine.ScreenCapture, a type of the Unity engine: screenshots; nothing is drawn, so nothing is captured.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }
}
