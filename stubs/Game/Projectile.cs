// Stand-in for the game's own classes: Projectile, a flying missile. Each physics step it moves by its velocity (with
// gravity) and casts a ray along the step; on the first collision it damages the character it hit (if that is a valid
// target), then calls m_onHit once, whatever it hit, and is removed. It is removed too once m_ttl has passed.

public class Projectile : MonoBehaviour
{
    private static int s_rayMask;
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];

    public float m_aoe;
    public float m_gravity;
    public bool m_hitOwner;
    public bool m_hitFriendly;
    public float m_ttl = 4f;
    public Vector3 m_vel;
    public OnProjectileHit m_onHit;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();

    private Character m_owner;
    private HitData m_damage;
    private ItemDrop.ItemData m_weapon;
    private float m_age;
    private bool m_didHit;

    /// <summary>
    /// hitNoise and ammo are ignored in this stub, unlike the game, which keeps both with the
    /// projectile.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData;
        m_weapon = item;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity.normalized);
    }

    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_age += dt;
        if (m_age > m_ttl)
        {
            m_didHit = true;
            Remove();
            return;
        }
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 step = m_vel * dt;
        float distance = step.magnitude;
        if (distance <= 0f) return;
        Vector3 from = transform.position;
        Vector3 dir = step / distance;
        if (s_rayMask == 0)
            s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_ghost",
                "hitbox", "character_noenv", "vehicle");
        int count = Physics.RaycastNonAlloc(from, dir, s_hits, distance, s_rayMask, QueryTriggerInteraction.Ignore);
        Collider nearest = null;
        Vector3 point = Vector3.zero;
        float nearestDistance = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            Collider collider = s_hits[i].collider;
            if (collider == null || collider.transform == transform || collider.transform.IsChildOf(transform)) continue;
            if (!m_hitOwner && m_owner != null && CharacterOf(collider) == m_owner) continue;
            if (s_hits[i].distance >= nearestDistance) continue;
            nearest = collider;
            point = s_hits[i].point;
            nearestDistance = s_hits[i].distance;
        }
        if (nearest != null)
        {
            transform.position = point;
            OnHit(nearest, point, false, -dir);
            return;
        }
        transform.position = from + step;
        transform.rotation = Quaternion.LookRotation(dir);
    }

    private static Character CharacterOf(Collider collider)
    {
        if (collider.attachedRigidbody != null)
        {
            Character c = collider.attachedRigidbody.GetComponent<Character>();
            if (c != null) return c;
        }
        return collider.GetComponentInParent<Character>();
    }

    private bool IsValidTarget(Character c)
    {
        if (c == null || c.IsDead()) return false;
        if (c == m_owner) return m_hitOwner;
        return m_hitFriendly || m_owner == null || BaseAI.IsEnemy(m_owner, c);
    }

    /// <summary>The collision: damage to the character hit first (and to those in the splash), then m_onHit, the
    /// spawns and the removal.</summary>
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character target = collider != null ? CharacterOf(collider) : null;
        Vector3 dir = m_vel.sqrMagnitude > 0.0001f ? m_vel.normalized : -normal;
        if (m_damage != null)
        {
            if (IsValidTarget(target))
            {
                m_damage.m_point = hitPoint;
                m_damage.m_dir = dir;
                target.Damage(m_damage);
                if (m_owner != null && m_weapon != null) m_owner.RaiseSkill(m_damage.m_skill, m_damage.m_skillRaiseAmount);
            }
            if (m_aoe > 0f)
            {
                var around = new List<Character>();
                Character.GetCharactersInRange(hitPoint, m_aoe, around);
                foreach (Character c in around)
                {
                    if (c == target || !IsValidTarget(c)) continue;
                    HitData splash = m_damage.Clone();
                    splash.m_point = c.GetCenterPoint();
                    splash.m_dir = dir;
                    c.Damage(splash);
                }
            }
        }
        m_onHit?.Invoke(collider, hitPoint, water);
        if (m_spawnOnHit != null) Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
        {
            GameObject spawn = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
            if (spawn != null) Object.Instantiate(spawn, hitPoint, Quaternion.identity);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        Remove();
    }

    private void Remove()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
