/*
 * Registers a custom skill through Jotunn's SkillManager. The skill's ID is computed in advance
 * from its identifier string, and registration checks that the manager returns that same ID.
 * Registering a second time does nothing.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace TenthWorld.Core
{
    /// <summary>Mechanical synergy skill required by Shield of Faith.</summary>
    public static class Faith
    {
        public const string Identifier = "telrivik.icewindheim.faith";
        /// <summary>
        /// The ID comes from the identifier string alone, so other code can use Skill before
        /// Register has run.
        /// </summary>
        public static readonly Skills.SkillType Skill = new SkillConfig { Identifier = Identifier }.UID;
        static bool _registered;

        internal static void Register()
        {
            if (_registered) return;
            Skills.SkillType registered = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = Identifier,
                Name = "Faith",
                Description = "Healing and holy magic. Strengthens Forsaken powers.",
                IncreaseStep = 1f
            });
            // Throws if the manager returns a different ID, instead of leaving other code holding
            // a Skill value that was never registered.
            if (registered != Skill) throw new System.InvalidOperationException("Faith skill identity mismatch");
            _registered = true;
            TWLog.Info("[Faith] registered " + Identifier + " = " + ((int)Skill));
        }
    }
}
