/*
 * Puts the mod's key bindings into the game's keyboard and mouse settings page. Each UiInput
 * binding becomes a ZInput button whose path comes from its config KeyCode, and the page gets one
 * cloned row per binding. Harmony patches tie this to the page's lifecycle: rows are added before
 * key setup, Apply writes the rebound paths back to config, Back reloads the config values, and
 * Reset loads the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using TenthWorld.Core;
using Object = UnityEngine.Object;

namespace TenthWorld.UI;

/// Registers invisible ZInput actions for the mod's own controls (keyboard
/// keys and mouse buttons), and adds one keyboard-row copy for each.
internal static class ControlSettings
{
    /// <summary>
    /// Binds ZInput's non-public KeyCodeToPath once. Path maps KeyCode.None to an empty, unbound
    /// path.
    /// </summary>
    static readonly Func<KeyCode, bool, string> KeyPath = (Func<KeyCode, bool, string>)
        Delegate.CreateDelegate(typeof(Func<KeyCode, bool, string>),
            AccessTools.Method(typeof(ZInput), "KeyCodeToPath", [typeof(KeyCode), typeof(bool)]));
    static readonly MethodInfo AddButton = AccessTools.Method(typeof(ZInput), "AddButton",
        [typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float)]);
    /// <summary>
    /// Reverse map from normalized path to KeyCode. It is filled on the first TryKey call and then
    /// kept; a later code with the same path replaces an earlier one.
    /// </summary>
    static Dictionary<string, KeyCode> _keys;

    static string Path(KeyCode key) => key == KeyCode.None ? "" : KeyPath(key, false);

    static bool TryKey(string path, out KeyCode key)
    {
        path = RadialRules.NormalizePath(path); key = KeyCode.None;
        // An empty path counts as success with KeyCode.None, so an unbound control saves as None.
        if (path.Length == 0) return true;
        if (_keys == null)
        {
            _keys = new(StringComparer.OrdinalIgnoreCase);
            foreach (KeyCode candidate in Enum.GetValues(typeof(KeyCode)))
            {
                // Unity's KeyCode values from 330 up are joystick buttons, so only keyboard and
                // mouse codes are mapped.
                if (candidate == KeyCode.None || (int)candidate >= 330) continue;
                string p = Path(candidate);
                if (!string.IsNullOrEmpty(p)) _keys[RadialRules.NormalizePath(p)] = candidate;
            }
        }
        return _keys.TryGetValue(path, out key);
    }

    internal static void Restore(bool defaults = false)
    {
        ZInput input = ZInput.instance; if (input == null) return;
        foreach (UiInput.Binding b in UiInput.Bindings)
        {
            string path = Path(defaults ? (KeyCode)b.Key.DefaultValue : b.Key.Value);
            // Creates the action on first use and only rebinds it afterwards, so repeated calls
            // keep one definition per binding name.
            if (input.GetButtonDef(b.Name) == null) AddButton.Invoke(input, [b.Name, path, false, true, true, 0f, 0f]);
            else input.GetButtonDef(b.Name).Rebind(path);
        }
    }

    internal static void Save()
    {
        ZInput input = ZInput.instance;
        if (input == null || UiInput.Bindings.Count == 0) return;
        // Resolve everything before changing any config entry.
        List<KeyValuePair<UiInput.Binding, KeyCode>> resolved = [];
        foreach (UiInput.Binding b in UiInput.Bindings)
        {
            ZInput.ButtonDef d = input.GetButtonDef(b.Name);
            if (d != null && TryKey(d.GetActionPath(true), out KeyCode key)) resolved.Add(new(b, key));
        }
        // If any existing action has a path with no KeyCode, Save throws before a single config
        // value changes. Bindings that have no action are skipped.
        foreach (UiInput.Binding b in UiInput.Bindings)
            if (input.GetButtonDef(b.Name) != null && !resolved.Any(r => r.Key == b))
                throw new InvalidOperationException("Unsupported key path for " + b.Label);
        foreach (KeyValuePair<UiInput.Binding, KeyCode> r in resolved) r.Key.Key.Value = r.Value;
        TWConfig.File.Save();
    }

    /// Copies the first row of a column once for each mod control. Runs
    /// before the settings page sets up its keys.
    internal static void AddRows(KeyboardMouseSettings settings)
    {
        if (UiInput.Bindings.Count == 0 || settings.m_keys.Count == 0) return;
        // Once any binding name appears among the page's keys, the rows were already added, so a
        // repeated setup adds no duplicates.
        if (settings.m_keys.Any(k => UiInput.Bindings.Any(b => b.Name == k.m_keyName))) return;
        // Restore creates the ZInput actions that the new rows refer to.
        Restore();
        int rows = Math.Max(1, settings.m_keyRows), cols = Math.Max(1, settings.m_keyCols);
        // The settings page lays down cols*rows controls in column-major
        // order; preserve that assignment instead of deducing it from rendering.
        var templates = new List<KeySetting>[cols];
        // Column c holds keys c*rows through c*rows+rows-1; with 2 rows, column 1 is keys 2 and 3.
        for (int c = 0; c < cols; c++) templates[c] = settings.m_keys.Skip(c * rows).Take(rows).ToList();
        for (int i = 0; i < UiInput.Bindings.Count; i++)
        {
            // Bindings are dealt across the columns in turn: with 2 columns, bindings 0 and 2 go
            // to column 0.
            int c = i % cols; var template = templates[c];
            if (template.Count == 0) throw new InvalidOperationException("Controls column has no row template");
            RectTransform first = template[0].m_keyTransform, last = template[^1].m_keyTransform;
            // The row pitch is the offset between the first two rows, or one row height downward
            // for a single-row column. The clone goes one pitch below the current last row, which
            // it then replaces as the last row.
            Vector2 step = template.Count > 1 ? template[1].m_keyTransform.anchoredPosition - first.anchoredPosition : new(0f, -first.rect.height);
            RectTransform row = Object.Instantiate(first, first.parent, false);
            row.name = "TW_Control_" + i;
            row.anchoredPosition = last.anchoredPosition + step;
            row.SetAsLastSibling();
            Button button = row.GetComponentInChildren<Button>(true);
            // Drops click listeners carried over from the cloned row.
            button.onClick = new();
            foreach (TMP_Text text in row.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text.transform.IsChildOf(button.transform)) continue;
                text.text = UiInput.Bindings[i].Label;
                // Labels may shrink from their original size down to 12 to fit, or not at all if
                // they are already smaller.
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = Mathf.Min(12f, text.fontSize);
                text.enableAutoSizing = true;
            }
            template.Add(new KeySetting { m_keyName = UiInput.Bindings[i].Name, m_keyTransform = row, m_blockedButtons = [] });
        }
        // Flattening column by column keeps the column-major order, and m_keyRows becomes the
        // tallest column's count.
        settings.m_keys = [.. templates.SelectMany(c => c)];
        settings.m_keyRows = templates.Max(c => c.Count);
        settings.m_bottomLeftKeyButton = templates[0][^1].m_keyTransform.GetComponentInChildren<Button>(true);
        settings.m_bottomRightKeyButton = templates[cols - 1][^1].m_keyTransform.GetComponentInChildren<Button>(true);
        // The scroll viewport clips content; grow the content by however far
        // the lowest row reaches below it.
        foreach (ScrollRect scroll in settings.GetComponentsInChildren<ScrollRect>(true))
        {
            RectTransform content = scroll.content; if (content == null) continue;
            float left = content.rect.yMin; Vector3[] corners = new Vector3[4];
            foreach (KeySetting key in settings.m_keys)
                if (key.m_keyTransform.IsChildOf(content)) { key.m_keyTransform.GetWorldCorners(corners); left = Mathf.Min(left, content.InverseTransformPoint(corners[0]).y - 12f); }
            float overflow = content.rect.yMin - left;
            if (overflow <= 0f) continue;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, content.rect.height + overflow);
            // Growing the height moves the top edge up by overflow*(1 - pivot.y); shifting down by
            // that amount keeps the top edge in place.
            content.anchoredPosition += Vector2.down * (overflow * (1f - content.pivot.y));
        }
    }
}

[HarmonyPatch(typeof(KeyboardMouseSettings), nameof(KeyboardMouseSettings.SetupKeys))]
internal static class Patch_ModControls_Rows
{
    static void Prefix(KeyboardMouseSettings __instance) => ControlSettings.AddRows(__instance);
}

[HarmonyPatch(typeof(Settings), nameof(Settings.ApplyAndClose))]
internal static class Patch_ModControls_Save
{
    static void Prefix() => ControlSettings.Save();
}

[HarmonyPatch(typeof(KeyboardMouseSettings), nameof(KeyboardMouseSettings.OnBack))]
internal static class Patch_ModControls_Cancel
{
    /// <summary>
    /// Backing out reloads ZInput from config, dropping rebinds that were never applied.
    /// </summary>
    static void Postfix() => ControlSettings.Restore();
}

[HarmonyPatch(typeof(KeyboardMouseSettings), nameof(KeyboardMouseSettings.ResetBindings))]
internal static class Patch_ModControls_Reset
{
    /// <summary>
    /// Loads the default keys into ZInput only; config entries keep their values until Save runs.
    /// </summary>
    static void Postfix(KeyboardMouseSettings __instance) { ControlSettings.Restore(true); __instance.UpdateBindings(); }
}
