/*
 * Turns a local player's zero-health death into a timed downed state that allies can end by
 * reviving them. Init binds the settings and creates a persistent runner, which calls Tick every
 * frame. When health hits zero, the CheckDeath prefix calls InterceptDeath. That starts the clock
 * and sets shared ZDO flags that every client reads through IsDowned. The Harmony patches use
 * IsDowned to block input, damage, items and rests, and to turn interaction with a downed ally
 * into throttled hold RPCs. Only the downed player's own client handles those RPCs. It either
 * revives the player or, once the clock runs out, runs vanilla OnDeath.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TenthWorld.Core
{
    /// <summary>
    /// Synchronised last-stand: intercept the zero-health death transition before
    /// Character.OnDeath, freeze generic input, keep the corpse as a revive host.
    /// </summary>
    public static class Downed
    {
        /// <summary>
        /// ZDO bool shared with every client; IsDowned reads it, so all patches on every machine
        /// follow this one flag.
        /// </summary>
        internal const string DownKey = "TWF_downed";
        /// <summary>
        /// Remaining bleed-out seconds, copied into the ZDO so other clients can show a countdown
        /// in hover text; the real clock lives only on the downed client.
        /// </summary>
        internal const string LeftKey = "TWF_downed_left";
        internal const string ReviveRpc = "TWF_Revive";
        internal const string HoldRpc = "TWF_ReviveHold";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Seconds;
        internal static ConfigEntry<float> HoldSeconds;
        internal static ConfigEntry<float> InteractRange;
        internal static ConfigEntry<float> ReviveHealth;

        /// <summary>
        /// Clock for the local player only, paired with _player; it is replaced rather than reused
        /// whenever a new downed period starts or the local player changes.
        /// </summary>
        private static DownedClock _clock = new DownedClock();
        private static Player _player;
        private static readonly ReviveHold Hold = new ReviveHold();
        /// <summary>
        /// Next Time.time at which Tick may sync LeftKey or show the countdown message; zero means
        /// the next Tick does both at once.
        /// </summary>
        private static float _syncAt, _messageAt;

        /// <summary>
        /// The runner object survives scene loads, so Tick keeps running every frame through the
        /// downed state.
        /// </summary>
        internal static void Init()
        {
            Enabled = TWConfig.Bind("Downed", "Enabled", true, "Go down at zero health before vanilla death.");
            Seconds = TWConfig.Bind("Downed", "BleedoutSeconds", 30f, "Seconds allies have to revive you.",
                new AcceptableValueRange<float>(1f, 300f));
            HoldSeconds = TWConfig.Bind("Downed", "ReviveHoldSeconds", 3f,
                "Continuous interact hold needed to revive an ally.",
                new AcceptableValueRange<float>(0.5f, 30f));
            InteractRange = TWConfig.Bind("Downed", "InteractRange", 3f,
                "Maximum interact revive distance.",
                new AcceptableValueRange<float>(1f, 10f));
            ReviveHealth = TWConfig.Bind("Downed", "ReviveHealthFraction", .25f,
                "Maximum-health fraction restored by a revive.",
                new AcceptableValueRange<float>(.01f, 1f));
            var runner = new GameObject("TWF_DownedRunner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<DownedRunner>();
        }

        public static bool IsDowned(Character target)
        {
            // Null-conditional access makes a null target count as not downed.
            ZNetView nview = target?.m_nview;
            // Only Players can be downed; a missing or invalid view also reads as not downed.
            return target is Player && nview != null && nview.IsValid() &&
                   nview.GetZDO().GetBool(DownKey);
        }

        /// <summary>
        /// Runs from the Player.Awake postfix for every player instance, so each copy of a player
        /// on each client gets both handlers; ValidHelper then lets only the owning client of the
        /// downed player act.
        /// </summary>
        internal static void Register(Player player)
        {
            ZNetView nv = player.m_nview;
            if (nv == null || !nv.IsValid()) return;
            // Instant revive path used by TryRevive; it accepts helpers up to 50 units away and
            // does not go through the hold accumulator.
            nv.Register<ZDOID>(ReviveRpc, (sender, id) =>
            {
                Player h;
                if (ValidHelper(player, sender, id, 50f, out h)) ReviveOwned(player);
            });
            // Each hold pulse adds elapsed time to Hold; the revive fires once the total reaches
            // HoldSeconds, checked against InteractRange rather than the 50-unit limit.
            nv.Register<ZDOID>(HoldRpc, (sender, id) =>
            {
                Player h;
                if (!ValidHelper(player, sender, id, InteractRange.Value, out h))
                {
                    return;
                }
                if (Hold.Pulse(Time.timeAsDouble, HoldSeconds.Value)) ReviveOwned(player);
            });
        }

        /// <summary>
        /// Resolves the helper from the ZDOID sent in the RPC, then requires that the RPC sender
        /// owns that helper's ZDO, so a client can only claim to be a helper it controls. The
        /// target must be the local, owning, downed player; the helper must be a different, living,
        /// non-downed, non-enemy player within range.
        /// </summary>
        static bool ValidHelper(Player target, long sender, ZDOID id, float range,
            out Player helper)
        {
            helper = ZNetScene.instance?.FindInstance(id)?.GetComponent<Player>();
            return target == Player.m_localPlayer && target.m_nview.IsOwner() &&
                   IsDowned(target) && helper != null && helper != target &&
                   !helper.IsDead() && !IsDowned(helper) &&
                   helper.m_nview != null && helper.m_nview.IsValid() &&
                   helper.m_nview.GetZDO().GetOwner() == sender &&
                   !BaseAI.IsEnemy(helper, target) &&
                   Vector3.Distance(helper.transform.position, target.transform.position) <= range;
        }

        /// <summary>
        /// Client-side precheck that mirrors ValidHelper's checks before sending. True means the
        /// RPC was sent, not that the revive happened; the owner decides that.
        /// </summary>
        public static bool TryRevive(Character target)
        {
            if (!IsDowned(target)) return false;
            Player local = Player.m_localPlayer;
            if (local == null || local == target || local.IsDead() || IsDowned(local) ||
                BaseAI.IsEnemy(local, target) ||
                Vector3.Distance(local.transform.position, target.transform.position) > 50f)
                return false;
            target.m_nview.InvokeRPC(ReviveRpc, local.GetZDOID());
            return true;
        }

        /// <summary>
        /// Returns true to suppress vanilla death. A player who is already downed keeps returning
        /// true, so repeated zero-health checks never fall through to OnDeath.
        /// </summary>
        internal static bool InterceptDeath(Player player)
        {
            if (player != Player.m_localPlayer || player.m_nview == null ||
                !player.m_nview.IsOwner()) return false;
            if (IsDowned(player)) return true;
            // Downing is refused, so vanilla death proceeds, when the feature is off or the local
            // character record is missing or unconfirmed.
            if (!(Enabled?.Value ?? false) || CharacterApi.Local == null ||
                !CharacterApi.Local.Confirmed) return false;
            _player = player;
            // A new clock is needed because Begin refuses to restart a clock that is still active.
            _clock = new DownedClock();
            _clock.Begin(Seconds.Value);
            player.SetHealth(0f);
            player.m_nview.GetZDO().Set(DownKey, true);
            player.m_nview.GetZDO().Set(LeftKey, Seconds.Value);
            // Switches on the bed-attached animation pose as the downed pose; Clear switches it
            // off.
            player.m_zanim?.SetBool("attach_bed", true);
            // Clears any hold progress left from earlier pulses so a new revive must start from
            // zero.
            Hold.Reset();
            _syncAt = _messageAt = 0f;
            return true;
        }

        static bool ReviveOwned(Player player)
        {
            // _clock.Revive succeeds only while the clock is active, so an instant RPC and a
            // finished hold arriving together revive only once.
            if (player != _player || !IsDowned(player) || !_clock.Revive()) return false;
            Clear(player);
            player.m_isDead = false;
            // Example: with 200 max health and a fraction of 0.25 the player returns at 50 health;
            // the floor of 1 makes sure a revived player never stays at zero.
            player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() * ReviveHealth.Value));
            player.Message(MessageHud.MessageType.Center, "Revived!");
            return true;
        }

        /// <summary>
        /// Undoes the shared downed state without touching health or death flags; callers set those
        /// themselves afterwards.
        /// </summary>
        static void Clear(Player player)
        {
            player.m_nview.GetZDO().Set(DownKey, false);
            player.m_nview.GetZDO().Set(LeftKey, 0f);
            player.m_zanim?.SetBool("attach_bed", false);
            Hold.Reset();
        }

        internal static void Tick(float dt)
        {
            Player local = Player.m_localPlayer;
            // When the local player changes, for example after leaving a world, the old player's
            // clock and hold progress are dropped so they cannot act on the new player.
            if (_player != null && _player != local) { _clock = new DownedClock(); _player = null; Hold.Reset(); }
            if (local == null || local != _player || !_clock.Active) return;
            // Turning the feature off during a downed period ends it the same way as running out
            // of time.
            if (!Enabled.Value || _clock.Advance(dt))
            {
                // The downed flag is cleared before OnDeath so the downed patches stop blocking
                // that player once vanilla death runs.
                Clear(local);
                local.SetHealth(0f);
                local.m_isDead = true;
                local.OnDeath();
                return;
            }
            // The remaining time is pushed to the ZDO at most four times a second rather than
            // every frame.
            if (Time.time >= _syncAt)
            {
                _syncAt = Time.time + .25f;
                local.m_nview.GetZDO().Set(LeftKey, _clock.Remaining);
            }
            if (Time.time >= _messageAt)
            {
                _messageAt = Time.time + 1f;
                // CeilToInt rounds up, so 12.3 seconds left is shown as 13.
                local.Message(MessageHud.MessageType.Center,
                    "Downed: " + Mathf.CeilToInt(_clock.Remaining) +
                    " s. An ally can hold interact to revive you.");
            }
        }

        /// <summary>
        /// Only a living, non-downed local player who is not attacking or dodging can send a pulse.
        /// </summary>
        internal static void SendHold(Player actor, Player target)
        {
            if (actor != Player.m_localPlayer || actor.IsDead() || IsDowned(actor) ||
                actor.InAttack() || actor.InDodge()) return;
            // Pulses to the same target are limited to one every 0.1 s, which sits well inside
            // ReviveHold's 0.4 s reset gap. Switching to a new target sends a pulse at once.
            if (Time.time < _holdSendAt && _holdTarget == target) return;
            _holdSendAt = Time.time + .1f;
            _holdTarget = target;
            target.m_nview.InvokeRPC(HoldRpc, actor.GetZDOID());
        }

        static float _holdSendAt;
        static Player _holdTarget;
    }

    /// <summary>Freeze a downed local player's vanilla input aspects.</summary>
    [HarmonyPatch(typeof(Rests), nameof(Rests.Tick))]
    static class Patch_Downed_Rest
    {
        /// <summary>
        /// Skips the rest tick and calls Rests.Reset every frame while the local player is downed,
        /// so no rest progress carries over.
        /// </summary>
        static bool Prefix()
        {
            if (!Downed.IsDowned(Player.m_localPlayer)) return true;
            Rests.Reset();
            return false;
        }
    }

    [HarmonyPatch(typeof(Rests), nameof(Rests.DoLongRest))]
    static class Patch_Downed_LongRest
    {
        /// <summary>
        /// A false result skips the long rest while the local player is downed.
        /// </summary>
        static bool Prefix() => !Downed.IsDowned(Player.m_localPlayer);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
    static class Patch_Downed_Power
    {
        /// <summary>
        /// Setting __result to false reports the power as not started, rather than leaving the
        /// default value.
        /// </summary>
        static bool Prefix(Player __instance, ref bool __result)
        {
            if (!Downed.IsDowned(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    static class Patch_Downed_Items
    {
        /// <summary>
        /// Skips item use for a downed humanoid; IsDowned is only ever true for players.
        /// </summary>
        static bool Prefix(Humanoid __instance) => !Downed.IsDowned(__instance);
    }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
    static class Patch_Downed_ControllerInput
    {
        /// <summary>
        /// Only non-look input is blocked here; when look is true the result is left alone.
        /// </summary>
        static void Postfix(bool look, ref bool __result)
        {
            if (!look && Downed.IsDowned(Player.m_localPlayer)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    static class Patch_Downed_PlayerInput
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            if (Downed.IsDowned(__instance)) __result = false;
        }
    }

    internal sealed class DownedRunner : MonoBehaviour
    {
        /// <summary>
        /// The frame delta drives the bleed-out clock, so that clock pauses or slows along with
        /// Unity's time scale.
        /// </summary>
        void Update() => Downed.Tick(Time.deltaTime);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    static class Patch_Downed_Death
    {
        /// <summary>
        /// Vanilla CheckDeath runs unless the target is a living player at or below zero health and
        /// InterceptDeath accepts the downing.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            Player player = __instance as Player;
            return player == null || !(player.GetHealth() <= 0f) || player.IsDead() ||
                   !Downed.InterceptDeath(player);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    static class Patch_Downed_Register
    {
        static void Postfix(Player __instance) => Downed.Register(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    static class Patch_Downed_Damage
    {
        /// <summary>
        /// Downed players ignore all damage, so nothing can kill them before the bleed-out or a
        /// revive ends the downed state.
        /// </summary>
        static bool Prefix(Character __instance) => !Downed.IsDowned(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class Patch_Downed_Controls
    {
        /// <summary>
        /// Clears movement and every action flag before vanilla applies them, so a downed player
        /// stays still even if input gets past the TakeInput patches.
        /// </summary>
        static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (!Downed.IsDowned(__instance)) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold =
                jump = crouch = run = autoRun = dodge = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    static class Patch_Downed_Interact
    {
        /// <summary>
        /// A downed player cannot interact with anything. An object under a downed player, found by
        /// searching its parents, gets a revive pulse instead of the vanilla interaction.
        /// </summary>
        static bool Prefix(Player __instance, GameObject go)
        {
            if (Downed.IsDowned(__instance)) return false;
            Player target = go?.GetComponentInParent<Player>();
            if (target == null || !Downed.IsDowned(target)) return true;
            Downed.SendHold(__instance, target);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
    static class Patch_Downed_Hover
    {
        /// <summary>
        /// Replaces the hover text only for viewers who are not the downed player and not its
        /// enemy. The countdown comes from the synced ZDO value because the clock exists only on
        /// the downed client.
        /// </summary>
        static void Postfix(Player __instance, ref string __result)
        {
            if (!Downed.IsDowned(__instance)) return;
            Player local = Player.m_localPlayer;
            if (local == null || local == __instance || BaseAI.IsEnemy(local, __instance)) return;
            __result = __instance.GetPlayerName() + " — Downed (" +
                       Mathf.CeilToInt(__instance.m_nview.GetZDO().GetFloat(Downed.LeftKey, 0f)) +
                       " s)\n[<color=yellow>$KEY_Use</color>] Hold to revive";
        }
    }
}
