// Stand-in for Jotunn (mod library): Jotunn.Configs.SkillConfig, with only the members the mod uses.

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        private string m_identifier;

        /// <summary>A unique text id; setting it fixes the skill's number, UID, from the id's stable hash.</summary>
        public string Identifier
        {
            get => m_identifier;
            set
            {
                m_identifier = value;
                UID = (Skills.SkillType)Math.Abs(value.GetStableHashCode());
            }
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; } = 1f;
        public Skills.SkillType UID { get; private set; }
    }
}
