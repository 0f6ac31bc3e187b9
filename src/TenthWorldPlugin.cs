/*
 * Sets up the plugin inside the game. Awake publishes the instance, hands the logger and config to
 * shared static holders, then runs each module's init in a fixed order. After that it applies this
 * assembly's Harmony patches one class at a time. Module init and patching each log per item and
 * carry on past failures, so one broken module or patch class leaves the rest active. OnDestroy
 * removes every patch made under the plugin's Harmony id.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TenthWorld.Core;
using TenthWorld.Spells;
using TenthWorld.Features;
using TenthWorld.UI;
using TenthWorld.Bestiary;

namespace TenthWorld
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TenthWorldPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id, which is what UnpatchSelf in OnDestroy matches
        /// on.
        /// </summary>
        public const string PluginGuid = "telrivik.tenthworld";
        public const string PluginName = "TenthWorld";
        public const string PluginVersion = "0.1.0";

        internal static TenthWorldPlugin Instance;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            // Both holders are set before any Init call, since Init itself reports through TWLog.
            TWLog.Source = Logger;
            TWConfig.File = Config;
            TWLog.Info($"TenthWorld {PluginVersion} starting (Jotunn {Jotunn.Main.Version})");

            // Modules initialise in this listed order, and all of them finish or fail before any
            // patch is applied.
            Init("Faith", Faith.Register);
            Init("Core", CoreModule.Init);
            Init("Spells", SpellsModule.Init);
            Init("Features", FeaturesModule.Init);
            Init("UI", UiModule.Init);
            Init("Bestiary", BestiaryModule.Init);

            // Patch each class individually so a Prepare() that declines or a Patch() that fails on one
            // class can't prevent the rest from being applied.
            _harmony = new Harmony(PluginGuid);
            PatchEachClass(_harmony, typeof(TenthWorldPlugin).Assembly);
            TWLog.Info("TenthWorld Awake complete");
        }

        // Iterate every class with a [HarmonyPatch], prepare + patch it, and log a summary.
        private static void PatchEachClass(Harmony harmony, Assembly asm)
        {
            int ok = 0, skipped = 0;
            List<string> failed = new List<string>();
            foreach (Type type in AccessTools.GetTypesFromAssembly(asm))
            {
                // The inherit flag is false, so only classes that carry a Harmony attribute
                // directly are processed.
                if (!type.GetCustomAttributes(typeof(HarmonyAttribute), false).Any()) continue;
                try
                {
                    List<MethodInfo> applied = harmony.CreateClassProcessor(type).Patch();
                    if (applied == null) continue;                    // no patch methods
                    if (applied.Count == 0)
                    { skipped++; TWLog.Info($"[Harmony] patch class {type.FullName} skipped (Prepare returned false)"); }
                    else ok++;
                }
                catch (Exception e)
                {
                    failed.Add(type.FullName);
                    TWLog.Error($"[Harmony] patch class {type.FullName} FAILED to apply: {e}");
                }
            }
            // For example, 5 ok, 1 failed and 2 skipped gives "5 ok / 1 failed / 2 skipped
            // (Prepare)". Because failed is not empty, it is logged as an error with the failed
            // type names appended.
            string summary = $"[Harmony] patch classes: {ok} ok / {failed.Count} failed" + (skipped > 0 ? $" / {skipped} skipped (Prepare)" : "");
            if (failed.Count == 0) TWLog.Info(summary);
            else TWLog.Error(summary + " - failed: " + string.Join(", ", failed));
        }

        private static void Init(string name, Action init)
        {
            // An exception is logged under the module name and swallowed, so later modules still
            // run.
            try { init(); TWLog.Info($"[{name}] initialised"); }
            catch (Exception e) { TWLog.Error($"[{name}] init failed: {e}"); }
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake can throw before _harmony is created.
            _harmony?.UnpatchSelf();
        }
    }
}
