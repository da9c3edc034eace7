// Stand-in for UnifiedPopup, a type of the game: a stack of popups (the shown one is printed).
using System.Collections.Generic;
using UnityEngine;

public partial class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    public readonly Stack<PopupBase> m_popupStack = new Stack<PopupBase>();

    public void Awake() => instance = this;

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance != null && instance.m_popupStack.Count > 0;

    public static void Push(PopupBase popup)
    {
        instance.m_popupStack.Push(popup);
        System.Console.Out.WriteLine(popup.m_header + ": " + popup.m_text);
    }

    public static void Pop()
    {
        if (IsVisible())
            instance.m_popupStack.Pop();
    }
}

public delegate void PopupButtonCallback();

public class PopupBase
{
    public string m_header;
    public string m_text;
}
