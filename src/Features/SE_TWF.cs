/*
 * A status effect that stores an integer Param from the item level. A positive skill level
 * replaces the duration, End finishes it early, and its tooltip is m_tooltip unchanged.
 */
using UnityEngine;

namespace TenthWorld.Features {
    public class SE_TWF : StatusEffect {
        public int Param;
        protected bool _dead;

        public override void SetLevel(int itemLevel, float skillLevel) {
            Param = itemLevel;
            if (skillLevel > 0f) m_ttl = skillLevel;
        }

        public void End() { _dead = true; }
        public override bool IsDone() { return _dead || base.IsDone(); }
        public override string GetTooltipString() { return m_tooltip; }
    }
}
