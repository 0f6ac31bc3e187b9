// Stand-in for the game's own classes: Skills, a player's skill levels (0-100). Use raises a skill's accumulator; a
// full accumulator gives a level. Any skill value, the mods' own included, gets an entry when first asked for.

public class Skills : MonoBehaviour
{
    /// <summary>Share of every level lost on death.</summary>
    public float m_DeathLowerFactor = 0.05f;
    public Dictionary<Skills.SkillType, Skills.Skill> m_skillData = new Dictionary<Skills.SkillType, Skills.Skill>();
    private Player m_player;

    private void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<Skills.SkillType, Skills.Skill>();
    }

    public Skills.Skill GetSkill(Skills.SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill();
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    public float GetSkillLevel(Skills.SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;

    public void RaiseSkill(Skills.SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || skillType == SkillType.All || factor <= 0f) return;
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level);
    }

    /// <summary>Death costs every skill part of its level and its progress toward the next one.</summary>
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;

        /// <summary>Adds progress; returns true when that gave a new level.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            float needed = GetNextLevelRequirement();
            if (m_accumulator < needed) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => (float)Math.Pow(Math.Floor(m_level) + 1.0, 1.5) * 0.5f + 0.5f;
    }

    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Cooking = 105,
        Farming = 106, Crafting = 107, Dodge = 108, All = 999,
    }
}
