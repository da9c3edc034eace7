// Stand-in for MessageHud, a type of the game: only what the mod uses, with plain behaviour.
public partial class MessageHud : UnityEngine.MonoBehaviour
{
}
