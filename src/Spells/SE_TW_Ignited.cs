/*
 * Burns its creature with fire: the pool set from Param is dealt in half-second ticks. Each hit
 * carries the stored attacker and is reduced by the target's own damage modifiers.
 */
using BepInEx.Configuration;
using TenthWorld.Core;
using TenthWorld.Spells;
using UnityEngine;
namespace TenthWorld.Spells
{
    /// <summary>Fire-wreathed.</summary>
    public class SE_TW_Ignited : SE_TW
    {
        private Character _attacker;
        private float _next, _remaining;

        public override void SetAttacker(Character attacker) => _attacker = attacker;
        protected override void OnLevelSet()
        {
            _remaining = Mathf.Max(0, Param);
            _next = 0f;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _next -= dt;

            if (_next > 0f || _remaining <= 0f || m_character == null || m_character.IsDead()) return;
            _next = 0.5f;
            // Spreads Param over the effect's lifetime: Param 20 with m_ttl 4 gives 2.5 per tick
            // over eight ticks, and the last tick is capped by what remains.
            float tick = Mathf.Min(_remaining, Param * 0.5f / Mathf.Max(0.5f, m_ttl));
            _remaining -= tick;
            HitData hit = new HitData { m_skill = Skills.SkillType.ElementalMagic, m_point = m_character.GetCenterPoint() };
            hit.m_damage.m_fire = tick;
            if (_attacker != null) hit.SetAttacker(_attacker);
            HitData.DamageModifier mod;
            hit.ApplyResistance(m_character.GetDamageModifiers(null), out mod);
            m_character.ApplyDamage(hit, false, true, mod);
        }
    }
}
