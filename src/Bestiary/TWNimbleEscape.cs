/*
 * Reacts through ITWHitLanded.OnHitLanded: after a melee hit that dealt damage, the owning goblin
 * rolls a configured chance to push itself horizontally away from its target. After a push it
 * waits 1.5 s before it can push again.
 */
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>Goblin: on a landed hit, sometimes kick back away from the target.</summary>
    public sealed class TWNimbleEscape : MonoBehaviour, ITWHitLanded
    {
        private Character _character;
        private float _cooldownUntil;

        private void Awake() { _character = GetComponent<Character>(); }

        void ITWHitLanded.OnHitLanded(Character target, HitData hit)
        {
            if (_character == null || target == null || hit == null || hit.m_ranged) return;
            if (_character.IsDead() || !_character.IsOwner()) return;
            if (Time.time < _cooldownUntil || hit.GetTotalDamage() <= 0f) return;
            // The chance is a 0..1 fraction; at 0.25, about a quarter of eligible hits trigger a
            // dash.
            if (Random.value > Cfg.GoblinDashChance.Value) return;
            // The cooldown starts only once a dash is certain, so failed rolls do not delay the
            // next one.
            _cooldownUntil = Time.time + 1.5f;

            Vector3 away = _character.transform.position - target.transform.position;
            away.y = 0f;
            // When the two stand at almost the same spot, the goblin backs off opposite to the way
            // it faces.
            if (away.sqrMagnitude < 0.01f) away = -_character.transform.forward;
            float mass = _character.m_body != null ? _character.m_body.mass : 10f;
            // The force scales with the body's mass, or 10 without one, and with twice the
            // configured metres.
            _character.ApplyPushback(away.normalized, 2f * Cfg.GoblinDashMeters.Value * mass);
        }
    }
}
