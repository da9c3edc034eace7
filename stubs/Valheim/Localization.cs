// Stand-in for Localization, a type of the game: only what the mod uses, with plain behaviour.
public partial class Localization
{
}
