// Stand-in for UnityEngine.UI.MaskableGraphic, a type of the Unity engine: a graphic that masks may clip.
namespace UnityEngine.UI
{
    public partial class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }
}
