/*
 * Two Harmony patches connect the mod to game events. The postfix on Game.Start registers the
 * routed RPC "TW_XpAward", with a Vector3, int, string and bool payload handled by
 * Progression.RPC_XpAward, and skips registration if no routed RPC instance exists yet. The biome
 * patch records in its prefix whether the biome was unknown before the call. Its postfix then
 * reports only a first discovery by the local player.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace TenthWorld.Core
{
    // Register our routed RPC once the network layer exists
    [HarmonyPatch(typeof(Game), "Start")]
    static class Patch_Game_Start_RegisterRpc
    {
        static void Postfix()
        {
            try
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<Vector3, int, string, bool>("TW_XpAward", Progression.RPC_XpAward);
                TWLog.Debug("[Core] registered routed RPC TW_XpAward");
            }
            catch (Exception e) { TWLog.Error("[Core] RPC registration failed: " + e); }
        }
    }

    // Track newly discovered biomes for the biome-discovery award.
    [HarmonyPatch(typeof(Player), "AddKnownBiome")]
    static class Patch_Player_AddKnownBiome
    {
        static void Prefix(Player __instance, BiomeSector biome, out bool __state)
        {
            __state = false;
            // If IsBiomeKnown throws, __state stays false, so the postfix reports nothing for that
            // call.
            try { __state = biome != null && !__instance.IsBiomeKnown(biome); } catch { }
        }
        static void Postfix(Player __instance, BiomeSector biome, bool __state)
        {
            try
            {
                if (!__state || biome == null || __instance != Player.m_localPlayer) return;
                Progression.OnBiomeDiscovered(biome.Biome);
            }
            catch (Exception e) { TWLog.Error("[XP] biome hook failed: " + e); }
        }
    }
}
