using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BepInEx.Logging;
using TenthWorld.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace TenthWorld.Bestiary.Npcs
{
  /// <summary>
  /// Builds a humanoid, monster-AI NPC "creature" for the bestiary from a <see cref="HumanoidNpcSpec"/>.
  /// </summary>
  /// <remarks>
  /// <para>The vanilla Player is used as a template rather than building a NPC from
  /// scratch, so the humanoid rig, equipment visuals and networking come with it:</para>
  /// <list type="number">
  /// <item><description>Clone the vanilla <c>Player</c>.</description></item>
  /// <item><description>Swap <c>Player</c> out for <c>Humanoid</c> and copy every serialized
  /// Character/Humanoid field across (<see cref="CopySerializedFields"/>), then drop
  /// <c>PlayerController</c>/<c>Talker</c>/<c>Skills</c>.</description></item>
  /// <item><description>Strip vibration-only effects.</description></item>
  /// <item><description>Configure the <c>ZNetView</c> and <c>ZSyncTransform</c>.</description></item>
  /// <item><description>Assign always/random equipment.</description></item>
  /// <item><description>Add a <c>MonsterAI</c> and copy the serialized AI fields of an existing
  /// monster-AI template across.</description></item>
  /// <item><description>Add loot, and clone the player ragdoll and route death through it.</description></item>
  /// </list>
  /// </remarks>
  public static class HumanoidNpcBuilder
  {
    /// <summary>
    /// Everything declared by the given type itself, and by no subclass. Copying
    /// declared-only rather than walking the inheritance chain is what keeps
    /// <c>Player</c>'s own fields out of the <c>Humanoid</c>.
    /// </summary>
    private const BindingFlags DeclaredInstance =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
        BindingFlags.DeclaredOnly;

    /// <summary>Spec for each built NPC by prefab name, so <see cref="HumanoidNpcAppearance"/>
    /// can look up its look at runtime.</summary>
    private static readonly Dictionary<string, HumanoidNpcSpec> Specs =
        new Dictionary<string, HumanoidNpcSpec>();

    /// <summary>BepInEx log the builder writes to - the shared TenthWorld source.</summary>
    internal static ManualLogSource Log
    {
      get { return TWLog.Source; }
    }

    /// <summary>The spec a built NPC was made from, or null.</summary>
    internal static bool TryGetSpec(String prefabName, out HumanoidNpcSpec spec)
    {
      // Dictionary keys may not be null, so a null name is looked up under an empty key rather
      // than throwing.
      return Specs.TryGetValue(prefabName ?? "", out spec);
    }

    /// <summary>Clones the vanilla <c>Player</c> into a hostile humanoid with monster AI,
    /// loot, networking and a ragdoll, and returns it as a creature for JVL.
    /// Returns <c>null</c> (and logs the reason) on failure.</summary>
    /// <param name="spec">What to build. Null is a programming error.</param>
    public static CustomCreature Build(HumanoidNpcSpec spec)
    {
      if (spec == null) { throw new ArgumentNullException("spec"); }

      PrefabManager pm = PrefabManager.Instance;
      GameObject player = pm.GetPrefab("Player");
      // The prefab must exist and still carry a Player component, since the first build step swaps
      // that component out.
      if (player == null || player.GetComponent<Player>() == null)
      {
        Log.LogError("[Npc] vanilla 'Player' prefab not found - is this running before "
                     + "OnVanillaCreaturesAvailable?");
        return null;
      }

      // The clone takes the spec's name. A null result means nothing was built and no spec is
      // recorded.
      GameObject prefab = pm.CreateClonedPrefab(spec.PrefabName, player);
      if (prefab == null)
      {
        Log.LogError("[Npc] could not clone Player as '" + spec.PrefabName
                     + "' (name already used?)");
        return null;
      }

      // The swap must come first, because the later steps and TuneCharacter fetch the Humanoid
      // with GetComponent. Finish runs last, so it sees the finished prefab. Any exception in here
      // discards the whole clone.
      try
      {
        SwapPlayerForHumanoid(prefab, spec);
        SetupNetworking(prefab);
        SetupItems(prefab, spec);
        SetupAi(prefab, spec);
        SetupDrops(prefab, spec);
        SetupDeath(prefab, spec);
        if (spec.Look != null) { prefab.AddComponent<HumanoidNpcAppearance>(); }
        if (spec.TuneCharacter != null) { spec.TuneCharacter(prefab.GetComponent<Humanoid>()); }
        if (spec.Finish != null) { spec.Finish(prefab); }
      }
      catch (Exception ex)
      {
        Log.LogError("[Npc] building '" + spec.PrefabName + "' failed: " + ex);
        // The half-built clone is destroyed and its spec is not stored, so TryGetSpec never
        // returns a spec for a failed build.
        UnityEngine.Object.Destroy(prefab);
        return null;
      }

      // Stored only after a successful build. The indexer replaces an earlier spec of the same
      // name instead of throwing.
      Specs[spec.PrefabName] = spec;

      Log.LogInfo("[Npc] " + spec.PrefabName + " components: "
                  + String.Join(", ", prefab.GetComponents<Component>()
                      .Select(c => c.GetType().Name).ToArray()));

      CreatureConfig config = new CreatureConfig();
      config.Name = spec.NameToken;
      config.Group = spec.Group;
      config.Faction = spec.Faction;
      if (spec.SpawnConfigs != null)
      {
        foreach (SpawnConfig s in spec.SpawnConfigs) { config.AddSpawnConfig(s); }
      }

      return new CustomCreature(prefab, false, config);
    }

    /// <summary>
    /// Step 2: turn the clone's <c>Player</c> into a <c>Humanoid</c>. The serialized
    /// Character/Humanoid fields are copied across, then <c>Player</c> and the
    /// player-only components are destroyed.
    /// </summary>
    private static void SwapPlayerForHumanoid(GameObject root, HumanoidNpcSpec spec)
    {
      Player oldPlayer = root.GetComponent<Player>();
      // The Humanoid is added while Player still exists, because Player is the source of the copy.
      Humanoid human = root.AddComponent<Humanoid>();

      // DeclaredOnly copying needs one call per class level. Player's own fields are never copied.
      int copied = CopySerializedFields(oldPlayer, human, typeof(Character))
                   + CopySerializedFields(oldPlayer, human, typeof(Humanoid));

      Type[] playerOnly = { typeof(PlayerController), typeof(Talker), typeof(Skills) };
      for (int i = 0; i < playerOnly.Length; i++)
      {
        Component[] found = root.GetComponents(playerOnly[i]);
        // DestroyImmediate removes the components now. Destroy would only remove them at the end
        // of the frame, after the rest of Build has run.
        for (int j = 0; j < found.Length; j++) { UnityEngine.Object.DestroyImmediate(found[j]); }
      }

      // Player is itself a Humanoid, since its Humanoid fields were just read from it. It must go
      // at once, or GetComponent<Humanoid>() in later steps could return it instead of the new
      // component.
      UnityEngine.Object.DestroyImmediate(oldPlayer);

      Log.LogInfo(String.Format("[Npc] {0}: copied {1} Character/Humanoid fields, removed "
                                + "Player/PlayerController/Talker/Skills", spec.PrefabName, copied));

      // These overwrite the values just copied from Player.
      human.m_name = spec.NameToken;
      human.m_group = spec.Group;
      human.m_faction = spec.Faction;
      human.m_boss = false;
      human.m_health = spec.Health;
      // Zero and negative speeds both keep the copied Player value.
      if (spec.WalkSpeed > 0f) { human.m_walkSpeed = spec.WalkSpeed; }
      if (spec.RunSpeed > 0f) { human.m_runSpeed = spec.RunSpeed; }

      // fall back to the rig's 'EyePos' child when the copy left no eye
      if (human.m_eye == null)
      {
        // Find returns null when there is no such child, which leaves m_eye null.
        human.m_eye = root.transform.Find("EyePos");
      }

      int stripped = 0;
      // This takes public fields only, inherited ones included, so Character's public EffectLists
      // are stripped too. Non-public EffectList fields are left as copied.
      FieldInfo[] effectFields = typeof(Humanoid).GetFields(
          BindingFlags.Instance | BindingFlags.Public);
      for (int i = 0; i < effectFields.Length; i++)
      {
        if (effectFields[i].FieldType == typeof(EffectList))
        {
          stripped += StripVibrationEffects((EffectList)effectFields[i].GetValue(human));
        }
      }

      // This is replaced after stripping, so none of the copied pickup effects survive.
      human.m_pickupEffects = new EffectList();

      Log.LogInfo(String.Format("[Npc] {0}: stripped {1} vibration-only effects",
                                spec.PrefabName, stripped));
    }

    /// <summary>
    /// Step 3: a persistent network object; <c>ZSyncTransform</c> stops syncing body
    /// velocity and character parent.
    /// </summary>
    private static void SetupNetworking(GameObject root)
    {
      // The Player clone is expected to carry a ZNetView. If it does not, the null access throws
      // and Build discards the prefab.
      ZNetView nview = root.GetComponent<ZNetView>();
      // Persistent, so the NPC's ZDO is saved with the world. That ZDO holds the rolled look and
      // its done-flag.
      nview.m_persistent = true;
      nview.m_type = ZDO.ObjectType.Default;
      nview.m_distant = false;

      ZSyncTransform sync = root.GetComponent<ZSyncTransform>();
      // ZSyncTransform is optional. Without one, these two settings are simply skipped.
      if (sync != null)
      {
        sync.m_syncBodyVelocity = false;
        sync.m_characterParentSync = false;
      }
    }

    /// <summary>Clears the random-selection pools, then points the default items and
    /// random weapons at the resolved prefabs.</summary>
    private static void SetupItems(GameObject root, HumanoidNpcSpec spec)
    {
      Humanoid human = root.GetComponent<Humanoid>();

      // Names that do not resolve are skipped, so these arrays can be shorter than the spec's
      // lists, or empty.
      human.m_defaultItems = ResolveItems(spec.AlwaysEquip);
      human.m_randomWeapon = ResolveItems(spec.RandomWeapons);
      // The pools are set to empty arrays rather than null. Nothing from the Player template is
      // left to be picked at random.
      human.m_randomArmor = new GameObject[0];
      human.m_randomShield = new GameObject[0];
      human.m_randomSets = new Humanoid.ItemSet[0];
      human.m_randomItems = new Humanoid.RandomItem[0];
    }

    private static GameObject[] ResolveItems(String[] names)
    {
      List<GameObject> items = new List<GameObject>();
      // A null list is treated as empty.
      foreach (String name in names ?? new String[0])
      {
        GameObject item = PrefabManager.Instance.GetPrefab(name);
        // Only prefabs with an ItemDrop are accepted. Others are logged and skipped like a missing
        // name.
        if (item != null && item.GetComponent<ItemDrop>() != null)
        {
          items.Add(item);
        }
        else
        {
          Log.LogWarning("[Npc] item prefab '" + name + "' not found or has no ItemDrop - skipped");
        }
      }
      return items.ToArray();
    }

    /// <summary>
    /// Step 4: adds a <c>MonsterAI</c> and copies the serialized BaseAI/MonsterAI fields of
    /// the spec's AI template into it, then clears what belongs to the template alone.
    /// </summary>
    private static void SetupAi(GameObject root, HumanoidNpcSpec spec)
    {
      GameObject template = PrefabManager.Instance.GetPrefab(spec.AiTemplate);
      MonsterAI vanilla = template != null ? template.GetComponent<MonsterAI>() : null;

      // Player brings no AI, so a fresh MonsterAI is added and filled from the template.
      MonsterAI ai = root.AddComponent<MonsterAI>();
      if (vanilla != null)
      {
        // BaseAI is copied first and then MonsterAI, because DeclaredOnly copying covers one class
        // level per call.
        CopySerializedFields(vanilla, ai, typeof(BaseAI));
        CopySerializedFields(vanilla, ai, typeof(MonsterAI));
      }
      else
      {
        // Without a template, every AI field keeps its component default.
        Log.LogWarning("[Npc] AI template '" + spec.AiTemplate
                       + "' has no MonsterAI - using component defaults (will be dumb)");
      }

      // The template's alert/idle/wakeup/sleep effects belong to the template creature.
      ai.m_alertedEffects = new EffectList();
      // These are cleared after the copy, so none of them play on this NPC.
      ai.m_idleSound = new EffectList();
      ai.m_wakeupEffects = new EffectList();
      ai.m_sleepEffects = new EffectList();

      // m_consumeItems holds the template's own food items.
      ai.m_consumeItems = new List<ItemDrop>();
      // Set after the copy and before TuneAi, so a spec's TuneAi can still turn either back on.
      ai.m_circulateWhileCharging = false;
      ai.m_enableHuntPlayer = false;

      if (spec.TuneAi != null) { spec.TuneAi(ai); }
    }

    /// <summary>Optional loot.</summary>
    private static void SetupDrops(GameObject root, HumanoidNpcSpec spec)
    {
      // With no drops, any CharacterDrop on the clone is left as copied from Player.
      if (spec.Drops == null || spec.Drops.Length == 0) { return; }

      // Reuse the component the clone carries rather than add a second one.
      CharacterDrop drops = root.GetComponent<CharacterDrop>() ?? root.AddComponent<CharacterDrop>();
      // The list is replaced, not appended to, so no earlier drop entries remain.
      drops.m_drops = new List<CharacterDrop.Drop>();

      foreach (HumanoidNpcDrop spec_drop in spec.Drops)
      {
        GameObject loot = PrefabManager.Instance.GetPrefab(spec_drop.Prefab);
        if (loot == null)
        {
          Log.LogWarning("[Npc] drop prefab '" + spec_drop.Prefab + "' not found - skipped");
          continue;
        }
        // Max is raised to Min when lower: Min 3 with Max 1 always gives exactly 3.
        drops.m_drops.Add(new CharacterDrop.Drop
        {
          m_prefab = loot,
          m_amountMin = spec_drop.Min,
          m_amountMax = Math.Max(spec_drop.Min, spec_drop.Max),
          m_chance = spec_drop.Chance,
          m_levelMultiplier = spec_drop.LevelMultiplier
        });
      }
    }

    /// <summary>
    /// Step 5: clones <c>Player_ragdoll</c> as the NPC's own ragdoll, registers it, and
    /// points every death-effect slot that used the stock ragdoll at the clone.
    /// </summary>
    private static void SetupDeath(GameObject root, HumanoidNpcSpec spec)
    {
      Humanoid human = root.GetComponent<Humanoid>();

      // Without the stock ragdoll, the copied death effects keep spawning the Player ragdoll.
      GameObject stockRagdoll = PrefabManager.Instance.GetPrefab("Player_ragdoll");
      if (stockRagdoll == null)
      {
        Log.LogWarning("[Npc] 'Player_ragdoll' not found - leaving the Player death effects "
                       + "(loot will wait 60 s)");
        return;
      }

      GameObject ragdollPrefab = PrefabManager.Instance
          .CreateClonedPrefab(spec.PrefabName + "_ragdoll", stockRagdoll);
      if (ragdollPrefab == null)
      {
        return;   // name taken - keep the stock Player ragdoll in place
      }

      Ragdoll ragdoll = ragdollPrefab.GetComponent<Ragdoll>();
      // Loot comes from CharacterDrop on the character, not from the ragdoll.
      ragdoll.m_dropItems = false;
      // CorpseSeconds becomes the ragdoll lifetime, for example 0.5 s for a hag decoy.
      ragdoll.m_ttl = spec.CorpseSeconds;

      PrefabManager.Instance.AddPrefab(new CustomPrefab(ragdollPrefab, false));

      int swapped = 0;
      // Only slots whose prefab is named exactly "Player_ragdoll" are repointed. A null
      // m_effectPrefabs throws here and fails the whole build.
      for (int i = 0; i < human.m_deathEffects.m_effectPrefabs.Length; i++)
      {
        EffectList.EffectData data = human.m_deathEffects.m_effectPrefabs[i];
        if (data.m_prefab != null && data.m_prefab.name == "Player_ragdoll")
        {
          data.m_prefab = ragdollPrefab;
          swapped++;
        }
      }

      Log.LogInfo(String.Format("[Npc] {0}: ragdoll '{1}' registered (ttl {2}s, swapped into {3} "
                                + "death effect slot(s))",
                                spec.PrefabName, ragdollPrefab.name, spec.CorpseSeconds, swapped));
    }

    /// <summary>
    /// Copies the serialized (public, or <c>[SerializeField]</c>d) non-delegate fields
    /// declared directly on <paramref name="declaringType"/> from <paramref name="src"/>
    /// to <paramref name="dst"/>, cloning lists, arrays and effect lists so the two
    /// components never share mutable state. Returns how many fields were copied so the
    /// caller can log it.
    /// </summary>
    internal static int CopySerializedFields(
        object src, object dst, Type declaringType)
    {
      int count = 0;
      // Base-class fields are excluded, so a caller wanting several class levels calls this once
      // per level.
      FieldInfo[] fields = declaringType.GetFields(DeclaredInstance);
      for (int i = 0; i < fields.Length; i++)
      {
        FieldInfo field = fields[i];

        // Readonly, const and [NonSerialized] fields are not serialized state, so they are
        // skipped.
        if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) { continue; }
        // This mirrors Unity's rule that a private field is serialized only with [SerializeField].
        if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) { continue; }

        // Delegates are runtime state, not serialized data.
        if (typeof(Delegate).IsAssignableFrom(field.FieldType)) { continue; }

        // The field is counted even when the value copied is null.
        field.SetValue(dst, CloneContainer(field.GetValue(src)));
        count++;
      }
      return count;
    }

    /// <summary>Shallow-copies a list/array/effect-list so src and dst sharing content
    /// never shares the container itself, and returns every other value as is
    /// (plain values and Unity references alike are meant to be shared).</summary>
    private static object CloneContainer(object v)
    {
      if (v == null) { return null; }

      Type type = v.GetType();
      if (type.IsArray)
      {
        // The copy is shallow: the new array holds the same elements as the old one.
        return ((Array)v).Clone();
      }
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
      {
        // This uses List<T>'s copy constructor. The elements are shared, the list itself is not.
        return Activator.CreateInstance(type, v);
      }
      // Only m_effectPrefabs is carried into the new EffectList, and a null array becomes an empty
      // one.
      EffectList effects = v as EffectList;
      if (effects != null)
      {
        return new EffectList
        {
          m_effectPrefabs = effects.m_effectPrefabs == null
              ? new EffectList.EffectData[0]
              : (EffectList.EffectData[])effects.m_effectPrefabs.Clone()
        };
      }
      // Any other class instance, not only Unity references, ends up shared between src and dst.
      return v;
    }

    /// <summary>
    /// Drops every <see cref="EffectList.EffectData"/> whose prefab name contains "vibration",
    /// in place, and reports how many it removed. These effects are meant for the local
    /// player's controller and have no place on an NPC. Anything without a prefab
    /// reference is kept.
    /// </summary>
    private static int StripVibrationEffects(EffectList list)
    {
      if (list == null || list.m_effectPrefabs == null) { return 0; }

      // Example: five entries, two with "Vibration" in the prefab name, leave three entries and
      // return 2.
      int before = list.m_effectPrefabs.Length;
      // A new array is assigned, so any other holder of the old array keeps all its entries. Null
      // entries are kept.
      list.m_effectPrefabs = list.m_effectPrefabs
          .Where(e => e == null
                      || e.m_prefab == null
                      || e.m_prefab.name.IndexOf("vibration",
                             StringComparison.OrdinalIgnoreCase) < 0)
          .ToArray();
      return before - list.m_effectPrefabs.Length;
    }
  }
}
