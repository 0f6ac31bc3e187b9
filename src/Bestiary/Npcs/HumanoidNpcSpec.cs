using System;
using Jotunn.Configs;
using UnityEngine;

namespace TenthWorld.Bestiary.Npcs
{
  /// <summary>A drop table entry: a loot prefab, how many, and how likely.</summary>
  public sealed class HumanoidNpcDrop
  {
    /// <summary>
    /// By default an entry drops one Coins at full chance.
    /// </summary>
    public String Prefab = "Coins";
    public Int32 Min = 1;
    /// <summary>
    /// A Max below Min is raised to Min when the drop is built.
    /// </summary>
    public Int32 Max = 1;
    /// <summary>
    /// Passed unchanged to CharacterDrop.Drop.m_chance.
    /// </summary>
    public Single Chance = 1f;
    /// <summary>
    /// Passed to m_levelMultiplier, and off unless set.
    /// </summary>
    public Boolean LevelMultiplier;
  }

  /// <summary>
  /// Everything needed to build and register one humanoid hostile NPC.
  /// </summary>
  public sealed class HumanoidNpcSpec
  {
    /// <summary>Unique Unity prefab name.</summary>
    public String PrefabName;

    /// <summary>
    /// Display-name localization token, e.g. <c>$tw_bandit_name</c>.
    /// </summary>
    public String NameToken;

    /// <summary>What the NPC looks like; null leaves the base look.</summary>
    public HumanoidNpcLook Look;

    /// <summary><c>Character.m_group</c>.</summary>
    public String Group = "";

    /// <summary><c>Character.Faction</c>.</summary>
    public Character.Faction Faction = Character.Faction.PlainsMonsters;

    /// <summary><c>Character.m_health</c>.</summary>
    public Single Health = 60f;

    /// <summary>Walk speed; negative leaves the cloned Player's unchanged.</summary>
    public Single WalkSpeed = -1f;

    /// <summary>Run speed; negative leaves the cloned Player's unchanged.</summary>
    public Single RunSpeed = -1f;

    /// <summary>Prefab names always equipped.</summary>
    public String[] AlwaysEquip = new String[0];

    /// <summary>Prefab names of the weapons to pick from at random.</summary>
    public String[] RandomWeapons = new String[0];

    /// <summary>CharacterDrop entries; loot is set up only when this is non-empty.</summary>
    public HumanoidNpcDrop[] Drops = new HumanoidNpcDrop[0];

    /// <summary>Prefab name whose <see cref="MonsterAI"/> is copied into the NPC as its brain.</summary>
    public String AiTemplate = "Goblin";

    /// <summary>Optional tweaks to the brain after it is built.</summary>
    public Action<MonsterAI> TuneAi;

    /// <summary>Optional tweaks on the cloned <c>Humanoid</c>, after every other setup step.</summary>
    public Action<Humanoid> TuneCharacter;

    /// <summary>Adds the components the NPC carries.</summary>
    public Action<GameObject> Finish;

    /// <summary>
    /// How long the corpse stays before it is removed.
    /// </summary>
    public Single CorpseSeconds = 20f;

    /// <summary>Spawn entries for the creature.</summary>
    public SpawnConfig[] SpawnConfigs = new SpawnConfig[0];
  }
}
