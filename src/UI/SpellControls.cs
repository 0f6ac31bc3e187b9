/*
 * Routes the local player's primary attack to casting the selected spell while a staff is in the
 * right hand or the cast modifier is held. Each frame, the PlayerAttackInput prefix tracks press
 * state. When the attack is routed, it calls StartAttack, whose prefix calls CastAttack, and then
 * clears the attack flags until the postfix restores them. Shared static state records whether the
 * current press was already handled and whether primary input is suppressed.
 */
using HarmonyLib;
using UnityEngine;
using TenthWorld.Core;
using TenthWorld.Spells;

namespace TenthWorld.UI;

/// Rebindable selected-spell route. Primary attacks while a staff is held or
/// the cast modifier key is down route here; all others remain native.
internal static class SpellControls
{
    /// <summary>
    /// _consumed marks that the current press was already handled; it resets once attack and hold
    /// are both released.
    /// </summary>
    static Player _player; static bool _consumed, _suppressPrimary;
    internal static float VisibleUntil;
    internal static bool ClickModifierHeld => UiConfig.SpellCastClickModifier != null && UiConfig.SpellCastClickModifier.Value != KeyCode.None && ZInput.GetKey(UiConfig.SpellCastClickModifier.Value);
    internal static string Selected(CharacterRecord r) { int i = SpellSelection.Resolve(r?.SpellBar, r?.SelectedSpellSlot ?? 0); return i >= 0 ? r.SpellBar[i] : null; }
    internal static void Select(CharacterRecord r, int slot)
    {
        if (r == null || slot < 0) return;
        // Config is marked dirty only on a real change, but the visibility timer restarts on every
        // selection, with 3 s used when the setting is absent.
        if (r.SelectedSpellSlot != slot) { r.SelectedSpellSlot = slot; CharacterApi.MarkDirty(); }
        VisibleUntil = Time.unscaledTime + (UiConfig.SpellSelectionVisibleSeconds?.Value ?? 3f);
        TwHud.MarkDirty();
    }
    internal static void SuppressPrimaryUntilRelease() { _suppressPrimary = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"); _consumed = true; }
    internal static void Track(Player p)
    {
        // A new player object resets the press state, which starts suppressed if the radial is
        // already open.
        if (_player != p) { _player = p; _consumed = false; _suppressPrimary = SpellRadial.Blocking; VisibleUntil = 0; }
        _suppressPrimary = SpellSelection.SuppressPrimary(_suppressPrimary, SpellRadial.Blocking, (_suppressPrimary || SpellRadial.Blocking) && (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")), p.m_attack, p.m_attackHold);
        if (!p.m_attack && !p.m_attackHold) _consumed = false;
    }
    internal static bool Routes(Player p) => SpellFocus.IsStaff(p.m_rightItem) || ClickModifierHeld;
    internal static bool CastAttack(Player p)
    {
        if (SpellRadial.Blocking || _suppressPrimary) return false;
        // A press already consumed, whether held over from an earlier frame or begun as a vanilla
        // attack, stays silent and passes that flag to CanAttempt.
        bool authoritativeBroadcast = _consumed;
        _consumed = true;
        if (!UiInput.GameAcceptsInput(p) || CharacterSheet.IsOpen || (!p.m_attack && !p.m_attackHold)) return false;
        var s = SpellEngine.Get(Selected(CharacterApi.Local));
        if (s == null) { if (!authoritativeBroadcast) UiApi.Notify("Select a spell on your spell bar first."); return false; }
        // Cantrips (level 0) also pass their remaining cooldown; other levels pass 0.
        if (!SpellSelection.CanAttempt(s.Level, authoritativeBroadcast, s.Level == 0 ? SpellEngine.CooldownLeft(s.Id) : 0f)) return false;
        bool result = SpellEngine.TryCast(s.Id, out string failure);
        if (!result && !authoritativeBroadcast && !string.IsNullOrEmpty(failure)) UiApi.Notify(failure);
        TwHud.MarkDirty();
        return result;
    }
    internal static void ConsumeVanillaPress() => _consumed = true;
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class Patch_Focus_StartAttack
{
    static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        // While the radial blocks input, every local attack, secondary included, is refused
        // without vanilla running.
        if (__instance == Player.m_localPlayer && SpellRadial.Blocking) { __result = false; return false; }
        if (secondaryAttack || __instance != Player.m_localPlayer || __instance is not Player p || !SpellControls.Routes(p)) return true;
        __result = SpellControls.CastAttack(p); return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.PlayerAttackInput))]
internal static class Patch_Focus_PrimaryInput
{
    struct InputState { public bool Routed, Attack, Hold; }
    static void Prefix(Player __instance, out InputState __state)
    {
        __state = default;
        if (__instance != Player.m_localPlayer) return;
        SpellControls.Track(__instance);
        // An unrouted press marks itself consumed, so switching to a staff or the modifier
        // mid-press gives only a silent cast attempt.
        if (!SpellControls.Routes(__instance)) { if (__instance.m_attack || __instance.m_attackHold) SpellControls.ConsumeVanillaPress(); return; }
        __state = new() { Routed = true, Attack = __instance.m_attack, Hold = __instance.m_attackHold };
        // The press goes through StartAttack, whose prefix casts the spell; the
        // flags are then cleared so vanilla starts no weapon attack.
        if (__instance.m_attack || __instance.m_attackHold) __instance.StartAttack(null, false);
        __instance.m_attack = __instance.m_attackHold = false; __instance.m_queuedAttackTimer = 0f;
    }
    static void Postfix(Player __instance, InputState __state)
    {
        if (!__state.Routed) return;
        // Restoring the flags after vanilla input handling keeps the real press state visible to
        // code that reads it later.
        __instance.m_attack = __state.Attack; __instance.m_attackHold = __state.Hold;
    }
}
