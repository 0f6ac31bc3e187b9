// Stand-in for the game's own classes: MessageHud, the centre and top-left messages. Each message is localised
// and kept, in order, for whoever reads the screen.

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public static readonly List<string> Shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageHud.MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconWithZeroAmount = false)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        Shown.Add((type == MessageType.Center ? "" : "(corner) ") + shown + (amount > 0 ? " x" + amount : ""));
    }

    public enum MessageType { TopLeft = 1, Center = 2 }
}
