// Stand-in for Console, a type of the game: the in-game console (a Terminal); Print goes to standard output.
public partial class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Print(string text) => AddString(text);
}
