/*
 * Defines bandit NPCs and their bow. AddLocalization and RegisterItems set up the name text and
 * the TW_BanditBow item, which is a clone of the vanilla Bow using draugr_bow's attack. Build then
 * picks the spec for the definition's id. Each spec starts from Common, which sets the shared
 * health, faction, Goblin AI template, AI tuning and a randomized Look, and then adds its own
 * equipment, weapon pool, drops and optional finishing step before HumanoidNpcBuilder creates the
 * creature. The archer spec names BowItem, so that item needs to be registered for the archer to
 * have a bow.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Bestiary.Npcs;

/// <summary>Bandit NPCs: humanoids built on a shared AI template, with loot dropped at the corpse and a randomized appearance.</summary>
internal static class Bandits
{
    public const string BowItem = "TW_BanditBow";
    private const string BowAnimation = "bow_fire";

    public static void AddLocalization()
    {
        TWLoc.Add(new Dictionary<string, string> { { "tw_banditbow_name", "Crude bow" } });
    }

    public static void RegisterItems()
    {
        // Depends on the game prefabs being loaded. Without draugr_bow the item is never
        // registered, and only an error is logged.
        GameObject draugr = PrefabManager.Instance.GetPrefab("draugr_bow");
        ItemDrop source = draugr != null ? draugr.GetComponent<ItemDrop>() : null;
        if (source == null)
        {
            TWLog.Error("[Bestiary] draugr_bow not found - TW_BanditArcher will have no bow");
            return;
        }
        CustomItem item = new CustomItem(BowItem, "Bow");
        ItemDrop drop = item.ItemDrop;   // a clone of the vanilla Bow
        if (drop == null)
        {
            TWLog.Error("[Bestiary] could not clone the Bow item");
            return;
        }
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        ItemDrop.ItemData.SharedData srcShared = source.m_itemData.m_shared;
        // Builds the token from the item id: "TW_BanditBow" becomes "$tw_banditbow_name", which
        // matches the key added in AddLocalization.
        shared.m_name = "$" + BowItem.ToLowerInvariant() + "_name";
        shared.m_description = "";
        // The attack is cloned so that the changes below do not alter draugr_bow's own shared
        // attack.
        Attack attack = srcShared.m_attack.Clone();   // draugr_bow's projectile
        attack.m_attackAnimation = BowAnimation;
        // No draw time and no stamina cost, so the AI fires with the bow_fire animation without
        // drawing the bow.
        attack.m_bowDraw = false;
        attack.m_drawDurationMin = 0f;
        attack.m_attackStamina = 0f;
        shared.m_attack = attack;
        shared.m_secondaryAttack = new Attack();   // enemy bows are not charged
        shared.m_ammoType = "";
        shared.m_damages = new HitData.DamageTypes { m_pierce = 14f };   // crude but real
        shared.m_damagesPerLevel = new HitData.DamageTypes();
        shared.m_attackForce = 20f;
        shared.m_aiAttackRange = 22f;
        // The AI shoots at targets between 6 m and 22 m away, at most once every 3.5 s, and within
        // 10 degrees of facing.
        shared.m_aiAttackRangeMin = 6f;
        shared.m_aiAttackInterval = 3.5f;
        shared.m_aiAttackMaxAngle = 10f;
        shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
        ItemManager.Instance.AddItem(item);
        TWLog.Info("[Bestiary] item TW_BanditBow registered (projectile " +
                   (attack.m_attackProjectile != null ? attack.m_attackProjectile.name : "none") + ", anim bow_fire)");
    }

    public static CustomCreature Build(CreatureDef def)
    {
        HumanoidNpcSpec spec;
        // Only these three ids have a spec. Any other id logs an error and returns null, so
        // callers need to handle a null creature.
        switch (def.Id)
        {
            case "Bandit": spec = BanditSpec(def); break;
            case "BanditArcher": spec = ArcherSpec(def); break;
            case "BanditCaptain": spec = CaptainSpec(def); break;
            default:
                TWLog.Error("[Bestiary] no humanoid spec for " + def.Id);
                return null;
        }
        // Each spawn rule of the definition becomes a spawn config for this prefab.
        spec.SpawnConfigs = Array.ConvertAll(def.Spawns, r => r.ToConfig(def.Prefab));
        return HumanoidNpcBuilder.Build(spec);
    }

    private static HumanoidNpcSpec Common(CreatureDef def)
    {
        return new HumanoidNpcSpec
        {
            PrefabName = def.Prefab,
            NameToken = "$" + def.NameKey,
            Group = def.Group,
            Faction = def.Faction ?? Character.Faction.PlainsMonsters,
            Health = def.Health,
            RunSpeed = 5.5f,
            CorpseSeconds = 20f,
            AiTemplate = "Goblin",
            TuneAi = ai =>
            {
                ai.m_maxChaseDistance = 100f;
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, 30f);   // see at least 30 m
            },
            Look = Look(),
        };
    }

    private static HumanoidNpcSpec BanditSpec(CreatureDef def)
    {
        HumanoidNpcSpec s = Common(def);
        s.AlwaysEquip = new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" };
        s.RandomWeapons = new[] { "Club", "AxeStone", "AxeFlint" };
        s.Drops = new[]
        {
            new HumanoidNpcDrop { Prefab = "Coins", Min = 2, Max = 6, Chance = 1f },                 // a little money
            new HumanoidNpcDrop { Prefab = "LeatherScraps", Min = 1, Max = 2, Chance = 0.3f },      // a little skin
            new HumanoidNpcDrop { Prefab = "Flint", Min = 1, Max = 3, Chance = 0.3f },
        };
        return s;
    }

    private static HumanoidNpcSpec ArcherSpec(CreatureDef def)
    {
        HumanoidNpcSpec s = Common(def);
        // The bow and the flint knife are both fixed equipment. An empty pool means nothing is
        // picked at random.
        s.AlwaysEquip = new[] { "ArmorLeatherChest", "ArmorLeatherLegs", BowItem, "KnifeFlint" };
        s.RandomWeapons = new string[0];
        s.Drops = new[]
        {
            new HumanoidNpcDrop { Prefab = "Coins", Min = 2, Max = 5, Chance = 1f },
            new HumanoidNpcDrop { Prefab = "ArrowWood", Min = 3, Max = 8, Chance = 0.7f },
            new HumanoidNpcDrop { Prefab = "ArrowFlint", Min = 2, Max = 5, Chance = 0.3f },
        };
        return s;
    }

    private static HumanoidNpcSpec CaptainSpec(CreatureDef def)
    {
        HumanoidNpcSpec s = Common(def);
        // Overrides the 5.5 default from Common. Finish adds the rally component to the built
        // creature.
        s.RunSpeed = 6f;
        s.AlwaysEquip = new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather" };
        s.RandomWeapons = new[] { "SwordBronze", "AxeBronze" };
        s.Drops = new[]
        {
            new HumanoidNpcDrop { Prefab = "Coins", Min = 10, Max = 25, Chance = 1f },
            new HumanoidNpcDrop { Prefab = "DeerHide", Min = 1, Max = 2, Chance = 0.5f },
            new HumanoidNpcDrop { Prefab = "LeatherScraps", Min = 2, Max = 4, Chance = 0.5f },
        };
        s.Finish = go => go.AddComponent<TWCaptainRally>();
        return s;
    }

    private static HumanoidNpcLook Look()
    {
        HumanoidNpcLook look = new HumanoidNpcLook();
        look.FemaleChance = 0.40f;
        look.MaleHair = new[] { "Hair1", "Hair3", "Hair5", "Hair7", "Hair9", "Hair11", "Hair13", "" };
        look.FemaleHair = new[] { "Hair2", "Hair4", "Hair6", "Hair8", "Hair10", "Hair12", "Hair14", "Hair16" };
        look.MaleBeard = new[] { "Beard1", "Beard3", "Beard5", "Beard7", "Beard9", "Beard11" };
        look.MaleBeardChance = 0.6f;
        look.SkinTones = new[] { new Vector3(1f, 1f, 1f), new Vector3(0.91f, 0.78f, 0.67f), new Vector3(0.8f, 0.62f, 0.48f), new Vector3(0.62f, 0.45f, 0.33f), new Vector3(0.45f, 0.31f, 0.22f) };
        look.HairColors = new[] { new Vector3(0.12f, 0.1f, 0.09f), new Vector3(0.27f, 0.17f, 0.1f), new Vector3(0.42f, 0.28f, 0.17f), new Vector3(0.55f, 0.24f, 0.12f), new Vector3(0.85f, 0.7f, 0.4f), new Vector3(0.62f, 0.62f, 0.6f) };
        return look;
    }
}
