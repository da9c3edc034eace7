// Stand-in for GameCamera, a type of the game: the player's camera object. It sits on the main camera and, each
// frame after the characters move, stands at the local player's eyes looking where the player faces.
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public void Awake() => instance = this;

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.GetEyePoint();
        transform.rotation = Quaternion.LookRotation(player.GetLookDir());
    }
}
