// Stand-in for the game's own classes: Ragdoll, the body left behind at death. It lies for m_ttl seconds, then goes,
// dropping the creature's loot if it carries it.

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 60f;
    public bool m_dropItems = true;
    public float m_dropAreaRadius = 0.75f;
    public EffectList m_removeEffect = new EffectList();

    private List<KeyValuePair<GameObject, int>> m_drops;
    private float m_age;
    private bool m_removed;

    public void SetDrops(List<KeyValuePair<GameObject, int>> drops) => m_drops = drops;

    private void Update()
    {
        if (m_removed) return;
        m_age += Time.deltaTime;
        if (m_age < m_ttl) return;
        m_removed = true;
        if (m_dropItems && m_drops != null) CharacterDrop.DropItems(m_drops, transform.position + Vector3.up * 0.75f, m_dropAreaRadius);
        m_removeEffect.Create(transform.position, transform.rotation);
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
