// Stand-in for Jotunn.Managers.RenderManager: "renders" an object to a sprite; nothing is drawn, so the picture is blank.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private static RenderManager _instance;

        public static RenderManager Instance => _instance ?? (_instance = new RenderManager());

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null)
            {
                return null;
            }
            // Rotation and UseCache are never read in this stub, so every call makes a new blank
            // sprite; Jotunn uses Rotation to turn the target for the picture and UseCache to
            // reuse an icon it rendered earlier.
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height, TextureFormat.RGBA32, false);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target.name;
            return sprite;
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }

            public int Width { get; set; } = 128;

            public int Height { get; set; } = 128;

            public Quaternion Rotation { get; set; } = Quaternion.identity;

            public bool UseCache { get; set; } = true;
        }
    }
}
