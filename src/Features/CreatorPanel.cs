/*
 * Adds Race and Horns selector rows to a character customization panel by cloning the panel's own
 * hair selector row, and falls back to a hand-built box when that fails. Build runs Measure, which
 * finds the common parent of the known controls and the background rect around them, then sorts
 * each row into a band through CreatorLayoutRules. BuildRows then clones the hair row and wires
 * its arrows to the race and horns callbacks. Callers drive the result through SetRace, SetHorns,
 * SetSkinSuffix and ApplyRace, and ApplyRace calls Restore first so each change starts from the
 * saved layout. Destroy restores the panel and removes the added objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TenthWorld.Core;
using TenthWorld.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TenthWorld.Features;

/// <summary>The Race and Horns rows in the character creator.</summary>
internal sealed class CreatorPanel {

    /// <summary>
    /// Margin in background-local units, used both in the box height and in placing the cloned rows
    /// inside it.
    /// </summary>
    private const float Pad = 10f;

    /// <summary>
    /// Alive checks this together with _bg.
    /// </summary>
    internal PlayerCustomizaton Cust;

    private RectTransform _bg;
    private Transform _root;                   // the control group the panel grows under
    private bool _layoutGroup;                 // that group carries a LayoutGroup
    private bool _clean;                       // every control separable: Hair clear of Beard
    /// <summary>
    /// Saved before any growth so Restore can put the background's lower edge back after ApplyRace
    /// extends it downward.
    /// </summary>
    private Vector2 _bgOffsetMin;
    /// <summary>
    /// Index i in _elems, _elemPos and _bands describes the same row; _elemPos holds each row's
    /// anchoredPosition as measured.
    /// </summary>
    private readonly List<RectTransform> _elems = new List<RectTransform>();
    private readonly List<Vector2> _elemPos = new List<Vector2>();
    private CreatorBand[] _bands = new CreatorBand[0];
    private CreatorLayoutPlan _plan;

    // Rebuilt rows.
    private RectTransform _box;                // the box the rows sit in
    private TMP_Text _raceValue, _desc, _hornValue;
    private Text _raceValueUi, _descUi, _hornValueUi;
    private GameObject _boxHornRow;            // the Horns row inside the box
    /// <summary>
    /// Key is a Horns clone and Value is the hair row it was cloned from; ApplyRace moves the clone
    /// to the source's position from before the shift.
    /// </summary>
    private readonly List<KeyValuePair<RectTransform, RectTransform>> _hornClones = new List<KeyValuePair<RectTransform, RectTransform>>();
    private readonly List<GameObject> _hidden = new List<GameObject>();  // controls hidden for the current race
    private TMP_Text _skinLabel;
    /// <summary>
    /// The label's text as first found; SetSkinSuffix always appends to this, so repeated calls
    /// replace the suffix instead of stacking it.
    /// </summary>
    private string _skinLabelText, _skinSuffix;

    /// <summary>
    /// Collects the selected-hair text and every button, inactive ones included, whose persistent
    /// click handler is a hair arrow; the list is empty when neither exists.
    /// </summary>
    private List<Transform> HairParts() {
        var parts = new List<Transform>();
        if (Cust.m_selectedHair != null) parts.Add(Cust.m_selectedHair.transform);
        foreach (var b in Cust.GetComponentsInChildren<Button>(true)) {
            int dir = IsHairArrow(b);
            if (dir != 0) parts.Add(b.transform);
        }
        return parts;
    }

    // -1 left, 1 right, 0 for any other button.
    private static int IsHairArrow(Button b) {
        // Only persistent listeners are counted, so clones whose onClick CloneRow replaced with
        // runtime listeners read as 0 here and are never taken for hair arrows.
        for (int i = 0; i < b.onClick.GetPersistentEventCount(); i++) {
            string m = b.onClick.GetPersistentMethodName(i);
            if (m == "OnHairLeft") return -1;
            if (m == "OnHairRight") return 1;
        }
        return 0;
    }

    /// <summary>Builds the rows from the creator's own controls; if that layout fails, a plain
    /// Race box is built instead.</summary>
    internal static CreatorPanel Build(PlayerCustomizaton cust, Action<int> race, Action<int> horns) {
        var p = new CreatorPanel { Cust = cust };
        // If Measure or BuildRows throws partway, the state set so far is kept, and BuildPlainBox
        // removes any _box already made before building the fallback.
        try {
            p.Measure();
            p.BuildRows(race, horns);
        } catch (Exception ex) {
            TWLog.Warn("[Races] creator layout failed, using a plain Race box: " + ex);
            p.BuildPlainBox(race, horns);
        }
        return p;
    }

    /// <summary>
    /// Measure walks up from the first control until every control is a descendant, then goes
    /// further up to the first enabled Image whose rect holds all controls within 2 units; that
    /// rect becomes the background.
    /// </summary>
    private void Measure() {
        var hair = HairParts();
        var interesting = new List<Transform>(hair);
        foreach (Component c in new Component[] { Cust.m_maleToggle, Cust.m_femaleToggle,
                                                  Cust.m_skinHue, Cust.m_beardPanel, Cust.m_hairTone, Cust.m_hairLevel })
            if (c != null) interesting.Add(c.transform);
        if (interesting.Count == 0) throw new InvalidOperationException("no vanilla controls found");

        _root = interesting[0];
        while (_root != null && !interesting.All(t => t.IsChildOf(_root))) _root = _root.parent;
        if (_root == null) throw new InvalidOperationException("the controls share no parent");

        for (Transform t = _root; t != null && _bg == null; t = t.parent) {
            var rt = t as RectTransform;
            var img = t.GetComponent<Image>();
            if (rt != null && img != null && img.enabled
                && interesting.All(c => Contains(Local(rt, rt), Local(rt, c as RectTransform), 2f))) _bg = rt;
        }
        // With no enclosing Image that qualifies, the common parent itself serves as the
        // background.
        if (_bg == null) _bg = _root as RectTransform;
        if (_bg == null) throw new InvalidOperationException("no panel rect");
        _bgOffsetMin = _bg.offsetMin;

        // Under a layout group the group positions rows, so ApplyRace does not move them itself
        // and Restore does not write positions back.
        _layoutGroup = _root.GetComponent<LayoutGroup>() != null;

        // Measured in the background's own space; the 60% split test below compares row heights
        // with this height.
        var bgRect = Local(_bg, _bg);
        _elems.Clear(); _elemPos.Clear();
        var rects = new List<Rect>();
        var flags = new List<int>();

        // 1 hair, 2 beard, 4 gender and skin, 8 hair tone and level.
        int Flags(Transform child) {
            int f = 0;
            if (hair.Any(h => h.IsChildOf(child))) f |= 1;
            if (Cust.m_beardPanel != null && Cust.m_beardPanel.transform.IsChildOf(child)) f |= 2;
            if (new Component[] { Cust.m_maleToggle, Cust.m_femaleToggle, Cust.m_skinHue }.Any(c => c != null && c.transform.IsChildOf(child))) f |= 4;
            if (new Component[] { Cust.m_hairTone, Cust.m_hairLevel }.Any(c => c != null && c.transform.IsChildOf(child))) f |= 8;
            return f;
        }

        // Active direct children become rows. A child with mixed flags that has children and is at
        // most 60% of the background's height is split into its own children instead; with a
        // 500-high background, a 280-high mixed container is split and a 320-high one stays one
        // row.
        void AddLayoutRow(Transform parent) {
            var added = new List<RectTransform>();
            var addedRects = new List<Rect>();
            var addedFlags = new List<int>();
            foreach (Transform child in parent) {
                var rt = child as RectTransform;
                // Inactive and non-rect children are skipped, so they never get a band and are
                // never moved.
                if (rt == null || !child.gameObject.activeSelf) continue;
                int f = Flags(child);
                if (CreatorLayoutRules.Mixed(f) && child.childCount > 0
                    && Local(_bg, rt).height <= 0.6f * bgRect.height) { AddLayoutRow(child); continue; }
                added.Add(rt);
                addedRects.Add(Local(_bg, rt));
                addedFlags.Add(f);
            }
            // Called only for rows found inside a split container, never for the direct children
            // of _root.
            if (parent != _root) CreatorLayoutRules.LabelsFollowControls(addedRects, addedFlags);
            for (int k = 0; k < added.Count; k++) {
                _elems.Add(added[k]); _elemPos.Add(added[k].anchoredPosition);
                rects.Add(addedRects[k]); flags.Add(addedFlags[k]);
            }
        }
        AddLayoutRow(_root);

        // Bottom edge of the skin hue slider, or the background's top when there is no slider;
        // Classify takes it as a boundary.
        float gap = Cust.m_skinHue != null ? Local(_bg, (RectTransform)Cust.m_skinHue.transform).yMin : bgRect.yMax;
        // An empty rect at the origin when there are no hair parts, so its yMin is then 0.
        var hairBand = Union(hair.Select(h => Local(_bg, h as RectTransform)));
        float beardTop = Cust.m_beardPanel != null ? Local(_bg, Cust.m_beardPanel).yMin : hairBand.yMin;
        _bands = CreatorLayoutRules.Classify(rects, flags, gap, hairBand.yMin, beardTop, bgRect.height, out _clean);
        // Clean only with hair among the controls.
        _clean &= hair.Count > 0;
        // Plan yields the hair row span, the horns height and the collapse amount that are logged
        // below and later read by GrowFor and ShiftFor.
        _plan = CreatorLayoutRules.Plan(rects, _bands);
        TWLog.Info("[Races] creator panel: bg " + _bg.name + " " + bgRect + ", rows under " + _root.name
                   + (_layoutGroup ? " (layout group)" : "") + (_clean ? "" : " - rows not separable, Horns go in the Race box") + ": "
                   + string.Join("; ", _elems.Select((e, i) => (e.parent != _root ? ((Transform)e.parent).name + "/" : "") + e.name + "=" + _bands[i] + " y " + rects[i].yMin.ToString("0") + ".." + rects[i].yMax.ToString("0")))
                   + ". Hair row " + _plan.HairTop.ToString("0") + ".." + _plan.HairBottom.ToString("0") + ", horns +" + _plan.HornsHeight.ToString("0") + ", dragonborn -" + _plan.Collapse.ToString("0"));
    }

    private void BuildRows(Action<int> race, Action<int> horns) {
        // When rows are separable, the hair rows are the measured rows in the Hair band; otherwise
        // they are the raw hair parts.
        var hairRows = _clean ? _bands.Select((b, i) => (RectTransform)_elems[i]).Where((_, i) => _bands[i] == CreatorBand.Hair).ToList()
                              : HairParts().Select(t => (RectTransform)t).ToList();
        if (hairRows.Count == 0 || Cust.m_selectedHair == null) { BuildPlainBox(race, horns); return; }
        var bgRect = Local(_bg, _bg);
        // top and bottom span the hair rows in background space; band, their height, sets the
        // height of each cloned row in the box.
        float top = hairRows.Max(s => Local(_bg, s).yMax), bottom = hairRows.Min(s => Local(_bg, s).yMin);
        float band = top - bottom;

        // The box spans the panel's full width.
        _box = UiKit.NewRect("tw_race_row", _bg);
        var bgImage = _bg.GetComponent<Image>();
        var panelImage = _box.gameObject.AddComponent<Image>();
        if (bgImage != null) {
            panelImage.sprite = bgImage.sprite;
            panelImage.type = bgImage.type;
            panelImage.color = bgImage.color;
            panelImage.material = bgImage.material;
            panelImage.pixelsPerUnitMultiplier = bgImage.pixelsPerUnitMultiplier;
        }
        else panelImage.color = P.Black60;
        // Anchored to the background's top edge with a bottom pivot, so at anchoredPosition zero
        // the box sits right on top of the background and extends upward.
        _box.anchorMin = new Vector2(0f, 1f); _box.anchorMax = new Vector2(1f, 1f);
        _box.pivot = new Vector2(0.5f, 0f);

        // The summary is a clone of the hair value text, sized to the longest race summary.
        _desc = UnityEngine.Object.Instantiate(Cust.m_selectedHair.gameObject, _box, false).GetComponent<TMP_Text>();
        _desc.name = "tw_race_summary";
        StripLocalize(_desc.gameObject);
        // Removes the cloned children so only the text itself remains.
        foreach (Transform child in _desc.transform) UnityEngine.Object.Destroy(child.gameObject);
        _desc.enableAutoSizing = false;
        // 60% of the hair font size with a floor of 12: size 30 gives 18, and size 16 gives 12.
        _desc.fontSize = Mathf.Max(12f, Cust.m_selectedHair.fontSize * 0.6f);
        _desc.textWrappingMode = TextWrappingModes.Normal;
        _desc.overflowMode = TextOverflowModes.Overflow;
        _desc.alignment = TextAlignmentOptions.Top;
        _desc.color = P.Beige;

        float width = bgRect.width - 20f;
        // The tallest summary among all races at this width, plus 4, so the box keeps one height
        // whatever race is shown; with no races it is just 4.
        float textH = RaceData.Defs.Values.Select(r => _desc.GetPreferredValues(r.Summary ?? "", width, 0f).y).DefaultIfEmpty(0f).Max() + 4f;
        bool hornGroup = !_clean;
        // With Pad 10, band 40 and textH 60, a clean layout gives 10+40+4+60+10 = 124; otherwise a
        // second band for the Horns row makes it 164.
        float h = Pad + band + 4f + textH + (hornGroup ? band : 0f) + Pad;
        _box.anchoredPosition = Vector2.zero;
        _box.sizeDelta = new Vector2(0f, h);

        var dt = _desc.rectTransform;
        dt.anchorMin = new Vector2(0f, 1f); dt.anchorMax = new Vector2(1f, 1f); dt.pivot = new Vector2(0.5f, 1f);
        dt.sizeDelta = new Vector2(-20f, textH);
        // The summary starts just below the Race row, Pad + band + 4 down from the box's top.
        dt.anchoredPosition = new Vector2(0f, -(Pad + band + 4f));

        // The box top in background space. Race clones shift by boxTop - Pad - top: with yMax 250,
        // h 124 and top 200 they move 164, so the row's top lands at 364, Pad below 374.
        float boxTop = bgRect.yMax + h;
        // SetParent with worldPositionStays keeps the position just set while the clone moves
        // under the box.
        foreach (var src in CloneRow(hairRows, boxTop - Pad - top, "Race", race, out _raceValue)) src.SetParent(_box, true);
        if (hornGroup) {
            // Puts the Horns row's top at Pad + band above the background's top, which is the
            // bottom strip of the box.
            var hornStep = CloneRow(hairRows, bgRect.yMax + Pad + band - top, "Horns", horns, out _hornValue);
            _boxHornRow = new GameObject("tw_horns_row", typeof(RectTransform));
            _boxHornRow.transform.SetParent(_box, false);
            foreach (var src in hornStep) src.SetParent(_boxHornRow.transform, true);
            _boxHornRow.SetActive(false);
        } else {
        // The Horns clones stand on their sources and are shown per race.
        var hornStep = CloneRow(hairRows, 0f, "Horns", horns, out _hornValue);
        // Lowest sibling index among Hair band rows, or -1 when there are none.
        int firstClear = Enumerable.Range(0, _elems.Count).Where(k => _bands[k] == CreatorBand.Hair)
                                   .Select(k => _elems[k].GetSiblingIndex()).DefaultIfEmpty(-1).Min();
        for (int i = 0; i < hornStep.Count; i++) {
            _hornClones.Add(new KeyValuePair<RectTransform, RectTransform>(hornStep[i], hairRows[i]));
            // Under a layout group, inserting the clones at that index makes the group lay them
            // out ahead of the hair rows.
            if (_layoutGroup && firstClear >= 0) hornStep[i].SetSiblingIndex(firstClear + i);
            hornStep[i].gameObject.SetActive(false);
        }
        }
        FindSkinLabel();
    }

    /// <summary>
    /// Each source is cloned under its own parent and moved by dy background units, turned into a
    /// world offset with TransformVector. Source and clone components are paired by index, since
    /// the clone copies the source hierarchy. Every cloned button's click event is cleared and only
    /// the hair arrows are rewired to step(-1) or step(1).
    /// </summary>
    private List<RectTransform> CloneRow(List<RectTransform> source, float dy, string title, Action<int> step, out TMP_Text value) {
        value = null;
        var out_ = new List<RectTransform>();
        var d = _bg.TransformVector(new Vector3(0f, dy, 0f));
        foreach (var src in source) {
            var clone = UnityEngine.Object.Instantiate(src.gameObject, src.parent, false);
            clone.name = "tw_" + title.ToLowerInvariant() + "_" + src.name;
            var rect = (RectTransform)clone.transform;
            rect.position = ((Transform)src).position + d;
            StripLocalize(clone);

            var srcButtons = src.GetComponentsInChildren<Button>(true);
            var dstButtons = clone.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < srcButtons.Length && i < dstButtons.Length; i++) {
                int dir = IsHairArrow(srcButtons[i]);
                dstButtons[i].onClick = new Button.ButtonClickedEvent();
                // dir is a fresh local in each iteration, so each listener keeps its own
                // direction.
                if (dir != 0) dstButtons[i].onClick.AddListener(() => step(dir));
            }
            var srcTexts = src.GetComponentsInChildren<TMP_Text>(true);
            var dstTexts = clone.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < srcTexts.Length && i < dstTexts.Length; i++) {
                // The clone of the selected-hair text becomes value; value stays null if no source
                // holds it.
                if (srcTexts[i] == Cust.m_selectedHair) value = dstTexts[i];
                else if (srcButtons.All(b => !srcTexts[i].transform.IsChildOf(b.transform))) dstTexts[i].text = title;
            }
            out_.Add(rect);
        }
        return out_;
    }

    private static void StripLocalize(GameObject go) {
        // Matches by type name only, so any component named Localize is removed from the clone.
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb != null && mb.GetType().Name == "Localize") UnityEngine.Object.Destroy(mb);
    }

    /// <summary>The skin hue label: the nearest text above the slider's fill.</summary>
    private void FindSkinLabel() {
        if (Cust.m_skinHue == null) return;
        // Uses the parent of the slider's fill, then the parent of its handle, then the slider
        // itself as the reference row.
        var fillRow = Cust.m_skinHue.fillRect != null ? Cust.m_skinHue.fillRect.parent as RectTransform
                    : Cust.m_skinHue.handleRect != null ? Cust.m_skinHue.handleRect.parent as RectTransform : null;
        var raceRow = Local(_bg, fillRow != null ? fillRow : (RectTransform)Cust.m_skinHue.transform);
        float best = float.MaxValue;
        foreach (var t in _root.GetComponentsInChildren<TMP_Text>(false)) {
            // Skips disabled or empty texts and anything added by this class, whose names or
            // parents' names start with tw_.
            if (!t.enabled || string.IsNullOrEmpty(t.text) || t.name.StartsWith("tw_", StringComparison.Ordinal) || t.transform.parent.name.StartsWith("tw_", StringComparison.Ordinal)) continue;
            if (fillRow != null && t.transform.IsChildOf(fillRow)) continue;
            var r = Local(_bg, t.rectTransform);
            float gap = r.center.y - raceRow.yMax;  // the label sits above the slider
            // Keeps labels whose centre is at most 2 below the slider's top and within one slider
            // width sideways; the smallest gap wins, so a label 15 above beats one 40 above.
            if (gap < -2f || Mathf.Abs(r.center.x - raceRow.center.x) > raceRow.width) continue;
            if (gap < best) { best = gap; _skinLabel = t; }
        }
        if (_skinLabel != null) _skinLabelText = _skinLabel.text;
        TWLog.Info("[Races] creator skin label: " + (_skinLabel != null ? _skinLabel.name + " \"" + _skinLabelText + "\"" : "not found"));
    }

    /// <summary>Fallback: a plain box with the Race row, the summary and a hidden Horns row.</summary>
    private void BuildPlainBox(Action<int> race, Action<int> horns) {
        // Measure may have thrown before finding a background, so the customization object's own
        // rect is used.
        if (_bg == null) _bg = Cust.transform as RectTransform;
        if (_box != null) UnityEngine.Object.Destroy(_box.gameObject);

        _box = UiKit.NewImage(_bg, "tw_race_row", P.Black60).rectTransform;
        _box.anchorMin = new Vector2(0f, 1f); _box.anchorMax = new Vector2(1f, 1f);
        _box.pivot = new Vector2(0.5f, 0f);
        _box.anchoredPosition = Vector2.zero;
        _box.sizeDelta = new Vector2(0f, 190f);
        // In the 190-high box, the Race row takes 0.70–0.98 of the height, the summary 0.26–0.68
        // and the Horns row 0.02–0.30.
        Row(_box, "Race", 0.7f, race, out _raceValueUi);
        _descUi = UiKit.NewText(_box, "Summary", "", 15, P.Beige, TextAnchor.UpperCenter, true, true);
        UiKit.Frac((RectTransform)_descUi.rectTransform, 0.04f, 0.26f, 0.96f, 0.68f);
        _boxHornRow = Row(_box, "Horns", 0.02f, horns, out _hornValueUi).gameObject;
        _boxHornRow.SetActive(false);  // shown per race
    }

    /// <summary>
    /// The title fills the top 45% of the row; the bottom 55% holds the left and right arrows,
    /// which call step(-1) and step(1), with the value text between them.
    /// </summary>
    private static RectTransform Row(RectTransform box, string title, float y0,
                                     Action<int> step, out Text value) {
        var row = UiKit.NewRect("tw_" + title.ToLowerInvariant() + "_row", box);
        UiKit.Frac(row, 0f, y0, 1f, y0 + 0.28f);

        var h = UiKit.NewText(row, "Title", title, 18, P.Orange, TextAnchor.UpperCenter, true);
        UiKit.Frac((RectTransform)h.rectTransform, 0f, 0.55f, 1f, 1.00f);
        UiKit.Frac((RectTransform)UiKit.NewButton(row, "<", 22, () => step(-1)).transform,
                   0.05f, 0f, 0.20f, 0.55f);
        UiKit.Frac((RectTransform)UiKit.NewButton(row, ">", 22, () => step(1)).transform,
                   0.80f, 0f, 0.95f, 0.55f);
        value = UiKit.NewText(row, "Value", "", 22, P.Gold, TextAnchor.MiddleCenter, true);
        UiKit.Frac(value.rectTransform, 0.20f, 0f, 0.80f, 0.55f);
        return row;
    }

    /// <summary>
    /// Unity's overloaded null test also makes this false once either object has been destroyed.
    /// </summary>
    internal bool Alive => Cust != null && _bg != null;

    internal void SetVisible(bool on) { if (_box != null) _box.gameObject.SetActive(on); }

    /// <summary>
    /// Writes whichever text set exists: the TMP clones from BuildRows or the legacy Text from the
    /// plain box.
    /// </summary>
    internal void SetRace(string name, string summary) {
        if (_raceValue != null) _raceValue.text = name;
        if (_raceValueUi != null) _raceValueUi.text = name;
        if (_desc != null) _desc.text = summary;
        if (_descUi != null) _descUi.text = summary;
    }

    internal void SetHorns(string name) {
        if (_hornValue != null) _hornValue.text = name;
        if (_hornValueUi != null) _hornValueUi.text = name;
    }

    /// <summary>The skin label's original text followed by the given suffix.</summary>
    internal void SetSkinSuffix(string suffix) {
        if (_skinLabel == null) return;
        _skinSuffix = suffix;
        string text = _skinLabelText + suffix;
        if (_skinLabel.text != text) _skinLabel.text = text;
    }

    /// <summary>The panel as Valheim built it: hidden controls shown again, the horn rows
    /// hidden, positions and the skin label's text put back.</summary>
    internal void Restore() {
        // Re-enables only what Hide switched off, then forgets it, so calling Restore twice does
        // no harm.
        foreach (var go in _hidden) if (go != null) go.SetActive(true);
        _hidden.Clear();
        foreach (var kv in _hornClones) if (kv.Key != null) kv.Key.gameObject.SetActive(false);
        if (_boxHornRow != null) _boxHornRow.SetActive(false);
        if (_bg == null) return;
        // Positions are written back only when they could have been moved, meaning no layout group
        // and measured rows.
        if (!_layoutGroup && _elems.Count > 0) {
            _bg.offsetMin = _bgOffsetMin;
            for (int i = 0; i < _elems.Count; i++)
                if (_elems[i] != null) _elems[i].anchoredPosition = _elemPos[i];
        }
        if (_skinLabel != null) {
            _skinLabel.text = _skinLabelText;
            _skinSuffix = null;
        }
    }

    /// <summary>Apply the chosen race's row treatment: Tiefling shows the Horns row,
    /// Dragonborn hides hair and beard, other races keep Valheim's layout.</summary>
    internal void ApplyRace(RaceId race) {
        // Restoring first means the shifts below apply to the original positions and never add up
        // over several race changes.
        Restore();
        bool horns = race == RaceId.Tiefling;
        bool clear = race == RaceId.Dragonborn;

        if (_boxHornRow != null) _boxHornRow.SetActive(horns);
        if (_bg == null || (!horns && !clear)) return;
        // When rows are not separable or a layout group controls them, nothing is moved: hair and
        // beard objects are hidden and the Horns clones are shown in place.
        if (!_clean || _layoutGroup) {
            if (clear) Hide(HairParts().Select(t => t.gameObject)
                            .Concat(Cust.m_beardPanel != null ? new[] { Cust.m_beardPanel.gameObject } : new GameObject[0]));
            if (clear && _clean) Hide(Band(CreatorBand.Hair).Concat(Band(CreatorBand.Beard)).Select(e => e.gameObject));
            if (horns) foreach (var kv in _hornClones) kv.Key.gameObject.SetActive(true);
            return;
        }
        // The background grows downward by growth, and each row moves along the background's up
        // axis by its band's shift, starting from the positions captured after Restore.
        float growth = CreatorLayoutRules.GrowFor(race, _plan);
        var d = _bg.TransformVector(Vector3.up);
        var entry = _elems.Select(e => e.position).ToList();
        var entryHorn = _hornClones.Select(kv => kv.Value.position).ToList();
        // offsetMin is in the parent's units, so growth in background units is scaled by
        // localScale.y.
        _bg.offsetMin = _bgOffsetMin - new Vector2(0f, growth * _bg.localScale.y);
        for (int i = 0; i < _elems.Count; i++)
            _elems[i].position = entry[i] + d * CreatorLayoutRules.ShiftFor(_bands[i], race, _plan);
        if (horns) {
            for (int i = 0; i < _hornClones.Count; i++) {
                _hornClones[i].Key.gameObject.SetActive(true);
                // Each Horns clone takes the place its hair row held before the shift.
                _hornClones[i].Key.position = entryHorn[i];
            }
        }
        if (clear) Hide(Band(CreatorBand.Hair).Concat(Band(CreatorBand.Beard)).Select(e => e.gameObject));
    }

    private IEnumerable<RectTransform> Band(CreatorBand b)
        => Enumerable.Range(0, _elems.Count).Where(i => _bands[i] == b).Select(i => _elems[i]);

    /// <summary>
    /// Only active objects are hidden and recorded, so Restore never turns on something that was
    /// already off, and a repeated object is recorded once.
    /// </summary>
    private void Hide(IEnumerable<GameObject> gos) {
        foreach (var go in gos)
            if (go != null && go.activeSelf) { go.SetActive(false); _hidden.Add(go); }
    }

    /// <summary>Panel dismissed: Restore first, then the added rows.</summary>
    internal void Destroy() {
        // Restore runs before the box and clones are destroyed, so hidden controls and moved rows
        // come back first.
        Restore();
        if (_box != null) UnityEngine.Object.Destroy(_box.gameObject);
        foreach (var kv in _hornClones) if (kv.Key != null) UnityEngine.Object.Destroy(kv.Key.gameObject);
        _hornClones.Clear();
    }

    // A rect's world corners measured in the space of another rect.
    private static Rect Local(RectTransform space, RectTransform t) {
        // A null rect gives an empty rect at the origin. For a rotated rect the result is the
        // axis-aligned box around its corners.
        if (t == null) return new Rect();
        var corners = new Vector3[4];
        t.GetWorldCorners(corners);
        var lo = new Vector2(float.MaxValue, float.MaxValue);
        var hi = new Vector2(float.MinValue, float.MinValue);
        foreach (var c in corners) {
            var l = (Vector2)space.InverseTransformPoint(c);
            lo = Vector2.Min(lo, l); hi = Vector2.Max(hi, l);
        }
        return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
    }

    private static Rect Union(IEnumerable<Rect> rects) {
        var list = rects.ToList();
        if (list.Count == 0) return new Rect();
        return Rect.MinMaxRect(list.Min(r => r.xMin), list.Min(r => r.yMin), list.Max(r => r.xMax), list.Max(r => r.yMax));
    }

    /// <summary>
    /// slack widens the outer rect on every side; with slack 2, an inner edge up to 2 units outside
    /// still counts as contained.
    /// </summary>
    private static bool Contains(Rect outer, Rect inner, float slack)
        => inner.xMin >= outer.xMin - slack && inner.xMax <= outer.xMax + slack
           && inner.yMin >= outer.yMin - slack && inner.yMax <= outer.yMax + slack;
}
