// Stand-in for the game's own classes: EffectList, the prefabs (sounds, particles, ragdolls) an event spawns.

[Serializable]
public class EffectList
{
    public EffectList.EffectData[] m_effectPrefabs = new EffectList.EffectData[0];

    /// <summary>Instantiates each enabled effect at the position; attached ones follow baseParent.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        if (m_effectPrefabs == null) return created.ToArray();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            created.Add(go);
        }
        return created.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
    }
}
