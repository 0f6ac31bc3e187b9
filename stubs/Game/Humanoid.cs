// Stand-in for the game's own classes: Humanoid, a character with an inventory that wears and wields items. It is
// given its default items on spawn and attacks with the weapon in hand: a melee swing hits the target (or the closest
// enemy within reach) at once, a ranged weapon fires its projectile.

public class Humanoid : Character
{
    private const float AttackDuration = 0.8f;
    private const float ProjectileSpeed = 20f;
    private static ItemDrop.ItemData s_unarmed;

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public Humanoid.ItemSet[] m_randomSets = new Humanoid.ItemSet[0];
    public Humanoid.RandomItem[] m_randomItems = new Humanoid.RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;

    private Inventory m_inventory;
    private VisEquipment m_visEquipment;
    private float m_attackTimer;
    protected bool m_blocking;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public virtual void Start()
    {
        if (!IsPlayer() && IsOwner()) GiveDefaultItems();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_attackTimer > 0f) m_attackTimer -= Time.deltaTime;
    }

    public Inventory GetInventory() => m_inventory;

    // ---- items ----

    /// <summary>The default items, one of each random pool, a random set and the random extras; each is equipped
    /// unless a weapon is already in hand (further weapons wait in the inventory for EquipBestWeapon).</summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
        foreach (RandomItem random in m_randomItems)
            if (random.m_prefab != null && UnityEngine.Random.value <= random.m_chance) GiveDefaultItem(random.m_prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!m_inventory.AddItem(item)) return;
        if (item.IsWeapon() && HaveWeaponInHand()) return;
        if (item.IsEquipable()) EquipItem(item, false);
    }

    private bool HaveWeaponInHand() => (m_rightItem != null && m_rightItem.IsWeapon()) || (m_leftItem != null && m_leftItem.IsWeapon());

    public bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem);

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, so no equip effect plays. The game's Humanoid
    /// plays the item's equip effect when it is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                UnequipItem(m_rightItem);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem);
                m_shoulderItem = item;
                break;
            default:
                return false;
        }
        UpdateVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        UpdateVisEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem);
        UnequipItem(m_leftItem);
        UnequipItem(m_chestItem);
        UnequipItem(m_legItem);
        UnequipItem(m_helmetItem);
        UnequipItem(m_shoulderItem);
    }

    /// <summary>
    /// Only the helmet reaches VisEquipment in this stub, so weapons, the shield and other armour
    /// never show on the model. The game's Humanoid hands every equipped slot to VisEquipment.
    /// </summary>
    private void UpdateVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetHelmetItem(m_helmetItem != null && m_helmetItem.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
    }

    /// <summary>Inventory "Use": consumables are consumed, equipment is put on or taken off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item);
            return;
        }
        if (inventory != m_inventory || !item.IsEquipable()) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>Applies the item's consume effect and uses one of it up.</summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null) GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    /// <summary>Picks an item up off the ground into the inventory.</summary>
    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead()) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (!m_inventory.AddItem(item)) return false;
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Object.Destroy(go);
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return GetUnarmedWeapon();
    }

    /// <summary>
    /// With no m_unarmedWeapon set, this stub builds one shared punch item and returns it, so
    /// GetCurrentWeapon never gives null. The game's Humanoid returns null in that case.
    /// </summary>
    private ItemDrop.ItemData GetUnarmedWeapon()
    {
        if (m_unarmedWeapon != null) return m_unarmedWeapon.m_itemData;
        if (s_unarmed == null)
        {
            s_unarmed = new ItemDrop.ItemData();
            s_unarmed.m_shared.m_name = "$item_unarmed";
            s_unarmed.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            s_unarmed.m_shared.m_skillType = Skills.SkillType.Unarmed;
            s_unarmed.m_shared.m_damages.m_blunt = 6f;
            s_unarmed.m_shared.m_attackForce = 20f;
            s_unarmed.m_shared.m_attack.m_attackAnimation = "punch";
            s_unarmed.m_shared.m_attack.m_attackStamina = 10f;
            s_unarmed.m_shared.m_secondaryAttack = s_unarmed.m_shared.m_attack.Clone();
        }
        return s_unarmed;
    }

    /// <summary>Equips the inventory weapon that suits the target's distance (or keeps the one in hand when there is no
    /// target).</summary>
    public bool EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        // hurtFriend and friend are ignored in this stub. The game's EquipBestWeapon also picks
        // items aimed at a hurt or healthy friend when those are given.
        var weapons = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.IsWeapon()) weapons.Add(item);
        if (weapons.Count == 0) return false;
        ItemDrop.ItemData best = null;
        if (targetCreature != null)
        {
            float distance = Vector3.Distance(targetCreature.transform.position, transform.position);
            foreach (ItemDrop.ItemData w in weapons)
                if (distance >= w.m_shared.m_aiAttackRangeMin && distance <= w.m_shared.m_aiAttackRange
                    && (best == null || w.m_shared.m_aiAttackRange < best.m_shared.m_aiAttackRange)) best = w;
            if (best == null)
                foreach (ItemDrop.ItemData w in weapons)
                    if (best == null || w.m_shared.m_aiAttackRange > best.m_shared.m_aiAttackRange) best = w;
        }
        else
        {
            if (HaveWeaponInHand()) return true;
            best = weapons[0];
        }
        return EquipItem(best);
    }

    // ---- attacks ----

    public bool InAttack() => m_attackTimer > 0f;

    /// <summary>Starts an attack with the current weapon; false when the character cannot attack now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = secondaryAttack && weapon.m_shared.m_secondaryAttack != null ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        float stamina = GetAttackStamina(attack);
        if (!HaveStamina(stamina)) return false;
        UseStamina(stamina);
        // A fixed timer ends the attack in this stub. In the game's Humanoid the attack runs for
        // its animation and its hits land on animation events, so timing and hit moments differ.
        m_attackTimer = AttackDuration;
        if (m_zanim != null && !string.IsNullOrEmpty(attack.m_attackAnimation)) m_zanim.SetTrigger(attack.m_attackAnimation);
        if (attack.m_attackProjectile != null) FireProjectile(weapon, attack, target);
        else MeleeHit(weapon, target);
        return true;
    }

    public virtual float GetAttackStamina(Attack attack) => attack.m_attackStamina;

    /// <summary>A hit from this weapon, credited to this character (creatures' hits scaled by their level and ZDO skill
    /// factor).</summary>
    private HitData MakeHit(ItemDrop.ItemData weapon)
    {
        var hit = new HitData();
        hit.m_damage = weapon.GetDamage();
        if (!IsPlayer())
        {
            float factor = 1f + (GetLevel() - 1) * 0.5f;
            if (m_nview != null && m_nview.IsValid()) factor *= m_nview.GetZDO().GetFloat(ZDOVars.s_randomSkillFactor, 1f);
            hit.m_damage.Modify(factor);
        }
        hit.m_pushForce = weapon.m_shared.m_attackForce;
        hit.m_skill = weapon.m_shared.m_skillType;
        hit.m_skillLevel = GetSkillLevel(hit.m_skill);
        hit.m_itemLevel = (short)weapon.m_quality;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.m_hitType = IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(this);
        return hit;
    }

    private float Reach(Character c) => Vector3.Distance(c.transform.position, transform.position) - c.GetRadius() - GetRadius();

    private void MeleeHit(ItemDrop.ItemData weapon, Character target)
    {
        float range = Mathf.Max(2f, weapon.m_shared.m_aiAttackRange);
        Character victim = target != null && !target.IsDead() && Reach(target) <= range ? target : FindMeleeTarget(range);
        if (victim == null) return;
        Vector3 dir = victim.transform.position - transform.position;
        dir.y = 0f;
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
        transform.rotation = Quaternion.LookRotation(dir);
        HitData hit = MakeHit(weapon);
        hit.m_point = victim.GetCenterPoint();
        hit.m_dir = dir;
        GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        victim.Damage(hit);
        RaiseSkill(hit.m_skill, hit.m_skillRaiseAmount);
    }

    /// <summary>The closest living enemy within reach, preferring one in front.</summary>
    private Character FindMeleeTarget(float range)
    {
        Character best = null, bestInFront = null;
        float bestDistance = float.MaxValue, bestFrontDistance = float.MaxValue;
        foreach (Character c in GetAllCharacters())
        {
            if (c == null || c == this || c.IsDead() || !BaseAI.IsEnemy(this, c)) continue;
            float reach = Reach(c);
            if (reach > range) continue;
            if (reach < bestDistance) { best = c; bestDistance = reach; }
            if (Vector3.Dot(transform.forward, c.transform.position - transform.position) >= 0f && reach < bestFrontDistance)
            {
                bestInFront = c;
                bestFrontDistance = reach;
            }
        }
        return bestInFront != null ? bestInFront : best;
    }

    private void FireProjectile(ItemDrop.ItemData weapon, Attack attack, Character target)
    {
        Vector3 from = GetEyePoint() + transform.forward * 0.5f;
        Vector3 aim = target != null ? target.GetCenterPoint() : from + GetLookDir() * 50f;
        Vector3 dir = aim - from;
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
        GameObject go = Object.Instantiate(attack.m_attackProjectile, from, Quaternion.LookRotation(dir));
        Projectile projectile = go.GetComponent<Projectile>();
        if (projectile == null) return;
        HitData hit = MakeHit(weapon);
        hit.m_ranged = true;
        hit.m_point = aim;
        hit.m_dir = dir;
        GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        // Every projectile here flies at the fixed ProjectileSpeed with no spread. The game's
        // attacks take velocity and accuracy from the Attack's own projectile settings.
        projectile.Setup(this, dir * ProjectileSpeed, -1f, hit, weapon, null);
    }

    /// <summary>A raised shield (or weapon) facing the hit takes its block power off the typed damage, for stamina.</summary>
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!m_blocking || !hit.m_blockable || IsDead()) return false;
        ItemDrop.ItemData blocker = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
        // The shared block power is used as it stands here. The game's block scales it with the
        // item's quality and the Blocking skill, and raises it for a parry timed just after the
        // shield goes up.
        float power = blocker.m_shared.m_blockPower;
        if (power <= 0f || Vector3.Dot(transform.forward, -hit.m_dir) < 0f) return false;
        float stamina = GetBlockStamina();
        if (!HaveStamina(stamina)) return false;
        UseStamina(stamina);
        float typed = hit.m_damage.GetTotalDamage() - hit.m_damage.m_damage;
        if (typed > 0f)
        {
            float trueDamage = hit.m_damage.m_damage;
            hit.m_damage.Modify(Mathf.Max(0f, typed - power) / typed);
            hit.m_damage.m_damage = trueDamage;
        }
        RaiseSkill(Skills.SkillType.Blocking, 1f);
        return true;
    }

    public virtual float GetBlockStamina() => 10f;

    public override float GetBodyArmor()
    {
        float armor = 0f;
        if (m_chestItem != null) armor += m_chestItem.GetArmor();
        if (m_legItem != null) armor += m_legItem.GetArmor();
        if (m_helmetItem != null) armor += m_helmetItem.GetArmor();
        if (m_shoulderItem != null) armor += m_shoulderItem.GetArmor();
        GetSEMan().ModifyArmorMods(ref armor);
        return armor;
    }

    public override void Stagger(Vector3 forceDirection)
    {
        base.Stagger(forceDirection);
        m_attackTimer = 0f;
    }

    /// <summary>The ragdoll gets the body model this humanoid wore.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnRagdollCreated(Ragdoll ragdoll)
    {
        base.OnRagdollCreated(ragdoll);
        VisEquipment vis = ragdoll.GetComponent<VisEquipment>();
        if (vis != null && m_visEquipment != null) vis.SetModel(m_visEquipment.m_modelIndex);
    }

    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }
}
