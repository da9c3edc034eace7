// Stand-in for StoreGui, a type of the game: the trader's store window, open or not.
using UnityEngine;

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}
