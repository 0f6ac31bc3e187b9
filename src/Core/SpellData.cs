/*
 * Builds one fixed table of spell definitions when the class is first used, and looks them up by
 * id. Build creates each SpellDef with its numbers and text. It then empties every Classes array
 * and refills it from a single run of add calls, patches a handful of fields on named rows, passes
 * the finished list to SpellText.Init and returns it as the array stored in All. Find answers id
 * queries from a dictionary that it fills from All on its first real call, so it needs All to be
 * assigned already. All, the dictionary and the list handed to SpellText.Init refer to the same
 * SpellDef instances.
 */
using System;
using System.Collections.Generic;

namespace TenthWorld.Core
{
    /// <summary>
    /// Every spell as a row; class lists reference these ids.
    /// </summary>
    public static class SpellData
    {
        /// <summary>
        /// Id-to-definition map that Find fills lazily; it stays null until Find first runs with a
        /// non-empty id. Keys are compared ordinally and case-sensitively, the same comparison as
        /// the == tests in Build, so any id that Build resolves also resolves here.
        /// </summary>
        private static Dictionary<string, SpellDef> _byId;

        /// <summary>
        /// Returns the row whose Id matches exactly, or null when the id is null, empty or not in
        /// All. Matching is ordinal, so "Fire_Bolt" does not find "fire_bolt". It must not be
        /// reached while Build is still running: All is assigned only after Build returns, and the
        /// loop below would then iterate a null array.
        /// </summary>
        public static SpellDef Find(string id)
        {
            // This check comes before the lazy build, so an empty query never triggers the build.
            // It also never reaches TryGetValue, which throws on a null key.
            if (string.IsNullOrEmpty(id)) return null;
            // The map is built on the first lookup rather than during type initialization, by
            // which time All holds the finished rows.
            if (_byId == null)
            {
                // The map is filled in a local and assigned to _byId only when complete, so _byId
                // is either null or holds every row of All.
                Dictionary<string, SpellDef> byId = new Dictionary<string, SpellDef>(StringComparer.Ordinal);
                // The indexer overwrites instead of throwing on a repeated key. If two rows ever
                // shared an Id, Find would return the later one in All, while Build's List.Find
                // calls would act on the earlier one.
                foreach (SpellDef s in All) byId[s.Id] = s;
                _byId = byId;
            }
            SpellDef hit;
            // When the key is absent, TryGetValue leaves hit at its default of null, and that null
            // is what the caller gets. This is why the bool result can be ignored.
            _byId.TryGetValue(id, out hit);
            return hit;
        }

        /// <summary>
        /// Produces the table in four ordered stages: object initializers with stats and text, a
        /// reset and rebuild of every Classes array, field overrides on named rows, then
        /// SpellText.Init on the finished list. Each stage must follow the one before it. If the
        /// initializers ran later, the class lists and overrides would be lost. If Init ran
        /// earlier, it would see values that are later replaced. Build runs once, from the
        /// initializer of All.
        /// </summary>
        private static SpellDef[] Build()
        {
            // 51 is only the starting capacity. The list receives the 44 rows added below and
            // grows if more are added, so the number does not have to match the row count.
            List<SpellDef> l = new List<SpellDef>(51);

            // DiceCount and DiceSides together form a dice expression, here one ten-sided die, so
            // a roll spans 1 to 10. The Classes array written in each initializer is replaced
            // wholesale further down, so editing it here has no effect; class membership comes
            // only from the add calls.
            l.Add(new SpellDef { Id = "fire_bolt", Name = "Fire Bolt", Level = 0,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 1, DiceSides = 10,
                AddCastingMod = false, Range = 40f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1.5f, CastTime = 0.35f,
                Vfx = "Imp_fireball_projectile", IconFrom = "SurtlingCore",
                Description = "Hurl a mote of fire. {pow}" });

            // Duration is non-zero on this instant-damage row because the text refers to a slow
            // through the {dur} token. Brace tokens like this are stored verbatim in Description.
            l.Add(new SpellDef { Id = "ray_of_frost", Name = "Ray of Frost", Level = 0,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Ray, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Cold, DiceCount = 1, DiceSides = 8,
                AddCastingMod = false, Range = 30f, Radius = 0f, Duration = 2f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1.5f, CastTime = 0.35f,
                Vfx = "fx_iceshard_hit", IconFrom = "StaffIceShards",
                Description = "A frigid beam of blue-white light that chills the target (-30% speed for {dur}). {pow}" });

            l.Add(new SpellDef { Id = "shocking_grasp", Name = "Shocking Grasp", Level = 0,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Melee, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Lightning, DiceCount = 1, DiceSides = 8,
                AddCastingMod = false, Range = 3f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1.5f, CastTime = 0.25f,
                Vfx = "fx_lightningstaffprojectile_hit", IconFrom = "Lightning",
                Description = "Lightning springs from your hand to a creature you touch and staggers it. {pow}" });

            // Radius is written as 2 here but is overwritten with 1.5 later in Build, so All holds
            // 1.5. Save Physical with HalfOnSave false fits the text, where a creature that saves
            // is unharmed. Burning Hands differs: it halves damage on a save.
            l.Add(new SpellDef { Id = "acid_splash", Name = "Acid Splash", Level = 0,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Acid, DiceCount = 1, DiceSides = 6,
                AddCastingMod = false, Range = 20f, Radius = 2f, Duration = 0f, Concentration = false,
                Save = SaveType.Physical, HalfOnSave = false, Cooldown = 2f, CastTime = 0.4f,
                Vfx = "vfx_GuckSackHit", IconFrom = "Ooze",
                Description = "Hurl a bubble of acid. A creature that makes its DEX save is unharmed; the others are splashed and their armour corrodes briefly. {pow}" });

            l.Add(new SpellDef { Id = "sacred_flame", Name = "Sacred Flame", Level = 0,
                Classes = new[] { ClassId.Cleric },
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Radiant, DiceCount = 1, DiceSides = 8,
                AddCastingMod = false, Range = 30f, Radius = 1.5f, Duration = 0f, Concentration = false,
                Save = SaveType.Physical, HalfOnSave = false, Cooldown = 1.5f, CastTime = 0.35f,
                Vfx = "fx_DvergerMage_Support_hit", IconFrom = "Amber",
                Description = "Flame-like radiance descends on a creature. A successful DEX save negates it. {pow}" });

            l.Add(new SpellDef { Id = "eldritch_blast", Name = "Eldritch Blast", Level = 0,
                Classes = new[] { ClassId.Warlock },
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Force, DiceCount = 1, DiceSides = 10,
                AddCastingMod = false, Range = 40f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1.5f, CastTime = 0.35f,
                Vfx = "projectile_beam", IconFrom = "StaffThunderBlood",
                Description = "A beam of crackling energy; a second beam joins it from level 5. Agonizing Blast adds your MAG modifier to each beam, Repelling Blast pushes the target. {pow} per beam" });

            l.Add(new SpellDef { Id = "vicious_mockery", Name = "Vicious Mockery", Level = 0,
                Classes = new[] { ClassId.Bard },
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Psychic, DiceCount = 1, DiceSides = 4,
                AddCastingMod = false, Range = 25f, Radius = 1f, Duration = 4f, Concentration = false,
                Save = SaveType.Mental, HalfOnSave = false, Cooldown = 2f, CastTime = 0.3f,
                Vfx = "vfx_HitSparks", IconFrom = "TrophyGoblinShaman",
                Description = "A string of insults laced with magic. On a failed save the target takes damage and deals 30% less damage for {dur}. {pow}" });

            // A self buff that still carries dice, one eight-sided die of bludgeoning. Range is 0
            // and Duration is 60 seconds.
            l.Add(new SpellDef { Id = "shillelagh", Name = "Shillelagh", Level = 0,
                Classes = new[] { ClassId.Druid },
                Archetype = SpellArchetype.SelfBuff, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Bludgeoning, DiceCount = 1, DiceSides = 8,
                AddCastingMod = false, Range = 0f, Radius = 0f, Duration = 60f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 5f, CastTime = 0.4f,
                Vfx = "fx_greenroots_projectile_hit", IconFrom = "Club",
                Description = "For {dur} your Club hits for an extra {pow} and uses your MAG modifier instead of STR." });

            // Rows that deal no damage have DiceCount and DiceSides both 0, as here. Duration 3600
            // seconds is one hour.
            l.Add(new SpellDef { Id = "light", Name = "Light", Level = 0,
                Classes = new[] { ClassId.Bard, ClassId.Cleric, ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Utility, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Radiant, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 0f, Radius = 0f, Duration = 3600f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 3f, CastTime = 0.3f,
                Vfx = "fx_DvergerMage_Support_start", IconFrom = "Wisp",
                Description = "A glowing orb follows you for up to {dur}, or until your next long rest. Recast to dismiss it." });

            // The dice describe one dart, a single four-sided die (1 to 4). The count of three
            // darts appears only in the description, not in any field.
            l.Add(new SpellDef { Id = "magic_missile", Name = "Magic Missile", Level = 1,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Force, DiceCount = 1, DiceSides = 4,
                AddCastingMod = false, Range = 40f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "staff_lightning_projectile", IconFrom = "StaffOrbofAhri",
                Description = "Three homing darts of force that never miss: {pow} each." });

            l.Add(new SpellDef { Id = "burning_hands", Name = "Burning Hands", Level = 1,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Cone, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 3, DiceSides = 6,
                AddCastingMod = false, Range = 5f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.Physical, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "fx_fenring_burning_hand", IconFrom = "StaffRedTroll",
                Description = "A sheet of flames from your fingertips. DEX save for half. {pow}" });

            // Duration 6 and this description are both replaced later in Build: Duration becomes 0
            // and the text becomes a single-hit ward. Neither value here reaches All. CastTime 0
            // is the instant cast that this text mentions.
            l.Add(new SpellDef { Id = "shield", Name = "Shield", Level = 1,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.SelfBuff, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 0f, Radius = 0f, Duration = 6f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0f,
                Vfx = "fx_shield_start", IconFrom = "StaffShield",
                Description = "An invisible barrier of force: incoming damage -50% for {dur}. Instant cast." });

            l.Add(new SpellDef { Id = "thunderwave", Name = "Thunderwave", Level = 1,
                Classes = new[] { ClassId.Bard, ClassId.Druid, ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Thunder, DiceCount = 2, DiceSides = 8,
                AddCastingMod = false, Range = 0f, Radius = 4f, Duration = 0f, Concentration = false,
                Save = SaveType.Physical, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "fx_DvergerMage_Nova_ring", IconFrom = "Thunderstone",
                Description = "A wave of thunderous force bursts from you and pushes creatures away. CON save for half. {pow}" });

            // Carries 5d8, which spans 5 to 40 with an average of 22.5. The description uses
            // {pool} instead of {pow}, and this is the only row with that token.
            l.Add(new SpellDef { Id = "sleep", Name = "Sleep", Level = 1,
                Classes = new[] { ClassId.Bard, ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Psychic, DiceCount = 5, DiceSides = 8,
                AddCastingMod = false, Range = 30f, Radius = 6f, Duration = 20f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.6f,
                Vfx = "vfx_ghost_spawn", IconFrom = "Rested",
                Description = "Send creatures into a magical slumber: a pool of {pool} HP of creatures falls asleep for {dur} or until hit, weakest first. Bosses are immune. Higher slots enlarge the pool." });

            // AddCastingMod is true on three rows only: Cure Wounds, Spiritual Weapon and Mass
            // Healing Word. It is false on every other row that sets it. Range 3 and this
            // description are overwritten later, with Range becoming 25.
            l.Add(new SpellDef { Id = "cure_wounds", Name = "Cure Wounds", Level = 1,
                Classes = new[] { ClassId.Bard, ClassId.Cleric, ClassId.Druid, ClassId.Paladin, ClassId.Ranger },
                Archetype = SpellArchetype.Heal, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Healing, DiceCount = 1, DiceSides = 8,
                AddCastingMod = true, Range = 3f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.4f,
                Vfx = "vfx_HealthUpgrade", IconFrom = "MeadHealthMinor",
                Description = "Touch a creature (or yourself) to heal {heal}. Your MAG modifier adds to the healing." });

            // Concentration is true and Duration is 60. The later override sets Duration to 60
            // again, so that line leaves the number unchanged; the description is still replaced.
            l.Add(new SpellDef { Id = "bless", Name = "Bless", Level = 1,
                Classes = new[] { ClassId.Cleric, ClassId.Paladin },
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Radiant, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 10f, Radius = 10f, Duration = 60f, Concentration = true,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "fx_shaman_protect", IconFrom = "TrophyEikthyr",
                Description = "You and allies within {rad} deal +15% damage for {dur}." });

            l.Add(new SpellDef { Id = "guiding_bolt", Name = "Guiding Bolt", Level = 1,
                Classes = new[] { ClassId.Cleric },
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Radiant, DiceCount = 4, DiceSides = 6,
                AddCastingMod = false, Range = 40f, Radius = 0f, Duration = 6f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "staff_thunderblood_projectile", IconFrom = "Torch",
                Description = "A flash of light. The next hit on the target from anyone deals +25% damage. {pow}" });

            l.Add(new SpellDef { Id = "shield_of_faith", Name = "Shield of Faith", Level = 1,
                Classes = new[] { ClassId.Cleric, ClassId.Paladin },
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 25f, Radius = 0f, Duration = 60f, Concentration = true,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.4f,
                Vfx = "fx_shield_start", IconFrom = "ShieldSilver",
                Description = "A shimmering field: -20% damage taken for {dur}." });

            // Entangle has no dice, so it is defined by Radius 6, Duration 30 and a Physical save.
            // The {root} token in its text has no matching field on the row.
            l.Add(new SpellDef { Id = "entangle", Name = "Entangle", Level = 1,
                Classes = new[] { ClassId.Druid },
                Archetype = SpellArchetype.Zone, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Bludgeoning, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 30f, Radius = 6f, Duration = 30f, Concentration = true,
                Save = SaveType.Physical, HalfOnSave = true, Cooldown = 1f, CastTime = 0.6f,
                Vfx = "fx_gdking_rootspawn", IconFrom = "StaffGreenRoots",
                Description = "Grasping roots fill an area for {dur}. A STR save or be rooted for {root}." });

            l.Add(new SpellDef { Id = "goodberry", Name = "Goodberry", Level = 1,
                Classes = new[] { ClassId.Druid, ClassId.Ranger },
                Archetype = SpellArchetype.Utility, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Healing, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 0f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 2f, CastTime = 0.5f,
                Vfx = "vfx_HealthUpgrade", IconFrom = "Blueberries",
                Description = "Conjure 10 Goodberries. Eating one heals 10 HP over 5 s." });

            l.Add(new SpellDef { Id = "hunters_mark", Name = "Hunter's Mark", Level = 1,
                Classes = new[] { ClassId.Ranger },
                Archetype = SpellArchetype.Control, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Piercing, DiceCount = 1, DiceSides = 6,
                AddCastingMod = false, Range = 40f, Radius = 0f, Duration = 60f, Concentration = true,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.3f,
                Vfx = "vfx_ghost_hit", IconFrom = "TrophyWolf",
                Description = "Mark a creature: your hits against it deal an extra {pow} for {dur}." });

            // Duration 10 is cut to 6 later, and the description is replaced. The 2d10 fire (2 to
            // 20) and the Physical save with half damage stay as written.
            l.Add(new SpellDef { Id = "hellish_rebuke", Name = "Hellish Rebuke", Level = 1,
                Classes = new[] { ClassId.Warlock },
                Archetype = SpellArchetype.SelfBuff, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 2, DiceSides = 10,
                AddCastingMod = false, Range = 0f, Radius = 0f, Duration = 10f, Concentration = false,
                Save = SaveType.Physical, HalfOnSave = true, Cooldown = 1f, CastTime = 0f,
                Vfx = "fx_fenring_flames", IconFrom = "SurtlingCore",
                Description = "For {dur} the next creature that hits you is wreathed in hellfire: {pow}, DEX save for half." });

            // 28800 seconds is eight hours, matching the text. However, the later override sets
            // Duration to 0 and replaces the description, so All never holds 28800.
            l.Add(new SpellDef { Id = "mage_armor", Name = "Mage Armor", Level = 1,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.SelfBuff, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 0f, Radius = 0f, Duration = 28800f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "fx_shield_start_frost", IconFrom = "ArmorMageChest",
                Description = "A protective force sets a minimum for your total armor while you wear robes, leather or no armor. Lasts 8 in-game hours (or until you die)." });

            // 2d6 per ray, 2 to 12. As with Magic Missile, the count of three appears only in the
            // text.
            l.Add(new SpellDef { Id = "scorching_ray", Name = "Scorching Ray", Level = 2,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 2, DiceSides = 6,
                AddCastingMod = false, Range = 40f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "Imp_fireball_projectile", IconFrom = "StaffClusterbomb",
                Description = "Three rays of fire that each deal {pow}." });

            l.Add(new SpellDef { Id = "misty_step", Name = "Misty Step", Level = 2,
                Classes = new[] { ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard },
                Archetype = SpellArchetype.Teleport, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 10f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 2f, CastTime = 0.2f,
                Vfx = "fx_DvergerMage_MistileSpawn", IconFrom = "WindRun",
                Description = "Blink up to {rng} toward where you look. Never through walls or terrain." });

            l.Add(new SpellDef { Id = "hold_person", Name = "Hold Person", Level = 2,
                Classes = new[] { ClassId.Bard, ClassId.Cleric, ClassId.Druid, ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard },
                Archetype = SpellArchetype.Control, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Psychic, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 25f, Radius = 0f, Duration = 10f, Concentration = true,
                Save = SaveType.Mental, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "fx_shield_start_frost", IconFrom = "Immobilized",
                Description = "A creature must make a MAG save or be paralysed for {dur}; it saves again whenever it is damaged. Bosses are immune." });

            l.Add(new SpellDef { Id = "spiritual_weapon", Name = "Spiritual Weapon", Level = 2,
                Classes = new[] { ClassId.Cleric },
                Archetype = SpellArchetype.Summon, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Force, DiceCount = 1, DiceSides = 8,
                AddCastingMod = true, Range = 10f, Radius = 0f, Duration = 60f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "fx_summon_spirit_spawn", IconFrom = "Spirit",
                Description = "A floating spectral weapon strikes the nearest enemy within {rng} every 2 s for {pow}, for {dur}." });

            l.Add(new SpellDef { Id = "moonbeam", Name = "Moonbeam", Level = 2,
                Classes = new[] { ClassId.Druid },
                Archetype = SpellArchetype.Zone, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Radiant, DiceCount = 2, DiceSides = 10,
                AddCastingMod = false, Range = 30f, Radius = 2.5f, Duration = 30f, Concentration = true,
                Save = SaveType.Physical, HalfOnSave = true, Cooldown = 1f, CastTime = 0.6f,
                Vfx = "vfx_HealthUpgrade", IconFrom = "Crystal",
                Description = "A silvery column of light for {dur}. Creatures inside take {pow} every 2 s (CON save for half)." });

            l.Add(new SpellDef { Id = "invisibility", Name = "Invisibility", Level = 2,
                Classes = new[] { ClassId.Bard, ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard },
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 25f, Radius = 0f, Duration = 60f, Concentration = true,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "vfx_ghost_spawn", IconFrom = "TrophyWraith",
                Description = "A creature vanishes from the sight of monsters until it attacks or casts, for up to {dur}." });

            l.Add(new SpellDef { Id = "barkskin", Name = "Barkskin", Level = 2,
                Classes = new[] { ClassId.Druid, ClassId.Ranger },
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 25f, Radius = 0f, Duration = 600f, Concentration = true,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "fx_greenroots_projectile_hit", IconFrom = "Root",
                Description = "Bark-like skin: damage taken -25% for {dur}." });

            // Fireball is the only Projectile row with a non-zero Radius (6). Its 8d6 spans 8 to
            // 48, with an average of 28.
            l.Add(new SpellDef { Id = "fireball", Name = "Fireball", Level = 3,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 8, DiceSides = 6,
                AddCastingMod = false, Range = 50f, Radius = 6f, Duration = 0f, Concentration = false,
                Save = SaveType.Physical, HalfOnSave = true, Cooldown = 1f, CastTime = 0.7f,
                Vfx = "staff_fireball_projectile", IconFrom = "StaffFireball",
                Description = "A bright streak blossoms into an explosion of flame (radius {rad}). DEX save for half. {pow}" });

            // For this Line, Radius 0.75 doubled equals the 1.5 m width given in the text. Range
            // 30 is the length shown through {rng}.
            l.Add(new SpellDef { Id = "lightning_bolt", Name = "Lightning Bolt", Level = 3,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.Line, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Lightning, DiceCount = 8, DiceSides = 6,
                AddCastingMod = false, Range = 30f, Radius = 0.75f, Duration = 0f, Concentration = false,
                Save = SaveType.Physical, HalfOnSave = true, Cooldown = 1f, CastTime = 0.6f,
                Vfx = "fx_Lightning", IconFrom = "StaffLightning",
                Description = "A stroke of lightning {rng} long and 1.5 m wide. DEX save for half. {pow}" });

            // Entered as a Zone with Range 0 and Radius 5, but Build later switches its Archetype
            // to Summon and rewrites its description, so All lists it as a summon.
            l.Add(new SpellDef { Id = "spirit_guardians", Name = "Spirit Guardians", Level = 3,
                Classes = new[] { ClassId.Cleric },
                Archetype = SpellArchetype.Zone, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Radiant, DiceCount = 3, DiceSides = 8,
                AddCastingMod = false, Range = 0f, Radius = 5f, Duration = 30f, Concentration = true,
                Save = SaveType.Mental, HalfOnSave = true, Cooldown = 1f, CastTime = 0.6f,
                Vfx = "fx_shaman_protect", IconFrom = "TrophyGhost",
                Description = "Spirits surround you for {dur}. Enemies within {rad} take {pow} every 2 s (MAG save for half) and move 50% slower." });

            // Cooldown 6 equals the 6-second repeat interval named in the text. 3d10 gives 3 to 30
            // per strike.
            l.Add(new SpellDef { Id = "call_lightning", Name = "Call Lightning", Level = 3,
                Classes = new[] { ClassId.Druid },
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Lightning, DiceCount = 3, DiceSides = 10,
                AddCastingMod = false, Range = 40f, Radius = 2f, Duration = 60f, Concentration = true,
                Save = SaveType.Physical, HalfOnSave = true, Cooldown = 6f, CastTime = 0.6f,
                Vfx = "fx_Lightning", IconFrom = "Thunderstone",
                Description = "A storm cloud: a bolt strikes the aimed spot. While concentrating, strike again free every 6 s for {dur}. +33% in rain. {pow}" });

            l.Add(new SpellDef { Id = "counterspell", Name = "Counterspell", Level = 3,
                Classes = new[] { ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard },
                Archetype = SpellArchetype.Control, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 20f, Radius = 0f, Duration = 6f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0f,
                Vfx = "fx_shieldgenerator_domehit", IconFrom = "GoblinTotem",
                Description = "Interrupt an enemy caster within {rng} and silence its spells for {dur}." });

            l.Add(new SpellDef { Id = "haste", Name = "Haste", Level = 3,
                Classes = new[] { ClassId.Sorcerer, ClassId.Wizard },
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 25f, Radius = 0f, Duration = 60f, Concentration = true,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "vfx_LightFoot", IconFrom = "MeadHasty",
                Description = "+50% move speed, +30% attack speed and +50% stamina regeneration for {dur}; then 3 s of lethargy." });

            // Range 0 with Radius 10. The heal is 1d4 (1 to 4), and the casting modifier is added
            // because AddCastingMod is true.
            l.Add(new SpellDef { Id = "mass_healing_word", Name = "Mass Healing Word", Level = 3,
                Classes = new[] { ClassId.Cleric },
                Archetype = SpellArchetype.AreaHeal, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Healing, DiceCount = 1, DiceSides = 4,
                AddCastingMod = true, Range = 0f, Radius = 10f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.3f,
                Vfx = "vfx_HealthUpgrade", IconFrom = "MeadHealthMedium",
                Description = "Up to 6 allies within {rad} heal {heal}. Your MAG modifier adds to the healing." });

            l.Add(new SpellDef { Id = "conjure_animals", Name = "Conjure Animals", Level = 3,
                Classes = new[] { ClassId.Druid, ClassId.Ranger },
                Archetype = SpellArchetype.Summon, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 0f, Radius = 0f, Duration = 60f, Concentration = true,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.7f,
                Vfx = "fx_summon_spirit_spawn", IconFrom = "StaffSpiritCaller",
                Description = "Two spirit wolves fight for you for {dur}. They hit harder as your Blood Magic grows." });

            // Duration 0 on a summon whose text says it lasts until the next long rest. The cap of
            // two servants exists only in the description.
            l.Add(new SpellDef { Id = "animate_dead", Name = "Animate Dead", Level = 3,
                Classes = new[] { ClassId.Cleric, ClassId.Wizard },
                Archetype = SpellArchetype.Summon, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 0f, Radius = 0f, Duration = 0f, Concentration = false,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.8f,
                Vfx = "fx_summon_skeleton", IconFrom = "StaffSkeleton",
                Description = "Raise a skeleton servant until your next long rest (at most 2). It hits harder as your Blood Magic grows." });

            l.Add(new SpellDef { Id = "fear", Name = "Fear", Level = 3,
                Classes = new[] { ClassId.Bard, ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard },
                Archetype = SpellArchetype.Cone, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Psychic, DiceCount = 0, DiceSides = 0,
                AddCastingMod = false, Range = 8f, Radius = 0f, Duration = 10f, Concentration = true,
                Save = SaveType.Mental, HalfOnSave = true, Cooldown = 1f, CastTime = 0.5f,
                Vfx = "vfx_ghost_hit", IconFrom = "TrophyDraugr",
                Description = "A projection of horror. MAG save or flee for {dur}." });

            l.Add(new SpellDef { Id = "vampiric_touch", Name = "Vampiric Touch", Level = 3,
                Classes = new[] { ClassId.Warlock, ClassId.Wizard },
                Archetype = SpellArchetype.Melee, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Necrotic, DiceCount = 3, DiceSides = 6,
                AddCastingMod = false, Range = 3f, Radius = 0f, Duration = 60f, Concentration = true,
                Save = SaveType.None, HalfOnSave = true, Cooldown = 1f, CastTime = 0.4f,
                Vfx = "fx_bloodweapon_hit", IconFrom = "Bloodbag",
                Description = "Necrotic touch: {pow}, and you heal half of the damage. Recast free for {dur} while you concentrate." });

            // This row and the two after it leave out Classes, DiceCount, DiceSides, Save and
            // other fields, so those keep SpellDef's defaults. Classes starts unset and gets its
            // values only from the reset and add calls below.
            l.Add(new SpellDef { Id = "aid", Name = "Aid", Level = 2, Archetype = SpellArchetype.AllyBuff,
                Skill = SpellSkill.Faith, DamageType = DndDamage.Healing, Range = 10f,
                Duration = 0f, Cooldown = 1f, CastTime = 0.5f, Vfx = "vfx_HealthUpgrade", IconFrom = "MeadHealthMedium",
                Description = "Fortify up to three allies with extra maximum health until they sleep or die." });
            l.Add(new SpellDef { Id = "lesser_restoration", Name = "Lesser Restoration", Level = 2, Archetype = SpellArchetype.AllyBuff,
                Skill = SpellSkill.Faith, Range = 25f, Cooldown = 1f, CastTime = 0.5f, Vfx = "vfx_Potion_health_medium", IconFrom = "Honey",
                Description = "Cleanse poison, burning, frost and related ailments from an ally." });
            l.Add(new SpellDef { Id = "revivify", Name = "Revivify", Level = 3, Archetype = SpellArchetype.Utility,
                Skill = SpellSkill.Faith, Range = 5f, Cooldown = 1f, CastTime = 1f, Vfx = "vfx_HealthUpgrade", IconFrom = "Wishbone",
                Description = "Offer a fallen ally a return to their tombstone within five minutes, with their gear and lost skills restored." });

            // Replaces every Classes array, including the inline ones, with an empty array. This
            // makes the add calls the only source of class lists. It also gives the three rows
            // without a Classes value an array to copy, since the List constructor in add throws
            // on a null collection.
            foreach (SpellDef d in l) d.Classes = new ClassId[0];
            // Appends one class to one spell by copying its array into a list, adding the class
            // and storing a new array. The order follows the call order: fire_bolt ends as Wizard,
            // Sorcerer, Druid. There is no duplicate check, so repeating a spell-class pair would
            // list the class twice.
            Action<string, ClassId> add = delegate(string spell, ClassId cls)
            {
                // List.Find returns the first row whose Id equals the name, or null if none does.
                // A misspelt id therefore fails on the next line with a NullReferenceException
                // during type initialization, and any later use of SpellData then throws a
                // TypeInitializationException.
                SpellDef d = l.Find(delegate(SpellDef x) { return x.Id == spell; });
                List<ClassId> available = new List<ClassId>(d.Classes);
                available.Add(cls);
                d.Classes = available.ToArray();
            };
            // Wizard list, 22 calls. The calls are grouped by class, so each block reads as one
            // class's spells. Call order only decides where a class appears in each spell's array.
            add("fire_bolt", ClassId.Wizard); add("ray_of_frost", ClassId.Wizard); add("shocking_grasp", ClassId.Wizard);
            add("acid_splash", ClassId.Wizard); add("light", ClassId.Wizard); add("magic_missile", ClassId.Wizard);
            add("burning_hands", ClassId.Wizard); add("thunderwave", ClassId.Wizard); add("shield", ClassId.Wizard);
            add("sleep", ClassId.Wizard); add("mage_armor", ClassId.Wizard); add("scorching_ray", ClassId.Wizard);
            add("misty_step", ClassId.Wizard); add("hold_person", ClassId.Wizard); add("invisibility", ClassId.Wizard);
            add("fireball", ClassId.Wizard); add("lightning_bolt", ClassId.Wizard); add("counterspell", ClassId.Wizard);
            add("haste", ClassId.Wizard); add("animate_dead", ClassId.Wizard); add("fear", ClassId.Wizard);
            add("vampiric_touch", ClassId.Wizard);
            // Sorcerer list, 20 calls: the Wizard list without animate_dead and vampiric_touch.
            add("fire_bolt", ClassId.Sorcerer); add("ray_of_frost", ClassId.Sorcerer); add("shocking_grasp", ClassId.Sorcerer);
            add("acid_splash", ClassId.Sorcerer); add("light", ClassId.Sorcerer); add("magic_missile", ClassId.Sorcerer);
            add("burning_hands", ClassId.Sorcerer); add("thunderwave", ClassId.Sorcerer); add("shield", ClassId.Sorcerer);
            add("sleep", ClassId.Sorcerer); add("mage_armor", ClassId.Sorcerer); add("scorching_ray", ClassId.Sorcerer);
            add("misty_step", ClassId.Sorcerer); add("hold_person", ClassId.Sorcerer); add("invisibility", ClassId.Sorcerer);
            add("fireball", ClassId.Sorcerer); add("lightning_bolt", ClassId.Sorcerer); add("counterspell", ClassId.Sorcerer);
            add("haste", ClassId.Sorcerer); add("fear", ClassId.Sorcerer);
            // Warlock list, 14 calls. eldritch_blast and hellish_rebuke end up with Warlock as
            // their only class.
            add("eldritch_blast", ClassId.Warlock); add("acid_splash", ClassId.Warlock); add("shocking_grasp", ClassId.Warlock);
            add("light", ClassId.Warlock); add("hellish_rebuke", ClassId.Warlock); add("mage_armor", ClassId.Warlock);
            add("burning_hands", ClassId.Warlock); add("misty_step", ClassId.Warlock); add("hold_person", ClassId.Warlock);
            add("invisibility", ClassId.Warlock); add("counterspell", ClassId.Warlock); add("fear", ClassId.Warlock);
            add("vampiric_touch", ClassId.Warlock); add("animate_dead", ClassId.Warlock);
            // Cleric list, 15 calls. aid, lesser_restoration and revivify get their first class
            // here, and revivify gets no other.
            add("sacred_flame", ClassId.Cleric); add("light", ClassId.Cleric); add("cure_wounds", ClassId.Cleric);
            add("bless", ClassId.Cleric); add("guiding_bolt", ClassId.Cleric); add("shield_of_faith", ClassId.Cleric);
            add("hold_person", ClassId.Cleric); add("spiritual_weapon", ClassId.Cleric); add("aid", ClassId.Cleric);
            add("lesser_restoration", ClassId.Cleric); add("spirit_guardians", ClassId.Cleric); add("mass_healing_word", ClassId.Cleric);
            add("revivify", ClassId.Cleric); add("counterspell", ClassId.Cleric); add("animate_dead", ClassId.Cleric);
            // Druid list, 13 calls. shillelagh, moonbeam, call_lightning and conjure_animals
            // receive only Druid.
            add("shillelagh", ClassId.Druid); add("fire_bolt", ClassId.Druid); add("cure_wounds", ClassId.Druid);
            add("thunderwave", ClassId.Druid); add("entangle", ClassId.Druid); add("goodberry", ClassId.Druid);
            add("hold_person", ClassId.Druid); add("moonbeam", ClassId.Druid); add("barkskin", ClassId.Druid);
            add("lesser_restoration", ClassId.Druid); add("call_lightning", ClassId.Druid); add("conjure_animals", ClassId.Druid);
            add("counterspell", ClassId.Druid);
            // Bard list, 11 calls; vicious_mockery is Bard-only.
            add("vicious_mockery", ClassId.Bard); add("light", ClassId.Bard); add("cure_wounds", ClassId.Bard);
            add("thunderwave", ClassId.Bard); add("sleep", ClassId.Bard); add("hold_person", ClassId.Bard);
            add("invisibility", ClassId.Bard); add("lesser_restoration", ClassId.Bard); add("fear", ClassId.Bard);
            add("counterspell", ClassId.Bard); add("mass_healing_word", ClassId.Bard);
            // Paladin gets 4 spells and Ranger 6, and hunters_mark is Ranger-only. With these
            // calls, each of the 44 rows has at least one class.
            add("bless", ClassId.Paladin); add("cure_wounds", ClassId.Paladin); add("shield_of_faith", ClassId.Paladin); add("aid", ClassId.Paladin);
            add("cure_wounds", ClassId.Ranger); add("goodberry", ClassId.Ranger); add("hunters_mark", ClassId.Ranger);
            add("entangle", ClassId.Ranger); add("barkskin", ClassId.Ranger); add("lesser_restoration", ClassId.Ranger);
            // The overrides run after all initializers, so each assignment here replaces the value
            // written in the row above; here Range 3 becomes 25. Each lookup throws if its id is
            // missing, just like the add calls.
            l.Find(delegate(SpellDef x) { return x.Id == "cure_wounds"; }).Range = 25f;
            l.Find(delegate(SpellDef x) { return x.Id == "acid_splash"; }).Radius = 1.5f;
            // Shield and Mage Armor both end with Duration 0, replacing 6 and 28800. Their new
            // descriptions below no longer use {dur}.
            l.Find(delegate(SpellDef x) { return x.Id == "shield"; }).Duration = 0f;
            l.Find(delegate(SpellDef x) { return x.Id == "mage_armor"; }).Duration = 0f;
            // Assigns the same 60 that the Bless row already has, so this line does not change
            // Bless's Duration.
            l.Find(delegate(SpellDef x) { return x.Id == "bless"; }).Duration = 60f;
            // Hellish Rebuke's Duration drops from 10 to 6 and stays non-zero.
            l.Find(delegate(SpellDef x) { return x.Id == "hellish_rebuke"; }).Duration = 6f;
            // Only the Archetype changes here. Range 0, Radius 5, the 3d8 dice and the Mental save
            // from the Zone row stay as they were.
            l.Find(delegate(SpellDef x) { return x.Id == "spirit_guardians"; }).Archetype = SpellArchetype.Summon;
            // Description overrides replace the whole text. The new texts for shield, mage_armor,
            // bless and counterspell carry no brace tokens, while the other six keep {pow} or
            // {dur}.
            l.Find(delegate(SpellDef x) { return x.Id == "shield"; }).Description = "A ward blocks one incoming hit from any direction. Damage beyond its block power passes through. It lasts until used, sleep or death.";
            l.Find(delegate(SpellDef x) { return x.Id == "mage_armor"; }).Description = "A magic armor bonus while wearing robes, leather or no armor. Lasts 8 in-game hours (or until you die).";
            // Cure Wounds' new text uses {pow} where its row used {heal}.
            l.Find(delegate(SpellDef x) { return x.Id == "cure_wounds"; }).Description = "Restore health to an ally at range, or yourself. Revives a downed ally. {pow}";
            l.Find(delegate(SpellDef x) { return x.Id == "bless"; }).Description = "Nearby allies hit harder and recover more quickly from crowd control for sixty seconds.";
            l.Find(delegate(SpellDef x) { return x.Id == "guiding_bolt"; }).Description = "A radiant bolt leaves its target exposed to the next incoming hit. {pow}";
            l.Find(delegate(SpellDef x) { return x.Id == "hellish_rebuke"; }).Description = "Adopt a brief stance that burns enemies whenever they hit you. {pow}";
            l.Find(delegate(SpellDef x) { return x.Id == "moonbeam"; }).Description = "A radiant column locks onto the targeted enemy and follows it. {pow}";
            l.Find(delegate(SpellDef x) { return x.Id == "sacred_flame"; }).Description = "Radiant flame descends on the creature under the crosshair. A DEX save avoids it. {pow}";
            // The text now describes two summoned warriors, in line with the Summon archetype set
            // above. The dice and Radius 5 remain on the row.
            l.Find(delegate(SpellDef x) { return x.Id == "spirit_guardians"; }).Description = "Summon two yellow spectral warriors to guard you nearby for {dur}. Their radiant attacks grow with Faith.";
            l.Find(delegate(SpellDef x) { return x.Id == "counterspell"; }).Description = "Interrupt a nearby enemy caster and strip beneficial magical effects from that target.";

            // Called after every reset, add and override, so it receives the final values.
            // SpellDef is a class, as the assignment through the foreach variable above shows. The
            // objects passed here are therefore the same instances that end up in All.
            SpellText.Init(l);

            // ToArray copies the references into a new array in the order the rows were added.
            // Find's dictionary is filled in that same order.
            return l.ToArray();
        }

        /// <summary>
        /// Assigned when SpellData is first used, and Find reads it, so it must be set before
        /// Find's first real call. readonly prevents replacing the array but does not stop writes
        /// to its elements or to the SpellDef objects, which the overrides above show are mutable.
        /// </summary>
        public static readonly SpellDef[] All = Build();
    }
}
