/*
 * Builds and updates an extra HUD layer under the game's HUD root object. It holds up to three
 * active-feature tiles, readouts for spell points, short rest, concentration and pending spell
 * picks, an XP bar placed against the hotbar, and an eight-slot spell overlay. Tick drives all of
 * it: it hides the layer when the HUD setting is off, the record is unconfirmed, the sheet is
 * open, or the player is missing or dead, and it rebuilds when Hud.instance changes. Refreshes run
 * every 0.1 seconds unless _forceRefresh is set. Each refresher keeps its last shown values in
 * static fields and touches the UI only when they change, so those caches must be reset whenever
 * the objects are rebuilt. Feature discovery, XP bar placement and pick checks run on their own
 * slower unscaled-time timers of 1.5, 0.25 and 1 second.
 */
using TenthWorld.Core;
using TenthWorld.Features;
using TenthWorld.Spells;
using UnityEngine;
using UnityEngine.UI;

namespace TenthWorld.UI
{
    /// <summary>
    /// The in-game HUD: an active-feature cluster just above the hotbar showing
    /// every feature you have switched on (icon, toggle key, on/off glow,
    /// cooldown sweep, charge count), a thin XP bar by the hotbar, a short-rest
    /// indicator, a spell-pick reminder, and a modifier-held quick overlay for
    /// the whole spell bar.
    ///
    /// Everything follows the vanilla HUD visibility (`Hud.IsVisible` and
    /// `Hud.IsUserHidden`), so the HUD hide key clears it.
    /// </summary>
    internal static class TwHud
    {
        /// <summary>
        /// Feature tile edge and spacing. RefreshFeatures centres count * TileSize + (count - 1) *
        /// TileGap, so three tiles span 3 * 52 + 2 * 8 = 172 units.
        /// </summary>
        const float TileSize = 52f;
        const float TileGap = 8f;
        /// <summary>
        /// Spell points bar size; the short rest row reuses the same width and the overlay hint
        /// reuses the height.
        /// </summary>
        const float PointsBarW = 220f;
        const float PointsBarH = 16f;
        /// <summary>
        /// Overlay slot size and spacing: eight slots and seven gaps give BuildOverlay a width of 8
        /// * 58 + 7 * 6 = 506 units.
        /// </summary>
        const float OverlayTile = 58f;
        const float OverlayGap = 6f;
        /// <summary>
        /// XP bar thickness, used both to size the bar and to test whether it still fits above the
        /// hotbar.
        /// </summary>
        const float XpBarHeight = 7f;

        static readonly Color TileBg = new Color(0.07f, 0.05f, 0.03f, 0.78f);
        static readonly Color CdShade = new Color(0f, 0f, 0f, 0.68f);
        static readonly Color DimShade = new Color(0f, 0f, 0f, 0.58f);
        /// <summary>
        /// RefreshXp uses XpFill below the level cap and switches the fill to XpCapped once the
        /// level reaches CharacterApi.LevelCap.
        /// </summary>
        static readonly Color XpFill = new Color(0.93f, 0.66f, 0.16f, 1f);
        static readonly Color XpCapped = new Color(0.45f, 0.72f, 1f, 1f);

        /// <summary>
        /// Hud instance the layer was built against; Tick rebuilds everything when Hud.instance no
        /// longer matches it.
        /// </summary>
        static Hud _hud;
        static RectTransform _root;

        // The hud is laid out in its canvas's space. Everything lives under
        // `_root`, which is pinned to cover that rect on every (re)fit.
        static Vector2 _fitSize; // root rect size when last fitted

        // Active-feature cluster (centred above the hotbar) and the quick spell
        // overlay raised while the modifier key is held.
        static RectTransform _cluster;
        static RectTransform _overlayRoot;

        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused by MeasureHotbar so measuring allocates
        /// nothing.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Time gathered since the last refresh; Tick refreshes once it reaches 0.1 seconds.
        /// </summary>
        static float _accum;
        /// <summary>
        /// Starts true so the first Tick after a build or reset refreshes at once instead of
        /// waiting out the throttle.
        /// </summary>
        static bool _forceRefresh = true;
        static bool _overlayOn;
        /// <summary>
        /// Tracks whether _root's GameObject is active, so SetRootActive calls SetActive only when
        /// the state actually changes.
        /// </summary>
        static bool _rootShown;
        /// <summary>
        /// Unscaled time at which ResolveFeatures may run again; MarkDirty zeroes it to make a
        /// resolve due on the next refresh.
        /// </summary>
        static float _nextFeatureResolve;
        /// <summary>
        /// Unscaled time at which PlaceXpBar may measure again, giving at most four measurements
        /// per second.
        /// </summary>
        static float _nextBarPlace;
        static HotkeyBar _hotbar;
        /// <summary>
        /// Set after the first XP bar placement is logged, so the layout line appears once.
        /// </summary>
        static bool _loggedLayout;

        // ---- XP bar -------------------------------------------------------
        static RectTransform _xpRoot;
        static Image _xpFill;
        static Text _xpText;
        /// <summary>
        /// The -1 sentinels do not match any level or XP from the record, so the first RefreshXp
        /// after a reset sees a change and writes the bar.
        /// </summary>
        static int _xpLvl = -1, _xpXp = -1;
        static bool _xpCapped;
        /// <summary>
        /// NaN marks the bar as unplaced. PlaceXpBar's skip test needs a non-NaN x, so the next
        /// placement writes the position and size; Refit sets NaN after a canvas resize.
        /// </summary>
        static Vector2 _xpPos = new Vector2(float.NaN, float.NaN);
        static float _xpWidth = -1f;

        // ---- Feature tiles (the clickable cluster) --------------------------
        sealed class FeatureTile
        {
            public RectTransform Rt;
            public Image Glow, Bg, Icon, Cd;
            public Text Abbr, Key, Uses, CdText;
            /// <summary>
            /// The feature shown and its id; RefreshFeatures clears the cached fields below when
            /// either of them changes.
            /// </summary>
            public IActiveFeature Feature;
            public string FeatureId;
            /// <summary>
            /// A NaN x makes the first layout comparison in RefreshFeatures true, because NaN is
            /// unequal to every value, so the first position is always written.
            /// </summary>
            public Vector2 Pos = new Vector2(float.NaN, 0f);
            /// <summary>
            /// Longest cooldown seen in the current cooldown run, used as the denominator of the
            /// radial fill.
            /// </summary>
            public float MaxCd;
            /// <summary>
            /// Previous cooldown sample; when it was zero, a new positive cooldown restarts MaxCd
            /// rather than measuring against an older, longer cooldown.
            /// </summary>
            public float PrevCd;
            /// <summary>
            /// The Last* fields hold what was last pushed to the UI and are compared on each
            /// refresh to skip writes that would change nothing.
            /// </summary>
            public string LastUses;
            public bool LastOn;
            public Sprite LastSprite;
            /// <summary>
            /// -1 differs from the ready value 0, so the first refresh writes the cooldown
            /// visibility.
            /// </summary>
            public int LastCdTenths = -1;
        }

        /// <summary>
        /// Tiles[k] displays Active[k], and Active[k] holds the feature whose Key converts to k +
        /// 1. Features with other keys are not shown.
        /// </summary>
        static readonly FeatureTile[] Tiles = new FeatureTile[3];
        static readonly IActiveFeature[] Active = new IActiveFeature[3];

        // Overflow readouts that only appear when they have something to say:
        // spell points, short-rest progress, concentration, pending spell picks.
        static RectTransform _ptsRow, _concRow, _restRow;
        static Image _ptsFill, _concIcon, _restFill;
        static Text _ptsText, _concText, _restText;
        static int _ptsCur = -1, _ptsMax = -1;
        static int _restPct = -1;
        static string _concId;

        static RectTransform _pickRow;
        static Text _pickText;
        static string _pickShown;
        static float _nextPickCheck;

        // ---- Spell overlay (x8) -------------------------------------------
        sealed class SpellTile
        {
            public RectTransform Rt;
            public Image Bg, Icon, Cd, Dim;
            public Text Num, Name, Abbr, CdText;
            /// <summary>
            /// Spell id currently shown. When it changes, LastSprite and LastCdTenths are cleared
            /// so the icon and cooldown are rewritten.
            /// </summary>
            public string Id;
            /// <summary>
            /// Default false matches the Dim layer, which is hidden at build.
            /// </summary>
            public bool LastDim;
            public Sprite LastSprite;
            public int LastCdTenths = -1;
        }

        /// <summary>
        /// Slot i shows rec.SpellBar[i] and is labelled i + 1.
        /// </summary>
        static readonly SpellTile[] SpellTiles = new SpellTile[8];

        // -------------------------------------------------------------------
        // Lifecycle
        // -------------------------------------------------------------------

        internal static void DestroyAll()
        {
            // Destroying the root removes every object built under it. ResetState then drops the
            // stale references, so the next Tick sees _root as null and rebuilds.
            if (_root != null) Object.Destroy(_root.gameObject);
            ResetState();
        }

        /// <summary>
        /// Drops references to destroyed UI objects and returns the change-detection caches to
        /// their sentinels, so the first refresh after a rebuild rewrites the readouts.
        /// </summary>
        static void ResetState()
        {
            _hud = null;
            _root = null;
            _cluster = null;
            _overlayRoot = null;
            _xpRoot = null;
            _xpFill = null;
            _xpText = null;
            _concRow = null;
            _concIcon = null;
            _concText = null;
            _concId = null;
            _restRow = null;
            _restFill = null;
            _restText = null;
            _pickRow = null;
            _pickText = null;
            _pickShown = null;
            _nextPickCheck = 0f;
            _hotbar = null;
            _rootShown = false;
            _overlayOn = false;
            _forceRefresh = true;
            _xpLvl = -1;
            _xpXp = -1;
            _xpPos = new Vector2(float.NaN, float.NaN);
            _xpWidth = -1f;
            _restPct = -1;
            _ptsRow = null;
            _ptsFill = null;
            _ptsText = null;
            _ptsCur = -1;
            _ptsMax = -1;
            // The array entries would otherwise point at destroyed objects; the refreshers skip
            // null entries.
            System.Array.Clear(Tiles, 0, Tiles.Length);
            System.Array.Clear(Active, 0, Active.Length);
            System.Array.Clear(SpellTiles, 0, SpellTiles.Length);
        }

        /// <summary>
        /// Forces a full refresh on the next Tick and makes the feature resolve and the pick check
        /// due at once, bypassing their 1.5 second and 1 second timers.
        /// </summary>
        internal static void MarkDirty()
        {
            _forceRefresh = true;
            _nextFeatureResolve = 0f;
            _nextPickCheck = 0f;
        }

        internal static void Tick(float dt, Player p, CharacterRecord rec, bool sheetOpen)
        {
            var hud = Hud.instance;
            // Without the vanilla HUD root there is nothing to attach to, so the layer is left
            // exactly as it is.
            if (hud == null || hud.m_rootObject == null) return;

            bool should = UiConfig.HudEnabled.Value && rec.Confirmed && !sheetOpen
                          && p != null && !p.IsDead();
            if (!should)
            {
                // Hiding only deactivates the root. Objects and caches survive, so showing again
                // needs no rebuild.
                SetRootActive(false);
                return;
            }

            // (Re)build against the current HUD instance.
            if (_root == null || _hud != hud)
                if (!Build(hud)) return;

            // Mirror the vanilla HUD's visibility and its user-hidden switch so
            // our HUD hides with it.
            if (!hud.IsVisible() || Hud.IsUserHidden())
            {
                // Hidden together with the vanilla HUD, including while the user has toggled the
                // HUD off.
                SetRootActive(false);
                return;
            }
            // While hidden, Tick returns before refreshing. Becoming visible therefore forces a
            // refresh and refits the root against the canvas first.
            if (!_rootShown)
            {
                _root.gameObject.SetActive(true);
                _rootShown = true;
                _forceRefresh = true;
                Fit();
            }

            // A change in overlay state flips its visibility and forces a refresh, so the slots
            // are filled on the same tick the overlay appears.
            bool overlay = UiConfig.ShowSpellBarOverlay.Value && UiInput.ModifierHeld();
            if (overlay != _overlayOn)
            {
                _overlayOn = overlay;
                UiKit.SetActive(_overlayRoot, overlay);
                _forceRefresh = true;
            }

            // Cheap refresh (cooldown numbers, frame deltas). Feature discovery is
            // slower and rebuilds tiles only when the ordered list changes.
            _accum += dt;
            // At 60 fps, dt is about 0.0167, so a refresh happens every sixth frame when six
            // frames add up to 0.1002. A forced refresh skips the wait.
            if (_accum < 0.1f && !_forceRefresh) return;
            _accum = 0f;
            _forceRefresh = false;

            // Refit runs first so the XP placement and layout below use the current canvas size.
            Refit();
            // SelectedSpellHud is ticked on the same throttled cadence, under the same root and
            // hotbar.
            SelectedSpellHud.Tick(_root, p, rec, _hotbar);
            RefreshXp(rec);
            PlaceXpBar();
            // Active is re-resolved at most every 1.5 seconds; RefreshFeatures reads the cached
            // array on every refresh in between.
            if (Time.unscaledTime >= _nextFeatureResolve) ResolveFeatures(rec);
            RefreshFeatures();
            RefreshPoints(rec);
            RefreshConcentration();
            RefreshRest();
            RefreshPickReminder(rec);
            if (_overlayOn) RefreshOverlay(rec, p);

            // Both groups share the scale. The cluster's base height of 90 is not scaled, but the
            // overlay's height of 170 is, so at s = 1.5 the overlay sits at 255 units plus the
            // user offset.
            float s = UiConfig.HudScale.Value;
            _cluster.localScale = new Vector3(s, s, 1f);
            _overlayRoot.localScale = new Vector3(s, s, 1f);
            // User offsets last, so dragging/editing after the refresh sticks.
            _cluster.anchoredPosition = new Vector2(
                UiConfig.ClusterOffsetX.Value,
                90f + UiConfig.ClusterOffsetY.Value);
            // Uses the same X and Y offsets as the cluster, so the two groups move together.
            _overlayRoot.anchoredPosition = new Vector2(
                UiConfig.ClusterOffsetX.Value,
                170f * s + UiConfig.ClusterOffsetY.Value);
        }

        static void SetRootActive(bool on)
        {
            // Nothing has been built yet, so there is nothing to show or hide.
            if (_root == null) return;
            if (_rootShown != on)
            {
                _rootShown = on;
                _root.gameObject.SetActive(on);
                // Refreshes are skipped while hidden, so turning the root on forces one.
                if (on) _forceRefresh = true;
            }
        }

        // -------------------------------------------------------------------
        // Build
        // -------------------------------------------------------------------

        static bool Build(Hud hud)
        {
            // A failure part way through cleans up the partial objects and returns false. Tick
            // then bails, and because _root is null it tries Build again on the next tick.
            try
            {
                // Removes the layer built against a previous Hud instance before building a new
                // one.
                if (_root != null) Object.Destroy(_root.gameObject);
                ResetState();
                _hud = hud;

                // Parented under the vanilla HUD root. Making it the last sibling renders it after
                // the other children, so it draws over them in uGUI order.
                _root = UiKit.NewRect("TW_HudRoot", hud.m_rootObject.transform);
                _root.SetAsLastSibling();
                // Fit reads _hud, so it must run after _hud is assigned.
                Fit();

                // The search includes inactive children, then falls back to a scene-wide search.
                // _hotbar may still be null, and PlaceXpBar handles that case.
                _hotbar = hud.GetComponentInChildren<HotkeyBar>(true);
                if (_hotbar == null) _hotbar = Object.FindFirstObjectByType<HotkeyBar>();

                BuildXp();
                BuildCluster();
                BuildOverlay();
                // The overlay starts hidden, matching _overlayOn, which ResetState set to false.
                _overlayRoot.gameObject.SetActive(false);

                // Records the root as shown, which is the state SetRootActive compares against.
                _rootShown = true;
                _forceRefresh = true;
                TWLog.Info("[UI] HUD built (hotbar " + (_hotbar != null ? "found" : "NOT found")
                           + ", canvas " + _fitSize.x.ToString("0") + "x"
                           + _fitSize.y.ToString("0") + ")");
                return true;
            }
            catch (System.Exception e)
            {
                // Logs the full exception, including the stack trace, then removes whatever was
                // built so far.
                TWLog.Error("[UI] HUD build failed: " + e);
                if (_root != null) Object.Destroy(_root.gameObject);
                ResetState();
                return false;
            }
        }

        /// <summary>
        /// Pins <c>_root</c> to cover the hud's root canvas rect.
        ///
        /// If the canvas rect is not available, fall back to a plain full
        /// stretch over the parent.
        /// </summary>
        static void Fit()
        {
            if (_root == null || _hud == null) return;
            // rootCanvas is the top-level canvas, so fitting uses the full screen-space rect even
            // when the HUD sits inside nested canvases.
            Canvas canvas = _hud.m_rootObject.GetComponentInParent<Canvas>();
            RectTransform crt = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;

            if (crt == null)
            {
                UiKit.Stretch(_root, 0f, 0f, 0f, 0f);
                _fitSize = Vector2.zero;
                return;
            }

            Rect cr = crt.rect;
            // Returns without updating _fitSize. Refit keeps seeing a mismatch and retries on each
            // refresh until the canvas has a real size.
            if (cr.width < 10f || cr.height < 10f) return; // canvas not laid out yet

            // With centred anchors and pivot, sizeDelta equals the rect size and position sets the
            // centre, which is what the next lines rely on.
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.localScale = Vector3.one;
            // rect.size is in the canvas (parent) local space and _root's own
            // scale is ~1 in practice, but divide the ratio out anyway so a
            // non-1 root scale can't shrink the layout box.
            float crn = crt.lossyScale.x;
            float rn = _root.lossyScale.x;
            // A zero or tiny lossy scale falls back to 1, which avoids dividing by zero. With
            // canvas and root both at 0.5, the ratio is 1 and a 1920x1080 canvas gives sizeDelta
            // 1920x1080.
            float scale = crn > 0.00001f && rn > 0.00001f ? rn / crn : 1f;
            _root.sizeDelta = cr.size / scale;
            // TransformPoint maps the canvas rect centre (in the canvas's local
            // space) into world, so pinning _root's position to it puts _root's
            // centre exactly over the canvas centre.
            _root.position = crt.TransformPoint(cr.center);
            _root.localRotation = Quaternion.identity;

            // Stored only after a successful fit; Refit compares the live canvas size against it.
            _fitSize = cr.size;
        }

        /// <summary>
        /// Refits when the canvas rect size has changed since the last fit.
        /// Cheap when nothing changed.
        /// </summary>
        static void Refit()
        {
            if (_hud == null) return;
            Canvas canvas = _hud.m_rootObject.GetComponentInParent<Canvas>();
            RectTransform crt = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (crt == null) return;
            // The 0.5 unit tolerance ignores float jitter. A change from 1920 to 1920.3 is
            // ignored, while a change to 1280 refits.
            Vector2 s = crt.rect.size;
            if (Mathf.Abs(s.x - _fitSize.x) > 0.5f || Mathf.Abs(s.y - _fitSize.y) > 0.5f)
            {
                Fit();
                _xpPos = new Vector2(float.NaN, float.NaN); // bar placement is canvas-relative
            }
        }

        // ---------------- XP bar ----------------

        static void BuildXp()
        {
            _xpRoot = UiKit.NewRect("TW_XpBar", _root);
            // Placed by PlaceXpBar next to the hotbar whenever it can be measured;
            // this is the pre-measure fallback.
            UiKit.Pin(_xpRoot, new Vector2(0f, 0f), new Vector2(0f, 0f), 10f, 10f, 550f, XpBarHeight);

            var bg = UiKit.NewImage(_xpRoot, "Bg", new Color(0f, 0f, 0f, 0.62f));
            UiKit.Stretch(bg.rectTransform, -1f, -1f, -1f, -1f);

            _xpFill = UiKit.NewImage(_xpRoot, "Fill", XpFill, UiKit.White);
            UiKit.Stretch(_xpFill.rectTransform, 0f, 0f, 0f, 0f);
            // The fill's width follows anchorMax.x. RefreshXp sets it to the progress fraction, so
            // 0.4 covers the left 40 percent of the bar.
            _xpFill.rectTransform.anchorMax = new Vector2(0f, 1f);

            // Numbers to the right of the bar, outlined.
            _xpText = UiKit.NewText(_xpRoot, "Label", "", 15, P.Beige, TextAnchor.MiddleLeft, true);
            // Anchored to the bar's right edge with a left-side pivot, so the label starts 8 units
            // past the end of the bar and follows its width.
            UiKit.Pin(_xpText.rectTransform, new Vector2(1f, 0.5f), new Vector2(0f, 0.5f),
                      8f, 0f, 260f, 20f);
        }

        // ---------------- Feature cluster ----------------

        static Image MakeTileFrame(RectTransform parent, float size, out Image glow, out Image icon, out Text abbr)
        {
            // Layers are created in order glow, background, icon, initials, so later layers draw
            // over earlier ones. The glow starts hidden until a feature is on. The background is
            // returned and the other layers are handed back through out parameters.
            glow = UiKit.NewImage(parent, "Glow", P.Yellow);
            UiKit.Stretch(glow.rectTransform, -4f, -4f, -4f, -4f);
            glow.gameObject.SetActive(false);
            var bg = UiKit.NewImage(parent, "Bg", TileBg);
            UiKit.Stretch(bg.rectTransform, 0f, 0f, 0f, 0f);
            icon = UiKit.NewImage(parent, "Icon", Color.white);
            icon.preserveAspect = true;
            UiKit.Stretch(icon.rectTransform, 4f, 4f, 4f, 4f);
            // The initials font is 36 percent of the tile: 52 * 0.36 rounds to 19 for feature
            // tiles, and 58 * 0.36 rounds to 21 for overlay slots.
            abbr = UiKit.NewText(parent, "Abbr", "", Mathf.RoundToInt(size * 0.36f),
                                 P.Beige, TextAnchor.MiddleCenter, true);
            UiKit.Stretch(abbr.rectTransform, 0f, 0f, 0f, 0f);
            abbr.gameObject.SetActive(false);
            return bg;
        }

        static Image MakeRadial(RectTransform parent)
        {
            // The radial shade is filled from the top, counter-clockwise. The refreshers set
            // fillAmount to the remaining fraction, so the shaded wedge shrinks as the cooldown
            // runs out.
            var cd = UiKit.NewImage(parent, "Cooldown", CdShade, UiKit.White);
            UiKit.Stretch(cd.rectTransform, 2f, 2f, 2f, 2f);
            cd.type = Image.Type.Filled;
            cd.fillMethod = Image.FillMethod.Radial360;
            cd.fillOrigin = (int)Image.Origin360.Top;
            cd.fillClockwise = false;
            cd.fillAmount = 0f;
            cd.gameObject.SetActive(false);
            return cd;
        }

        static void BuildCluster()
        {
            _cluster = UiKit.NewRect("Cluster", _root);
            // Anchored at the bottom centre of the root, 90 units up. Tick overwrites
            // anchoredPosition on every refresh to apply the user offsets.
            UiKit.Pin(_cluster, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 90f, 0f, 0f);

            // Up to 3 feature tiles side by side; laid out (and hidden) by
            // RefreshFeatures according to the active count.
            for (int i = 0; i < 3; i++)
            {
                var tile = new FeatureTile();
                // Tile i is named Feature(i + 1) and displays the feature bound to key i + 1.
                tile.Rt = UiKit.NewRect("Feature" + (i + 1), _cluster);
                // Every tile starts at x = 0; RefreshFeatures spreads the visible ones apart.
                UiKit.Pin(tile.Rt, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 0f, TileSize, TileSize);
                tile.Bg = MakeTileFrame(tile.Rt, TileSize, out tile.Glow, out tile.Icon, out tile.Abbr);
                tile.Cd = MakeRadial(tile.Rt);
                tile.CdText = UiKit.NewText(tile.Rt, "CdText", "", 20, P.Yellow, TextAnchor.MiddleCenter, true);
                UiKit.Stretch(tile.CdText.rectTransform, 0f, 0f, 0f, 0f);
                tile.CdText.gameObject.SetActive(false);

                tile.Key = UiKit.NewText(tile.Rt, "Key", "", 14, P.Gold, TextAnchor.LowerCenter, true);
                UiKit.Stretch(tile.Key.rectTransform, 3f, 1f, 3f, 3f);
                tile.Uses = UiKit.NewText(tile.Rt, "Uses", "", 13, Color.white, TextAnchor.LowerRight, true);
                UiKit.Stretch(tile.Uses.rectTransform, 3f, 3f, 3f, 1f);

                // Stays hidden until ResolveFeatures finds a feature for this key.
                tile.Rt.gameObject.SetActive(false);
                Tiles[i] = tile;
            }

            // --- Overflow readouts above the tile row (show only when they have
            // --- something to say) --------------------------------------------

            // Spell points: a plain bar, refreshed only when the numbers change.
            _ptsRow = UiKit.NewRect("SpellPoints", _cluster);
            // The readouts stack at fixed heights above the 52 unit tile row: spell points at 60,
            // short rest at 82, concentration at 102 and picks at 130.
            UiKit.Pin(_ptsRow, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 60f, PointsBarW, PointsBarH);
            var pbg = UiKit.NewImage(_ptsRow, "Bg", new Color(0f, 0f, 0f, 0.62f));
            UiKit.Stretch(pbg.rectTransform, 0f, 0f, 0f, 0f);
            _ptsFill = UiKit.NewImage(_ptsRow, "Fill", new Color(0.45f, 0.35f, 0.95f, 0.95f), UiKit.White);
            UiKit.Stretch(_ptsFill.rectTransform, 1f, 1f, 1f, 1f);
            // As with the XP bar, RefreshPoints sets anchorMax.x to the fill fraction.
            _ptsFill.rectTransform.anchorMax = new Vector2(0f, 1f);
            _ptsText = UiKit.NewText(_ptsRow, "Label", "", 13, Color.white, TextAnchor.MiddleCenter, true);
            UiKit.Stretch(_ptsText.rectTransform, 0f, 0f, 0f, 0f);
            _ptsRow.gameObject.SetActive(false);

            // Short rest: a slim progress bar with a label.
            _restRow = UiKit.NewRect("ShortRest", _cluster);
            UiKit.Pin(_restRow, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 82f, PointsBarW, 14f);
            var rbg = UiKit.NewImage(_restRow, "Bg", new Color(0f, 0f, 0f, 0.62f));
            UiKit.Stretch(rbg.rectTransform, 0f, 0f, 0f, 0f);
            _restFill = UiKit.NewImage(_restRow, "Fill", new Color(0.4f, 0.75f, 0.95f, 0.95f), UiKit.White);
            UiKit.Stretch(_restFill.rectTransform, 1f, 1f, 1f, 1f);
            _restFill.rectTransform.anchorMax = new Vector2(0f, 1f);
            // The placeholder label is replaced with a percentage on the first RefreshRest that
            // shows the row.
            _restText = UiKit.NewText(_restRow, "Label", "Short rest", 12, Color.white, TextAnchor.MiddleCenter, true);
            UiKit.Stretch(_restText.rectTransform, 0f, 0f, 0f, 0f);
            _restRow.gameObject.SetActive(false);

            // Concentration: icon + name, only while concentrating.
            _concRow = UiKit.NewRect("Concentration", _cluster);
            UiKit.Pin(_concRow, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 102f, 300f, 24f);
            _concIcon = UiKit.NewImage(_concRow, "Icon", Color.white);
            _concIcon.preserveAspect = true;
            // The icon sits at the row's left edge, and the label starts 28 units in, just past
            // the 22 unit icon.
            UiKit.Pin(_concIcon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                      0f, 0f, 22f, 22f);
            _concText = UiKit.NewText(_concRow, "Label", "", 15, P.Blue, TextAnchor.MiddleLeft, true);
            UiKit.Pin(_concText.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                      28f, 0f, 270f, 24f);
            _concRow.gameObject.SetActive(false);

            // Spell picks: a one-line reminder while picks are waiting.
            _pickRow = UiKit.NewRect("SpellPicks", _cluster);
            UiKit.Pin(_pickRow, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 130f, 360f, 22f);
            _pickText = UiKit.NewText(_pickRow, "Label", "", 15, P.Yellow, TextAnchor.MiddleCenter, true);
            UiKit.Stretch(_pickText.rectTransform, 0f, 0f, 0f, 0f);
            _pickRow.gameObject.SetActive(false);
        }

        // ---------------- Quick spell overlay ----------------

        static void BuildOverlay()
        {
            // Raised only while the modifier key is held; anchored just above the
            // active-feature cluster so both can show at once.
            float width = 8f * OverlayTile + 7f * OverlayGap;
            _overlayRoot = UiKit.NewRect("SpellBar", _root);
            // Tick replaces this position on every refresh with 170 times the HUD scale plus the
            // user offsets.
            UiKit.Pin(_overlayRoot, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 170f, width, 76f);

            // The modifier label is read once here, so the hint text stays as built until the next
            // rebuild.
            var hint = UiKit.NewText(_overlayRoot, "Hint", "Spell bar (" + UiInput.ModifierLabel() + " + 1-8)",
                                     13, P.Gray, TextAnchor.LowerCenter, true);
            UiKit.Pin(hint.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), 0f, 0f, width, PointsBarH);

            for (int i = 0; i < 8; i++)
            {
                var tile = new SpellTile();
                tile.Rt = UiKit.NewRect("Slot" + (i + 1), _overlayRoot);
                // Slot i starts at i * 64, so slot 8 starts at 448 and ends at 506, the overlay
                // width.
                UiKit.Pin(tile.Rt, new Vector2(0f, 0f), new Vector2(0f, 0f), i * (OverlayTile + OverlayGap), 0f,
                          OverlayTile, OverlayTile);
                Image bgUnused;
                // bgUnused receives MakeTileFrame's glow layer, which the overlay slots never
                // show.
                tile.Bg = MakeTileFrame(tile.Rt, OverlayTile, out bgUnused, out tile.Icon, out tile.Abbr);
                bgUnused.gameObject.SetActive(false); // plain tile: no toggle glow
                tile.Cd = MakeRadial(tile.Rt);
                // Created after the radial shade, so the dim layer draws over the cooldown sweep.
                tile.Dim = UiKit.NewImage(tile.Rt, "Dim", DimShade);
                UiKit.Stretch(tile.Dim.rectTransform, 0f, 0f, 0f, 0f);
                tile.Dim.gameObject.SetActive(false);

                tile.CdText = UiKit.NewText(tile.Rt, "CdText", "", 20, P.Yellow, TextAnchor.MiddleCenter, true);
                UiKit.Stretch(tile.CdText.rectTransform, 0f, 0f, 0f, 0f);
                tile.CdText.gameObject.SetActive(false);
                // Shows the slot number; RefreshOverlay rewrites it on every pass to add the
                // selection marker.
                tile.Num = UiKit.NewText(tile.Rt, "Num", NumStr.Of(i + 1), 15, P.Gold,
                                         TextAnchor.UpperLeft, true);
                UiKit.Stretch(tile.Num.rectTransform, 4f, 4f, 4f, 2f);
                tile.Name = UiKit.NewText(tile.Rt, "Name", "", 10, Color.white,
                                          TextAnchor.LowerCenter, true);
                UiKit.Stretch(tile.Name.rectTransform, 1f, 1f, 1f, 1f);

                SpellTiles[i] = tile;
            }
        }

        // -------------------------------------------------------------------
        // Refresh - XP bar
        // -------------------------------------------------------------------

        static void RefreshXp(CharacterRecord rec)
        {
            // The setting is read on every refresh, so switching it off hides the bar on the next
            // refresh.
            bool show = UiConfig.ShowXpBar.Value;
            UiKit.SetActive(_xpRoot, show);
            if (!show) return;

            int cap = CharacterApi.LevelCap();
            bool capped = rec.Level >= cap;
            // The bar and label are rewritten only when the level, XP or capped state differs from
            // what is shown.
            if (rec.Level != _xpLvl || rec.Xp != _xpXp || capped != _xpCapped)
            {
                _xpLvl = rec.Level;
                _xpXp = rec.Xp;
                _xpCapped = capped;

                int floor = CharacterApi.XpForLevel(rec.Level);
                int next = CharacterApi.XpForLevel(rec.Level + 1);
                // With floor 300, next 900 and XP 600, frac = (600 - 300) / 600 = 0.5. If next is
                // not above floor, the bar is shown full instead of dividing by zero or a negative
                // span.
                float frac = next > floor ? Mathf.Clamp01((float)(rec.Xp - floor) / (next - floor)) : 1f;
                // At the cap, snap a nearly full bar to full.
                if (capped && frac > 0.995f) frac = 1f;
                var a = _xpFill.rectTransform.anchorMax;
                a.x = frac;
                _xpFill.rectTransform.anchorMax = a;
                _xpFill.color = capped ? XpCapped : XpFill;
                // The label shows the total XP against the next level's threshold, not the XP
                // earned within the level.
                _xpText.text = "Lv " + rec.Level
                               + (capped ? " (cap)  " : "  ")
                               + rec.Xp + " / " + next + " XP";
            }
        }

        /// <summary>
        /// Put the xp bar just above the hotbar (or under it when there is no
        /// room above), as wide as the hotbar's eight slots. The placement is
        /// measured from the hotbar's own rect so the bar tracks the hotbar at
        /// any scale, and is re-measured periodically in case it moves.
        /// </summary>
        static void PlaceXpBar()
        {
            // Returns when the XP bar is switched off, so no measuring is done for a hidden bar.
            if (_xpRoot == null || !UiConfig.ShowXpBar.Value) return;
            if (Time.unscaledTime < _nextBarPlace) return;
            _nextBarPlace = Time.unscaledTime + 0.25f;

            Rect r = _root.rect;
            float left, bottom, right, top;
            // Default slot pitch of 70 units, used until the hotbar reports its own spacing.
            float elementSpace = 70f;
            if (_hotbar != null)
            {
                if (_hotbar.m_elementSpace > 1f) elementSpace = _hotbar.m_elementSpace;
                if (!MeasureHotbar(out left, out bottom, out right, out top))
                {
                    // Fall back to the hotbar's pivot, assuming 64x64 slots.
                    Vector3 c = _root.InverseTransformPoint(_hotbar.transform.position);
                    left = c.x - 32f;
                    // With a pitch of 70, the fallback spans c.x - 32 to c.x + 560 - 38 = c.x +
                    // 522.
                    right = c.x + 8f * elementSpace - 38f;
                    bottom = c.y - 32f;
                    top = c.y + 32f;
                }
            }
            else
            {
                // Without a hotbar, the bar goes to the root's top-left corner with a 14 unit
                // margin.
                left = r.xMin + 14f;
                right = left + 8f * elementSpace - 6f;
                top = r.yMax - 14f;
                bottom = top - 64f;
            }

            // Eight pitches minus one trailing gap: with 70, that is 560 - 6 = 554 units. The
            // width never drops below 200.
            float w = Mathf.Max(8f * elementSpace - (elementSpace - 64f), 200f);
            float gap = 5f;
            float y = top + gap;
            // Example: with top 500 and root yMax 505, 505 + 7 > 503, so the bar moves below the
            // hotbar to bottom - 5 - 7.
            if (y + XpBarHeight > r.yMax - 2f) y = bottom - gap - XpBarHeight; // no room above: under it
            y += UiConfig.XpBarOffsetY.Value;

            // Root-local anchored position (r.min is the root's bottom-left
            // corner in these same units).
            float ox = left + UiConfig.XpBarOffsetX.Value - r.xMin;
            float oy = y - r.yMin;
            // Skips rewriting when the position and width are each within 0.4 units of the last
            // placement.
            if (!float.IsNaN(_xpPos.x) && Mathf.Abs(_xpPos.x - ox) < 0.4f &&
                Mathf.Abs(_xpPos.y - oy) < 0.4f && Mathf.Abs(_xpWidth - w) < 0.4f) return;
            _xpPos = new Vector2(ox, oy);
            _xpWidth = w;
            _xpRoot.anchoredPosition = _xpPos;
            _xpRoot.sizeDelta = new Vector2(w, XpBarHeight);
            if (!_loggedLayout)
            {
                _loggedLayout = true;
                TWLog.Info("[UI] XP bar placed at (" + ox.ToString("0") + "," + oy.ToString("0")
                           + ") width " + w.ToString("0") + "; hotbar bounds x " + left.ToString("0")
                           + ".." + right.ToString("0") + " y " + bottom.ToString("0") + ".."
                           + top.ToString("0") + ", root " + r.width.ToString("0") + "x"
                           + r.height.ToString("0"));
            }
        }

        /// <summary>
        /// Union of the hotbar's active child rects, measured in the hud root's
        /// local space.
        /// </summary>
        static bool MeasureHotbar(out float xMin, out float yMin, out float xMax, out float yMax)
        {
            // Starts at the extremes so the first corner overwrites them. The result is false when
            // no active RectTransform child exists or the union has no area, and PlaceXpBar then
            // uses its pivot fallback.
            xMin = yMin = float.MaxValue;
            xMax = yMax = float.MinValue;
            var ht = _hotbar.transform;
            bool any = false;
            for (int i = 0; i < ht.childCount; i++)
            {
                var rt = ht.GetChild(i) as RectTransform;
                // Inactive children are skipped so hidden hotbar elements do not widen the
                // measured bounds.
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                rt.GetWorldCorners(Corners);
                for (int c = 0; c < 4; c++)
                {
                    // Converts each world corner into root-local space, the same space as
                    // _root.rect in PlaceXpBar.
                    var lp = _root.InverseTransformPoint(Corners[c]);
                    if (lp.x < xMin) xMin = lp.x;
                    if (lp.x > xMax) xMax = lp.x;
                    if (lp.y < yMin) yMin = lp.y;
                    if (lp.y > yMax) yMax = lp.y;
                }
                any = true;
            }
            return any && xMax > xMin && yMax > yMin;
        }

        // -------------------------------------------------------------------
        // Refresh - active features
        // -------------------------------------------------------------------

        static void ResolveFeatures(CharacterRecord rec)
        {
            // The next resolve time is set before the call, so a failing registry is retried only
            // every 1.5 seconds, not on every refresh.
            _nextFeatureResolve = Time.unscaledTime + 1.5f;
            // Cleared first, so a null list or an exception leaves no features and RefreshFeatures
            // hides every tile.
            System.Array.Clear(Active, 0, Active.Length);

            try
            {
                var all = FeatureRegistry.ActiveFor(rec);
                if (all == null) return;
                foreach (var f in all)
                {
                    if (f == null) continue;
                    // Keys 1 to 3 map to slots 0 to 2 and other keys are ignored. When two
                    // features share a key, the first one in the registry order keeps the slot.
                    int k = (int)f.Key - 1;
                    if (k < 0 || k > 2) continue;
                    if (Active[k] == null) Active[k] = f;
                }
            }
            catch (System.Exception e)
            {
                TWLog.Debug("[UI] FeatureRegistry.ActiveFor failed: " + e.Message);
            }
        }

        static void RefreshFeatures()
        {
            // Lay the visible tiles out left to right, centred on the cluster.
            int count = 0;
            for (int i = 0; i < 3; i++) if (Active[i] != null) count++;
            float total = count * TileSize + Mathf.Max(0, count - 1) * TileGap;
            // With two tiles, total = 2 * 52 + 8 = 112, so x starts at -56 + 26 = -30 and the
            // second tile sits at 30, centred on the cluster.
            float x = -total * 0.5f + TileSize * 0.5f;

            // Visible tiles are placed in key order and empty keys leave no gap, so a lone key-3
            // feature sits at the centre.
            for (int i = 0; i < 3; i++)
            {
                var tile = Tiles[i];
                var f = Active[i];
                if (tile == null) continue;
                if (f == null)
                {
                    UiKit.SetActive(tile.Rt, false);
                    // Clearing Feature makes the reset branch run again if a feature later returns
                    // to this key.
                    tile.Feature = null;
                    continue;
                }

                UiKit.SetActive(tile.Rt, true);
                string fid = f.Id;
                // A new feature object or a changed id resets the cooldown tracking and cached
                // values and rewrites the key label.
                if (!ReferenceEquals(tile.Feature, f) || tile.FeatureId != fid)
                {
                    tile.Feature = f;
                    tile.FeatureId = fid;
                    tile.MaxCd = 0f;
                    tile.PrevCd = 0f;
                    tile.LastUses = null;
                    tile.LastCdTenths = -1;
                    tile.LastSprite = null;
                    tile.Key.text = UiInput.KeyLabel(f.Key);
                }
                // Moves the tile only when its slot position changes, such as when the count of
                // visible tiles changes.
                if (tile.Pos.x != x)
                {
                    tile.Pos = new Vector2(x, 0f);
                    tile.Rt.anchoredPosition = tile.Pos;
                }
                x += TileSize + TileGap;

                Sprite icon = null;
                // A throwing Icon getter counts as having no icon.
                try { icon = f.Icon; } catch { }
                bool usePlacebo = icon == null;
                // Without an icon, the placeholder sprite is shown with the feature's initials
                // drawn over it.
                if (usePlacebo) icon = IconLibrary.Placeholder;
                if (!ReferenceEquals(icon, tile.LastSprite))
                {
                    tile.LastSprite = icon;
                    tile.Icon.sprite = icon;
                    tile.Icon.enabled = icon != null;
                    tile.Abbr.gameObject.SetActive(usePlacebo);
                    if (usePlacebo) tile.Abbr.text = IconLibrary.Initials(SafeName(f));
                }

                // If a getter throws, values read before it are kept and the rest stay at these
                // defaults: no cooldown, no uses text, glow off.
                float cdSec = 0f;
                string uses = "";
                bool on = false;
                try
                {
                    cdSec = f.CooldownLeft;
                    uses = f.UsesText ?? "";
                    on = f.IsOn;
                }
                catch { }

                // Radial proportion against the longest observed cooldown.
                if (cdSec > tile.MaxCd || (cdSec > 0f && tile.PrevCd <= 0f)) tile.MaxCd = cdSec;
                tile.PrevCd = cdSec;
                // 3.42 seconds becomes 35 tenths. Anything at or below 0.05 counts as ready, and
                // the sweep and text update only when the tenths value changes.
                int tenths = cdSec > 0.05f ? Mathf.CeilToInt(cdSec * 10f) : 0;
                if (tenths != tile.LastCdTenths)
                {
                    tile.LastCdTenths = tenths;
                    bool cooling = tenths > 0;
                    UiKit.SetActive(tile.Cd, cooling);
                    UiKit.SetActive(tile.CdText, cooling);
                    if (cooling)
                    {
                        tile.Cd.fillAmount = tile.MaxCd > 0.05f ? Mathf.Clamp01(cdSec / tile.MaxCd) : 1f;
                        // From 10 seconds up, whole seconds are shown, so 12.3 reads 13. Below
                        // that, tenths are passed to NumStr.Tenth.
                        tile.CdText.text = tenths >= 100 ? NumStr.Of(Mathf.CeilToInt(cdSec)) : NumStr.Tenth(tenths);
                    }
                }

                // Compared by value, so an unchanged uses string is not reassigned.
                if (!string.Equals(tile.LastUses, uses))
                {
                    tile.LastUses = uses;
                    tile.Uses.text = uses;
                }
                if (on != tile.LastOn)
                {
                    tile.LastOn = on;
                    UiKit.SetActive(tile.Glow, on);
                }
            }
        }

        static string SafeName(IActiveFeature f)
        {
            // Uses the feature name, or the prettified id when the name is empty, and "?" if
            // either getter throws.
            try { return string.IsNullOrEmpty(f.Name) ? UiText.Pretty(f.Id) : f.Name; }
            catch { return "?"; }
        }

        // -------------------------------------------------------------------
        // Refresh - overflow readouts (spell points / concentration / short
        // rest / spell picks)
        // -------------------------------------------------------------------

        static void RefreshPoints(CharacterRecord rec)
        {
            int max = SpellPoints.MaxFor(rec.Class, rec.Level);
            int cur = SpellPoints.Current(rec);
            // Nothing changes unless the current or maximum points differ from the last values
            // shown.
            if (cur == _ptsCur && max == _ptsMax) return;
            _ptsCur = cur;
            _ptsMax = max;
            // A maximum of zero or less hides the row.
            if (max <= 0) { UiKit.SetActive(_ptsRow, false); return; }
            UiKit.SetActive(_ptsRow, true);
            // 3 of 8 points fills 0.375 of the bar; the clamp keeps a current value above the
            // maximum at full width.
            _ptsFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01((float)cur / max), 1f);
            _ptsText.text = "Spell points " + cur + " / " + max;
        }

        static void RefreshConcentration()
        {
            string id = null;
            // An exception from the getter is treated the same as not concentrating.
            try { id = SpellEngine.Concentrating; } catch { }
            if (string.IsNullOrEmpty(id))
            {
                // The row is hidden once, when concentration ends, rather than on every refresh.
                if (_concId != null)
                {
                    _concId = null;
                    UiKit.SetActive(_concRow, false);
                }
                return;
            }
            if (!string.Equals(id, _concId))
            {
                _concId = id;
                _concText.text = "Concentrating: " + UiText.SpellName(id);
                UiKit.SetActive(_concRow, true);
            }
            // The icon is looked up on every refresh, not only when the id changes, and the sprite
            // is reassigned only when it differs.
            Sprite icon = IconLibrary.Spell(id) ?? IconLibrary.Placeholder;
            if (!ReferenceEquals(_concIcon.sprite, icon))
            {
                _concIcon.sprite = icon;
                _concIcon.enabled = icon != null;
            }
        }

        static void RefreshRest()
        {
            float progress = CharacterApi.ShortRestProgress;
            // Progress at or below 0.005 counts as no rest in progress. The -1 sentinel means the
            // row is already hidden.
            if (progress <= 0.005f)
            {
                if (_restPct != -1)
                {
                    _restPct = -1;
                    UiKit.SetActive(_restRow, false);
                }
                return;
            }
            // 0.427 becomes 43 percent. The fill and text update only when the whole percentage
            // changes.
            int pct = Mathf.Clamp(Mathf.RoundToInt(progress * 100f), 0, 100);
            if (pct == _restPct) return;
            if (_restPct == -1) UiKit.SetActive(_restRow, true);
            _restPct = pct;
            var a = _restFill.rectTransform.anchorMax;
            a.x = pct / 100f;
            _restFill.rectTransform.anchorMax = a;
            _restText.text = "Short rest " + NumStr.Of(pct) + "%";
        }

        static void RefreshPickReminder(CharacterRecord rec)
        {
            if (_pickRow == null) return;
            // The cheap pending counts on the record are checked first, so the reminder hides at
            // once when they drop to zero, without waiting for the one-second timer.
            if (rec.PendingCantripPicks + rec.PendingSpellPicks <= 0)
            {
                if (_pickShown != null)
                {
                    _pickShown = null;
                    UiKit.SetActive(_pickRow, false);
                }
                return;
            }
            if (Time.unscaledTime < _nextPickCheck) return;
            // SpendablePicks and the message building run at most once per second while picks are
            // pending.
            _nextPickCheck = Time.unscaledTime + 1f;

            string msg = null;
            try
            {
                int cantrips, spells;
                // The spendable counts can be zero even when the record shows pending picks; the
                // message then stays null and the row hides.
                SpellEngine.SpendablePicks(rec, out cantrips, out spells);
                if (cantrips + spells > 0)
                    msg = "Spell picks: " + SpellPickData.Describe(new PickCount(cantrips, spells))
                          + " - press " + UiInput.SheetKeyLabel();
            }
            catch (System.Exception e)
            {
                TWLog.Debug("[UI] pick reminder failed: " + e.Message);
            }

            if (msg == null)
            {
                if (_pickShown != null)
                {
                    _pickShown = null;
                    UiKit.SetActive(_pickRow, false);
                }
                return;
            }
            // String comparison avoids reassigning the same text.
            if (msg == _pickShown) return;
            _pickShown = msg;
            _pickText.text = msg;
            UiKit.SetActive(_pickRow, true);
        }

        // -------------------------------------------------------------------
        // Refresh - quick spell overlay
        // -------------------------------------------------------------------

        static void RefreshOverlay(CharacterRecord rec, Player p)
        {
            bool armorOk = CharacterApi.IsArmorProficient(p);
            for (int i = 0; i < 8; i++)
            {
                var tile = SpellTiles[i];
                if (tile == null) continue;
                // A missing or short spell bar makes the slot empty.
                string id = rec.SpellBar != null && i < rec.SpellBar.Length ? rec.SpellBar[i] : null;
                bool empty = string.IsNullOrEmpty(id);

                // The selection is resolved for each tile on every pass, and Num is rewritten
                // without caching.
                bool selected = i == SpellSelection.Resolve(rec.SpellBar, rec.SelectedSpellSlot);
                tile.Num.text = (selected ? "▶ " : "") + NumStr.Of(i + 1);

                // A new spell id clears the cached sprite and cooldown and updates the name label.
                if (!string.Equals(id, tile.Id))
                {
                    tile.Id = id;
                    tile.LastSprite = null;
                    tile.LastCdTenths = -1;
                    tile.Name.text = empty ? "" : UiText.SpellName(id);
                }

                // An empty slot hides all of its layers. The cached cooldown and dim values stay
                // as they were.
                if (empty)
                {
                    UiKit.SetActive(tile.Icon, false);
                    UiKit.SetActive(tile.Abbr, false);
                    UiKit.SetActive(tile.Cd, false);
                    UiKit.SetActive(tile.CdText, false);
                    UiKit.SetActive(tile.Dim, false);
                    continue;
                }

                UiKit.SetActive(tile.Icon, true);
                Sprite icon = IconLibrary.Spell(id);
                Sprite show = icon ?? IconLibrary.Placeholder;
                // Rewrites when the sprite changes, or when the initials' visibility disagrees
                // with whether a real icon exists: shown despite an icon, or hidden without one.
                if (!ReferenceEquals(show, tile.LastSprite) ||
                    tile.Abbr.gameObject.activeSelf == (icon != null))
                {
                    tile.LastSprite = show;
                    tile.Icon.sprite = show;
                    tile.Icon.enabled = show != null;
                    bool usePlacebo = icon == null;
                    tile.Abbr.gameObject.SetActive(usePlacebo);
                    if (usePlacebo) tile.Abbr.text = IconLibrary.Initials(UiText.SpellName(id));
                }

                SpellDef def = null;
                float cd = 0f;
                // If either call throws, def stays null and cd stays 0. That hides the cooldown
                // and dims the slot, because Castable returns false for a null def.
                try
                {
                    def = SpellEngine.Get(id);
                    cd = SpellEngine.CooldownLeft(id);
                }
                catch { }

                int tenths = cd > 0.05f ? Mathf.CeilToInt(cd * 10f) : 0;
                if (tenths != tile.LastCdTenths)
                {
                    tile.LastCdTenths = tenths;
                    bool cooling = tenths > 0;
                    UiKit.SetActive(tile.Cd, cooling);
                    UiKit.SetActive(tile.CdText, cooling);
                    if (cooling)
                    {
                        // The denominator is the spell's own cooldown. With a 10 second cooldown
                        // and 4 seconds left, the fill is 0.4. Without a definition, the fill is
                        // measured against max(cd, 1), so it shows full.
                        float max = def != null && def.Cooldown > 0.05f ? def.Cooldown : Mathf.Max(cd, 1f);
                        tile.Cd.fillAmount = Mathf.Clamp01(cd / max);
                        tile.CdText.text = tenths >= 100 ? NumStr.Of(Mathf.CeilToInt(cd)) : NumStr.Tenth(tenths);
                    }
                }

                // The dim layer is toggled only when castability changes from the last pass.
                bool dim = !Castable(rec, def, armorOk);
                if (dim != tile.LastDim)
                {
                    tile.LastDim = dim;
                    UiKit.SetActive(tile.Dim, dim);
                }
            }
        }

        /// <summary>
        /// Whether the spell could be cast right now, judged by
        /// SpellEngine.PreviewFailure; the overlay dims slots where it could not.
        /// </summary>
        internal static bool Castable(CharacterRecord rec, SpellDef def, bool armorOk)
        {
            // A spell without a definition counts as not castable.
            if (def == null) return false;
            // Any non-null result from PreviewFailure counts as a failure and dims the slot.
            return SpellEngine.PreviewFailure(Player.m_localPlayer, rec, def) == null;
        }
    }
}
