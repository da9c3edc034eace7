// Stand-in for ZDOID, a type of the game: only what the mod uses, with plain behaviour.
public partial struct ZDOID
{
}
