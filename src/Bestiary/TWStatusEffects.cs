/*
 * Defines and registers five custom status effects and keeps the per-player life-drain stacks.
 * TWStatus names each effect and precomputes the stable hashes that callers pass to SEMan, and
 * RegisterAll builds one instance of each through Make and hands it to Jotunn once. Most effects
 * take their duration from the skillLevel argument of AddStatusEffect, while Drained treats a
 * positive itemLevel as one more stack. TWDrain stores the stacks as text in Player.m_customData,
 * clamps reads to 0..99, and supplies the health factor plus the rest, death and respawn handling.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    internal static class TWStatus
    {
        public const string RootedName = "SE_TW_Rooted";
        public const string CharmedName = "SE_TW_Charmed";
        public const string DrainedName = "SE_TW_Drained";
        public const string BloodDrainName = "SE_TW_BloodDrain";
        public const string RallyName = "SE_TW_Rally";
        /// <summary>
        /// Stable hashes give each name the same id on every machine, which string.GetHashCode does
        /// not promise.
        /// </summary>
        public static readonly int RootedHash = RootedName.GetStableHashCode();
        public static readonly int CharmedHash = CharmedName.GetStableHashCode();
        public static readonly int DrainedHash = DrainedName.GetStableHashCode();
        public static readonly int BloodDrainHash = BloodDrainName.GetStableHashCode();
        public static readonly int RallyHash = RallyName.GetStableHashCode();

        private static bool _registered;

        public static void AddLocalization()
        {
            TWLoc.Add(new System.Collections.Generic.Dictionary<string, string>
            {
                { "tw_se_rooted", "Held fast" },
                { "tw_se_rooted_tt", "Something has you in its grip. Movement speed is greatly reduced." },
                { "tw_se_rooted_msg", "You are held fast!" },
                { "tw_se_charmed", "Charmed" },
                { "tw_se_charmed_tt", "The dryad's song slows your steps." },
                { "tw_charm_msg", "You feel drawn to the dryad..." },
                { "tw_se_drained", "Drained" },
                { "tw_se_drained_tt", "A specter drained your life force. Maximum health is reduced until you finish a long rest (or die)." },
                { "tw_se_drained_msg", "Your life force is drained!" },
                { "tw_se_blooddrain", "Blood drain" },
                { "tw_se_blooddrain_tt", "Something is feeding on you. You take damage over time." },
                { "tw_se_blooddrain_msg", "A stirge latches on!" },
                { "tw_se_rally", "Rallied" },
                { "tw_se_rally_tt", "A captain's shout hardens your blows. Increased damage." },
            });
        }

        public static void RegisterAll()
        {
            // Repeat calls do nothing; the flag is set even when an Add failed, since Add logs its
            // errors and does not rethrow them.
            if (_registered) return;
            Add(Make<SE_TW_Rooted>(RootedName, "$tw_se_rooted", "$tw_se_rooted_tt", "$tw_se_rooted_msg", "Resin", 1.5f));
            Add(Make<SE_TW_Charmed>(CharmedName, "$tw_se_charmed", "$tw_se_charmed_tt", "$tw_charm_msg", "Dandelion", 3f));
            // Drained has a ttl of 0 and no start message, because AddStack shows its own message
            // and OnLongRest removes the effect explicitly.
            Add(Make<SE_TW_Drained>(DrainedName, "$tw_se_drained", "$tw_se_drained_tt", "", "Ectoplasm", 0f));
            Add(Make<SE_TW_BloodDrain>(BloodDrainName, "$tw_se_blooddrain", "$tw_se_blooddrain_tt", "$tw_se_blooddrain_msg", "Entrails", 4f));
            Add(Make<SE_TW_Rally>(RallyName, "$tw_se_rally", "$tw_se_rally_tt", "", "AxeBronze", 8f));
            _registered = true;
            TWLog.Info("[Bestiary] status effects registered: Rooted, Charmed, Drained, BloodDrain, Rally");
        }

        internal static T Make<T>(string name, string locName, string tooltip, string startMessage, string iconItem, float ttl) where T : StatusEffect
        {
            var se = ScriptableObject.CreateInstance<T>();
            // The object name is the same string the hash constants were built from.
            se.name = name;
            se.m_name = locName;
            se.m_tooltip = tooltip;
            se.m_startMessage = startMessage;
            se.m_startMessageType = MessageHud.MessageType.Center;
            se.m_ttl = ttl;
            se.m_icon = Icon(iconItem);
            return se;
        }

        internal static void Add(StatusEffect se)
        {
            // Errors are logged rather than thrown, so one failing effect does not stop the rest
            // from registering.
            try { ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)); }
            catch (System.Exception e) { TWLog.Error("[Bestiary] registering status effect " + se.name + " failed: " + e); }
        }

        internal static Sprite Icon(string itemPrefab)
        {
            try
            {
                var go = PrefabManager.Instance.GetPrefab(itemPrefab);
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                var icons = item != null ? item.m_itemData.m_shared.m_icons : null;
                // Takes the first icon of the named item prefab; a missing prefab, missing
                // ItemDrop or empty icon list falls through to null and leaves the effect without
                // an icon.
                if (icons != null && icons.Length > 0) return icons[0];
            }
            catch (System.Exception e) { TWLog.Debug("[Bestiary] icon from '" + itemPrefab + "' failed: " + e.Message); }
            return null;
        }
    }

    /// <summary>Rooted: movement speed capped; re-applying does not refresh a running root.</summary>
    public sealed class SE_TW_Rooted : StatusEffect
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // A zero or negative value keeps the registered default, which is 1.5 s for Rooted.
            if (skillLevel > 0f) m_ttl = skillLevel; // caller-chosen duration
        }

        public override void ResetTime()
        {
            // Re-application while the root is still running keeps its clock;
            // only an expired root restarts it.
            if (m_ttl > 0f && m_time < m_ttl) return;
            base.ResetTime();
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            float f = Cfg.RootSpeedFactor != null ? Cfg.RootSpeedFactor.Value : 0.1f;
            // Caps speed rather than scaling it: with a factor of 0.1 and a base speed of 5, the
            // cap is 0.5, and a speed that is already lower is left alone.
            speed = Mathf.Min(speed, baseSpeed * f);
        }
    }

    public sealed class SE_TW_Charmed : StatusEffect
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            if (skillLevel > 0f) m_ttl = skillLevel;
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            float f = Cfg.CharmSlow != null ? Cfg.CharmSlow.Value : 0.5f;
            // A null setting falls back to half speed, and Min keeps any stronger slow already
            // applied to speed.
            speed = Mathf.Min(speed, baseSpeed * f);
        }
    }

    public sealed class SE_TW_Rally : StatusEffect
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            if (skillLevel > 0f) m_ttl = skillLevel;
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            float b = Cfg.RallyDamageBonus != null ? Cfg.RallyDamageBonus.Value : 0.2f;
            // Modify scales every damage type of the hit, so a bonus of 0.2 turns 50 damage into
            // 60; a zero or negative bonus changes nothing.
            if (b > 0f) hitData.m_damage.Modify(1f + b);
        }
    }

    /// <summary>
    /// Stirge blood drain: 1 s ticks through Character.ApplyDamage.
    /// </summary>
    public sealed class SE_TW_BloodDrain : StatusEffect
    {
        /// <summary>
        /// Starts at 0, so the first tick lands on the first update.
        /// </summary>
        private float _timer;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            if (skillLevel > 0f) m_ttl = skillLevel;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _timer -= dt;
            if (_timer > 0f) return;
            _timer = 1f;
            float dps = Cfg.StirgeBleedPerSecond != null ? Cfg.StirgeBleedPerSecond.Value : 1.5f;
            // The one-second timer keeps running while dps is zero or the host is dead, so any
            // later ticks stay on the same rhythm.
            if (dps <= 0f || m_character == null || m_character.IsDead()) return;
            var hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_damage.m_damage = dps;
            hit.m_hitType = HitData.HitType.Undefined;
            // With the defaults of 1.5 per second and a 4 s ttl, this deals about 6 damage in four
            // or five ticks.
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
    }

    /// <summary>
    /// Life drain: per-player stacks persisted in the player profile; each stack
    /// reduces maximum health by DrainPercentPerStack via the GetTotalFoodValue patch.
    /// Cleared by a long rest or death.
    /// </summary>
    public sealed class SE_TW_Drained : StatusEffect
    {
        public override bool CanAdd(Character character)
        {
            // Only players can carry this effect, because the stacks live in Player.m_customData.
            return character is Player;
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // A stack is added only when the caller passes a positive itemLevel; RestoreEffect
            // adds the effect without one, so showing it again after a respawn adds no stack.
            if (itemLevel > 0) TWDrain.AddStack(m_character as Player);
        }

        public override string GetIconText()
        {
            int s = TWDrain.GetStacks(m_character as Player);
            // Shows, for example, "x2" on the icon, and nothing when there are no stacks.
            return s > 0 ? "x" + s : "";
        }

        public override string GetTooltipString()
        {
            int s = TWDrain.GetStacks(m_character as Player);
            float p = Cfg.DrainPercentPerStack != null ? Cfg.DrainPercentPerStack.Value : 10f;
            // Three stacks at 10% read "max health -30%"; the text uses the plain product, while
            // MaxHealthFactor floors the real effect at a tenth of health.
            return m_tooltip + "\n\nStacks: " + s + " (max health -" + (s * p).ToString("0.#") + "%)";
        }
    }

    internal static class TWDrain
    {
        public const string Key = "TW_DrainedStacks";

        public static int GetStacks(Player p)
        {
            if (p == null || p.m_customData == null) return 0;
            // Missing or unparsable values count as zero, and stored values outside 0..99 are
            // clamped when read.
            if (p.m_customData.TryGetValue(Key, out var s) && int.TryParse(s, out int n)) return Mathf.Clamp(n, 0, 99);
            return 0;
        }

        public static void SetStacks(Player p, int n)
        {
            if (p == null || p.m_customData == null) return;
            // Zero or fewer removes the key rather than storing "0".
            if (n <= 0) { p.m_customData.Remove(Key); return; }
            p.m_customData[Key] = n.ToString();
        }

        public static void AddStack(Player p)
        {
            if (p == null) return;
            int max = Cfg.DrainMaxStacks != null ? Cfg.DrainMaxStacks.Value : 3;
            int n = GetStacks(p);
            // At the cap, which defaults to 3, nothing changes and no message is shown.
            if (n >= max) return;
            SetStacks(p, n + 1);
            p.Message(MessageHud.MessageType.Center, "$tw_se_drained_msg");
        }

        public static float MaxHealthFactor(Player p)
        {
            int n = GetStacks(p);
            if (n <= 0) return 1f;
            float per = Cfg.DrainPercentPerStack != null ? Cfg.DrainPercentPerStack.Value : 10f;
            // Two stacks at 10% give 0.8; twelve would give -0.2 and are clamped to 0.1, so
            // maximum health never drops below a tenth.
            return Mathf.Clamp(1f - n * per / 100f, 0.1f, 1f);
        }

        public static void OnLongRest()
        {
            try
            {
                var p = Player.m_localPlayer;
                // Acts only on the local player; the message appears only if there were stacks,
                // but clearing and removal run either way.
                if (p == null) return;
                if (GetStacks(p) > 0) p.Message(MessageHud.MessageType.TopLeft, "Your life force returns.");
                SetStacks(p, 0);
                p.GetSEMan().RemoveStatusEffect(TWStatus.DrainedHash, true);
            }
            catch (System.Exception e) { Safe.Log("TWDrain.OnLongRest", e); }
        }

        public static void RestoreEffect(Player p)
        {
            try
            {
                // Only the local player's profile is used, and the HaveStatusEffect check keeps
                // the effect from being added twice.
                if (p == null || p != Player.m_localPlayer || GetStacks(p) <= 0) return;
                var sem = p.GetSEMan();
                if (sem != null && !sem.HaveStatusEffect(TWStatus.DrainedHash))
                    sem.AddStatusEffect(TWStatus.DrainedHash, false);
            }
            catch (System.Exception e) { Safe.Log("TWDrain.RestoreEffect", e); }
        }

        public static void OnDeath(Player p)
        {
            try
            {
                if (p == null || p != Player.m_localPlayer) return;
                // Death clears only the stored stacks; the status effect itself is not removed
                // here.
                SetStacks(p, 0);
            }
            catch (System.Exception e) { Safe.Log("TWDrain.OnDeath", e); }
        }
    }
}
