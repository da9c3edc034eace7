// Stand-in for UnityEngine.UI.Selectable, a type of the Unity engine: an interactive control's state, colours and selection.
namespace UnityEngine.UI
{
    public partial class Selectable : UnityEngine.EventSystems.UIBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        /// <summary>
        /// Only stores the flag; Unity also redraws the transition and, on false, clears this
        /// control's selection.
        /// </summary>
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }

        public virtual void Select()
        {
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
        }
    }
}
