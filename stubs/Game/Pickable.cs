// Stand-in for the game's own classes: Pickable, a bush or plant whose produce is picked. The picked state lives in
// the ZDO and changes through the RPC "RPC_SetPicked"; a pickable that respawns refills m_respawnTimeMinutes after
// it was picked.

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public EffectList m_pickEffector = new EffectList();

    private ZNetView m_nview;
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_picked = m_nview.GetZDO().GetBool("picked");
    }

    public bool GetPicked() => m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat || m_nview == null || !m_nview.IsValid()) return false;
        // Here the produce drops on the peer that interacts. The game instead asks the ZDO's
        // owner, through an RPC, to drop it.
        if (m_itemPrefab != null)
        {
            var drops = new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(m_itemPrefab, m_amount) };
            CharacterDrop.DropItems(drops, transform.position + Vector3.up * 0.5f, 0.2f);
        }
        m_pickEffector.Create(transform.position, Quaternion.identity);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        return true;
    }

    public void RPC_SetPicked(long sender, bool picked)
    {
        m_picked = picked;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("picked", picked);
        if (picked && ZNet.instance != null) zdo.Set("picked_time", ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || ZNet.instance == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        long pickedAt = m_nview.GetZDO().GetLong("picked_time", 0L);
        TimeSpan since = ZNet.instance.GetTime() - new DateTime(pickedAt);
        if (since.TotalMinutes >= m_respawnTimeMinutes) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }
}
