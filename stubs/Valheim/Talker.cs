// Stand-in for Talker, a type of the game: lets a player character speak (shout, whisper) in the world.
public partial class Talker : UnityEngine.MonoBehaviour
{
}
