// Stand-in for the game's own classes: Console, the in-game console (a Terminal).

public class Console : Terminal
{
    public static Console instance;
    /// <summary>True while the console is open for typing; the host types a whole line at once, so it never stays open.</summary>
    public static bool IsVisible() => false;
    public void Print(string text) => AddString(text);
    private void Awake() => instance = this;
}
