// Stand-in for the game's own classes: UITooltip, the hover tooltip of a UI element: its title and text.

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}
