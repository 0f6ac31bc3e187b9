// Stand-in for the game's own classes: PopupBase, a popup's header and text.

public class PopupBase
{
    public string Header;
    public string Text;
}
