// Stand-in for CharacterAnimEvent, a type of the game: a character's animation events (nothing animates here).
public partial class CharacterAnimEvent : UnityEngine.MonoBehaviour
{
}
