// Stand-in for TerrainModifier, a type of the game: the kinds of ground paint a terrain tool applies.
using UnityEngine;

public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset
    }
}
