// Stand-in for the game's own classes: UITooltip, the hover tooltip of a UI element; only its title is kept.

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";

    public void Set(string topic, string text) => m_topic = topic;
}
