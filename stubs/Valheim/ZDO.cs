// Stand-in for ZDO, a type of the game: only what the mod uses, with plain behaviour.
public partial class ZDO
{
}
