using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TenthWorld.Core
{
    /// <summary>
    /// The once-per-character starting skills: raise each seeded skill to its starting value for a
    /// confirmed character, never lower one already trained, bank nothing.
    ///
    /// Seeding sets the LEVEL, not the accumulator; the accumulator is reset so no free progress
    /// toward the next level is banked.
    /// </summary>
    internal static class SkillSeeding
    {
        internal static int Seed(Player p, CharacterRecord r)
        {
            // -1 means nothing was attempted or seeding threw, which callers can tell apart from 0
            // skills raised.
            if (r == null || !r.Confirmed || p == null) return -1;
            try
            {
                var skills = p.GetSkills();
                if (skills == null) return -1;
                int raised = 0;
                var log = new List<string>();
                foreach (var kv in SkillData.StartingLevels(r.Race, r.Class))
                {
                    Skills.Skill skill = skills.GetSkill(kv.Key);
                    if (skill == null) continue;
                    float target = SkillData.SeededLevel(skill.m_level, kv.Value);
                    // Skips any skill already at or above its target, so a trained skill is never
                    // lowered.
                    if (target <= skill.m_level) continue;
                    log.Add(SkillData.DisplayName(kv.Key) + " " + skill.m_level.ToString("0.#") + "->" + target.ToString("0.#"));
                    skill.m_level = target;
                    // The level is raised, but progress toward the next level is cleared, so none
                    // is banked.
                    skill.m_accumulator = 0f;
                    raised++;
                }
                // Set even when no skill was raised, so the record shows seeding has run.
                r.SkillsSeeded = true;
                TWLog.Info($"[Core] starting skills for {r.Race} {r.Class}: raised {raised}" +
                           (log.Count > 0 ? " (" + string.Join(", ", log) + ")" : ""));
                return raised;
            }
            catch (Exception e) { TWLog.Error("[Core] skill seeding failed: " + e); return -1; }
        }
    }
}
