/*
 * On the owning client, periodically applies the charmed status to the dryad's current AI target
 * when that target is a living player within the configured range and in line of sight. While no
 * charm lands, the checks repeat every second; only a successful charm pushes the next attempt out
 * by the configured interval.
 */
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>Dryad: periodically charms the nearby player it sees as its current target.</summary>
    public sealed class TWDryadCharm : MonoBehaviour
    {
        private Character _character;
        private ZNetView _nview;
        private BaseAI _ai;
        private float _timer;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _timer = Random.Range(3f, 6f);
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _character == null || _character.IsDead()) return;
            if (TenthWorld.Spells.SpellStatus.IsDisabled(_character)) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // One-second retry by default; replaced below only when a charm lands, so failed
            // checks retry quickly.
            _timer = 1f;
            try
            {
                var target = _ai != null ? _ai.GetTargetCreature() : null;
                // Non-player targets such as other creatures are never charmed.
                if (target == null || !target.IsPlayer() || target.IsDead()) return;
                float r = Cfg.CharmRange.Value;
                if ((target.transform.position - transform.position).sqrMagnitude > r * r) return;
                // _ai is non-null here, because a non-null target can only have come from it.
                if (!_ai.CanSeeTarget(target)) return; // line of sight only
                // The duration goes in as skillLevel, which SE_TW_Charmed.SetLevel turns into its
                // time-to-live when positive.
                target.GetSEMan().AddStatusEffect(TWStatus.CharmedHash, true, 0, Cfg.CharmSeconds.Value, (short)(-1));
                _timer = Mathf.Max(1f, Cfg.CharmInterval.Value);
            }
            catch (System.Exception e) { Safe.Log("TWDryadCharm", e); }
        }
    }
}
