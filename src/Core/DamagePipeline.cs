/*
 * Keeps three sorted handler lists fed by Harmony prefixes. Character.Damage runs outgoing
 * handlers when the local player attacks, and RPC_Damage runs incoming handlers on the owning
 * client after early-exit checks. ApplyDamage runs final handlers over a computed total and
 * rescales the hit to match, and OnDeath raises OnCharacterDied for owned non-player characters.
 * Each registration rebuilds its list sorted by order, then by registration sequence. The Has
 * flags let each prefix return before any work when its stage is empty.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TenthWorld.Core
{
    /// <summary>
    /// Ordered damage hooks. Outgoing handlers see hits dealt by the local player,
    /// incoming handlers see hits on characters this client owns, final handlers
    /// may change the total damage just before it is applied. A handler that
    /// throws is logged and skipped; the others still run.
    /// </summary>
    public static class DamagePipeline
    {
        /// <summary>
        /// Outgoing and incoming handlers change the hit in place, for example through Scale. Only
        /// final handlers return a new number, through the ref total.
        /// </summary>
        public delegate void Outgoing(Player attacker, Character target, HitData hit);
        public delegate void Incoming(Character target, HitData hit);
        public delegate void Final(Character target, HitData hit, ref float totalDamage);

        /// <summary>
        /// One registration: Order sorts, Seq breaks ties between equal orders, and Errors counts
        /// this handler's throws for the logging limit in Report.
        /// </summary>
        private sealed class Entry<T> where T : class
        {
            public int Order;
            public int Seq;
            public string Name;
            public T Handler;
            public int Errors;
        }

        /// <summary>
        /// Taken only by Add. The Run methods read the array fields without locking.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Shared by all three lists, so sequence numbers are unique across stages, not per list.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// Arrays are replaced whole, never edited in place, so a Run already looping keeps the
        /// array it started with.
        /// </summary>
        private static Entry<Outgoing>[] _outgoing = new Entry<Outgoing>[0];
        private static Entry<Incoming>[] _incoming = new Entry<Incoming>[0];
        private static Entry<Final>[] _final = new Entry<Final>[0];

        /// <summary>
        /// Raised by the OnDeath prefix through RaiseDied.
        /// </summary>
        public static event Action<Character, HitData> OnCharacterDied;

        public static void AddOutgoing(int order, string name, Outgoing handler)
        {
            Add(ref _outgoing, order, name, handler);
        }

        public static void AddIncoming(int order, string name, Incoming handler)
        {
            Add(ref _incoming, order, name, handler);
        }

        public static void AddFinal(int order, string name, Final handler)
        {
            Add(ref _final, order, name, handler);
        }

        /// <summary>
        /// Copies the current array, appends the new entry, sorts and assigns a new array. Example:
        /// A (order 10), B (0) and C (10), registered in that order, run as B, A, C. A null handler
        /// is ignored and a null name becomes '?'.
        /// </summary>
        private static void Add<T>(ref Entry<T>[] list, int order, string name, T handler) where T : class
        {
            if (handler == null) return;
            lock (Lock)
            {
                var l = new List<Entry<T>>(list)
                {
                    new Entry<T> { Order = order, Seq = _seq++, Name = name ?? "?", Handler = handler }
                };
                // Seq is compared when orders tie because List.Sort is not stable. Without it,
                // equal-order handlers could swap places on each rebuild.
                l.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Seq.CompareTo(b.Seq));
                list = l.ToArray();
            }
        }

        /// <summary>
        /// Helper for handlers that passes one factor to every damage type of the hit, such as 1.1
        /// for +10%.
        /// </summary>
        public static void Scale(HitData hit, float factor)
        {
            hit.m_damage.Modify(factor);
        }

        internal static bool HasOutgoing { get { return _outgoing.Length > 0; } }
        internal static bool HasIncoming { get { return _incoming.Length > 0; } }
        internal static bool HasFinal { get { return _final.Length > 0; } }

        internal static void RunOutgoing(Player attacker, Character target, HitData hit)
        {
            foreach (Entry<Outgoing> e in _outgoing)
            {
                try { e.Handler(attacker, target, hit); }
                catch (Exception ex) { Report(e.Name, "outgoing", ref e.Errors, ex); }
            }
        }

        internal static void RunIncoming(Character target, HitData hit)
        {
            foreach (Entry<Incoming> e in _incoming)
            {
                try { e.Handler(target, hit); }
                catch (Exception ex) { Report(e.Name, "incoming", ref e.Errors, ex); }
            }
        }

        /// <summary>
        /// Threads total through the handlers in order, each seeing the previous result. Example:
        /// 100, then a handler halving it, then one adding 10, returns 60. Changes a handler made
        /// to total before throwing are kept.
        /// </summary>
        internal static float RunFinal(Character target, HitData hit, float total)
        {
            foreach (Entry<Final> e in _final)
            {
                try { e.Handler(target, hit, ref total); }
                catch (Exception ex) { Report(e.Name, "final", ref e.Errors, ex); }
            }
            return total;
        }

        internal static void RaiseDied(Character c, HitData lastHit)
        {
            // Copied to a local so the null check and the loop use the same delegate.
            Action<Character, HitData> handlers = OnCharacterDied;
            if (handlers == null) return;
            // Each subscriber is called separately, so one that throws does not stop the rest.
            foreach (Action<Character, HitData> h in handlers.GetInvocationList())
            {
                try { h(c, lastHit); }
                catch (Exception e) { TWLog.Error("[Damage] OnCharacterDied subscriber threw: " + e); }
            }
        }

        /// <summary>
        /// Raises the entry's own counter through ref and logs the first three failures, then only
        /// every 500th. Errors 1, 2, 3, 500 and 1000 are logged, and the rest are silent.
        /// </summary>
        private static void Report(string name, string stage, ref int errors, Exception ex)
        {
            errors++;
            if (errors <= 3 || errors % 500 == 0)
                TWLog.Error(string.Format("[Damage] {0} handler '{1}' threw (#{2}): {3}", stage, name, errors, ex));
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class Patch_Character_Damage
    {
        /// <summary>
        /// Runs before Character.Damage. Only hits whose attacker is the local player reach
        /// outgoing handlers, so hits by other players or creatures are left alone.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || !DamagePipeline.HasOutgoing) return;
                Player p = Player.m_localPlayer;
                if (p == null || !hit.HaveAttacker()) return;
                if (hit.GetAttacker() != p) return;
                DamagePipeline.RunOutgoing(p, __instance, hit);
            }
            catch (Exception e) { TWLog.Error("[Damage] outgoing prefix failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Patch_Character_RPC_Damage
    {
        /// <summary>
        /// Skips hits treated as not landing on this client. These are hits on a debug-flying
        /// target or one this client does not own, and on a target that is dead, at zero health,
        /// teleporting or in a cutscene. It also skips a dodgeable hit during dodge invincibility,
        /// a hit whose attacker is set but not found, and player-on-player damage with PvP off and
        /// m_ignorePVP unset.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || !DamagePipeline.HasIncoming) return;
                if (__instance.IsDebugFlying()) return;
                ZNetView nview = __instance.m_nview;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                if (__instance.GetHealth() <= 0f || __instance.IsDead() || __instance.IsTeleporting() || __instance.InCutscene()) return;
                if (hit.m_dodgeable && __instance.IsDodgeInvincible()) return;
                Character attacker = hit.GetAttacker();
                if (hit.HaveAttacker() && attacker == null) return;
                if (__instance.IsPlayer() && !__instance.IsPVPEnabled() && attacker != null && attacker.IsPlayer() && !hit.m_ignorePVP) return;
                DamagePipeline.RunIncoming(__instance, hit);
            }
            catch (Exception e) { TWLog.Error("[Damage] incoming prefix failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Patch_Character_ApplyDamage_Final
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Downed characters are skipped before any other check.
                if (hit == null || !DamagePipeline.HasFinal || Downed.IsDowned(__instance)) return;
                if (__instance.IsDebugFlying() || __instance.IsDead() || __instance.IsTeleporting() || __instance.InCutscene() || CinematicsManager.IsPlaying()) return;
                // Only the damage types can be rescaled, so the total is split into a scalable
                // part and a fixed extra. For players the typed damage is weighted by the local
                // damage-taken rate, while m_damage and m_nonPlayer are not.
                float rate = __instance.IsPlayer() ? Game.m_localDamgeTakenRate : 1f;
                HitData.DamageTypes d = hit.m_damage;
                float typed = d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe
                    + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
                // Damage the hit's GetTotalDamage counts beyond its damage types. It is given to
                // handlers but never rescaled.
                float extra = hit.GetTotalDamage() - d.GetTotalDamage();
                float scalable = d.m_damage + d.m_nonPlayer + typed * rate;
                float total = scalable + extra;
                if (total <= 0f) return;
                float result = DamagePipeline.RunFinal(__instance, hit, total);
                // An unchanged total leaves the hit untouched, so no factor near 1 is applied.
                if (Mathf.Approximately(result, total)) return;
                if (result < 0f) result = 0f;
                // With nothing scalable there is nothing to divide by, so the handler result is
                // dropped.
                if (scalable <= 0f) return;
                // Example: scalable 80, extra 20, total 100. If handlers return 60, the factor is
                // (60 - 20) / 80 = 0.5, giving 40 + 20. If they return 10, the factor is 0 and the
                // extra 20 still applies. Since the rate is a plain factor, scaling raw values
                // scales typed damage x rate by the same ratio.
                hit.m_damage.Modify(Mathf.Max(0f, result - extra) / scalable);
            }
            catch (Exception e) { TWLog.Error("[Damage] final prefix failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Patch_Character_OnDeath
    {
        /// <summary>
        /// Players are excluded, and the event is raised only on the client that owns the
        /// character. It passes the character's last recorded hit.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return;
                ZNetView nview = __instance.m_nview;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                DamagePipeline.RaiseDied(__instance, __instance.m_lastHit);
            }
            catch (Exception e) { TWLog.Error("[Damage] death prefix failed: " + e); }
        }
    }
}
