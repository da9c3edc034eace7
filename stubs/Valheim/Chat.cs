// Stand-in for Chat, a type of the game: chat is a Terminal; lines said by characters go to standard output.
using UnityEngine;

public partial class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_focused;

    // A speech bubble over a character: here the line is printed with its speaker.
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        AddString(Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(text));
    }
}
