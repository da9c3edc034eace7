// Stand-in for UnityEngine.FontStyle, a type of the Unity engine: the style of a font.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }
}
