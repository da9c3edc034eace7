// Stand-in for UnityEngine.EventSystems.EventSystem, a type of the Unity engine: the current event system and the selected object.
namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UIBehaviour
    {
        // The last event system enabled; none until the scene adds one.
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            // A field that loses the selection stops taking keys, as on deselect.
            UI.InputField field = previous != null ? previous.GetComponent<UI.InputField>() : null;
            if (field != null) field.DeactivateInputField();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            current = this;
        }

        protected override void OnDisable()
        {
            if (current == this) current = null;
            base.OnDisable();
        }
    }
}
