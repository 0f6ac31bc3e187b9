// Stand-in for the game's own classes: UnifiedPopup, the modal popup stack. The host answers the top popup.

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public static readonly List<PopupBase> Stack = new List<PopupBase>();
    private void Awake() => instance = this;
    public static void Push(PopupBase popup)
    {
        Stack.Add(popup);
        MessageHud.Shown.Add("(popup) " + popup.Header + ": " + popup.Text);
    }
    public static void Pop() { if (Stack.Count > 0) Stack.RemoveAt(Stack.Count - 1); }
}
