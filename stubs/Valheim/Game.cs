// Stand-in for Game, a type of the game: the running game session (started worlds, sleep to morning).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public static int m_worldLevel;

    public bool m_sleeping;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ZRoutedRpc.instance.Register("SleepStart", sender => SleepStart());
        ZRoutedRpc.instance.Register("SleepStop", sender => SleepStop());
    }

    // Everyone sleeps: the night is skipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SleepStart()
    {
        m_sleeping = true;
        EnvMan.instance?.SkipToMorning();
    }

    public void SleepStop() => m_sleeping = false;
}
