// Stand-in for Interactable, a type of the game: something a humanoid can use or hand an item to.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
