/*
 * Builds a static catalogue of custom creature definitions once and indexes it for lookup by
 * prefab name and by id. Define adds every entry through Add, with the swamp entries coming from
 * DefineSwamp. After all entries exist, it binds four config entries per creature, registers each
 * prefab's challenge rating and passes one display-name map to TWConfig's sibling TWLoc. Find and
 * ById return null until Define has run, and afterwards they return null for unknown or null keys.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using TenthWorld.Core;
using TenthWorld.Rules;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>
    /// Holds no instance state; the list and both maps start empty and are filled only inside
    /// Define and DefineSwamp.
    /// </summary>
    internal static class Catalog
    {
        /// <summary>
        /// Keeps definitions in the order they were added, so iteration order is the order written
        /// in Define and then DefineSwamp. A repeated Add appends a second element even though the
        /// maps keep only one.
        /// </summary>
        public static readonly List<CreatureDef> All = new List<CreatureDef>();
        /// <summary>
        /// Keyed by each definition's Prefab; adding a second definition with the same prefab
        /// replaces the earlier map entry.
        /// </summary>
        private static readonly Dictionary<string, CreatureDef> _byPrefab = new Dictionary<string, CreatureDef>();
        /// <summary>
        /// Keyed by Id, with the same last-one-wins rule as the prefab map.
        /// </summary>
        private static readonly Dictionary<string, CreatureDef> _byId = new Dictionary<string, CreatureDef>();
        /// <summary>
        /// Set at the very start of Define, so a second call returns at once; if Define throws
        /// partway, later calls will not retry.
        /// </summary>
        private static bool _defined;

        /// <summary>
        /// Short aliases for the biome values used in the spawn rules; rules that cover two biomes
        /// combine them with the | operator.
        /// </summary>
        private static readonly Heightmap.Biome Meadows = Heightmap.Biome.Meadows;
        private static readonly Heightmap.Biome BlackForest = Heightmap.Biome.BlackForest;
        private static readonly Heightmap.Biome Swamp = Heightmap.Biome.Swamp;

        /// <summary>
        /// The null check comes first because Dictionary.TryGetValue throws on a null key; with it,
        /// a null name yields null like an unknown one.
        /// </summary>
        public static CreatureDef Find(string prefabName)
        {
            return prefabName != null && _byPrefab.TryGetValue(prefabName, out CreatureDef d) ? d : null;
        }

        /// <summary>
        /// Same lookup pattern as Find, keyed by Id; a null or unknown id gives null.
        /// </summary>
        public static CreatureDef ById(string id)
        {
            return id != null && _byId.TryGetValue(id, out CreatureDef d) ? d : null;
        }

        /// <summary>
        /// Runs in a fixed order: all definitions, then the swamp ones, then config binding and
        /// rating registration, then localization. The later loops need every definition present,
        /// so new creatures must be added before the final loops or inside DefineSwamp.
        /// </summary>
        public static void Define()
        {
            if (_defined)
            {
                return;
            }
            _defined = true;

            // Leader of the bandit group: LeaderGroup is set and it has its own spawn rules. The
            // Black Forest rule doubles the chance (12 against 6) and shortens the interval (1800
            // against 2400) compared with Meadows.
            CreatureDef bandit = new CreatureDef
            {
                Id = "Bandit", DisplayName = "Bandit", Base = "Player", Kind = CreatureKind.Humanoid,
                Cr = 1f / 8f, Health = 36f, DamageScale = 1f, Faction = Character.Faction.PlainsMonsters,
                Group = "TW_Bandits", LeaderGroup = true,
                VanillaNote = "Player model; weapon = Club 12 blunt / Stone axe 15 slash / Flint axe 20 slash",
                Mechanic = "Raider in leather. A natural spawn brings 1-3 extra bandits (some archers, sometimes a captain).",
                Spawns = new[]
                {
                    new SpawnRule { Tag = "Meadows", Biome = Meadows, Max = 3, Interval = 2400, Chance = 6, Distance = 60, MinAltitude = 2 },
                    new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 3, Interval = 1800, Chance = 12, Distance = 60, MinAltitude = 2 },
                },
            };
            // Added before archer and captain, so the catalogue lists the leader first.
            Add(bandit);
            // Shares Group "TW_Bandits" but has no spawn rules and no LeaderGroup flag; its own
            // text says it only appears in bandit groups.
            Add(new CreatureDef
            {
                Id = "BanditArcher", DisplayName = "Bandit Archer", Base = "Player", Kind = CreatureKind.Humanoid,
                Cr = 1f / 8f, Health = 28f, DamageScale = 1f, Faction = Character.Faction.PlainsMonsters,
                Group = "TW_Bandits",
                VanillaNote = "Player model; TW_BanditBow arrow = pierce 14 (Draugr bow style projectile), flint knife in melee",
                Mechanic = "Shoots from 6-22 m, draws a flint knife when pressed closer. Only appears in bandit groups.",
            });
            // Much stronger than the rank-and-file bandits (Cr 2 against 1/8, 140 HP against 36),
            // with damage scaled down to 0.8 of the weapons it carries.
            Add(new CreatureDef
            {
                Id = "BanditCaptain", DisplayName = "Bandit Captain", Base = "Player", Kind = CreatureKind.Humanoid,
                Cr = 2f, Health = 140f, DamageScale = 0.8f, Faction = Character.Faction.PlainsMonsters,
                Group = "TW_Bandits",
                VanillaNote = "Player model; Bronze sword 35 slash / Bronze axe 40 slash, troll-leather armor",
                Mechanic = "Rally: every ~15 s in combat, bandits within 15 m get +20% damage for 8 s. Only appears in bandit groups.",
            });

            // DamageScale shrinks the base creature's damage: a weapon of 85 times 0.19 gives
            // about 16. Leads "TW_Goblins", while the bugbear below joins only through that group.
            CreatureDef goblin = new CreatureDef
            {
                Id = "Goblin", DisplayName = "Goblin", Base = "Goblin", Cr = 1f / 4f, Health = 40f, DamageScale = 0.19f,
                Scale = 0.8f, Tint = new Color(0.75f, 1f, 0.7f, 1f), Group = "TW_Goblins", LeaderGroup = true,
                Customize = Variants.Goblin,
                VanillaNote = "Fuling: 175 HP, weapons 85 blunt/slash/pierce",
                Mechanic = "Nimble Escape: 30% to dash ~3 m back after landing a melee hit. A natural spawn brings 1-3 more (rarely led by a bugbear).",
                Drops = new[]
                {
                    new DropSpec("Coins", 1, 6, 0.6f),
                    new DropSpec("Flint", 1, 2, 0.3f),
                },
                Spawns = new[]
                {
                    new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 5, Interval = 4500, Chance = 3, Distance = 60, MinAltitude = 2 },
                },
            };
            // Added before the bugbear so the group leader comes first, as with the bandits.
            Add(goblin);
            // Bugbear shares Group "TW_Goblins" and has no spawn rules of its own. Its damage
            // scale applied to the base's 130 blunt gives about 38.
            CreatureDef bugbear = new CreatureDef
            {
                Id = "Bugbear", DisplayName = "Bugbear", Base = "GoblinBrute", Cr = 1f, Health = 200f, DamageScale = 0.29f,
                Scale = 0.9f, Tint = new Color(1f, 0.82f, 0.66f, 1f), Group = "TW_Goblins",
                Customize = Variants.Bugbear,
                VanillaNote = "Fuling brute: 800 HP, mass 50, blunt attacks 130 (+chop/pickaxe, harmless to players)",
                Mechanic = "Heavy, slow hits. Only appears in goblin groups (15%).",
                Drops = new[]
                {
                    new DropSpec("Coins", 4, 14, 0.8f),
                    new DropSpec("LeatherScraps", 1, 3, 0.5f),
                },
            };
            // Added after the goblin so the group leader appears first in All.
            Add(bugbear);

            // One rule covers both Meadows and Black Forest through the combined biome value.
            // InForest is false here, the only rule in the catalogue that sets it.
            Add(new CreatureDef
            {
                Id = "TwigBlight", DisplayName = "Twig Blight", Base = "Greyling", Cr = 1f / 8f,
                Health = 14f, DamageScale = 0.9f, Scale = 0.9f, Tint = new Color(0.82f, 0.64f, 0.4f, 1f),
                Customize = Variants.Twig,
                VanillaNote = "Greyling: 20 HP, slash 5; fire VeryWeak",
                Mechanic = "Weak to fire (very weak, as the greyling).",
                Spawns = new[]
                {
                    new SpawnRule { Tag = "Edges", Biome = Meadows | BlackForest, Max = 2, Interval = 400, Chance = 30, Distance = 30, InForest = false },
                },
            });
            // Its rule sets GroupMin, GroupMax and GroupRadius, so spawns can come in small
            // clusters rather than singly.
            Add(new CreatureDef
            {
                Id = "NeedleBlight", DisplayName = "Needle Blight", Base = "Greydwarf", Cr = 1f / 4f,
                Health = 45f, DamageScale = 1f, Tint = new Color(0.72f, 0.86f, 0.45f, 1f),
                Customize = Variants.Needle,
                VanillaNote = "Greydwarf: 40 HP, slash 14 / thrown stone 10; fire VeryWeak",
                Mechanic = "Weak to fire.",
                Spawns = new[]
                {
                    new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 2, Interval = 300, Chance = 30, GroupMin = 1, GroupMax = 2, GroupRadius = 4, Distance = 30 },
                },
            });
            // Day is false in its rule, unlike the needle blight; damage 0.8 times the base's 30
            // gives 24.
            Add(new CreatureDef
            {
                Id = "VineBlight", DisplayName = "Vine Blight", Base = "Greydwarf_Elite", Cr = 1f / 2f,
                Health = 110f, DamageScale = 0.8f, Scale = 0.9f, Tint = new Color(0.45f, 0.8f, 0.45f, 1f),
                Customize = Variants.Vine,
                VanillaNote = "Greydwarf brute: 150 HP, slash 30 (area); fire VeryWeak",
                Mechanic = "Its hits root the target (move speed x0.1) for 1.5 s. Weak to fire.",
                Spawns = new[]
                {
                    new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 1, Interval = 600, Chance = 25, Distance = 40, Day = false },
                },
            });

            // Damage 0.7 times the base's poison bolt of 30 gives 21; Spawns is assigned just
            // below rather than in the initializer.
            CreatureDef dryad = new CreatureDef
            {
                Id = "Dryad", DisplayName = "Dryad", Base = "Greydwarf_Shaman", Cr = 1f, Health = 70f, DamageScale = 0.7f,
                Tint = new Color(0.85f, 1.1f, 0.9f, 1f), Customize = Variants.Dryad,
                VanillaNote = "Greydwarf shaman: 60 HP, poison bolt 30, melee 14, heals hurt friends",
                Mechanic = "Heals blights (the shaman heal). Charm: every ~12 s the player it fights is slowed 50% for 3 s.",
            };
            // Assigning Spawns after construction has the same effect as the initializer form. It
            // has to happen before the config loop at the end of Define, which reads Spawns when
            // it builds the description text.
            dryad.Spawns = new[]
            {
                new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 1, Interval = 900, Chance = 20, Distance = 40 },
            };
            // Added once its Spawns is in place.
            Add(dryad);

            // DamageScale 1 keeps the base troll's damage unchanged; Cr 5 ties with the shambling
            // mound and wraith for the highest rating in the catalogue.
            CreatureDef troll = new CreatureDef
            {
                Id = "Troll", DisplayName = "Troll", Base = "Troll", Cr = 5f, Health = 500f, DamageScale = 1f,
                Tint = new Color(0.45f, 0.75f, 0.45f, 1f), Customize = Variants.Troll,
                VanillaNote = "Troll: 600 HP, mass 50, blunt resistant / pierce weak, punch+slam+log swings (vanilla damage)",
                Mechanic = "Regeneration 5 HP/s unless it took fire or poison damage in the last 6 s.",
            };
            // Sparse, night-only rule: chance 5 on a 4000 interval at distance 80.
            troll.Spawns = new[]
            {
                new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 1, Interval = 4000, Chance = 5, Distance = 80, Day = false },
            };
            // Added after its rule is set.
            Add(troll);

            // Drops and Spawns are filled in after construction; damage 0.7 times the ghost's 25
            // gives 17.5.
            CreatureDef specter = new CreatureDef
            {
                Id = "Specter", DisplayName = "Specter", Base = "Ghost", Cr = 1f, Health = 50f, DamageScale = 0.7f,
                Customize = Variants.Specter, Tint = new Color(0.8f, 0.95f, 1.15f, 1f),
                VanillaNote = "Ghost: 60 HP, slash 25; resistant to physical, weak to spirit, immune to poison",
                Mechanic = "Drain: each hit adds a 'Drained' stack (-10% max HP, max 3) until the victim finishes a long rest.",
            };
            // A single coin drop entry.
            specter.Drops = new[]
            {
                new DropSpec("Coins", 3, 8, 0.5f),
            };
            // Night-only Black Forest rule.
            specter.Spawns = new[]
            {
                new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 2, Interval = 600, Chance = 20, Distance = 40, Day = false },
            };
            // Added with drops and spawns already set.
            Add(specter);

            // Scale 1.1 enlarges the base body; damage 0.6 times the base bite of 55 gives 33.
            CreatureDef owlbear = new CreatureDef
            {
                Id = "Owlbear", DisplayName = "Owlbear", Base = "Bjorn", Cr = 3f, Health = 350f,
                DamageScale = 0.6f, Scale = 1.1f, Tint = new Color(1.45f, 1.32f, 1.18f, 1f), Customize = Variants.Owlbear,
                VanillaNote = "Bjorn: 500 HP, bite 55 / claws 50 / swipes 25 / slam 50",
                Mechanic = "Grapple: its hits root the target for 1 s.",
            };
            // Single daytime-capable rule at distance 80.
            owlbear.Spawns = new[]
            {
                new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 1, Interval = 3000, Chance = 10, Distance = 80 },
            };
            // Added after its rule is assigned.
            Add(owlbear);

            // Doubles the base damage (10 blunt becomes 20) and sets PushScale to 3, matching the
            // triple knockback its text describes.
            CreatureDef boar = new CreatureDef
            {
                Id = "GiantBoar", DisplayName = "Giant Boar", Base = "Boar", Cr = 1f / 2f, Health = 120f,
                DamageScale = 2f, PushScale = 3f, Scale = 1.4f, Tint = new Color(0.8f, 0.64f, 0.55f, 1f),
                Customize = Variants.GiantBoar,
                VanillaNote = "Boar: 10 HP, blunt 10 (push 40), neutral until hurt",
                Mechanic = "Its hits knock the target back three times as far. Cannot be tamed.",
                Spawns = new[]
                {
                    new SpawnRule { Tag = "Meadows", Biome = Meadows, Max = 1, Interval = 2000, Chance = 10, Distance = 60 },
                },
            };
            // Added as a Meadows-only creature.
            Add(boar);

            // Faction is set to ForestMonsters, as its text explains. Damage 0.09 times the sting
            // of 90 gives about 8.1. Its night rule spawns groups of 2 to 4.
            Add(new CreatureDef
            {
                Id = "Stirge", DisplayName = "Stirge", Base = "Deathsquito", Cr = 1f / 8f,
                Health = 10f, DamageScale = 0.09f, Scale = 0.6f, Faction = Character.Faction.ForestMonsters,
                Tint = new Color(1.25f, 0.55f, 0.55f, 1f),
                Customize = Variants.Stirge,
                VanillaNote = "Deathsquito: 10 HP, sting pierce 90",
                Mechanic = "Its hits start a 4 s blood-drain damage over time (1.5/s, ignores armor). Faction changed to Forest so it does not fight greydwarves.",
                Drops = new[]
                {
                    new DropSpec("Entrails", 1, 1, 0.5f),
                },
                Spawns = new[]
                {
                    new SpawnRule { Tag = "Night", Biome = Meadows | BlackForest, Max = 4, Interval = 1200, Chance = 12, GroupMin = 2, GroupMax = 4, GroupRadius = 6, Distance = 40, Day = false },
                },
            });

            // Kind Mimic switches the Enabled description to mention chest conversion, and it has
            // no spawn rules. Damage 3.7 times the base bite of 6 gives about 22.
            Add(new CreatureDef
            {
                Id = "Mimic", DisplayName = "Mimic", Base = "Neck", Kind = CreatureKind.Mimic, Cr = 2f,
                Health = 150f, DamageScale = 3.7f, Faction = Character.Faction.Demon, Group = "TW_Mimics",
                VanillaNote = "Neck: 5 HP, bite slash 6",
                Mechanic = "10% of forest-crypt chests are mimics: opening one converts it. Sticky bite roots 1.5 s. Drops the chest's contents.",
                Drops = new[]
                {
                    new DropSpec("Coins", 10, 35, 1f),
                },
            });

            // Runs before the final loops so the swamp creatures also get config entries, ratings
            // and display names.
            DefineSwamp();

            // At this point All holds every creature, including the swamp ones.
            foreach (CreatureDef def in All)
            {
                // Binding uses Health and DamageScale as defaults, so it must come after every
                // definition's values are set.
                BindCreatureConfig(def);
                // Registers the rating under the prefab name, so ratings are found by prefab
                // rather than by Id.
                ChallengeRatings.Register(def.Prefab, def.Cr);
            }

            // Collects display names first and hands them over in a single call below.
            Dictionary<string, string> loc = new Dictionary<string, string>();
            foreach (CreatureDef def in All)
            {
                // The indexer overwrites on a repeated NameKey instead of throwing, as
                // Dictionary.Add would.
                loc[def.NameKey] = def.DisplayName;
            }
            // A message key that belongs to no definition; it is added to the same map for the
            // mimic's reveal text.
            loc["tw_mimic_reveal"] = "The chest bares its teeth!";
            TWLoc.Add(loc);
        }

        /// <summary>
        /// Every call appends to All, while both maps keep only the latest entry for a key. A null
        /// Prefab or Id makes the dictionary indexer throw.
        /// </summary>
        private static void Add(CreatureDef d)
        {
            All.Add(d);
            _byPrefab[d.Prefab] = d;
            _byId[d.Id] = d;
        }

        /// <summary>
        /// Creates four entries in the "Bestiary" section, named by Id plus a suffix, for example
        /// "GoblinEnabled" or "GoblinHealth". The results are stored on the definition.
        /// </summary>
        private static void BindCreatureConfig(CreatureDef d)
        {
            // The Enabled description varies by creature. Mimic adds ", chest conversion". A
            // LeaderGroup creature or one with no spawn rules adds ", group members", so Goblin
            // reads "natural spawns, group members". Troll, with rules and no leader flag, reads
            // just "natural spawns".
            string n = d.DisplayName;
            d.Enabled = TWConfig.Bind("Bestiary", d.Id + "Enabled", true,
                "Allow " + n + " to appear on its own (natural spawns" + (d.Kind == CreatureKind.Mimic ? ", chest conversion" : (d.LeaderGroup || d.Spawns.Length == 0 ? ", group members" : "")) + "). Console spawns (spawn " + d.Prefab + ") always work.");
            // Defaults to 1; BepInEx's AcceptableValueRange keeps the value between 0 and 5, and 0
            // turns appearances off.
            d.SpawnMultiplier = TWConfig.Bind("Bestiary", d.Id + "SpawnMultiplier", 1f,
                "Scales how often " + n + " appears (spawn chance and maximum count; for group members the chance to be included). 0 = never.",
                new AcceptableValueRange<float>(0f, 5f));
            // Defaults to the design Health and is kept between 1 and 5000. The vanilla note is
            // inserted into the description for comparison.
            d.HealthCfg = TWConfig.Bind("Bestiary", d.Id + "Health", d.Health,
                "Max HP of a " + n + " (1 star). Design value; " + d.VanillaNote + ".",
                new AcceptableValueRange<float>(1f, 5000f));
            // Defaults to DamageScale and is kept between 0.01 and 10. The hag decoy's 0.01 sits
            // exactly on the lower bound.
            d.DamageCfg = TWConfig.Bind("Bestiary", d.Id + "DamageMultiplier", d.DamageScale,
                "Multiplier on everything " + n + " deals, relative to the damage of the creature/weapon it is built from (1.0 = vanilla values; " + d.VanillaNote + ").",
                new AcceptableValueRange<float>(0.01f, 10f));
        }

        /// <summary>
        /// Only called from Define, so the Define guard also keeps it from running twice. Each
        /// swamp creature goes through the same Add. It finishes by excluding two helper bodies
        /// from XP.
        /// </summary>
        private static void DefineSwamp()
        {
            // Damage 0.3 times the draugr's 48 gives about 14. Its night rule spawns groups of 2
            // to 4 and allows positions down to 1.5 below zero altitude.
            CreatureDef zombie = new CreatureDef
            {
                Id = "Zombie", DisplayName = "Zombie", Base = "Draugr", Cr = 1f / 4f, Health = 45f,
                DamageScale = 0.3f, Tint = new Color(0.62f, 0.8f, 0.55f, 1f), Customize = Variants.Zombie,
                VanillaNote = "Draugr: 100 HP, axe slash 48 (+bow, shield), speed 5; fire resistant",
                Mechanic = "Slow (2.2 m/s). Undead Fortitude: a killing blow leaves it on 1 HP with 50% chance unless it carried fire or spirit damage.",
                Spawns = new[]
                {
                    new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 4, Interval = 900, Chance = 15, Distance = 25, GroupMin = 2, GroupMax = 4, GroupRadius = 4, Day = false, MinAltitude = -1.5f },
                },
            };
            // Drops are set after construction, before Add.
            zombie.Drops = new[]
            {
                new DropSpec("Entrails", 1, 1, 0.5f),
            };
            // Added before the ghoul and wight that share the draugr base.
            Add(zombie);
            // Same base and damage scale as the zombie but Cr 1. Its rule leaves Day unset, unlike
            // the zombie's night-only rule.
            CreatureDef ghoul = new CreatureDef
            {
                Id = "Ghoul", DisplayName = "Ghoul", Base = "Draugr", Cr = 1f, Health = 75f,
                DamageScale = 0.3f, Scale = 0.9f, Tint = new Color(1.3f, 1.3f, 1.38f, 1f), Customize = Variants.Ghoul,
                VanillaNote = "Draugr: 100 HP, axe slash 48, run 5",
                Mechanic = "Faster than a draugr (6.5 m/s). Its hits paralyse the target for 1 s (60% chance; elves and half-elves are immune; 3 s immunity afterwards).",
                Drops = new[]
                {
                    new DropSpec("Entrails", 1, 1, 0.5f),
                    new DropSpec("Coins", 2, 8, 0.4f),
                },
            };
            // Groups of 2 to 3 within radius 4, with the same altitude floor as the zombie.
            ghoul.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 3, Interval = 1200, Chance = 10, Distance = 30, GroupMin = 2, GroupMax = 3, GroupRadius = 4, MinAltitude = -1.5f },
            };
            // Added with drops and spawns in place.
            Add(ghoul);
            // Built on the elite draugr; 0.5 times its sword's 58 gives 29.
            CreatureDef wight = new CreatureDef
            {
                Id = "Wight", DisplayName = "Wight", Base = "Draugr_Elite", Cr = 3f, Health = 170f,
                DamageScale = 0.5f, Scale = 1.05f, Tint = new Color(0.6f, 0.68f, 0.9f, 1f), Customize = Variants.Wight,
                VanillaNote = "Draugr Elite: 200 HP, sword slash 58, speed 5/6",
                Mechanic = "Life Drain: heals half of the damage it deals. Every ~20 s in a fight it raises a Zombie (max 2 alive, no XP, no loot).",
            };
            // Two drop entries, one for entrails and one for coins.
            wight.Drops = new[]
            {
                new DropSpec("Entrails", 2, 3, 1f),
                new DropSpec("Coins", 6, 16, 0.6f),
            };
            // Single night-only rule.
            wight.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 2500, Chance = 8, Distance = 50, Day = false, MinAltitude = -1.5f },
            };
            // Added after its drops and spawns are set.
            Add(wight);

            // The low damage scale turns the blob's cloud of 90 into about 12.6.
            CreatureDef ooze = new CreatureDef
            {
                Id = "Ooze", DisplayName = "Gray Ooze", Base = "Blob", Cr = 1f / 2f, Health = 30f,
                DamageScale = 0.14f, Tint = new Color(0.7f, 0.72f, 0.8f, 1f), Customize = Variants.Ooze,
                VanillaNote = "Blob: 50 HP, poison cloud 90 (damage over time); weak to blunt, frost, lightning",
                Mechanic = "A slow puddle with a weak poison cloud. Weak to blunt, frost and lightning, resists slash, pierce and fire."
            };
            // A single ooze drop entry.
            ooze.Drops = new[]
            {
                new DropSpec("Ooze", 1, 1, 0.6f),
            };
            // Allows positions down to 1.0 below zero, a shallower floor than the draugr-based
            // swamp creatures.
            ooze.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 2, Interval = 900, Chance = 15, Distance = 20, MinAltitude = -1.0f },
            };
            // Added before the pudding and cube, which reuse blob bases.
            Add(ooze);
            // Elite blob base with Cr 4; 0.3 times its cloud of 115 gives 34.5.
            CreatureDef pudding = new CreatureDef
            {
                Id = "BlackPudding", DisplayName = "Black Pudding", Base = "BlobElite", Cr = 4f, Health = 240f,
                DamageScale = 0.3f, Scale = 1.2f, Tint = new Color(0.22f, 0.22f, 0.28f, 1f), Customize = Variants.BlackPudding,
                VanillaNote = "BlobElite: 150 HP, poison cloud 115; weak to blunt, frost, lightning",
                Mechanic = "Split: hit by slashing or lightning damage while it has more than 20 HP left, it divides in two smaller puddings that share its HP (max 2 generations; the halves give half the XP each)."
            };
            // Two drop entries, ooze and iron scrap.
            pudding.Drops = new[]
            {
                new DropSpec("Ooze", 2, 3, 1f),
                new DropSpec("IronScrap", 1, 2, 0.4f),
            };
            // Single rule, chance 8 on a 3000 interval.
            pudding.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 3000, Chance = 8, Distance = 50, MinAltitude = -1.0f },
            };
            // Added after its lists are assigned.
            Add(pudding);
            // Shares the Blob base with the ooze; Id, Scale 2 and its own Customize set it apart.
            // Damage 0.06 times 90 gives 5.4.
            CreatureDef cube = new CreatureDef
            {
                Id = "GelatinousCube", DisplayName = "Gelatinous Cube", Base = "Blob", Cr = 2f, Health = 160f,
                DamageScale = 0.06f, Scale = 2f, Customize = Variants.GelatinousCube,
                VanillaNote = "Blob: 50 HP, poison cloud 90, run 2; body replaced by a translucent 2.5 m cube",
                Mechanic = "Slow (1.6 m/s). Engulf: a player it touches is rooted and takes 4 acid damage per second for up to 4 s, or until the cube loses 20% of its max HP.",
            };
            // Two drop entries, ooze and coins.
            cube.Drops = new[]
            {
                new DropSpec("Ooze", 2, 3, 1f),
                new DropSpec("Coins", 8, 30, 0.8f),
            };
            // Single rule at distance 60.
            cube.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 3500, Chance = 8, Distance = 60, MinAltitude = -1.0f },
            };
            // Added after its lists are assigned.
            Add(cube);

            // One of only two rules that also set MaxAltitude, here allowing positions between 2
            // below and 5 above zero.
            CreatureDef mound = new CreatureDef
            {
                Id = "ShamblingMound", DisplayName = "Shambling Mound", Base = "Abomination", Cr = 5f, Health = 450f,
                DamageScale = 0.5f, Scale = 0.95f, Tint = new Color(0.8f, 1.15f, 0.7f, 1f), Customize = Variants.ShamblingMound,
                VanillaNote = "Abomination: 800 HP, blunt 60-80 (+chop/pickaxe), weak to fire",
                Mechanic = "Lightning Absorption: lightning damage heals it. Grapple: its hits root the target for 1.5 s.",
                Spawns = new[]
                {
                    new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 4500, Chance = 8, Distance = 60, MinAltitude = -2, MaxAltitude = 5 },
                },
            };
            // Added after its rule is set.
            Add(mound);
            // Damage 0.7 times the base's 60 gives 42. The Drained effect in its text matches the
            // specter's.
            CreatureDef wraith = new CreatureDef
            {
                Id = "Wraith", DisplayName = "Wraith", Base = "Wraith", Cr = 5f, Health = 140f,
                DamageScale = 0.7f, Tint = new Color(0.6f, 0.72f, 1.1f, 1f), Customize = Variants.Wraith,
                VanillaNote = "Wraith: 100 HP, slash 60, flies; resists physical, weak to fire and spirit",
                Mechanic = "Its hits apply the Drained effect (-10% max HP per stack, max 3, until a long rest)."
            };
            // A single chain drop entry.
            wraith.Drops = new[]
            {
                new DropSpec("Chain", 1, 1, 0.4f),
            };
            // Night-only rule with the deepest altitude floor among land swamp rules (2 below
            // zero).
            wraith.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 2500, Chance = 10, Distance = 50, Day = false, MinAltitude = -2f },
            };
            // Added after its lists are assigned.
            Add(wraith);

            // Base Leech at Scale 1.6; 0.25 times its pierce of 20 gives 5.
            CreatureDef leech = new CreatureDef
            {
                Id = "GiantLeech", DisplayName = "Giant Leech", Base = "Leech", Cr = 1f / 2f, Health = 40f,
                DamageScale = 0.25f, Scale = 1.6f, Tint = new Color(0.85f, 0.65f, 0.6f, 1f), Customize = Variants.GiantLeech,
                VanillaNote = "Leech: 60 HP, pierce 20 + poison 70; swims in swamp water",
                Mechanic = "Latch: its hits make the target bleed (2 damage per second for 6 s, ignores armor).",
            };
            // A single blood bag drop entry.
            leech.Drops = new[]
            {
                new DropSpec("Bloodbag", 1, 1, 0.6f),
            };
            // The only rule whose altitude window lies entirely below zero, from -3 to -0.1. It
            // uses a short spawn distance of 8 and the separate "SwampWater" tag.
            leech.Spawns = new[]
            {
                new SpawnRule { Tag = "SwampWater", Biome = Swamp, Max = 3, Interval = 900, Chance = 25, Distance = 8, GroupMin = 1, GroupMax = 2, GroupRadius = 3, MinAltitude = -3f, MaxAltitude = -0.1f },
            };
            // Added after its lists are assigned.
            Add(leech);

            // Damage 0.5 times the fireball's 10 blunt plus 40 fire gives 5 and 20.
            CreatureDef magmin = new CreatureDef
            {
                Id = "Magmin", DisplayName = "Magmin", Base = "Surtling", Cr = 1f / 2f, Health = 28f,
                DamageScale = 0.5f, Scale = 0.8f, Tint = new Color(1.35f, 0.85f, 0.55f, 1f), Customize = Variants.Magmin,
                VanillaNote = "Surtling: 20 HP, fireball blunt 10 + fire 40; immune to fire and poison, weak to frost",
                Mechanic = "Death Burst: when it dies, players within 3 m take 14 fire damage. Rare in the swamp (the surtling's fire-geyser spawner is not touched)."
            };
            // Coal always drops, while the core entry carries a lower 0.2 value.
            magmin.Drops = new[]
            {
                new DropSpec("Coal", 1, 3, 1f),
                new DropSpec("SurtlingCore", 1, 1, 0.2f),
            };
            // MinAltitude 0 keeps it off positions below zero.
            magmin.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 2, Interval = 1500, Chance = 10, Distance = 30, GroupMin = 1, GroupMax = 2, GroupRadius = 2, MinAltitude = 0 },
            };
            // Added after its lists are assigned.
            Add(magmin);

            // Faction Demon and Group "TW_Hags", both shared with the decoy defined next.
            CreatureDef hag = new CreatureDef
            {
                Id = "GreenHag", DisplayName = "Green Hag", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 3f,
                Health = 130f, DamageScale = 1.2f, Faction = Character.Faction.Demon, Group = "TW_Hags",
                Tint = new Color(0.65f, 0.95f, 0.6f, 1f),
                VanillaNote = "Player model; flint knife (pierce 15-ish) as claws",
                Mechanic = "Illusory Decoys: every ~15 s in a fight she creates two harmless copies of herself (low HP, vanish when hit or after 10 s)."
            };
            // The rarest swamp rule: chance 5 on a 6000 interval at night.
            hag.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 6000, Chance = 5, Distance = 80, Day = false, MinAltitude = 0.5f },
            };
            // Added before its decoy so the hag precedes it in All.
            Add(hag);
            // Cr 0, no spawn rules and damage at the config minimum. It still gets config entries
            // and a display name, because the final loops cover every definition.
            Add(new CreatureDef
            {
                Id = "HagDecoy", DisplayName = "Green Hag (illusion)", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 0f,
                Health = 6f, DamageScale = 0.01f, Faction = Character.Faction.Demon, Group = "TW_Hags",
                Tint = new Color(0.65f, 0.95f, 0.6f, 1f),
                VanillaNote = "Player model, unarmed",
                Mechanic = "Helper body of the Green Hag: harmless, vanishes after 10 s or when hit. Gives no XP, no loot.",
            });

            // Leads "TW_Cultists"; the necromancer and raised skeleton share that group.
            CreatureDef cultist = new CreatureDef
            {
                Id = "Cultist", DisplayName = "Cultist", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 1f / 8f,
                Health = 30f, DamageScale = 1f, Faction = Character.Faction.Demon, Group = "TW_Cultists", LeaderGroup = true,
                Tint = new Color(0.6f, 0.4f, 0.42f, 1f),
                VanillaNote = "Player model; Club 12 blunt / flint knife",
                Mechanic = "Robed zealot. A natural spawn brings 1-3 more cultists, sometimes led by a Necromancer. Rarely carries a scroll or a healing potion.",
            };
            // Single rule allowing up to 4 at once above altitude 0.5.
            cultist.Spawns = new[]
            {
                new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 4, Interval = 2000, Chance = 8, Distance = 60, MinAltitude = 0.5f },
            };
            // Added before the necromancer and skeleton, as with the other group leaders.
            Add(cultist);
            // No spawn rules of its own; its text says it only appears in cultist groups.
            CreatureDef necromancer = new CreatureDef
            {
                Id = "Necromancer", DisplayName = "Necromancer", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 3f,
                Health = 100f, DamageScale = 1f, Faction = Character.Faction.Demon, Group = "TW_Cultists",
                Tint = new Color(0.4f, 0.34f, 0.5f, 1f),
                VanillaNote = "Player model; staff bolt blunt 8 + spirit 22 (slow projectile), flint knife",
                Mechanic = "Keeps his distance and fires slow spirit bolts. Every ~12 s in a fight he raises a skeleton (max 3; they crumble when he dies, no XP). Drops spell scrolls. Only appears in cultist groups.",
            };
            // Added after the cultist leader.
            Add(necromancer);
            // Drops is set to an empty array explicitly rather than left unset. It joins
            // "TW_Cultists" and has no spawn rules.
            CreatureDef skeleton = new CreatureDef
            {
                Id = "RaisedSkeleton", DisplayName = "Raised Skeleton", Base = "Skeleton", Cr = 1f / 4f,
                Health = 30f, DamageScale = 0.7f, Group = "TW_Cultists", Customize = Variants.RaisedSkeleton,
                VanillaNote = "Skeleton: 40 HP, sword slash 25, bow, shield",
                Mechanic = "Helper body of the Necromancer: a plain skeleton (group TW_Cultists: hostile to the player side only) that crumbles 2 s after its master is gone. No XP, no loot.",
                Drops = new DropSpec[0],
            };
            // Added last among the definitions, before the XP exclusions.
            Add(skeleton);
            // These are literal strings, not values read from the definitions above. A rename of
            // either helper creature has to be repeated here by hand for the no-XP rule to keep
            // applying.
            CrData.NoXp.Add("TW_HagDecoy");
            CrData.NoXp.Add("TW_RaisedSkeleton");
        }
    }
}
