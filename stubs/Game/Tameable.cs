// Stand-in for the game's own classes: Tameable, what lets a creature be tamed, commanded to follow or stay, and (for
// summons) unsummoned.
using System.Linq;

public class Tameable : MonoBehaviour
{
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_unSummonEffect = new EffectList();

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>A summon with a limit on its kind (ZDO max instances): the oldest of that kind go beyond the limit.</summary>
    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        int max = m_nview.GetZDO().GetInt(ZDOVars.s_maxInstances, 0);
        if (max <= 0) return;
        string prefab = Utils.GetPrefabName(gameObject);
        List<Tameable> older = Character.GetAllCharacters()
            .Where(c => c != null && c.gameObject != gameObject && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab)
            .Select(c => c.GetComponent<Tameable>()).Where(t => t != null).ToList();
        for (int i = 0; i <= older.Count - max; i++) older[i].UnSummon();
    }

    /// <summary>Tames the creature on its owner: it joins the players' side and drops its target.</summary>
    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null) return;
        if (m_character.IsTamed() || m_character.IsBoss() || m_character.IsDead()) return;
        m_character.SetTamed(true);
        if (m_monsterAI != null)
        {
            m_monsterAI.m_targetCreature = null;
            m_monsterAI.SetAlerted(false);
        }
        m_tamedEffect.Create(transform.position, transform.rotation);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null) closest.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " $hud_tamedone");
    }

    /// <summary>Follow the user, or stay when it already follows them.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (m_monsterAI == null || user == null) return;
        Player player = user as Player;
        string master = player != null ? player.GetPlayerName() : user.GetHoverName();
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_follow, follow ? master : "");
        if (message) user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + (follow ? " $hud_tameable_follow" : " $hud_tameable_stay"));
    }

    /// <summary>A summoned creature vanishes.</summary>
    public void UnSummon()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_unSummonEffect.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
