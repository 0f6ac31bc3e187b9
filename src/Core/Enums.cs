using System;

namespace TenthWorld.Core
{
    /// <summary>
    /// The twelve classes. Saved and sent over the network as ints, so None stays 0 and new
    /// classes go at the end.
    /// </summary>
    public enum ClassId
    {
        None = 0,
        Barbarian,
        Bard,
        Cleric,
        Druid,
        Fighter,
        Monk,
        Paladin,
        Ranger,
        Rogue,
        Sorcerer,
        Warlock,
        Wizard,
    }

    /// <summary>
    /// The playable races in display order. Saved and sent as ints; None (0) is "not chosen yet".
    /// </summary>
    public enum RaceId
    {
        None = 0,
        Human,
        Elf,
        HalfElf,
        Dwarf,
        Halfling,
        Gnome,
        HalfOrc,
        Tiefling,
        Dragonborn,
        Goliath,
    }

    /// <summary>The four ability scores; the values index the record's stat arrays.</summary>
    public enum Stat
    {
        STR = 0,
        DEX = 1,
        CON = 2,
        MAG = 3,
    }

    /// <summary>
    /// Category of the worn body armor. The values rise with weight: ArmorRules.Heaviest and the
    /// Mage Armor checks compare them.
    /// </summary>
    public enum ArmorCategory
    {
        None = 0,
        Robes,
        Light,
        Medium,
        Heavy,
    }

    /// <summary>A class's armor proficiencies (flags combine with |). Robes need none.</summary>
    [Flags]
    public enum ArmorProf
    {
        None = 0,
        Light = 1,
        Medium = 2,
        Heavy = 4,
        Shields = 8,
    }

    /// <summary>How a class casts: not at all, full or half slot progression, or pact magic.</summary>
    public enum CasterType
    {
        None = 0,
        Full,
        Half,
        Pact,
    }

    /// <summary>The skill family a spell trains and scales with.</summary>
    public enum SpellSkill
    {
        Blood,
        Elemental,
        Faith,
    }

    /// <summary>How a spell is delivered; picks the cast animation and whether a focus is needed.</summary>
    public enum SpellArchetype
    {
        Projectile,
        Ray,
        Cone,
        Line,
        SphereAtPoint,
        Melee,
        Zone,
        Summon,
        Control,
        SelfBuff,
        AllyBuff,
        Heal,
        AreaHeal,
        Teleport,
        Reaction,
        Utility,
    }

    /// <summary>D&D damage types; the names are shown to players in lower case.</summary>
    public enum DndDamage
    {
        Acid,
        Bludgeoning,
        Cold,
        Fire,
        Force,
        Lightning,
        Necrotic,
        Piercing,
        Poison,
        Psychic,
        Radiant,
        Slashing,
        Thunder,
        Healing,
    }

    /// <summary>The save a spell allows: Physical is STR / DEX / CON, Mental is MAG.</summary>
    public enum SaveType
    {
        None = 0,
        Physical,
        Mental,
    }

    /// <summary>The key an active feature is pressed with.</summary>
    public enum FeatureKey
    {
        None = 0,
        Feature1 = 1,
        Feature2 = 2,
        Racial = 3,
    }

    /// <summary>
    /// A Tiefling's horn shape. Saved and sent as ints; Auto (0) means no pick was made.
    /// </summary>
    public enum TieflingHorns
    {
        Auto = 0,
        None,
        Pointed,
        Curled,
    }
}
