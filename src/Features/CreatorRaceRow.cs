/*
 * Hooks the character creator's new, done, cancel and per-frame update events and forwards each to
 * RaceCreator. Every hook catches its own exceptions and logs them, so a failure does not
 * propagate into the game's handler. Done and Cancel run as prefixes, so RaceCreator acts before
 * the game's own handler runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TenthWorld.Core;

namespace TenthWorld.Features
{
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCharacterNew))]
    static class Patch_RaceCreator_New
    {
        static void Postfix(FejdStartup __instance)
        {
            try { RaceCreator.OnCharacterNew(__instance); }
            catch (Exception e) { TWLog.Warn("[Races] creator race row failed: " + e); }
        }
    }
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterDone))]
    static class Patch_RaceCreator_Done
    {
        /// <summary>
        /// Failures here are logged as errors, with the full exception.
        /// </summary>
        static void Prefix(FejdStartup __instance)
        {
            try { RaceCreator.BeforeDone(__instance); }
            catch (Exception e) { TWLog.Error("[Races] saving the creator race failed: " + e); }
        }
    }
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterCancel))]
    static class Patch_RaceCreator_Cancel
    {
        static void Prefix(FejdStartup __instance)
        {
            try { RaceCreator.OnCancel(__instance); }
            catch (Exception e) { TWLog.Debug("[Races] creator cancel: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(PlayerCustomizaton), "Update")]
    static class Patch_RaceCreator_Customization
    {
        /// <summary>
        /// Runs after every customization Update, and its failures log only the message, at debug
        /// level.
        /// </summary>
        static void Postfix(PlayerCustomizaton __instance)
        {
            try { RaceCreator.Tick(__instance); }
            catch (Exception e) { TWLog.Debug("[Races] creator update failed: " + e.Message); }
        }
    }
    /// <summary>
    /// Plain holder for a head mesh's vertex, UV and per-entry triangle index arrays plus a length
    /// value.
    /// </summary>
    internal sealed class HeadMeshData
    {
        internal Vector3[] Vertices;
        internal Vector2[] Uv;
        internal List<int[]> SubTriangles;
        internal float Length;
    }
}
