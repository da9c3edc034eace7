// Stand-in for UnityEngine.UI.Scrollbar, a type of the Unity engine: a scrollbar control; keeps what is set on it.
namespace UnityEngine.UI
{
    public partial class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public Direction direction { get; set; }
    }
}
