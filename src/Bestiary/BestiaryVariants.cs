/*
 * Prepares creature prefabs and runs their shared behaviour. The static Variants methods each take
 * a prefab GameObject and change stats, weapon lists and renderers, or attach behaviour
 * components. TWTint swaps materials for tinted copies kept in a static cache. At runtime
 * TWCreature looks up its definition by prefab name, applies the configured health, and relays
 * outgoing damage, landed hits and incoming damage to interface components found on the object at
 * Awake. TW_TrollRegen heals its troll on the owner once a second, and the two Character patches
 * record fire or poison hits in the ZDO so that healing pauses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Bestiary;

internal static class Variants
{
    /// <summary>
    /// Removes the named prefabs from the humanoid's random weapon pool, matching on GameObject
    /// name, and also drops null entries. The new pool is applied only if something is left. For
    /// example, [axe, draugr_bow] becomes [axe], but a pool holding only draugr_bow stays as it
    /// was, so the creature keeps at least one weapon.
    /// </summary>
    private static void DropWeapons(Humanoid h, params string[] names)
    {
        if (h == null || h.m_randomWeapon == null) return;
        GameObject[] keep = h.m_randomWeapon
            .Where(w => w != null && Array.IndexOf(names, w.name) < 0)
            .ToArray();
        if (keep.Length > 0) h.m_randomWeapon = keep;
    }

    public static void Zombie(GameObject go)
    {
        Humanoid h = go.GetComponent<Humanoid>();
        if (h != null)
        {
            h.m_walkSpeed = 2.2f;
            h.m_runSpeed = 2.8f;
            DropWeapons(h, "draugr_bow");
            // An empty array rather than null, so the creature picks no shield.
            h.m_randomShield = new GameObject[0];
        }
        go.AddComponent<TWUndeadFortitude>();
        go.AddComponent<TWMinion>();
    }

    public static void Ghoul(GameObject go)
    {
        Humanoid h = go.GetComponent<Humanoid>();
        if (h != null)
        {
            h.m_runSpeed = 6.5f;
            DropWeapons(h, "draugr_bow");
            h.m_randomShield = new GameObject[0];
        }
        // Attaches a TWHitStatus of the given kind. Each call to Hit adds another component.
        Hit(go, TWHitKind.Paralyze);
    }

    public static void Wight(GameObject go)
    {
        go.AddComponent<TWLifeDrain>();
        TWRaiser r = go.AddComponent<TWRaiser>();
        r.Kind = TWRaiseKind.WightZombie;
    }

    public static void Ooze(GameObject go)
    {
    }

    public static void BlackPudding(GameObject go)
    {
        Character c = go.GetComponent<Character>();
        if (c != null)
        {
            // Slash, lightning and blunt are reset to Normal and frost is set to Resistant. Other
            // damage types keep the prefab's values.
            c.m_damageModifiers.m_slash = HitData.DamageModifier.Normal;
            c.m_damageModifiers.m_lightning = HitData.DamageModifier.Normal;
            c.m_damageModifiers.m_blunt = HitData.DamageModifier.Normal;
            c.m_damageModifiers.m_frost = HitData.DamageModifier.Resistant;
        }
        ZNetView nv = go.GetComponent<ZNetView>();
        // Stores the object's scale with its network data so it matches on every client.
        if (nv != null) nv.m_syncInitialScale = true;
        go.AddComponent<TWPudding>();
    }

    public static void GelatinousCube(GameObject go)
    {
        Humanoid h = go.GetComponent<Humanoid>();
        if (h != null)
        {
            h.m_walkSpeed = 1.6f;
            h.m_runSpeed = 1.6f;
        }
        go.AddComponent<TWCubeMarker>();
        Hit(go, TWHitKind.Engulf);

        // A cube, not a blob: hide the body and show a transparent glass cube,
        // a little larger than him.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            if (r is SkinnedMeshRenderer || r is MeshRenderer) r.enabled = false;
        Material glass = SwampUtil.GlassMaterial(new Color(0.4f, 0.9f, 0.5f, 0.38f));
        if (glass == null)
        {   // no alpha shader found: better the blob body than an invisible monster
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (r is SkinnedMeshRenderer || r is MeshRenderer) r.enabled = true;
            TWLog.Warn("[Bestiary] no alpha shader found for the Gelatinous Cube shell - it keeps the blob body");
            return;
        }
        GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Cube);
        shell.name = "TW_CubeShell";
        UnityEngine.Object.DestroyImmediate(shell.GetComponent<Collider>());   // the creature keeps its width
        shell.transform.SetParent(go.transform, false);
        // A Unity cube primitive is one unit wide and centred on its pivot. At scale 1.25 it
        // reaches 0.625 above and below its centre, so the y offset of 0.625 puts its bottom face
        // on the creature's origin.
        shell.transform.localScale = Vector3.one * 1.25f;   // a cube, but a bit bigger than him
        shell.transform.localPosition = new Vector3(0f, 0.625f, 0f);
        Renderer sr = shell.GetComponent<Renderer>();
        // sharedMaterial assigns the glass material itself instead of creating a per-renderer
        // copy.
        sr.sharedMaterial = glass;
        sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        sr.receiveShadows = false;
    }

    public static void ShamblingMound(GameObject go)
    {
        Hit(go, TWHitKind.Grapple);
        go.AddComponent<TWMound>();
    }
    public static void Wraith(GameObject go) { Hit(go, TWHitKind.Drain); }
    public static void GiantLeech(GameObject go) { Hit(go, TWHitKind.LeechBleed); }
    public static void Magmin(GameObject go) { go.AddComponent<TWMagminBurst>(); }

    public static void RaisedSkeleton(GameObject go)
    {
        Humanoid h = go.GetComponent<Humanoid>();
        if (h != null)
        {
            DropWeapons(h, "skeleton_bow");
            h.m_randomShield = new GameObject[0];
        }
        TWMinion m = go.AddComponent<TWMinion>();
        // Unlike the zombie's minion, this one is flagged to crumble together with its master.
        m.CrumbleWithMaster = true;
    }

    // ----- humanoid NPCs ------------------------------------------------------
    public static void Goblin(GameObject go) { go.AddComponent<TWNimbleEscape>(); }
    public static void Bugbear(GameObject go) { }   // behaviour comes from the vanilla AI

    // ----- plants -------------------------------------------------------------
    public static void Twig(GameObject go) { FireWeak(go); }
    public static void Needle(GameObject go) { FireWeak(go); }
    public static void Vine(GameObject go) { FireWeak(go); Hit(go, TWHitKind.VineRoot); }
    public static void Dryad(GameObject go) { go.AddComponent<TWDryadCharm>(); }
    // ----- others -------------------------------------------------------------
    public static void Troll(GameObject go) { go.AddComponent<TW_TrollRegen>(); }
    public static void Specter(GameObject go) { Hit(go, TWHitKind.Drain); }
    public static void Owlbear(GameObject go) { Hit(go, TWHitKind.OwlbearRoot); }
    public static void Stirge(GameObject go) { Hit(go, TWHitKind.BloodDrain); }
    public static void GiantBoar(GameObject go)
    { RemoveAll<Procreation>(go); RemoveAll<Tameable>(go); }   // no breeding, no taming

    internal static void FireWeak(GameObject go)
    {
        Character c = go.GetComponent<Character>();
        // Only fire is changed. With no Character on the object this does nothing.
        if (c != null) c.m_damageModifiers.m_fire = HitData.DamageModifier.VeryWeak;
    }

    internal static void Hit(GameObject go, TWHitKind kind)
    {
        TWHitStatus hs = go.AddComponent<TWHitStatus>();
        hs.Kind = kind;
    }

    internal static void RemoveAll<T>(GameObject go) where T : Component
    {
        foreach (T c in go.GetComponents<T>()) UnityEngine.Object.DestroyImmediate(c);
    }
}

// Material tinting with a per-material cache keyed by instance id and color.
internal static class TWTint
{
    private static readonly System.Collections.Generic.Dictionary<string, Material> Cache
        = new System.Collections.Generic.Dictionary<string, Material>();

    /// <summary>
    /// Gives each mesh renderer under root copies of its materials with _Color multiplied by mul,
    /// and returns how many material slots now point at a tinted copy. Materials whose name already
    /// ends in "_TW" are skipped, so a tinted copy is not tinted again. Renderers with nothing to
    /// replace keep their array untouched.
    /// </summary>
    public static int ApplyNew(UnityEngine.GameObject root, UnityEngine.Color mul)
    {
        if (root == null) return 0;
        int changed = 0;
        // The cache key uses only r, g and b, with at most three decimals. For example, (0.5,
        // 0.75, 1) becomes "0.5,0.75,1", and the full key is the source material's instance id,
        // "|" and that text. Two colours that differ only in alpha therefore share one copy.
        string colKey = mul.r.ToString("0.###") + "," + mul.g.ToString("0.###") + "," + mul.b.ToString("0.###");
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
            Material[] mats = r.sharedMaterials;
            Material[] replaced = new Material[mats.Length];
            bool any = false;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                replaced[i] = m;
                if (m == null || m.name.EndsWith("_TW") || !m.HasProperty("_Color")) continue;
                var key = m.GetInstanceID() + "|" + colKey;
                Material cloned;
                // A cached copy that Unity has destroyed compares equal to null, so it is rebuilt
                // here and replaces the entry.
                if (!Cache.TryGetValue(key, out cloned) || cloned == null)
                {
                    cloned = new Material(m);
                    cloned.name = m.name + "_TW";
                    cloned.SetColor("_Color", cloned.GetColor("_Color") * mul);
                    Cache[key] = cloned;
                }
                replaced[i] = cloned;
                any = true;
                changed++;
            }
            if (any) r.sharedMaterials = replaced;
        }
        return changed;
    }

    /// <summary>
    /// Does the same as ApplyNew but has no "_TW" name check and always writes the array back. A
    /// material that is already a tinted copy is itself copied and multiplied again.
    /// </summary>
    public static int Apply(UnityEngine.GameObject root, UnityEngine.Color mul)
    {
        if (root == null) return 0;
        int changed = 0;
        string colKey = mul.r.ToString("0.###") + "," + mul.g.ToString("0.###") + "," + mul.b.ToString("0.###");
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
            Material[] mats = r.sharedMaterials;
            Material[] replaced = new Material[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                replaced[i] = m;
                if (m == null || !m.HasProperty("_Color")) continue;
                var key = m.GetInstanceID() + "|" + colKey;
                Material cloned;
                if (!Cache.TryGetValue(key, out cloned) || cloned == null)
                {
                    cloned = new Material(m);
                    cloned.name = m.name + "_TW";
                    cloned.SetColor("_Color", cloned.GetColor("_Color") * mul);
                    Cache[key] = cloned;
                }
                replaced[i] = cloned;
                changed++;
            }
            r.sharedMaterials = replaced;
        }
        return changed;
    }
}

// Shared safety valve: after a few errors the reason is muted so a broken
// variant cannot flood a BepInEx log full of stack traces.
internal static class Safe
{
    private static int _errors;
    public static void Log(string where, System.Exception e)
    {
        // The counter is shared by every caller. The first 25 errors are logged in full, the 26th
        // logs a single notice, and every error after that is only counted.
        _errors++;
        if (_errors <= 25) TWLog.Error("[Bestiary] " + where + ": " + e);
        else if (_errors == 26) TWLog.Error("[Bestiary] further errors suppressed");
    }
}

/// <summary>
/// The behaviour bridge: one small component per creature, located through
/// its prefab name. Applies the configured health and exposes hooks for
/// outgoing damage, landed hits and damage received.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class TWCreature : MonoBehaviour
{
    internal CreatureDef Def { get; private set; }
    private Character _character;
    private float _healthBefore;

    /// <summary>
    /// Runs once when the object wakes. Configured health replaces m_health only when it is above
    /// zero, so a value of 0 keeps the prefab's health. The three hook arrays are collected here
    /// once, so hook components added after Awake are never called.
    /// </summary>
    private void Awake()
    {
        _character = GetComponent<Character>();
        Def = Catalog.Find(Utils.GetPrefabName(gameObject));
        try
        {
            if (Def != null && _character != null && Def.HealthCfg != null)
            {
                float value = Def.HealthCfg.Value;
                if (value > 0f) _character.m_health = value;
            }
        }
        catch (System.Exception e) { Safe.Log("TWCreature.Awake", e); }
        _outgoing = GetComponents<ITWOutgoing>();
        _landed = GetComponents<ITWHitLanded>();
        _observers = GetComponents<ITWDamageObserver>();
    }

    /// <summary>
    /// Lets callers skip the three observer passes on creatures that have none.
    /// </summary>
    internal bool HasObservers { get { return _observers.Length > 0; } }

    internal void Incoming(HitData hit)
    {
        for (int i = 0; i < _observers.Length; i++)
        {
            try { if (_observers[i] != null) _observers[i].OnIncoming(hit); }
            catch (System.Exception e) { Safe.Log("OnIncoming " + _observers[i].GetType().Name, e); }
        }
    }

    /// <summary>
    /// Must run before the damage is applied. It stores the current health, which AfterApply passes
    /// to observers. With 100 HP before a hit and 70 after, an observer can work out 30 damage
    /// taken.
    /// </summary>
    internal void BeforeApply(HitData hit)
    {
        _healthBefore = _character != null ? _character.GetHealth() : 0f;
        for (int i = 0; i < _observers.Length; i++)
        {
            try { if (_observers[i] != null) _observers[i].OnBeforeApply(hit); }
            catch (System.Exception e) { Safe.Log("OnBeforeApply " + _observers[i].GetType().Name, e); }
        }
    }

    /// <summary>
    /// Each observer is wrapped in its own try block, so one failing observer does not stop the
    /// rest from running.
    /// </summary>
    internal void AfterApply(HitData hit)
    {
        for (int i = 0; i < _observers.Length; i++)
        {
            try { if (_observers[i] != null) _observers[i].OnAfterApply(hit, _healthBefore); }
            catch (System.Exception e) { Safe.Log("OnAfterApply " + _observers[i].GetType().Name, e); }
        }
    }
    private ITWOutgoing[] _outgoing = new ITWOutgoing[0];
    private ITWHitLanded[] _landed = new ITWHitLanded[0];
    private ITWDamageObserver[] _observers = new ITWDamageObserver[0];

    /// <summary>
    /// Scales an outgoing hit by the configured damage factor, then hands it to the outgoing hooks,
    /// so the hooks see damage that is already scaled. A factor of 1.5 multiplies every damage type
    /// by 1.5. A factor of zero or less, or one close to 1, leaves damage unchanged. PushScale is
    /// applied only when a DamageCfg exists.
    /// </summary>
    internal void ModifyOutgoing(HitData hit)
    {
        if (hit == null) return;
        if (Def != null && Def.DamageCfg != null)
        {
            float f = Def.DamageCfg.Value;
            if (f > 0f && !Mathf.Approximately(f, 1f)) hit.m_damage.Modify(f);
            if (!Mathf.Approximately(Def.PushScale, 1f)) hit.m_pushForce *= Def.PushScale;
        }
        for (int i = 0; i < _outgoing.Length; i++)
            if (_outgoing[i] != null) _outgoing[i].OnOutgoing(hit);
    }

    internal void NotifyLanded(Character target, HitData hit)
    {
        for (int i = 0; i < _landed.Length; i++)
            if (_landed[i] != null) _landed[i].OnHitLanded(target, hit);
    }
}

// ----- regeneration ---------------------------------------------------------

/// <summary>
/// Heals the troll once a second at the configured rate. Regeneration stops
/// while the troll burns or is poisoned, and for 6 seconds after it takes
/// fire or poison damage. The time of the last such hit is kept in a ZDO
/// long (milliseconds of network time), written by the owner.
/// </summary>
public class TW_TrollRegen : MonoBehaviour
{
    public const float SuppressSeconds = 6f;
    /// <summary>
    /// This static entry must be bound before any troll updates. It is read on every tick, so a
    /// change to the config value applies at once.
    /// </summary>
    internal static ConfigEntry<float> RegenPerSecond;
    private static readonly int LastHitKey = StringExtensionMethods.GetStableHashCode("TW_lastFireOrPoisonMs");

    private const float TickInterval = 1f;   // one check a second
    private Character _character;
    private ZNetView _nview;
    private float _timer;
    private bool _wasSuppressed;

    private void Awake()
    {
        _character = GetComponent<Character>();
        _nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        // Only the owner heals, because the owner's health is what gets synced to the other
        // clients.
        if (_character == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;   // owner's HP syncs
        if (_character.IsDead()) return;

        _timer += Time.deltaTime;
        if (_timer < TickInterval) return;
        // The whole time since the last tick is healed, not a fixed second. With a rate of 2 and a
        // frame gap that builds up 1.02 s, the troll heals 2.04 HP.
        float dt = _timer;
        _timer = 0f;

        bool suppressed = IsSuppressed();
        // Logs only when the suppressed state changes, not on every tick.
        if (suppressed != _wasSuppressed)
        {
            _wasSuppressed = suppressed;
            TWLog.Info(string.Format("[TW_Troll] regeneration {0} at {1:0}/{2:0} HP",
                suppressed ? "SUPPRESSED (fire/poison)" : "RESUMED",
                _character.GetHealth(), _character.GetMaxHealth()));
        }
        if (suppressed) return;

        float rate = RegenPerSecond.Value;
        if (rate <= 0f) return;
        if (_character.GetHealth() >= _character.GetMaxHealth()) return;
        _character.Heal(rate * dt, false);
    }

    private bool IsSuppressed()
    {
        SEMan sm = _character.GetSEMan();
        if (sm != null && (sm.HaveStatusEffect(SEMan.s_statusEffectBurning) || sm.HaveStatusEffect(SEMan.s_statusEffectPoison)))
            return true;
        long last = _nview.GetZDO().GetLong(LastHitKey, 0L);
        if (last == 0L || ZNet.instance == null) return false;
        // The stored value is in milliseconds and network time is in seconds. If 996000 was stored
        // and the time is now 1000.5 s, then 1000.5 minus 996.0 gives 4.5, which is under 6, so
        // healing stays paused.
        return (ZNet.instance.GetTimeSeconds() - last / 1000.0) < SuppressSeconds;
    }

    private void RecordFireOrPoison(HitData hit, string via)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null) return;
        // Network time is stored as whole milliseconds so that it fits in a ZDO long.
        _nview.GetZDO().Set(LastHitKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
        TWLog.Debug(string.Format("[TW_Troll] fire={0:0.#} poison={1:0.#} via {2} -> regen paused {3}s",
            hit.m_damage.m_fire, hit.m_damage.m_poison, via, SuppressSeconds));
    }

    // Both game entry points call this through the patches below.
    internal static void OnDamageEvent(Character target, HitData hit, string via)
    {
        if (hit == null || target == null) return;
        // Only hits that carry fire or poison damage count. Characters without a TW_TrollRegen are
        // ignored.
        if (hit.m_damage.m_fire <= 0f && hit.m_damage.m_poison <= 0f) return;
        TW_TrollRegen troll;
        if (target.TryGetComponent<TW_TrollRegen>(out troll))
            troll.RecordFireOrPoison(hit, via);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class Patch_Character_RPC_Damage
{
    // Runs only on the instance that owns the character - the owner writes
    // the shared ZDO fields, so this is exactly the right place.
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(Character __instance, HitData hit)
    {
        try { TW_TrollRegen.OnDamageEvent(__instance, hit, "RPC_Damage"); }
        catch (Exception e) { TWLog.Error("RPC_Damage prefix: " + e); }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class Patch_Character_ApplyDamage
{
    // Damage applied locally reaches the target through ApplyDamage
    // without the RPC round trip.
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(Character __instance, HitData hit)
    {
        try { TW_TrollRegen.OnDamageEvent(__instance, hit, "ApplyDamage"); }
        catch (Exception e) { TWLog.Error("ApplyDamage prefix: " + e); }
    }
}
