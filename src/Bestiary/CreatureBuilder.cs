/*
 * Turns the Bestiary catalog into live creature prefabs once Jotunn reports that the vanilla
 * creatures are available. The handler checks that three base prefabs exist, registers status
 * effects and items, then passes each unregistered definition to Register. Register picks a
 * builder by the definition's kind, attaches the TW components, adds the creature to Jotunn and
 * hands its spawn configs to SpawnTuning. BuildClone and ApplyDrops copy a vanilla creature and
 * override its stats and loot, while Describe and FormatCr format the catalog for display.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Bestiary.Npcs;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    internal static class CreatureBuilder
    {
        /// <summary>
        /// Has to be called before Jotunn raises the event, or the handler never runs.
        /// </summary>
        public static void Hook()
        {
            CreatureManager.OnVanillaCreaturesAvailable += OnVanillaCreaturesAvailable;
        }

        private static void OnVanillaCreaturesAvailable()
        {
            var pm = PrefabManager.Instance;
            // Returning early leaves the handler subscribed, so the whole pass runs again the next
            // time the event fires.
            if (pm.GetPrefab("Player") == null || pm.GetPrefab("Goblin") == null || pm.GetPrefab("Troll") == null)
            {
                TWLog.Warn("[Bestiary] vanilla prefabs are not available yet - will retry at the next menu start");
                return;
            }

            // Each registration has its own try/catch so that one failure is logged without
            // stopping the rest; all of them run before the creature loop below.
            try { TWStatus.RegisterAll(); }
            catch (Exception e) { TWLog.Error("[Bestiary] status effects failed: " + e); }
            try { SwampStatus.RegisterAll(); }
            catch (Exception e) { TWLog.Error("[Bestiary] swamp status effects failed: " + e); }
            try { Bandits.RegisterItems(); }
            catch (Exception e) { TWLog.Error("[Bestiary] bandit items failed: " + e); }
            try { Cultists.RegisterItems(); }
            catch (Exception e) { TWLog.Error("[Bestiary] necromancer staff failed: " + e); }
            try { ScrollItem.RegisterItem(); }
            catch (Exception e) { TWLog.Error("[Bestiary] spell scroll item failed: " + e); }
            try { PotionItem.RegisterItem(); }
            catch (Exception e) { TWLog.Error("[Bestiary] healing potion item failed: " + e); }

            int ok = 0;
            foreach (CreatureDef def in Catalog.All)
            {
                // Skips definitions already marked as registered, so none is added to Jotunn
                // twice.
                if (def.Registered)
                    continue;
                try
                {
                    if (Register(def))
                        ok++;
                    else
                        TWLog.Error("[Bestiary] " + def.Prefab + " was NOT registered (see the messages above)");
                }
                catch (Exception e)
                {
                    TWLog.Error("[Bestiary] registering " + def.Prefab + " failed: " + e);
                }
            }

            // Unsubscribes after the loop whether or not every definition succeeded, so
            // definitions that failed are not retried by a later event.
            CreatureManager.OnVanillaCreaturesAvailable -= OnVanillaCreaturesAvailable;

            // Runs after the loop, so it sees the spawn lists that Register passed to
            // SpawnTuning.Track.
            try { SpawnTuning.Apply(true); }
            catch (Exception e) { Safe.Log("SpawnTuning.Apply", e); }

            // ok counts only definitions registered in this pass; with 30 catalog entries of which
            // 2 fail, the log reads 28/30.
            TWLog.Info($"[Bestiary] registered {ok}/{Catalog.All.Count} creatures");
        }

        private static bool Register(CreatureDef def)
        {
            CustomCreature custom;
            // Clone is the default branch, so any kind not listed here is built as a clone.
            switch (def.Kind)
            {
                case CreatureKind.Humanoid:
                    // The ordinal prefix test is case-sensitive; every humanoid whose Id does not
                    // start with "Bandit" goes to the cultist builder.
                    custom = def.Id.StartsWith("Bandit", StringComparison.Ordinal) ? Bandits.Build(def) : Cultists.Build(def);
                    break;
                case CreatureKind.Mimic:
                    custom = Mimic.MimicBuilder.Build(def);
                    break;
                default:
                    custom = BuildClone(def);
                    break;
            }

            // The builders return null when they log a failure, and that counts as not registered.
            if (custom == null || custom.Prefab == null)
                return false;

            GameObject prefab = custom.Prefab;
            // Components are added only when missing, so a builder that already attached one does
            // not get a duplicate.
            if (prefab.GetComponent<TWCreature>() == null)
                prefab.AddComponent<TWCreature>();
            if (def.LeaderGroup && prefab.GetComponent<TWLeaderGroup>() == null)
                prefab.AddComponent<TWLeaderGroup>();

            if (!CreatureManager.Instance.AddCreature(custom))
                return false;

            // Registered and PrefabObject are set only after AddCreature succeeds, so a failed
            // definition stays unmarked.
            def.Registered = true;
            def.PrefabObject = prefab;
            SpawnTuning.Track(def, custom.Spawns);
            // The log shows the definition's Health and DamageScale fields, not the values of its
            // config entries.
            TWLog.Info($"[Bestiary] {def.Prefab}: HP {def.Health:0}, damage x{def.DamageScale:0.##}, CR {def.Cr}, spawn rules {def.Spawns.Length}");
            return true;
        }

        /// <summary>
        /// Spawn configs are built before the clone; each one is named prefab plus "_" plus the
        /// rule's Tag, so two rules of one creature need different tags to get different names.
        /// </summary>
        internal static CustomCreature BuildClone(CreatureDef def)
        {
            var config = new CreatureConfig();
            foreach (SpawnRule rule in def.Spawns)
                config.AddSpawnConfig(rule.ToConfig(def.Prefab));

            var custom = new CustomCreature(def.Prefab, def.Base, config);
            GameObject prefab = custom.Prefab;
            if (prefab == null)
            {
                TWLog.Error("[Bestiary] base prefab '" + def.Base + "' for " + def.Prefab + " not found");
                return null;
            }
            var character = prefab.GetComponent<Character>();
            if (character == null)
            {
                TWLog.Error("[Bestiary] base prefab '" + def.Base + "' has no Character component");
                return null;
            }

            // The $ prefix makes the name a Valheim localization token; an Id of "Owlbear" gives
            // "$tw_owlbear_name".
            character.m_name = "$" + def.NameKey;
            // Only health is set here; DamageScale and PushScale are not applied in this method.
            character.m_health = def.Health;
            if (def.Group != null)
                character.m_group = def.Group;
            if (def.Faction.HasValue)
                character.m_faction = def.Faction.Value;
            // Multiplies the base creature's scale instead of replacing it, so a base at 1.2 with
            // Scale 0.5 ends at 0.6; values close to 1 skip the step.
            if (!Mathf.Approximately(def.Scale, 1f))
                prefab.transform.localScale *= def.Scale;
            if (def.Tint.HasValue)
                TWTint.Apply(prefab, def.Tint.Value);

            // Drops are applied before Customize, so a Customize script can still change the loot.
            ApplyDrops(prefab, def);

            if (def.Customize != null)
                def.Customize(prefab);

            return custom;
        }

        /// <summary>Replaces the loot of the prefab with the definition's drops, or strips its trophies when a definition has none.</summary>
        internal static void ApplyDrops(GameObject prefab, CreatureDef def)
        {
            var drop = prefab.GetComponent<CharacterDrop>();
            if (def.Drops != null)
            {
                if (drop == null)
                    drop = prefab.AddComponent<CharacterDrop>();
                // A new list drops all base loot, so an empty Drops array leaves a CharacterDrop
                // that drops nothing.
                drop.m_drops = new List<CharacterDrop.Drop>();
                foreach (DropSpec spec in def.Drops)
                {
                    GameObject item = PrefabManager.Instance.GetPrefab(spec.Prefab);
                    // Names that do not resolve to a prefab with an ItemDrop are left out with a
                    // warning, and the rest of the list is still added.
                    if (item == null || item.GetComponent<ItemDrop>() == null)
                    {
                        TWLog.Warn("[Bestiary] " + def.Prefab + ": drop '" + spec.Prefab + "' is not an item prefab - skipped");
                        continue;
                    }
                    // The maximum is raised to the minimum when it is smaller: Min 3 with Max 1
                    // always drops 3.
                    drop.m_drops.Add(new CharacterDrop.Drop
                    {
                        m_prefab = item,
                        m_amountMin = spec.Min,
                        m_amountMax = Math.Max(spec.Min, spec.Max),
                        m_chance = spec.Chance
                    });
                }
            }
            else if (drop != null)
            {
                // With no replacement loot, only base drops whose prefab name starts with "Trophy"
                // (case-sensitive) are removed; a prefab without a CharacterDrop is left as it is.
                drop.m_drops.RemoveAll(d => d.m_prefab != null && d.m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal));
            }
        }

        /// <summary>Bestiary summary, one line per creature.</summary>
        public static IEnumerable<string> Describe()
        {
            foreach (CreatureDef def in Catalog.All)
            {
                // Config values win over the definition's fields where an entry exists; a creature
                // counts as enabled only when its Enabled entry exists and is true, and the spawn
                // suffix appears only when the multiplier differs from 1.
                yield return string.Format("{0,-18} CR {1,-4} HP {2,5:0} dmg x{3:0.##}  ",
                    def.Prefab, FormatCr(def.Cr), def.HealthCfg != null ? def.HealthCfg.Value : def.Health,
                    def.DamageCfg != null ? def.DamageCfg.Value : def.DamageScale)
                    + (def.Registered ? "registered" : "NOT REGISTERED") + ", "
                    + (def.Enabled != null && def.Enabled.Value ? "enabled" : "disabled")
                    + (def.SpawnMultiplier != null && !Mathf.Approximately(def.SpawnMultiplier.Value, 1f)
                        ? string.Format(", spawn x{0:0.##}", def.SpawnMultiplier.Value) : "");
            }
        }

        /// <summary>
        /// Approximate comparison covers float rounding; the three common fractions print as 1/8,
        /// 1/4 and 1/2, and any other value prints with up to two decimals, so 2 gives "2" and 0.75
        /// gives "0.75".
        /// </summary>
        public static string FormatCr(float cr)
        {
            if (Mathf.Approximately(cr, 0.125f)) return "1/8";
            if (Mathf.Approximately(cr, 0.25f)) return "1/4";
            if (Mathf.Approximately(cr, 0.5f)) return "1/2";
            return cr.ToString("0.##");
        }
    }
}
