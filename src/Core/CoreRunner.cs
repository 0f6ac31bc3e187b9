/*
 * Keeps a hidden GameObject alive across scene loads whose once-per-second tick always pushes
 * config, then runs the load-failure announcement, progression and rest ticks only while a local
 * player exists.
 */
using UnityEngine;

namespace TenthWorld.Core {
  // One 1 s tick; the per-player work only runs while a local player exists.
  internal sealed class CoreRunner : MonoBehaviour {
    private float _timer;

    internal static void Create() {
      var go = new GameObject("TW_CoreRunner") { hideFlags = HideFlags.HideAndDontSave };
      DontDestroyOnLoad(go);
      go.AddComponent<CoreRunner>();
    }

    private void Update() {
      _timer += Time.deltaTime;
      if (_timer < 1f) return;
      // Rests gets the whole accumulated time, at least one second, so the time past the second is
      // not dropped.
      float dt = _timer; _timer = 0f;
      try {
        CoreConfig.PushToRules();
        if (Player.m_localPlayer == null) return;
        CharacterStore.TickAnnounce();
        Progression.Tick();
        Rests.Tick(dt);
      } catch (System.Exception e) { TWLog.Error("[Core] tick failed: " + e.Message); }
    }
  }
}
