// Stand-in for the game's own classes: SEMan, the status effects on one character. Effects are added by name hash
// on the character's owner, run their clocks each frame and are removed once done; the character's code asks it to
// let every effect modify its numbers.

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();

    public Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds the registered effect with this name hash on the character's owner. Returns the effect when the
    /// owner is here, else null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0, short extra = 0)
    {
        if (nameHash == 0 || ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(nameHash) == null) return null;
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner())
            return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
        // The RPC carries resetTime, itemLevel and skillLevel together in one Vector3.
        m_nview.InvokeRPC("RPC_AddStatusEffect", nameHash, new Vector3(resetTime ? 1f : 0f, itemLevel, skillLevel));
        return null;
    }

    /// <summary>The owner's side of an add by name hash (Character registers it as the RPC "RPC_AddStatusEffect").</summary>
    public void RPC_AddStatusEffect(long sender, int nameHash, Vector3 args)
        => Internal_AddStatusEffect(nameHash, args.x > 0.5f, Mathf.RoundToInt(args.y), args.z);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect registered = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (registered == null) return null;
        return AddStatusEffect(registered, resetTime, itemLevel, skillLevel, 0);
    }

    /// <summary>A new effect is checked with CanAdd, cloned for this character, set up and levelled; an effect already
    /// running is restarted when resetTime is set and levelled again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0, short extra = 0)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            existing.SetLevel(itemLevel, skillLevel);
            if (resetTime) ShowStartMessage(existing);
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect clone = statusEffect.Clone();
        clone.m_time = 0f;
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        clone.SetLevel(itemLevel, skillLevel);
        ShowStartMessage(clone);
        return clone;
    }

    private void ShowStartMessage(StatusEffect se)
    {
        if (!string.IsNullOrEmpty(se.m_startMessage)) m_character.Message(se.m_startMessageType, se.m_startMessage);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        Stopped(se, quiet);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        StatusEffect[] all = m_statusEffects.ToArray();
        m_statusEffects.Clear();
        foreach (StatusEffect se in all) Stopped(se, quiet);
    }

    private void Stopped(StatusEffect se, bool quiet)
    {
        se.Stop();
        if (!quiet && !string.IsNullOrEmpty(se.m_stopMessage)) m_character.Message(se.m_stopMessageType, se.m_stopMessage);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>The live list of effects.</summary>
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>One frame: every effect advances, then the finished ones are removed and stopped.</summary>
    public void Update(float dt)
    {
        if (m_statusEffects.Count == 0) return;
        foreach (StatusEffect se in m_statusEffects.ToArray())
            if (m_statusEffects.Contains(se)) se.UpdateStatusEffect(dt);
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            if (i >= m_statusEffects.Count) continue;
            StatusEffect se = m_statusEffects[i];
            if (!se.IsDone()) continue;
            m_statusEffects.RemoveAt(i);
            Stopped(se, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.ModifyAttack(skill, ref hitData);
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir);
    }

    public void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJump(baseJump, ref jump);
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref modifiers);
    }

    public void ModifyArmorMods(ref float armor)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyArmorMods(ref armor);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRaiseSkill(skill, ref multiplier);
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDodgeStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySneakStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    public void ModifyNoise(float baseNoise, ref float noise)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyNoise(baseNoise, ref noise);
    }
}
