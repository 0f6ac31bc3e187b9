/*
 * Applies race and class passives to the local player through Harmony patches and damage pipeline
 * steps, and draws markers on nearby ore. Each patch and step checks FeatureState flags and mostly
 * returns early unless FeatureState.R is set. Passives.Register installs outgoing steps for hits
 * the player deals, incoming steps that change the damage types of hits the local player takes,
 * and final steps that adjust the summed total by ref. OreGlow keeps a capped set of marker
 * spheres keyed by ZNetView and syncs them on each Tick. Init must run before Tick because Range
 * is bound there.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    internal static class Patch_Player_MovementModifier_Features
    {
        /// <summary>
        /// Only negative results, which are penalties, are cleared, so a gear bonus is kept: -0.05
        /// becomes 0 but +0.1 stays. This applies only to the local player while ArmorUnhindered is
        /// on.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__result >= 0f || !FeatureState.ArmorUnhindered || __instance != Player.m_localPlayer) return;
            __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Patch_Player_MaxHp_Features
    {
        /// <summary>
        /// Adds DraconicHpPerLevel times Level to the ref food HP total; for example, 2 per level
        /// at level 5 adds 10. An exception is logged and leaves the game's value as it was.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            try
            {
                if (__instance != Player.m_localPlayer || FeatureState.R == null || !FeatureState.Draconic) return;
                hp += FeatureCfg.DraconicHpPerLevel.Value * FeatureState.Level;
            }
            catch (System.Exception e) { TWLog.Error("[Features] max HP postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new System.Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class Patch_SEMan_Add_Features
    {
        // Maps an effect's name hash to the time before which another popup for that effect is
        // suppressed; keys are limited to the few hashes checked below.
        private static readonly Dictionary<int, float> PopupAt = new Dictionary<int, float>();
        // Returning false skips the original AddStatusEffect, with __result set to null, so the
        // effect is never applied. Fey blocks sleep, incapacitation and charm, and Brave blocks
        // fright. Any exception returns true, so the effect then applies normally.
        private static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (statusEffect == null || p == null || __instance.m_character != p) return true;
                if (FeatureState.R == null || (!FeatureState.Fey && !FeatureState.Brave)) return true;
                int h = statusEffect.NameHash();
                bool fey = FeatureState.Fey && (h == SpellBridge.HAsleep || h == SpellBridge.HIncapacitated || h == Bestiary.TWStatus.CharmedHash);
                bool brave = FeatureState.Brave && h == SpellBridge.HFrightened;
                if (!fey && !brave) return true;
                __result = null;
                float now = Time.time;
                // Throttles the popup to once per 10 seconds per effect: a block at t=3 shows a
                // popup, and the next block shows one only at t>=13.
                if (!PopupAt.TryGetValue(h, out var at) || now >= at)
                {
                    PopupAt[h] = now + 10f;
                    // When Fey and Brave are both on, a blocked fright still shows "Brave!"
                    // because the Fey label excludes the frightened hash.
                    FeatureUi.Popup(p.GetTopPoint(), FeatureState.Fey && h != SpellBridge.HFrightened ? "Fey Ancestry!" : "Brave!", true);
                }
                return false;
            }
            catch (System.Exception e) { TWLog.Debug("[Features] status immunity failed: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(TenthWorld.Core.Rests), "Tick")]
    internal static class Patch_Rests_Tick_Features
    {
        /// <summary>
        /// When Prepare returns false Harmony skips this patch, so it is only applied if Rests has
        /// a Tick(float) overload.
        /// </summary>
        private static bool Prepare()
        { return AccessTools.Method(typeof(TenthWorld.Core.Rests), "Tick", new System.Type[] { typeof(float) }) != null; }
        private static void Prefix(ref float dt)
        {
            // Scaling dt speeds rest progress; a TranceSpeed of 2 halves the real time a rest
            // needs.
            if (FeatureState.R != null && FeatureState.Trance) dt *= FeatureCfg.TranceSpeed.Value;
        }
    }

    internal static class Passives
    {
        /// <summary>
        /// Each step is registered with an ordering value and a string id. Outgoing steps take the
        /// attacking Player, and incoming and final steps take the hit character.
        /// </summary>
        internal static void Register()
        {
            DamagePipeline.AddOutgoing(100, "twf.out.mods", OutMods);
            DamagePipeline.AddOutgoing(130, "twf.out.riders", OutRiders);
            DamagePipeline.AddOutgoing(150, "twf.out.crit", OutCrit);
            DamagePipeline.AddIncoming(100, "twf.in.class", InClass);
            DamagePipeline.AddIncoming(400, "twf.in.race", InRace);
            DamagePipeline.AddIncoming(499, "twf.in.lucky", InLucky);
            DamagePipeline.AddFinal(150, "twf.final.uncanny", FinalUncanny);
            DamagePipeline.AddFinal(410, "twf.final.stone", FinalStone);
            DamagePipeline.AddFinal(490, "twf.final.relentless", FinalRelentless);
        }

        /// <summary>
        /// Combines every bonus into one product applied once through DamagePipeline.Scale. For
        /// example, rage at skill 50 with min 0.1 and max 0.3 gives 1.2, and with ExtraAttackMult
        /// 1.1 the product is 1.32. Scaling is skipped when the product is about 1.
        /// </summary>
        private static void OutMods(Player attacker, Character target, HitData hit)
        {
            var skill = hit.m_skill;
            if (!FeatureState.IsWeaponSkill(skill)) return;
            if (FeatureState.R == null) return;
            bool melee = FeatureState.IsMeleeSkill(skill);
            var sem = attacker.GetSEMan();
            float mult = 1f;
            if (melee)
            {
                if (AbilityRules.BarbarianDefense(attacker)) mult *= 1f + AbilityRules.UnarmoredMelee.Value;
                // The rage bonus interpolates by weapon skill level divided by 100, clamped to 0
                // to 1, so skill 100 or higher gets the full maximum.
                if (sem.HaveStatusEffect(FeatureStatus.H_Rage))
                    mult *= 1f + Mathf.Lerp(FeatureCfg.RageBonusMin.Value, FeatureCfg.RageBonusMax.Value,
                        Mathf.Clamp01(attacker.GetSkillLevel(skill) / 100f));
                if (sem.HaveStatusEffect(FeatureStatus.H_Reckless)) mult *= FeatureCfg.RecklessDealt.Value;
            }
            if (sem.HaveStatusEffect(FeatureStatus.H_Surge)) mult *= FeatureCfg.SurgeDamage.Value;
            if (FeatureState.ExtraAttack) mult *= FeatureCfg.ExtraAttackMult.Value;
            if (!melee && FeatureState.ArcheryMastery) mult *= FeatureCfg.ArcheryMastery.Value;
            switch (FeatureState.Style)
            {
                case FStyle.Archery:
                    if (!melee) mult *= FeatureCfg.StyleArchery.Value;
                    break;
                // Great Weapon needs a two-handed item type, in either hand variant.
                case FStyle.GreatWeapon:
                    if (melee)
                    {
                        var wep = attacker.GetCurrentWeapon();
                        if (wep != null && (wep.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                                            wep.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft))
                            mult *= FeatureCfg.StyleGreatWeapon.Value;
                    }
                    break;
                // Dueling needs a one-handed weapon and no second one-handed weapon in the left
                // hand, so a shield or an empty hand qualifies.
                case FStyle.Dueling:
                    if (melee)
                    {
                        var wep = attacker.GetCurrentWeapon();
                        if (wep != null && wep.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                            (attacker.LeftItem == null || attacker.LeftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon))
                            mult *= FeatureCfg.StyleDueling.Value;
                    }
                    break;
            }
            if (!Mathf.Approximately(mult, 1f)) DamagePipeline.Scale(hit, mult);
        }

        /// <summary>
        /// Adds flat damage riders instead of multipliers. The martial bonus goes to blunt on
        /// unarmed hits against any target, with a larger base from level 5.
        /// </summary>
        private static void OutRiders(Player attacker, Character target, HitData hit)
        {
            var skill = hit.m_skill;
            if (target == null || !FeatureState.IsWeaponSkill(skill)) return;
            if (FeatureState.R == null) return;
            bool melee = FeatureState.IsMeleeSkill(skill);
            if (FeatureState.Martial && skill == Skills.SkillType.Unarmed)
            {
                float flat = FeatureState.Level >= 5 ? FeatureCfg.MartialPower5.Value : FeatureCfg.MartialPower1.Value;
                hit.m_damage.m_blunt += Scaling.Value(flat * FeatureState.Tier(1), attacker, Skills.SkillType.Unarmed);
            }
            // Excludes players and tamed creatures from the sneak and smite riders.
            bool valid = !target.IsPlayer() && !target.IsTamed();
            if (FeatureState.Sneak && valid && Time.time >= FeatureRuntime.SneakReadyAt && IsSneakWeapon(skill) && CanSneakAttack(attacker, target))
            {
                // Scales with ceil(Level/2): level 1 gives 1, level 4 gives 2 and level 5 gives 3.
                // SneakReadyAt then blocks another sneak attack until the cooldown ends, and each
                // sneak attack trains Sneak by 1.
                float flat = FeatureCfg.SneakPower.Value * Mathf.CeilToInt(FeatureState.Level / 2f) * FeatureState.Tier(1);
                hit.m_damage.m_damage += Scaling.Value(flat, attacker, Skills.SkillType.Sneak);
                FeatureRuntime.SneakReadyAt = Time.time + FeatureCfg.SneakCooldown.Value;
                Scaling.Train(attacker, Skills.SkillType.Sneak, 1f);
                FeatureUi.Popup(target.GetTopPoint(), "Sneak Attack!", false);
            }
            // Smite adds the base plus an undead or fiend bonus, times the hit fraction and
            // Tier(2), scaled by the Faith skill. SetRadiant fills a fresh DamageTypes and only
            // its m_damage and m_spirit parts are added to the hit.
            if (FeatureStatus.Has(attacker, FeatureStatus.H_Smite) && FeatureState.Smite && melee && valid)
            {
                bool undead = FeatureState.IsUndeadOrFiend(target);
                float flat = Scaling.Value((FeatureCfg.SmiteBase.Value +
                    (undead ? FeatureCfg.SmiteVsUndead.Value : 0f)) * AbilityRules.SmiteHitFraction.Value *
                    FeatureState.Tier(2), attacker, Faith.Skill);
                HitData.DamageTypes d = default; SpellBridge.SetRadiant(ref d, flat);
                hit.m_damage.m_damage += d.m_damage;
                hit.m_damage.m_spirit += d.m_spirit;
                hit.m_staggerMultiplier *= AbilityRules.SmiteStagger.Value;
                SpellBridge.FxOneShot("fx_lightningweapon_hit", target.GetCenterPoint());
            }
        }

        private static bool IsSneakWeapon(Skills.SkillType s)
        {
            return s == Skills.SkillType.Knives || s == Skills.SkillType.Swords
                || s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows;
        }

        /// <summary>
        /// Targets with no AI or not alerted always allow a sneak attack. Alerted targets need
        /// another ally of the player within SneakAllyRange of the target, and a range of 0 or less
        /// turns that option off.
        /// </summary>
        private static bool CanSneakAttack(Player p, Character target)
        {
            var ai = target.GetBaseAI();
            if (ai == null || !ai.IsAlerted()) return true;
            float range = FeatureCfg.SneakAllyRange.Value;
            if (range <= 0f) return false;
            var near = Targeting.Around(target.transform.position, range);
            for (int i = 0; i < near.Count; i++)
            {
                var c = near[i];
                if (c != p && c != target && Targeting.IsAlly(p, c)) return true;
            }
            return false;
        }

        /// <summary>
        /// The multiplier is the larger configured value, not a product: with 1.5 and 2 it is 2.
        /// Random.value lies in 0 to 1, so a chance of 0.1 crits about one hit in ten. Players and
        /// tamed targets never crit.
        /// </summary>
        private static void OutCrit(Player attacker, Character target, HitData hit)
        {
            if (target == null || !FeatureState.IsWeaponSkill(hit.m_skill)) return;
            if (FeatureState.R == null) return;
            float chance = AbilityRules.CriticalChance(FeatureState.ImprovedCrit, FeatureState.Savage,
                FeatureCfg.ImprovedCritChance.Value, FeatureCfg.SavageChance.Value);
            float mult = 1f;
            if (FeatureState.ImprovedCrit) mult = Mathf.Max(mult, FeatureCfg.CritMultiplier.Value);
            if (FeatureState.Savage) mult = Mathf.Max(mult, FeatureCfg.SavageMult.Value);
            if (chance <= 0f || target.IsPlayer() || target.IsTamed()) return;
            if (Random.value >= chance) return;
            DamagePipeline.Scale(hit, mult);
            FeatureUi.Popup(target.GetTopPoint(), "Critical!", false);
        }

        /// <summary>
        /// Rage reduces only blunt, slash and pierce directly. The other factors multiply into
        /// mult, which Modify applies to the whole hit. Danger Sense applies only when the attacker
        /// is farther away than DangerSenseRange. An aura Reduction of 0.2 gives a factor of 0.8.
        /// </summary>
        private static void InClass(Character target, HitData hit)
        {
            var p = Player.m_localPlayer; if (target != p || p == null || FeatureState.R == null) return;
            var sem = p.GetSEMan();
            float mult = AbilityRules.BarbarianDefense(p) ? 1f - AbilityRules.UnarmoredReduction.Value : 1f;
            if (sem.HaveStatusEffect(FeatureStatus.H_Rage))
            {
                float r = FeatureCfg.RageIncoming.Value;
                hit.m_damage.m_blunt *= r; hit.m_damage.m_slash *= r; hit.m_damage.m_pierce *= r;
            }
            if (sem.HaveStatusEffect(FeatureStatus.H_Reckless)) mult *= FeatureCfg.RecklessTaken.Value;
            if (FeatureState.Style == FStyle.Defense && FeatureState.WearingArmor) mult *= FeatureCfg.StyleDefense.Value;
            if (FeatureState.DangerSense && hit.HaveAttacker())
            {
                var att = hit.GetAttacker();
                if (att != null && Vector3.Distance(att.transform.position, p.transform.position) > FeatureCfg.DangerSenseRange.Value)
                    mult *= FeatureCfg.DangerSenseMult.Value;
            }
            var aura = FeatureStatus.Get<SE_TWF_Aura>(p, FeatureStatus.H_Aura);
            if (aura != null) mult *= 1f - aura.Reduction;
            if (!Mathf.Approximately(mult, 1f)) hit.m_damage.Modify(mult);
        }

        /// <summary>
        /// Gnome Cunning scales fire, frost, lightning and spirit from any source that is not a
        /// player, including hits with no attacker.
        /// </summary>
        private static void InRace(Character target, HitData hit)
        {
            var p = Player.m_localPlayer; if (target != p || p == null || FeatureState.R == null) return;
            if (FeatureState.GnomeCunning)
            {
                var att = hit.GetAttacker();
                if (att == null || !att.IsPlayer())
                {
                    float m = FeatureCfg.GnomeCunning.Value;
                    hit.m_damage.m_fire *= m; hit.m_damage.m_frost *= m;
                    hit.m_damage.m_lightning *= m; hit.m_damage.m_spirit *= m;
                }
            }
        }

        /// <summary>
        /// Cancels the whole hit (damage, push, stagger and status effect) with probability
        /// LuckyChance. Hits with no damage are skipped, so they never show the popup.
        /// </summary>
        private static void InLucky(Character target, HitData hit)
        {
            var p = Player.m_localPlayer; if (target != p || p == null || FeatureState.R == null) return;
            if (!FeatureState.Lucky) return;
            if (hit.GetTotalDamage() <= 0f) return;
            if (Random.value >= FeatureCfg.LuckyChance.Value) return;
            hit.m_damage = default(HitData.DamageTypes);
            hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f; hit.m_statusEffectHash = 0;
            FeatureUi.Popup(p.GetTopPoint(), "Lucky!", true);
        }

        /// <summary>
        /// Runs only for totals of at least 1 that have an attacker. It multiplies the total once
        /// and then waits out UncannyCooldown.
        /// </summary>
        private static void FinalUncanny(Character target, HitData hit, ref float total)
        {
            var p = Player.m_localPlayer; if (target != p || p == null || FeatureState.R == null) return;
            if (!FeatureState.Uncanny) return;
            if (total < 1f || !hit.HaveAttacker() || Time.time < FeatureRuntime.UncannyReadyAt) return;
            total *= FeatureCfg.UncannyMult.Value;
            FeatureRuntime.UncannyReadyAt = Time.time + FeatureCfg.UncannyCooldown.Value;
            FeatureUi.Popup(p.GetTopPoint(), "Uncanny Dodge!", true);
        }

        /// <summary>
        /// Triggers only when the total reaches the threshold share of max health; for example,
        /// 0.25 of 200 means 50 or more. TrySpendFeature must succeed in consuming one use. The
        /// absorb amount is kept non-negative and the total never drops below 0, so the popup shows
        /// the amount actually removed.
        /// </summary>
        private static void FinalStone(Character target, HitData hit, ref float total)
        {
            var p = Player.m_localPlayer; if (target != p || p == null || FeatureState.R == null) return;
            if (!FeatureState.StoneEndurance) return;
            if (total <= 0f || total < p.GetMaxHealth() * FeatureCfg.StoneEndThreshold.Value) return;
            if (!CharacterApi.TrySpendFeature("stone_endurance", 1)) return;
            float flat = (FeatureCfg.StoneEndPower.Value + FeatureCfg.StoneEndPerCon.Value * FeatureState.ConMod) * FeatureState.Tier(1);
            float absorb = Mathf.Max(0f, Scaling.Value(flat, p, Skills.SkillType.Blocking));
            float before = total; total = Mathf.Max(0f, total - absorb);
            Scaling.Train(p, Skills.SkillType.Blocking, 1f);
            FeatureUi.Popup(p.GetTopPoint(), "Stone's Endurance -" + Mathf.RoundToInt(before - total), true);
        }

        /// <summary>
        /// When the hit would take the player's whole health (total &gt;= hp) and health is above
        /// 1, one use is spent and the total becomes hp - 1. For example, 30 health and a 45 hit
        /// gives 29, leaving the player at 1 health.
        /// </summary>
        private static void FinalRelentless(Character target, HitData hit, ref float total)
        {
            var p = Player.m_localPlayer; if (target != p || p == null || FeatureState.R == null) return;
            if (!FeatureState.Relentless) return;
            float hp = p.GetHealth();
            if (total < hp || hp <= 1f) return;
            if (!CharacterApi.TrySpendFeature("relentless_endurance", 1)) return;
            total = hp - 1f;
            FeatureUi.Toast("Relentless Endurance!");
        }
    }

    internal static class OreGlow
    {
        /// <summary>
        /// Markers maps each ore node to its sphere. Seen holds the nodes found on the current
        /// Tick. Remove is a scratch list so that Markers is not changed while it is being
        /// enumerated.
        /// </summary>
        private static ConfigEntry<float> Range;
        private static Material Material;
        private static readonly Dictionary<ZNetView, GameObject> Markers = new Dictionary<ZNetView, GameObject>();
        private static readonly HashSet<ZNetView> Seen = new HashSet<ZNetView>();
        private static readonly List<ZNetView> Remove = new List<ZNetView>();

        internal static void Init()
        {
            Range = TWConfig.Bind("Races", "DwarfOreGlowRange", 25f,
                "Local ore glow radius. Buried silver requires Bonemass.", new AcceptableValueRange<float>(1f, 100f));
        }

        /// <summary>
        /// Ore that is not buried is always shown; buried ore is shown only if it is silver and
        /// Bonemass is defeated.
        /// </summary>
        internal static bool CanReveal(bool buried, bool silver, bool bonemass)
        {
            return !buried || (silver && bonemass);
        }

        /// <summary>
        /// Destroys every marker but keeps the shared Material for reuse.
        /// </summary>
        internal static void Clear()
        {
            foreach (var marker in Markers.Values)
                if (marker != null) Object.Destroy(marker);
            Markers.Clear();
        }

        /// <summary>
        /// Clears all markers whenever the player is missing or dead, Stonecunning is off, or there
        /// is no scene. Otherwise it adds or moves markers for matching ore in range and then drops
        /// markers for nodes not seen on this pass.
        /// </summary>
        internal static void Tick(Player player)
        {
            if (player == null || player.IsDead() || FeatureState.R == null || !FeatureState.Stonecunning || ZNetScene.instance == null)
            {
                Clear(); return;
            }
            bool bonemass = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_bonemass");
            Seen.Clear();
            foreach (var node in ZNetScene.instance.m_instances.Values)
            {
                // Compares squared distances to avoid a square root; a range of 25 checks against
                // 625.
                if (node == null || !node.IsValid() || (node.transform.position - player.transform.position).sqrMagnitude > Range.Value * Range.Value) continue;
                string prefab = Utils.GetPrefabName(node.gameObject).ToLowerInvariant();
                bool silver = prefab.Contains("silvervein");
                // Matches ore by lower-case substrings of the prefab name, and only objects with a
                // MineRock, MineRock5 or Destructible component pass.
                if (!silver && !prefab.Contains("copper") && !prefab.Contains("tinore") && !prefab.Contains("iron_ore") && !prefab.Contains("ironore")) continue;
                if (node.GetComponent<MineRock>() == null && node.GetComponent<MineRock5>() == null && node.GetComponent<Destructible>() == null) continue;
                var renderer = node.GetComponentInChildren<Renderer>();
                if (renderer == null) continue;
                var center = renderer.bounds.center;
                // Casts from 100 units above the renderer's center straight down for 200 units on
                // the terrain layer. A hit above the renderer's top counts the node as buried.
                var hitTerrain = Physics.Raycast(center + Vector3.up * 100f, Vector3.down, out var ray, 200f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
                if (!CanReveal(hitTerrain && ray.point.y > renderer.bounds.max.y, silver, bonemass)) continue;
                Seen.Add(node);
                if (!Markers.TryGetValue(node, out var marker))
                {
                    // At most 32 markers exist. A node over the cap is still added to Seen, and it
                    // gets a marker on a later Tick once a slot frees.
                    if (Markers.Count >= 32) continue;
                    marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    marker.name = "TWF_OreGlow";
                    // Removes the collider so the marker does not take part in physics or
                    // raycasts.
                    Object.Destroy(marker.GetComponent<Collider>());
                    marker.transform.localScale = Vector3.one * 0.25f;
                    // Creates the material once and shares it across markers. If neither shader is
                    // found, the new marker is destroyed and the node is skipped.
                    if (Material == null)
                    {
                        Shader shader = Shader.Find("GUI/Text Shader") ?? Shader.Find("Sprites/Default");
                        if (shader == null) { Object.Destroy(marker); continue; }
                        Material = new Material(shader) { color = new Color(0.65f, 0.85f, 1f, 0.8f) };
                    }
                    marker.GetComponent<Renderer>().sharedMaterial = Material;
                    var light = marker.AddComponent<Light>(); light.color = new Color(0.6f, 0.8f, 1f); light.range = 3f; light.intensity = 0.5f; light.shadows = LightShadows.None;
                    Markers[node] = marker;
                }
                marker.transform.position = center;
            }
            Remove.Clear();
            // Destroyed nodes compare equal to null in Unity, so their markers are also collected
            // here and removed with the ones no longer seen.
            foreach (var item in Markers) if (item.Key == null || !Seen.Contains(item.Key)) Remove.Add(item.Key);
            foreach (var k in Remove)
            {
                if (Markers[k] != null) Object.Destroy(Markers[k]);
                Markers.Remove(k);
            }
        }
    }
}
