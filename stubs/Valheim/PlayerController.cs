// Stand-in for PlayerController, a type of the game: reads the local player's input.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        // Input goes to a living local player.
        Player player = Player.m_localPlayer;
        return player != null && !player.IsDead();
    }
}
