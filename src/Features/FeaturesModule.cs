/*
 * Runs the features module's one-time startup. Each subsystem's init goes through Step, so a
 * failing one is logged and the rest still run. The runner is created last, and event
 * subscriptions then connect character changes, rests, deaths and item registration to feature
 * code.
 */
using HarmonyLib;
using UnityEngine;
using TenthWorld.Core;

namespace TenthWorld.Features {
    public static class FeaturesModule {
        static bool _inited;
        public static void Init() {
            // The flag is set before any step runs, so a second call does nothing and handlers are
            // never subscribed twice.
            if (_inited) return; _inited = true;
            Step("config",          FeatureCfg.Init);
            Step("downed state",    Downed.Init);
            Step("ability rules",   AbilityRules.Init);
            Step("armor fit",       () => TenthWorld.Effects.ArmorFit.Init());
            Step("status effects",  FeatureStatus.RegisterAll);
            Step("damage handlers", Passives.Register);
            Step("metamagic hooks", Metamagic.Attach);
            Step("Faith training",  FaithTraining.Init);
            Step("pact hound",      () => Familiar.Hook());
            Step("ore glow",        () => OreGlow.Init());
            Step("race appearance", RaceAppearance.Init);
            Step("race looks",      RaceLooks.Init);
            Step("race skin",       RaceSkin.Init);
            Step("race in the character creator", RaceCreator.Init);
            Step("runner", FeatureRunner.Create);
            // hooks
            DamagePipeline.OnCharacterDied += Companion.OnDied;
            CharacterApi.OnChanged += FeatureState.MarkDirty;
            CharacterApi.OnShortRest += FeatureRunner.OnShortRest;
            CharacterApi.OnLongRest += Companion.OnLongRest;
            // Status icons are assigned only after the item manager reports its items are
            // registered.
            Jotunn.Managers.ItemManager.OnItemsRegistered += OnItemsRegistered;
            TWLog.Info("[Features] ready");
        }
        static void OnItemsRegistered() {
            Step("icons", FeatureStatus.AssignIcons);
        }
        static void Step(string what, System.Action a) {
            try { a(); } catch (System.Exception e) { TWLog.Error("[Features] " + what + " failed: " + e); }
        }
    }
}
