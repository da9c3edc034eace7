// Stand-in for GameCamera, a type of the game: the player's camera object.
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public void Awake() => instance = this;
}
