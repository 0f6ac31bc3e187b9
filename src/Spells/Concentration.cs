/*
 * Holds the one spell the local player is concentrating on as static state: its id, nonce, cast
 * context and expiry time. Begin replaces any running spell. End tears down the effects, zones and
 * summons tied to the nonce. Update and OnLocalDamage decide when End runs. Nonces come from
 * NewNonce, whose range never yields the zero that marks an empty slot.
 */
using System;
using TenthWorld.Core;
using UnityEngine;
namespace TenthWorld.Spells
{
    /// <summary>The single concentration slot. Ending it ends every effect, zone and
    /// summon bound to the spell's nonce.</summary>
    internal static class Concentration
    {
        public static string SpellId;
        public static int Nonce;
        public static CastCtx Ctx;
        public static float Until;

        public static bool Active => SpellId != null;

        public static int NewNonce()
        {
            // The upper bound is exclusive, so nonces lie in 1000..1073741823. The lock guards the
            // shared System.Random, which is not thread-safe.
            lock (Rng) return Rng.Next(1000, 1073741824);
        }

        public static void Begin(CastCtx c)
        {
            if (Active) End(null);
            SpellId = c.S.Id;
            Nonce = c.Nonce;
            Ctx = c;
            // Duration is floored at one second, so a 0.3 s duration still runs until 1 s from
            // now.
            Until = Time.time + Mathf.Max(1f, c.Duration);
        }

        /// <summary>Moves a running concentration onto another nonce.</summary>
        public static void Rebind(int nonce)
        {
            Nonce = nonce;
            // The context is updated too, so anything reading Ctx.Nonce agrees with the slot.
            if (Ctx != null) Ctx.Nonce = nonce;
        }

        public static void End(string message)
        {
            if (!Active) return;
            string spellId = SpellId;
            int nonce = Nonce;
            // Fields are cleared before teardown, so a nested End call made while effects end
            // returns at the Active check.
            SpellId = null;
            Ctx = null;
            Nonce = 0;
            try
            {
                SpellFx.EndNonce(nonce, Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
                SpellZones.EndNonce(nonce);
                SpellSummons.UnsummonNonce(nonce);
                if (spellId == "hunters_mark")
                {
                    SpellRuntime.MarkTarget = ZDOID.None;
                    SpellRuntime.MarkUntil = 0f;
                }
                if (!string.IsNullOrEmpty(message))
                {
                    SpellDef def = SpellEngine.Get(spellId);
                    // With the message "Concentration broken." and a known spell named Bless, this
                    // shows "Concentration broken: Bless". In any other case the message is shown
                    // unchanged.
                    SpellEngine.Notify(def != null && message.EndsWith(".")
                        ? message.TrimEnd('.') + ": " + def.Name
                        : message);
                }
            }
            catch (Exception e) { TWLog.Debug("[Spells] ending concentration failed: " + e.Message); }
        }

        /// <summary>
        /// Empties the slot without ending the effects, zones or summons bound to the nonce, unlike
        /// End.
        /// </summary>
        public static void Clear()
        {
            SpellId = null;
            Ctx = null;
            Nonce = 0;
        }

        /// <summary>Damage against the local player breaks concentration unless the
        /// CON-based save passes.</summary>
        public static void OnLocalDamage(Player p, float damage)
        {
            if (!Active || p == null || damage <= 0f) return;
            try
            {
                CharacterRecord rec = CharacterApi.Local;
                if (rec == null) return;
                float max = Mathf.Max(1f, p.GetMaxHealth());
                // With defaults, 0.5 + 0.05 × (CON mod 2 + proficiency 2) − 30 damage / 100 max HP
                // = 0.4, which survives the 0.1..0.95 clamp, so the roll breaks concentration 60%
                // of the time.
                float chance = SpellCfg.ConcBase.Value
                    + SpellCfg.ConcPerPoint.Value * (CharacterApi.Mod(rec, Stat.CON) + CharacterApi.ProficiencyBonus(rec.Level))
                    - damage / max;
                chance = Mathf.Clamp(chance, SpellCfg.ConcMin.Value, SpellCfg.ConcMax.Value);
                if (UnityEngine.Random.value > chance) End("Concentration broken.");
            }
            catch (Exception e) { TWLog.Debug("[Spells] concentration check failed: " + e.Message); }
        }

        public static void Update()
        {
            if (!Active) return;
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) { End(null); return; }
            if (UnityEngine.Time.time > Until) End(null);
        }

        private static readonly System.Random Rng = new System.Random();
    }
}
