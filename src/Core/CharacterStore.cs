using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace TenthWorld.Core {
  // The saved character is a JSON blob in the player's custom data
  // (`Player.m_customData["TW_Record"]`) and rides the normal character
  // save/load. A few plain ints go on this player's own ZDO as a live mirror.
  internal static class CharacterStore {
    internal const string CustomKey = "TW_Record";
    internal const string ZdoRace = "TW_race", ZdoClass = "TW_class",
                          ZdoLevel = "TW_level", ZdoOk = "TW_ok", ZdoHorns = "TW_horns";

    internal static CharacterRecord Local;     // this player's live record
    internal static Player LocalPlayer;
    internal static int Version;               // bumped whenever Local changes

    // --- serialization -------------------------------------------------------

    private static readonly JsonSerializerSettings Json = new JsonSerializerSettings {
      NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None };

    internal static CharacterRecord Parse(string json) {
      // Null or empty input gives null, not an exception.
      if (string.IsNullOrEmpty(json)) return null;
      // JSON text "null" also yields null here, which the spawn path treats as a load failure.
      var r = JsonConvert.DeserializeObject<CharacterRecord>(json, Json);
      if (r != null) Normalize(r);
      return r;
    }

    internal static string Serialize(CharacterRecord r) {
      return JsonConvert.SerializeObject(r, Json);
    }

    internal static CharacterRecord NewRecord() {
      var r = new CharacterRecord();
      Normalize(r);
      return r;
    }

    // Fixes up arrays and dictionaries for records created by older versions.
    internal static void Normalize(CharacterRecord r) {
      // A short array is padded with the fill value and a long one is cut, e.g. BaseStats
      // [10,12,14] becomes [10,12,14,8].
      r.BaseStats = FixLen(r.BaseStats, 4, 8);
      r.AsiBonus = FixLen(r.AsiBonus, 4, 0);
      r.SlotsUsed = FixLen(r.SlotsUsed, 10, 0);
      if (r.SpellBar == null) r.SpellBar = new string[8];
      else if (r.SpellBar.Length != 8) System.Array.Resize(ref r.SpellBar, 8);
      if (r.Choices == null) r.Choices = new Dictionary<string, string>();
      if (r.FeatureUses == null) r.FeatureUses = new Dictionary<string, int>();
      if (r.Counters == null) r.Counters = new Dictionary<string, int>();
      if (r.KnownSpells == null) r.KnownSpells = new List<string>();
      SpellRoster.Normalize(r);
      if (r.DiscoveredBiomes == null) r.DiscoveredBiomes = new List<string>();
      // An unknown horn value falls back to Auto.
      if (!System.Enum.IsDefined(typeof(TieflingHorns), r.HornStyle)) r.HornStyle = TieflingHorns.Auto;
      // Out-of-range levels are pulled in, e.g. 0 becomes 1 and 25 becomes 20.
      r.Level = Mathf.Clamp(r.Level, 1, 20);
      if (r.Xp < 0) r.Xp = 0;
      if (r.PendingAsi < 0) r.PendingAsi = 0;
      if (r.SpellPointsUsed < 0) r.SpellPointsUsed = 0;
      for (int i = 0; i < r.SlotsUsed.Length; i++) if (r.SlotsUsed[i] < 0) r.SlotsUsed[i] = 0;
    }

    private static int[] FixLen(int[] a, int len, int fill) {
      // Null counts as empty, so every slot gets the fill value.
      if (a == null) a = new int[0];
      // The right length returns the same array instance, not a copy.
      if (a.Length == len) return a;
      var b = new int[len];
      for (int i = 0; i < len; i++) b[i] = i < a.Length ? a[i] : fill;
      return b;
    }

    // --- load-failure latch --------------------------------------------------
    //
    // When the save has data we cannot safely read, the local record becomes a
    // fresh unconfirmed one, and `MarkDirty` is blocked while the latch is on,
    // so the fresh record never overwrites the unreadable one. The JSON is also
    // copied to `TW_Record.bak` in `m_customData` before anything is replaced.
    internal const string BackupKey = "TW_Record.bak";
    // Records with `Version` above this were written by a newer mod build and
    // are treated as unreadable.
    internal const int SupportedRecordVersion = 1;
    internal static bool LoadFailed;
    internal static string LoadFailMessage;
    private static bool _announcePending;     // show the player the load failed
    private static float _nextBlockedToast;   // throttle the "not saving" toast

    // Creates the record on a newly spawned local player and announces it.
    internal static void OnLocalSpawned(Player p) {
      LocalPlayer = p;
      // Clear the latch first so a previous character's failure never carries over.
      LoadFailed = false;
      LoadFailMessage = null;
      Progression.InvalidateCap();
      CharacterRecord r = null;
      string raw = null;
      string loadFail = null;
      try {
        // A missing key or blank value means a new character, not a failure.
        if (p.m_customData != null && p.m_customData.TryGetValue(CustomKey, out raw)
            && !string.IsNullOrWhiteSpace(raw)) {
          try {
            r = Parse(raw);
            if (r == null) loadFail = "the saved record is not a character record";
          } catch (System.Exception e) { loadFail = e.Message; }
        }
      } catch (System.Exception e) { loadFail = "the custom data could not be read: " + e.Message; }

      if (loadFail != null) {
        // Preserve the unreadable blob for a later build to recover, then
        // latch so nothing overwrites it.
        BackupRaw(p, raw);
        // Only the in-memory record is fresh; the latch keeps it from replacing the saved blob.
        r = NewRecord();
        Latch("Your saved TenthWorld character could not be read (" + loadFail
              + "). A copy of it was kept in the character file as '" + BackupKey
              + "'. Nothing will be saved until you run 'tw_reset confirm' (this starts a new character).");
      } else if (r != null && r.Version > SupportedRecordVersion) {
        // Readable JSON, but written by a newer mod build: latch too, so a
        // save does not shrink the newer record to what this build knows about.
        BackupRaw(p, raw);
        // r stays the newer record, so it is used this session but never written back.
        Latch($"Your saved TenthWorld character was written by a newer version of the mod (record version {r.Version}, this build reads {SupportedRecordVersion}). "
              + "It is read-only: update TenthWorld, or run 'tw_reset confirm' to discard it and start a new character.");
      }
      if (r == null) r = NewRecord();
      Local = r;
      // The bump tells anything keyed on Version that Local changed.
      Version++;
      TWLog.Info($"[Core] character loaded: confirmed={r.Confirmed} race={r.Race} class={r.Class} level={r.Level} xp={r.Xp}{(LoadFailed ? " (WRITES BLOCKED)" : "")}");
      Mirror(p, r);
      // Does nothing while latched, so a failed load is never rewritten here.
      MigrateOldRecord(p, r);
      CharacterApi.RaiseChanged();
    }

    private static void Latch(string message) {
      LoadFailed = true;
      LoadFailMessage = message;
      _announcePending = true;
      // Zero lets the first blocked write show its toast at once.
      _nextBlockedToast = 0f;
      TWLog.Error("[Core] ######## CHARACTER RECORD NOT LOADED ######## " + message);
    }

    private static void BackupRaw(Player p, string raw) {
      try {
        if (string.IsNullOrEmpty(raw) || p.m_customData == null) return;
        // Rotate a couple deep so a run of failed loads cannot destroy the only
        // copy of something earlier.
        const string b2 = BackupKey + "2", b3 = BackupKey + "3";
        foreach (var key in new[] { BackupKey, b2, b3 }) {
          // If any slot already holds this exact text, stop, so reloading the same bad blob never
          // pushes older copies out.
          if (p.m_customData.TryGetValue(key, out var existing) && existing == raw) return;
        }
        // Move b2 to b3 before first to b2, or b2 would be overwritten before it moved; the old b3
        // is dropped.
        if (p.m_customData.TryGetValue(b2, out var second)) p.m_customData[b3] = second;
        if (p.m_customData.TryGetValue(BackupKey, out var first)) p.m_customData[b2] = first;
        p.m_customData[BackupKey] = raw;
        TWLog.Error($"[Core] unreadable character record ({raw.Length} chars) copied to m_customData['{BackupKey}']");
      } catch (System.Exception e) {
        TWLog.Error("[Core] could not back up the unreadable character record: " + e.Message);
      }
    }

    // Throttled toast each time a save is blocked, so nobody wonders why their
    // changes are not sticking.
    internal static void BlockedWrite() {
      float t = Time.unscaledTime;
      if (t < _nextBlockedToast) return;
      // At most one toast per 20 s of unscaled time, so pausing or time scale does not change the
      // gap.
      _nextBlockedToast = t + 20f;
      TWLog.Warn("[Core] save blocked: " + LoadFailMessage);
      CoreUtil.Msg(MessageHud.MessageType.Center,
                   "TenthWorld: your character is NOT being saved (see the log). Console: tw_reset confirm");
    }

    // Shows the one-off load-failure message once the player is in the world
    // and not teleporting.
    internal static void TickAnnounce() {
      if (!_announcePending) return;
      var p = Player.m_localPlayer;
      // Waits while teleporting; the next tick tries again.
      if (p == null || p.IsTeleporting()) return;
      _announcePending = false;
      CoreUtil.Msg(MessageHud.MessageType.Center, "TenthWorld: " + LoadFailMessage);
      // A console print failure is ignored; the center message was already shown.
      try { if (Console.instance != null) Console.instance.Print("TenthWorld: " + LoadFailMessage); } catch { }
    }

    internal static void ClearLatch() {
      // Without an active latch this does nothing and logs nothing.
      if (!LoadFailed) return;
      TWLog.Warn("[Core] load-failure latch cleared by the player (tw_reset confirm); the unreadable record stays in the backup keys");
      LoadFailed = false;
      LoadFailMessage = null;
      _announcePending = false;
    }

    // Confirmed characters from older versions: legacy spell lists become pick
    // grants, and skills are seeded from the class and race once per record.
    private static void MigrateOldRecord(Player p, CharacterRecord r) {
      try {
        if (!r.Confirmed || LoadFailed) return;   // never write back a record that failed to load
        bool dirty = false;
        if (SpellPickData.GrantedLevel(r) <= 0) {
          var legacy = SpellPickData.MigrateLegacy(r);
          // Marked dirty even when no legacy picks were granted, so the migration result is saved.
          dirty = true;
          if (!legacy.IsZero) TWLog.Info($"[Core] old character: {legacy.Cantrips} cantrip and {legacy.Spells} spell picks granted");
        }
        if (!r.SkillsSeeded && CoreConfig.SeedSkillsOnLoad.Value) {
          int n = SkillSeeding.Seed(p, r);
          // Zero raised skills still saves the record; only a negative count leaves it unmarked.
          if (n >= 0) dirty = true;
          if (n > 0) CoreUtil.Msg(MessageHud.MessageType.TopLeft,
            $"Your {ClassData.Get(r.Class)?.Name} training and {RaceData.Get(r.Race)?.Name} heritage raised {n} skill{(n == 1 ? "" : "s")}.");
        }
        if (dirty) MarkDirty();
      } catch (System.Exception e) { TWLog.Error("[Core] migrating the old character record failed: " + e); }
    }

    internal static void OnLocalDestroyed(Player p) {
      // Ignore other players, and an old local player destroyed after a new one spawned.
      if (LocalPlayer != p) return;
      LocalPlayer = null;
      Local = null;
      LoadFailed = false;
      LoadFailMessage = null;
      _announcePending = false;
      // Bumped so observers see that Local is gone.
      Version++;
      Rests.Reset();
    }

    // Writes the record into the player's custom data (saved with the character).
    internal static void MarkDirty() {
      var p = Player.m_localPlayer;
      if (p == null || Local == null) return;
      // While latched, in-memory edits still bump Version and notify listeners, but custom data is
      // left untouched.
      if (LoadFailed) { BlockedWrite(); Version++; CharacterApi.RaiseChanged(); return; }  // keep the unreadable blob intact
      try {
        p.m_customData[CustomKey] = Serialize(Local);
        // Version changes only after a successful serialize; on failure listeners are still
        // notified.
        Version++;
        Mirror(p, Local);
      } catch (System.Exception e) { TWLog.Error("[Core] saving the character record failed: " + e); }
      CharacterApi.RaiseChanged();
    }

    // Plain-int copies of the record on our own ZDO.
    internal static void Mirror(Player p, CharacterRecord r) {
      try {
        var nv = ((Character)p).m_nview;
        var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        // Only the owning client writes these values.
        if (z == null || !z.IsOwner()) return;
        z.Set(ZdoRace, (int)r.Race);
        z.Set(ZdoClass, (int)r.Class);
        z.Set(ZdoLevel, r.Level);
        z.Set(ZdoOk, r.Confirmed ? 1 : 0);
        z.Set(ZdoHorns, (int)r.HornStyle);
      } catch (System.Exception e) { TWLog.Warn("[Core] ZDO mirror failed: " + e.Message); }
    }

    internal static int ZdoInt(Player p, string key, int def) {
      try {
        // The Object cast uses Unity's null check, so a destroyed player reads as null and returns
        // def.
        var nv = (Object)p != null ? ((Character)p).m_nview : null;
        var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        return z != null ? z.GetInt(key, def) : def;
      } catch { return def; }
    }
  }

  // Loading a character: record created/restored, announced once.
  [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
  internal static class Patch_Player_OnSpawned {
    private static void Postfix(Player __instance) {
      try {
        // OnSpawned fires for every player; only the local one owns a record.
        if (__instance != Player.m_localPlayer) return;
        CharacterStore.OnLocalSpawned(__instance);
        TenthWorld.Effects.ArmorClassifier.LogTableOnce();
      } catch (System.Exception e) { TWLog.Error("[Core] OnSpawned postfix failed: " + e); }
    }
  }

  // Character switch / disconnect / logout.
  [HarmonyLib.HarmonyPatch(typeof(Player), "OnDestroy")]
  internal static class Patch_Player_OnDestroy {
    private static void Prefix(Player __instance) {
      // Runs for every player; OnLocalDestroyed filters to the local one.
      try { CharacterStore.OnLocalDestroyed(__instance); }
      catch (System.Exception e) { TWLog.Error("[Core] OnDestroy prefix failed: " + e); }
    }
  }

  // Console command backed by delegates for its output and options.
  internal sealed class TwCommand : Jotunn.Entities.ConsoleCommand {
    private readonly string _name, _help;
    private readonly bool _cheat;
    private readonly System.Func<string[], string> _run;
    private readonly System.Func<List<string>> _options;
    public TwCommand(string name, string help, bool cheat, System.Func<string[], string> run,
                     System.Func<List<string>> options = null) {
      _name = name; _help = help; _cheat = cheat; _run = run; _options = options;
    }
    public override string Name => _name;
    public override string Help => _help;
    public override bool IsCheat => _cheat;
    public override void Run(string[] args, Terminal context) {
      string output;
      // Exceptions become the command's output instead of escaping to the console.
      try { output = _run(args); }
      catch (System.Exception e) { output = "error: " + e.Message; TWLog.Error($"[Cmd] {_name} failed: {e}"); }
      // A null or empty result prints nothing.
      if (string.IsNullOrEmpty(output)) return;
      if (context != null) context.AddString(output);
      else if (Console.instance != null) Console.instance.Print(output);
    }
    /// <summary>
    /// Null when no options delegate was given.
    /// </summary>
    public override List<string> CommandOptionList() { return _options == null ? null : _options(); }
  }
}
