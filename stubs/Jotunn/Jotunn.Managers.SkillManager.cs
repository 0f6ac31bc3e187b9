// Stand-in for Jotunn (mod library): Jotunn.Managers.SkillManager, with only the members the mod uses.

namespace Jotunn.Managers
{
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        /// <summary>The mods' skills by their number.</summary>
        public readonly Dictionary<Skills.SkillType, SkillConfig> CustomSkills = new Dictionary<Skills.SkillType, SkillConfig>();

        /// <summary>Registers the skill and returns its number; the game names it through "$skill_&lt;number&gt;".</summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            CustomSkills[skillConfig.UID] = skillConfig;
            Localization.instance.AddWord("skill_" + (int)skillConfig.UID, skillConfig.Name);
            return skillConfig.UID;
        }
    }
}
