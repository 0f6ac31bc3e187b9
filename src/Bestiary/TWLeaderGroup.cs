/*
 * Lets a creature that the world spawn loop created roll for a group of companions of its kind.
 * Awake copies the static NaturalSpawn flag set around SpawnSystem.Spawn; Start then, on the owner
 * only, marks the ZDO as done, waits a frame, builds a list of prefab names with Plan and
 * instantiates each one on a ring around the leader. Companions get the done mark at once, so they
 * never roll a group of their own, and a reloaded leader does not roll again because the mark is
 * kept in its ZDO.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>
    /// A leader that spawned NATURALLY rolls to bring companions of its race. The
    /// owner of the leader spawns the extras one frame after it exists.
    /// </summary>
    public sealed class TWLeaderGroup : MonoBehaviour
    {
        /// <summary>
        /// Kept in the ZDO rather than in a field, so the done state outlives this component
        /// instance.
        /// </summary>
        private static readonly int DoneKey = "TW_groupDone".GetStableHashCode();
        /// <summary>
        /// Set and cleared by the SpawnSystem.Spawn hooks; it is true only while that call runs,
        /// which is when Awake of the objects it instantiates executes.
        /// </summary>
        internal static bool NaturalSpawn;

        private bool _natural;
        private ZNetView _nview;

        private void Awake()
        {
            // Captured during Awake because the spawn roll is synchronous with the
            // SpawnSystem.Spawn call that created this instance.
            _natural = NaturalSpawn;
            _nview = GetComponent<ZNetView>();
        }

        private IEnumerator Start()
        {
            // By the time Start runs, NaturalSpawn has already been reset, so only the captured
            // _natural decides; instances spawned any other way, and non-owners, stop here.
            if (!_natural || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) yield break;
            var zdo = _nview.GetZDO();
            if (zdo.GetInt(DoneKey) != 0) yield break;
            zdo.Set(DoneKey, 1); // set BEFORE spawning so a retried Start never double-rolls
            yield return null;
            try { SpawnCompanions(); }
            catch (System.Exception e) { Safe.Log("TWLeaderGroup.SpawnCompanions", e); }
        }

        private void SpawnCompanions()
        {
            // The definition is looked up by the instance's prefab name, so a prefab without a
            // catalog entry brings nobody.
            var def = Catalog.Find(Utils.GetPrefabName(gameObject));
            if (def == null) return;
            var plan = Plan(def);
            foreach (string prefab in plan) SpawnOne(prefab);
            if (plan.Count > 0)
                TenthWorld.Core.TWLog.Debug($"[Bestiary] {def.Prefab} brought {plan.Count} companion(s): {string.Join(", ", plan.ToArray())}");
        }

        // ---- composition ----------------------------------------------------------

        private static bool Allowed(string id)
        {
            var d = Catalog.ById(id);
            return d != null && d.SpawnsAllowed;
        }

        private static bool Roll(float chance, string id)
        {
            var d = Catalog.ById(id);
            float mult = d != null && d.SpawnMultiplier != null ? d.SpawnMultiplier.Value : 1f;
            // The configured chance is scaled by the companion's own spawn multiplier, which
            // defaults to 1 when it has no definition, and clamped to 0..1: 0.3 at multiplier 2
            // gives 0.6, and at 4 it is capped at 1.
            return Random.value < Mathf.Clamp01(chance * mult);
        }

        /// <summary>Composition plan — prefab names the leader brings.</summary>
        internal static List<string> Plan(CreatureDef leader)
        {
            var list = new List<string>();
            // Any leader other than the three handled below gets an empty list and brings no one.
            switch (leader.Id)
            {
                case "Bandit":
                {
                    // Integer Random.Range excludes its upper bound, hence the +1, and a max
                    // configured below min is raised to min: with min 1 and max 3, the count is 1,
                    // 2 or 3.
                    int extras = Random.Range(Cfg.BanditGroupExtraMin.Value, Mathf.Max(Cfg.BanditGroupExtraMin.Value, Cfg.BanditGroupExtraMax.Value) + 1);
                    bool captain = Allowed("BanditCaptain") && Roll(Cfg.BanditCaptainChance.Value, "BanditCaptain");
                    // A captain forces at least one extra so it has a slot; it takes slot 0, and
                    // each remaining slot rolls separately for an archer.
                    if (captain) extras = Mathf.Max(extras, 1);
                    for (int i = 0; i < extras; i++)
                    {
                        if (captain && i == 0) list.Add("TW_BanditCaptain");
                        else if (Allowed("BanditArcher") && Roll(Cfg.BanditArcherChance.Value, "BanditArcher")) list.Add("TW_BanditArcher");
                        else list.Add("TW_Bandit");
                    }
                    break;
                }
                case "Cultist":
                {
                    int extras = Random.Range(SwampCfg.CultistGroupExtraMin.Value, Mathf.Max(SwampCfg.CultistGroupExtraMin.Value, SwampCfg.CultistGroupExtraMax.Value) + 1);
                    bool necro = Allowed("Necromancer") && Roll(SwampCfg.NecromancerGroupChance.Value, "Necromancer");
                    // Same pattern as the bandits: a necromancer forces one slot and takes the
                    // first one, and every other slot is a cultist.
                    if (necro) extras = Mathf.Max(extras, 1);
                    for (int i = 0; i < extras; i++) list.Add(necro && i == 0 ? "TW_Necromancer" : "TW_Cultist");
                    break;
                }
                case "Goblin":
                {
                    int extras = Random.Range(Cfg.GoblinGroupExtraMin.Value, Mathf.Max(Cfg.GoblinGroupExtraMin.Value, Cfg.GoblinGroupExtraMax.Value) + 1);
                    bool bugbear = Allowed("Bugbear") && Roll(Cfg.BugbearGroupChance.Value, "Bugbear");
                    if (bugbear) extras = Mathf.Max(extras, 1);
                    for (int i = 0; i < extras; i++) list.Add(bugbear && i == 0 ? "TW_Bugbear" : "TW_Goblin");
                    break;
                }
            }
            return list;
        }

        private void SpawnOne(string prefabName)
        {
            if (ZNetScene.instance == null) return;
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { TenthWorld.Core.TWLog.Warn("[Bestiary] companion prefab '" + prefabName + "' is not registered"); return; }
            // A random direction scaled to 2–4 m gives a point on a ring around the leader rather
            // than anywhere inside it.
            Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(2f, 4f);
            Vector3 pos = transform.position + new Vector3(ring.x, 0f, ring.y);
            // Ground height is used only when it lies within 4 m of the leader's height, and the
            // companion is placed 0.2 m above it; otherwise the companion is placed at the
            // leader's own height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float h, 1000) && Mathf.Abs(h - transform.position.y) < 4f)
                pos.y = h + 0.2f;
            else
                pos.y = transform.position.y;
            var go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(DoneKey, 1); // companions never bring companions
        }
    }
}
