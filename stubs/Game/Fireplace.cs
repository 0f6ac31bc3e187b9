// Stand-in for the game's own classes: Fireplace, a fire that burns while it has fuel (its fuel, kept on its ZDO,
// burns down with time).

public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3000f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f)
            m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat("fuel", 0f);
        if (fuel > 0f) m_nview.GetZDO().Set("fuel", Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    public bool IsBurning() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("fuel", 0f) > 0f;
}
