// Stand-in for KeyHints, a type of the game: the key hint rows; the build hints show while the player builds.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public GameObject m_buildHints;
    public Text m_cycleSnapKey;
    public Text m_buildRotateKey;
    public Text m_buildAlternativePlacingKey;

    public void Awake() => instance = this;

    public void Update() => UpdateHints();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHints()
    {
        if (m_buildHints != null)
            m_buildHints.SetActive(Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode());
    }
}
