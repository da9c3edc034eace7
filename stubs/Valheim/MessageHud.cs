// Stand-in for MessageHud, a type of the game: on-screen messages, printed to standard output.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool ignoreDuplicates = false)
    {
        string line = Localization.instance.Localize(text);
        if (amount > 1)
            line += " x" + amount;
        System.Console.Out.WriteLine("[" + type + "] " + line);
    }
}
