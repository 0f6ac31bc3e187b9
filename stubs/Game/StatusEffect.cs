// Stand-in for the game's own classes: StatusEffect, a timed effect on one character. The registered asset is cloned
// for each character it is added to; the virtual hooks let an effect change that character's numbers.

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_hidden;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    /// <summary>Lifetime in seconds; 0 means the effect lasts until it is removed.</summary>
    public float m_ttl;
    /// <summary>A guardian power's cooldown in seconds.</summary>
    public float m_cooldown;
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();

    /// <summary>A copy of this effect for one character.</summary>
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character) => m_character = character;

    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    public virtual void SetAttacker(Character attacker) { }

    /// <summary>Runs the effect's clock; subclasses call this before their own per-frame work.</summary>
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime() => m_time = 0f;

    public virtual void Stop() { }

    public virtual string GetTooltipString() => m_tooltip;

    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time) + "s" : "";

    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyArmorMods(ref float armor) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
}
