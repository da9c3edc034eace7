// Stand-in for TextInput, a type of the game: the text box asking the player for a line (the prompt is printed);
// Enter hands what was typed to the asker and closes the box.
using UnityEngine;

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public UnityEngine.UI.InputField m_inputField;
    public TextReceiver m_queuedSign;
    public string m_topic;
    public int m_charLimit;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        if (m_panel != null)
            m_panel.SetActive(true);
        if (m_inputField != null)
            m_inputField.text = sign.GetText();
        System.Console.Out.WriteLine(Localization.instance.Localize(topic) + ":");
    }

    public void OnEnter()
    {
        TextReceiver asker = m_queuedSign;
        string text = m_inputField != null ? m_inputField.text : string.Empty;
        Hide();
        asker?.SetText(text);
    }

    public void Hide()
    {
        m_queuedSign = null;
        if (m_panel != null)
            m_panel.SetActive(false);
    }
}
