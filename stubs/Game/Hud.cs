// Stand-in for the game's own classes: Hud, the game's HUD root under a screen canvas.

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public static bool IsUserHidden() => false;
    public bool IsVisible() => m_rootObject != null && m_rootObject.activeInHierarchy;
    private void Awake() => instance = this;
}
