// Stand-in for UnityEngine.UI.Button, a type of the Unity engine: a control whose onClick listeners run when it is clicked or invoked.
namespace UnityEngine.UI
{
    public partial class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
