// Stand-in for EnvMan, a type of the game: day count and time of day from the network time; calm weather.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public Light m_dirLight;
    public bool m_wet;
    public bool m_cold;
    public float m_windIntensity;

    // Day runs from 0.25 (morning) to 0.75 (evening) of the day's length.
    private const float Morning = 0.25f;
    private const float Evening = 0.75f;

    public void Awake() => instance = this;

    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay() => GetDay(Now);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);

    public static bool IsDaylight()
    {
        if (instance == null)
            return true;
        float fraction = instance.GetDayFraction();
        return fraction >= Morning && fraction <= Evening;
    }

    public static bool IsNight() => !IsDaylight();
    public static bool IsAfternoon() => IsDaylight() && instance != null && instance.GetDayFraction() >= 0.5f;
    public static bool IsWet() => instance != null && instance.m_wet;
    public static bool IsCold() => instance != null && instance.m_cold;

    public float GetWindIntensity() => m_windIntensity;

    // The sun's direction (from the sun toward the ground): east at morning, overhead at noon.
    public Vector3 GetSunDirection()
    {
        float angle = (GetDayFraction() - Morning) * 2f * Mathf.PI;
        return -new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f).normalized;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double day = GetDay() + 1;
        ZNet.instance.SetNetTime(day * m_dayLengthSec + Morning * m_dayLengthSec);
    }
}
