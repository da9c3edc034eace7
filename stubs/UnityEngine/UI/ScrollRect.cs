// Stand-in for UnityEngine.UI.ScrollRect, a type of the Unity engine: moves its content within its viewport, by position or by dragging.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        private RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;

        // 0 with the content's bottom at the view's bottom, 1 with its top at the view's top.
        public float verticalNormalizedPosition
        {
            get
            {
                if (!Heights(out float contentMin, out float contentHeight, out float viewMin, out float viewHeight)) return 0f;
                if (contentHeight <= viewHeight) return viewMin > contentMin ? 1f : 0f;
                return (viewMin - contentMin) / (contentHeight - viewHeight);
            }
            set
            {
                if (!Heights(out float contentMin, out float contentHeight, out float viewMin, out float viewHeight)) return;
                float offset = viewMin - value * Mathf.Max(0f, contentHeight - viewHeight) - contentMin;
                Vector2 at = content.anchoredPosition;
                content.anchoredPosition = new Vector2(at.x, at.y + offset);
            }
        }

        // The content's and the view's bottom and height, in the view's space.
        private bool Heights(out float contentMin, out float contentHeight, out float viewMin, out float viewHeight)
        {
            contentMin = contentHeight = viewMin = viewHeight = 0f;
            RectTransform view = ViewRect;
            if (content == null || view == null) return false;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            contentMin = view.InverseTransformPoint(corners[0]).y;
            contentHeight = view.InverseTransformPoint(corners[1]).y - contentMin;
            Rect r = view.rect;
            viewMin = r.yMin;
            viewHeight = r.height;
            return true;
        }

        /// <summary>
        /// Empty here; Unity records where the drag starts and marks it as in progress, and its
        /// OnDrag does nothing without that.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
        }

        // The content follows the pointer on the axes that scroll; clamped content stays in view.
        public virtual void OnDrag(PointerEventData eventData)
        {
            // The raw pointer delta is added straight to anchoredPosition, and Elastic content
            // gets no rubber-band pull or spring-back; Unity maps the pointer into the content's
            // parent space and resists drags past the edge.
            if (eventData.button != PointerEventData.InputButton.Left || content == null) return;
            Vector2 at = content.anchoredPosition;
            content.anchoredPosition = new Vector2(at.x + (horizontal ? eventData.delta.x : 0f), at.y + (vertical ? eventData.delta.y : 0f));
            if (movementType == MovementType.Clamped && vertical)
                verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
        }
    }
}
