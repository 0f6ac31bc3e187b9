// Stand-in for the game's own classes: ItemDrop, an item lying in the world, and ItemData, an item (in an inventory
// or on the ground) with the SharedData that every item of its kind shares. A dropped item keeps its data in its ZDO.

public class ItemDrop : MonoBehaviour, Hoverable
{
    public ItemDrop.ItemData m_itemData = new ItemDrop.ItemData();
    private ZNetView m_nview;

    /// <summary>Takes the item's data from its ZDO when one was saved there, else saves the prefab's data to it. The data
    /// names the item's prefab, found by this instance's name (a copy of a prefab's data names the copy itself).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) ?? m_itemData.m_dropPrefab;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool("itemSaved")) LoadFromZDO(m_itemData, zdo);
        else if (m_nview.IsOwner()) SaveToZDO(m_itemData, zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    /// <summary>Puts a copy of the item into the world. The copy replaces the new instance's own data after its Awake
    /// and is saved to its ZDO.</summary>
    public static ItemDrop DropItem(ItemDrop.ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    /// <summary>Writes the item's own values (not the shared ones) to the ZDO; a slot number keeps several items apart.</summary>
    public static void SaveToZDO(ItemDrop.ItemData itemData, ZDO zdo, int slot = -1)
    {
        string p = slot >= 0 ? slot + "_" : "";
        zdo.Set(p + "itemSaved", true);
        zdo.Set(p + "stack", itemData.m_stack);
        zdo.Set(p + "durability", itemData.m_durability);
        zdo.Set(p + "quality", itemData.m_quality);
        zdo.Set(p + "variant", itemData.m_variant);
        zdo.Set(p + "crafterID", itemData.m_crafterID);
        zdo.Set(p + "crafterName", itemData.m_crafterName ?? "");
        int count = 0;
        if (itemData.m_customData != null)
        {
            foreach (KeyValuePair<string, string> kv in itemData.m_customData)
            {
                zdo.Set(p + "data_" + count, kv.Key);
                zdo.Set(p + "data__" + count, kv.Value ?? "");
                count++;
            }
        }
        zdo.Set(p + "dataCount", count);
    }

    public static void LoadFromZDO(ItemDrop.ItemData itemData, ZDO zdo, int slot = -1)
    {
        string p = slot >= 0 ? slot + "_" : "";
        itemData.m_stack = zdo.GetInt(p + "stack", itemData.m_stack);
        itemData.m_durability = zdo.GetFloat(p + "durability", itemData.m_durability);
        itemData.m_quality = zdo.GetInt(p + "quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt(p + "variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(p + "crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(p + "crafterName", itemData.m_crafterName);
        itemData.m_customData = new Dictionary<string, string>();
        int count = zdo.GetInt(p + "dataCount", 0);
        for (int i = 0; i < count; i++)
            itemData.m_customData[zdo.GetString(p + "data_" + i, "")] = zdo.GetString(p + "data__" + i, "");
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public ItemDrop.ItemData.SharedData m_shared = new ItemDrop.ItemData.SharedData();

        /// <summary>A copy with its own custom data; the SharedData stays shared, as for every item of the kind.</summary>
        public ItemDrop.ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow;
        }

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Helmet
            || m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Shoulder;

        /// <summary>The weapon's damage at this item's quality.</summary>
        public HitData.DamageTypes GetDamage() => m_shared.m_damages.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1));

        public float GetArmor() => m_shared.m_armor + m_shared.m_armorPerLevel * Mathf.Max(0, m_quality - 1);

        public float GetWeight() => m_shared.m_weight * m_stack;

        /// <summary>The item's tooltip with the game's raw $tokens (the UI localises it).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool useNormalize = false)
        {
            // This stub's tooltip leaves out durability, the item's skill and set bonuses. The
            // game's tooltip lists them for items that have them.
            SharedData s = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var sb = new System.Text.StringBuilder(256);
            sb.Append(s.m_description);
            sb.Append("\n");
            if (!string.IsNullOrEmpty(item.m_crafterName)) sb.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            if (s.m_maxQuality > 1) sb.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            sb.Append("\n$item_weight: <color=orange>").Append((s.m_weight * stack).ToString("0.0")).Append("</color>");
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
            {
                if (s.m_food > 0f) sb.Append("\n$item_food_health: <color=orange>").Append(s.m_food.ToString("0")).Append("</color>");
                if (s.m_foodStamina > 0f) sb.Append("\n$item_food_stamina: <color=orange>").Append(s.m_foodStamina.ToString("0")).Append("</color>");
                if (s.m_foodEitr > 0f) sb.Append("\n$item_food_eitr: <color=orange>").Append(s.m_foodEitr.ToString("0")).Append("</color>");
                sb.Append("\n$item_food_duration: <color=orange>").Append((s.m_foodBurnTime / 60f).ToString("0")).Append("m</color>");
                sb.Append("\n$item_food_regen: <color=orange>").Append(s.m_foodRegen.ToString("0")).Append(" hp/tick</color>");
            }
            if (item.IsWeapon())
            {
                HitData.DamageTypes d = s.m_damages.Add(s.m_damagesPerLevel, Mathf.Max(0, qualityLevel - 1));
                AppendDamage(sb, "$inventory_damage", d.m_damage);
                AppendDamage(sb, "$inventory_blunt", d.m_blunt);
                AppendDamage(sb, "$inventory_slash", d.m_slash);
                AppendDamage(sb, "$inventory_pierce", d.m_pierce);
                AppendDamage(sb, "$inventory_fire", d.m_fire);
                AppendDamage(sb, "$inventory_frost", d.m_frost);
                AppendDamage(sb, "$inventory_lightning", d.m_lightning);
                AppendDamage(sb, "$inventory_poison", d.m_poison);
                AppendDamage(sb, "$inventory_spirit", d.m_spirit);
                sb.Append("\n$item_knockback: <color=orange>").Append(s.m_attackForce.ToString("0")).Append("</color>");
            }
            if (s.m_blockPower > 0f) sb.Append("\n$item_blockpower: <color=orange>").Append(s.m_blockPower.ToString("0")).Append("</color>");
            float armor = s.m_armor + s.m_armorPerLevel * Mathf.Max(0, qualityLevel - 1);
            if (armor > 0f) sb.Append("\n$item_armor: <color=orange>").Append(armor.ToString("0")).Append("</color>");
            if (s.m_movementModifier != 0f) sb.Append("\n$item_movement_modifier: <color=orange>").Append((s.m_movementModifier * 100f).ToString("+0;-0")).Append("%</color>");
            if (s.m_consumeStatusEffect != null) sb.Append("\n\n").Append(s.m_consumeStatusEffect.GetTooltipString());
            if (s.m_value > 0) sb.Append("\n$item_value: <color=orange>").Append(s.m_value * stack).Append("</color>");
            return sb.ToString();
        }

        private static void AppendDamage(System.Text.StringBuilder sb, string token, float value)
        {
            if (value > 0f) sb.Append("\n").Append(token).Append(": <color=orange>").Append(value.ToString("0")).Append("</color>");
        }

        /// <summary>
        /// Only Enemy exists in this stub. The game's AiTarget also has FriendHurt and Friend, for
        /// items an AI uses on allies.
        /// </summary>
        public enum AiTarget { Enemy }

        /// <summary>
        /// Members here count up from zero. The game's ItemType assigns its own fixed numbers and
        /// has more kinds, such as Torch, Utility and Tool, so item types stored or cast as numbers
        /// do not carry over.
        /// </summary>
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, TwoHandedWeapon, Shoulder,
            TwoHandedWeaponLeft,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemDrop.ItemData.ItemType m_itemType = ItemType.None;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_value;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public float m_blockPower;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public ItemDrop.ItemData.AiTarget m_aiTargetType;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_attackStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_blockStaminaModifier;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
        }
    }
}
