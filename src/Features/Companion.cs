using System;
using System.Collections.Generic;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    /// <summary>
    /// Find Steed: the tameable creature under the crosshair is dominated with the game's own Tameable.Tame().
    /// </summary>
    internal static class Companion
    {
        // ZDO markers
        public const string Mark = "TWF_cmp";
        /// <summary>
        /// A one-use feature counter: it is spent when the companion dies, and while it is at 0 no
        /// new bond can be made.
        /// </summary>
        public const string LostKey = "companion_lost";
        public const string RpcLost = "TWF_CompLost";
        public const string BaseHpKey = "TWF_cmp_hp0";  // health before the bond's multiplier

        /// <summary>
        /// The companion adopted by the last Tick or bond; it can be null even when a marked tame
        /// exists.
        /// </summary>
        private static Character _current;
        private static float _nextScan;

        /// <summary>Only a living, untamed, tameable creature that is not a player or a boss and carries no bond.</summary>
        private static bool CanBond(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c.IsBoss() || c.IsTamed())
            {
                return false;
            }
            if (c.GetComponent<Tameable>() == null || c.GetComponent<MonsterAI>() == null
                || c.m_nview == null || !c.m_nview.IsValid())
            {
                return false;
            }
            // Release writes an empty mark, so a released creature can be bonded again.
            return string.IsNullOrEmpty(c.m_nview.GetZDO().GetString(Mark, ""));
        }

        /// <summary>Bonds the tameable creature under the crosshair, unless a companion was lost since the last long rest.</summary>
        public static bool Bond(Player p, out string fail)
        {
            fail = null;
            if (CharacterApi.FeatureUsesLeft(LostKey, 1) <= 0)
            {
                fail = "Your companion fell. You cannot bond another until you take a long rest.";
                return false;
            }
            float range = FeatureCfg.CompanionRange.Value;
            Character target = Targeting.UnderCrosshair(p, range, CanBond, 9f);
            if (target == null)
            {
                fail = "No tameable creature under your crosshair within " + Mathf.RoundToInt(range) + " m.";
                return false;
            }
            return BondTo(p, target, out fail);
        }

        /// <summary>
        /// Tames the target, scales its health by the player's level and marks it as this player's companion.
        /// </summary>
        internal static bool BondTo(Player p, Character target, out string fail)
        {
            fail = null;
            Tameable tame = target.GetComponent<Tameable>();
            if (tame == null || target.GetComponent<MonsterAI>() == null)
            {
                fail = "The creature will not be tamed.";
                return false;
            }
            ZNetView nv = target.m_nview;
            // Ownership is claimed first, so the tame state the game writes into the ZDO persists.
            nv.ClaimOwnership();
            tame.Tame();
            // Tame() can leave the creature untamed, so the result is checked instead of assumed.
            if (!target.IsTamed())
            {
                fail = "The creature will not be tamed.";
                return false;
            }
            // Other companions are released before this one is marked, so the scan never sees two.
            ReleaseAllExcept(p, target);
            ZDO z = nv.GetZDO();
            // Boost the companion by the player's level, measured off its own starting health
            // (kept in the ZDO so re-bonding does not compound the factor).
            float curMax = target.GetMaxHealth();
            // Example: base 100, 0.1 per level, level 5 gives factor 1.5 and max 150. A creature
            // at 80 of 100 ends at 130. Re-bonding at level 6 gives 160 measured from the stored
            // 100, not 240 from 150.
            float baseHp = z.GetFloat(BaseHpKey, 0f);
            if (baseHp <= 0f)
            {
                baseHp = curMax;
                z.Set(BaseHpKey, baseHp);
            }
            float factor = 1f + FeatureCfg.CompanionHpPerLevel.Value * FeatureState.Level;
            float boosted = baseHp * factor;
            float hp = target.GetHealth();
            target.SetMaxHealth(boosted);
            // The clamp keeps at least 1 health, so the bond can never kill the creature.
            target.SetHealth(Mathf.Clamp(hp + (boosted - curMax), 1f, boosted));  // keep the damage already taken
            // Ownership is recorded and later matched by player name alone.
            z.Set(Mark, p.GetPlayerName());
            Feed(target);
            tame.Command(p, false);           // start in follow mode
            _current = target;
            SpellBridge.FxOneShot("fx_creature_tamed", target.GetCenterPoint(), Vector3.up, 1f);
            FeatureUi.Toast(target.GetHoverName() + " is your companion");
            return true;
        }

        /// <summary>One companion at a time: any other tame carrying this player's mark is released.</summary>
        private static void ReleaseAllExcept(Player p, Character keep)
        {
            string mine = p.GetPlayerName();
            List<Character> all = Character.GetAllCharacters();
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Character c = all[i];
                if (c == null || c == keep || c.m_nview == null || !c.m_nview.IsValid())
                {
                    continue;
                }
                if (c.m_nview.GetZDO().GetString(Mark, "") != mine)
                {
                    continue;
                }
                Release(c);
            }
            if (_current != null && _current != keep)
            {
                _current = null;
            }
        }

        /// <summary>
        /// Claims the creature, clears the mark, restores its base health, stops it following and untames it.
        /// </summary>
        internal static void Release(Character c)
        {
            try
            {
                ZNetView nv = c.m_nview;
                // Clearing the mark first also makes the bond scans skip this creature from now
                // on.
                nv.ClaimOwnership();    // SetTamed writes through the view, only an owner's write sticks
                ZDO z = nv.GetZDO();
                z.Set(Mark, "");
                RestoreBaseHealth(c, z);
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetFollowTarget(null);
                }
                // The follow target is cleared in both the AI and the ZDO.
                nv.GetZDO().Set(ZDOVars.s_follow, "");
                c.SetTamed(false);
                TWLog.Debug("[Features] released companion " + Utils.GetPrefabName(c.gameObject));
            }
            catch (Exception e)
            {
                TWLog.Debug("[Features] releasing a companion failed: " + e.Message);
            }
        }

        /// <summary>Give the health the bond's multiplier added back, keeping the damage already taken.</summary>
        private static void RestoreBaseHealth(Character c, ZDO z)
        {
            float baseHp = z.GetFloat(BaseHpKey, 0f);
            if (baseHp <= 0f)
            {
                return;
            }
            // The stored base is cleared even for a dead creature, so a later bond measures from
            // its health at that time.
            z.Set(BaseHpKey, 0f);
            if (c.IsDead())
            {
                return;
            }
            float max = c.GetMaxHealth();
            // The health fraction is kept rather than the absolute damage. For example, 120 of 150
            // becomes 80 of 100, never below 1.
            float keep = max > 0f ? Mathf.Clamp01(c.GetHealth() / max) : 1f;
            c.SetMaxHealth(baseHp);
            c.SetHealth(Mathf.Clamp(keep * baseHp, 1f, baseHp));
        }

        /// <summary>Reset the tame's last-feeding time to now.</summary>
        private static void Feed(Character c)
        {
            try
            {
                ZNetView nv = c.m_nview;
                if (nv == null || !nv.IsValid() || ZNet.instance == null)
                {
                    return;
                }
                nv.ClaimOwnership();
                // The feeding time is stored as network-time ticks.
                nv.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            }
            catch (Exception e)
            {
                TWLog.Debug("[Features] feeding the companion failed: " + e.Message);
            }
        }

        /// <summary>A long rest feeds the companion.</summary>
        public static void OnLongRest()
        {
            // Feeds every living tame carrying the local player's mark, not only the tracked one.
            Player local = Player.m_localPlayer;
            if (local == null || !FeatureState.Companion)
            {
                return;
            }
            string mine = local.GetPlayerName();
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid())
                {
                    continue;
                }
                if (c.m_nview.GetZDO().GetString(Mark, "") != mine)
                {
                    continue;
                }
                Feed(c);
            }
        }

        /// <summary>Track the bonded tame, release duplicates, and release it when the feature is off.</summary>
        public static void Tick(Player p)
        {
            if (Time.time < _nextScan)
            {
                return;
            }
            // Scans at most once every 2 seconds.
            _nextScan = Time.time + 2f;
            string mine = p.GetPlayerName();
            Character mark = null;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid())
                {
                    continue;
                }
                if (c.m_nview.GetZDO().GetString(Mark, "") != mine)
                {
                    continue;
                }
                // The tracked companion is preferred as the keeper; otherwise the first marked
                // creature found is kept. Later extras are released.
                if (mark == null || c == _current)
                {
                    if (mark != null)
                    {
                        Release(mark);
                    }
                    mark = c;
                    continue;
                }
                if (c == mark || c == _current)
                {
                    continue;
                }
                Release(c);
            }
            // With the feature off, even the kept companion is released.
            if (!FeatureState.Companion)
            {
                if (mark != null)
                {
                    Release(mark);
                }
                _current = null;
                return;
            }
            _current = mark;
        }

        /// <summary>Forget the current companion, so the next Tick re-adopts from ZDO and releases dupes.</summary>
        public static void ForgetCurrent() { _current = null; }

        /// <summary>
        /// Shows "lost" while the death lockout holds, "-" with no living companion, otherwise the
        /// creature's name.
        /// </summary>
        public static string StatusText()
        {
            if (CharacterApi.FeatureUsesLeft(LostKey, 1) <= 0)
            {
                return "lost";
            }
            if (_current == null || _current.IsDead())
            {
                return "-";
            }
            return _current.GetHoverName();
        }

        /// <summary>Every client reports the same death; the client carrying the bond claims it and writes it off.</summary>
        public static void OnDied(Character c, HitData last)
        {
            try
            {
                if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                {
                    return;
                }
                string owner = c.m_nview.GetZDO().GetString(Mark, "");
                if (string.IsNullOrEmpty(owner))
                {
                    return;
                }
                Player local = Player.m_localPlayer;
                // The owner's own client writes the loss directly; every other client forwards it
                // by name.
                if (local != null && local.GetPlayerName() == owner)
                {
                    MarkLost();
                    return;
                }
                if (ZRoutedRpc.instance != null)
                {
                    // Target 0 routes the message to every peer; each peer checks the name itself.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcLost, owner);
                }
            }
            catch (Exception e)
            {
                TWLog.Debug("[Features] companion death report failed: " + e.Message);
            }
        }

        public static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.Register<string>(RpcLost, RPC_Lost);
        }

        private static void RPC_Lost(long sender, string playerName)
        {
            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerName() == playerName)
            {
                MarkLost();
            }
        }

        private static void MarkLost()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }
            // The counter holds one use, so the repeated reports from several clients spend it,
            // and show the toast, only once.
            if (CharacterApi.TrySpendFeature(LostKey, 1))
            {
                FeatureUi.Toast("Your companion has fallen. You cannot bond another until you take a long rest.");
            }
            _current = null;
        }
    }
}
