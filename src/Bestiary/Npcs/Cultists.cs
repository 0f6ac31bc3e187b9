/*
 * Defines the four cult NPCs (the cultist, the necromancer, the green hag and her decoy) and
 * registers the staff item the necromancer carries. Build picks a variant spec by the def's id and
 * fills in its spawn entries. Each spec starts from Common and then overrides gear, loot, looks,
 * AI tuning and the components added at the end. RegisterItems must run before the necromancer is
 * built: its staff is looked up by prefab name at build time, and a missing staff is skipped with
 * a warning.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Bestiary.Npcs
{
  /// <summary>Definitions for the humanoid cult: two robed human casters and the hag with her decoys.</summary>
  internal static class Cultists
  {
    /// <summary>Item prefab name of the necromancer's staff.</summary>
    public const string StaffItem = "TW_NecroStaff";

    /// <summary>
    /// Animation name the cloned attack plays in place of the imp fireball's own animation.
    /// </summary>
    private const string StaffAnimation = "staff_fireball0";

    public static void AddLocalization()
    {
      // These keys must match the lowercased tokens set in RegisterItems. "TW_NecroStaff" becomes
      // "$tw_necrostaff_name".
      TWLoc.Add(new Dictionary<string, string>
      {
        { "tw_necrostaff_name", "Necromancer's staff" },
        { "tw_necrostaff_desc", "A gnarled staff that hurls slow bolts of deathly energy." }
      });
    }

    /// <summary>The caster's staff: a clone of StaffFireball with the imp fireball's attack,
    /// its own animation, damage and AI attack settings.</summary>
    public static void RegisterItems()
    {
      GameObject fireballSrc = PrefabManager.Instance.GetPrefab("imp_fireball_attack");
      ItemDrop fireball = fireballSrc != null ? fireballSrc.GetComponent<ItemDrop>() : null;
      // With no imp fireball there is no projectile attack to copy, so the staff is never
      // registered.
      if (fireball == null)
      {
        TWLog.Error("[Bestiary] imp_fireball_attack not found - TW_Necromancer will have no staff");
        return;
      }

      // The clone keeps the StaffFireball model and item setup; only its shared data is rewritten
      // below.
      CustomItem item = new CustomItem(StaffItem, "StaffFireball");
      ItemDrop.ItemData.SharedData s = item.ItemDrop != null ? item.ItemDrop.m_itemData.m_shared : null;
      if (s == null)
      {
        TWLog.Error("[Bestiary] could not clone StaffFireball");
        return;
      }

      s.m_name = "$" + StaffItem.ToLowerInvariant() + "_name";
      s.m_description = "$" + StaffItem.ToLowerInvariant() + "_desc";

      // Cloning means the edits below change only the staff's attack, not the imp's shared attack
      // object.
      Attack a = fireball.m_itemData.m_shared.m_attack.Clone();
      a.m_attackAnimation = StaffAnimation;
      // With zero stamina and eitr cost, the AI can keep casting.
      a.m_attackStamina = 0f;
      a.m_attackEitr = 0f;
      a.m_attackChainLevels = 0;
      s.m_attack = a;
      // A default Attack replaces the cloned staff's secondary attack.
      s.m_secondaryAttack = new Attack();

      // The per-level table is emptied, so higher item levels add no damage.
      s.m_damages = new HitData.DamageTypes { m_blunt = 8f, m_spirit = 22f };
      s.m_damagesPerLevel = new HitData.DamageTypes();
      s.m_attackForce = 20f;
      // The AI uses the staff only when its target is between 4 m and 20 m away, at most once
      // every 4.5 s, and within 20° of facing.
      s.m_aiAttackRange = 20f;
      s.m_aiAttackRangeMin = 4f;
      s.m_aiAttackInterval = 4.5f;
      s.m_aiAttackMaxAngle = 20f;
      s.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;

      ItemManager.Instance.AddItem(item);
      TWLog.Info("[Bestiary] item " + StaffItem + " registered (projectile "
                  + (a.m_attackProjectile != null ? a.m_attackProjectile.name : "none")
                  + ", anim " + StaffAnimation + ")");
    }

    /// <summary>Builds one cult creature from its def and attaches the C# behaviour it carries.
    /// Returns null for an unknown id.</summary>
    public static CustomCreature Build(CreatureDef def)
    {
      HumanoidNpcSpec spec;
      // An unknown id logs an error and returns null, so callers must handle a null creature.
      switch (def.Id)
      {
        case "Cultist":     spec = CultistSpec(def); break;
        case "Necromancer": spec = NecromancerSpec(def); break;
        case "GreenHag":    spec = HagSpec(def, false); break;
        case "HagDecoy":    spec = HagSpec(def, true); break;
        default:
          TWLog.Error("[Bestiary] no humanoid spec for " + def.Id);
          return null;
      }

      // Spawns is set after the variant spec so every variant gets it. def.Spawns must not be
      // null, because Array.ConvertAll throws on a null array.
      spec.SpawnConfigs = Array.ConvertAll(def.Spawns, r => r.ToConfig(def.Prefab));
      return HumanoidNpcBuilder.Build(spec);
    }

    // ---------------------------------------------------------------- shared bits

    private static HumanoidNpcSpec Common(CreatureDef def)
    {
      // A def with no faction falls back to Demon.
      return new HumanoidNpcSpec
      {
        PrefabName = def.Prefab,
        NameToken = "$" + def.NameKey,
        Group = def.Group,
        Faction = def.Faction ?? Character.Faction.Demon,
        Health = def.Health,
        RunSpeed = 5.5f,
        CorpseSeconds = 20f,
        AiTemplate = "Goblin",
        TuneAi = ai =>
        {
          ai.m_maxChaseDistance = 100f;
          // Max keeps a larger template view range: a Goblin range of 20 becomes 30, while 40
          // would stay 40.
          ai.m_viewRange = Mathf.Max(ai.m_viewRange, 30f);
        }
      };
    }

    /// <summary>The ordinary cultist: mage robes and a club or knife.</summary>
    private static HumanoidNpcSpec CultistSpec(CreatureDef def)
    {
      HumanoidNpcSpec spec = Common(def);
      spec.AlwaysEquip = new[] { "ArmorMageChest", "ArmorMageLegs", "HelmetMage" };
      // Weapon pool for the Humanoid's random weapon, separate from the fixed robes.
      spec.RandomWeapons = new[] { "Club", "KnifeFlint" };
      spec.Drops = new[]
      {
        new HumanoidNpcDrop { Prefab = "Coins", Min = 1, Max = 5, Chance = 0.7f },
        new HumanoidNpcDrop { Prefab = "Bloodbag", Min = 1, Max = 1, Chance = 0.15f }
      };
      // Half the cultists roll the female model, with three skin tones and three hair colours.
      spec.Look = Look(0.5f, new[] { new Vector3(0.9f, 0.85f, 0.85f), new Vector3(0.8f, 0.7f, 0.66f),
                                     new Vector3(0.62f, 0.5f, 0.44f) },
                       new[] { new Vector3(0.1f, 0.09f, 0.09f), new Vector3(0.22f, 0.15f, 0.1f),
                               new Vector3(0.5f, 0.5f, 0.5f) });

      spec.Finish = go => go.AddComponent<TWTintLater>();
      return spec;
    }

    /// <summary>The man who raises the dead: mage robes, the necromancer's staff and a knife.</summary>
    private static HumanoidNpcSpec NecromancerSpec(CreatureDef def)
    {
      HumanoidNpcSpec spec = Common(def);
      // Faster than the 5.5 set in Common.
      spec.RunSpeed = 6f;
      spec.AlwaysEquip = new[] { "ArmorMageChest", "ArmorMageLegs", "HelmetMage", StaffItem, "KnifeFlint" };
      // An empty pool means the staff and knife both come from the always-equipped list.
      spec.RandomWeapons = new string[0];
      spec.Drops = new[]
      {
        new HumanoidNpcDrop { Prefab = "Coins", Min = 8, Max = 22, Chance = 1f },
        new HumanoidNpcDrop { Prefab = "Bloodbag", Min = 1, Max = 2, Chance = 0.5f },
        new HumanoidNpcDrop { Prefab = "BoneFragments", Min = 2, Max = 5, Chance = 0.6f }
      };
      spec.Look = Look(0.4f, new[] { new Vector3(0.85f, 0.82f, 0.85f), new Vector3(0.7f, 0.64f, 0.62f) },
                       new[] { new Vector3(0.08f, 0.08f, 0.09f), new Vector3(0.6f, 0.6f, 0.62f) });
      // This replaces Common's TuneAi completely, so the chase distance must be set again here;
      // the view range floor rises to 35.
      spec.TuneAi = ai =>
      {
        ai.m_maxChaseDistance = 100f;
        ai.m_viewRange = Mathf.Max(ai.m_viewRange, 35f);
      };
      spec.Finish = go =>
      {
        go.AddComponent<TWRaiser>().Kind = TWRaiseKind.NecroSkeleton;
        // a mage is a ranged fighter: keep some distance from the target
        go.AddComponent<TWKeepDistance>();
        go.AddComponent<TWTintLater>();
      };
      return spec;
    }

    /// <summary>One hag. The real hag carries the decoy deployer; a decoy is dressed like her
    /// but empty-handed, without loot, and leaves its corpse almost at once.</summary>
    private static HumanoidNpcSpec HagSpec(CreatureDef def, bool decoy)
    {
      HumanoidNpcSpec spec = Common(def);
      spec.AlwaysEquip = new[] { "ArmorRagsChest", "ArmorRagsLegs", "HelmetPointyHat", "CapeLinen" };
      // the real hag fights with a knife; decoys carry no weapon
      spec.RandomWeapons = decoy ? new string[0] : new[] { "KnifeFlint" };
      spec.RunSpeed = decoy ? 6f : 5.5f;
      // This becomes the ragdoll's time to live, so a decoy's body vanishes after half a second.
      spec.CorpseSeconds = decoy ? 0.5f : 20f;
      // The builder sets up loot only when Drops is non-empty, so decoys get no CharacterDrop
      // changes at all.
      spec.Drops = decoy ? new HumanoidNpcDrop[0] : new[]
      {
        new HumanoidNpcDrop { Prefab = "Coins", Min = 6, Max = 18, Chance = 0.9f },
        new HumanoidNpcDrop { Prefab = "Guck", Min = 1, Max = 2, Chance = 0.4f },
        new HumanoidNpcDrop { Prefab = "Ooze", Min = 1, Max = 2, Chance = 0.4f }
      };
      spec.Look = Look(1f, new[] { new Vector3(0.55f, 0.85f, 0.5f), new Vector3(0.62f, 0.8f, 0.55f) },
                       new[] { new Vector3(0.55f, 0.58f, 0.55f), new Vector3(0.4f, 0.42f, 0.4f) });
      spec.Finish = go =>
      {
        // The real hag and her decoy get different components; both are tinted afterwards.
        if (decoy) { go.AddComponent<TWDecoy>(); }
        else { go.AddComponent<TWHagDecoys>(); }
        go.AddComponent<TWTintLater>();
      };
      return spec;
    }

    /// <summary>
    /// Female is a 0..1 chance: 0.4 gives the female model when Random.value is below 0.4. Skin and
    /// hair colours vary by variant; the hair and beard pools are shared.
    /// </summary>
    private static HumanoidNpcLook Look(float female, Vector3[] skin, Vector3[] hair)
    {
      return new HumanoidNpcLook
      {
        FemaleChance = female,
        // "" entries roll a bald head
        MaleHair = new[] { "Hair1", "Hair3", "Hair5", "Hair7", "" },
        FemaleHair = new[] { "Hair2", "Hair4", "Hair6", "Hair8", "Hair10" },
        MaleBeard = new[] { "Beard1", "Beard3", "Beard5", "Beard7" },
        MaleBeardChance = 0.5f,
        SkinTones = skin,
        HairColors = hair
      };
    }
  }
}
