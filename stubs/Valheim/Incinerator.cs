// Stand-in for Incinerator, a type of the game: an obliterator that destroys what is put in its chest (the mod only tells it apart).
using UnityEngine;

public partial class Incinerator : MonoBehaviour
{
}
