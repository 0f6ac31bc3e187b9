/*
 * Declares the tuning values for class and race features as public static config entries, and
 * binds each one with a key, default, description and allowed range under one shared section
 * through TWConfig.Bind. Init does all the binding in a single pass: a flag stops a second pass,
 * and nothing is bound while TWConfig.File is null. Feature code reads the values through these
 * static fields, which stay null until Init has run with a config file present, so Init must be
 * called before any of them is read.
 */
using BepInEx.Configuration;
using TenthWorld.Core;

namespace TenthWorld.Features
{
    /// <summary>
    /// Class/race feature tuning, all BepInEx config:
    /// rage/reckless/danger-sense, bardic songs, healer, turning, wild growth, fighter, ranger,
    /// paladin, rogue, sorcerer, warlock, monk, human, gnome, goliath, elf, dwarf, halfling, half-orc.
    /// </summary>
    internal static class FeatureCfg
    {
        /// <summary>
        /// Section name passed with every entry bound in Init, so all of these settings sit
        /// together in one section. Within it, each entry is named by the key string passed beside
        /// this constant, which does not always match the field name.
        /// </summary>
        private const string S = "Features";
        /// <summary>
        /// Set by the first Init call that finds a config file; later calls see it and return
        /// before binding anything a second time.
        /// </summary>
        private static bool _bound;

        /// <summary>
        /// The three rage-use counts cover level bands 1-2, 3-5 and 6 and above, per their
        /// descriptions; the 0-20 range lets any band be set to zero.
        /// </summary>
        public static ConfigEntry<int> RageUsesLv1, RageUsesLv3, RageUsesLv6;
        /// <summary>
        /// RageBonusMin and RageBonusMax give the bonus at weapon skill 0 and 100. Both share the
        /// 0-2 range and nothing here keeps Min at or below Max.
        /// </summary>
        public static ConfigEntry<float> RageSeconds, RageBonusMin, RageBonusMax, RageIncoming;
        /// <summary>
        /// Both Reckless multipliers have ranges that start at 1, so neither can be set below
        /// neutral: dealt damage can only rise and taken damage can only rise.
        /// </summary>
        public static ConfigEntry<float> RecklessDealt, RecklessTaken, UnarmoredArmorPerMod;
        /// <summary>
        /// DangerSenseRange is the distance threshold and DangerSenseMult (0-1) the reduction
        /// applied to hits from attackers beyond it, so the two are tuned as a pair.
        /// </summary>
        public static ConfigEntry<float> DangerSenseMult, DangerSenseRange, ExtraAttackMult, FastMovement;
        /// <summary>
        /// Song duration has one value at Blood Magic 0 and one at Blood Magic 100; both Mockery
        /// multipliers are limited to 0-1, so they can only weaken enemies.
        /// </summary>
        public static ConfigEntry<float> SongSecondsMin, SongSecondsMax, SongRange, MockeryDamage, MockerySpeed;
        public static ConfigEntry<float> SwiftnessSpeed, SwiftnessStamina, JackOfAllTrades;
        public static ConfigEntry<float> SongOfRestPower, SongOfRestRange;
        public static ConfigEntry<float> BlessedHealer;
        /// <summary>
        /// TurnFleeMin and TurnFleeMax are the flee seconds at Blood Magic 0 and 100.
        /// DestroyUndeadMaxCr is a float, so fractional challenge ratings such as the 0.5 default
        /// can be set.
        /// </summary>
        public static ConfigEntry<float> TurnRange, TurnFleeMin, TurnFleeMax, DestroyUndeadPower, DestroyUndeadMaxCr;
        public static ConfigEntry<float> GrowthBaseRadius, GrowthPerSlot, GrowthMinFactor;
        /// <summary>
        /// The plant cap is an int kept at 1 or more, so a Wild Growth is never configured to grow
        /// nothing through this value.
        /// </summary>
        public static ConfigEntry<int> GrowthMaxPlants;

        /// <summary>
        /// ImprovedCritChance is a probability in 0-1; CritMultiplier is the general crit
        /// multiplier, kept apart from the Half-Orc SavageMult bound further down.
        /// </summary>
        public static ConfigEntry<float> ImprovedCritChance, CritMultiplier;
        public static ConfigEntry<float> StyleDefense, StyleGreatWeapon, StyleArchery, StyleDueling;
        /// <summary>
        /// These three form the Second Wind heal power, with the formula given in the
        /// SecondWindMult description.
        /// </summary>
        public static ConfigEntry<float> SecondWindFlat, SecondWindPerLevel, SecondWindMult;
        public static ConfigEntry<float> SurgeSeconds, SurgeDamage;
        /// <summary>
        /// MartialPower1 and MartialPower5 split unarmed power at level 5, and UnarmoredMove and
        /// UnarmoredMove6 split the Monk speed bonus at level 6.
        /// </summary>
        public static ConfigEntry<float> MartialPower1, MartialPower5, UnarmoredMove, UnarmoredMove6;
        public static ConfigEntry<float> LayPoolPerLevel, LayPower;
        /// <summary>
        /// Divine Smite power is built from a base for a level 1 slot, a per-slot-level step and an
        /// undead and fiend bonus; see the worked example at the binding of SmitePerSlot.
        /// </summary>
        public static ConfigEntry<float> SmiteBase, SmitePerSlot, SmiteVsUndead;
        public static ConfigEntry<float> SenseRange, SenseInterval, AuraRange, AuraPerMag;
        public static ConfigEntry<float> ArcheryMastery, CompanionRange, CompanionHpPerLevel, BiomeSpeed, BiomeStamina;
        /// <summary>
        /// SneakPower is a per-step value; the step count comes from character level as the
        /// description at its binding states.
        /// </summary>
        public static ConfigEntry<float> SneakPower, SneakAllyRange, SneakCooldown;
        public static ConfigEntry<float> StealthySkill, StealthyStamina, StealthyNoise, CunningDodge;
        public static ConfigEntry<float> UncannyCooldown, UncannyMult;
        public static ConfigEntry<float> DraconicBaseArmor, DraconicArmorPerCon, DraconicHpPerLevel;
        /// <summary>
        /// The sorcery point values are ints because they count whole points; each range allows
        /// zero.
        /// </summary>
        public static ConfigEntry<int> SorceryPointsPerLevel, QuickenedCost, TwinnedMinCost;
        public static ConfigEntry<float> FamiliarHpBase, FamiliarHpPerLevel, FamiliarDamage, FamiliarFirePower;
        public static ConfigEntry<float> ArmorOfShadows;
        /// <summary>
        /// ArcaneRecoveryDivisor is an int with a range that starts at 1, so zero is outside the
        /// allowed range for this divisor.
        /// </summary>
        public static ConfigEntry<int> ArcaneRecoveryDivisor;
        public static ConfigEntry<float> HumanSkillGain;
        public static ConfigEntry<float> DarkRange, DarkAmbient, DarkIntensity;
        /// <summary>
        /// The only bool entry here, bound without a value range.
        /// </summary>
        public static ConfigEntry<bool> DarkEnabled;
        public static ConfigEntry<float> TranceSpeed, StoneDamage, StoneSkillGain;
        public static ConfigEntry<float> LuckyChance, GnomeCunning, SavageChance, SavageMult;
        public static ConfigEntry<float> BreathPower1, BreathPower6, BreathRange, BreathAngle;
        public static ConfigEntry<float> StoneEndThreshold, StoneEndPower, StoneEndPerCon, PowerfulBuild;

        /// <summary>
        /// Shorthand for the float range passed to each float entry; RI below is the int twin, and
        /// the bool entry takes neither.
        /// </summary>
        private static AcceptableValueRange<float> R(float lo, float hi) { return new AcceptableValueRange<float>(lo, hi); }
        private static AcceptableValueRange<int> RI(int lo, int hi) { return new AcceptableValueRange<int>(lo, hi); }

        /// <summary>
        /// Binds every entry in a fixed order, each with a key, default, description and range. It
        /// needs TWConfig.File to be set first, and it runs its body at most once.
        /// </summary>
        public static void Init()
        {
            // A null config file returns before the flag is set, so a later call made once the
            // file exists still binds everything.
            if (_bound || TWConfig.File == null)
                return;
            // The flag is set before the first Bind call, so the guard above stops any further
            // call even if a Bind call below throws partway through.
            _bound = true;

            // RageUsesLv1 through RageUsesLv6 share the 0-20 range; the band a level falls into is
            // given in each description.
            RageUsesLv1 = TWConfig.Bind(S, "RageUsesLv1", 2, "Rage uses per long rest at level 1-2.", RI(0, 20));
            RageUsesLv3 = TWConfig.Bind(S, "RageUsesLv3", 3, "Rage uses per long rest at level 3-5.", RI(0, 20));
            RageUsesLv6 = TWConfig.Bind(S, "RageUsesLv6", 4, "Rage uses per long rest at level 6 and above.", RI(0, 20));
            RageSeconds = TWConfig.Bind(S, "RageSeconds", 30f, "Duration of Rage.", R(1f, 600f));
            RageBonusMin = TWConfig.Bind(S, "RageBonusMin", 0.1f, "Melee damage bonus while raging at weapon skill 0 (0.10 = +10%).", R(0f, 2f));
            RageBonusMax = TWConfig.Bind(S, "RageBonusMax", 0.25f, "Melee damage bonus while raging at weapon skill 100. The skill is the one of the weapon in hand.", R(0f, 2f));
            // The key here is "RageIncomingMult" while the field is RageIncoming; other entries
            // below also differ between key and field name, so search by key when matching the
            // field to the config setting.
            RageIncoming = TWConfig.Bind(S, "RageIncomingMult", 0.5f, "Blunt / slash / pierce damage taken multiplier while raging.", R(0f, 1f));
            RecklessDealt = TWConfig.Bind(S, "RecklessDealtMult", 1.25f, "Melee damage dealt multiplier under Reckless Attack.", R(1f, 3f));
            RecklessTaken = TWConfig.Bind(S, "RecklessTakenMult", 1.25f, "Damage taken multiplier under Reckless Attack.", R(1f, 3f));
            // Per the description, armor is this value times the sum of two ability modifiers:
            // with DEX +2 and CON +3 the default 2 gives (2 + 3) x 2 = 10 armor.
            UnarmoredArmorPerMod = TWConfig.Bind(S, "UnarmoredDefenseArmorPerMod", 2f, "Barbarian / Monk Unarmored Defense: armor per point of the two ability modifiers (DEX + CON, or DEX + MAG) while unarmored.", R(0f, 20f));
            DangerSenseMult = TWConfig.Bind(S, "DangerSenseMult", 0.8f, "Damage multiplier against hits whose attacker is farther than DangerSenseRange.", R(0f, 1f));
            DangerSenseRange = TWConfig.Bind(S, "DangerSenseRange", 4f, "Distance (m) beyond which Danger Sense reduces a hit.", R(0f, 50f));
            // ExtraAttackMult starts at 1, so it can only raise weapon damage.
            ExtraAttackMult = TWConfig.Bind(S, "ExtraAttackMult", 1.2f, "Weapon damage multiplier of Extra Attack (Valheim has no second swing per action, so it is a damage bonus).", R(1f, 3f));
            FastMovement = TWConfig.Bind(S, "FastMovement", 0.1f, "Barbarian Fast Movement speed bonus (not in heavy armor).", R(0f, 1f));

            SongSecondsMin = TWConfig.Bind(S, "SongSecondsMin", 18f, "Bardic Song duration at Blood Magic 0.", R(1f, 600f));
            SongSecondsMax = TWConfig.Bind(S, "SongSecondsMax", 30f, "Bardic Song duration at Blood Magic 100.", R(1f, 600f));
            SongRange = TWConfig.Bind(S, "SongRange", 12f, "Range (m) of both songs.", R(1f, 60f));
            MockeryDamage = TWConfig.Bind(S, "MockeryDamageMult", 0.8f, "Damage dealt multiplier of enemies under the Song of Mockery.", R(0f, 1f));
            MockerySpeed = TWConfig.Bind(S, "MockerySpeedMult", 0.85f, "Movement speed multiplier of enemies under the Song of Mockery.", R(0f, 1f));
            SwiftnessSpeed = TWConfig.Bind(S, "SwiftnessSpeed", 0.2f, "Movement speed bonus of allies under the Song of Swiftness.", R(0f, 2f));
            SwiftnessStamina = TWConfig.Bind(S, "SwiftnessStaminaRegen", 0.25f, "Stamina regeneration bonus of allies under the Song of Swiftness.", R(0f, 5f));
            JackOfAllTrades = TWConfig.Bind(S, "JackOfAllTradesSkillGain", 0.1f, "Bonus to all skill gain.", R(0f, 5f));
            // The description ties the full 48 power to Blood Magic 100 and home level 2.
            SongOfRestPower = TWConfig.Bind(S, "SongOfRestPower", 48f, "Song of Rest heal power (full value at Blood Magic 100, home level 2).", R(0f, 2000f));
            SongOfRestRange = TWConfig.Bind(S, "SongOfRestRange", 20f, "Allies within this distance (m) of the bard are healed when the bard's short rest ends.", R(1f, 100f));

            BlessedHealer = TWConfig.Bind(S, "BlessedHealerMult", 1.5f, "Cleric healing spell multiplier.", R(1f, 5f));

            TurnRange = TWConfig.Bind(S, "TurnUndeadRange", 10f, "Turn Undead range (m).", R(1f, 60f));
            TurnFleeMin = TWConfig.Bind(S, "TurnUndeadSecondsMin", 12f, "Seconds a turned undead flees at Blood Magic 0.", R(1f, 600f));
            TurnFleeMax = TWConfig.Bind(S, "TurnUndeadSecondsMax", 20f, "Seconds a turned undead flees at Blood Magic 100.", R(1f, 600f));
            DestroyUndeadPower = TWConfig.Bind(S, "DestroyUndeadPower", 96f, "Radiant damage power of Destroy Undead (home level 5).", R(0f, 5000f));
            DestroyUndeadMaxCr = TWConfig.Bind(S, "DestroyUndeadMaxCr", 0.5f, "Highest challenge rating Destroy Undead destroys instead of turning.", R(0f, 30f));

            GrowthBaseRadius = TWConfig.Bind(S, "WildGrowthBaseRadius", 5f, "Wild Growth radius (m) before the slot bonus.", R(0f, 100f));
            GrowthPerSlot = TWConfig.Bind(S, "WildGrowthRadiusPerSlot", 5f, "Wild Growth radius (m) added per level of the slot spent.", R(0f, 50f));
            // As the description states, the radius scales from this fraction at Farming 0 up to 1
            // at Farming 100. With a level 2 slot the base radius is 5 + 5 x 2 = 15 m; at Farming
            // 50 the factor is 0.8, giving 12 m.
            GrowthMinFactor = TWConfig.Bind(S, "WildGrowthMinFactor", 0.6f, "Fraction of the radius at Farming skill 0 (grows linearly to 1 at skill 100).", R(0.05f, 1f));
            // Upper bound on plants grown by one cast, kept between 1 and 1000.
            GrowthMaxPlants = TWConfig.Bind(S, "WildGrowthMaxPlants", 80, "Most plants a single Wild Growth grows (guards against a huge farm hitching the game).", RI(1, 1000));

            ImprovedCritChance = TWConfig.Bind(S, "ImprovedCriticalChance", 0.1f, "Fighter critical hit chance with weapons.", R(0f, 1f));
            CritMultiplier = TWConfig.Bind(S, "CritMultiplier", 2f, "Damage multiplier of a critical hit.", R(1f, 10f));
            // StyleDefense is limited to 0-1 so it only reduces damage taken; the other three
            // style multipliers start at 1 so they only raise damage dealt.
            StyleDefense = TWConfig.Bind(S, "StyleDefenseMult", 0.9f, "Defense style: damage taken multiplier while wearing armor.", R(0f, 1f));
            StyleGreatWeapon = TWConfig.Bind(S, "StyleGreatWeaponMult", 1.15f, "Great Weapon style: damage multiplier with two-handed melee weapons.", R(1f, 3f));
            StyleArchery = TWConfig.Bind(S, "StyleArcheryMult", 1.2f, "Archery style: damage multiplier with bows and crossbows.", R(1f, 3f));
            StyleDueling = TWConfig.Bind(S, "StyleDuelingMult", 1.15f, "Dueling style: damage multiplier with a one-handed melee weapon and no off-hand weapon.", R(1f, 3f));
            SecondWindFlat = TWConfig.Bind(S, "SecondWindFlat", 10f, "Second Wind heal: flat part before the multiplier.", R(0f, 500f));
            SecondWindPerLevel = TWConfig.Bind(S, "SecondWindPerLevel", 1f, "Second Wind heal: added per character level before the multiplier.", R(0f, 50f));
            // Worked example with the defaults at level 5: (10 + 1 x 5) x 4 = 60 heal power.
            SecondWindMult = TWConfig.Bind(S, "SecondWindMult", 4f, "Second Wind heal power = (flat + perLevel x level) x this.", R(0.1f, 50f));
            SurgeSeconds = TWConfig.Bind(S, "ActionSurgeSeconds", 6f, "Action Surge duration: attacks cost no stamina and hit harder.", R(1f, 60f));
            SurgeDamage = TWConfig.Bind(S, "ActionSurgeDamageMult", 1.3f, "Weapon damage multiplier during Action Surge.", R(1f, 5f));

            MartialPower1 = TWConfig.Bind(S, "MartialArtsPowerLv1", 20f, "Extra blunt damage power of unarmed hits at level 1-4.", R(0f, 1000f));
            MartialPower5 = TWConfig.Bind(S, "MartialArtsPowerLv5", 33f, "Extra blunt damage power of unarmed hits at level 5 and above.", R(0f, 1000f));
            UnarmoredMove = TWConfig.Bind(S, "UnarmoredMovement", 0.1f, "Monk speed bonus without armor.", R(0f, 1f));
            UnarmoredMove6 = TWConfig.Bind(S, "UnarmoredMovementLv6", 0.15f, "Monk speed bonus without armor at level 6 and above.", R(0f, 1f));

            LayPoolPerLevel = TWConfig.Bind(S, "LayOnHandsPoolPerLevel", 20f, "Lay on Hands healing pool per paladin level (restored by a long rest).", R(1f, 500f));
            // The description states the pool is drawn down by the amount actually healed, not by
            // this power value per press.
            LayPower = TWConfig.Bind(S, "LayOnHandsPower", 33f, "Lay on Hands heal power per press (the pool is spent by the amount healed).", R(1f, 1000f));
            SmiteBase = TWConfig.Bind(S, "DivineSmiteBase", 64f, "Divine Smite radiant power with a level 1 slot (home level 2).", R(0f, 2000f));
            // Worked example with the defaults: a level 3 slot gives 64 + 32 x 2 = 128 power, and
            // 160 against undead or fiends once SmiteVsUndead is added.
            SmitePerSlot = TWConfig.Bind(S, "DivineSmitePerSlotLevel", 32f, "Divine Smite radiant power added per slot level above 1.", R(0f, 1000f));
            SmiteVsUndead = TWConfig.Bind(S, "DivineSmiteVsUndead", 32f, "Divine Smite radiant power added against undead and fiends.", R(0f, 1000f));
            SenseRange = TWConfig.Bind(S, "DivineSenseRange", 30f, "Divine Sense detection range (m).", R(1f, 200f));
            SenseInterval = TWConfig.Bind(S, "DivineSenseInterval", 10f, "Seconds between Divine Sense messages.", R(1f, 120f));
            AuraRange = TWConfig.Bind(S, "AuraOfProtectionRange", 10f, "Aura of Protection range (m).", R(1f, 60f));
            AuraPerMag = TWConfig.Bind(S, "AuraOfProtectionPercentPerMag", 3f, "Damage reduction (percent) per MAG modifier point for players inside the aura.", R(0f, 20f));

            ArcheryMastery = TWConfig.Bind(S, "ArcheryMasteryMult", 1.2f, "Ranger damage multiplier with bows and crossbows.", R(1f, 3f));
            CompanionRange = TWConfig.Bind(S, "AnimalCompanionRange", 10f, "Range (m) at which Animal Companion bonds a creature.", R(1f, 50f));
            CompanionHpPerLevel = TWConfig.Bind(S, "AnimalCompanionHpPerLevel", 0.1f, "Companion max HP bonus per ranger level (0.10 = +10%).", R(0f, 2f));
            BiomeSpeed = TWConfig.Bind(S, "FavoredBiomeSpeed", 0.1f, "Speed bonus in the favored biome.", R(0f, 1f));
            BiomeStamina = TWConfig.Bind(S, "FavoredBiomeStaminaRegen", 0.25f, "Stamina regeneration bonus in the favored biome.", R(0f, 5f));

            // Worked example: at level 5 the steps are ceil(5 / 2) = 3, so the power is 3 x 24 =
            // 72 before the Sneak skill scaling.
            SneakPower = TWConfig.Bind(S, "SneakAttackPowerPerStep", 24f, "Sneak Attack damage power per step (steps = ceil(level / 2)); scales with Sneak.", R(0f, 1000f));
            SneakAllyRange = TWConfig.Bind(S, "SneakAttackAllyRange", 3f, "An ally this close to the target also enables Sneak Attack (m).", R(0f, 20f));
            SneakCooldown = TWConfig.Bind(S, "SneakAttackCooldown", 2f, "Seconds between Sneak Attacks.", R(0f, 60f));
            // StealthySkill starts at 1, so it can only raise Sneak skill gain; the stamina, noise
            // and dodge multipliers below are limited to 0-1 and can only lower their values.
            StealthySkill = TWConfig.Bind(S, "StealthySneakSkillGain", 2f, "Sneak skill gain multiplier of the Rogue.", R(1f, 10f));
            StealthyStamina = TWConfig.Bind(S, "StealthySneakStaminaMult", 0.5f, "Sneak stamina drain multiplier of the Rogue.", R(0f, 1f));
            StealthyNoise = TWConfig.Bind(S, "StealthyNoiseMult", 0.75f, "Noise range multiplier of the Rogue.", R(0f, 1f));
            CunningDodge = TWConfig.Bind(S, "CunningActionDodgeStaminaMult", 0.5f, "Dodge stamina cost multiplier from Cunning Action.", R(0f, 1f));
            // UncannyCooldown can be set to zero, which leaves no wait between halvings.
            UncannyCooldown = TWConfig.Bind(S, "UncannyDodgeCooldown", 8f, "Seconds between Uncanny Dodge halvings.", R(0f, 120f));
            UncannyMult = TWConfig.Bind(S, "UncannyDodgeMult", 0.5f, "Damage multiplier of the hit Uncanny Dodge reduces.", R(0f, 1f));

            DraconicBaseArmor = TWConfig.Bind(S, "DraconicResilienceBaseArmor", 6f, "Sorcerer armor while unarmored, before the CON term.", R(0f, 100f));
            DraconicArmorPerCon = TWConfig.Bind(S, "DraconicResilienceArmorPerCon", 2f, "Sorcerer armor per CON modifier point while unarmored.", R(0f, 20f));
            DraconicHpPerLevel = TWConfig.Bind(S, "DraconicResilienceHpPerLevel", 1f, "Sorcerer extra max HP per level.", R(0f, 50f));
            SorceryPointsPerLevel = TWConfig.Bind(S, "SorceryPointsPerLevel", 1, "Sorcery points per sorcerer level (restored by a long rest).", RI(0, 10));
            QuickenedCost = TWConfig.Bind(S, "QuickenedSpellCost", 2, "Sorcery points a Quickened spell costs.", RI(0, 20));
            // Per the description, a Twinned spell otherwise costs its spell level, with this
            // value as the minimum.
            TwinnedMinCost = TWConfig.Bind(S, "TwinnedSpellMinCost", 1, "Minimum sorcery points a Twinned spell costs (otherwise the spell level).", RI(0, 20));

            FamiliarHpBase = TWConfig.Bind(S, "PactFamiliarHpBase", 100f, "Pact Familiar HP power (before level and skill).", R(1f, 5000f));
            FamiliarHpPerLevel = TWConfig.Bind(S, "PactFamiliarHpPerLevel", 40f, "Pact Familiar HP power added per warlock level.", R(0f, 1000f));
            FamiliarDamage = TWConfig.Bind(S, "PactFamiliarDamageMult", 1f, "Pact Familiar bite damage multiplier before skill and tier scaling.", R(0.1f, 20f));
            FamiliarFirePower = TWConfig.Bind(S, "PactFamiliarFirePower", 12f, "Extra fire damage power of the familiar's bites (before level and skill).", R(0f, 1000f));
            ArmorOfShadows = TWConfig.Bind(S, "ArmorOfShadowsArmor", 10f, "Armor of Shadows: armor while unarmored.", R(0f, 100f));
            // Worked example with divisor 2: at level 5 the restored slot levels add up to ceil(5
            // / 2) = 3.
            ArcaneRecoveryDivisor = TWConfig.Bind(S, "ArcaneRecoveryLevelDivisor", 2, "Arcane Recovery restores slots with combined level ceil(level / this).", RI(1, 10));

            HumanSkillGain = TWConfig.Bind(S, "HumanSkillGain", 0.1f, "Human bonus to all skill gain.", R(0f, 5f));
            DarkRange = TWConfig.Bind(S, "DarkvisionRange", 20f, "Darkvision light range (m).", R(1f, 60f));
            // Both values are plain floats; DarkAmbient is the 0-1 amount of the raise, while
            // DarkIntensity goes up to 4.
            DarkAmbient = TWConfig.Bind(S, "DarkvisionAmbient", 0.35f, "How much the night / interior ambient light is raised toward a soft grey-blue (0-1).", R(0f, 1f));
            DarkIntensity = TWConfig.Bind(S, "DarkvisionIntensity", 0.8f, "Intensity of the darkvision light.", R(0f, 4f));
            // Per its description this is a client option. It is bound with false in place of a
            // value range.
            DarkEnabled = TWConfig.Bind(S, "DarkvisionEnabled", true, "Client option: turn the darkvision effect off.", false);

            // Worked example: a value of 2 halves the rest time, and 4 would cut it to a quarter.
            TranceSpeed = TWConfig.Bind(S, "TranceRestSpeed", 2f, "Elf short rest speed (2 = the rest takes half the time).", R(1f, 10f));
            StoneDamage = TWConfig.Bind(S, "StonecunningPickaxeDamage", 1.25f, "Dwarf pickaxe damage multiplier.", R(1f, 5f));
            StoneSkillGain = TWConfig.Bind(S, "StonecunningPickaxeSkillGain", 1.25f, "Dwarf Pickaxes skill gain multiplier.", R(1f, 10f));
            LuckyChance = TWConfig.Bind(S, "LuckyChance", 0.1f, "Halfling chance to negate a hit.", R(0f, 1f));
            GnomeCunning = TWConfig.Bind(S, "GnomeCunningMult", 0.75f, "Damage multiplier against fire / frost / lightning / spirit from non-player attackers.", R(0f, 1f));
            SavageChance = TWConfig.Bind(S, "SavageAttacksChance", 0.05f, "Half-Orc extra critical hit chance with weapons.", R(0f, 1f));
            // Separate from CritMultiplier, with the same 1-10 range.
            SavageMult = TWConfig.Bind(S, "SavageAttacksCritMult", 2.5f, "Critical hit multiplier of a Half-Orc.", R(1f, 10f));
            BreathPower1 = TWConfig.Bind(S, "BreathWeaponPower", 48f, "Breath Weapon damage power at level 1-5 (home level 1).", R(0f, 2000f));
            BreathPower6 = TWConfig.Bind(S, "BreathWeaponPowerLv6", 72f, "Breath Weapon damage power at level 6 and above.", R(0f, 2000f));
            BreathRange = TWConfig.Bind(S, "BreathWeaponRange", 5f, "Length (m) of the Breath Weapon cone.", R(1f, 30f));
            // This is a half angle, so the default 35 degrees gives a cone 70 degrees wide, 5 m
            // long by default.
            BreathAngle = TWConfig.Bind(S, "BreathWeaponHalfAngle", 35f, "Half angle (degrees) of the Breath Weapon cone.", R(5f, 90f));
            // Worked example: with 200 max HP and the default 0.15, a single hit of 30 or more
            // triggers it.
            StoneEndThreshold = TWConfig.Bind(S, "StonesEnduranceThreshold", 0.15f, "A single hit of at least this fraction of max HP triggers Stone's Endurance.", R(0f, 1f));
            StoneEndPower = TWConfig.Bind(S, "StonesEndurancePower", 48f, "Stone's Endurance damage reduction power (home level 1).", R(0f, 2000f));
            StoneEndPerCon = TWConfig.Bind(S, "StonesEndurancePerConMod", 4f, "Stone's Endurance extra reduction per CON modifier point.", R(0f, 100f));
            // PowerfulBuild is the last entry; once it is bound, Init returns and every field
            // declared above holds a bound entry.
            PowerfulBuild = TWConfig.Bind(S, "PowerfulBuildCarry", 150f, "Goliath extra carry weight.", R(0f, 1000f));
        }
    }
}
