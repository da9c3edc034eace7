// Stand-in for Feast, a type of the game: a feast table, a food that is placed and shared (the mod only tells it apart).
using UnityEngine;

public partial class Feast : MonoBehaviour
{
}
