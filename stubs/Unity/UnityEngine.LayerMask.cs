// Stand-in for Unity engine (UnityEngine core): UnityEngine.LayerMask, with only the members the mod uses.

namespace UnityEngine
{
    public struct LayerMask
    {
        // The game's layers by index (unused indices are empty).
        private static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", null, null, null,
        };

        // -1 for an unknown name.
        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        // Unknown names add nothing.
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
