// Stand-in for Jotunn (mod library): Jotunn.Entities.CustomPrefab, with only the members the mod uses.

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }
}
