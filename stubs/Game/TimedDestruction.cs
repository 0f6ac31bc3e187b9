// Stand-in for the game's own classes: TimedDestruction, which removes its object m_timeout seconds after it appears.

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_age;
    private bool m_done;

    private void Update()
    {
        if (m_done) return;
        m_age += Time.deltaTime;
        if (m_age < m_timeout) return;
        m_done = true;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
