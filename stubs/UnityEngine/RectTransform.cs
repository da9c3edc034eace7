// Stand-in for UnityEngine.RectTransform, a type of the Unity engine: a UI rect placed by anchors, pivot, size and position in its parent's rect.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        // The local position last written from the rect, to tell when something else moved it.
        private Vector3 _placed;

        public Vector2 anchorMin { get => _anchorMin; set { _anchorMin = value; Place(); } }
        public Vector2 anchorMax { get => _anchorMax; set { _anchorMax = value; Place(); } }
        public Vector2 sizeDelta { get => _sizeDelta; set { _sizeDelta = value; Place(); } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; Place(); } }

        public Vector2 anchoredPosition
        {
            get { Adopt(); return _anchoredPosition; }
            set { Adopt(); _anchoredPosition = value; Place(); }
        }

        // The rect in local space, around the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { Vector2 p = anchoredPosition; return new Vector2(p.x - _sizeDelta.x * _pivot.x, p.y - _sizeDelta.y * _pivot.y); }
            set
            {
                Vector2 now = offsetMin;
                float dx = value.x - now.x, dy = value.y - now.y;
                _sizeDelta = new Vector2(_sizeDelta.x - dx, _sizeDelta.y - dy);
                _anchoredPosition = new Vector2(_anchoredPosition.x + dx * (1f - _pivot.x), _anchoredPosition.y + dy * (1f - _pivot.y));
                Place();
            }
        }

        public Vector2 offsetMax
        {
            get { Vector2 p = anchoredPosition; return new Vector2(p.x + _sizeDelta.x * (1f - _pivot.x), p.y + _sizeDelta.y * (1f - _pivot.y)); }
            set
            {
                Vector2 now = offsetMax;
                float dx = value.x - now.x, dy = value.y - now.y;
                _sizeDelta = new Vector2(_sizeDelta.x + dx, _sizeDelta.y + dy);
                _anchoredPosition = new Vector2(_anchoredPosition.x + dx * _pivot.x, _anchoredPosition.y + dy * _pivot.y);
                Place();
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize;
            if (axis == Axis.Horizontal)
                sizeDelta = new Vector2(size - parentSize.x * (_anchorMax.x - _anchorMin.x), _sizeDelta.y);
            else
                sizeDelta = new Vector2(_sizeDelta.x, size - parentSize.y * (_anchorMax.y - _anchorMin.y));
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Refresh();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // The canvas this rect is the root of, when that canvas is drawn over the screen.
        private Canvas ScreenCanvas
        {
            get
            {
                Canvas canvas = parent is RectTransform ? null : GetComponent<Canvas>();
                return canvas != null && canvas.renderMode != RenderMode.WorldSpace ? canvas : null;
            }
        }

        // A canvas drawn over the screen is as large as the screen; any other rect takes its
        // share of the parent rect between its anchors, plus sizeDelta.
        private Vector2 Size
        {
            get
            {
                Canvas canvas = ScreenCanvas;
                if (canvas != null)
                    return new Vector2(Screen.width / canvas.scaleFactor, Screen.height / canvas.scaleFactor);
                Vector2 parentSize = ParentSize;
                return new Vector2(parentSize.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x,
                    parentSize.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
            }
        }

        private Vector2 ParentSize
        {
            get
            {
                var rectParent = parent as RectTransform;
                if (rectParent == null) return new Vector2(0f, 0f);
                Rect r = rectParent.rect;
                return new Vector2(r.width, r.height);
            }
        }

        // Where the pivot sits in the parent: the anchor point (the pivot's share of the way
        // between the anchors in the parent rect) moved by anchoredPosition. A screen canvas
        // covers the screen, so its world units are the screen's pixels.
        private Vector3 Wanted
        {
            get
            {
                if (ScreenCanvas != null) return new Vector3(Screen.width * _pivot.x, Screen.height * _pivot.y, localPosition.z);
                var rectParent = parent as RectTransform;
                Rect p = rectParent != null ? rectParent.rect : default;
                float x = p.xMin + p.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x) + _anchoredPosition.x;
                float y = p.yMin + p.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y) + _anchoredPosition.y;
                return new Vector3(x, y, localPosition.z);
            }
        }

        // A local position set from outside (localPosition, position) moves anchoredPosition with it.
        private void Adopt()
        {
            Vector3 now = localPosition;
            if (now.x == _placed.x && now.y == _placed.y) return;
            _anchoredPosition = new Vector2(_anchoredPosition.x + now.x - _placed.x, _anchoredPosition.y + now.y - _placed.y);
            _placed = now;
        }

        private void Place()
        {
            _placed = Wanted;
            localPosition = _placed;
        }

        // Brings this rect and the rects above it up to date with their parents' sizes.
        internal void Refresh()
        {
            (parent as RectTransform)?.Refresh();
            Adopt();
            Place();
        }
    }
}
