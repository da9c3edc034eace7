// Stand-in for FejdStartup, a type of the game: the start menu; keeps the chosen character and world and,
// on world start, hands the world to ZNet.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public Animator m_menuAnimator;
    public World m_world;
    public List<World> m_worlds = new List<World>();
    public string m_profile;
    public bool m_characterSelection;
    public bool m_worldSelection;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        StartCoroutine(TryPlayIntroCinematic());
    }

    // No cinematic: the menu fades in at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator TryPlayIntroCinematic()
    {
        if (m_menuAnimator != null)
            m_menuAnimator.SetTrigger(Animator.StringToHash("FadeIn"));
        yield break;
    }

    public void OnStartGame() => m_characterSelection = true;

    public void SetSelectedProfile(string filename) => m_profile = filename;

    public void OnCharacterStart()
    {
        m_characterSelection = false;
        m_worldSelection = true;
    }

    public void SetSelectedWorld(int index, bool centerSelection)
    {
        if (index >= 0 && index < m_worlds.Count)
            m_world = m_worlds[index];
    }

    public void OnWorldStart()
    {
        if (m_world == null)
            return;
        m_worldSelection = false;
        ZNet.m_world = m_world;
    }
}
