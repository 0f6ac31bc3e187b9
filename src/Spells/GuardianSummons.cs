/*
 * Defines a summoned friendly guardian creature, the per-cast values stamped on it, and how those
 * values later drive its lifetime and damage. Init registers the creature once base creatures are
 * available. Configure writes owner, power and end time into the creature's ZDO. GuardianBehaviour
 * reads owner and end time on the owning peer to dismiss or leash it, and the Damage prefix reads
 * power to rewrite each hit the guardian deals.
 */
using Jotunn.Managers;
using TenthWorld.Bestiary.Npcs;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Spells
{
    internal static class GuardianSummons
    {
        internal const string Prefab = "TW_SpiritGuardian";
        internal static void Init()
        {
            // The build runs from this event, when the base creatures and items the spec refers to
            // are available.
            CreatureManager.OnVanillaCreaturesAvailable += () =>
            {
                // The creature is marked tamed and given a Tameable if it lacks one, because
                // FixedUpdate dismisses it through Tameable.UnSummon; the base health set here is
                // replaced per cast by Configure.
                var spec = new HumanoidNpcSpec {
                    PrefabName = Prefab, NameToken = "$tw_spirit_guardians", Group = "SpiritGuardians",
                    Faction = Character.Faction.PlayerSpawned, Health = SpellTuning.Get("GuardianHealth"),
                    AiTemplate = "Skeleton_Friendly",
                    AlwaysEquip = new[] { "SwordIron", "ShieldBanded", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze" },
                    Drops = new HumanoidNpcDrop[0],
                    TuneCharacter = h => h.m_tamed = true,
                    Finish = go => { if (go.GetComponent<Tameable>() == null) go.AddComponent<Tameable>(); go.AddComponent<GuardianBehaviour>(); }};
                var creature = HumanoidNpcBuilder.Build(spec);
                if (creature != null) CreatureManager.Instance.AddCreature(creature);
                TWLoc.Add(new System.Collections.Generic.Dictionary<string, string> { ["tw_spirit_guardians"] = "Spirit Guardians" });
            };
        }
        /// <summary>
        /// Stamps the values FixedUpdate and the damage prefix read back from the ZDO, so they
        /// travel with the creature to whichever peer owns it.
        /// </summary>
        internal static void Configure(GameObject go, CastCtx c)
        {
            var character = go.GetComponent<Character>();
            var z = character.m_nview.GetZDO();
            z.Set("TW_guardian_owner", c.P.GetZDOID());
            z.Set("TW_guardian_power", SpellMath.Scale(c, SpellTuning.Get("GuardianPower") * c.Tier, true));
            // The end time is absolute, in ZNet time ticks: a 30 s duration adds 30 × 10,000,000 =
            // 300,000,000 ticks to the current time.
            z.Set("TW_guardian_end", ZNet.instance.GetTime().Ticks + (long)(c.Duration * System.TimeSpan.TicksPerSecond));
            // Health scales with tier and the skill factor, e.g. GuardianHealth 100, tier 2 and
            // factor 1.5 give 300; setting current health after the maximum makes the guardian
            // start at full health.
            float health = SpellTuning.Get("GuardianHealth") * c.Tier * Scaling.Factor(c.Skill);
            character.SetMaxHealth(health); character.SetHealth(health);
        }
    }
    internal sealed class GuardianBehaviour : MonoBehaviour
    {
        private float _next;
        private Character _character;
        private void Start()
        {
            _character = GetComponent<Character>();
            // renderer.materials gives this renderer its own material instances, so the tint
            // affects only this guardian; a material without a property keeps that property
            // unchanged.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.materials)
                {
                    if (material.HasProperty("_Color")) material.SetColor("_Color", new Color(1f, .85f, .2f, .55f));
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", new Color(.6f, .45f, .05f));
                }
            var light = gameObject.AddComponent<Light>(); light.color = new Color(1f, .85f, .2f); light.range = 3f;
            light.intensity = .7f; light.shadows = LightShadows.None;
        }
        private void FixedUpdate()
        {
            // Polls at most every 0.25 s of game time, and only on the peer that owns the ZDO, so
            // a single peer decides dismissal and teleport.
            if (_character == null || Time.time < _next) return; _next = Time.time + .25f;
            var view = _character.m_nview; if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var z = view.GetZDO();
            var owner = ZNetScene.instance.FindInstance(z.GetZDOID("TW_guardian_owner"))?.GetComponent<Player>();
            if (owner == null || owner.IsDead() || ZNet.instance.GetTime().Ticks > z.GetLong("TW_guardian_end"))
            { GetComponent<Tameable>()?.UnSummon(); return; }
            // Beyond the leash distance the guardian drops its target, follows the owner again and
            // is moved two metres to the owner's right.
            if (Vector3.Distance(owner.transform.position, transform.position) > SpellTuning.Get("GuardianLeash"))
            {
                var ai = GetComponent<MonsterAI>(); if (ai != null) { ai.m_targetCreature = null; ai.SetFollowTarget(owner.gameObject); }
                transform.position = owner.transform.position + owner.transform.right * 2f;
            }
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Patch_Guardian_Radiant
    {
        /// <summary>
        /// Rewrites only hits whose attacker carries GuardianBehaviour and has a positive stored
        /// power; other hits pass through unchanged.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            var attacker = hit?.GetAttacker();
            if (attacker == null || attacker.GetComponent<GuardianBehaviour>() == null) return;
            float power = attacker.m_nview.GetZDO().GetFloat("TW_guardian_power");
            if (power <= 0f) return;
            // All original damage types are cleared first, so the hit carries only fire and
            // spirit.
            hit.m_damage = default;
            // Clamping keeps the split within 0..1: power 40 with share 0.25 gives fire 10 and
            // spirit 30, and a configured 1.5 acts as 1, meaning all fire.
            float share = Mathf.Clamp01(SpellTuning.Get("GuardianFireShare"));
            hit.m_damage.m_fire = power * share; hit.m_damage.m_spirit = power * (1f - share);
            // The hit is credited to Faith.Skill whatever weapon the guardian holds.
            hit.m_skill = Faith.Skill;
        }
    }
}
