/*
 * Builds and runs the character sheet overlay on the Jotunn custom GUI canvas. Unconfirmed
 * characters get a two-step creation page, and confirmed ones get Summary, Spells and Learn pages.
 * Open builds the panel once through EnsurePanel, blocks game input and calls Rebuild, which
 * throws away the current page under _viewRoot and builds it again from scratch. Button callbacks
 * mostly change static state and set _dirty, so the next Tick rebuilds. Tick also releases the
 * input block two frames after Close, follows canvas resizes, closes on Escape or gamepad B, and
 * refreshes the rest line every half second. The creation draft stays in static fields until
 * ConfirmCreate hands it to CharacterApi, and PickSel is shared by creation step 2 and the Learn
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TenthWorld.Core;
using TenthWorld.Features;
using TenthWorld.Rules;
using TenthWorld.Spells;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TenthWorld.UI
{
    // Code-built character sheet. One canvas, four pages:
    //   Creation  — race + class + ability scores (+ the tabs are hidden)
    //   Summary   — level, XP bar, ability scores, features
    //   Spells    — the spell bar + the known list
    //   Picks     — cantrips/spells you may add RIGHT NOW, never more than you can learn
    internal static class CharacterSheet
    {
        /// <summary>
        /// _overlay is the dimmed full-canvas root and _panel is the wood panel inside it. _body is
        /// the content area below the title row, and _viewRoot is the current page, which Rebuild
        /// replaces on every rebuild.
        /// </summary>
        private static RectTransform _overlay, _panel, _body, _viewRoot;
        private static Text _title;
        private static Button _tabSummary, _tabSpells, _tabLearn;
        private static GameObject _tabsRoot;
        /// <summary>
        /// _open tracks whether the sheet is shown, and _dirty asks for a Rebuild on the next Tick.
        /// _blocking records that GUIManager.BlockInput(true) was called here and the matching
        /// release is still owed.
        /// </summary>
        private static bool _open, _dirty, _blocking;
        /// <summary>
        /// The canvas size the panel was last sized for. Tick compares the live canvas against it
        /// to notice resolution changes.
        /// </summary>
        private static Vector2 _canvasSize = new Vector2(1920, 1080);

        /// <summary>
        /// The page to show. It survives Close and Open, so a confirmed character reopens on the
        /// last page they used.
        /// </summary>
        private static SheetView _view = SheetView.Summary;
        /// <summary>
        /// The frame on which Tick may release the input block after a Close. A value of -1 means
        /// no release is pending.
        /// </summary>
        private static int _unblockFrame = -1;
        /// <summary>
        /// Adds up Tick's dt and is reset each time it reaches 0.5 seconds, which drives
        /// UpdateDynamic.
        /// </summary>
        private static float _slowTimer;
        /// <summary>
        /// The scrolling lists built by the current page. SaveScroll reads them before Rebuild
        /// clears them, and FinishLists walks them once the page is filled.
        /// </summary>
        private static readonly List<UiList> Lists = new List<UiList>();
        /// <summary>
        /// Normalized vertical scroll position per list key, so rebuilding a page keeps each list
        /// where it was. Destroy keeps it and ResetDraft clears it.
        /// </summary>
        private static readonly Dictionary<string, float> ScrollMemory = new Dictionary<string, float>();

        // ---------- character creation draft ----------
        private static RaceId _dRace = RaceId.None;
        /// <summary>
        /// Default horn style for a Tiefling draft. The creator's HornStyle replaces it when that
        /// race was set there.
        /// </summary>
        private static TieflingHorns _dHorns = TieflingHorns.Pointed;
        private static ClassId _dClass = ClassId.None;
        /// <summary>
        /// Draft base scores indexed by (int)Stat. Every routine here touches exactly four of them,
        /// and 8 is the value ResetDraft and the Reset button restore.
        /// </summary>
        private static readonly int[] DStats = new[] { 8, 8, 8, 8 };
        /// <summary>
        /// Draft choice values keyed by the keys from CharacterApi.ChoiceKeysFor. The "invocations"
        /// key is never stored here; it lives in _dInv1 and _dInv2.
        /// </summary>
        private static readonly Dictionary<string, string> DChoices = new Dictionary<string, string>();
        private static string _dInv1, _dInv2;  // the two eldritch invocations
        /// <summary>
        /// Red footer line on the build column, shown instead of HintText. Most draft edits set it
        /// back to null.
        /// </summary>
        private static string _dError;
        private static int _dStep;              // 0 = pick race/class/scores, 1 = pick spells

        // Spell selection, used by the Picks tab AND by creation step 2: click a spell to
        // choose it (toggle). The count caps it at how many may be taken.
        private static readonly HashSet<string> PickSel = new HashSet<string>();
        private static string _pickMsg; // non-null = an error line instead of the status

        // ---------- spells page ----------
        private static Text _restText;
        /// <summary>
        /// Index into rec.SpellBar, kept in 0..7. BuildSpells clamps it, slot clicks set it, and
        /// AssignSpell moves it on to the next empty slot.
        /// </summary>
        private static int _selSlot;            // spell bar slot being assigned

        /// <summary>
        /// Needs both the flag and the overlay. Destroyed Unity objects compare equal to null, so a
        /// destroyed overlay also reads as not open.
        /// </summary>
        internal static bool IsOpen { get { return _open && _overlay != null; } }

        /// <summary>
        /// Returns false when there is no local character record or player, or when the panel can't
        /// be built. Otherwise it shows the overlay and rebuilds at once instead of waiting for
        /// Tick.
        /// </summary>
        internal static bool Open()
        {
            if (IsOpen) return true;
            if (CharacterApi.Local == null || Player.m_localPlayer == null) return false;
            if (!EnsurePanel()) return false;
            _open = true;
            _overlay.gameObject.SetActive(true);
            // The _blocking guard keeps BlockInput(true) from stacking when the sheet is reopened
            // before Tick's delayed release has run.
            if (!_blocking) { GUIManager.BlockInput(true); _blocking = true; }
            // Cancels any pending release from a recent Close, so Tick can't unblock input while
            // the sheet is open again.
            _unblockFrame = -1;
            // An unconfirmed character always lands on Creation. A confirmed one never does: a
            // leftover Creation view falls back to Summary, and any other page is kept.
            _view = !CharacterApi.Local.Confirmed ? SheetView.Creation : (_view == SheetView.Creation ? SheetView.Summary : _view);
            // The size is set before Rebuild so the page lays out against the current canvas.
            // _dirty is cleared because this Rebuild already covers any pending request.
            ApplySize();
            _dirty = false;
            Rebuild();
            return true;
        }

        internal static void Close()
        {
            // Close only hides the overlay and keeps the panel for the next Open. The input block
            // is released later by Tick, not here.
            if (!_open) return;
            _open = false;
            if (_overlay != null) _overlay.gameObject.SetActive(false);
            // Input stays blocked for two more frames. Tick releases it once Time.frameCount
            // reaches this value, unless Open cancels it first.
            _unblockFrame = Time.frameCount + 2;
            UiTip.HideAll();
        }

        internal static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        internal static void Destroy()
        {
            // Tears the panel down completely; EnsurePanel calls it before building and again when
            // building fails. Unlike Close, it releases the input block at once and swallows any
            // exception from that call.
            _open = false;
            if (_overlay != null) UnityEngine.Object.Destroy(_overlay.gameObject);
            // These fields are nulled so IsOpen, EnsurePanel and Rebuild all see the panel as
            // gone.
            _overlay = null; _panel = null; _body = null; _viewRoot = null;
            _title = null; _tabSummary = null; _tabSpells = null; _tabLearn = null; _tabsRoot = null;
            UiTip.Reset();
            // Lists is emptied but ScrollMemory is kept, so a newly built panel still reopens its
            // lists at their old positions.
            Lists.Clear();
            if (_blocking)
            {
                _blocking = false;
                try { GUIManager.BlockInput(false); } catch { }
            }
            _unblockFrame = -1;
            _restText = null;
        }

        internal static void ResetDraft()
        {
            // Clears the whole creation draft, the spell selection, the pick message and the
            // scroll memory. ConfirmCreate calls it after a successful creation.
            _dRace = RaceId.None; _dClass = ClassId.None; _dHorns = TieflingHorns.Pointed;
            for (int i = 0; i < 4; i++) DStats[i] = 8;
            DChoices.Clear(); _dInv2 = null; _dInv1 = null; _dError = null; _dStep = 0;
            PickSel.Clear();
            _pickMsg = null;
            ScrollMemory.Clear();
        }

        /// <summary>
        /// Lets other code ask for a rebuild. It takes effect on the next Tick, and only while the
        /// sheet is open.
        /// </summary>
        internal static void MarkDirty() { _dirty = true; }

        // ------------------------------------------------------------------ update

        internal static void Tick(float dt)
        {
            // The whole update runs inside one try, so an exception is logged once and closes the
            // sheet instead of being thrown again on every call.
            try
            {
                // A pending input release is handled even while closed, which is why this check
                // comes before the !_open early return.
                if (!_open && _blocking && _unblockFrame >= 0 && Time.frameCount >= _unblockFrame)
                {
                    _blocking = false; _unblockFrame = -1;
                    GUIManager.BlockInput(false);
                }
                if (!_open) return;
                // If the overlay object has vanished while still flagged open, the sheet is marked
                // closed and a release is scheduled, just as Close does.
                if (_overlay == null) { _open = false; _unblockFrame = Time.frameCount + 2; return; }

                Player p = Player.m_localPlayer;
                // A missing or dead player, or a missing record, closes the sheet.
                if (p == null || CharacterApi.Local == null || p.IsDead()) { Close(); return; }
                // Escape or gamepad B closes the sheet, except while UiInput reports a text UI
                // open.
                if (!UiInput.TextUiOpen() && (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB")))
                {
                    Close();
                    return;
                }

                GameObject cg = GUIManager.CustomGUIFront;
                if (cg != null)
                {
                    RectTransform crt = cg.transform as RectTransform;
                    if (crt != null)
                    {
                        Vector2 sz = crt.rect.size;
                        // A 1-unit tolerance ignores tiny float differences. A real change, such
                        // as 1920x1080 to 2560x1440, resizes the panel and forces a rebuild.
                        if (Mathf.Abs(sz.x - _canvasSize.x) > 1f || Mathf.Abs(sz.y - _canvasSize.y) > 1f)
                        {
                            ApplySize();
                            _dirty = true;
                        }
                    }
                }

                if (_dirty)
                {
                    // _dirty is cleared before Rebuild, so a callback that sets it again during
                    // the rebuild gets one more rebuild on the next Tick.
                    _dirty = false;
                    Rebuild();
                }

                UiTip.Tick();

                // The rest line is refreshed every 0.5 seconds without a full rebuild, since
                // UpdateDynamic only rewrites _restText.
                _slowTimer += dt;
                if (_slowTimer >= 0.5f)
                {
                    _slowTimer = 0f;
                    UpdateDynamic();
                }
            }
            catch (Exception ex)
            {
                TWLog.Error("[UI] sheet tick failed: " + ex);
                Close();
            }
        }

        // ----------------------------------------------------------- chrome

        private static bool EnsurePanel()
        {
            // An existing panel is reused across Close and Open.
            if (_overlay != null && _panel != null) return true;
            GameObject cg = GUIManager.CustomGUIFront;
            if (cg == null) return false;
            try
            {
                // Destroy runs first so any leftover overlay is removed and every field starts out
                // null before the new one is built.
                Destroy();

                _overlay = UiKit.NewRect("TW_Sheet", cg.transform);
                UiKit.Stretch(_overlay, 0f, 0f, 0f, 0f);
                // The semi-transparent black image covers the whole canvas. With raycastTarget on,
                // it catches clicks outside the wood panel so they don't reach the UI behind it.
                Image dim = _overlay.gameObject.AddComponent<Image>();
                dim.color = new Color(0f, 0f, 0f, 0.45f);
                dim.raycastTarget = true;

                // The wood panel is centred at 1200x800, but ApplySize overrides that size right
                // after building.
                GameObject pg = GUIManager.Instance.CreateWoodpanel(_overlay, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, 1200, 800, false);
                pg.name = "TW_SheetPanel";
                _panel = (RectTransform)pg.transform;

                _title = UiKit.NewText(_panel, "Title", "", 28, P.Orange, TextAnchor.MiddleLeft, true, false);
                UiKit.Pin(_title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), 40f, -22f, 640f, 44f);

                Button closeBtn = UiKit.NewButton(_panel, "X", 20, Close);
                UiKit.Pin(closeBtn.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), -38f, -26f, 38f, 38f);

                // The tabs run right to left from the top-right corner, each 130 wide and 138
                // apart (8-unit gaps). Spells ends 88 units left of the corner, clear of the
                // 38-wide close button at -38.
                _tabsRoot = UiKit.NewRect("Tabs", _panel).gameObject;
                _tabSpells = UiKit.NewButton(_tabsRoot.transform, "Spells", 18, delegate { SwitchView(SheetView.Spells); });
                UiKit.Pin(_tabSpells.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), -88f, -26f, 130f, 38f);
                _tabSummary = UiKit.NewButton(_tabsRoot.transform, "Summary", 18, delegate { SwitchView(SheetView.Summary); });
                UiKit.Pin(_tabSummary.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), -226f, -26f, 130f, 38f);
                _tabLearn = UiKit.NewButton(_tabsRoot.transform, "Learn", 18, delegate { SwitchView(SheetView.Picks); });
                UiKit.Pin(_tabLearn.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), -364f, -26f, 130f, 38f);
                // The tabs root is stretched over the whole panel, so the tabs' corner offsets
                // match the panel's corners.
                UiKit.Stretch(_tabsRoot.transform as RectTransform, 0f, 0f, 0f, 0f);

                _body = UiKit.NewRect("Body", _panel);
                // The body insets are left 38, bottom 30, right 38, top 80. This leaves the top
                // for the title and tabs and the bottom for the credits line.
                UiKit.Stretch(_body, 38f, 30f, 38f, 80f);

                Text credits = UiKit.NewText(_panel, "Credits",
                    "Credits: tw_credits  |  SRD 5.1 / 5.2.1  CC-BY-4.0", 12, P.Gray, TextAnchor.MiddleCenter, false, false);
                UiKit.Pin(credits.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 7f, 560f, 20f);

                UiTip.Attach(_overlay);
                return true;
            }
            catch (Exception ex)
            {
                // On any build error the half-built panel is destroyed and false goes back to
                // Open, which then stays closed.
                TWLog.Error("[UI] could not build the character sheet panel: " + ex);
                Destroy();
                return false;
            }
        }

        private static void ApplySize()
        {
            // The panel is at most 1220x810 and leaves 30 units on each side of smaller canvases.
            // For example, a 1280x720 canvas gives min(1220, 1220) by min(810, 660), which is
            // 1220x660.
            if (_panel == null) return;
            Vector2 canvas = new Vector2(1920f, 1080f);
            GameObject cg = GUIManager.CustomGUIFront;
            if (cg != null)
            {
                RectTransform crt = cg.transform as RectTransform;
                // A canvas rect of 200 or less in either direction is treated as not yet laid out,
                // and the 1920x1080 default is used.
                if (crt != null && crt.rect.width > 200f && crt.rect.height > 200f) canvas = crt.rect.size;
            }
            _canvasSize = canvas;
            float w = Mathf.Min(1220f, canvas.x - 60f);
            float h = Mathf.Min(810f, canvas.y - 60f);
            _panel.sizeDelta = new Vector2(w, h);
            _panel.anchoredPosition = Vector2.zero;
        }

        private static void SwitchView(SheetView v)
        {
            // Page switches are ignored until the character is confirmed, which also keeps the tab
            // and Learn buttons inert during creation.
            CharacterRecord rec = CharacterApi.Local;
            if (rec == null || !rec.Confirmed) return;
            // Entering Learn from another page starts with an empty selection and no error
            // message. A switch from Learn to Learn keeps both.
            if (v == SheetView.Picks && _view != SheetView.Picks) { PickSel.Clear(); _pickMsg = null; }
            _view = v;
            UiTip.HideAll();
            _dirty = true;
        }

        private static void SaveScroll()
        {
            // Stores each list's position under its key. NaN readings are skipped so they never
            // overwrite a stored value.
            foreach (UiList list in Lists)
            {
                if (list == null || list.Scroll == null) continue;
                float v = list.Scroll.verticalNormalizedPosition;
                if (!float.IsNaN(v)) ScrollMemory[list.Key] = v;
            }
        }

        private static void Rebuild()
        {
            // Rebuild only runs while open with a built panel. Without a local character record it
            // closes the sheet instead.
            if (!_open || _panel == null || _body == null) return;
            CharacterRecord rec = CharacterApi.Local;
            if (rec == null) { Close(); return; }
            // Settles the page first. An unconfirmed character is forced onto Creation and its
            // spell step is rechecked. A confirmed one is moved off Creation.
            if (!rec.Confirmed)
            {
                _view = SheetView.Creation;
                ValidateDraftStep();
            }
            else if (_view == SheetView.Creation) _view = SheetView.Summary;
            // Leaves the Learn page once nothing can be spent, for example right after the last
            // pick was learned.
            if (_view == SheetView.Picks && SpendableTotal(rec) <= 0) _view = SheetView.Summary;

            UiTip.HideAll();
            // Positions are saved before Lists is cleared. FinishLists puts them back onto the new
            // lists with the same keys.
            SaveScroll();
            Lists.Clear();
            _restText = null;

            // Object.Destroy only takes effect at the end of the frame. Deactivating first hides
            // the old page at once so it never overlaps the new one.
            if (_viewRoot != null) { _viewRoot.gameObject.SetActive(false); UnityEngine.Object.Destroy(_viewRoot.gameObject); }
            _viewRoot = UiKit.NewRect("View_" + _view, _body);
            UiKit.Stretch(_viewRoot, 0f, 0f, 0f, 0f);

            // The header is set outside the try, so a page that fails to build still shows the
            // right title and tabs above the error text.
            UpdateHeader(rec);
            try
            {
                switch (_view)
                {
                    case SheetView.Creation: BuildCreation(_viewRoot, rec); break;
                    case SheetView.Summary: BuildSummary(_viewRoot, rec); break;
                    case SheetView.Picks: BuildPicks(_viewRoot, rec); break;
                    // The default branch covers SheetView.Spells.
                    default: BuildSpells(_viewRoot, rec); break;
                }
            }
            catch (Exception ex)
            {
                TWLog.Error("[UI] building the " + _view + " view failed: " + ex);
                Text boom = UiKit.NewText(_viewRoot, "Error", "Something went wrong building this page. Check the BepInEx log.", 18, P.Red, TextAnchor.UpperLeft, true, true);
                UiKit.Stretch(boom.rectTransform, 10f, 10f, 10f, 10f);
            }
        }

        private static void UpdateHeader(CharacterRecord rec)
        {
            // During creation the tabs are hidden and the title names the current step.
            bool confirmed = rec.Confirmed;
            _tabsRoot.SetActive(confirmed);
            if (confirmed)
            {
                RaceDef rd = CharacterApi.GetRaceDef(rec.Race);
                ClassDef cd = CharacterApi.GetClassDef(rec.Class);
                _title.text = "Level " + rec.Level + " " + (rd != null ? rd.Name : "?") + " " + (cd != null ? cd.Name : "?");
                UiKit.SetButtonLabel(_tabSummary, _view == SheetView.Summary ? P.Rich("Summary", P.Yellow) : "Summary");
                UiKit.SetButtonLabel(_tabSpells, _view == SheetView.Spells ? P.Rich("Spells", P.Yellow) : "Spells");
                // The Learn tab shows while picks can be spent or while it is the current page.
                // Its count is yellow on the Learn page and green elsewhere, for example "Learn
                // (2)".
                int spendable = SpendableTotal(rec);
                bool learnAvailable = spendable > 0 || _view == SheetView.Picks;
                UiKit.SetActive(_tabLearn, learnAvailable);
                if (learnAvailable) UiKit.SetButtonLabel(_tabLearn, _view == SheetView.Picks
                    ? P.Rich("Learn (" + spendable + ")", P.Yellow) : P.Rich("Learn (" + spendable + ")", P.Green));
            }
            else _title.text = _dStep == 1 ? "Create your character: choose your spells" : "Create your character";
        }

        private static UiList Column(RectTransform view, string key, float x0, float x1, string title, float padBottom = 0f)
        {
            // Makes a column covering x0 to x1 of the view's width, inset 3 units on each side.
            RectTransform col = UiKit.NewRect("Col_" + key, view);
            UiKit.Frac(col, x0, 0f, x1, 1f, 3f, 0f, 3f, 0f);
            float headH = 0f;
            // A title takes 32 units at the top of the column. With a null or empty title the list
            // reaches the top.
            if (!string.IsNullOrEmpty(title))
            {
                Text head = UiKit.NewText(col, "Title", title, 21, P.Orange, TextAnchor.MiddleLeft, true, false);
                UiKit.Pin(head.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), 4f, 0f, 400f, 28f);
                headH = 32f;
            }
            UiList list = UiList.Create(col, key, 8, 6f);
            // padBottom leaves room at the bottom for a footer the caller adds.
            UiKit.Stretch(list.Root, 0f, padBottom, 0f, headH);
            // Registering the list here is what lets FinishLists and SaveScroll find it.
            Lists.Add(list);
            return list;
        }

        private static void FinishLists()
        {
            // Call this after every list on the page is filled. Each list gets its saved scroll
            // position, and a list with none gets 1, which is the top for a normalized vertical
            // position.
            foreach (UiList list in Lists)
            {
                float f;
                if (!ScrollMemory.TryGetValue(list.Key, out f)) f = 1f;
                list.Finish(f);
            }
        }

        // ============================================================ page: creation

        private static string StatBonusText(RaceDef rd)
        {
            // Builds one part per non-zero racial bonus, in stat order, joined by two spaces. The
            // result is empty when the race has no bonuses.
            List<string> parts = new List<string>();
            for (int i = 0; i < 4; i++) if (rd.StatBonus[i] != 0) parts.Add(UiText.Signed(rd.StatBonus[i]) + " " + UiText.StatName((Stat)i));
            return parts.Count == 0 ? "" : string.Join("  ", parts.ToArray());
        }

        private static string TraitText(string[] ids)
        {
            // Turns trait ids into feature names joined by commas. Null or empty input gives "".
            if (ids == null || ids.Length == 0) return "";
            return string.Join(", ", ids.Select(UiText.FeatureName).ToArray());
        }

        private static void BuildCreation(RectTransform view, CharacterRecord rec)
        {
            // Makes sure every choice key for the current draft race and class has a legal value
            // before any row displays it.
            EnsureChoiceDefaults();

            if (_dStep == 1)
            {
                // The first spell step is part of creating the character (unless the
                // chosen class has nothing to pick at level 1). Later spells go through
                // the Learn tab.
                CharacterRecord draft = DraftRecord();
                // Step 2 works on a level-1 record built from the draft, with its caps already
                // limited to what is on offer.
                int capC, capS;
                DraftCaps(draft, out capC, out capS);
                BuildDraftSpellStep(view, draft, capC, capS);
                return;
            }

            // When the race was already chosen in the real character creator, that's the
            // race — the ingame creator has no business overriding it. The class is still
            // free to pick here.
            RaceId creatorRace = rec != null ? rec.Race : RaceId.None;
            if (creatorRace != RaceId.None)
            {
                _dRace = creatorRace;
                if (rec.HornStyle != TieflingHorns.None) _dHorns = rec.HornStyle;
            }

            UiList raceList = Column(view, "create.race", 0f, 0.30f,
                creatorRace != RaceId.None ? "1. Race (chosen in the creator)" : "1. Pick a race");
            UiList classList = Column(view, "create.class", 0.30f, 0.62f, "2. Pick a class");

            // Races are listed in enum order. When the race is locked, only that race is shown.
            foreach (RaceDef rd in CharacterApi.AllRaces.OrderBy(delegate(RaceDef r) { return (int)r.Id; })
                .Where(delegate(RaceDef r) { return creatorRace == RaceId.None || r.Id == creatorRace; }))
            {
                RaceDef rdLocal = rd;
                // A locked race gets a null click handler. The (Action) cast gives the conditional
                // a type, since null and an anonymous method have none on their own.
                HoverEntry e = raceList.AddEntry(70f, 10, creatorRace != RaceId.None ? null : (Action)delegate
                {
                    _dRace = rdLocal.Id;
                    _dError = null;
                    _dirty = true;
                }, null);
                e.SetSelected(_dRace == rd.Id);

                RectTransform head = UiKit.NewRect("Head", e.transform);
                UiKit.Elem(head.gameObject, 24f, 24f, -1f, -1f, false);
                Text nm = UiKit.NewText(head, "Name", rd.Name, 19, P.Orange, TextAnchor.MiddleLeft, true, false);
                UiKit.Frac(nm.rectTransform, 0f, 0f, 0.5f, 1f, 0f, 0f, 0f, 0f);
                Text bonus = UiKit.NewText(head, "Bonus", StatBonusText(rd), 15, P.Green, TextAnchor.MiddleRight, true, false);
                UiKit.Frac(bonus.rectTransform, 0.4f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);

                UiKit.NewText(e.transform, "Summary", rd.Summary, 14, P.Beige, TextAnchor.UpperLeft, true, true);
                string traits = TraitText(rd.TraitIds);
                if (traits.Length > 0) UiKit.NewText(e.transform, "Traits", traits, 13, P.Gray, TextAnchor.UpperLeft, true, true);

                // Show the skills this race starts with before the player commits to the race.
                string racialSkills = SkillData.Describe(SkillData.RaceSkills(rd.Id)
                    .ToDictionary(delegate(KeyValuePair<Skills.SkillType, int> kv) { return kv.Key; },
                        delegate(KeyValuePair<Skills.SkillType, int> kv) { return kv.Value; }));
                if (racialSkills.Length > 0) UiKit.NewText(e.transform, "Skills", "Starting skills: " + racialSkills, 13, P.Blue, TextAnchor.UpperLeft, true, true);

                // Tiefling horn style. Only changeable here when the race wasn't already
                // chosen in the real creator.
                if (rd.Id == RaceId.Tiefling && _dRace == RaceId.Tiefling)
                {
                    string hornText = "Horns: " + (_dHorns == TieflingHorns.Curled ? "Curled" : "Pointed");
                    if (creatorRace != RaceId.None)
                    {
                        UiKit.NewText(e.transform, "Horns", hornText + " (chosen in the creator)", 14, P.Beige, TextAnchor.UpperLeft, true, true);
                    }
                    else
                    {
                        Button hb = UiKit.NewButton(e.transform, hornText + "  (click to change)", 15, delegate
                        {
                            // Moves to the next style; RaceCreatorRules.StepHorns decides the
                            // order.
                            _dHorns = RaceCreatorRules.StepHorns(_dHorns);
                            _dirty = true;
                        });
                        UiKit.Elem(hb.gameObject, 28f, 28f, -1f, -1f, false);
                    }
                }
            }

            // Classes are listed alphabetically by name.
            foreach (ClassDef cd in CharacterApi.AllClasses.OrderBy(delegate(ClassDef c) { return c.Name; }))
            {
                ClassDef cdLocal = cd;
                HoverEntry e = classList.AddEntry(70f, 66, delegate
                {
                    // Picking a different class clears the spell selection and returns to step 1.
                    // Clicking the class that is already chosen keeps both.
                    if (_dClass != cdLocal.Id) { _dClass = cdLocal.Id; PickSel.Clear(); _dStep = 0; }
                    _dError = null;
                    _dirty = true;
                }, null);
                e.SetSelected(_dClass == cd.Id);

                Image ic = UiKit.NewImage(e.transform, "Icon", Color.white, null, false);
                ic.preserveAspect = true;
                UiKit.Elem(ic.gameObject, -1f, -1f, -1f, -1f, true);
                UiKit.Pin(ic.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), 10f, -9f, 46f, 46f);
                // Uses the class icon or the placeholder. The Image is hidden when neither exists.
                Sprite classIcon = IconLibrary.ForClass(cd.Id) ?? IconLibrary.Placeholder;
                ic.sprite = classIcon;
                ic.enabled = classIcon != null;

                Text nm = UiKit.NewText(e.transform, "Name", cd.Name, 19, P.Orange, TextAnchor.MiddleLeft, true, false);
                UiKit.Elem(nm.gameObject, 24f, 24f, -1f, -1f, false);
                UiKit.NewText(e.transform, "Meta", CoreUtil.HpPerLevelText(cd, false) + " HP per level  |  " + UiText.CasterName(cd.Caster)
                    + "  |  " + UiText.ArmorText(cd.Armor), 13, P.Gray, TextAnchor.UpperLeft, true, true);
                UiKit.NewText(e.transform, "Summary", cd.Summary, 14, P.Beige, TextAnchor.UpperLeft, true, true);

                // The blue spell-pick line only appears for classes that pick spells.
                if (SpellPickData.HasPicks(cd.Id))
                    UiKit.NewText(e.transform, "Picks", SpellPickData.Describe(cd.Id), 13, P.Blue, TextAnchor.UpperLeft, true, true);
            }

            BuildBuildColumn(view);
            FinishLists();
        }

        private static void EnsureChoiceDefaults()
        {
            // For each choice key of the draft, keeps the current value while it is allowed.
            // Otherwise it stores the default, or the first allowed value when there is no
            // default.
            foreach (string key in CharacterApi.ChoiceKeysFor(_dClass, _dRace, true))
            {
                // Invocations need two different values. The default string is split on commas, so
                // "a,b" gives a for the first and b for the second.
                if (key == "invocations")
                {
                    string[] def = ClassData.ChoiceDefaults[key].Split(',');
                    string[] opts = ClassData.ChoiceOptions[key];
                    if (string.IsNullOrEmpty(_dInv1) || Array.IndexOf(opts, _dInv1) < 0) _dInv1 = def[0];
                    // The second invocation is reset when it is empty, not an option, or equal to
                    // the first. Its replacement is the second default unless that equals the
                    // first, in which case it is the first option that differs.
                    if (string.IsNullOrEmpty(_dInv2) || Array.IndexOf(opts, _dInv2) < 0 || _dInv2 == _dInv1)
                        _dInv2 = def.Length > 1 && def[1] != _dInv1 ? def[1] : opts.First(delegate(string o) { return o != _dInv1; });
                    continue;
                }
                string cur;
                if (!DChoices.TryGetValue(key, out cur) || Array.IndexOf(ClassData.AllowedValues(key), cur) < 0)
                {
                    string dv;
                    // FirstOrDefault stores null when a key has no allowed values and no default.
                    DChoices[key] = ClassData.ChoiceDefaults.TryGetValue(key, out dv) ? dv : ClassData.AllowedValues(key).FirstOrDefault();
                }
            }
        }

        private static void BuildBuildColumn(RectTransform view)
        {
            // Third creation column, covering the right 38% of the view.
            RectTransform col = UiKit.NewRect("Col_build", view);
            UiKit.Frac(col, 0.62f, 0f, 1f, 1f, 3f, 0f, 0f, 0f);
            Text t = UiKit.NewText(col, "Title", "3. Ability scores", 21, P.Orange, TextAnchor.MiddleLeft, true, false);
            UiKit.Pin(t.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), 4f, 0f, 400f, 28f);
            UiList list = UiList.Create(col, "create.build", 8, 6f);
            // The list sits between the 32-unit title and a 112-unit band at the bottom that holds
            // the 106-unit footer.
            UiKit.Stretch(list.Root, 0f, 112f, 0f, 32f);
            Lists.Add(list);

            RaceDef rd = CharacterApi.GetRaceDef(_dRace);
            ClassDef cd = CharacterApi.GetClassDef(_dClass);

            int budget = CharacterApi.PointBuyBudget;
            int spent = CharacterApi.PointBuySpent(DStats);
            // The points line is green only when the budget is spent exactly and yellow otherwise.
            // The range shown is for base scores, before racial bonuses.
            int left = budget - spent;
            string pointsText = "Points left: " + left + " / " + budget;
            list.AddText(P.Rich(pointsText, left == 0 ? P.Green : P.Yellow) + "  (scores " + RulesParams.PointBuyMin + " to " + RulesParams.PointBuyMax + " before racial bonuses)",
                16, P.Beige, TextAnchor.UpperLeft);

            // Adds one row per stat index 0 to 3, each with its racial bonus added in.
            for (int i = 0; i < 4; i++) AddStatRow(list, (Stat)i, rd);

            // Suggested and Reset split the row in half. Reset puts every base score back to 8.
            RectTransform quick = list.AddRow(40f);
            Button suggested = UiKit.NewButton(quick, "Suggested", 16, ApplySuggested);
            UiKit.Frac(suggested.transform as RectTransform, 0f, 0.08f, 0.48f, 0.92f, 0f, 0f, 0f, 0f);
            Button reset = UiKit.NewButton(quick, "Reset", 16, delegate
            {
                for (int i = 0; i < 4; i++) DStats[i] = 8;
                _dirty = true;
            });
            UiKit.Frac(reset.transform as RectTransform, 0.52f, 0.08f, 1f, 0.92f, 0f, 0f, 0f, 0f);

            List<string> keys = CharacterApi.ChoiceKeysFor(_dClass, _dRace, true);
            if (keys.Count > 0)
            {
                list.AddSpace(4f);
                list.AddHeader("Choices");
                list.AddText("Click to cycle, right-click to go back.", 13, P.Gray, TextAnchor.UpperLeft);
                foreach (string key in keys)
                {
                    // Invocations get two rows, and each row's cycling skips the value held by the
                    // other so they never match.
                    if (key == "invocations")
                    {
                        AddCycleRow(list, "Invocation 1", delegate { return _dInv1; }, delegate(int dir) { _dInv1 = CycleInvocation(_dInv1, _dInv2, dir); });
                        AddCycleRow(list, "Invocation 2", delegate { return _dInv2; }, delegate(int dir) { _dInv2 = CycleInvocation(_dInv2, _dInv1, dir); });
                        continue;
                    }
                    string keyLocal = key;
                    // Each value is read through a closure when the row is built. Clicks change
                    // DChoices and set _dirty, so the rebuilt row shows the new value.
                    AddCycleRow(list, UiText.Pretty(key), delegate { string v; return DChoices.TryGetValue(keyLocal, out v) ? v : ""; },
                        delegate(int dir) { Cycle(keyLocal, dir); });
                    // An explanation of the current value follows its row, when FeatureText has
                    // one.
                    string dummy; string info = FeatureText.ChoiceText(key, DChoices.TryGetValue(key, out dummy) ? dummy : null);
                    if (!string.IsNullOrEmpty(info)) list.AddText(info, 14, P.Beige, TextAnchor.UpperLeft);
                }
            }

            // Hit points, primary stats, starting skills and spells only appear once both race and
            // class are chosen.
            if (rd != null && cd != null)
            {
                list.AddSpace(4f);
                list.AddText("Hit points per level: " + CoreUtil.HpPerLevelText(cd, true) + ". Primary stats: "
                    + string.Join(", ", cd.PrimaryStats.Select(delegate(Stat s) { return UiText.StatName(s); }).ToArray())
                    + ". " + UiText.CasterName(cd.Caster) + ".", 14, P.Gray, TextAnchor.UpperLeft);

                list.AddSpace(4f);
                list.AddHeader("Starting skills");
                string starting = SkillData.Describe(SkillData.StartingLevels(_dRace, _dClass));
                list.AddText(starting.Length > 0 ? starting : "None.", 14, P.Beige, TextAnchor.UpperLeft);
                Skills.SkillType[] coreSkills = SkillData.CoreSkills(_dClass);
                if (coreSkills.Length > 0)
                {
                    list.AddText("Core skills of the class (+" + SkillData.ClassCoreStart + " each, trained x"
                        + SkillData.ClassCoreXpMultiplier.ToString("0.#") + " faster): "
                        + string.Join(", ", coreSkills.Select(delegate(Skills.SkillType s) { return SkillData.DisplayName(s); }).ToArray()) + ".", 13, P.Gray, TextAnchor.UpperLeft);
                }
                list.AddText("Skills are only raised to these levels, never lowered.", 13, P.Gray, TextAnchor.UpperLeft);
                // The Spells section also appears for classes that only get free spells.
                if (SpellPickData.HasPicks(_dClass) || SpellPickData.FreeSpells(_dClass).Length > 0)
                {
                    list.AddSpace(4f);
                    list.AddHeader("Spells");
                    list.AddText(SpellPickData.Describe(_dClass), 14, P.Beige, TextAnchor.UpperLeft);
                }
            }

            // The footer is anchored to the column's bottom edge and grows 106 units upward from
            // it.
            RectTransform build = UiKit.NewRect("Footer", col);
            UiKit.Frac(build, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f);
            build.pivot = new Vector2(0.5f, 0f);
            build.sizeDelta = new Vector2(0f, 106f);
            build.anchoredPosition = Vector2.zero;

            // A pending error replaces the hint and turns the line red.
            Text err = UiKit.NewText(build, "Error", _dError ?? HintText(), 15, _dError != null ? P.Red : P.Gray, TextAnchor.LowerLeft, true, true);
            UiKit.Frac(err.rectTransform, 0f, 0.42f, 1f, 1f, 4f, 2f, 4f, 0f);

            // When the draft has a spell step, the button leads to it instead of creating the
            // character. The UnityAction cast gives the two method groups in the conditional a
            // common type.
            bool needsSpells = DraftHasSpellStep();
            Button confirm = UiKit.NewButton(build, needsSpells ? "Next: choose spells" : "Create character", 20, needsSpells ? (UnityAction)GoToSpellStep : ConfirmCreate);
            UiKit.Frac(confirm.transform as RectTransform, 0f, 0f, 1f, 0.38f, 0f, 2f, 0f, 2f);
            // The button stays disabled until both a race and a class are chosen.
            confirm.interactable = _dRace != RaceId.None && _dClass != ClassId.None;
        }

        private static string HintText()
        {
            // Hint for the footer, chosen by which of race and class are still missing.
            if (_dRace == RaceId.None && _dClass == ClassId.None) return "Pick a race and a class, spend your points, then create the character.";
            if (_dRace == RaceId.None) return "Pick a race.";
            if (_dClass == ClassId.None) return "Pick a class.";
            return "Ready.";
        }

        private static void AddStatRow(UiList list, Stat s, RaceDef rd)
        {
            // Row layout from left to right: label up to 40%, minus, base value, plus, and the
            // final score from 67%.
            int i = (int)s;
            RectTransform row = list.AddRow(50f);

            Text label = UiKit.NewText(row, "Label", UiText.StatName(s) + "\n<size=11>" + UiText.StatBlurb(s) + "</size>", 19, P.Beige, TextAnchor.MiddleLeft, true, false);
            UiKit.Frac(label.rectTransform, 0f, 0f, 0.40f, 1f, 0f, 0f, 0f, 0f);

            Button minus = UiKit.NewButton(row, "-", 22, delegate { AdjustStat(i, -1); });
            UiKit.Frac(minus.transform as RectTransform, 0.41f, 0.12f, 0.49f, 0.88f, 0f, 0f, 0f, 0f);
            // Minus and plus states are worked out when the row is built. AdjustStat checks the
            // limits again on each click.
            minus.interactable = DStats[i] > RulesParams.PointBuyMin;

            Text val = UiKit.NewText(row, "Base", DStats[i].ToString(), 22, P.Yellow, TextAnchor.MiddleCenter, true, false);
            UiKit.Frac(val.rectTransform, 0.49f, 0f, 0.58f, 1f, 0f, 0f, 0f, 0f);

            Button plus = UiKit.NewButton(row, "+", 22, delegate { AdjustStat(i, 1); });
            UiKit.Frac(plus.transform as RectTransform, 0.58f, 0.12f, 0.66f, 0.88f, 0f, 0f, 0f, 0f);
            plus.interactable = CanRaise(i);

            int bonus = rd != null ? rd.StatBonus[i] : 0;
            // The result is the base plus the racial bonus, clamped by DndMath.ClampScore, with
            // its modifier. For example, base 14 with a +2 bonus shows "+2 = 16" and then the
            // modifier.
            int total = DndMath.ClampScore(DStats[i] + bonus);
            string res = (bonus != 0 ? P.Rich(UiText.Signed(bonus), P.Green) + " = " : "") + total + " (" + UiText.Signed(DndMath.Mod(total)) + ")";
            Text resText = UiKit.NewText(row, "Result", res, 17, P.Beige, TextAnchor.MiddleRight, true, false);
            UiKit.Frac(resText.rectTransform, 0.67f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);
        }

        private static bool CanRaise(int i)
        {
            // Tests one more point on a copy, so asking never changes the draft. It returns false
            // at PointBuyMax or when the higher score would cost more than the budget.
            if (DStats[i] >= RulesParams.PointBuyMax) return false;
            int[] next = (int[])DStats.Clone();
            next[i]++;
            return CharacterApi.PointBuySpent(next) <= CharacterApi.PointBuyBudget;
        }

        private static void AdjustStat(int i, int d)
        {
            // Re-checks both limits at click time, because the buttons' interactable state only
            // reflects the last rebuild.
            if (d > 0 && !CanRaise(i)) return;
            if (d < 0 && DStats[i] <= RulesParams.PointBuyMin) return;
            DStats[i] += d;
            _dError = null;
            _dirty = true;
        }

        private static void ApplySuggested()
        {
            // Primary stats first at 14/13/12/10, the rest at 8. If that costs too much,
            // start over from 8 and raise one point at a time while the budget allows.
            ClassDef cd = CharacterApi.GetClassDef(_dClass);
            // Builds an order of all four stats: the class's primary stats first, then CON, DEX,
            // STR, MAG for any not yet listed. For example, primaries [MAG, CON] give MAG, CON,
            // DEX, STR.
            List<Stat> primary = new List<Stat>();
            if (cd != null) primary.AddRange(cd.PrimaryStats);
            Stat[] fallback = new[] { Stat.CON, Stat.DEX, Stat.STR, Stat.MAG };
            foreach (Stat s in fallback) if (!primary.Contains(s)) primary.Add(s);

            int[] ladder = new[] { 14, 13, 12, 10 };
            int[] attempt = new[] { 8, 8, 8, 8 };
            // Only the first four stats in that order get the 14/13/12/10 scores, so the example
            // gives MAG 14, CON 13, DEX 12, STR 10, each capped at PointBuyMax.
            for (int i = 0; i < 4; i++) attempt[(int)primary[i]] = Math.Min(ladder[i], RulesParams.PointBuyMax);

            // The fallback works in rounds. Each pass tries +1 on every stat in order and undoes
            // any raise that breaks the budget, and it stops after a pass that changes nothing. If
            // each point cost one and five were affordable, the result would be 10, 9, 9, 9 in
            // that order.
            if (CharacterApi.PointBuySpent(attempt) > CharacterApi.PointBuyBudget)
            {
                attempt = new[] { 8, 8, 8, 8 };
                bool moved = true;
                while (moved)
                {
                    moved = false;
                    foreach (Stat s in primary)
                    {
                        int i = (int)s;
                        if (attempt[i] >= RulesParams.PointBuyMax) continue;
                        attempt[i]++;
                        if (CharacterApi.PointBuySpent(attempt) > CharacterApi.PointBuyBudget) attempt[i]--;
                        else moved = true;
                    }
                }
            }
            // The result is copied into the draft in place, because DStats is readonly and shared.
            for (int i = 0; i < 4; i++) DStats[i] = attempt[i];
            _dError = null;
            _dirty = true;
        }

        private static void AddCycleRow(UiList list, string label, Func<string> get, Action<int> cycle)
        {
            // The label takes the top 45% of the row and the button the bottom 55%. Left click
            // cycles forward, and RightClickRelay turns a right click into cycling backward.
            RectTransform row = list.AddRow(60f);
            Text l = UiKit.NewText(row, "Label", label, 15, P.Gray, TextAnchor.MiddleLeft, true, false);
            UiKit.Frac(l.rectTransform, 0f, 0.55f, 1f, 1f, 0f, 0f, 0f, 0f);
            // The button's text is read once at build time. Cycling sets _dirty so the rebuilt row
            // shows the new value.
            Button b = UiKit.NewButton(row, UiText.Pretty(get() ?? ""), 18, delegate { cycle(1); });
            UiKit.Frac(b.transform as RectTransform, 0f, 0f, 1f, 0.55f, 0f, 0f, 0f, 0f);
            RightClickRelay relay = b.gameObject.AddComponent<RightClickRelay>();
            relay.OnRight = delegate { cycle(-1); };
        }

        private static void Cycle(string key, int dir)
        {
            // Cycles with wraparound. With 3 options at index 0, stepping back gives (0 - 1 + 3) %
            // 3 = 2, the last one. A value not in the list counts as index 0.
            string[] opts = ClassData.AllowedValues(key);
            if (opts.Length == 0) return;
            string cur; DChoices.TryGetValue(key, out cur);
            int idx = Array.IndexOf(opts, cur);
            if (idx < 0) idx = 0;
            DChoices[key] = opts[(idx + dir + opts.Length) % opts.Length];
            _dError = null;
            _dirty = true;
        }

        private static string CycleInvocation(string cur, string other, int dir)
        {
            // Steps in the given direction until it reaches a value different from other, trying
            // at most opts.Length times. With [a, b, c], current a, other b and dir +1, it skips b
            // and returns c.
            string[] opts = ClassData.AllowedValues("invocations");
            if (opts.Length == 0) return cur;
            int idx = Array.IndexOf(opts, cur);
            if (idx < 0) idx = 0;
            for (int guard = 0; guard < opts.Length; guard++)
            {
                idx = (idx + dir + opts.Length) % opts.Length;
                if (opts[idx] != other) break; // never pick the same one twice
            }
            _dError = null;
            _dirty = true;
            return opts[idx];
        }

        private static void ConfirmCreate()
        {
            try
            {
                // Only keys that ChoiceKeysFor lists for the draft are sent. Invocations are
                // joined as "first,second", the same comma format the defaults use.
                Dictionary<string, string> choices = new Dictionary<string, string>();
                foreach (string key in CharacterApi.ChoiceKeysFor(_dClass, _dRace, true))
                {
                    if (key == "invocations")
                    {
                        choices[key] = _dInv1 + "," + _dInv2;
                        continue;
                    }
                    string v;
                    if (DChoices.TryGetValue(key, out v)) choices[key] = v;
                }
                // The selected spells are copied before ResetDraft clears PickSel. Without a spell
                // step nothing is carried over.
                List<string> firstPicks = DraftHasSpellStep() ? PickSel.ToList() : new List<string>();
                string err;
                // The scores are passed as a clone, so the record never shares the DStats array
                // that ResetDraft overwrites next.
                if (CharacterApi.ConfirmCreation(_dRace, _dClass, (int[])DStats.Clone(), choices, out err, _dHorns))
                {
                    _dError = null;
                    RaceDef rd = CharacterApi.GetRaceDef(_dRace);
                    ClassDef cd = CharacterApi.GetClassDef(_dClass);
                    UiApi.Toast("Welcome, " + (rd != null ? rd.Name : "") + " " + (cd != null ? cd.Name : "") + "!");
                    _view = SheetView.Summary;
                    // ResetDraft runs before SpendChosen so that SpendChosen's switch to the Learn
                    // page is not overwritten, and so its picks go to the newly confirmed record.
                    ResetDraft();
                    SpendChosen(firstPicks);
                }
                else _dError = string.IsNullOrEmpty(err) ? "Could not create the character." : err;
            }
            catch (Exception ex)
            {
                _dError = "Error: " + ex.Message;
                TWLog.Error("[UI] ConfirmCreation failed: " + ex);
            }
            // A rebuild is requested whether creation succeeded, failed or threw.
            _dirty = true;
        }

        // ------------------------------------------------------------------ spell choice

        // A record built from the creation draft's race, class and scores at level 1, so
        // what is offered is what the class gets when it's made.
        private static CharacterRecord DraftRecord()
        {
            // A fresh record on each call, with an empty known list, an 8-slot bar and no choices,
            // so nothing it gets carries back into the draft.
            return new CharacterRecord
            {
                Confirmed  = true,
                Race       = _dRace,
                Class      = _dClass,
                Level      = 1,
                BaseStats  = (int[])DStats.Clone(),
                AsiBonus   = new int[4],
                KnownSpells = new List<string>(),
                SpellBar   = new string[8],
                Choices    = new Dictionary<string, string>()
            };
        }

        // How many cantrips and spells the draft may take at level 1, capped by what is
        // actually on offer.
        private static void DraftCaps(CharacterRecord draft, out int cantrips, out int spells)
        {
            // Both counts stay 0 without a class. Otherwise each level-1 allowance is capped by
            // how many options SpellEngine actually offers. For example, 3 cantrips allowed but
            // only 2 pickable gives 2, so the exact-count check on the create button can still be
            // met.
            cantrips = 0;
            spells = 0;
            if (draft == null || draft.Class == ClassId.None) return;
            PickCount counts = SpellPickData.PicksAt(draft.Class, 1);
            cantrips = Math.Min(counts.Cantrips, SpellEngine.PickableFor(draft, true).Count());
            spells = Math.Min(counts.Spells, SpellEngine.PickableFor(draft, false).Count());
        }

        // True when the chosen race and class have something to pick at level 1. An
        // empty step would be a dead end, so it is skipped rather than offered.
        private static bool DraftHasSpellStep()
        {
            // The spell step is needed only with a race and a class chosen and at least one
            // cantrip or spell to take.
            if (_dRace == RaceId.None || _dClass == ClassId.None) return false;
            int cantrips, spells;
            DraftCaps(DraftRecord(), out cantrips, out spells);
            return cantrips + spells > 0;
        }

        // If the race or class changed and step 2 no longer has anything to choose,
        // drop back to step 1.
        private static void ValidateDraftStep()
        {
            // If a changed draft leaves step 2 with nothing to pick, creation drops back to step 1
            // and the selection is emptied.
            if (_dStep == 1 && !DraftHasSpellStep()) { _dStep = 0; PickSel.Clear(); }
        }

        private static void GoToSpellStep()
        {
            // Creates directly when the spell step turns out empty, so the button never leads to a
            // blank page.
            if (!DraftHasSpellStep()) { ConfirmCreate(); return; }
            _dStep = 1;
            _dError = null;
            _pickMsg = null;
            UiTip.HideAll();
            _dirty = true;
        }

        private static void BackToBuild()
        {
            // PickSel is kept, so going back and forth keeps the choices made so far. Changing
            // class clears them.
            _dStep = 0;
            _pickMsg = null;
            UiTip.HideAll();
            _dirty = true;
        }

        private static void BuildDraftSpellStep(RectTransform view, CharacterRecord draft, int capC, int capS)
        {
            RaceDef rd = CharacterApi.GetRaceDef(_dRace);
            ClassDef cd = CharacterApi.GetClassDef(_dClass);

            // The intro names the capped counts first, then the class's full pick description.
            string intro = "Choose your starting spells as a "
                + (rd != null ? rd.Name : "") + " " + (cd != null ? cd.Name : "") + ": "
                + SpellPickData.Describe(new PickCount(capC, capS))
                + ". Click a spell to choose it, click it again to undo. Hover a spell for its numbers. "
                + SpellPickData.Describe(_dClass);

            BuildPickColumns(view, draft, capC, capS, intro, true);

            RectTransform foot = PickFooter(view);
            Button back = UiKit.NewButton(foot, "Back", 18, BackToBuild);
            UiKit.Frac(back.transform as RectTransform, 0f, 0.10f, 0.18f, 0.90f, 0f, 0f, 0f, 0f);

            Text msg = UiKit.NewText(foot, "Msg", PickStatus(capC, capS), 16, _pickMsg != null ? P.Red : P.Beige, TextAnchor.MiddleLeft, true, true);
            UiKit.Frac(msg.rectTransform, 0.20f, 0f, 0.64f, 1f, 4f, 0f, 4f, 0f);

            // Create only works once the selection matches both caps exactly, for example 2 of 2
            // cantrips and 1 of 1 spell.
            Button create = UiKit.NewButton(foot, "Create character", 20, ConfirmCreate);
            UiKit.Frac(create.transform as RectTransform, 0.66f, 0.10f, 1f, 0.90f, 0f, 0f, 0f, 0f);
            create.interactable = SelectedCount(true) == capC && SelectedCount(false) == capS;
            FinishLists();
        }

        // Learns the spells chosen during creation on the real character. If picks are
        // still left afterwards, the sheet opens on the Learn tab.
        private static void SpendChosen(List<string> chosen)
        {
            // Learns each carried-over pick on the live character through SpellEngine.TryPick.
            // Refusals only go to the debug log and are not shown to the player.
            if (chosen == null || chosen.Count == 0) return;
            int learned = 0;
            foreach (string id in chosen)
            {
                string err;
                if (SpellEngine.TryPick(id, out err)) learned++;
                else TWLog.Debug("[UI] creation pick '" + id + "' refused: " + err);
            }
            CharacterRecord rec = CharacterApi.Local;
            // Opens the Learn page with an empty selection if picks can still be spent after the
            // creation spells are learned.
            if (rec != null && SpendableTotal(rec) > 0)
            {
                _view = SheetView.Picks;
                PickSel.Clear();
                _pickMsg = null;
            }
            TWLog.Info("[UI] creation spells learned: " + learned + " of " + chosen.Count);
        }

        // ============================================================ page: picks

        // What the player can still pick into: the allowance, capped by the slots.
        internal static int SpendableTotal(CharacterRecord rec)
        {
            // Returns 0 right away for unconfirmed records or when nothing is pending. Otherwise
            // it is SpellEngine's spendable cantrips plus spells, and an exception counts as 0 so
            // the header and Rebuild never fail on it.
            if (rec == null || !rec.Confirmed) return 0;
            if (rec.PendingCantripPicks + rec.PendingSpellPicks <= 0) return 0;
            try
            {
                int cantrips, spells;
                SpellEngine.SpendablePicks(rec, out cantrips, out spells);
                return cantrips + spells;
            }
            catch { return 0; }
        }

        private static void BuildPicks(RectTransform view, CharacterRecord rec)
        {
            int cantrips, spells;
            // Only what fits the character's slots now is offered. Any rest of the pending picks
            // is reported as saved.
            SpellEngine.SpendablePicks(rec, out cantrips, out spells);

            string intro = "You can learn " + SpellPickData.Describe(new PickCount(cantrips, spells))
                + ". Click a spell to choose it, click it again to undo, then press Learn. Hover a spell for its numbers.";
            // Unmet picks are pending minus spendable. For example, 3 pending spells with 1 that
            // fits adds a note that 2 more stay saved.
            int unmetCantrips = rec.PendingCantripPicks - cantrips;
            int unmetSpells = rec.PendingSpellPicks - spells;
            if (unmetCantrips > 0 || unmetSpells > 0)
                intro += " " + SpellPickData.Describe(new PickCount(Math.Max(0, unmetCantrips), Math.Max(0, unmetSpells)))
                    + " more stay saved: nothing else on your class list fits your spell slots yet.";

            BuildPickColumns(view, rec, cantrips, spells, intro, false);

            RectTransform foot = PickFooter(view);
            Text msg = UiKit.NewText(foot, "Msg", PickStatus(cantrips, spells), 16, _pickMsg != null ? P.Red : P.Beige, TextAnchor.MiddleLeft, true, true);
            UiKit.Frac(msg.rectTransform, 0f, 0f, 0.62f, 1f, 4f, 0f, 4f, 0f);
            // The Learn button counts every selected cantrip and spell, and it is disabled while
            // nothing is chosen.
            int chosen = SelectedCount(true) + SelectedCount(false);
            Button learn = UiKit.NewButton(foot, chosen > 0 ? "Learn selected (" + chosen + ")" : "Learn", 20, LearnSelected);
            UiKit.Frac(learn.transform as RectTransform, 0.64f, 0.10f, 1f, 0.90f, 0f, 0f, 0f, 0f);
            learn.interactable = chosen > 0;
            FinishLists();
        }

        private static void LearnSelected()
        {
            try
            {
                // Loops over a copy of the selection. Only the first refusal message is kept for
                // the footer, and the selection is emptied whether or not each pick worked.
                int learned = 0;
                string failWith = null;
                foreach (string id in PickSel.ToList())
                {
                    string err;
                    if (SpellEngine.TryPick(id, out err)) learned++;
                    else if (failWith == null) failWith = err;
                }
                PickSel.Clear();
                _pickMsg = failWith;
                // The notice only mentions spells that were actually learned.
                if (learned > 0) UiApi.Notify(learned == 1 ? "You learned a new spell." : "You learned " + learned + " new spells.");
            }
            catch (Exception ex) { TWLog.Error("[UI] learning spells failed: " + ex); }
            UiTip.HideAll();
            _dirty = true;
        }

        private static RectTransform PickFooter(RectTransform view)
        {
            // A 58-unit strip at the bottom of the view. The pick region's 64-unit bottom inset
            // keeps it clear.
            RectTransform foot = UiKit.NewRect("PickFooter", view);
            UiKit.Frac(foot, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f);
            foot.pivot = new Vector2(0.5f, 0f);
            foot.sizeDelta = new Vector2(0f, 58f);
            foot.anchoredPosition = Vector2.zero;
            return foot;
        }

        private static string PickStatus(int cap, int n)
        {
            // cap is the cantrip limit and n the spell limit, and a kind with a limit of 0 is left
            // out. For example, cap 2 and n 1 with one cantrip chosen gives "Chosen: 1 / 2
            // cantrips, 0 / 1 spell". A pending error message replaces the line.
            if (_pickMsg != null) return _pickMsg;
            List<string> chosen = new List<string>();
            if (cap > 0) chosen.Add(SelectedCount(true) + " / " + cap + (cap == 1 ? " cantrip" : " cantrips"));
            if (n > 0) chosen.Add(SelectedCount(false) + " / " + n + (n == 1 ? " spell" : " spells"));
            return chosen.Count == 0 ? "" : "Chosen: " + string.Join(", ", chosen.ToArray());
        }

        private static int SelectedCount(bool cantrip)
        {
            // Counts selected ids of one kind, where level 0 means cantrip. Ids that SpellEngine
            // no longer knows are ignored.
            int n = 0;
            foreach (string id in PickSel)
            {
                SpellDef sp = SpellEngine.Get(id);
                if (sp != null && (sp.Level == 0) == cantrip) n++;
            }
            return n;
        }

        // Keeps the selection legal: only ids in this view's list count, and not more
        // than the cap (extras dropped). Returns whether everything on offer got chosen.
        private static bool NormalizeSelection(List<SpellDef> options, bool cantrip, int cap)
        {
            // Ids of the other kind are left alone. Unknown ids are dropped, and a cap of 0 or
            // less drops every id of this kind.
            HashSet<string> ids = new HashSet<string>(options.Select(delegate(SpellDef o) { return o.Id; }));
            foreach (string id in PickSel.ToList())
            {
                SpellDef sp = SpellEngine.Get(id);
                if (sp == null) { PickSel.Remove(id); continue; }
                if ((sp.Level == 0) != cantrip) continue;
                if (cap <= 0 || !ids.Contains(id)) PickSel.Remove(id);
            }
            // When the cap covers the whole offer, everything is chosen and true is returned,
            // which makes TogglePick ignore clicks in that column.
            if (cap > 0 && cap >= options.Count)
            {
                foreach (SpellDef sp in options) PickSel.Add(sp.Id);
                return true;
            }
            // Otherwise the first cap selected ids in list order are kept. With cap 2, options [A,
            // B, C] and all three selected, C is dropped.
            int shown = 0;
            foreach (SpellDef sp in options)
            {
                if (!PickSel.Contains(sp.Id)) continue;
                if (shown < cap) shown++;
                else PickSel.Remove(sp.Id);
            }
            return false;
        }

        // The cantrips and spells columns, shared by the Picks tab and creation step 2.
        // rec is the real character on the Learn tab and the creation draft during step 2.
        private static void BuildPickColumns(RectTransform view, CharacterRecord rec, int capC, int capS, string intro, bool draft)
        {
            // The offer is read once and used for both normalizing and filling, so the selection
            // and what is displayed always agree.
            List<SpellDef> cantrips = SpellEngine.PickableFor(rec, true).ToList();
            List<SpellDef> spells = SpellEngine.PickableFor(rec, false).ToList();
            bool cAll = NormalizeSelection(cantrips, true, capC);
            bool sAll = NormalizeSelection(spells, false, capS);

            Text header = UiKit.NewText(view, "Intro", intro, 15, P.Beige, TextAnchor.UpperLeft, true, true);
            UiKit.Frac(header.rectTransform, 0f, 1f, 1f, 1f, 0f, 0f, 0f, 0f);
            header.rectTransform.pivot = new Vector2(0.5f, 1f);
            // The intro takes the top 70 units. The pick region starts 74 units from the top and
            // 64 from the bottom, above the 58-unit footer.
            header.rectTransform.offsetMin = new Vector2(4f, -70f);
            header.rectTransform.offsetMax = new Vector2(-4f, 0f);

            RectTransform holder = UiKit.NewRect("PickRegion", view);
            UiKit.Stretch(holder, 0f, 64f, 0f, 74f);

            // The view is split into two halves only when both kinds are offered. A single kind
            // gets the full width.
            bool split = capC > 0 && capS > 0;
            if (capC > 0)
            {
                // The column titles show the counts after normalization, such as "Cantrips: 1 /
                // 2".
                UiList lc = Column(holder, "picks.cantrips", 0f, split ? 0.5f : 1f,
                    "Cantrips: " + SelectedCount(true) + " / " + capC, 0f);
                FillPickList(lc, rec, cantrips, true, capC, cAll, draft);
            }
            if (capS > 0)
            {
                UiList ls = Column(holder, "picks.spells", split ? 0.5f : 0f, 1f,
                    "Spells: " + SelectedCount(false) + " / " + capS, 0f);
                FillPickList(ls, rec, spells, false, capS, sAll, draft);
            }
            // With both caps at 0, a single full-width column explains that nothing can be
            // learned.
            if (capC + capS <= 0)
            {
                UiList none = Column(holder, "picks.none", 0f, 1f, null, 0f);
                none.AddText("Nothing to learn right now.", 18, P.Gray, TextAnchor.UpperLeft);
            }
        }

        private static void FillPickList(UiList list, CharacterRecord rec, List<SpellDef> options, bool cantrip, int cap, bool all, bool draft)
        {
            // When everything is already chosen, a line says so, since clicks in the column then
            // do nothing.
            if (all) list.AddText("Every " + (cantrip ? "cantrip" : "spell") + " you can still pick is chosen.", 14, P.Gray, TextAnchor.UpperLeft);

            int lastLevel = -1;
            foreach (SpellDef sp in options)
            {
                // A level header is added whenever the level changes, so spells are expected to
                // come grouped by level. Cantrips get no headers.
                if (!cantrip && sp.Level != lastLevel)
                {
                    lastLevel = sp.Level;
                    list.AddHeader("Level " + sp.Level + " spells");
                }
                SpellDef spell = sp;
                bool chosen = PickSel.Contains(sp.Id);

                HoverEntry entry = list.AddEntry(60f, 66, delegate { TogglePick(spell, cantrip, cap, all); }, null);
                entry.SetSelected(chosen);
                // Tooltips use the draft during creation, since CharacterApi.Local is not yet the
                // character being built, and the live record on the Learn page.
                entry.Tip = delegate { return SpellEngine.Tooltip(spell, draft ? rec : CharacterApi.Local); };

                AddSpellIcon(entry.transform, sp.Id, 46f, new Vector2(0f, 1f), new Vector2(0f, 1f), 10f, -9f, true);

                RectTransform head = UiKit.NewRect("Head", entry.transform);
                UiKit.Elem(head.gameObject, 24f, 24f, -1f, -1f, false);
                Text nm = UiKit.NewText(head, "Name", sp.Name, 19, chosen ? P.Yellow : P.Orange, TextAnchor.MiddleLeft, true, false);
                UiKit.Frac(nm.rectTransform, 0f, 0f, 0.6f, 1f, 0f, 0f, 0f, 0f);
                List<string> tags = new List<string>();
                if (sp.Concentration) tags.Add(P.Rich("Concentration", P.Blue));
                if (chosen) tags.Add(P.Rich("Chosen", P.Green));
                Text tagText = UiKit.NewText(head, "Tags", string.Join("   ", tags.ToArray()), 14, P.Gray, TextAnchor.MiddleRight, true, false);
                UiKit.Frac(tagText.rectTransform, 0.4f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);

                UiKit.NewText(entry.transform, "Meta", UiText.SpellMeta(sp), 13, P.Gray, TextAnchor.UpperLeft, true, true);
                string desc = SpellEngine.Describe(sp, rec);
                if (!string.IsNullOrEmpty(desc)) UiKit.NewText(entry.transform, "Desc", desc, 14, P.Beige, TextAnchor.UpperLeft, true, true);
            }
            if (options.Count == 0) list.AddText("Nothing left to choose here.", 15, P.Gray, TextAnchor.UpperLeft);
        }

        // Toggle: click a spell to put it in the selection, click it again to take it
        // back out. On a one-pick cap choosing another simply takes the same place, no
        // message; with more allowed than can fit, one more is refused.
        private static void TogglePick(SpellDef sp, bool cantrip, int cap, bool all)
        {
            // Ignored when the column is fully chosen or the spell is null. Any old error message
            // is cleared before the click is handled.
            if (all || sp == null) return;
            _pickMsg = null;
            if (PickSel.Contains(sp.Id))
            {
                PickSel.Remove(sp.Id);
            }
            else if (SelectedCount(cantrip) < cap)
            {
                PickSel.Add(sp.Id);
            }
            else if (cap == 1)
            {
                // On a one-pick cap the chosen one of this kind is swapped for the new one. Picks
                // of the other kind stay.
                foreach (string id in PickSel.ToList())
                {
                    SpellDef other = SpellEngine.Get(id);
                    if (other != null && (other.Level == 0) == cantrip) PickSel.Remove(id);
                }
                PickSel.Add(sp.Id);
            }
            else
            {
                // With a cap above one and already full, the click is refused with a message
                // instead of replacing anything.
                _pickMsg = "You can only choose " + cap + (cantrip ? " cantrips" : " spells") + ". Click a chosen one to take it back first.";
            }
            UiTip.HideAll();
            _dirty = true;
        }

        // ============================================================ page: summary

        private static void BuildSummary(RectTransform view, CharacterRecord rec)
        {
            // The left column has no title and holds level, XP, stats, armor, spell points and key
            // help. The right column lists features.
            UiList col1 = Column(view, "sum.left", 0f, 0.49f, null);
            UiList col2 = Column(view, "sum.right", 0.49f, 1f, "Features and traits");

            Player p = Player.m_localPlayer;
            RaceDef rd = CharacterApi.GetRaceDef(rec.Race);
            ClassDef cd = CharacterApi.GetClassDef(rec.Class);

            col1.AddText((rd != null ? rd.Name : "?") + " " + (cd != null ? cd.Name : "?") + ", level " + rec.Level, 24, P.Orange, TextAnchor.UpperLeft);

            // XP progress runs from the current level's threshold to the next. For example, floor
            // 300, next 900 and 600 XP gives 0.5, clamped to 0..1. A next threshold at or below
            // the floor shows a full bar.
            int cap = CharacterApi.LevelCap();
            bool stuck = rec.Level >= cap;
            int floor = CharacterApi.XpForLevel(rec.Level);
            int next = CharacterApi.XpForLevel(rec.Level + 1);
            float pct = next > floor ? Mathf.Clamp01((float)(rec.Xp - floor) / (next - floor)) : 1f;

            RectTransform bar = col1.AddRow(24f);
            Image bg = UiKit.NewImage(bar, "Bg", new Color(0f, 0f, 0f, 0.6f), null, false);
            UiKit.Stretch(bg.rectTransform, 0f, 0f, 0f, 0f);
            // The bar is blue at the level cap and orange otherwise.
            Image fill = UiKit.NewImage(bar, "Fill", stuck ? new Color(0.45f, 0.72f, 1f, 1f) : new Color(0.93f, 0.66f, 0.16f, 1f), UiKit.White, false);
            UiKit.Stretch(fill.rectTransform, 2f, 2f, 2f, 2f);
            // Setting anchorMax.x to pct makes the fill cover that fraction of the bar's width.
            fill.rectTransform.anchorMax = new Vector2(pct, 1f);
            Text lbl = UiKit.NewText(bar, "Label", rec.Xp + " / " + next + " XP", 15, Color.white, TextAnchor.MiddleCenter, true, false);
            UiKit.Stretch(lbl.rectTransform, 0f, 0f, 0f, 0f);

            if (stuck)
            {
                // At the cap it tells the configured maximum level apart from a cap that is still
                // to be raised, and names the next boss when UiText has one.
                if (rec.Level >= UiText.ConfiguredMaxLevel()) col1.AddText("Maximum level of this version reached.", 15, P.Yellow, TextAnchor.UpperLeft);
                else
                {
                    string boss = UiText.NextBossName();
                    col1.AddText("Level cap reached - defeat " + (boss ?? "the next boss") + " to raise it.", 15, P.Yellow, TextAnchor.UpperLeft);
                }
            }
            else col1.AddText((next - rec.Xp) + " XP to level " + (rec.Level + 1) + " (level cap is " + cap + ").", 14, P.Gray, TextAnchor.UpperLeft);

            AddLearnPanel(col1, rec);
            col1.AddSpace(2f);
            col1.AddHeader("Ability scores");
            for (int i = 0; i < 4; i++) AddSummaryStat(col1, rec, (Stat)i, rd);

            // The prompt shows when ability points are unspent; the + buttons added by
            // AddSummaryStat spend them.
            if (rec.PendingAsi > 0) col1.AddText("You have " + rec.PendingAsi + " ability point" + (rec.PendingAsi == 1 ? "" : "s") + " to spend: press + next to a stat.", 15, P.Yellow, TextAnchor.UpperLeft);
            col1.AddText("Proficiency bonus " + UiText.Signed(CharacterApi.ProficiencyBonus(rec.Level)) + "    Spell save DC " + CharacterApi.SpellSaveDC(rec), 16, P.Beige, TextAnchor.UpperLeft);
            AddSkillLines(col1, rec, p);

            col1.AddSpace(2f);
            col1.AddHeader("Armor and rest");
            ArmorCategory worn = p != null ? CharacterApi.WornArmorCategory(p) : ArmorCategory.None;
            // With no player the armor counts as proficient and no penalty line appears.
            if (p == null || CharacterApi.IsArmorProficient(p)) col1.AddText("Wearing: " + UiText.ArmorCategoryName(worn) + P.Rich("  (proficient)", P.Green), 15, P.Beige, TextAnchor.UpperLeft);
            else
            {
                string penalty = "can't cast leveled spells";
                // The stamina part is only added when the config value can be read. A value of
                // 0.25 reads as "+25%".
                try { penalty += ", +" + Mathf.RoundToInt(CoreConfig.NonProfArmorStamina.Value * 100f) + "% stamina use"; } catch { }
                col1.AddText("Wearing: " + UiText.ArmorCategoryName(worn), 15, P.Beige, TextAnchor.UpperLeft);
                col1.AddText("NOT proficient with this armor: " + penalty + ".", 15, P.Red, TextAnchor.UpperLeft);
            }
            // The Text is kept so UpdateDynamic can refresh the rest line every half second
            // without a rebuild.
            _restText = col1.AddText(RestText(), 15, P.Beige, TextAnchor.UpperLeft);

            col1.AddSpace(2f);
            col1.AddHeader("Spell points");
            // With no spell points, the line tells a non-casting class apart from a caster that
            // has none yet.
            int max = SpellPoints.MaxFor(rec.Class, rec.Level);
            if (max <= 0) col1.AddText(cd != null && cd.Caster == CasterType.None ? "This class does not cast spells." : "No spell points at this level.", 15, P.Gray, TextAnchor.UpperLeft);
            else
            {
                int hi = CharacterApi.HighestSlotLevel(rec);
                // Pact casters refill on a short rest, and every other caster on a long rest.
                col1.AddText(SpellPoints.Current(rec) + " / " + max + (cd != null && cd.Caster == CasterType.Pact ? "  (refills on a short rest)" : "  (refills on a long rest)"),
                    16, P.Beige, TextAnchor.UpperLeft);
                List<string> rows = new List<string>();
                // Costs are listed for each spell level from 1 up to the highest slot level the
                // character has.
                for (int lvl = 1; lvl <= hi; lvl++) rows.Add(SpellPoints.Ordinal(lvl) + " " + SpellPoints.Cost(lvl));
                col1.AddText("Cost by spell level: " + string.Join(", ", rows.ToArray()) + ". Cantrips are free.", 15, P.Gray, TextAnchor.UpperLeft);
            }
            col1.AddSpace(6f);
            // Key labels are read from the current bindings and config each time the page is
            // built.
            col1.AddText("[" + UiInput.SheetKeyLabel() + "] sheet   [" + UiInput.KeyLabel(FeatureKey.Feature1) + "] [" + UiInput.KeyLabel(FeatureKey.Feature2)
                + "] class features   [" + UiInput.KeyLabel(FeatureKey.Racial) + "] racial   [" + UiInput.Label(UiConfig.SpellRadial.Value)
                + "] spell radial; staff click or " + UiInput.Label(UiConfig.SpellCastClickModifier.Value) + "+click cast; hold ["
                + UiInput.ModifierLabel() + "] + 1-8 cast", 13, P.Gray, TextAnchor.UpperLeft);

            // Features with a level come first in ascending order, then level 0 or below (shown as
            // racial) in their original order. OrderBy is stable, so equal levels keep the order
            // FeaturesFor gave.
            List<FeatureInfo> feats = UiText.FeaturesFor(rec);
            IEnumerable<FeatureInfo> ordered = feats.Where(delegate(FeatureInfo f) { return f.Level > 0; }).OrderBy(delegate(FeatureInfo f) { return f.Level; })
                .Concat(feats.Where(delegate(FeatureInfo f) { return f.Level <= 0; }));
            foreach (FeatureInfo f in ordered)
            {
                HoverEntry entry = col2.AddEntry(40f, 10, null, null);
                entry.Normal = new Color(0.14f, 0.095f, 0.055f, 0.65f);
                entry.SetSelected(false);

                RectTransform head = UiKit.NewRect("Head", entry.transform);
                UiKit.Elem(head.gameObject, 22f, 22f, -1f, -1f, false);
                Text name = UiKit.NewText(head, "Name", f.Name, 18, P.Orange, TextAnchor.MiddleLeft, true, false);
                UiKit.Frac(name.rectTransform, 0f, 0f, 0.7f, 1f, 0f, 0f, 0f, 0f);
                string tailText = f.Level > 0 ? "Lv " + f.Level : "Racial";
                // Active features with a bound key show that key in green before the level tag.
                if (f.Active && f.Key != FeatureKey.None) tailText = P.Rich("[" + UiInput.KeyLabel(f.Key) + "]", P.Green) + "  " + tailText;
                Text tail = UiKit.NewText(head, "Tag", tailText, 14, P.Gray, TextAnchor.MiddleRight, true, false);
                UiKit.Frac(tail.rectTransform, 0.5f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);
                if (!string.IsNullOrEmpty(f.Description)) UiKit.NewText(entry.transform, "Desc", f.Description, 14, P.Beige, TextAnchor.UpperLeft, true, true);
            }
            if (feats.Count == 0) col2.AddText("No features yet.", 15, P.Gray, TextAnchor.UpperLeft);

            FinishLists();
        }

        // The summary points at the Learn tab when there is something to learn; the
        // actual learning lives there.
        private static void AddLearnPanel(UiList list, CharacterRecord rec)
        {
            // Only shown when picks are pending. If SpendablePicks throws, both counts stay 0 and
            // the panel shows the saved-picks message.
            if (rec.PendingCantripPicks + rec.PendingSpellPicks <= 0) return;
            int cantrips = 0, spells = 0;
            try { SpellEngine.SpendablePicks(rec, out cantrips, out spells); }
            catch (Exception ex) { TWLog.Debug("[UI] SpendablePicks failed: " + ex.Message); }
            int spendable = cantrips + spells;

            list.AddSpace(2f);
            HoverEntry entry = list.AddEntry(70f, 12, null, null);
            entry.Normal = new Color(0.30f, 0.20f, 0.07f, 0.85f);
            entry.SetSelected(false);
            string text = spendable > 0
                ? "You can learn " + SpellPickData.Describe(new PickCount(cantrips, spells)) + "."
                : "You have " + SpellPickData.Describe(new PickCount(rec.PendingCantripPicks, rec.PendingSpellPicks)) + " saved, but nothing on your class list fits your spell slots yet. They open up as you level.";
            UiKit.NewText(entry.transform, "Text", text, 16, spendable > 0 ? P.Yellow : P.Gray, TextAnchor.UpperLeft, true, true);
            RectTransform row = UiKit.NewRect("ButtonRow", entry.transform);
            UiKit.Elem(row.gameObject, 36f, 36f, -1f, -1f, false);
            Button go = UiKit.NewButton(row, "Learn spells (" + spendable + ")", 18, delegate { SwitchView(SheetView.Picks); });
            UiKit.Frac(go.transform as RectTransform, 0f, 0f, 0.55f, 1f, 0f, 0f, 0f, 0f);
            // The button is disabled when nothing pending fits yet, even though the panel still
            // shows.
            go.interactable = spendable > 0;
        }

        // Shows the class's core skills and their current levels.
        private static void AddSkillLines(UiList list, CharacterRecord rec, Player p)
        {
            try
            {
                Skills.SkillType[] core = SkillData.CoreSkills(rec.Class);
                // Skipped for classes without core skills or when there is no player. Skill levels
                // are rounded down for display.
                if (core.Length == 0 || p == null) return;
                List<string> bits = new List<string>();
                foreach (Skills.SkillType s in core)
                    bits.Add(SkillData.DisplayName(s) + " " + Mathf.FloorToInt(p.GetSkillLevel(s)));
                list.AddText("Core skills (train x" + SkillData.ClassCoreXpMultiplier.ToString("0.#") + " faster): " + string.Join(", ", bits.ToArray()), 14, P.Gray, TextAnchor.UpperLeft);
            }
            catch (Exception ex) { TWLog.Debug("[UI] core skill line failed: " + ex.Message); }
        }

        private static void AddSummaryStat(UiList list, CharacterRecord rec, Stat s, RaceDef rd)
        {
            int i = (int)s;
            int score = CharacterApi.Score(rec, s);
            int mod = CharacterApi.Mod(rec, s);
            int raceBonus = rd != null ? rd.StatBonus[i] : 0;
            // The ASI bonus is read only when the array exists and is long enough, and otherwise
            // counts as 0.
            int asi = rec.AsiBonus != null && i < rec.AsiBonus.Length ? rec.AsiBonus[i] : 0;

            RectTransform row = list.AddRow(32f);
            Text label = UiKit.NewText(row, "Main", UiText.StatName(s) + "   " + score + "   (" + UiText.Signed(mod) + ")", 20, P.Beige, TextAnchor.MiddleLeft, true, false);
            UiKit.Frac(label.rectTransform, 0f, 0f, 0.46f, 1f, 0f, 0f, 0f, 0f);

            // Shows how the score is made up: the base, plus the race and ASI parts when they are
            // non-zero.
            List<string> parts = new List<string> { "base " + rec.BaseStats[i] };
            if (raceBonus != 0) parts.Add(UiText.Signed(raceBonus) + " race");
            if (asi != 0) parts.Add(UiText.Signed(asi) + " ASI");
            Text detail = UiKit.NewText(row, "Detail", string.Join(", ", parts.ToArray()), 13, P.Gray, TextAnchor.MiddleLeft, true, false);
            UiKit.Frac(detail.rectTransform, 0.46f, 0f, 0.84f, 1f, 0f, 0f, 0f, 0f);

            // The + only shows while ability points are unspent and the score is below ScoreCap.
            // Each click spends one point through CharacterApi and then rebuilds.
            if (rec.PendingAsi > 0 && score < RulesParams.ScoreCap)
            {
                Button plus = UiKit.NewButton(row, "+", 22, delegate { CharacterApi.SpendAsiPoint(s); _dirty = true; });
                UiKit.Frac(plus.transform as RectTransform, 0.86f, 0.05f, 1f, 0.95f, 0f, 0f, 0f, 0f);
            }
        }

        // Short rest status line; refreshed on a timer while the summary is open.
        private static string RestText()
        {
            try
            {
                // Progress above 0.005 counts as resting and is shown as a percent, so 0.374 shows
                // 37%. Otherwise the line says whether today's short rest is still available. Any
                // exception leaves the line empty.
                float rest = CharacterApi.ShortRestProgress;
                if (rest > 0.005f) return "Short rest: resting by the fire... " + Mathf.RoundToInt(rest * 100f) + "%";
                if (CharacterApi.ShortRestAvailableToday()) return "Short rest: " + P.Rich("available today", P.Green) + " (sit by a burning fire while Rested)";
                return "Short rest: " + P.Rich("already used today", P.Yellow) + " (available again at dawn)";
            }
            catch { return ""; }
        }

        private static void UpdateDynamic()
        {
            // Only the rest line is refreshed, and only while the Summary page is shown.
            if (_restText != null) _restText.text = RestText();
        }

        // ============================================================ page: spells & bar

        private static List<SpellDef> AvailableSpells(CharacterRecord rec)
        {
            // Spells the character can cast now, with nulls and empty ids dropped and sorted by
            // level then by ordinal name. If SpellEngine throws, the list holds only what was
            // gathered before.
            List<SpellDef> list = new List<SpellDef>();
            try
            {
                IEnumerable<SpellDef> avail = SpellEngine.AvailableTo(rec);
                if (avail != null) foreach (SpellDef sp in avail) if (sp != null && !string.IsNullOrEmpty(sp.Id)) list.Add(sp);
            }
            catch (Exception ex) { TWLog.Debug("[UI] SpellEngine.AvailableTo failed: " + ex.Message); }
            list.Sort(delegate(SpellDef a, SpellDef b)
            {
                if (a.Level != b.Level) return a.Level.CompareTo(b.Level);
                return string.CompareOrdinal(a.Name, b.Name);
            });
            return list;
        }

        private static List<SpellDef> KnownSpellList(CharacterRecord rec)
        {
            // Known spells, filtered and sorted the same way, used for the Spells page list.
            List<SpellDef> list = new List<SpellDef>();
            try
            {
                IEnumerable<SpellDef> known = SpellEngine.KnownTo(rec);
                if (known != null) foreach (SpellDef sp in known) if (sp != null && !string.IsNullOrEmpty(sp.Id)) list.Add(sp);
            }
            catch (Exception ex) { TWLog.Debug("[UI] SpellEngine.KnownTo failed: " + ex.Message); }
            list.Sort(delegate(SpellDef a, SpellDef b)
            {
                if (a.Level != b.Level) return a.Level.CompareTo(b.Level);
                return string.CompareOrdinal(a.Name, b.Name);
            });
            return list;
        }

        private static int SlotOf(CharacterRecord rec, string id)
        {
            // Returns the first bar slot holding the id, or -1 when it is absent or there is no
            // bar.
            if (rec.SpellBar == null) return -1;
            for (int i = 0; i < rec.SpellBar.Length; i++) if (rec.SpellBar[i] == id) return i;
            return -1;
        }

        private static void BuildSpells(RectTransform view, CharacterRecord rec)
        {
            // The bar is forced to exactly 8 slots. Array.Resize creates the array when it is null
            // and keeps existing entries up to the new length.
            if (rec.SpellBar == null || rec.SpellBar.Length != 8) Array.Resize(ref rec.SpellBar, 8);
            _selSlot = Mathf.Clamp(_selSlot, 0, 7);

            List<SpellDef> spells = AvailableSpells(rec);
            List<SpellDef> known = KnownSpellList(rec);
            // Known spells missing from this set are shown greyed with a "Needs" tag and can't be
            // assigned to the bar.
            HashSet<string> usable = new HashSet<string>(spells.Select(delegate(SpellDef x) { return x.Id; }));

            // The bar editor is 168 units tall at the top of the view, with the hint and buttons
            // above the 112-unit row of slots.
            RectTransform barBox = UiKit.NewRect("BarEditor", view);
            barBox.anchorMin = new Vector2(0f, 1f);
            barBox.anchorMax = new Vector2(1f, 1f);
            barBox.pivot = new Vector2(0.5f, 1f);
            barBox.sizeDelta = new Vector2(0f, 168f);
            barBox.anchoredPosition = Vector2.zero;

            Text hint = UiKit.NewText(barBox, "Hint",
                "Spell bar: " + UiInput.Label(UiConfig.SpellRadial.Value) + " opens the spell radial; staff left click or " + UiInput.Label(UiConfig.SpellCastClickModifier.Value)
                + "+left click casts. Hold " + UiInput.ModifierLabel() + " and press 1-8 in the world to cast. Click a slot, then click a spell to put it there. Right-click a slot to empty it.",
                15, P.Beige, TextAnchor.UpperLeft, true, true);
            UiKit.Frac(hint.rectTransform, 0f, 1f, 0.7f, 1f, 0f, 0f, 0f, 0f);
            hint.rectTransform.pivot = new Vector2(0f, 1f);
            hint.rectTransform.offsetMin = new Vector2(4f, -44f);
            hint.rectTransform.offsetMax = new Vector2(-4f, 0f);

            // Auto-fill uses the level-then-name sorted list of spells available now.
            Button auto = UiKit.NewButton(barBox, "Auto-fill", 16, delegate { AutoFill(rec, spells); });
            UiKit.Pin(auto.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), -150f, -4f, 130f, 34f);
            Button clear = UiKit.NewButton(barBox, "Clear all", 16, delegate
            {
                for (int i = 0; i < 8; i++) rec.SpellBar[i] = null;
                CharacterApi.MarkDirty();
            });
            UiKit.Pin(clear.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), -4f, -4f, 140f, 34f);

            RectTransform slots = UiKit.NewRect("Slots", barBox);
            slots.anchorMin = new Vector2(0f, 0f);
            slots.anchorMax = new Vector2(1f, 0f);
            slots.pivot = new Vector2(0.5f, 0f);
            slots.sizeDelta = new Vector2(0f, 112f);
            slots.anchoredPosition = Vector2.zero;

            for (int i = 0; i < 8; i++)
            {
                int idx = i;
                string id = rec.SpellBar[i];

                RectTransform sl = UiKit.NewRect("Slot" + (i + 1), slots);
                // Each slot takes one eighth of the row's width, inset 3 units on each side.
                UiKit.Frac(sl, i / 8f, 0f, (i + 1) / 8f, 1f, 3f, 0f, 3f, 0f);
                Image bg = sl.gameObject.AddComponent<Image>();
                bg.color = P.Entry;
                bg.raycastTarget = true;

                HoverEntry entry = sl.gameObject.AddComponent<HoverEntry>();
                entry.Background = bg;
                if (!string.IsNullOrEmpty(id))
                {
                    string tipId = id;
                    entry.Tip = delegate { return SpellEngine.Tooltip(SpellEngine.Get(tipId), CharacterApi.Local); };
                }
                // A left click makes the slot the target of the next spell click and rebuilds to
                // move the highlight.
                entry.OnLeft = delegate { _selSlot = idx; _dirty = true; };
                // A right click empties the slot.
                entry.OnRight = delegate { rec.SpellBar[idx] = null; CharacterApi.MarkDirty(); };

                Image accent = UiKit.NewImage(sl, "Accent", P.Gold, null, false);
                accent.rectTransform.anchorMin = new Vector2(0f, 0f);
                accent.rectTransform.anchorMax = new Vector2(1f, 0f);
                accent.rectTransform.pivot = new Vector2(0.5f, 0f);
                accent.rectTransform.sizeDelta = new Vector2(0f, 4f);
                accent.rectTransform.anchoredPosition = Vector2.zero;
                accent.gameObject.SetActive(false);
                entry.Accent = accent;
                entry.SetSelected(i == _selSlot);

                // Slot labels are numbered 1 to 8.
                Text num = UiKit.NewText(sl, "Num", NumStr.Of(i + 1), 17, P.Gold, TextAnchor.UpperLeft, true, false);
                UiKit.Stretch(num.rectTransform, 6f, 4f, 4f, 3f);

                if (!string.IsNullOrEmpty(id))
                {
                    AddSpellIcon(sl, id, 46f, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), 0f, -10f);
                    Text nm = UiKit.NewText(sl, "Name", UiText.SpellName(id), 13, Color.white, TextAnchor.LowerCenter, true, true);
                    UiKit.Stretch(nm.rectTransform, 3f, 4f, 3f, 62f);
                }
                else
                {
                    Text em = UiKit.NewText(sl, "Empty", "empty", 14, P.Gray, TextAnchor.MiddleCenter, true, false);
                    UiKit.Stretch(em.rectTransform, 0f, 0f, 0f, 0f);
                }
            }

            UiList list = Column(view, "spells.list", 0f, 1f, null);
            // The list starts 176 units below the top: the 168-unit bar editor plus an 8-unit gap.
            UiKit.Stretch(list.Root, 0f, 0f, 0f, 176f);

            if (known.Count == 0)
            {
                list.AddText("You do not know any spells yet.", 18, P.Gray, TextAnchor.UpperLeft);
                // With no known spells, non-casters are told so, and casters with spendable picks
                // are pointed to the Learn tab.
                ClassDef cd = CharacterApi.GetClassDef(rec.Class);
                if (cd != null && cd.Caster == CasterType.None) list.AddText("Your class does not cast spells.", 15, P.Gray, TextAnchor.UpperLeft);
                else if (SpendableTotal(rec) > 0) list.AddText("Open the Learn tab to choose your spells.", 15, P.Yellow, TextAnchor.UpperLeft);
            }
            int lastLevel = -1;
            foreach (SpellDef sp in known)
            {
                if (sp.Level != lastLevel)
                {
                    lastLevel = sp.Level;
                    // A header is added whenever the level changes. Cantrips are labelled free,
                    // and leveled spells show their point cost.
                    list.AddHeader(sp.Level <= 0 ? "Cantrips (free, cooldown)" : "Level " + sp.Level + " spells (" + SpellPoints.Cost(sp.Level) + " points)");
                }
                SpellDef spell = sp;
                bool ok = usable.Contains(sp.Id);
                // ok is captured per entry, so clicking an unusable spell does nothing.
                HoverEntry entry = list.AddEntry(62f, 66, delegate { if (ok) AssignSpell(rec, spell.Id); }, null);
                entry.Tip = delegate { return SpellEngine.Tooltip(spell, CharacterApi.Local); };
                entry.SetSelected(false);

                AddSpellIcon(entry.transform, sp.Id, 46f, new Vector2(0f, 1f), new Vector2(0f, 1f), 10f, -9f, true);

                RectTransform head = UiKit.NewRect("Head", entry.transform);
                UiKit.Elem(head.gameObject, 24f, 24f, -1f, -1f, false);
                Text nm = UiKit.NewText(head, "Name", sp.Name, 19, ok ? P.Orange : P.Gray, TextAnchor.MiddleLeft, true, false);
                UiKit.Frac(nm.rectTransform, 0f, 0f, 0.6f, 1f, 0f, 0f, 0f, 0f);
                List<string> tags = new List<string>();
                if (!ok) tags.Add(P.Rich("Needs " + SpellPoints.Ordinal(sp.Level) + "-level spells", P.Red));
                if (sp.Concentration) tags.Add(P.Rich("Concentration", P.Blue));
                // Spells already on the bar are tagged with their slot number, counted from 1.
                int slot = SlotOf(rec, sp.Id);
                if (slot >= 0) tags.Add(P.Rich("Slot " + (slot + 1), P.Green));
                Text tagText = UiKit.NewText(head, "Tags", string.Join("   ", tags.ToArray()), 14, P.Gray, TextAnchor.MiddleRight, true, false);
                UiKit.Frac(tagText.rectTransform, 0.4f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);
                UiKit.NewText(entry.transform, "Meta", UiText.SpellMeta(sp), 13, P.Gray, TextAnchor.UpperLeft, true, true);
                string desc = SpellEngine.Describe(sp, rec);
                if (!string.IsNullOrEmpty(desc)) UiKit.NewText(entry.transform, "Desc", desc, 14, ok ? P.Beige : P.Gray, TextAnchor.UpperLeft, true, true);
            }
            FinishLists();
        }

        private static void AddSpellIcon(Transform parent, string id, float size, Vector2 anchor, Vector2 pivot, float x, float y, bool ignoreLayout = false)
        {
            RectTransform holder = UiKit.NewRect("IconHolder", parent);
            // With ignoreLayout the holder is left out of the entry's layout, so it stays pinned
            // in the corner instead of being stacked.
            if (ignoreLayout) UiKit.Elem(holder.gameObject, -1f, -1f, -1f, -1f, true);
            UiKit.Pin(holder, anchor, pivot, x, y, size, size);
            Sprite spell = IconLibrary.Spell(id);
            Sprite sprite = spell ?? IconLibrary.Placeholder;
            Image icon = UiKit.NewImage(holder, "Icon", Color.white, null, false);
            icon.preserveAspect = true;
            UiKit.Stretch(icon.rectTransform, 0f, 0f, 0f, 0f);
            icon.sprite = sprite;
            icon.enabled = sprite != null;
            // Without a spell-specific icon, the spell's initials are drawn over the placeholder
            // at 38% of the icon size, so a 46-unit icon uses size 17.
            if (spell == null)
            {
                Text abbr = UiKit.NewText(holder, "Abbr", IconLibrary.Initials(UiText.SpellName(id)), Mathf.RoundToInt(size * 0.38f), P.Beige, TextAnchor.MiddleCenter, true, false);
                UiKit.Stretch(abbr.rectTransform, 0f, 0f, 0f, 0f);
            }
        }

        private static void AssignSpell(CharacterRecord rec, string id)
        {
            // Makes sure the bar has 8 slots, then clears any slot already holding this spell so
            // each spell sits in at most one slot.
            if (rec.SpellBar == null || rec.SpellBar.Length != 8) Array.Resize(ref rec.SpellBar, 8);
            for (int i = 0; i < 8; i++) if (rec.SpellBar[i] == id) rec.SpellBar[i] = null;
            rec.SpellBar[_selSlot] = id;
            int next = _selSlot;
            // Moves the selection to the next empty slot after the one just filled, wrapping past
            // 7. With slot 2 filled, 3 and 4 taken and 5 empty, it moves to 5. If every slot is
            // full it stays where it was.
            for (int step = 1; step <= 8; step++)
            {
                int idx = (_selSlot + step) % 8;
                if (string.IsNullOrEmpty(rec.SpellBar[idx])) { next = idx; break; }
            }
            _selSlot = next;
            CharacterApi.MarkDirty();
        }

        private static void AutoFill(CharacterRecord rec, List<SpellDef> spells)
        {
            // Puts available spells not yet on the bar into empty slots, lowest index first, and
            // stops when the bar is full. Slots that already hold something are not changed.
            if (rec.SpellBar == null || rec.SpellBar.Length != 8) Array.Resize(ref rec.SpellBar, 8);
            foreach (SpellDef sp in spells)
            {
                if (SlotOf(rec, sp.Id) >= 0) continue;
                int empty = Array.FindIndex(rec.SpellBar, delegate(string s) { return string.IsNullOrEmpty(s); });
                if (empty < 0) break;
                rec.SpellBar[empty] = sp.Id;
            }
            CharacterApi.MarkDirty();
        }
    }
}
