// Stand-in for Jotunn (mod library): Jotunn.Managers.CreatureManager, with only the members the mod uses.

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();
        public static Action OnVanillaCreaturesAvailable;

        private readonly List<CustomCreature> m_creatures = new List<CustomCreature>();

        /// <summary>
        /// Adds the creature's prefab (PrefabManager, ZNetScene) and its spawn entries to the game's spawn lists: the
        /// same SpawnData objects, so later changes to custom.Spawns reach the spawner.
        /// </summary>
        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature.Prefab == null || m_creatures.Contains(customCreature)) return false;
            if (!PrefabManager.Instance.AddPrefab(new CustomPrefab(customCreature.Prefab, false))) return false;
            m_creatures.Add(customCreature);
            SpawnSystem.m_spawnLists.AddRange(customCreature.Spawns);
            return true;
        }
    }
}
