// Stand-in for UnityEngine.UI.InputField, a type of the Unity engine: a text box that keeps its text, raises its events and takes focus.
namespace UnityEngine.UI
{
    public partial class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEngine.Events.UnityEvent<string>
        {
        }

        private string _text = string.Empty;
        private bool _allowInput;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public ContentType contentType { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }

        public string text
        {
            get => _text;
            set
            {
                string next = value ?? string.Empty;
                if (characterLimit > 0 && next.Length > characterLimit) next = next.Substring(0, characterLimit);
                if (next == _text) return;
                _text = next;
                onValueChanged.Invoke(_text);
            }
        }

        // Taking keys while it is the selected object and was activated.
        public bool isFocused => _allowInput && UnityEngine.EventSystems.EventSystem.current != null
            && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == gameObject;

        public void ActivateInputField()
        {
            Select();
            _allowInput = true;
        }

        // Ends the edit: the box stops taking keys and onEndEdit hears the text.
        public void DeactivateInputField()
        {
            if (!_allowInput) return;
            _allowInput = false;
            onEndEdit.Invoke(_text);
        }
    }
}
