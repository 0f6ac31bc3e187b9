// Stand-in for the game's own classes: VisEquipment, what a character visibly wears: body model, skin and hair
// colours, hair and beard, helmet. The setters write the look to the ZDO; UpdateVisuals (every LateUpdate) reads it
// back and rebuilds what changed.

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;
    public Transform m_rightHand;
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public VisEquipment.PlayerModel[] m_models = new VisEquipment.PlayerModel[0];

    public int m_modelIndex;
    public int m_currentHelmetItemHash;
    public int m_currentHairItemHash;
    public int m_currentBeardItemHash;
    public GameObject m_helmetItemInstance;
    public GameObject m_hairItemInstance;
    public GameObject m_beardItemInstance;

    private ZNetView m_nview;
    private Vector3 m_skinColor = Vector3.one;
    private int m_hairItem;
    private int m_beardItem;
    private string m_helmetItem = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (GetComponent<Player>() != null) m_isPlayer = true;
    }

    private void LateUpdate() => UpdateVisuals();

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public void SetModel(int index)
    {
        m_modelIndex = index;
        Zdo?.Set(ZDOVars.s_modelIndex, index, false);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        Zdo?.Set(ZDOVars.s_skinColor, color);
    }

    public void SetHairColor(Vector3 color) => Zdo?.Set(ZDOVars.s_hairColor, color);

    public void SetHairItem(int hash)
    {
        m_hairItem = hash;
        Zdo?.Set(ZDOVars.s_hairItem, hash, false);
    }

    public void SetBeardItem(int hash)
    {
        m_beardItem = hash;
        Zdo?.Set(ZDOVars.s_beardItem, hash, false);
    }

    public void SetHelmetItem(string name) => m_helmetItem = name ?? "";

    public Vector3 GetSkinColor() => m_skinColor;

    /// <summary>Applies the look kept in the ZDO: model, hair, beard and helmet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        ZDO zdo = Zdo;
        if (zdo != null)
        {
            m_modelIndex = zdo.GetInt(ZDOVars.s_modelIndex, m_modelIndex);
            m_skinColor = zdo.GetVec3(ZDOVars.s_skinColor, m_skinColor);
            m_hairItem = zdo.GetInt(ZDOVars.s_hairItem, m_hairItem);
            m_beardItem = zdo.GetInt(ZDOVars.s_beardItem, m_beardItem);
        }
        if (m_bodyModel != null && m_modelIndex >= 0 && m_modelIndex < m_models.Length && m_models[m_modelIndex] != null
            && m_models[m_modelIndex].m_mesh != null && m_bodyModel.sharedMesh != m_models[m_modelIndex].m_mesh)
            m_bodyModel.sharedMesh = m_models[m_modelIndex].m_mesh;
        // The skin colour goes on the body's own copy of its material.
        Color skin = new Color(m_skinColor.x, m_skinColor.y, m_skinColor.z);
        if (m_bodyModel != null && m_bodyModel.sharedMaterial != null && m_bodyModel.sharedMaterial.GetColor("_SkinColor") != skin)
            m_bodyModel.materials[0].SetColor("_SkinColor", skin);
        int helmetHash = string.IsNullOrEmpty(m_helmetItem) ? 0 : m_helmetItem.GetStableHashCode();
        SetHelmetEquipped(helmetHash, m_hairItem);
        SetAttachedItem(ref m_currentHairItemHash, ref m_hairItemInstance, m_hairItem);
        SetAttachedItem(ref m_currentBeardItemHash, ref m_beardItemInstance, m_beardItem);
    }

    /// <summary>Puts on (or takes off) the helmet; true when the helmet shown changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetHelmetEquipped(int hash, int hairHash)
    {
        if (m_currentHelmetItemHash == hash) return false;
        SetAttachedItem(ref m_currentHelmetItemHash, ref m_helmetItemInstance, hash);
        return true;
    }

    /// <summary>Replaces the shown item on the head with the item of that name hash (none for 0).</summary>
    private void SetAttachedItem(ref int current, ref GameObject instance, int hash)
    {
        if (current == hash) return;
        current = hash;
        if (instance != null) Object.Destroy(instance);
        instance = null;
        if (hash == 0 || m_helmet == null) return;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        instance = new GameObject(prefab != null ? prefab.name : hash.ToString());
        instance.transform.SetParent(m_helmet, false);
    }

    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
    }
}
