/*
 * Plain data holders for class, race, spell and feature definitions, plus the saved per-character
 * record, with no behavior of their own. The four-slot stat arrays (StatBonus, BaseStats,
 * AsiBonus) are indexed by (int)Stat, as the console commands do when they print or assign scores.
 * Array and collection fields start non-null, so readers can enumerate them without null checks.
 */
using System;
using System.Collections.Generic;
using TenthWorld.Rules;

namespace TenthWorld.Core
{
    /// <summary>One class's static definition.</summary>
    public sealed class ClassDef
    {
        public ClassId Id;
        public string Name;
        public string Summary;
        public int HitDie;
        public CasterType Caster;
        public ArmorProf Armor;
        public bool NoMetalArmor;
        /// <summary>
        /// Order matters: when scores are defaulted, the first primary stat gets 14 and the second
        /// gets 13.
        /// </summary>
        public Stat[] PrimaryStats = new Stat[0];
        public Skills.SkillType[] WeaponSkills = new Skills.SkillType[0];
        /// <summary>
        /// Keyed by class level; the info report lists every entry whose key is at or below the
        /// character's level.
        /// </summary>
        public Dictionary<int, string[]> FeaturesByLevel = new Dictionary<int, string[]>();
        /// <summary>
        /// Each key must have an entry in ClassData.ChoiceDefaults, because Finish reads it for
        /// missing or invalid choices.
        /// </summary>
        public string[] ChoiceKeys = new string[0];
    }

    /// <summary>One race's static definition.</summary>
    public sealed class RaceDef
    {
        public RaceId Id;
        public string Name;
        public string Summary;
        public bool Darkvision;
        public int[] StatBonus = new int[4];
        /// <summary>Character model scale.</summary>
        public float Height = 1f;
        /// <summary>Ids of the racial traits.</summary>
        public string[] TraitIds = new string[0];
        /// <summary>
        /// Merged with the class's choice keys when defaults are filled.
        /// </summary>
        public string[] ChoiceKeys = new string[0];
    }

    /// <summary>A spell definition.</summary>
    public sealed class SpellDef
    {
        public string Id;
        public string Name;
        /// <summary>0 = cantrip.</summary>
        public int Level;
        public SpellArchetype Archetype;
        public SpellSkill Skill;
        public DndDamage DamageType;
        public int DiceCount;
        public int DiceSides;
        public bool AddCastingMod;
        public float Range = 30f;
        public float Radius;
        public float Duration;
        public bool Concentration;
        public SaveType Save;
        public bool HalfOnSave = true;
        public float CastTime = 0.5f;
        public float Cooldown;
        public string Vfx;
        public string IconFrom;
        public string Description;
        public ClassId[] Classes = new ClassId[0];   // usable by these classes
    }

    /// <summary>One class or racial trait.</summary>
    public sealed class FeatureInfo
    {
        public string Id;
        public string Name;
        public string Description;
        public bool Active;
        public FeatureKey Key;
        public int Level;
    }

    /// <summary>The saved character.</summary>
    public sealed class CharacterRecord
    {
        public int Version = 1;
        /// <summary>
        /// Set once by Finish when both race and class are chosen; the starting scores are assigned
        /// only at that moment.
        /// </summary>
        public bool Confirmed;
        public RaceId Race = RaceId.None;
        public ClassId Class = ClassId.None;
        public int Level = 1;
        public int Xp;
        /// <summary>
        /// All four at 8 marks unassigned scores, which Finish replaces with the defaults.
        /// </summary>
        public int[] BaseStats = new int[] { 8, 8, 8, 8 };
        public int[] AsiBonus = new int[4];
        public int PendingAsi;
        public Dictionary<string, string> Choices = new Dictionary<string, string>();
        public int SpellPointsUsed;
        /// <summary>
        /// Finish clears every entry before refilling spell points.
        /// </summary>
        public int[] SlotsUsed = new int[10];
        public Dictionary<string, int> FeatureUses = new Dictionary<string, int>();
        public Dictionary<string, int> Counters = new Dictionary<string, int>();
        public List<string> KnownSpells = new List<string>();
        public string[] SpellBar = new string[8];
        public int PendingCantripPicks;
        public int PendingSpellPicks;
        /// <summary>
        /// When false, the next Finish call on a confirmed character seeds skills again; setRace
        /// and setClass reset it.
        /// </summary>
        public bool SkillsSeeded;
        public bool RaceSkinSet;
        public TieflingHorns HornStyle;
        public int SelectedSpellSlot;
        public double LastShortRestDay = -1;    // -1 = never
        public List<string> DiscoveredBiomes = new List<string>();
    }
}
