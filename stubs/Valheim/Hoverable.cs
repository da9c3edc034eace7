// Stand-in for Hoverable, a type of the game: something that shows a name and text when looked at.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
