// Stand-in for UnityEngine.RenderTexture, a type of the Unity engine: a texture a camera would draw into; nothing is drawn.
namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        // There is no graphics memory to take or give back.
        public bool Create() => true;

        public void Release()
        {
        }
    }
}
