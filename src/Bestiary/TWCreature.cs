/*
 * Harmony hooks that feed game events into the custom creature logic: outgoing attacks and landed
 * hits of characters carrying TWCreature are handed to that component, BaseAI.IsEnemy is
 * overridden for groups whose name starts with TW_, and the world spawn loop reapplies spawn
 * tuning and flags the instances it creates. Each hook catches and logs its own exceptions, so a
 * failure does not escape into the game method. The Spawn prefix, postfix and finalizer bracket
 * the native call with the NaturalSpawn flag that TWLeaderGroup reads in Awake.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
    internal static class Patch_SEMan_ModifyAttack
    {
        /// <summary>
        /// Runs after the original ModifyAttack, so TWCreature gets the hit after the game has
        /// finished with it.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, ref HitData hitData)
        {
            try
            {
                var ch = __instance.m_character;
                if (ch == null || hitData == null) return;
                if (!ch.TryGetComponent(out TWCreature tw)) return;
                tw.ModifyOutgoing(hitData);
            }
            catch (Exception e) { Safe.Log("SEMan.ModifyAttack postfix", e); }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Patch_Character_Damage
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                var attacker = hit.GetAttacker();
                // Hits with no attacker, or dealt by a character to itself, are not reported as
                // landed.
                if (attacker == null || attacker == __instance) return;
                if (!attacker.TryGetComponent(out TWCreature tw)) return;
                tw.NotifyLanded(__instance, hit);
            }
            catch (Exception e) { Safe.Log("Character.Damage postfix", e); }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class Patch_BaseAI_IsEnemy
    {
        internal static bool IsTwGroup(string group)
        {
            // At least one character must follow the prefix: "TW_" alone is not a TW group, while
            // "TW_Goblins" is; the test is case-sensitive.
            return group != null && group.Length > 3 && group[0] == 'T' && group[1] == 'W' && group[2] == '_';
        }

        internal static bool IsPlayerSide(Character c)
        {
            // Players, tamed creatures and player-faction creatures make up the player side.
            return c.IsPlayer() || c.IsTamed() || c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.PlayerSpawned;
        }

        [HarmonyPostfix]
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            try
            {
                if (a == null || b == null || a == b) return;
                // A null config entry counts as enabled, so only an explicit false turns these
                // rules off.
                if (Cfg.FactionRulesEnabled != null && !Cfg.FactionRulesEnabled.Value) return;
                bool aa = IsTwGroup(a.m_group), bb = IsTwGroup(b.m_group);
                if (!aa && !bb) return;
                // Any two TW groups are allies, even different ones such as TW_A and TW_B.
                if (aa && bb) { __result = false; return; }
                // Exactly one side is TW here; the pair is hostile only if the other one is on the
                // player side, replacing the game's own answer, so a TW creature and a wild animal
                // ignore each other.
                __result = IsPlayerSide(aa ? b : a);
            }
            catch (Exception e) { Safe.Log("BaseAI.IsEnemy postfix", e); }
        }
    }

    /// <summary>Re-applies runtime SpawnData tuning (at most every 5 s) from the native
    /// spawn loop.</summary>
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    internal static class Patch_SpawnSystem_UpdateSpawning
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // Not forced, so SpawnTuning's five-second wait limits the work even though this runs
            // on every spawn update.
            try { SpawnTuning.Apply(false); }
            catch (Exception e) { Safe.Log("SpawnSystem.UpdateSpawning prefix", e); }
        }
    }

    /// <summary>Marks creatures that the world spawn loop itself instantiates (the
    /// only path the group roll may use).</summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class Patch_SpawnSystem_Spawn
    {
        [HarmonyPrefix] private static void Prefix() { TWLeaderGroup.NaturalSpawn = true; }
        [HarmonyPostfix] private static void Postfix() { TWLeaderGroup.NaturalSpawn = false; }
        /// <summary>
        /// The finalizer also clears the flag when Spawn throws, so later instantiations outside
        /// the spawn loop are not taken for natural spawns.
        /// </summary>
        [HarmonyFinalizer] private static void Finalizer() { TWLeaderGroup.NaturalSpawn = false; }
    }
}
