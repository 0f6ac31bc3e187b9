using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;

namespace TenthWorld.Features
{
    // The features' status effects. Each one is created as a scriptable object of its own
    // type and registered with Jotunn at startup.

    // Always on while its sheet is active. Stat conditions — wearing no armour, standing in a
    // favoured biome — are read here instead of being applied from outside, so they lift
    // the instant they become false.
    public class SE_TWF_Passive : SE_TWF
    {
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            // Resistances, as classes commonly have them — apply to each of their types.
            System.Collections.Generic.List<HitData.DamageModPair> pairs = FeatureState.ResistPairs;
            // Captured before Apply so the frost modifier can be put back below when the
            // weather-check condition holds.
            HitData.DamageModifier meadowFrost = modifiers.m_frost;
            // With no resistance pairs, Apply is skipped and the modifiers stay as they came in.
            if (pairs.Count > 0) modifiers.Apply(pairs);

            // While the weather is being checked, a mountain-born keeps its frost modifier as it
            // was — unless a draconic ancestry chose the cold element.
            if (AbilityRules.CheckingWeather && FeatureState.MountainBorn
                && (!(FeatureState.Draconic || FeatureState.DraconicAncestry)
                    || CharacterApi.GetChoice(FeatureState.Rec, "dragon_element") != "Cold"))
                modifiers.m_frost = meadowFrost;
        }

        public override void ModifyArmorMods(ref float armor)
        {
            // Needs both a positive configured bonus and the unarmoured state that
            // UpdateStatusEffect refreshes.
            if (FeatureState.UnarmoredArmor > 0 && FeatureState.Unarmored)
                armor += FeatureState.UnarmoredArmor;
        }

        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
        {
            if (FeatureState.PowerfulBuild) limit += FeatureCfg.PowerfulBuild.Value;
        }

        public override void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
        {
            if (FeatureState.Human) multiplier += FeatureCfg.HumanSkillGain.Value;
            if (FeatureState.Stealthy && skill == Skills.SkillType.Sneak)
                multiplier += FeatureCfg.StealthySkill.Value - 1f;
            if (FeatureState.Stonecunning && skill == Skills.SkillType.Pickaxes)
                multiplier += FeatureCfg.StoneSkillGain.Value - 1f;
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            float bonus = FeatureState.SpeedBonus();
            // bonus is a fraction of base speed: 0.1 adds 10% of baseSpeed.
            if (bonus != 0f) speed += baseSpeed * bonus;
        }

        public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            if (FeatureState.Cunning) staminaUse -= baseStaminaUse * FeatureCfg.CunningDodge.Value;
        }

        public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            if (FeatureState.Stealthy) staminaUse -= baseStaminaUse * FeatureCfg.StealthyStamina.Value;
        }

        public override void ModifyNoise(float baseNoise, ref float noise)
        {
            // StealthyNoise is the fraction of base noise kept: 0.6 takes off 40% of the base
            // noise.
            if (FeatureState.Stealthy) noise -= baseNoise * (1f - FeatureCfg.StealthyNoise.Value);
        }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            if (FeatureState.InFavoredBiome) staminaRegen += FeatureCfg.BiomeStamina.Value;
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // Only pickaxe attacks are scaled, by StoneDamage as a multiplier on every damage
            // type.
            if (skill == Skills.SkillType.Pickaxes && FeatureState.Stonecunning)
                hitData.m_damage.Modify(FeatureCfg.StoneDamage.Value);
        }

        // On every update, for the player this sheet is on: works out what it is wearing and
        // what biome it is standing in, for the modifiers above.
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only players have their equipment and biome refreshed. On any other character the
            // modifiers read state left as it was.
            Player player = m_character as Player;
            if (player == null) return;
            if (FeatureState.R == null) return;
            FeatureState.RefreshEquipment(player);
            FeatureState.CurrentBiome = player.GetCurrentBiome();
        }
    }

    // Song of Rest: a resting character's Rested buff lasts longer. The level the sheet is
    // set to is added to the Rested buff's time, in seconds.
    public class SE_TWF_RestBonus : SE_TWF
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            StatusEffect rested = m_character?.GetSEMan()?.GetStatusEffect("Rested".GetStableHashCode());
            // Every SetLevel call adds again, so repeated calls extend Rested by the sum. A
            // negative level adds nothing and never shortens it. With no character, no SEMan or no
            // Rested effect, nothing happens.
            if (rested != null) rested.m_ttl += Mathf.Max(0, itemLevel);
        }
    }

    // Melee hits add radiant damage and double stagger.
    public class SE_TWF_DivineSmite : SE_TWF
    {
    }

    // Melee hits harder, physical damage taken is halved.
    public class SE_TWF_Rage : SE_TWF
    {
    }

    // Melee hits harder, but the character takes more damage.
    public class SE_TWF_Reckless : SE_TWF
    {
    }

    // Attacks cost no stamina while Action Surge lasts.
    public class SE_TWF_ActionSurge : SE_TWF
    {
        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            // Removes exactly the base cost, so only what other effects added on top of it is
            // still charged, and with none the attack is free.
            staminaUse -= baseStaminaUse;
        }
    }

    // A song, on its singer. Param 1 means allies, anything else enemies.
    public class SE_TWF_Song : SE_TWF
    {
        float _pulse;

        // Once a second, pulses the song around the character wearing this sheet.
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _pulse -= dt;
            // _pulse starts at 0, so the first update pulses at once and later ones come once a
            // second of accumulated dt.
            if (_pulse > 0f) return;
            _pulse = 1f;
            // A failing pulse is only logged, so the timer still resets and the next pulse still
            // runs a second later.
            try { Songs.Pulse(m_character as Player, Param); }
            catch (Exception ex) { TWLog.Debug("[Features] song pulse failed: " + ex.Message); }
        }

        public override string GetTooltipString()
        {
            // Only Param 1 means allies, and every other value, including 0, gets the enemy text.
            return Param == 1
                ? "Your allies nearby move faster and recover stamina faster."
                : "Your enemies nearby hit softer and move slower.";
        }
    }

    // Vicious Mockery, at the character it hit: hits softer and moves slower.
    public class SE_TWF_Mockery : SE_TWF
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            hitData.m_damage.Modify(FeatureCfg.MockeryDamage.Value);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // MockerySpeed is the fraction of base speed kept: 0.7 takes off 30% of baseSpeed.
            speed -= baseSpeed * (1f - FeatureCfg.MockerySpeed.Value);
            // Clamped so that this reduction stacked on others never yields negative speed.
            if (speed < 0f) speed = 0f;
        }
    }

    // Song of Swiftness, on an ally: moves faster and recovers stamina faster.
    public class SE_TWF_Swiftness : SE_TWF
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed += baseSpeed * FeatureCfg.SwiftnessSpeed.Value;
        }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            staminaRegen += FeatureCfg.SwiftnessStamina.Value;
        }
    }

    // A protective aura: Param is the source's level, and the reduction is that many percent
    // of the blow.
    public class SE_TWF_Aura : SE_TWF
    {
        // 1% per level, capped at 90%.
        public float Reduction { get { return Mathf.Clamp(Param / 100f, 0f, 0.90f); } }

        // Param keeps the strongest level that arrived in the last two seconds — without
        // that, a weaker source arriving after a stronger one would overwrite Param.
        float _strongestAt = -100f;
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            float now = Time.time;
            // A level at least as high always replaces Param, and a weaker one only once the
            // stronger is over two seconds old. Example: level 30 at t=10, then level 20 at t=11
            // is ignored, but level 20 at t=12.5 replaces it. The initial -100 lets the first
            // arrival through.
            if (itemLevel >= Param || now - _strongestAt > 2f)
            {
                Param = itemLevel;
                _strongestAt = now;
            }
            // skillLevel carries the duration passed to Apply, and zero or less keeps the current
            // ttl.
            if (skillLevel > 0f) m_ttl = skillLevel;
        }
    }

    // Registration and lookup for the effects above.
    internal static class FeatureStatus
    {
        // Hashes, computed once.
        public static readonly int H_Passive = "SE_TWF_Passive".GetStableHashCode();
        public static readonly int H_RestBonus = "SE_TWF_RestBonus".GetStableHashCode();
        public static readonly int H_Smite = "SE_TWF_DivineSmite".GetStableHashCode();
        public static readonly int H_Rage = "SE_TWF_Rage".GetStableHashCode();
        public static readonly int H_Reckless = "SE_TWF_Reckless".GetStableHashCode();
        public static readonly int H_Surge = "SE_TWF_ActionSurge".GetStableHashCode();
        public static readonly int H_Song = "SE_TWF_Song".GetStableHashCode();
        public static readonly int H_Mockery = "SE_TWF_Mockery".GetStableHashCode();
        public static readonly int H_Swiftness = "SE_TWF_Swiftness".GetStableHashCode();
        public static readonly int H_Aura = "SE_TWF_Aura".GetStableHashCode();

        // What a feature's status effects are: localisation keys, English defaults, tooltips,
        // a ttl, and the names of vanilla icons to borrow. Icons are assigned in AssignIcons.
        sealed class Def
        {
            public string Name;
            public Type Type;
            public string Loc;       // Localization key
            public string English;   // Default display name
            public string Tip;       // Tooltip
            public float Ttl;        // 0 = permanent
            public string[] Icons;   // Icon names to borrow, in order
            public bool Hidden;
        }

        /// <summary>
        /// Each Name must equal the string hashed into the matching H_ field above, since Apply,
        /// Has, Remove and Get look effects up by that hash. Renaming one without the other breaks
        /// lookup.
        /// </summary>
        static readonly List<Def> Defs = new List<Def>
        {
            new Def { Name = "SE_TWF_Passive", Type = typeof(SE_TWF_Passive), Loc = "twf_se_passive",
                English = "Class and race traits", Tip = "Your always-on features.", Ttl = 0, Hidden = true },
            new Def { Name = "SE_TWF_RestBonus", Type = typeof(SE_TWF_RestBonus), Loc = "twf_se_restbonus",
                English = "Song of Rest", Tip = "Rested lasts longer.", Ttl = 1, Hidden = true },
            new Def { Name = "SE_TWF_DivineSmite", Type = typeof(SE_TWF_DivineSmite), Loc = "twf_se_smite",
                English = "Divine Smite", Tip = "Melee hits add radiant damage and double stagger.",
                Ttl = 8, Icons = new[] { "MaceSilver", "SwordSilver" } },
            new Def { Name = "SE_TWF_Rage", Type = typeof(SE_TWF_Rage), Loc = "twf_se_rage",
                English = "Rage", Tip = "Melee hits harder, physical damage taken is halved.",
                Ttl = 30, Icons = new[] { "MeadBzerker", "Potion_bzerker", "SetEffect_BerserkerArmor" } },
            new Def { Name = "SE_TWF_Reckless", Type = typeof(SE_TWF_Reckless), Loc = "twf_se_reckless",
                English = "Reckless Attack", Tip = "Melee hits harder, but you take more damage.",
                Ttl = 0, Icons = new[] { "MeadStrength", "Potion_strength", "AxeBerserkr" } },
            new Def { Name = "SE_TWF_ActionSurge", Type = typeof(SE_TWF_ActionSurge), Loc = "twf_se_surge",
                English = "Action Surge", Tip = "Attacks cost no stamina and hit harder.",
                Ttl = 6, Icons = new[] { "MeadStaminaMedium", "Potion_stamina_medium" } },
            new Def { Name = "SE_TWF_Song", Type = typeof(SE_TWF_Song), Loc = "twf_se_song",
                English = "Bardic Song", Tip = "A song lifts your allies and cows your enemies.",
                Ttl = 24, Icons = new[] { "Dandelion", "Wishbone" } },
            new Def { Name = "SE_TWF_Mockery", Type = typeof(SE_TWF_Mockery), Loc = "twf_se_mockery",
                English = "Mocked by song", Tip = "Hits softer and moves slower.",
                Ttl = 2.5f, Icons = new[] { "TrophyGoblin", "Torch" } },
            new Def { Name = "SE_TWF_Swiftness", Type = typeof(SE_TWF_Swiftness), Loc = "twf_se_swiftness",
                English = "Song of Swiftness", Tip = "Moves faster and recovers stamina faster.",
                Ttl = 2.5f, Icons = new[] { "MeadHasty", "Potion_hasty" } },
            new Def { Name = "SE_TWF_Aura", Type = typeof(SE_TWF_Aura), Loc = "twf_se_aura",
                English = "Aura of Protection", Tip = "A paladin's aura lessens the damage you take.",
                Ttl = 2.5f, Icons = new[] { "ShieldSilver", "Staff_shield" } },
        };

        static readonly Dictionary<string, StatusEffect> Created = new Dictionary<string, StatusEffect>();

        // Creates every effect, registers it with Jotunn and adds its localisation.
        internal static void RegisterAll()
        {
            Dictionary<string, string> locales = new Dictionary<string, string>();
            int registered = 0;
            foreach (Def d in Defs)
            {
                try
                {
                    StatusEffect se = (StatusEffect)ScriptableObject.CreateInstance(d.Type);
                    se.name = d.Name;
                    // The "$" marks these as localisation keys. The tooltip key is Loc + "_tip",
                    // matching the entry added for it below.
                    se.m_name = "$" + d.Loc;
                    se.m_tooltip = "$" + d.Loc + "_tip";
                    se.m_ttl = d.Ttl;
                    se.m_hidden = d.Hidden;
                    se.m_startMessage = "";
                    se.m_stopMessage = "";
                    locales[d.Loc] = d.English;
                    locales[d.Loc + "_tip"] = d.Tip;
                    // Recorded before Jotunn is asked, so an effect that Jotunn refuses still gets
                    // an icon in AssignIcons.
                    Created[d.Name] = se;
                    if (ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)))
                        ++registered;
                    else
                        TWLog.Warn("[Features] ItemManager.AddStatusEffect(" + d.Name + ") returned false");
                }
                catch (Exception ex) { TWLog.Error("[Features] creating status effect " + d.Name + " failed: " + ex); }
            }
            // Added once after the loop, and including effects whose registration failed.
            TWLoc.Add(locales);
            // Logged as registered/total, so a shortfall shows which count Jotunn refused or
            // creation failed.
            TWLog.Info("[Features] registered " + registered + "/" + Defs.Count + " status effects");
        }

        // Only empty icons get borrowed — an icon already set is never overwritten.
        internal static void AssignIcons()
        {
            int set = 0, missing = 0;
            foreach (Def d in Defs)
            {
                if (d.Icons == null) continue;
                StatusEffect se;
                // Skips effects that were never created and those with an icon already set. Hidden
                // effects have no Icons and are skipped above.
                if (!Created.TryGetValue(d.Name, out se) || se == null || se.m_icon != null) continue;
                Sprite icon = FeatureIcons.First(d.Icons);
                if (icon != null) { se.m_icon = icon; ++set; }
                else { ++missing; TWLog.Debug("[Features] no icon for " + d.Name); }
            }
            TWLog.Info("[Features] status effect icons: " + set + " assigned, " + missing + " missing");
        }

        /// <summary>Applies a feature effect on <paramref name="target"/>, resetting its time;
        /// <paramref name="param"/> and <paramref name="duration"/> are passed on as the
        /// effect's item and skill level.</summary>
        public static void Apply(Character target, int hash, float duration, int param = 0)
        {
            // Dead or missing targets get nothing.
            if (target == null || target.IsDead()) return;
            try
            {
                SEMan sem = target.GetSEMan();
                if (sem == null) return;
                // Time is reset on every call, so reapplying refreshes rather than stacks. param
                // arrives as itemLevel and duration as skillLevel in SetLevel.
                sem.AddStatusEffect(hash, true, param, duration);
            }
            catch (Exception ex) { TWLog.Debug("[Features] applying effect failed: " + ex.Message); }
        }

        public static bool Has(Character c, int hash)
        {
            if (c == null) return false;
            SEMan sem = c.GetSEMan();
            return sem != null && sem.HaveStatusEffect(hash);
        }

        public static void Remove(Character c, int hash)
        {
            // A null character or SEMan does nothing, and exceptions are only logged.
            try { c?.GetSEMan()?.RemoveStatusEffect(hash, true); }
            catch (Exception ex) { TWLog.Debug("[Features] remove effect failed: " + ex.Message); }
        }

        public static T Get<T>(Character c, int hash) where T : StatusEffect
        {
            SEMan sem = c != null ? c.GetSEMan() : null;
            // Null when the character, its SEMan or the effect is missing, or when the effect is
            // not of type T.
            return sem != null ? sem.GetStatusEffect(hash) as T : null;
        }
    }

    // Borrowed icons, by name. First match wins; null where none is found.
    // Memoised, including the misses, which are re-probed only after a while.
    internal static class FeatureIcons
    {
        // Negative results are re-probed after this many seconds, not frame by frame.
        const float MissRetry = 5f;
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, float> MissingUntil = new Dictionary<string, float>();
        public static Sprite First(string[] names)
        {
            if (names == null) return null;
            for (int i = 0; i < names.Length; ++i)
            {
                Sprite s = ByName(names[i]);
                if (s != null) return s;
            }
            return null;
        }

        public static Sprite ByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Sprite cached;
            // A cached null counts as a miss and falls through to the retry check.
            if (Cache.TryGetValue(name, out cached) && cached != null) return cached;
            float now = Time.unscaledTime;
            float retryAt;
            // Inside the retry window no probe is made. Example: a miss at t=100 is not probed
            // again before t=105. Unscaled time keeps a paused or slowed game from stretching the
            // window.
            if (MissingUntil.TryGetValue(name, out retryAt) && now < retryAt) return null;
            Sprite s = SpellBridge.IconByName(name);
            // A hit clears any miss record so the name is never re-probed.
            if (s != null) { Cache[name] = s; MissingUntil.Remove(name); }
            else MissingUntil[name] = now + MissRetry;
            return s;
        }
    }
}
