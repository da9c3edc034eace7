// Stand-in for Recipe, a type of the game: only what the mod uses, with plain behaviour.
public partial class Recipe : UnityEngine.ScriptableObject
{
}
