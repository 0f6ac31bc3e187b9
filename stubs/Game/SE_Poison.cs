// Stand-in for the game's own classes: SE_Poison, the "Poison" status effect. The poison of a hit (after the target's
// resistances) is added to what is left, and all of it is dealt anew over the effect's duration, one tick a second,
// as poison damage of the Poisoned hit type. Removing the effect ends it.

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    private float m_damageLeft;
    private int m_ticksLeft;
    private float m_timer;
    private Character m_attacker;

    /// <summary>More poison; the effect's clock has been restarted with it (AddStatusEffect with resetTime).</summary>
    public void AddDamage(float damage)
    {
        m_damageLeft += damage;
        m_ticksLeft = Mathf.Max(1, Mathf.FloorToInt(m_ttl / m_damageInterval));
    }

    public override void SetAttacker(Character attacker) => m_attacker = attacker;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_ticksLeft <= 0) return;
        m_timer -= m_damageInterval;
        var hit = new HitData { m_hitType = HitData.HitType.Poisoned, m_point = m_character.GetCenterPoint() };
        hit.m_damage.m_poison = m_damageLeft / m_ticksLeft--;
        m_damageLeft -= hit.m_damage.m_poison;
        hit.SetAttacker(m_attacker);
        m_character.ApplyDamage(hit, true, false);
    }

    /// <summary>Done once its time is up and the last tick is dealt.</summary>
    public override bool IsDone() => base.IsDone() && m_ticksLeft <= 0;
}
