// Stand-in for Interactable, a type of the game: only what the mod uses, with plain behaviour.
public interface Interactable
{
}
