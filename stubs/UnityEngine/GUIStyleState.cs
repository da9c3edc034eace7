// Stand-in for UnityEngine.GUIStyleState, a type of the Unity engine: the background and text colour of a style in one state.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }
}
