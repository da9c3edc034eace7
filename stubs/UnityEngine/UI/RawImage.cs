// Stand-in for UnityEngine.UI.RawImage, a type of the Unity engine: a graphic showing a texture; keeps what is set on it.
namespace UnityEngine.UI
{
    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
