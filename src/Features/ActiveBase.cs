/*
 * Base for activatable abilities: it supplies the name and description text, a lazily loaded icon,
 * a throttled uses string and a cooldown. Subclasses call Begin first, run their own checks and
 * spending, and call Cool only once the ability has fired.
 */
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    /// <summary>Shared cooldown bookkeeping for combat abilities.</summary>
    internal abstract class ActiveBase : IActiveFeature
    {
        /// <summary>
        /// Cooldown end in scaled game time (Time.time), while the icon retry and the text throttle
        /// run on unscaled time.
        /// </summary>
        protected float CdUntil;
        private Sprite _icon;
        private float _textAt;
        private string _text = "";
        private string[] _iconNames;
        private float _iconRetryAt;

        public abstract string Id { get; }
        public abstract FeatureKey Key { get; }
        protected abstract string[] IconNames { get; }

        public virtual string FeatureId => Id;
        public virtual string Name => FeatureText.NameOf(FeatureId) ?? FeatureId;
        public virtual string Description => FeatureText.TextOf(FeatureId) ?? "";
        public Sprite Icon
        {
            get
            {
                if (_icon != null) return _icon;
                float now = Time.unscaledTime;
                // After a failed lookup, the icon is retried at most every 5 seconds instead of on
                // every read.
                if (now < _iconRetryAt) return null;
                // The name array is read once and kept, so later changes in an IconNames override
                // do not affect the icon.
                if (_iconNames == null) _iconNames = IconNames;
                _icon = FeatureIcons.First(_iconNames);
                if (_icon == null) _iconRetryAt = now + 5f;   // prefab may load later
                return _icon;
            }
        }
        public virtual float CooldownLeft => Mathf.Max(0f, CdUntil - Time.time);
        public string UsesText
        {
            get
            {
                float now = Time.unscaledTime;
                // Recomputed at most every 0.25 s; an exception in ComputeUses yields empty text
                // instead of propagating.
                if (now >= _textAt) { _textAt = now + 0.25f; try { _text = ComputeUses() ?? ""; } catch { _text = ""; } }
                return _text;
            }
        }
        protected virtual string ComputeUses() => "";
        public virtual bool IsOn => false;

        public abstract bool TryActivate(Player p, out string failReason);

        protected bool Begin(Player p, out string fail)
        {
            fail = null;
            // These refusals set fail to an empty string, unlike success, which leaves it null.
            if (p == null || p != Player.m_localPlayer || p.IsDead()) { fail = ""; return false; }
            if (Downed.IsDowned(p)) { fail = "You are downed."; return false; }
            if (FeatureState.R == null) { fail = "Finish creating your character first."; return false; }
            // A 0.05 s tolerance lets an ability fire when only a sliver of cooldown remains.
            if (CooldownLeft > 0.05f) { fail = ""; return false; }
            return true;
        }

        /// <summary>
        /// Formats remaining uses over the maximum, for example "2/3".
        /// </summary>
        protected static string Frac(string id, int max) => $"{CharacterApi.FeatureUsesLeft(id, max)}/{max}";
        protected void Cool(float seconds) => CdUntil = Time.time + seconds;
        /// <summary>
        /// Short cooldown most abilities apply after they succeed.
        /// </summary>
        protected const float Anti = 0.8f;
    }
}
