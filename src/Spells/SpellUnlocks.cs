/*
 * Keeps a table of spell unlocks that a character reaches at higher spell levels, and runs the
 * lasting ground zones that spells leave behind. SpellUnlocks answers its queries from a lazily
 * built index over Table, grouped by spell and sorted by level. SetTable swaps in new rows, drops
 * that index, and returns validation faults as strings. Each Zone holds one area's state, and
 * SpellZones keeps them in a list. Its Update walks that list backwards each frame, expiring,
 * moving and ticking zones; Tick switches on Kind to apply statuses and damage to the enemies it
 * finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Spells
{
    // The table of every unlock's spell, level, key and one-line consequence.
    public static class SpellUnlocks
    {
        /// <summary>
        /// Null until the first lookup builds it; SetTable resets it to null so the next lookup
        /// rebuilds it from the new Table.
        /// </summary>
        private static Dictionary<string, List<SpellUnlock>> _bySpell;
        /// <summary>
        /// Groups by SpellId with ordinal comparison and sorts each group by AtSpellLevel, lowest
        /// first, so sleep yields radius (2) before ambush (3); OrderBy is stable, so rows at equal
        /// levels keep table order.
        /// </summary>
        private static Dictionary<string, List<SpellUnlock>> BySpell =>
            _bySpell ??= Table.GroupBy(u => u.SpellId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.OrderBy(u => u.AtSpellLevel).ToList(), StringComparer.Ordinal);

        /// <summary>
        /// The default rows; Table starts as a copy of this array, so clearing Table in SetTable
        /// leaves the array itself unchanged.
        /// </summary>
        internal static readonly SpellUnlock[] Approved = new SpellUnlock[]
        {
            new SpellUnlock { SpellId = "fire_bolt",       AtSpellLevel = 2, Key = "ignite",       Text = "Adds burning damage." },
            new SpellUnlock { SpellId = "ray_of_frost",    AtSpellLevel = 3, Key = "freeze",       Text = "Three slow hits briefly root the target." },
            new SpellUnlock { SpellId = "shocking_grasp",  AtSpellLevel = 2, Key = "wet_bonus",    Text = "More damage against Wet targets." },
            new SpellUnlock { SpellId = "acid_splash",     AtSpellLevel = 3, Key = "radius",       Text = "Larger splash radius." },
            new SpellUnlock { SpellId = "sacred_flame",    AtSpellLevel = 2, Key = "vs_undead",    Text = "More damage against undead and fiends." },
            new SpellUnlock { SpellId = "eldritch_blast",  AtSpellLevel = 3, Key = "split",        Text = "Beams split between nearby enemies." },
            new SpellUnlock { SpellId = "vicious_mockery", AtSpellLevel = 3, Key = "long",         Text = "The damage debuff lasts twice as long." },
            new SpellUnlock { SpellId = "shillelagh",      AtSpellLevel = 3, Key = "stagger",      Text = "Club hits deal more stagger." },
            new SpellUnlock { SpellId = "light",           AtSpellLevel = 3, Key = "place",        Text = "Crouch to leave an orb until your next long rest." },
            new SpellUnlock { SpellId = "magic_missile",   AtSpellLevel = 3, Key = "spread",       Text = "Darts spread between up to three nearby enemies." },
            new SpellUnlock { SpellId = "burning_hands",   AtSpellLevel = 2, Key = "ignite",       Text = "Adds burning damage." },
            new SpellUnlock { SpellId = "shield",          AtSpellLevel = 3, Key = "stagger",      Text = "Blocking a hit staggers the attacker." },
            new SpellUnlock { SpellId = "thunderwave",     AtSpellLevel = 2, Key = "radius",       Text = "Larger burst radius." },
            new SpellUnlock { SpellId = "sleep",           AtSpellLevel = 2, Key = "radius",       Text = "Larger sleep radius." },
            new SpellUnlock { SpellId = "sleep",           AtSpellLevel = 3, Key = "ambush",       Text = "The waking hit deals extra damage." },
            new SpellUnlock { SpellId = "mage_armor",      AtSpellLevel = 3, Key = "nimble",       Text = "Dodge stamina costs less." },
            new SpellUnlock { SpellId = "cure_wounds",     AtSpellLevel = 2, Key = "regen",        Text = "The ally regenerates additional health." },
            new SpellUnlock { SpellId = "bless",           AtSpellLevel = 3, Key = "radius",       Text = "Larger blessing radius." },
            new SpellUnlock { SpellId = "guiding_bolt",    AtSpellLevel = 3, Key = "two_hits",     Text = "The rider empowers two hits." },
            new SpellUnlock { SpellId = "shield_of_faith", AtSpellLevel = 3, Key = "self_too",     Text = "Also shields the caster." },
            new SpellUnlock { SpellId = "entangle",        AtSpellLevel = 2, Key = "thorns",       Text = "Thorns damage and slow enemies in the area." },
            new SpellUnlock { SpellId = "entangle",        AtSpellLevel = 3, Key = "radius",       Text = "Larger area." },
            new SpellUnlock { SpellId = "goodberry",       AtSpellLevel = 3, Key = "stamina",      Text = "Berries restore stamina too." },
            new SpellUnlock { SpellId = "hunters_mark",    AtSpellLevel = 3, Key = "jump",         Text = "The mark jumps to a nearby enemy when its target dies." },
            new SpellUnlock { SpellId = "hellish_rebuke",  AtSpellLevel = 3, Key = "long",         Text = "The stance lasts eight seconds." },
            new SpellUnlock { SpellId = "scorching_ray",   AtSpellLevel = 3, Key = "spread",       Text = "Rays spread between nearby enemies." },
            new SpellUnlock { SpellId = "misty_step",      AtSpellLevel = 3, Key = "far",          Text = "Blink up to fifteen metres." },
            new SpellUnlock { SpellId = "hold_person",     AtSpellLevel = 3, Key = "two",          Text = "Hold up to two humanoids." },
            new SpellUnlock { SpellId = "spiritual_weapon", AtSpellLevel = 3, Key = "stagger",     Text = "Weapon hits stagger." },
            new SpellUnlock { SpellId = "moonbeam",        AtSpellLevel = 3, Key = "radius",       Text = "Wider beam." },
            new SpellUnlock { SpellId = "invisibility",    AtSpellLevel = 3, Key = "two",          Text = "Hide the caster and one nearby ally." },
            new SpellUnlock { SpellId = "aid",             AtSpellLevel = 3, Key = "stamina",      Text = "Also increases maximum stamina." },
            new SpellUnlock { SpellId = "lesser_restoration", AtSpellLevel = 3, Key = "ward",      Text = "Ten seconds of immunity to the cleansed ailments." },
        };

        /// <summary>
        /// The live rows that the index and SetTable work on.
        /// </summary>
        private static readonly List<SpellUnlock> Table = new List<SpellUnlock>(Approved);
        /// <summary>
        /// One shared empty list returned for any spell with no rows; callers see it only as
        /// IReadOnlyList.
        /// </summary>
        private static readonly List<SpellUnlock> None = new List<SpellUnlock>();

        /// <summary>
        /// A null id or an id with no rows gives None; otherwise the cached, level-sorted list for
        /// that spell.
        /// </summary>
        public static IReadOnlyList<SpellUnlock> For(string spellId)
            => spellId != null && BySpell.TryGetValue(spellId, out var list) ? list : None;

        // Is this spell's unlock with the given key reached at the character's highest spell level?
        public static bool Has(CharacterRecord r, string spellId, string key)
        {
            if (r == null || key == null) return false;
            // The key is matched by ordinal equality; if one spell had two rows with the same key,
            // the lowest-level row would be the one tested.
            var u = For(spellId).FirstOrDefault(x => x.Key == key);
            // Reached when the highest level is at least the unlock's level: for sleep/ambush at
            // 3, a highest level of 3 gives true and 2 gives false.
            return u != null && SpellPoints.HighestSpellLevel(r) >= u.AtSpellLevel;
        }

        // The unlocks of the given spells reached when the highest level rises from old to new.
        public static List<SpellUnlock> GainedBetween(IEnumerable<string> spellIds, int oldHighest, int newHighest)
        {
            var o = new List<SpellUnlock>();
            // A level that stays the same or falls gains nothing, and the result is an empty list
            // rather than null.
            if (spellIds == null || newHighest <= oldHighest) return o;
            // Distinct keeps a spell listed twice from contributing its unlocks twice.
            foreach (string id in spellIds.Distinct())
                o.AddRange(For(id).Where(u => u.AtSpellLevel > oldHighest && u.AtSpellLevel <= newHighest));
            return o;
        }

        // The tooltip's unlock lines: x marks unlocked lines.
        public static List<string> TooltipLines(CharacterRecord r, string spellId)
        {
            int highest = SpellPoints.HighestSpellLevel(r);
            // Lines follow the index's level order, each one a check mark, the ordinal of the
            // unlock level, a colon and the text.
            return For(spellId).Select(u =>
                (highest >= u.AtSpellLevel ? "[x] " : "[ ] ") + SpellPoints.Ordinal(u.AtSpellLevel) + ": " + u.Text)
                .ToList();
        }

        // Replaces the table and validates it: faults are reported, never thrown.
        internal static List<string> SetTable(IEnumerable<SpellUnlock> unlocks,
            Func<string, int?> spellLevelOf)
        {
            // The table is installed even when validation then reports faults; a null argument
            // leaves it empty.
            Table.Clear();
            if (unlocks != null) Table.AddRange(unlocks);
            // Must be cleared after the rows change, or lookups would keep serving the old
            // grouping.
            _bySpell = null;
            return Validate(Table, spellLevelOf);
        }

        /// <summary>
        /// Returns the spell's own level from SpellData by exact id, or null for a null or unknown
        /// id, which fits the spellLevelOf callback of SetTable and Validate.
        /// </summary>
        internal static int? SpellLevelFromData(string id)
        {
            var d = id == null ? null : SpellData.All.FirstOrDefault(x => x.Id == id);
            return d?.Level;
        }

        internal static List<string> Validate(IEnumerable<SpellUnlock> unlocks,
            Func<string, int?> spellLevelOf)
        {
            var faults = new List<string>();
            // Holds spell/key pairs already seen, so the same key on two different spells (ignite
            // on fire_bolt and burning_hands) is allowed.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var u in unlocks)
            {
                // Label for fault messages, with "?" standing in for a missing spell id or key.
                string where = (u.SpellId ?? "?") + "/" + (u.Key ?? "?");
                // With no callback, every row is reported as an unknown spell.
                int? spellLevel = spellLevelOf == null ? null : spellLevelOf(u.SpellId);
                // Level checks run only for known spells: a spell of level 1 rejects an unlock at
                // 1 but accepts 2 through 9.
                if (spellLevel == null)
                    faults.Add(where + ": unknown spell");
                else if (u.AtSpellLevel <= spellLevel.Value || u.AtSpellLevel > 9)
                    faults.Add(where + ": unlock level " + u.AtSpellLevel + " must be above the spell level "
                        + spellLevel.Value + " and at most 9");
                // A second row with the same spell and key is reported; the first row stays valid.
                if (string.IsNullOrEmpty(u.Key)) faults.Add(where + ": no key");
                else if (!keys.Add(u.SpellId + "/" + u.Key)) faults.Add(where + ": duplicate key");
                // Whitespace-only text counts as missing text.
                if (string.IsNullOrWhiteSpace(u.Text)) faults.Add(where + ": no text");
            }
            // An empty list means every row passed; faults are collected, never thrown.
            return faults;
        }
    }

    // A ground effect that lasts, may follow its caster or target, and ticks until it ends.
    internal sealed class Zone
    {
        /// <summary>
        /// Selects Tick's branch and the special handling in Update, Add and DismissNear.
        /// </summary>
        public string Kind;
        /// <summary>
        /// The cast this zone came from; it supplies damage scaling, saves, the DC and the
        /// additions checked during ticks.
        /// </summary>
        public CastCtx C;
        public Vector3 Pos;
        public float Radius;
        /// <summary>
        /// Absolute Time.time at which Update removes the zone, once now is strictly greater than
        /// it.
        /// </summary>
        public float Until;
        /// <summary>
        /// Absolute time of the next Tick; Update reschedules it from the current time after each
        /// tick.
        /// </summary>
        public float NextTick;
        /// <summary>
        /// Copied from the cast; EndNonce and EndOne use it to find this cast's zones and effects,
        /// and 0 means none.
        /// </summary>
        public int Nonce;
        /// <summary>
        /// When set, Update moves Pos onto the local player every frame before ticking.
        /// </summary>
        public bool FollowCaster;
        public Character FollowTarget;   // Moonbeam: lights where its target is standing
        public string Key;               // looping placed-VFX handle (SpellFx) for the zone's life
        public float NextFxMove;         // next time the zone's looping VFX is moved
        // target id -> 0 unsaved / 1 failed / 2 saved
        public readonly Dictionary<ZDOID, int> Seen = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Position of each target at its previous tick; spike_growth compares against it to decide
        /// who moved.
        /// </summary>
        public readonly Dictionary<ZDOID, Vector3> Last = new Dictionary<ZDOID, Vector3>();
    }

    // The single recurring-zone driver.
    internal static class SpellZones
    {
        /// <summary>
        /// Callers that remove entries walk this list from the end, so RemoveAt does not skip the
        /// next zone.
        /// </summary>
        private static readonly List<Zone> Zones = new List<Zone>();
        /// <summary>
        /// Reused buffer for GetCharactersInRange, cleared before each fill; callers receive a
        /// fresh list instead.
        /// </summary>
        private static readonly List<Character> Scratch = new List<Character>(64);

        public static int Count { get { return Zones.Count; } }

        /// <summary>
        /// The zone is returned so the caller can set further fields; a moonbeam needs FollowTarget
        /// set before the next Update, or it is ended at once.
        /// </summary>
        public static Zone Add(string kind, CastCtx c, Vector3 pos, float radius, float duration, string key,
            bool follow = false)
        {
            // Duration is floored at one second, so a request of 0.3 s still lasts 1 s; most zones
            // get their first tick 0.05 s after placement.
            var z = new Zone
            {
                Kind = kind,
                C = c,
                Pos = pos,
                Radius = radius,
                Until = Time.time + Mathf.Max(1f, duration),
                // The spiritual weapon's first strike lands a full interval after placement.
                NextTick = Time.time + (kind == "spiritual_weapon" ? SpellCfg.SpiritualWeaponInterval.Value : 0.05f),
                Nonce = c.Nonce,
                FollowCaster = follow,
                Key = key,
            };
            Zones.Add(z);
            return z;
        }

        public static void Clear()
        {
            Zones.Clear();
        }

        // Ends one cast's zones. Nonce 0 ends nothing.
        public static void EndNonce(int nonce)
        {
            // Nonce 0 stands for no cast, so it must not match every zone created without one.
            if (nonce == 0) return;
            for (int i = Zones.Count - 1; i >= 0; i--)
                if (Zones[i].Nonce == nonce) Zones.RemoveAt(i);
        }

        // Ends every zone of a kind.
        public static void EndKind(string kind)
        {
            // Scans backwards and stops each removed zone's looping effect first.
            for (int i = Zones.Count - 1; i >= 0; i--)
                if (Zones[i].Kind == kind)
                {
                    // Dismissing the zone ends its glow too.
                    if (!string.IsNullOrEmpty(Zones[i].Key)) SpellFx.Stop(Zones[i].Key);
                    Zones.RemoveAt(i);
                }
        }

        // Ends every zone but a spiritual weapon whose area reaches the given one; returns how many.
        public static int DismissNear(Vector3 pos, float radius)
        {
            int n = 0;
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                var z = Zones[i];
                // Spiritual weapons are skipped, so they outlast any dismissal.
                if (z.Kind == "spiritual_weapon") continue;
                // Areas overlap when the distance between centres is at most the sum of the radii:
                // a 3 m query reaches a 5 m zone whose centre is 7 m away (7 ≤ 8).
                if (Vector3.Distance(z.Pos, pos) > radius + z.Radius) continue;
                EndOne(z); n++;
            }
            return n;
        }

        // Fire touching a web burns it, ending the zone and the caster's web concentration with it.
        public static void BurnWebs(Vector3 point, float radius)
        {
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                var z = Zones[i];
                // Same overlap test as DismissNear, applied only to web zones.
                if (z.Kind != "web" || Vector3.Distance(z.Pos, point) > z.Radius + radius) continue;
                SpellFx.OneShot("vfx_FireballHit", z.Pos, Vector3.zero, 1.5f);
                EndOne(z);
                // Concentration ends only when the caster is concentrating on web.
                if (Concentration.SpellId == "web") Concentration.End("The web burns away.");
            }
        }

        /// <summary>
        /// Stops the zone's looping effect, ends the cast's effects under the caster's id
        /// (ZDOID.None with no player), then removes the zone by reference.
        /// </summary>
        private static void EndOne(Zone z)
        {
            if (!string.IsNullOrEmpty(z.Key)) SpellFx.Stop(z.Key);
            if (z.Nonce != 0) SpellFx.EndNonce(z.Nonce, z.C.P != null ? z.C.P.GetZDOID() : ZDOID.None);
            Zones.Remove(z);
        }

        public static void Update(float dt)
        {
            // With no zones there is no need to look up the player.
            if (Zones.Count == 0) return;
            Player p = Player.m_localPlayer;
            // A missing or dead local player ends every zone at once, without ticking any of them.
            if (p == null || p.IsDead())
            {
                Zones.Clear();
                return;
            }
            float now = Time.time;
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                // A tick may end zones while this loop runs; guard the index.
                if (i >= Zones.Count) continue;
                var z = Zones[i];
                try
                {
                    // Expiry is strict: a zone is still live in a frame where now equals Until.
                    if (now > z.Until)
                    {
                        // Expiry ends the glow with the zone.
                        if (!string.IsNullOrEmpty(z.Key)) SpellFx.Stop(z.Key);
                        Zones.RemoveAt(i);
                        continue;
                    }
                    // The Moonbeam is lit around whatever it shines on: if that character is gone,
                    // the beam is too, rather than remaining where it was last seen.
                    if (z.Kind == "moonbeam")
                    {
                        // A missing or dead target ends the beam through EndOne, which also stops
                        // its effect.
                        if (z.FollowTarget == null || z.FollowTarget.IsDead()) { EndOne(z); continue; }
                        z.Pos = z.FollowTarget.transform.position;
                        // The looping effect is repositioned at most every 0.2 s, with a remaining
                        // duration of at least 0.1 s.
                        if (now >= z.NextFxMove)
                        {
                            z.NextFxMove = now + 0.2f;
                            SpellFx.Loop("fx_DvergerMage_Support_start", z.Key, z.Pos + Vector3.up * 0.2f, 2.4f,
                                Mathf.Max(0.1f, z.Until - now), p.GetZDOID());
                        }
                    }
                    if (z.FollowCaster) z.Pos = p.transform.position;
                    // The sphere moves every frame by dt, not only on ticks.
                    if (z.Kind == "flaming_sphere") MoveSphere(z, p, dt);
                    if (now >= z.NextTick)
                    {
                        // Rescheduled from now rather than from the old NextTick, so a long frame
                        // never causes catch-up ticks: with a 1 s tick, a tick run at 1.3 s sets
                        // the next one for 2.3 s.
                        z.NextTick = now + (z.Kind == "spiritual_weapon" ? SpellCfg.SpiritualWeaponInterval.Value : SpellCfg.ZoneTick.Value);
                        Tick(z, p);
                    }
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, and the zone is dropped without
                    // SpellFx calls.
                    TWLog.Debug("[Spells] zone " + z.Kind + " failed: " + e.Message);
                    // A zone whose tick throws must not keep retrying every frame.
                    Zones.RemoveAt(i);
                }
            }
        }

        // Enemies within the footprint AND a bounded vertical distance of its plane: a sphere
        // radius in 3-D space reaches floors above and below, which an effect on a disc never does.
        private static List<Character> EnemiesInColumn(Player p, Vector3 pos, float radius, float halfHeight)
        {
            var result = new List<Character>();
            // The coarse search radius is widened by halfHeight + 3 (5 + 4 + 3 = 12 m for radius
            // 5, halfHeight 4) so that targets above or below, and large bodies, are fetched
            // before the precise test.
            Scratch.Clear(); Character.GetCharactersInRange(pos, radius + halfHeight + 3f, Scratch);
            foreach (var c in Scratch)
            {
                if (!SpellAim.IsEnemyOf(p, c)) continue;
                var d = c.transform.position - pos;
                // Vertical distance is measured separately, then y is zeroed so the footprint test
                // is horizontal.
                float dy = Mathf.Abs(d.y);
                d.y = 0f;
                // radius + the target's own reach: a large creature is touched when its body
                // overlaps the circle, not only when its centre is inside it.
                if (d.magnitude > radius + c.GetRadius()) continue;
                // A target more than halfHeight above or below the zone's plane is excluded even
                // inside the footprint.
                if (dy > halfHeight) continue;
                result.Add(c);
            }
            return result;
        }

        private static void Tick(Zone z, Player p)
        {
            // Statuses last one tick plus 0.6 s, so each tick renews them before the previous one
            // runs out.
            float persist = SpellCfg.ZoneTick.Value + 0.6f;   // overlap so a refresh gap never flickers the state
            CastCtx c = z.C;
            switch (z.Kind)
            {
                // Entangle and web share the one-time save and root; their slow and thorns rules
                // then differ.
                case "entangle":
                case "web":
                    foreach (var t in EnemiesInColumn(p, z.Pos, z.Radius, 4f))
                    {
                        ZDOID id = t.GetZDOID();
                        int saved;
                        // An unseen target leaves saved at 0, the unsaved state.
                        z.Seen.TryGetValue(id, out saved);
                        if (saved == 0)
                        {
                            // One save per target per zone.
                            bool ok = SpellMath.TargetSaves(c, t);
                            z.Seen[id] = ok ? 2 : 1;
                            if (!ok) SpellStatus.Apply(t, SpellStatus.H_Rooted, c.Dur(SpellCfg.RootSeconds.Value), c.Dc, z.Nonce);
                            // Set locally so a target that saves on this very tick is already
                            // slowed by the web below.
                            saved = ok ? 2 : 1;
                        }
                        // Thorns hit every target on every tick, whether or not it saved.
                        if (z.Kind == "entangle" && SpellAdditions.Has(c, "thorns"))
                        {
                            var hit = SpellMath.MakeHit(c, DndDamage.Piercing,
                                SpellMath.Scale(c, SpellTuning.Get("ThornPower") * c.Tier, true), t.GetCenterPoint(), Vector3.up, 0f);
                            t.Damage(hit);
                            // Slow fractions are passed as whole percentages: a config value of
                            // 0.35 passes 35.
                            SpellStatus.Apply(t, SpellStatus.H_Slowed, persist, 0, Mathf.RoundToInt(SpellCfg.SpikeGrowthSlow.Value * 100f));
                        }
                        // A target that saved against the web is still slowed inside it.
                        if (saved == 2 && z.Kind == "web")
                            SpellStatus.Apply(t, SpellStatus.H_Slowed, persist, 0, Mathf.RoundToInt(SpellCfg.WebSlow.Value * 100f));
                    }
                    break;

                case "moonbeam":
                    SpellFx.OneShot(c.S.Vfx, z.Pos + Vector3.up * 0.3f, Vector3.zero, 1.6f);
                    // The moonbeam searches a taller column, 8 m above and below, than the other
                    // ground zones.
                    foreach (var t in EnemiesInColumn(p, z.Pos, z.Radius, 8f))
                        SpellCasts.Hurt(c, t, SpellMath.Damage(c, 0f), Vector3.up, 0f, true, 1f);
                    break;

                case "flaming_sphere":
                    // Sphere search centred half a metre above Pos with half a metre of extra
                    // radius.
                    foreach (var t in SpellAim.EnemiesInSphere(p, z.Pos + Vector3.up * 0.5f, z.Radius + 0.5f, false))
                    {
                        SpellFx.OneShot("vfx_FireballHit", t.GetCenterPoint(), Vector3.zero, 0.8f);
                        SpellCasts.Hurt(c, t, SpellMath.Damage(c, 0f), (t.transform.position - z.Pos), 0f, true, 1f);
                    }
                    break;

                case "spike_growth":
                    foreach (var t in EnemiesInColumn(p, z.Pos, z.Radius, 4f))
                    {
                        ZDOID id = t.GetZDOID();
                        var now = t.transform.position;
                        Vector3 prev;
                        // A target seen for the first time only has its position recorded; it
                        // counts as moved if it travelled more than 0.5 m since the previous tick,
                        // so 0.7 m triggers a hit.
                        bool moved = z.Last.TryGetValue(id, out prev) && (now - prev).magnitude > 0.5f;
                        z.Last[id] = now;
                        // Every target in the area is slowed, moving or not.
                        SpellStatus.Apply(t, SpellStatus.H_Slowed, persist, 0, Mathf.RoundToInt(SpellCfg.SpikeGrowthSlow.Value * 100f));
                        // Only a target that moved takes the spike damage and effect.
                        if (!moved) continue;
                        SpellFx.OneShot("fx_gdking_rootspawn", now, Vector3.zero, 0.5f);
                        SpellCasts.Hurt(c, t, SpellMath.Damage(c, 0f), Vector3.up, 0f, false, 1f);
                    }
                    break;

                case "spirit_guardians":
                    // Every enemy in the column is slowed and damaged on each tick.
                    foreach (var t in EnemiesInColumn(p, z.Pos, z.Radius, 4f))
                    {
                        SpellStatus.Apply(t, SpellStatus.H_Slowed, persist, 0, Mathf.RoundToInt(SpellCfg.SpiritGuardiansSlow.Value * 100f));
                        SpellFx.OneShot("vfx_HitSparks", t.GetCenterPoint(), Vector3.zero, 1f);
                        SpellCasts.Hurt(c, t, SpellMath.Damage(c, 0f), (t.transform.position - z.Pos), 0f, true, 1f);
                    }
                    break;

                case "spiritual_weapon":
                    {
                        // Strikes the enemy nearest the caster within reach, one strike per interval.
                        Character best = null; float bd = z.Radius;
                        // The search is centred on the player rather than on Pos, and best starts
                        // at the radius, so only an enemy strictly nearer than that can be chosen.
                        foreach (var t in SpellAim.EnemiesInSphere(p, p.transform.position, z.Radius, true))
                        {
                            float d = Vector3.Distance(p.transform.position, t.transform.position);
                            if (d < bd) { bd = d; best = t; }
                        }
                        if (best != null)
                        {
                            SpellFx.OneShot(c.S.Vfx, best.GetCenterPoint(), Vector3.zero, 0.8f);
                            // Knockback direction points from the caster to the target.
                            SpellCasts.Hurt(c, best, SpellMath.Damage(c, 0f), best.transform.position - p.transform.position, 0f, false, 1f);
                            // Stagger is an impulse, not a held status.
                            SpellAdditions.SpiritualStagger(SpellAdditions.Has(c, "stagger"),
                                () => best.Stagger(best.transform.position - p.transform.position));
                        }
                        break;
                    }
            }
        }

        // Moves the sphere toward the nearest enemy (or ahead of the caster) and keeps it on the ground.
        private static void MoveSphere(Zone z, Player p, float dt)
        {
            Character best = null;
            // Only enemies within 25 m of the sphere are considered as goals.
            float bd = 25f;
            foreach (var c in SpellAim.EnemiesInSphere(p, z.Pos, 25f, false))
            {
                float d = Vector3.Distance(z.Pos, c.transform.position);
                if (d < bd) { bd = d; best = c; }
            }
            // With no enemy, the goal is 2 m ahead of the caster.
            Vector3 goal = best != null ? best.transform.position : p.transform.position + p.transform.forward * 2f;
            float speed = SpellCfg.FlamingSphereSpeed.Value;
            Vector3 toGoal = goal - z.Pos; toGoal.y = 0f;
            // Motion is horizontal and stops within 1.2 m; the step is min(speed·dt, distance), so
            // it never overshoots (speed 4, dt 0.02 gives 0.08 m).
            if (toGoal.magnitude > 1.2f)
                z.Pos += toGoal.normalized * Mathf.Min(speed * dt, toGoal.magnitude);
            float fy;
            // Snaps height to ground found near the sphere; if none is found, the previous height
            // is kept.
            if (SpellAim.GroundNear(z.Pos + Vector3.up * 0.5f, out fy, 2f, 6f)) z.Pos.y = fy;
            // The looping glow follows the sphere.
            if (Time.time >= z.NextFxMove)
            {
                // The glow is moved every 0.3 s with a remaining life of at least 1 s.
                z.NextFxMove = Time.time + .3f;
                SpellFx.Loop("Imp_fireball_projectile", z.Key, z.Pos + Vector3.up * .9f,1.4f,
                    Mathf.Max(1f,z.Until-Time.time), p.GetZDOID());
            }
        }
    }
}
