/*
 * A creature component that, on the owning client, periodically gives the rally status to every
 * living non-player character of its own group within a configured radius, for a configured number
 * of seconds. Update counts a timer down and rallies only while the creature's AI has a target,
 * rechecking every 1.5 s otherwise. The captain matches its own group and range, so it rallies
 * itself as well.
 */
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>Captain: periodically rallies nearby allied creatures with a "+damage" status.</summary>
    public sealed class TWCaptainRally : MonoBehaviour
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
            _timer = Random.Range(2f, 5f); // decouple creatures that spawned together
        }

        private void Update()
        {
            // Only the ZNetView owner runs the timer, so each captain rallies from one client
            // rather than once per connected client.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _character == null || _character.IsDead()) return;
            if (TenthWorld.Spells.SpellStatus.IsDisabled(_character)) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            if (_ai == null || _ai.GetTargetCreature() == null) { _timer = 1.5f; return; }
            // The interval is floored at one second so a zero or negative setting cannot rally
            // every frame.
            _timer = Mathf.Max(1f, Cfg.RallyInterval.Value);
            try { Rally(); } catch (System.Exception e) { Safe.Log("TWCaptainRally.Rally", e); }
        }

        private void Rally()
        {
            float r = Cfg.RallyRadius.Value;
            float sec = Cfg.RallySeconds.Value;
            string group = _character.m_group;
            Vector3 pos = transform.position;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.m_group != group) continue;
                // Squared distances avoid a square root: with r = 10, any sqrMagnitude up to 100
                // is in range.
                if ((c.transform.position - pos).sqrMagnitude > r * r) continue;
                // The duration travels as the skillLevel argument, which SE_TW_Rally.SetLevel
                // copies into its time-to-live when positive; a non-positive setting leaves the
                // registered 8 s.
                c.GetSEMan().AddStatusEffect(TWStatus.RallyHash, true, 0, sec, (short)(-1));
            }
        }
    }
}
