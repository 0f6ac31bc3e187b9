// Stand-in for the game's own classes: SE_Stats, a status effect that heals over time: m_healthOverTime in total,
// spread over m_healthOverTimeDuration in ticks every m_healthOverTimeInterval seconds.

public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    private float m_healthPerTick;
    private float m_healthOverTimeTimer;
    private float m_healthOverTimeTicksLeft;

    public override void Setup(Character character)
    {
        base.Setup(character);
        StartHealing();
    }

    public override void ResetTime()
    {
        base.ResetTime();
        StartHealing();
    }

    private void StartHealing()
    {
        m_healthOverTimeTimer = 0f;
        m_healthOverTimeTicksLeft = 0f;
        m_healthPerTick = 0f;
        if (m_healthOverTime <= 0f || m_healthOverTimeInterval <= 0f) return;
        float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
        // At least one tick, so a duration shorter than the interval still heals the whole amount once.
        m_healthOverTimeTicksLeft = Mathf.Max(1, Mathf.FloorToInt(duration / m_healthOverTimeInterval));
        m_healthPerTick = m_healthOverTime / m_healthOverTimeTicksLeft;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTimeTicksLeft <= 0f || m_character == null || m_character.IsDead()) return;
        m_healthOverTimeTimer += dt;
        if (m_healthOverTimeTimer < m_healthOverTimeInterval) return;
        m_healthOverTimeTimer -= m_healthOverTimeInterval;
        m_healthOverTimeTicksLeft--;
        m_character.Heal(m_healthPerTick, true);
    }
}
