// Stand-in for Emotes, a type of the game: only what the mod uses, with plain behaviour.
public enum Emotes
{
}
