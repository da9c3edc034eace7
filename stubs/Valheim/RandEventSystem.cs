// Stand-in for RandEventSystem, a type of the game: the random event (raid) going on, if any.
using UnityEngine;

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_activeEvent;

    public void Awake() => instance = this;

    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
}
