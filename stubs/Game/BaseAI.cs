// Stand-in for the game's own classes: BaseAI, a creature's senses and movement orders. Enemies are decided by
// faction; sight needs range, view angle (unless alerted) and a clear line; hearing compares distance with the
// target's noise. The owner runs UpdateAI every frame.

public class BaseAI : MonoBehaviour
{
    private static int s_sightMask;

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 20f;
    public bool m_mistVision;

    public Character m_character;
    public ZNetView m_nview;
    private bool m_alerted;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    /// <summary>The AI step shared by every creature; true when this AI runs here (on the living character's owner).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        return m_character != null && !m_character.IsDead();
    }

    /// <summary>Players and their side (player-spawned and tamed creatures) against everyone else; players fight each
    /// other only with PvP on both sides; creatures of different factions fight each other.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayerSide = IsPlayerSide(a), bPlayerSide = IsPlayerSide(b);
        if (aPlayerSide && bPlayerSide) return a.IsPlayer() && b.IsPlayer() && a.IsPVPEnabled() && b.IsPVPEnabled();
        if (aPlayerSide != bPlayerSide) return true;
        return a.GetFaction() != b.GetFaction();
    }

    private static bool IsPlayerSide(Character c)
        => c.GetFaction() == Character.Faction.Players || c.GetFaction() == Character.Faction.PlayerSpawned || c.IsTamed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool mistVision, Character target)
    {
        if (me == null || target == null) return false;
        Vector3 aim = target.GetCenterPoint();
        Vector3 to = aim - eyePoint;
        if (to.magnitude > viewRange) return false;
        Vector3 flat = new Vector3(to.x, 0f, to.z);
        Vector3 forward = me.forward;
        forward.y = 0f;
        if (!isAlerted && flat.sqrMagnitude > 0.0001f && forward.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > viewAngle / 2f) return false;
        if (s_sightMask == 0) s_sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        return !Physics.Linecast(eyePoint, aim, s_sightMask, QueryTriggerInteraction.Ignore);
    }

    public bool CanSeeTarget(Character target)
        => CanSeeTarget(transform, m_character != null ? m_character.GetEyePoint() : transform.position, m_viewRange, m_viewAngle, IsAlerted(), m_mistVision, target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        if (me == null || target == null) return false;
        float distance = Vector3.Distance(me.position, target.transform.position);
        return distance <= hearRange && distance <= target.GetNoiseRange();
    }

    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);

    public virtual Character GetTargetCreature() => null;

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    /// <summary>Runs away from a point; true while fleeing.</summary>
    public bool Flee(float dt, Vector3 from)
    {
        if (m_character == null) return false;
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f) away = transform.forward;
        m_character.SetRun(true);
        m_character.SetMoveDir(away.normalized);
        return true;
    }

    /// <summary>Walks (or runs) toward a point; true once within distance of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float distance, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= distance)
        {
            StopMoving();
            return true;
        }
        m_character.SetRun(run);
        m_character.SetMoveDir(to.normalized);
        return false;
    }

    public void LookAt(Vector3 point)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to.normalized);
    }
}
