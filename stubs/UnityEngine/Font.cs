// Stand-in for UnityEngine.Font, a type of the Unity engine: a font known by name; no glyphs are drawn.
namespace UnityEngine
{
    public partial class Font : Object
    {
        // The stand-in reads no fonts from the system: the font takes the first name asked for.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            if (fontnames == null || fontnames.Length == 0) return null;
            return new Font { name = fontnames[0] };
        }
    }
}
