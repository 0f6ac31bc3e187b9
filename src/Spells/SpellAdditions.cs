/*
 * Adds spell support to the game: it registers several custom status effects and a consumable
 * berry, tracks placed magic lights so late-joining or respawning clients can replay them, and
 * relays creature deaths so a spell mark can jump to a nearby enemy. Harmony patches add Aid's
 * health and stamina to food totals, block warded ailments and lengthen control effects under
 * Bless, and splice a shield check into damage handling right before pushback. SpellAim supplies
 * the shared targeting queries: camera raycasts with aim assist, and sphere, cone and line
 * searches over characters. Init must run before vanilla prefabs load, and RegisterRpc runs on
 * each Game.Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;
using TenthWorld.Bestiary;
using UnityEngine;

namespace TenthWorld.Spells
{
    internal static class SpellAdditions
    {
        /// <summary>
        /// Prefab name of the consumable registered in RegisterBerry.
        /// </summary>
        internal const string RestoringBerry = "TW_GoodberryRestoring";
        /// <summary>
        /// Player ID of whoever last placed a light; 0 means none recorded yet, and OnSpawn
        /// compares it to the spawning player.
        /// </summary>
        private static long LightOwner;

        /// <summary>
        /// Stable hashes of the registered effect names, used with SEMan lookups and removals.
        /// </summary>
        internal static readonly int AidHash = StringExtensionMethods.GetStableHashCode("SE_TW_Aid");
        internal static readonly int RegenHash = StringExtensionMethods.GetStableHashCode("SE_TW_CureRegeneration");
        internal static readonly int RestoreHash = StringExtensionMethods.GetStableHashCode("SE_TW_Restoration");
        /// <summary>
        /// Keys of lights this client placed, kept alongside LightPositions so they can be stopped
        /// on long rest or owner change.
        /// </summary>
        internal static readonly List<string> PlacedLights = new List<string>();
        private static readonly Dictionary<string, Vector3> LightPositions = new Dictionary<string, Vector3>();
        /// <summary>
        /// Every effect created by Register, kept so icons can be assigned once items are
        /// registered and so RegisterBerry can find its consume effect.
        /// </summary>
        private static readonly List<StatusEffect> Added = new List<StatusEffect>();
        /// <summary>
        /// Icon name for each effect, keyed by effect id, which is also the effect's name.
        /// </summary>
        private static readonly Dictionary<string, string> IconSources = new Dictionary<string, string>();
        internal const short WetGraspMarker = -31101;
        private const string MarkRpc = "TW_MarkDied";

        /// <summary>
        /// Records a light and makes the caster its owner; each call overwrites LightOwner with the
        /// latest caster.
        /// </summary>
        internal static void RememberLight(string key, Vector3 position, Player caster)
        {
            LightOwner = caster.GetPlayerID();
            PlacedLights.Add(key);
            LightPositions[key] = position;
        }

        internal static void ForgetLight(string key)
        {
            LightPositions.Remove(key);
            PlacedLights.Remove(key);
        }

        /// <summary>
        /// Resends every remembered light with the current configured range to the given peer; the
        /// RequestPlacedLights handler passes the asker's ID here.
        /// </summary>
        internal static void ReplayLights(long peer)
        {
            foreach (KeyValuePair<string, Vector3> light in LightPositions)
                SpellFx.ReplayPlacedLight(peer, light.Key, SpellCfg.LightRange.Value, light.Value);
        }

        /// <summary>
        /// On spawn, lights left by a different player ID are stopped and dropped first, so a
        /// switched character does not inherit them. The remaining lights are then replayed with
        /// peer 0L, and every peer is asked to send back its own lights.
        /// </summary>
        internal static void OnSpawn(Player player)
        {
            if (player == null || ZRoutedRpc.instance == null) return;
            if (LightOwner != 0L && LightOwner != player.GetPlayerID())
            {
                foreach (string key in PlacedLights) SpellFx.Stop(key);
                PlacedLights.Clear();
                LightPositions.Clear();
                LightPositions.Clear();
            }
            ReplayLights(0L);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TW_RequestPlacedLights");
        }

        /// <summary>
        /// Checks an unlock for the caster and spell carried by the cast context.
        /// </summary>
        internal static bool Has(CastCtx c, string key) { return SpellUnlocks.Has(c.R, c.S.Id, key); }
        /// <summary>
        /// Example: unlocked and wet with bonus 0.25 gives 1.25; a negative bonus is clamped to 0,
        /// giving 1.
        /// </summary>
        internal static float WetMultiplier(bool unlocked, bool wet, float bonus) { return unlocked && wet ? 1f + Math.Max(0f, bonus) : 1f; }
        /// <summary>
        /// Calls send only when the unlock is held and the tuned stagger value is positive.
        /// </summary>
        internal static void SpiritualStagger(bool unlocked, Action send) { if (unlocked && SpellTuning.Get("SpiritualWeaponStagger") > 0f) send(); }
        /// <summary>
        /// Damage left after a block; a negative block counts as 0 and the result never drops below
        /// 0. Example: 50 damage against a 20 block leaves 30.
        /// </summary>
        internal static float Residual(float damage, float block) { return Math.Max(0f, damage - Math.Max(0f, block)); }

        /// <summary>
        /// The effects must be registered before the vanilla-prefabs event fires, because
        /// RegisterBerry looks up the berry effect in Added.
        /// </summary>
        internal static void Init()
        {
            Register<SE_TW_Ignited>("SE_TW_Ignited", "Burning", "Additional fire damage.", "fire_bolt");
            Register<SE_TW_Aid>("SE_TW_Aid", "Aid", "Extra maximum health.", "aid");
            Register<SE_TW_CureRegeneration>("SE_TW_CureRegeneration", "Restoring", "Health regenerates.", "cure_wounds");
            Register<SE_TW_Restoration>("SE_TW_Restoration", "Restoration", "Cleansed ailments are warded.", "lesser_restoration");
            Register<SE_TW_RestoringBerry>("SE_TW_GoodberryRestoring", "Goodberry", "Health and stamina.", "goodberry");
            CharacterApi.OnLongRest += OnLongRest;
            DamagePipeline.OnCharacterDied += MarkDied;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterBerry;
            // Icons are resolved only after items are registered, trying a spell icon lookup first
            // and then a lookup by name.
            ItemManager.OnItemsRegistered += () => { foreach (StatusEffect effect in Added) effect.m_icon = SpellEngine.Icon(IconSources[effect.name]) ?? SpellEngine.IconByName(IconSources[effect.name]); };
            GuardianSummons.Init();
            Revivify.Init();
        }

        /// <summary>
        /// Creates the effect and derives its localization keys from the lowercased id, e.g.
        /// "SE_TW_Aid" gives $tw_se_tw_aid and $tw_se_tw_aid_tip. Start and stop messages are
        /// blanked.
        /// </summary>
        private static void Register<T>(string id, string title, string description, string icon) where T : StatusEffect
        {
            T effect = ScriptableObject.CreateInstance<T>();
            string key = "tw_" + id.ToLowerInvariant();
            effect.name = id;
            effect.m_name = "$" + key;
            effect.m_tooltip = "$" + key + "_tip";
            TWLoc.Add(new Dictionary<string, string> { { key, title }, { key + "_tip", description } });
            IconSources[id] = icon;
            effect.m_startMessage = effect.m_stopMessage = "";
            Added.Add(effect);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        }

        /// <summary>
        /// Clones the vanilla blueberries as a disabled-config item with all food values zeroed, so
        /// eating it only applies the restoring effect.
        /// </summary>
        private static void RegisterBerry()
        {
            CustomItem berry = new CustomItem(RestoringBerry, "Blueberries", new Jotunn.Configs.ItemConfig { Enabled = false });
            var data = berry.ItemDrop.m_itemData.m_shared;
            data.m_name = "$tw_item_goodberry_restoring";
            data.m_description = "$tw_item_goodberry_restoring_desc";
            data.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            data.m_food = data.m_foodStamina = data.m_foodEitr = data.m_foodRegen = 0f;
            data.m_consumeStatusEffect = Added.First(s => s is SE_TW_RestoringBerry);
            ItemManager.Instance.AddItem(berry);
            TWLoc.Add(new Dictionary<string, string> { { "tw_item_goodberry_restoring", "Goodberry" }, { "tw_item_goodberry_restoring_desc", "A magic berry that restores health and stamina." } });
        }

        /// <summary>
        /// A long rest strips Aid and Shield from the local player and stops every remembered
        /// light, whoever placed it.
        /// </summary>
        private static void OnLongRest()
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.GetSEMan().RemoveStatusEffect(AidHash, true);
                player.GetSEMan().RemoveStatusEffect(SpellStatus.H_Shield, true);
            }
            foreach (string key in PlacedLights) SpellFx.Stop(key);
            PlacedLights.Clear();
            LightPositions.Clear();
        }

        /// <summary>
        /// Bosses are excluded before anything else and players always count. Other creatures count
        /// when the bestiary catalog marks their prefab as humanoid, or when the prefab name has
        /// one of the goblin or bugbear prefixes.
        /// </summary>
        internal static bool IsHumanoid(Character target)
        {
            if (target == null || target.IsBoss()) return false;
            if (target.IsPlayer()) return true;
            string prefab = Utils.GetPrefabName(target.gameObject);
            CreatureDef def = Catalog.All.FirstOrDefault(c => c.Prefab == prefab);
            if (def != null && def.Kind == CreatureKind.Humanoid) return true;
            return prefab.StartsWith("Goblin", StringComparison.Ordinal) || prefab.StartsWith("TW_Goblin", StringComparison.Ordinal) || prefab.StartsWith("TW_Bugbear", StringComparison.Ordinal);
        }

        /// <summary>
        /// Binds the mark-jump and light-request handlers; the latter replays this client's lights
        /// to the requesting sender.
        /// </summary>
        internal static void RegisterRpc()
        {
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(MarkRpc, (sender, id, position) => JumpMark(id, position));
            ZRoutedRpc.instance.Register("TW_RequestPlacedLights", (long sender) => ReplayLights(sender));
            Revivify.RegisterRpc();
        }

        /// <summary>
        /// Broadcasts every character death to all peers with its ID and position, so whichever
        /// client holds the matching mark can react.
        /// </summary>
        private static void MarkDied(Character target, HitData hit)
        {
            if (target != null && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, MarkRpc, target.GetZDOID(), target.transform.position);
        }

        /// <summary>
        /// Acts only on the client whose active mark is on the dead character, while time remains
        /// and the "jump" unlock is held. It moves the mark to the nearest other enemy within
        /// MarkJumpRadius that has line of sight from the death point, and gives that enemy only
        /// the mark's remaining duration. If none qualifies, the mark target is cleared.
        /// </summary>
        private static void JumpMark(ZDOID id, Vector3 position)
        {
            CastCtx ctx = SpellRuntime.MarkCtx;
            if (ctx == null || id != SpellRuntime.MarkTarget || Time.time >= SpellRuntime.MarkUntil || !Has(ctx, "jump")) return;
            Character next = SpellAim.EnemiesInSphere(ctx.P, position, SpellTuning.Get("MarkJumpRadius"), true).Where(c => c.GetZDOID() != id).OrderBy(c => Vector3.Distance(c.transform.position, position)).FirstOrDefault();
            if (next == null) { SpellRuntime.MarkTarget = ZDOID.None; return; }
            SpellRuntime.MarkTarget = next.GetZDOID();
            SpellStatus.Apply(next, SpellStatus.H_Mark, SpellRuntime.MarkUntil - Time.time, 0, ctx.Nonce);
        }

        internal static void Tick()
        {
            Revivify.Tick();
        }
    }

    /// <summary>
    /// Param packs two values: health bonus times two, plus 1 when the stamina bonus is active.
    /// </summary>
    public class SE_TW_Aid : SE_TW
    {
        public override bool IsBuff { get { return true; } }

        /// <summary>
        /// Merging keeps the larger health value and ORs the stamina bits. Example: Param 21
        /// (health 10, stamina) with itemLevel 30 (health 15, no stamina) gives 15*2+1 = 31. A ttl
        /// of 0 means no timed expiry, so Aid lasts until removed, for example on long rest.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            Param = Math.Max(Param / 2, itemLevel / 2) * 2 + ((Param % 2 == 0 && itemLevel % 2 == 0) ? 0 : 1);
            m_ttl = 0;
        }

        internal int Health { get { return Param / 2; } }
        internal bool Stamina { get { return Param % 2 != 0; } }
    }

    /// <summary>
    /// Heals a total of Param spread over CureRegenerationSeconds, one tick per second.
    /// </summary>
    public class SE_TW_CureRegeneration : SE_TW
    {
        private float _next;
        private float _remaining;
        public override bool IsBuff { get { return true; } }
        /// <summary>
        /// Resetting _next to 0 makes the first heal happen on the next update.
        /// </summary>
        protected override void OnLevelSet() { _remaining = Math.Max(0, Param); _next = 0f; }
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _next -= dt;
            if (_next > 0f || _remaining <= 0f || m_character == null) return;
            _next = 1f;
            // Each tick heals Param divided by the tuned seconds, at least 1, and never more than
            // the remaining pool. Example: Param 30 over 10 seconds heals 3 per tick for 10 ticks.
            float amount = Mathf.Min(_remaining, Param / Mathf.Max(1f, SpellTuning.Get("CureRegenerationSeconds")));
            _remaining -= amount; m_character.Heal(amount, true);
        }
    }

    public class SE_TW_RestoringBerry : SE_TW_Goodberry
    {
        /// <summary>
        /// On top of the base goodberry setup, a player gets an instant stamina grant.
        /// </summary>
        public override void Setup(Character character) { base.Setup(character); (character as Player)?.AddStamina(SpellTuning.Get("GoodberryStamina")); }
    }

    /// <summary>
    /// Removes listed ailments when its level is set and, if Param is positive, wards the ones it
    /// actually removed against being reapplied.
    /// </summary>
    public class SE_TW_Restoration : SE_TW
    {
        internal static readonly string[] Ailments = { "Poison", "Burning", "Frost", "Cold", "Freezing", "Spirit", "SE_TW_NoHeal", "SE_TW_Drained", "SE_TW_BloodDrain" };
        /// <summary>
        /// Hashes of removed ailments; Patch_Restoration_Immunity refuses to add these while this
        /// effect is present. The set grows across repeated level sets.
        /// </summary>
        internal HashSet<int> Warded;

        public override bool IsBuff { get { return true; } }
        protected override void OnLevelSet()
        {
            if (Warded == null) Warded = new HashSet<int>();
            foreach (string name in Ailments)
            {
                int hash = StringExtensionMethods.GetStableHashCode(name);
                if (m_character.GetSEMan().RemoveStatusEffect(hash, true) && Param > 0) Warded.Add(hash);
            }
            // Without a ward, a 0.1-second ttl ends the effect almost at once after cleansing.
            m_ttl = Param > 0 ? Mathf.Max(0.1f, SpellTuning.Get("RestorationWardSeconds")) : 0.1f;
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Patch_Aid_Maximums
    {
        /// <summary>
        /// Adds Aid's flat health to the food maximum and, when the stamina bit is set, scales
        /// stamina by 1 + AidStaminaBonus.
        /// </summary>
        static void Postfix(Player __instance, ref float hp, ref float stamina)
        {
            SE_TW_Aid aid = __instance.GetSEMan().GetStatusEffect(SpellAdditions.AidHash) as SE_TW_Aid;
            if (aid == null) return;
            hp += aid.Health;
            if (aid.Stamina) stamina *= 1f + SpellTuning.Get("AidStaminaBonus");
        }
    }

    [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
    internal static class Patch_Restoration_Immunity
    {
        /// <summary>
        /// Returning false skips the add when an active Restoration wards this hash. __state
        /// records whether the call is a new effect or a time reset, so the Postfix does not
        /// stretch a refresh that keeps the old timer.
        /// </summary>
        static bool Prefix(SEMan __instance, int nameHash, bool resetTime, out bool __state)
        {
            __state = resetTime || __instance.GetStatusEffect(nameHash) == null;
            SE_TW_Restoration rest = __instance.GetStatusEffect(SpellAdditions.RestoreHash) as SE_TW_Restoration;
            return rest == null || rest.Warded == null || !rest.Warded.Contains(nameHash);
        }
        static void Postfix(SEMan __instance, int nameHash, bool __state)
        {
            // Under Bless, newly added or reset control effects have their ttl scaled by
            // BlessControlDurationMultiplier, floored at 0.01 so it cannot reach zero.
            if (!__state || !__instance.HaveStatusEffect(SpellStatus.H_Bless)) return;
            StatusEffect effect = __instance.GetStatusEffect(nameHash);
            if (effect == null) return;
            if (nameHash == SpellStatus.H_Held || nameHash == SpellStatus.H_Rooted || nameHash == SpellStatus.H_Frightened || nameHash == SpellStatus.H_Slowed || nameHash == SpellStatus.H_Asleep || nameHash == SpellStatus.H_Incap)
                effect.m_ttl *= Mathf.Max(0.01f, SpellTuning.Get("BlessControlDurationMultiplier"));
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Patch_Shield_AfterPhysicalBlock
    {
        /// <summary>
        /// Retargets the single ApplyPushback(HitData) call inside RPC_Damage to the static
        /// AfterBlock. The stack already holds the character and hit, so the arguments line up. Any
        /// count other than one throws, which makes the patch fail instead of hooking the wrong
        /// spot.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(Character), "ApplyPushback", new Type[] { typeof(HitData) });
            var replacement = AccessTools.Method(typeof(Patch_Shield_AfterPhysicalBlock), "AfterBlock");
            int found = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = replacement; found++; }
                yield return instruction;
            }
            if (found != 1) throw new InvalidOperationException("Shield post-block hook expected one ApplyPushback call.");
        }
        /// <summary>
        /// Runs where pushback would have been applied, so the shield sees damage after the normal
        /// block.
        /// </summary>
        static void AfterBlock(Character target, HitData hit)
        {
            SE_TW_Shield shield = target.GetSEMan().GetStatusEffect(SpellStatus.H_Shield) as SE_TW_Shield;
            float damage = hit.GetTotalDamage();
            // The shield absorbs up to its Param from the total, scaling every damage type by the
            // same ratio; the damage > 0 check also keeps the ratio from dividing by zero.
            // Example: 50 damage with Param 20 scales by 0.6. A full absorb also cancels push and
            // the hit's status effect. The shield ends after this one hit, whatever the amount.
            if (shield != null && !shield.IsDone() && damage > 0f)
            {
                float residual = SpellAdditions.Residual(damage, shield.Param);
                hit.m_damage.Modify(residual / damage);
                if (residual <= 0f) { hit.m_pushForce = 0f; hit.m_statusEffectHash = 0; }
                shield.End();
                Character attacker = hit.GetAttacker();
                if (attacker != null && target == Player.m_localPlayer && SpellUnlocks.Has(CharacterApi.Local, "shield", "stagger"))
                    attacker.Stagger(attacker.transform.position - target.transform.position);
            }
            // The original pushback still runs, using the possibly reduced hit.
            target.ApplyPushback(hit);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Patch_Game_Start_SpellAdditionsRpc
    {
        /// <summary>
        /// Registers the spell RPC handlers on each Game.Start.
        /// </summary>
        static void Postfix() { SpellAdditions.RegisterRpc(); }
    }

    internal static class SpellAim
    {
        /// <summary>
        /// Shared buffers for the queries below. Raycasts keep at most 48 hits, and each query
        /// copies its picks out of Scratch into a fresh list.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[48];
        private static readonly List<Character> Scratch = new List<Character>(64);
        private static int _solidMask;
        private static int _rayMask;
        /// <summary>
        /// Masks are computed on first use; 0 marks "not yet computed".
        /// </summary>
        public static int SolidMask { get { if (_solidMask == 0) _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); return _solidMask; } }
        public static int RayMask { get { if (_rayMask == 0) _rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle"); return _rayMask; } }
        /// <summary>
        /// Casts down from `above` over `above + below` meters of solid layers. A hit on a collider
        /// with a rigidbody counts as no ground. On failure y keeps p.y.
        /// </summary>
        public static bool GroundNear(Vector3 p, out float y, float above = 3f, float below = 12f) { y = p.y; RaycastHit h; if (Physics.Raycast(p + Vector3.up * above, Vector3.down, out h, above + below, SolidMask, QueryTriggerInteraction.Ignore) && h.collider.attachedRigidbody == null) { y = h.point.y; return true; } return false; }

        /// <summary>
        /// Prefers the Character on the collider's rigidbody, then falls back to searching the
        /// collider's parents.
        /// </summary>
        public static Character CharacterOf(Collider col)
        {
            if (col == null) return null;
            Rigidbody rb = col.attachedRigidbody;
            Character ch = rb != null ? rb.GetComponent<Character>() : null;
            if (ch == null) ch = col.GetComponentInParent<Character>();
            return ch;
        }

        /// <summary>
        /// Spell origin: 0.35 m above the center point and 0.55 m ahead of the player.
        /// </summary>
        public static Vector3 MuzzleOf(Player p)
        {
            Vector3 origin = p.GetCenterPoint();
            Vector3 fwd = p.transform.forward;
            return origin + Vector3.up * 0.35f + fwd * 0.55f;
        }

        /// <summary>
        /// Aims along the camera ray, or the player's eye and look direction when there is no
        /// camera. The result holds the hit point, an optional target and a normalized direction
        /// from the muzzle.
        /// </summary>
        public static AimInfo Compute(Player p, float range, bool wantEnemy, bool wantAlly = false)
        {
            AimInfo r = new AimInfo();
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 camPos = cam != null ? cam.position : p.GetEyePoint();
            Vector3 camDir = cam != null ? cam.forward : p.GetLookDir();
            r.CamPos = camPos;
            r.CamDir = camDir;
            r.Muzzle = MuzzleOf(p);

            // Extending the probe by the camera-to-player distance plus 1 m keeps a third-person
            // camera from eating into the spell range.
            float probe = range + Vector3.Distance(camPos, p.transform.position) + 1f;
            int n = Physics.RaycastNonAlloc(camPos, camDir, Hits, probe, RayMask, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc returns hits in no order, so they are sorted nearest-first.
            Array.Sort(Hits, 0, n, HitComparer.Instance);

            r.Point = camPos + camDir * probe;
            bool gotPoint = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = Hits[i];
                Collider col = h.collider;
                if (col == null) continue;
                Character ch = CharacterOf(col);
                if (ch == p) continue;
                if (col.attachedRigidbody != null && col.attachedRigidbody.gameObject == p.gameObject) continue;

                // The first hit that is not the caster fixes the aim point, and HitSolid records
                // whether it was scenery rather than a character.
                if (!gotPoint) { r.Point = h.point; r.HitSolid = ch == null; gotPoint = true; }

                if (ch != null && r.Target == null && !ch.IsDead() && Within(p, ch, range) && Wanted(p, ch, wantEnemy, wantAlly))
                    r.Target = ch;
                // The scan stops at the first solid or once a target is chosen, so unwanted or
                // out-of-range characters are passed through.
                if (ch == null || r.Target != null) break;
            }

            // The point is clamped to range measured from the player, not the camera. A range of 0
            // or less disables the clamp.
            if ((r.Point - p.transform.position).magnitude > range && range > 0f)
                r.Point = p.transform.position + (r.Point - p.transform.position).normalized * range;

            r.Dir = r.Point - r.Muzzle;
            // If the point lies within 0.1 m of the muzzle, the camera direction is used instead
            // of a degenerate vector.
            if (r.Dir.sqrMagnitude < 0.01f) r.Dir = camDir;
            r.Dir.Normalize();

            // Aim assist is used only when the ray found no target and at least one kind of target
            // was wanted.
            if (r.Target == null && (wantEnemy || wantAlly) && SpellCfg.AimAssistDegrees.Value > 0f)
                r.Target = BestAssist(p, camPos, camDir, range, wantEnemy, wantAlly);
            return r;
        }

        /// <summary>
        /// Allows half a meter of slack beyond range plus the target's radius.
        /// </summary>
        private static bool Within(Player p, Character ch, float range)
        { return Vector3.Distance(p.transform.position, ch.transform.position) <= range + ch.GetRadius() + 0.5f; }

        public static bool IsEnemyOf(Player p, Character c)
        {
            if (c == null || c == p || c.IsDead()) return false;
            return BaseAI.IsEnemy(p, c);
        }

        /// <summary>
        /// The caster counts as its own ally; other creatures must be players or tamed and not
        /// hostile.
        /// </summary>
        public static bool IsAlly(Player p, Character c)
        {
            if (c == null || c.IsDead()) return false;
            if (c == p) return true;
            if (!c.IsPlayer() && !c.IsTamed()) return false;
            return !BaseAI.IsEnemy(p, c);
        }

        private static bool Wanted(Player p, Character c, bool enemy, bool ally)
        { return (enemy && IsEnemyOf(p, c)) || (ally && IsAlly(p, c)); }

        /// <summary>
        /// Picks the wanted character with the smallest angle from the camera ray, strictly inside
        /// the configured band and visible from the player's eyes.
        /// </summary>
        private static Character BestAssist(Player p, Vector3 camPos, Vector3 camDir, float range, bool enemy, bool ally)
        {
            float band = SpellCfg.AimAssistDegrees.Value;
            Character best = null;
            float bestAngle = band;
            Scratch.Clear();
            Character.GetCharactersInRange(p.transform.position, range + 2f, Scratch);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Character ch = Scratch[i];
                if (ch == p || !Wanted(p, ch, enemy, ally)) continue;
                Vector3 to = ch.GetCenterPoint() - camPos;
                float a = Vector3.Angle(camDir, to);
                if (a >= bestAngle) continue;
                if (!HasLineOfSight(p.GetEyePoint(), ch.GetCenterPoint())) continue;
                best = ch; bestAngle = a;
            }
            return best;
        }

        public static bool HasLineOfSight(Vector3 from, Vector3 to)
        { return !Physics.Linecast(from, to, SolidMask, QueryTriggerInteraction.Ignore); }

        public static List<Character> EnemiesInSphere(Player p, Vector3 center, float radius, bool needLos = false)
        {
            List<Character> list = new List<Character>();
            Scratch.Clear();
            // The search is padded by 3 m, then trimmed by center-point distance against radius
            // plus the character's own radius. Line of sight is tested from 0.5 m above the
            // center.
            Character.GetCharactersInRange(center, radius + 3f, Scratch);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Character c = Scratch[i];
                if (!IsEnemyOf(p, c) || Vector3.Distance(c.GetCenterPoint(), center) > radius + c.GetRadius()) continue;
                if (needLos && !HasLineOfSight(center + Vector3.up * 0.5f, c.GetCenterPoint())) continue;
                list.Add(c);
            }
            return list;
        }

        public static List<Character> AlliesInSphere(Player p, Vector3 center, float radius)
        {
            List<Character> list = new List<Character>();
            Scratch.Clear();
            Character.GetCharactersInRange(center, radius + 2f, Scratch);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Character c = Scratch[i];
                if (!IsAlly(p, c) || Vector3.Distance(c.GetCenterPoint(), center) > radius + c.GetRadius()) continue;
                list.Add(c);
            }
            return list;
        }

        public static List<Character> EnemiesInCone(Player p, Vector3 origin, Vector3 dir, float length, float halfAngle)
        {
            List<Character> list = new List<Character>();
            Scratch.Clear();
            Character.GetCharactersInRange(origin, length + 3f, Scratch);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Character c = Scratch[i];
                if (!IsEnemyOf(p, c)) continue;
                Vector3 to = c.GetCenterPoint() - origin;
                float dist = to.magnitude;
                if (dist > length + c.GetRadius()) continue;
                // Widens the cone by the angle the target's radius spans. Example: radius 1 at 4 m
                // adds about 14°, so a target 40° off-axis still passes a 30° half-angle.
                float slack = Mathf.Atan2(c.GetRadius(), Mathf.Max(0.1f, dist)) * Mathf.Rad2Deg;
                if (Vector3.Angle(dir, to) - slack > halfAngle) continue;
                if (!HasLineOfSight(origin, c.GetCenterPoint())) continue;
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Distance to the first solid along the ray, or the full length when nothing is hit.
        /// </summary>
        public static float FreeLength(Vector3 origin, Vector3 dir, float length)
        { RaycastHit h; return Physics.Raycast(origin, dir, out h, length, SolidMask, QueryTriggerInteraction.Ignore) ? h.distance : length; }

        /// <summary>
        /// Hits enemies in a capsule-like strip cut short at the first solid. The candidate search
        /// is centered on the full line's midpoint, so it covers the whole length. Results are
        /// sorted by distance from the origin.
        /// </summary>
        public static List<Character> EnemiesOnLine(Player p, Vector3 origin, Vector3 dir, float length, float halfWidth, out float usedLength)
        {
            usedLength = FreeLength(origin, dir, length);
            List<Character> list = new List<Character>();
            Scratch.Clear();
            Character.GetCharactersInRange(origin + dir * (length * 0.5f), length * 0.5f + 4f, Scratch);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Character c = Scratch[i];
                if (!IsEnemyOf(p, c)) continue;
                Vector3 to = c.GetCenterPoint() - origin;
                float along = Vector3.Dot(to, dir);
                // along is the projection onto dir; the second test is the perpendicular distance
                // from the line. Both allow the character's radius.
                if (along < -c.GetRadius() || along > usedLength + c.GetRadius()) continue;
                if ((to - dir * along).magnitude > halfWidth + c.GetRadius()) continue;
                list.Add(c);
            }
            list.Sort((a, b) => Vector3.Distance(origin, a.transform.position).CompareTo(Vector3.Distance(origin, b.transform.position)));
            return list;
        }

        /// <summary>
        /// Undead faction counts, as do prefab names with listed prefixes; any exception returns
        /// false.
        /// </summary>
        public static bool IsUndead(Character c)
        {
            if (c == null) return false;
            try
            {
                if (c.GetFaction() == Character.Faction.Undead) return true;
                string n = Utils.GetPrefabName(c.gameObject);
                return n.StartsWith("Skeleton") || n.StartsWith("Draugr") || n.StartsWith("Ghost") || n.StartsWith("Wraith");
            }
            catch { return false; }
        }

        /// <summary>
        /// Orders raycast hits by ascending distance.
        /// </summary>
        private sealed class HitComparer : IComparer<RaycastHit>
        { public static readonly HitComparer Instance = new HitComparer(); public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); } }
    }
}
