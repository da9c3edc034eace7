// Stand-in for Menu, a type of the game: the in-game menu, shown or hidden (Escape toggles it).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class Menu : MonoBehaviour
{
    public static Menu instance;

    public Button m_settingsButton;
    public bool m_visible;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Hide();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            if (m_visible)
                Hide();
            else
                Show();
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}
