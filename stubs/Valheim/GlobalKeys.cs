// Stand-in for GlobalKeys, a type of the game: the named global keys the code asks for.
public enum GlobalKeys
{
    NoWorkbench
}
