// Stand-in for Humanoid, a type of the game: only what the mod uses, with plain behaviour.
public partial class Humanoid : Character
{
}
