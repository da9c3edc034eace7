// Stand-in for TextReceiver, a type of the game: something that takes the text typed into the text input.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
