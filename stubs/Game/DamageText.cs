// Stand-in for the game's own classes: DamageText, the floating numbers; each shown text is kept as a message.

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    private void Awake() => instance = this;
    public void ShowText(DamageText.TextType type, Vector3 pos, string text, bool player = false) => MessageHud.Shown.Add("(floating) " + text);
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
}
