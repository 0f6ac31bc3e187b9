// Stand-in for the game's own classes: HotkeyBar, with only the members the mod uses.

public class HotkeyBar : MonoBehaviour
{
    public float m_elementSpace;
}
