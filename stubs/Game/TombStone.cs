// Stand-in for the game's own classes: TombStone, the grave a dead player leaves, holding the player's items. Its ZDO
// keeps the owner and the time of death; once its items have all been taken it goes.

public class TombStone : MonoBehaviour
{
    /// <summary>The effect the player gets on taking everything back.</summary>
    public StatusEffect m_lootStatusEffect;
    public EffectList m_removeEffect = new EffectList();

    private ZNetView m_nview;
    private Container m_container;
    private bool m_emptied;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        if (m_container != null) m_container.m_onTakeAllSuccess = OnTakeAllSuccess;
    }

    /// <summary>Marks the grave as this player's, at this time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("ownerName", ownerName ?? "");
        zdo.Set("owner", ownerUID);
        zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner", 0L) : 0L;

    /// <summary>Using the grave takes all its items.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        return m_container.TakeAll(character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAllSuccess()
    {
        m_emptied = true;
        Player player = Player.m_localPlayer;
        if (player != null && m_lootStatusEffect != null) player.GetSEMan().AddStatusEffect(m_lootStatusEffect, true);
    }

    private void Update()
    {
        if (!m_emptied || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_container != null && m_container.GetInventory().NrOfItems() > 0) return;
        m_emptied = false;
        m_removeEffect.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
