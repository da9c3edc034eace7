// Stand-in for UnityEngine.Canvas, a type of the Unity engine: the root of a UI tree, its render mode and sorting; lays its tree out on request.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        private static readonly List<Canvas> All = new List<Canvas>();

        public Canvas()
        {
            All.Add(this);
        }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // The outermost canvas above this one, or this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas above = t.GetComponent<Canvas>();
                    if (above != null) root = above;
                }
                return root;
            }
        }

        // Nothing is drawn, so bringing canvases up to date means laying out every live root canvas.
        public static void ForceUpdateCanvases()
        {
            All.RemoveAll(canvas => canvas == null);
            foreach (Canvas canvas in All.ToArray())
            {
                if (canvas.isActiveAndEnabled && canvas.rootCanvas == canvas)
                    UI.LayoutRebuilder.ForceRebuildLayoutImmediate(canvas.transform as RectTransform);
            }
        }
    }
}
