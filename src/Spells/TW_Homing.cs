/*
 * Steers a flying projectile toward a target character each physics step at a fixed turn rate
 * while keeping its speed. Once the projectile is close enough, the component forces the
 * projectile's own hit. Any exception stops the steering for good.
 */
using System;
using UnityEngine;

namespace TenthWorld.Spells
{
    /// <summary>Turns a flying projectile toward its target. Steers the velocity each
    /// physics frame and ends the projectile on contact so the vanilla splash and
    /// impact work.</summary>
    internal sealed class TW_Homing : MonoBehaviour
    {
        public Character Target;
        /// <summary>
        /// Radians per second, as RotateTowards takes it, so at a 0.02 s fixed step the projectile
        /// turns at most 0.28 rad per step.
        /// </summary>
        public float TurnRate = 14f;
        private Projectile _proj;
        private bool _done;

        private void Start() => _proj = GetComponent<Projectile>();

        private void FixedUpdate()
        {
            try
            {
                if (_done || _proj == null || Target == null || Target.IsDead()) return;
                Vector3 to = Target.GetCenterPoint() - transform.position;
                float dist = to.magnitude;
                Vector3 vel = _proj.m_vel;
                float speed = vel.magnitude;
                if (speed < 0.1f || dist < 0.001f) return;

                // Contact distance is the target radius plus 0.35 m. Setting _done first keeps
                // OnHit from firing twice.
                if (dist < Target.GetRadius() + 0.35f)
                {
                    _done = true;
                    Collider col = Target.GetComponentInChildren<Collider>();
                    _proj.OnHit(col, transform.position, false, -vel.normalized);
                    return;
                }

                Vector3 newDir = Vector3.RotateTowards(vel / speed, to / dist,
                    TurnRate * Time.fixedDeltaTime, 0f);
                _proj.m_vel = newDir * speed;
            }
            catch (Exception)
            {
                _done = true;
            }
        }
    }
}
