// Stand-in for LiquidType, a type of the game: the kinds of liquid.
public enum LiquidType
{
    Water,
    Tar
}
