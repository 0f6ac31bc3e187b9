// Stand-in for the game's own classes: MonsterAI, a creature's behaviour: it finds the closest enemy it can see or
// hear, chases it with the weapon that suits the distance and attacks at the weapon's interval; without an enemy it
// follows its follow target (a tamed creature its master) or stands. A sleeping creature does nothing until woken.

public class MonsterAI : BaseAI
{
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public EffectList m_sleepEffects = new EffectList();
    public EffectList m_wakeupEffects = new EffectList();
    public bool m_circulateWhileCharging;
    /// <summary>
    /// Never read in this stub. In the game, the creature also seeks out and eats dropped items of
    /// these kinds, which is how a tameable creature is fed.
    /// </summary>
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public bool m_enableHuntPlayer;
    /// <summary>Beyond this distance a target is given up (0: never).</summary>
    public float m_maxChaseDistance;
    public float m_followDistance = 3f;

    public Character m_targetCreature;
    private GameObject m_follow;
    private bool m_sleeping;
    private float m_attackTimer;
    private float m_searchTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_attackTimer > 0f) m_attackTimer -= dt;
        // Here a creature only wakes through Wakeup. In the game, a sleeping creature also wakes
        // by itself when an enemy comes near or makes noise.
        if (m_sleeping)
        {
            StopMoving();
            return true;
        }
        UpdateTarget(dt);
        if (m_targetCreature != null)
        {
            Chase(dt);
            return true;
        }
        if (m_follow != null)
        {
            MoveTo(dt, m_follow.transform.position, m_followDistance, Vector3.Distance(m_follow.transform.position, transform.position) > 10f);
            return true;
        }
        StopMoving();
        return true;
    }

    private void UpdateTarget(float dt)
    {
        if (m_targetCreature != null)
        {
            float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
            if (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature) || (m_maxChaseDistance > 0f && distance > m_maxChaseDistance)
                || distance > m_viewRange * 2f)
                m_targetCreature = null;
        }
        m_searchTimer -= dt;
        if (m_targetCreature != null || m_searchTimer > 0f) return;
        m_searchTimer = 1f;
        m_targetCreature = FindEnemy();
        if (m_targetCreature == null) return;
        if (!IsAlerted()) m_alertedEffects.Create(transform.position, transform.rotation);
        SetAlerted(true);
    }

    /// <summary>The closest living enemy this creature can see or hear.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (distance >= bestDistance || distance > m_viewRange) continue;
            if (!CanSeeTarget(c) && !CanHearTarget(c)) continue;
            best = c;
            bestDistance = distance;
        }
        return best;
    }

    private void Chase(float dt)
    {
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid == null)
        {
            MoveTo(dt, m_targetCreature.transform.position, m_character.GetRadius() + m_targetCreature.GetRadius() + 1f, true);
            return;
        }
        humanoid.EquipBestWeapon(m_targetCreature, null, null, null);
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        float reach = Vector3.Distance(m_targetCreature.transform.position, transform.position) - m_targetCreature.GetRadius() - m_character.GetRadius();
        if (reach > weapon.m_shared.m_aiAttackRange)
        {
            MoveTo(dt, m_targetCreature.transform.position, 0f, true);
            return;
        }
        StopMoving();
        LookAt(m_targetCreature.transform.position);
        if (m_attackTimer > 0f || humanoid.InAttack()) return;
        if (humanoid.StartAttack(m_targetCreature, false)) m_attackTimer = weapon.m_shared.m_aiAttackInterval;
    }

    public override Character GetTargetCreature() => m_targetCreature;

    public bool SetFollowTarget(GameObject go)
    {
        m_follow = go;
        return true;
    }

    public GameObject GetFollowTarget() => m_follow;

    public bool IsSleeping() => m_sleeping;

    public void Sleep()
    {
        if (m_sleeping) return;
        m_sleeping = true;
        m_targetCreature = null;
        StopMoving();
        m_sleepEffects.Create(transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("sleeping", true);
    }

    public void Wakeup()
    {
        if (!m_sleeping) return;
        m_sleeping = false;
        m_wakeupEffects.Create(transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("sleeping", false);
    }
}
