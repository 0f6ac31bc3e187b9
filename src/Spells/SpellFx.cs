/*
 * Spawns cosmetic spell effects on each client. The public helpers pack an operation, a prefab and
 * a key into one pipe-separated id and send it with a position, direction, radius, duration and
 * caster, and Handle decodes it on every receiver. Long-lived effects are recorded in Active under
 * a caster-and-key string, so recasts, stops and cast-end messages can refresh or destroy them.
 * Update, called with the frame delta, moves followed or easing effects and drops expired ones.
 * Darkness zones live in a separate list that headless processes also keep, so the sight check
 * works there. Register must run once the routed RPC system exists; until then every call is
 * handled on this client only.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TenthWorld.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace TenthWorld.Spells
{
    // Visual-only layer: every client spawns its own inert copy of the prefab from a routed
    // broadcast and keeps it locally until it expires. Attached effects follow their target
    // every frame; darkness zones are kept as plain local records for the AI sight checks.
    internal static class SpellFx
    {
        /// <summary>
        /// The three RPC names are shared by Register and every invoke call, and the Game.Start
        /// patch logs them.
        /// </summary>
        public const string RpcFx = "TW_SpellFx";
        public const string RpcEnd = "TW_SpellEnd";
        public const string RpcDispel = "TW_Dispel";

        /// <summary>
        /// Tracked visuals keyed by fxKey: "&lt;caster&gt;/&lt;key&gt;", "/&lt;key&gt;" when there
        /// is no caster, or "dark/&lt;key&gt;" for darkness smoke. There is one record per key, so
        /// a later spawn under the same key replaces or refreshes the earlier one.
        /// </summary>
        private static readonly Dictionary<string, LocalVis> Active = new Dictionary<string, LocalVis>();
        /// <summary>
        /// Scratch list of keys to remove. Keys are collected here first because removing from
        /// Active while enumerating it would throw. Each user clears the list before filling it.
        /// </summary>
        private static readonly List<string> Dead = new List<string>();
        /// <summary>
        /// Darkness zones stored under the bare key, with no caster prefix. InDarkness and the
        /// sight patch read them; Update, stop and cast end prune them.
        /// </summary>
        internal static readonly List<DarkZone> Dark = new List<DarkZone>();
        /// <summary>
        /// Prefab names already warned about, plus "ex:"-prefixed names for spawn exceptions, so
        /// each problem is logged only once.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>();
        /// <summary>
        /// True only after Register has succeeded. While it is false, the senders skip the network
        /// and apply the effect on this client.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// One locally spawned effect. If Follow is set, Update places it relative to that object.
        /// Otherwise Lerp decides whether it eases towards Target or stays where it spawned.
        /// </summary>
        private sealed class LocalVis
        {
            public string Key;
            public GameObject Go;
            /// <summary>
            /// Compared with Time.time. Placed lights use positive infinity, so they are never
            /// timed out and only go when stopped, replaced, cleared or destroyed.
            /// </summary>
            public float Expire;
            public ZDOID Follow;      // none = free-floating
            public Vector3 Offset;    // offset from the followed target
            public Vector3 Target;    // free-float goal point
            public bool Lerp;
            public float Phase;
            public int Nonce;
        }

        /// <summary>
        /// A sphere, given by Pos and Radius, that limits sight until Expire on the Time.time
        /// clock.
        /// </summary>
        internal sealed class DarkZone
        {
            public Vector3 Pos;
            public float Radius;
            public float Expire;
            public string Key;        // magnitude key, for end-time cleanup
        }

        // ---- registration ----

        internal static void Register()
        {
            // Without the routed RPC system nothing is registered and _registered stays false, so
            // all effects stay local.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            // The argument order matches Send and ReplayPlacedLight: id, position, direction,
            // radius, duration, caster.
            rpc.Register<string, Vector3, Vector3, float, float, ZDOID>(RpcFx, RPC_Fx);
            rpc.Register<int, ZDOID>(RpcEnd, RPC_End);
            rpc.Register<ZDOID>(RpcDispel, RPC_Dispel);
            _registered = true;
            // A fresh session has none of the previous world's visuals.
            Active.Clear();
            // Records are dropped here without destroying their objects, unlike ClearAll.
            Dark.Clear();
        }

        internal static void Unregistered()
        {
            // Clearing the flag sends later effects down the local path in Send, EndNonce and
            // Dispel, and turns ReplayPlacedLight into a no-op.
            _registered = false;
        }

        // ---- broadcast ----

        // id format: "<op>|<prefab>|<key>"; op: fx (one-shot), scatter, loop, follow, light,
        // placed_light, dark, stop. pos carries the position (a light's colour for "light");
        // dir carries the facing (the puff count for "scatter").
        private static void Send(string id, Vector3 pos, Vector3 dir, float radius, float duration, ZDOID caster)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                // When offline or not yet registered, the effect is applied directly on this
                // client only.
                if (rpc == null || !_registered)
                {
                    Handle(id, pos, dir, radius, duration, caster);
                    return;
                }

                // Target 0 addresses every peer, so all clients decode the same id.
                rpc.InvokeRoutedRPC(0L, RpcFx, id, pos, dir, radius, duration, caster);
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level, so a cosmetic effect cannot interrupt
                // the spell that asked for it.
                TWLog.Debug("[Spells] fx send failed: " + ex.Message);
            }
        }

        // Visual-only one-shot effect; the spawned copy is destroyed after a few seconds.
        public static void OneShot(string prefab, Vector3 pos, Vector3 dir = default, float scale = 1f)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }

            // The empty key gives an empty fxKey, so one-shots are not tracked in Active. The
            // scale travels in the radius slot.
            Send("fx|" + prefab + "|", pos, dir, scale, 0f, ZDOID.None);
        }

        public static void Loop(string prefab, string key, Vector3 pos, float scale, float duration, ZDOID caster)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }

            // A free-floating effect at pos. Resending with the same key and caster moves the
            // existing copy there instead of spawning another.
            Send("loop|" + prefab + "|" + key, pos, Vector3.zero, scale, duration, caster);
        }

        public static void Follow(string prefab, string key, float scale, float duration, ZDOID caster, float height = 1f)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }

            // The height rides in the position slot as an offset, keeping the effect that far
            // above the caster; for example, height 1.5 sends (0, 1.5, 0).
            Send("follow|" + prefab + "|" + key, new Vector3(0f, height, 0f), Vector3.zero, scale, duration, caster);
        }

        public static void Light(string key, float range, float duration, ZDOID caster, Color color)
        {
            // The colour's RGB is packed into the position vector and its alpha is dropped. The
            // receiver rebuilds the colour from pos.x, pos.y and pos.z.
            Send("light||" + key, new Vector3(color.r, color.g, color.b), Vector3.zero, range, duration, caster);
        }

        public static void Scatter(string prefab, Vector3 center, float radius, int count)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }

            // The puff count travels in dir.x; the receiver rounds it and clamps it to 1..24.
            Send("scatter|" + prefab + "|", center, new Vector3(count, 0f, 0f), radius, 0f, ZDOID.None);
        }

        // Sends an already placed light to a single peer.
        internal static void ReplayPlacedLight(long peer, string key, float range, Vector3 position)
        {
            if (ZRoutedRpc.instance != null && _registered)
            {
                // This goes straight to one peer, without Send's local fallback, using
                // PlacedLight's id format. The peer therefore tracks an identical pinned light
                // under "/<key>".
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcFx, "placed_light||" + key, position, Vector3.zero, range, 0f, ZDOID.None);
            }
        }

        public static void PlacedLight(string key, float range, Vector3 position)
        {
            // With no duration, the light stays pinned until a stop for this key arrives.
            Send("placed_light||" + key, position, Vector3.zero, range, 0f, ZDOID.None);
        }

        public static void Darkness(string key, Vector3 pos, float radius, float duration)
        {
            // The key is used bare: the zone carries no caster prefix, unlike the other tracked
            // effects.
            Send("dark||" + key, pos, Vector3.zero, radius, duration, ZDOID.None);
        }

        public static void Stop(string key)
        {
            // Removes every tracked visual whose key ends in "/<key>", whatever its caster, and
            // every darkness zone with that exact key.
            Send("stop||" + key, Vector3.zero, Vector3.zero, 0f, 0f, ZDOID.None);
        }

        // Ends, on every client, the statuses and visuals keyed with this cast's nonce.
        public static void EndNonce(int nonce, ZDOID caster)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null || !_registered)
                {
                    // When offline, the handler runs locally with sender 0.
                    RPC_End(0L, nonce, caster);
                    return;
                }

                rpc.InvokeRoutedRPC(0L, RpcEnd, nonce, caster);
            }
            catch (Exception ex)
            {
                TWLog.Debug("[Spells] end send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Every client runs SpellStatus.DispelLocal for the target.
        /// </summary>
        public static void Dispel(ZDOID target)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null || !_registered)
                {
                    RPC_Dispel(0L, target);
                    return;
                }

                rpc.InvokeRoutedRPC(0L, RpcDispel, target);
            }
            catch (Exception ex)
            {
                TWLog.Debug("[Spells] dispel send failed: " + ex.Message);
            }
        }

        // ---- routed handlers ----

        private static void RPC_Fx(long sender, string id, Vector3 pos, Vector3 dir, float radius, float duration, ZDOID caster)
        {
            try
            {
                // Exceptions are caught per message, so one bad effect id does not escape the RPC
                // dispatch.
                Handle(id, pos, dir, radius, duration, caster);
            }
            catch (Exception ex)
            {
                TWLog.Debug("[Spells] fx handler failed for '" + id + "': " + ex.Message);
            }
        }

        private static void RPC_End(long sender, int nonce, ZDOID caster)
        {
            try
            {
                // First the statuses this cast applied, then every visual and darkness zone
                // whose key carries the cast nonce.
                SpellStatus.RemoveByNonce(nonce);
                // Nonce 12 gives the suffix "#12". It matches a tracked key such as
                // "C/moonbeam#12", but not "C/moonbeam#112", because the '#' must come right
                // before the digits.
                string suffix = "#" + nonce;
                // Keys are gathered first and removed afterwards, because Remove changes Active.
                Dead.Clear();
                foreach (KeyValuePair<string, LocalVis> kv in Active)
                {
                    if (kv.Key.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        Dead.Add(kv.Key);
                    }
                }

                foreach (string key in Dead)
                {
                    Remove(key);
                }

                // Darkness keys have no caster prefix but are matched by the same suffix; a null
                // key never matches.
                Dark.RemoveAll(d => d.Key != null && d.Key.EndsWith(suffix, System.StringComparison.Ordinal));
            }
            catch (Exception ex)
            {
                TWLog.Debug("[Spells] end handler failed: " + ex.Message);
            }
        }

        private static void RPC_Dispel(long sender, ZDOID target)
        {
            try
            {
                SpellStatus.DispelLocal(target, true);
            }
            catch (Exception ex)
            {
                TWLog.Debug("[Spells] dispel handler failed: " + ex.Message);
            }
        }

        // ---- receive ----

        private static void Handle(string id, Vector3 pos, Vector3 dir, float radius, float duration, ZDOID caster)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // For example, "loop|P|orb#3" gives op "loop", prefab "P" and key "orb#3"; "light||k"
            // gives an empty prefab.
            string[] parts = id.Split('|');
            // Ids with fewer than two separators are ignored.
            if (parts.Length < 3)
            {
                return;
            }

            string op = parts[0];
            string prefab = parts[1];
            string key = parts[2];
            // A process without a graphics device (dedicated server) renders nothing: only the
            // darkness zones and their stops matter there.
            bool low = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (low && op != "dark" && op != "stop")
            {
                return;
            }

            // The tracking key is the caster string, "/", then the key: caster C with key "orb#3"
            // gives "C/orb#3", and no caster gives "/orb#3". OneShot and Scatter always send an
            // empty key, giving an empty fxKey that nothing stores.
            string fxKey = key.Length > 0 ? (caster.IsNone() ? "" : caster.ToString()) + "/" + key : "";
            switch (op)
            {
                case "fx":
                    {
                        // A direction shorter than about 0.03 cannot define a facing, so the
                        // default rotation is used. A non-positive radius falls back to scale 1,
                        // and the copy is destroyed after 6 s.
                        GameObject once = SpawnLocal(prefab, pos, dir.sqrMagnitude > 0.001f ? Quaternion.LookRotation(dir) : Quaternion.identity, radius > 0f ? radius : 1f);
                        if (once != null)
                        {
                            UnityEngine.Object.Destroy(once, 6f);
                        }

                        break;
                    }

                case "scatter":
                    {
                        // For example, dir.x of 30 gives 24 puffs, and 0 or a negative value gives
                        // 1.
                        int count = Mathf.Clamp(Mathf.RoundToInt(dir.x), 1, 24);
                        for (int i = 0; i < count; i++)
                        {
                            // Each puff lands at a random point in the disc, with a radius of at
                            // least 0.1. When SpellAim.GroundNear reports a height, that height
                            // replaces the point's y.
                            Vector2 off = UnityEngine.Random.insideUnitCircle * Mathf.Max(0.1f, radius);
                            Vector3 p = pos + new Vector3(off.x, 0f, off.y);
                            float h;
                            if (SpellAim.GroundNear(p, out h, 3f, 12f))
                            {
                                p.y = h;
                            }

                            // A random yaw keeps the puffs from all facing the same way.
                            GameObject puff = SpawnLocal(prefab, p, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f), 1f);
                            if (puff != null)
                            {
                                UnityEngine.Object.Destroy(puff, 6f);
                            }
                        }

                        break;
                    }

                case "placed_light":
                    {
                        // A light pinned to a world point; it stays until it is stopped.
                        if (low)
                        {
                            break;
                        }

                        // Any earlier light under the same key is destroyed first, so replays or
                        // repeated placements do not stack orbs. The colour is fixed; only the
                        // range comes from the message.
                        Remove(fxKey);
                        GameObject orb = MakeLightOrb(new Color(1f, 0.96f, 0.82f), radius);
                        orb.transform.position = pos;
                        Active[fxKey] = new LocalVis { Key = fxKey, Go = orb, Expire = float.PositiveInfinity, Follow = ZDOID.None, Target = pos };
                        break;
                    }

                case "loop":
                case "follow":
                case "light":
                    {
                        // Zero or negative durations are dropped for these three ops.
                        if (duration <= 0f)
                        {
                            break;
                        }

                        LocalVis existing;
                        // A record whose object still exists is refreshed rather than respawned.
                        // If that object has been destroyed, a new one is spawned and overwrites
                        // the record.
                        if (Active.TryGetValue(fxKey, out existing) && existing.Go != null)
                        {
                            existing.Expire = Time.time + duration; // a recast refreshes the expiry
                            // Only loops move on refresh, and Lerp makes Update ease them to the
                            // new point instead of jumping. Follow and light copies keep their
                            // offsets.
                            if (op == "loop")
                            {
                                existing.Target = pos;
                                existing.Lerp = true;
                            }

                            break;
                        }

                        GameObject go;
                        if (op == "light")
                        {
                            // The colour is rebuilt from the packed position; for example, (1,
                            // 0.5, 0) gives orange.
                            go = MakeLightOrb(new Color(pos.x, pos.y, pos.z), radius);
                        }
                        else
                        {
                            // Loops spawn at pos. Followers spawn at the caster plus the
                            // world-space offset, or at pos itself when there is no caster or the
                            // caster is not found.
                            go = SpawnLocal(prefab, op == "loop" ? pos : (caster.IsNone() ? pos : FollowPoint(caster, pos)), Quaternion.identity, radius > 0f ? radius : 1f);
                        }

                        if (go == null)
                        {
                            break;
                        }

                        // Loops float free, with no Follow and a zero offset. Follow and light
                        // records track the caster using pos as their offset, so a follow sent
                        // without a caster stays where it spawned. Phase is random in 0..6.28
                        // radians.
                        LocalVis record = new LocalVis { Key = fxKey, Go = go, Expire = Time.time + duration, Follow = op == "loop" ? ZDOID.None : caster, Offset = op == "loop" ? Vector3.zero : pos, Target = pos, Phase = UnityEngine.Random.value * 6.28f };
                        if (op == "light")
                        {
                            record.Offset = new Vector3(0.55f, 2.2f, 0.25f); // by the casting hand
                        }

                        Active[fxKey] = record;
                        break;
                    }

                case "dark":
                    {
                        // A darkness zone replaces any earlier zone with the same key.
                        Dark.RemoveAll(d => d.Key == key);
                        // A zero or negative duration only clears the zone under this key without
                        // adding one.
                        if (duration > 0f)
                        {
                            Dark.Add(new DarkZone { Pos = pos, Radius = radius, Expire = Time.time + duration, Key = key });
                        }

                        if (low)
                        {
                            break;
                        }

                        // The smoke has its own "dark/<key>" record, which a stop for the same key
                        // also matches through its "/<key>" suffix. Its scale is half the radius
                        // but at least 1 (radius 8 gives 4), and it lasts at least 1 s.
                        Remove("dark/" + key);
                        GameObject smoke = SpawnLocal("vfx_Smoked", pos + Vector3.up * 0.5f, Quaternion.identity, Mathf.Max(1f, radius / 2f));
                        if (smoke != null)
                        {
                            Active["dark/" + key] = new LocalVis { Key = "dark/" + key, Go = smoke, Expire = Time.time + Mathf.Max(1f, duration), Follow = ZDOID.None, Target = pos };
                        }

                        break;
                    }
                case "stop":
                    {
                        // Matches the caster-prefixed, caster-less and "dark/" forms of the key,
                        // plus any tracked key exactly equal to it.
                        Dead.Clear();
                        foreach (KeyValuePair<string, LocalVis> kv in Active)
                        {
                            if (kv.Key.EndsWith("/" + key, StringComparison.Ordinal) || kv.Key == key)
                            {
                                Dead.Add(kv.Key);
                            }
                        }

                        foreach (string k in Dead)
                        {
                            Remove(k);
                        }

                        Dark.RemoveAll(d => d.Key == key);
                        break;
                    }
            }
        }

        /// <summary>
        /// The offset is added in world space here. Update then applies it along the target's own
        /// right and forward axes.
        /// </summary>
        private static Vector3 FollowPoint(ZDOID caster, Vector3 offset)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(caster) : null;
            if (go == null)
            {
                return offset;
            }

            return go.transform.position + offset;
        }

        // A small orb with a real point light; the prefab's own lights are disabled so they
        // never stack.
        private static GameObject MakeLightOrb(Color color, float range)
        {
            // The orb body is a small projectile prefab made inert through SpawnLocal. If it
            // cannot be spawned, a bare GameObject carries the light alone.
            GameObject go = SpawnLocal("Imp_fireball_projectile", Vector3.zero, Quaternion.identity, 0.35f);
            if (go == null)
            {
                go = new GameObject("TW_LightOrb");
            }
            else
            {
                foreach (Light stale in go.GetComponentsInChildren<Light>(true))
                {
                    stale.enabled = false;
                }
            }

            Light pl = go.AddComponent<Light>();
            pl.type = LightType.Point;
            // A near-black colour, whose largest component is 0.01 or less, falls back to the
            // default warm white. The range is at least 2, so 1.5 becomes 2.
            pl.color = color.maxColorComponent > 0.01f ? color : new Color(1f, 0.96f, 0.82f);
            pl.range = Mathf.Max(2f, range);
            pl.intensity = 1.6f;
            pl.shadows = LightShadows.None;
            return go;
        }

        // ---- local spawn (never replicated: ZNetView init is disabled while instantiating) ----

        internal static GameObject SpawnLocal(string prefabName, Vector3 pos, Quaternion rot, float scale)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                // A missing scene or an unknown prefab returns null, with a warning only the first
                // time for each name.
                GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
                if (prefab == null)
                {
                    if (MissingLogged.Add(prefabName))
                    {
                        TWLog.Warn("[Spells] fx prefab '" + prefabName + "' is not in ZNetScene");
                    }

                    return null;
                }

                // The flag is set only around Instantiate, and the finally block restores it even
                // if instantiation throws, so later networked spawns initialise normally.
                ZNetView.m_forceDisableInit = true;
                GameObject go;
                try
                {
                    go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = false;
                }

                // The scale multiplies the prefab's own local scale; values of 1, 0 and below
                // leave it unchanged.
                if (scale > 0f && !Mathf.Approximately(scale, 1f))
                {
                    go.transform.localScale *= scale;
                }

                Strip(go);
                return go;
            }
            catch (Exception ex)
            {
                // The flag is cleared again on any failure. The warning is logged once per name
                // under an "ex:" key, separate from the missing-prefab warning.
                ZNetView.m_forceDisableInit = false;
                if (MissingLogged.Add("ex:" + prefabName))
                {
                    TWLog.Warn("[Spells] spawning fx '" + prefabName + "' failed: " + ex.Message);
                }

                return null;
            }
        }

        // Gameplay components are removed so the local copy stays purely visual.
        private static void Strip(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Entries are null for components whose script cannot be loaded.
                if (mb == null)
                {
                    continue;
                }

                if (mb is Aoe || mb is Projectile || mb is Character || mb is BaseAI || mb is Destructible
                    || mb is WearNTear || mb is SpawnAbility || mb is TimedDestruction
                    || mb is ZSyncTransform || mb is ZSyncAnimation || mb is ItemDrop)
                {
                    // Destroy takes effect at the end of the frame, so the removed components
                    // still exist until then.
                    UnityEngine.Object.Destroy(mb);
                }
            }
        }

        /// <summary>
        /// Destroys the object and forgets the record; unknown keys are ignored.
        /// </summary>
        private static void Remove(string key)
        {
            LocalVis vis;
            if (Active.TryGetValue(key, out vis))
            {
                if (vis.Go != null)
                {
                    UnityEngine.Object.Destroy(vis.Go);
                }

                Active.Remove(key);
            }
        }

        /// <summary>
        /// Call once per frame with that frame's delta; dt only scales the easing step.
        /// </summary>
        internal static void Update(float dt)
        {
            if (Active.Count > 0)
            {
                Dead.Clear();
                foreach (KeyValuePair<string, LocalVis> kv in Active)
                {
                    LocalVis vis = kv.Value;
                    // Records whose object was destroyed elsewhere, or whose Expire has passed,
                    // are removed.
                    if (vis.Go == null || Time.time > vis.Expire)
                    {
                        Dead.Add(kv.Key);
                        continue;
                    }

                    // A followed object that can no longer be found ends the effect at once, even
                    // before it expires. Free-floating records that were refreshed instead move
                    // towards Target plus 0.1 m up at max(2, FlamingSphereSpeed × 1.5) per second;
                    // for example, a speed of 4 gives 6 m/s.
                    if (!vis.Follow.IsNone())
                    {
                        GameObject target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(vis.Follow) : null;
                        if (target == null)
                        {
                            Dead.Add(kv.Key);
                            continue;
                        }

                        // Gentle bob with a per-orb phase, so several orbs don't move in step.
                        float bob = Mathf.Sin(Time.time * 2f + vis.Phase) * 0.12f;
                        Vector3 o = vis.Offset;
                        Transform t = target.transform;
                        // Offset x and z follow the target's right and forward axes, and y is
                        // world up plus the bob. The light offset (0.55, 2.2, 0.25) therefore sits
                        // to the right of, above and slightly ahead of the caster.
                        vis.Go.transform.position = t.position + t.right * o.x + Vector3.up * (o.y + bob) + t.forward * o.z;
                    }
                    else if (vis.Lerp)
                    {
                        // A refreshed loop effect eases towards its latest position.
                        vis.Go.transform.position = Vector3.MoveTowards(vis.Go.transform.position, vis.Target + Vector3.up * 0.1f, Mathf.Max(2f, SpellCfg.FlamingSphereSpeed.Value * 1.5f) * dt);
                    }
                }

                // Removal waits until after the scan, because Active cannot change while it is
                // being enumerated.
                foreach (string k in Dead)
                {
                    Remove(k);
                }
            }

            if (Dark.Count > 0)
            {
                // Darkness zones expire on the same clock. Headless processes rely on this pruning
                // because they keep no smoke visuals.
                Dark.RemoveAll(d => Time.time > d.Expire);
            }
        }

        // Used by the AI sight check.
        internal static bool InDarkness(Vector3 p)
        {
            // Squared distances avoid a square root, and the edge counts as inside: with radius 5,
            // a point 3 across and 4 along gives 25 ≤ 25. One matching zone is enough.
            for (int i = 0; i < Dark.Count; i++)
            {
                DarkZone d = Dark[i];
                if ((p - d.Pos).sqrMagnitude <= d.Radius * d.Radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike Register, destroys every spawned object before dropping the records and the
        /// darkness zones.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (KeyValuePair<string, LocalVis> kv in Active)
            {
                if (kv.Value.Go != null)
                {
                    UnityEngine.Object.Destroy(kv.Value.Go);
                }
            }

            Active.Clear();
            Dark.Clear();
        }
    }

    /// <summary>
    /// Registers the routed RPCs after Game.Start. If the RPC system is missing or registration
    /// throws, effects stay on the local-only path.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class Patch_Game_Start_SpellRpc
    {
        private static void Postfix()
        {
            try
            {
                SpellFx.Register();
                TWLog.Debug("[Spells] registered routed RPCs " + SpellFx.RpcFx + ", " + SpellFx.RpcEnd + ", " + SpellFx.RpcDispel);
            }
            catch (Exception ex)
            {
                TWLog.Error("[Spells] RPC registration failed: " + ex);
            }
        }
    }
}
