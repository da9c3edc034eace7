// Stand-in for UnityEngine.Camera, a type of the Unity engine: a perspective camera that projects points with real maths and renders nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> All = new List<Camera>();

        public Camera()
        {
            All.Add(this);
        }

        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                All.RemoveAll(camera => camera == null);
                return All.Find(camera => camera.isActiveAndEnabled);
            }
        }

        // The camera being rendered: the main camera while the frame loop sends OnRenderObject, else none.
        public static Camera current { get; internal set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        private float PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        private float TanHalfFov => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // x and y from 0 to 1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float aspect = PixelWidth / PixelHeight;
            return new Vector3(0.5f + 0.5f * local.x / (local.z * TanHalfFov * aspect),
                0.5f + 0.5f * local.y / (local.z * TanHalfFov), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * PixelWidth, viewport.y * PixelHeight, viewport.z);
        }

        // The ray from the near plane through a screen point.
        internal void RayThrough(Vector2 screenPoint, out Vector3 origin, out Vector3 direction)
        {
            float aspect = PixelWidth / PixelHeight;
            var local = new Vector3((2f * screenPoint.x / PixelWidth - 1f) * TanHalfFov * aspect,
                (2f * screenPoint.y / PixelHeight - 1f) * TanHalfFov, 1f);
            Vector3 through = transform.rotation * local;
            origin = transform.position + through * nearClipPlane;
            direction = through.normalized;
        }

        // Nothing is drawn into the target.
        public void Render()
        {
        }
    }
}
