// Stand-in for the game's own classes: Player, the player character. Max health and stamina come from the base values
// plus eaten food (GetTotalFoodValue, every update); stamina is spent by attacks, dodges, jumps, blocks and running and
// regenerates after a short delay. The player is driven through SetControls and PlayerAttackInput, and on death
// loses skill, leaves a tombstone with its items and asks the game for a respawn.

public class Player : Humanoid, Hoverable
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_made;
    private const int MaxFoods = 3;
    private const float FoodRegenInterval = 10f;

    // Serialized setup.
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_blockStaminaDrain = 10f;
    public float m_guardianPowerRange = 10f;
    public GameObject m_tombstone;

    // Runtime state the mod reaches.
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownBiome = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public float m_queuedAttackTimer;
    public float m_guardianPowerCooldown;
    public StatusEffect m_guardianSE;
    public bool m_isDead;
    public float m_maxAirAltitude;
    /// <summary>Degrees the view looks down from the body's facing (up when negative), as the mouse turns it.</summary>
    public float m_lookPitch;

    private Skills m_skills;
    private VisEquipment m_playerVis;
    private readonly List<Food> m_foods = new List<Food>();
    private float m_foodRegenTimer;
    private float m_stamina;
    private float m_maxStamina;
    private float m_staminaRegenTimer;
    private float m_dodgeTimer;
    private bool m_crouchToggled;
    private bool m_sleeping;
    private bool m_teleporting;
    private bool m_attached;
    private bool m_attachedToShip;
    private bool m_attachedToBed;
    private string m_emoteState = "";
    private string m_hairItem = "";
    private string m_beardItem = "";
    private Heightmap.Biome m_currentBiome = Heightmap.Biome.None;

    private class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    // ---- lifecycle ----

    /// <summary>Registers the player and gives it its own saved-data tables and an id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_playerVis = GetComponent<VisEquipment>();
        m_customData = new Dictionary<string, string>();
        m_knownBiome = new HashSet<string>();
        m_uniques = new HashSet<string>();
        m_maxStamina = m_baseStamina;
        m_stamina = m_maxStamina;
        // Each character gets its own id: the first from this peer and the player's name, each made after it the next.
        // The local character's respawns and relogs keep theirs (GameHost.SpawnLocalPlayer).
        if (IsOwner() && GetPlayerID() == 0L) SetPlayerID(Math.Abs(ZNet.GetUID() * 397L + m_name.GetStableHashCode()) + 1L + s_made++, m_name);
    }

    /// <summary>Takes the saved character's custom data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(Dictionary<string, string> customData)
    {
        if (customData != null && customData != m_customData) m_customData = new Dictionary<string, string>(customData);
    }

    /// <summary>The player enters the world alive, at full health and stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_isDead = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("dead", false);
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        SetHealth(hp);
        m_maxStamina = stamina;
        m_stamina = stamina;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public override void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if (IsOwner() && !IsDead()) UpdateFood(dt);
        base.FixedUpdate();
        if (!IsOwner()) return;
        UpdateStamina(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        // The ground is where the player stands, so no fall is ever measured.
        m_maxAirAltitude = transform.position.y;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        m_teleporting = false;
        if (this == m_localPlayer && !IsDead())
        {
            if (TakeInput())
            {
                PlayerAttackInput(dt);
                for (int i = 1; i <= 8; i++)
                    if (ZInput.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
            }
            UpdateBiome();
        }
        if (IsOwner() && !IsDead()) UpdateEnvStatusEffects(dt);
    }

    // ---- lookups ----

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < best)
            {
                best = d;
                closest = p;
            }
        }
        return closest;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", m_name) : m_name;

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("playerID", playerID);
        m_nview.GetZDO().Set("playerName", name ?? "");
    }

    public override string GetHoverName() => GetPlayerName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetPlayerName();

    public Skills GetSkills() => m_skills;

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;

    /// <summary>Raises a skill by value times the status effects' multiplier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None || m_skills == null) return;
        float multiplier = 1f;
        GetSEMan().ModifyRaiseSkill(skill, ref multiplier);
        m_skills.RaiseSkill(skill, value * multiplier);
    }

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    public override bool IsDead() => m_isDead;
    public override bool IsTeleporting() => m_teleporting;
    public override bool IsDodgeInvincible() => m_dodgeTimer > 0.2f;
    public override bool IsPVPEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("pvp");

    /// <summary>Sneaking halves the noise.</summary>
    protected override float GetBaseNoise() => m_crouchToggled ? base.GetBaseNoise() * 0.5f : base.GetBaseNoise();

    public bool InDodge() => m_dodgeTimer > 0f;
    public bool IsCrouching() => m_crouchToggled;
    public bool IsSleeping() => m_sleeping;
    /// <summary>Dungeons sit high above the world, as in the game.</summary>
    public bool InInterior() => transform.position.y > 3000f;
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- food, health and stamina ----

    /// <summary>Max health, stamina and eitr: the base values plus every food eaten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            // Here a food counts in full until its time is used up. In the game, a food's values
            // fall off as its time runs down.
            hp += food.m_item.m_shared.m_food;
            stamina += food.m_item.m_shared.m_foodStamina;
            eitr += food.m_item.m_shared.m_foodEitr;
        }
    }

    private void UpdateFood(float dt)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        if (m_stamina > m_maxStamina) m_stamina = m_maxStamina;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < FoodRegenInterval) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
        if (regen > 0f && GetHealth() < GetMaxHealth()) Heal(regen, true);
    }

    private bool CanEat(ItemDrop.ItemData item)
    {
        foreach (Food food in m_foods)
            if (food.m_item.m_shared.m_name == item.m_shared.m_name) return food.m_time < item.m_shared.m_foodBurnTime / 2f;
        return m_foods.Count < MaxFoods;
    }

    private void EatFood(ItemDrop.ItemData item)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name != item.m_shared.m_name) continue;
            food.m_time = item.m_shared.m_foodBurnTime;
            return;
        }
        m_foods.Add(new Food { m_item = item.Clone(), m_time = item.m_shared.m_foodBurnTime });
    }

    /// <summary>The inventory "Use": food fills a food slot, then the item's consume effect is applied and one is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (IsDead() || item == null || inventory == null) return false;
        ItemDrop.ItemData.SharedData s = item.m_shared;
        bool food = s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f;
        if (food)
        {
            if (!CanEat(item))
            {
                Message(MessageHud.MessageType.Center, "$msg_nomore " + s.m_name);
                return false;
            }
            EatFood(item);
        }
        return base.ConsumeItem(inventory, item, checkWorldLevel);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);

    private void UpdateStamina(float dt)
    {
        if (IsDead()) return;
        if (IsRunning())
        {
            float drain = m_runStaminaDrain * dt * Mathf.Max(0f, 1f + GetEquipmentRunStaminaModifier());
            if (HaveStamina(drain)) UseStamina(drain);
            else SetRun(false);
        }
        else if (m_crouchToggled && GetMoveDir().sqrMagnitude > 0.01f)
        {
            float baseDrain = m_sneakStaminaDrain * dt;
            float drain = baseDrain;
            GetSEMan().ModifySneakStaminaUsage(baseDrain, ref drain);
            UseStamina(drain);
        }
        if (m_staminaRegenTimer > 0f)
        {
            m_staminaRegenTimer -= dt;
            return;
        }
        if (m_stamina >= m_maxStamina || IsEncumbered()) return;
        float multiplier = 1f;
        GetSEMan().ModifyStaminaRegen(ref multiplier);
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
    }

    public override float GetAttackStamina(Attack attack)
    {
        float baseUse = attack.m_attackStamina * Mathf.Max(0f, 1f + GetEquipmentAttackStaminaModifier());
        float use = baseUse;
        GetSEMan().ModifyAttackStaminaUsage(baseUse, ref use);
        return Mathf.Max(0f, use);
    }

    public override float GetBlockStamina() => m_blockStaminaDrain * Mathf.Max(0f, 1f + GetEquipmentBlockStaminaModifier());

    // ---- equipment ----

    private float SumEquipped(Func<ItemDrop.ItemData.SharedData, float> value)
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) sum += value(item.m_shared);
        return sum;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetEquipmentMovementModifier() => SumEquipped(s => s.m_movementModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentAttackStaminaModifier() => SumEquipped(s => s.m_attackStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentDodgeStaminaModifier() => SumEquipped(s => s.m_dodgeStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentRunStaminaModifier() => SumEquipped(s => s.m_runStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentJumpStaminaModifier() => SumEquipped(s => s.m_jumpStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentBlockStaminaModifier() => SumEquipped(s => s.m_blockStaminaModifier);

    /// <summary>The carry limit after the status effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        GetSEMan().ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsEncumbered() => GetInventory().GetTotalWeight() > GetMaxCarryWeight();

    // ---- input ----

    // As in the game, no input reaches the player while a menu (the settings window) is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead() && !m_sleeping && !InCutscene() && !IsTeleporting() && Settings.instance == null;

    /// <summary>The controls for this frame (PlayerController reads them from the input).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) return;
        if (movedir.sqrMagnitude > 0.01f && (m_attached || m_emoteState.Length > 0))
        {
            AttachStop();
            StopEmote();
        }
        SetMoveDir(movedir);
        SetRun(run || autoRun);
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (jump) Jump();
        if (dodge) Dodge(movedir);
    }

    /// <summary>A press queues the attack for a moment; a held button keeps attacking as each attack ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAttackInput(float dt)
    {
        if (m_queuedAttackTimer > 0f) m_queuedAttackTimer -= dt;
        if (m_attack) m_queuedAttackTimer = 0.5f;
        if ((m_queuedAttackTimer > 0f || m_attackHold) && !InAttack() && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if ((m_secondaryAttack || m_secondaryAttackHold) && !InAttack()) StartAttack(null, true);
    }

    /// <summary>Uses the item in hotbar slot index (1-8), the inventory's first row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = GetInventory().GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public override bool Jump()
    {
        float stamina = m_jumpStaminaUsage * Mathf.Max(0f, 1f + GetEquipmentJumpStaminaModifier());
        if (!HaveStamina(stamina) || !base.Jump()) return false;
        UseStamina(stamina);
        RaiseSkill(Skills.SkillType.Jump, 1f);
        return true;
    }

    public bool Dodge(Vector3 dir)
    {
        if (IsDead() || InDodge() || InAttack()) return false;
        float baseUse = m_dodgeStaminaUsage * Mathf.Max(0f, 1f + GetEquipmentDodgeStaminaModifier());
        float use = baseUse;
        GetSEMan().ModifyDodgeStaminaUsage(baseUse, ref use);
        if (!HaveStamina(use)) return false;
        UseStamina(use);
        m_dodgeTimer = 0.7f;
        if (m_zanim != null) m_zanim.SetTrigger("dodge");
        RaiseSkill(Skills.SkillType.Dodge, 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead() || InAttack() || InDodge()) return false;
        ItemDrop drop = go.GetComponentInParent<ItemDrop>();
        if (drop != null) return !hold && Pickup(drop.gameObject);
        TombStone stone = go.GetComponentInParent<TombStone>();
        if (stone != null) return stone.Interact(this, hold, alt);
        Pickable pickable = go.GetComponentInParent<Pickable>();
        if (pickable != null) return pickable.Interact(this, hold, alt);
        Fermenter fermenter = go.GetComponentInParent<Fermenter>();
        if (fermenter != null) return fermenter.Interact(this, hold, alt);
        Container container = go.GetComponentInParent<Container>();
        if (container != null) return container.Interact(this, hold, alt);
        return false;
    }

    // ---- states: sitting, attached, sleeping, teleporting ----

    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emoteState = emote ?? "";
        if (m_zanim != null) m_zanim.SetTrigger("emote_" + m_emoteState);
    }

    public void StopEmote() => m_emoteState = "";

    public bool IsSitting() => m_emoteState == "sit";

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        // colliderRoot, hideWeapons and detachOffset are ignored here. In the game, the weapons
        // are hidden while attached, and AttachStop moves the player by detachOffset.
        m_attached = true;
        m_attachedToBed = isBed;
        m_attachedToShip = onShip;
        if (attachPoint != null) transform.position = attachPoint.position;
        if (m_zanim != null && !string.IsNullOrEmpty(attachAnimation)) m_zanim.SetBool(attachAnimation, true);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_sleeping) SetSleeping(false);
        m_attached = false;
        m_attachedToBed = false;
        m_attachedToShip = false;
    }

    public bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public bool InBed() => m_attached && m_attachedToBed;
    /// <summary>No mounts exist here.</summary>
    public bool IsRiding() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (m_zanim != null) m_zanim.SetBool("sleeping", sleep);
        // A night in a bed leaves the player rested.
        if (!sleep && InBed()) GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead()) return false;
        // Here the player moves at once and distantTeleport is ignored. The game only records the
        // target and moves the player once the area there has loaded.
        transform.position = pos;
        transform.rotation = rot;
        m_teleporting = true;
        return true;
    }

    // ---- biomes and the environment ----

    private void UpdateBiome()
    {
        Heightmap.Biome biome = GetCurrentBiome();
        if (biome == m_currentBiome) return;
        m_currentBiome = biome;
        if (biome != Heightmap.Biome.None) AddKnownBiome(new BiomeSector(biome));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(BiomeSector biome)
    {
        if (biome == null) return;
        m_knownBiome.Add(BiomeSector.GetBiomeName(biome.Biome));
    }

    public bool IsBiomeKnown(BiomeSector biome) => biome != null && m_knownBiome.Contains(BiomeSector.GetBiomeName(biome.Biome));

    /// <summary>Weather effects: freezing (or cold, for the frost resistant), cold and wet, kept up while the weather
    /// lasts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        // Only freezing, cold and wet are handled here. In the game, shelter and a nearby fire
        // also keep cold and freezing away and add their own effects.
        HitData.DamageModifiers mods = GetDamageModifiers();
        bool resistant = mods.m_frost == HitData.DamageModifier.Resistant || mods.m_frost == HitData.DamageModifier.VeryResistant
            || mods.m_frost == HitData.DamageModifier.Immune;
        bool freezing = EnvMan.IsFreezing();
        bool cold = EnvMan.IsCold();
        bool wet = EnvMan.IsWet();
        bool showFreezing = false, showCold = false;
        if (freezing)
        {
            if (resistant) showCold = true;
            else showFreezing = true;
        }
        else if (cold && !resistant) showCold = true;
        KeepEffect(SEMan.s_statusEffectFreezing, showFreezing);
        KeepEffect(SEMan.s_statusEffectCold, showCold);
        if (wet) KeepEffect(SEMan.s_statusEffectWet, true);
    }

    private void KeepEffect(int nameHash, bool on)
    {
        SEMan seman = GetSEMan();
        StatusEffect se = seman.GetStatusEffect(nameHash);
        if (!on)
        {
            if (se != null) seman.RemoveStatusEffect(se, true);
            return;
        }
        if (se == null) seman.AddStatusEffect(nameHash);
        else se.ResetTime();
    }

    // ---- guardian power ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || IsDead()) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        // Here the power starts at once. In the game, the animation's event calls
        // ActivateGuardianPower.
        if (m_zanim != null) m_zanim.SetTrigger("gpower");
        return ActivateGuardianPower();
    }

    /// <summary>Gives the power to every player nearby and starts the cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        m_guardianPowerCooldown = m_guardianSE.m_cooldown > 0f ? m_guardianSE.m_cooldown : 1200f;
        var players = new List<Player>();
        GetPlayersInRange(transform.position, m_guardianPowerRange, players);
        foreach (Player p in players) p.GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true);
        return true;
    }

    // ---- death ----

    /// <summary>The ragdoll, a tombstone holding the inventory, lower skills, no effects or food; then a respawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_isDead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("dead", true);
        CreateDeathEffects();
        CreateTombStone();
        if (m_skills != null) m_skills.OnDeath();
        GetSEMan().RemoveAllStatusEffects(true);
        m_foods.Clear();
        m_onDeath?.Invoke();
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(10f, true);
    }

    private void CreateTombStone()
    {
        GameObject prefab = m_tombstone != null ? m_tombstone : ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (prefab == null) return;
        UnequipAllItems();
        GameObject go = Object.Instantiate(prefab, GetCenterPoint(), transform.rotation);
        Container container = go.GetComponent<Container>();
        if (container != null)
        {
            Inventory grave = container.GetInventory();
            foreach (ItemDrop.ItemData item in GetInventory().GetAllItems().ToArray())
                if (grave.AddItem(item)) GetInventory().RemoveItem(item);
        }
        TombStone stone = go.GetComponent<TombStone>();
        if (stone != null) stone.Setup(GetPlayerName(), GetPlayerID());
    }

    // ---- looks ----

    public string GetHair() => m_hairItem;
    public string GetBeard() => m_beardItem;

    public void SetHair(string hair)
    {
        m_hairItem = hair ?? "";
        if (m_playerVis != null) m_playerVis.SetHairItem(string.IsNullOrEmpty(m_hairItem) ? 0 : m_hairItem.GetStableHashCode());
    }

    public void SetBeard(string beard)
    {
        m_beardItem = beard ?? "";
        if (m_playerVis != null) m_playerVis.SetBeardItem(string.IsNullOrEmpty(m_beardItem) ? 0 : m_beardItem.GetStableHashCode());
    }

    public void SetSkinColor(Vector3 color)
    {
        if (m_playerVis != null) m_playerVis.SetSkinColor(color);
    }

    /// <summary>The body has no level-of-detail renderers to refresh here.</summary>
    public void UpdateLodgroup() { }
}
