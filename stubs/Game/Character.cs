// Stand-in for the game's own classes: Character, a living creature or player. Health lives on the character and is
// mirrored to its ZDO; hits travel Damage -> RPC_Damage (on the owner) -> ApplyDamage, and death comes later, from
// CheckDeath in the character's own update. Movement, push and status effects run in FixedUpdate.

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_maxHealthKey = "max_health".GetStableHashCode();
    private static readonly int s_levelKey = "level".GetStableHashCode();

    // Serialized setup.
    public string m_name = "";
    public string m_group = "";
    public Character.Faction m_faction;
    public bool m_boss;
    /// <summary>A boss's key: its death sets it in the world and for the players near.</summary>
    public string m_defeatSetGlobalKey = "";
    public bool m_tamed;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public float m_swimDepth = 1.4f;
    /// <summary>Share of max health that physical damage must reach (in a short while) to stagger.</summary>
    public float m_staggerDamageFactor = 0.4f;
    public Transform m_eye;
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    // Runtime parts and state the mod reaches.
    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public HitData m_lastHit;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;

    private SEMan m_seman;
    private BaseAI m_baseAI;
    private float m_currentHealth;
    private float m_maxHealth;
    private bool m_dead;
    private int m_level = 1;
    private Vector3 m_moveDir;
    private bool m_run;
    private Vector3 m_pushVelocity;
    private float m_staggerDamage;
    private float m_staggerTimer;

    public enum Faction { Players, Demon, ForestMonsters, PlainsMonsters, PlayerSpawned, Undead }

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_eye == null) m_eye = transform.Find("EyePos");
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview.Register<int, Vector3>("RPC_AddStatusEffect", m_seman.RPC_AddStatusEffect);
        ZDO zdo = m_nview.GetZDO();
        m_level = Mathf.Max(1, zdo.GetInt(s_levelKey, 1));
        if (m_nview.IsOwner() && zdo.GetFloat(s_maxHealthKey, 0f) <= 0f)
        {
            // A new character starts at full health: its prefab health times its level.
            SetMaxHealth(m_health * m_level);
            SetHealth(m_maxHealth);
            zdo.Set("tamed", m_tamed);
        }
        else
        {
            m_maxHealth = zdo.GetFloat(s_maxHealthKey, m_health);
            m_currentHealth = zdo.GetFloat(ZDOVars.s_health, m_maxHealth);
        }
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>The owner's per-frame step: status effects, the death check at zero health, stagger and motion.</summary>
    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (!IsDead() && GetHealth() <= 0f) CheckDeath();
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - m_maxHealth * 0.1f * dt);
        UpdateMotion(dt);
    }

    // ---- lookups ----

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public Character.Faction GetFaction() => m_faction;
    public int GetLevel() => m_level;

    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public Vector3 GetCenterPoint() => m_collider != null ? transform.TransformPoint(m_collider.center) : transform.position + Vector3.up;

    public Vector3 GetTopPoint()
        => m_collider != null ? transform.TransformPoint(m_collider.center + Vector3.up * (m_collider.height / 2f)) : transform.position + Vector3.up * 2f;

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;

    public Vector3 GetLookDir() => transform.forward;

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual bool InCutscene() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsPVPEnabled() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsDead() => m_dead;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("tamed", m_tamed) : m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed);
    }

    // ---- health ----

    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_maxHealth;

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_currentHealth);
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = Mathf.Max(0f, health);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_maxHealthKey, m_maxHealth);
        if (m_currentHealth > m_maxHealth) SetHealth(m_maxHealth);
    }

    /// <summary>Heals through the owner.</summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Heal(ZNet.GetUID(), hp, showText);
        else m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!IsOwner() || IsDead()) return;
        float before = GetHealth();
        SetHealth(Mathf.Min(before + hp, GetMaxHealth()));
        float gained = GetHealth() - before;
        if (showText && gained > 0.1f && DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), "+" + gained.ToString("0"), IsPlayer());
    }

    // ---- the damage chain ----

    /// <summary>Sends the hit to the character's owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Damage(ZNet.GetUID(), hit);
        else m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>The owner's side of a hit: checks, block, push, resistances and armour, then ApplyDamage and the poison.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || IsDebugFlying()) return;
        if (GetHealth() <= 0f || IsDead() || IsTeleporting() || InCutscene()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        if (IsPlayer() && !IsPVPEnabled() && attacker != null && attacker.IsPlayer() && !hit.m_ignorePVP) return;
        m_lastHit = hit;
        if (hit.m_blockable) BlockAttack(hit, attacker);
        ApplyPushback(hit);
        HitData.DamageModifiers modifiers = GetDamageModifiers();
        hit.ApplyResistance(modifiers, out HitData.DamageModifier mod);
        hit.ApplyArmor(GetBodyArmor());
        AddStaggerDamage(hit);
        // The poison is not dealt at once: it starts (or adds to) the Poison effect, which deals it over its duration.
        float poison = hit.m_damage.m_poison;
        hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, mod);
        if (poison > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison se)
        {
            se.AddDamage(poison);
            se.SetAttacker(attacker);
        }
    }

    /// <summary>Lowers health by the hit (typed damage on players scaled by the damage-taken rate), tells the damage
    /// listeners and the status effects, and adds the hit's status effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDebugFlying() || IsDead() || IsTeleporting() || InCutscene()) return;
        HitData.DamageTypes d = hit.m_damage;
        float typed = d.GetTotalDamage() - d.m_damage;
        float total = IsPlayer() ? d.m_damage + typed * Game.m_localDamgeTakenRate : d.m_damage + typed + d.m_nonPlayer;
        Character attacker = hit.GetAttacker();
        if (total > 0f)
        {
            SetHealth(GetHealth() - total);
            if (showDamageText && DamageText.instance != null)
                DamageText.instance.ShowText(TextTypeOf(mod), hit.m_point, total.ToString("0.#"), IsPlayer());
            if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        m_onDamaged?.Invoke(total, attacker);
        m_seman.OnDamaged(hit, attacker);
        if (hit.m_statusEffectHash != 0)
        {
            StatusEffect se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
            if (se != null) se.SetAttacker(attacker);
        }
    }

    private static DamageText.TextType TextTypeOf(HitData.DamageModifier mod)
    {
        switch (mod)
        {
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant: return DamageText.TextType.Resistant;
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak: return DamageText.TextType.Weak;
            case HitData.DamageModifier.Immune: return DamageText.TextType.Immune;
            default: return DamageText.TextType.Normal;
        }
    }

    /// <summary>The character's resistances with every status effect's changes.</summary>
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers modifiers = m_damageModifiers;
        if (weakspot != null) modifiers = weakspot.m_damageModifiers;
        m_seman.ModifyDamageMods(ref modifiers);
        return modifiers;
    }

    public virtual float GetBodyArmor() => 0f;

    /// <summary>Blocks the hit when the character can; returns whether it did.</summary>
    public virtual bool BlockAttack(HitData hit, Character attacker) => false;

    public void ApplyPushback(HitData hit)
    {
        if (hit.m_pushForce == 0f) return;
        Vector3 dir = hit.m_dir;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return;
        ApplyPushback(dir.normalized, hit.m_pushForce);
    }

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        float mass = m_body != null && m_body.mass > 0f ? m_body.mass : 1f;
        m_pushVelocity += dir * (pushForce / mass);
    }

    private void AddStaggerDamage(HitData hit)
    {
        HitData.DamageTypes d = hit.m_damage;
        m_staggerDamage += (d.m_blunt + d.m_slash + d.m_pierce + d.m_lightning) * hit.m_staggerMultiplier;
        if (m_maxHealth > 0f && m_staggerDamage >= m_maxHealth * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            Stagger(hit.m_dir);
        }
    }

    public virtual void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    public bool IsStaggering() => m_staggerTimer > 0f;

    // ---- death ----

    /// <summary>The only way from zero health to OnDeath.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>Death effects (and the ragdoll), the CharacterDrop loot, a boss's key, m_onDeath, then the character is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        Ragdoll ragdoll = CreateDeathEffects();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath(ragdoll);
        if (m_defeatSetGlobalKey.Length > 0)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
            var players = new List<Player>();
            Player.GetPlayersInRange(transform.position, 100f, players);
            foreach (Player player in players) player.AddUniqueKey(m_defeatSetGlobalKey);
        }
        m_onDeath?.Invoke();
        if (IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    /// <summary>Spawns the death effects and hands any ragdoll among them to OnRagdollCreated.</summary>
    public Ragdoll CreateDeathEffects()
    {
        Ragdoll ragdoll = null;
        foreach (GameObject go in m_deathEffects.Create(transform.position, transform.rotation, transform))
        {
            Ragdoll r = go.GetComponent<Ragdoll>();
            if (r == null) continue;
            ragdoll = r;
            OnRagdollCreated(r);
        }
        return ragdoll;
    }

    /// <summary>The ragdoll takes the character's place, facing the way it faced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnRagdollCreated(Ragdoll ragdoll)
    {
        ragdoll.transform.rotation = transform.rotation;
    }

    // ---- movement ----

    public void SetMoveDir(Vector3 dir)
    {
        dir.y = 0f;
        m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir;
    }

    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f;

    /// <summary>The character's speed this frame, after the status effects.</summary>
    public float GetMoveSpeed()
    {
        // Unless running, creatures walk and the player jogs.
        float baseSpeed = (m_run ? m_runSpeed : IsPlayer() ? m_speed : m_walkSpeed) * (1f + GetEquipmentMovementModifier());
        if (baseSpeed < 0f) baseSpeed = 0f;
        float speed = baseSpeed;
        m_seman.ModifySpeed(baseSpeed, ref speed, this, m_moveDir);
        return Mathf.Max(0f, speed);
    }

    public virtual float GetEquipmentMovementModifier() => 0f;

    /// <summary>How far the character can be heard, after the status effects.</summary>
    public float GetNoiseRange()
    {
        float baseNoise = GetBaseNoise();
        float noise = baseNoise;
        m_seman.ModifyNoise(baseNoise, ref noise);
        return Mathf.Max(0f, noise);
    }

    protected virtual float GetBaseNoise() => m_moveDir.sqrMagnitude > 0.01f ? (m_run ? 30f : 15f) : 5f;

    private void UpdateMotion(float dt)
    {
        Vector3 step = m_pushVelocity * dt;
        if (m_moveDir.sqrMagnitude > 0.0001f && !IsDead() && !IsStaggering())
        {
            step += m_moveDir * GetMoveSpeed() * dt;
            transform.rotation = Quaternion.LookRotation(m_moveDir.normalized);
        }
        // This stub moves the character by setting its transform position directly, with no
        // gravity, ground or collisions. The game instead moves the character through its
        // rigidbody's velocity.
        if (step.sqrMagnitude > 0f) transform.position = transform.position + step;
        m_pushVelocity = Vector3.MoveTowards(m_pushVelocity, Vector3.zero, 10f * dt);
    }

    /// <summary>A jump: its force after the status effects; returns whether the character jumped.</summary>
    public virtual bool Jump()
    {
        // This stub lets a character jump from anywhere, even in mid-air. In the game, a jump also
        // needs the character to be standing on the ground.
        if (IsDead() || IsStaggering()) return false;
        Vector3 baseJump = Vector3.up * m_jumpForce;
        Vector3 jump = baseJump;
        m_seman.ModifyJump(baseJump, ref jump);
        if (jump.sqrMagnitude <= 0f) return false;
        if (m_body != null) m_body.linearVelocity = m_body.linearVelocity + jump;
        if (m_zanim != null) m_zanim.SetTrigger("jump");
        return true;
    }
}
