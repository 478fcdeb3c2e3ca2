/*
 * Drives a right-click navigation menu and the sail-mode flight overlays from two per-frame entry
 * points: Update reads mouse and keyboard, and Draw (or DrawAfterOverview, when the orbital
 * overview drew first) paints with IMGUI. All state is static. Update opens the menu on a short
 * right click, HandleMenuInput and HandleTypedInput then walk the player through up to three
 * levels, and the chosen command goes to EveNav.Issue or to a NavApi extension item. BuildLayout
 * computes every rectangle once per menu state, and both the input handlers and the draw code read
 * those cached arrays, so any state change must clear _layoutValid. The HUD, target marker,
 * heading arrow, predicted path and orbit ring read EveNav's active navigation each frame and
 * project universe positions to the screen through AstroPicker.
 */
using System;
using System.Collections.Generic;
using EveNavD.Core;
using UnityEngine;

namespace EveNavD.Nav
{
    // The right-click navigation menu (short right click, no drag).
    //   level 0: commands -- label left, current range right. Approach/Orbit/
    //            Keep open a range list the player can set per command.
    //   level 1: range presets 250 m / 500 m / 1 / 2 / 5 / 10 / 15 / 25 / 50 /
    //            100 km, plus Custom... (typed input box)
    //   level 2: typed custom range, Enter or a click outside applies it.
    // Scroll wheel nudges the range of the command row under the cursor.
    // Also draws the sail HUD, the target marker, the heading arrow, the
    // predicted flight path and the target orbit ring.
    internal static class NavUI
    {
        /// <summary>
        /// Picks the command set BuildLayout offers. Space has a valid picked target and gets the
        /// movement commands plus the visible extension items. SpaceNoTarget gets only Stop.
        /// Starmap gets align and warp, or align alone when warp is gated for the target.
        /// </summary>
        internal enum MenuCtx
        {
            Space,
            SpaceNoTarget,
            Starmap
        }

        /// <summary>
        /// Set on every open and read by BuildLayout to choose the key list; Update closes an open
        /// menu of any other context once the starmap is showing.
        /// </summary>
        private static MenuCtx _ctx = MenuCtx.Space;
        /// <summary>
        /// The order here is the row order of the space menu; BuildSpaceKeys drops warp when
        /// WarpAllowed said no, then appends extension keys after these.
        /// </summary>
        private static readonly string[] SpaceModes = { "approach", "orbit", "keep", "align", "warp" };

        // right-click with no target: ships can only cancel the current route.
        private static readonly string[] StopOnly = { "stop" };

        // Starmap menu: no approach/orbit/keep here -- only align and warp.
        private static readonly string[] StarmapModes = { "align", "warp" };

        // Starmap WITHOUT warp: cross-system target that cannot warp.
        private static readonly string[] StarmapAlignOnly = { "align" };

        /// <summary>
        /// 0 = command list, 1 = preset list beside it, 2 = typed-input box. BuildLayout sizes the
        /// side panel from this value, so every change of _level is followed by a BuildLayout call
        /// or a cleared _layoutValid.
        /// </summary>
        private static int _level;
        /// <summary>
        /// The range command whose preset list is open; ApplyRangeCommand and ConfirmTypedValue
        /// store and issue with it, and _subKey only feeds the log line.
        /// </summary>
        private static NavMode _subMode = NavMode.None;
        private static string _subKey = "";
        /// <summary>
        /// Holds at most MaxDigits digit characters, as only AppendDigit and Backspace change it
        /// while typing; _inputFresh marks it as the prefilled current range, so the first typed
        /// digit replaces it instead of appending.
        /// </summary>
        private static string _input = "";
        private static bool _inputFresh;
        /// <summary>
        /// Frame in which OpenForTarget opened the menu; HandleMenuInput ignores a right-button
        /// press in that same frame so it cannot close the menu it just opened.
        /// </summary>
        private static int _openFrame = -1;
        private static bool _open;
        /// <summary>
        /// The opening click in real GUI pixels, kept unscaled so BuildLayout can place the panel
        /// again at whatever scale is current.
        /// </summary>
        private static Vector2 _openPos;
        private static NavTarget _target;
        /// <summary>
        /// Indexes the rects of the current level (_itemRects at level 0, _subRects at level 1);
        /// _mainHover keeps the last command row under the cursor and sets the side panel's height
        /// on screen.
        /// </summary>
        private static int _hover = -1;
        private static int _mainHover = -1;
        /// <summary>
        /// The right-button press that ShortRightClick measures when the button comes back up:
        /// whether it was seen, when, and where in real pixels.
        /// </summary>
        private static bool _rdown;
        private static float _rtime;
        private static Vector2 _rpos;
        /// <summary>
        /// Frames left during which ShouldBlockInput stays true after a close.
        /// </summary>
        private static int _blockFrames;
        /// <summary>
        /// Starts at -10 so the first locked-cursor warning passes the 3 s throttle in TryOpen at
        /// once.
        /// </summary>
        private static float _warnedLockedAt = -10f;
        /// <summary>
        /// Seconds the cursor has stayed locked in sail mode; Update resets it whenever the cursor
        /// is free, and DrawSailHint stops showing after 25 s.
        /// </summary>
        private static float _sailHintTime;

        // range presets in m; the entry after the last one is Custom...
        private static readonly double[] Presets =
            { 250, 500, 1000, 2000, 5000, 10000, 15000, 25000, 50000, 100000 };
        /// <summary>
        /// Equals 10: the eleventh row of the preset list, the Custom... entry after the ten
        /// presets, used by both the click handler and the drawer.
        /// </summary>
        private static readonly int CustomKeyIndex = Presets.Length;

        /// <summary>
        /// Result of WarpAllowed for the current target, refreshed at the top of every BuildLayout;
        /// ReportWarpGate, IsEnabled and BuildSpaceKeys read it during that same rebuild.
        /// </summary>
        private static bool _warpAllowed = true;
        /// <summary>
        /// Cleared by every open, close and level change; the rect and key arrays below describe
        /// the current menu only after BuildLayout sets this again.
        /// </summary>
        private static bool _layoutValid;
        private static Rect _panelRect;
        private static float _headerH;
        /// <summary>
        /// Parallel arrays: row i has rect _itemRects[i], key _itemKeys[i] and enabled state
        /// _itemEnabled[i], all replaced together in BuildLayout.
        /// </summary>
        private static Rect[] _itemRects = new Rect[0];
        private static string[] _itemKeys = new string[0];
        private static bool[] _itemEnabled = new bool[0];
        /// <summary>
        /// Side-panel rows at level 1, empty at levels 0 and 2, so HitTest on them finds nothing
        /// there.
        /// </summary>
        private static Rect[] _subRects = new Rect[0];
        private static string[] _subKeys = new string[0];
        private static Rect _subRect;
        /// <summary>
        /// Placed whenever a side panel exists but only used at level 2, for drawing and for the
        /// click-outside test that confirms the typed value.
        /// </summary>
        private static Rect _inputBox;
        /// <summary>
        /// astroId of the last target ReportWarpGate logged, -1 before any.
        /// </summary>
        private static int _loggedGateAstro = -1;
        /// <summary>
        /// Caps typed input at five digits, so the largest custom range is 99999 m.
        /// </summary>
        private const int MaxDigits = 5;

        public static bool MenuOpen => _open;
        /// <summary>
        /// True while the menu is open and for the frames Close adds afterwards, so the click that
        /// closed the menu is not also taken by the game.
        /// </summary>
        public static bool ShouldBlockInput => _open || _blockFrames > 0;

        // --- styles shared with the other panels --------------------------
        private static GUIStyle _title => Ui.StyleTitle;
        private static GUIStyle _label => Ui.StyleLabel;
        private static GUIStyle _labelRight => Ui.StyleLabelRight;
        private static GUIStyle _labelActive => Ui.StyleLabelActive;
        private static GUIStyle _item => Ui.StyleItem;
        private static GUIStyle _itemHover => Ui.StyleItemHover;
        private static GUIStyle _itemDisabled => Ui.StyleItemDisabled;
        private static GUIStyle _hint => Ui.StyleHint;
        private static GUIStyle _hintLeft => Ui.StyleHintLeft;
        private static GUIStyle _hintRight => Ui.StyleHintRight;
        private static GUIStyle _inputStyle => Ui.StyleInput;

        private static float _px => Ui.PxScale;

        // shared drawing and input helpers live in EveNavD.Core.Ui; the frame
        // of the last GUI click is kept in Ui.LastClickFrame.
        private static int LastClickFrame
        {
            get => Ui.LastClickFrame;
            set => Ui.LastClickFrame = value;
        }
        /// <summary>
        /// One-line forwards to the shared Ui helpers so the drawing code below reads short; all
        /// behaviour of these helpers sits in Ui.
        /// </summary>
        private static void Fill(Rect r, Color c) => Ui.Fill(r, c);

        private static void Border(Rect r, Color c) => Ui.Border(r, c);

        private static void Lbl(Rect r, string text, GUIStyle style) => Ui.Lbl(r, text, style);

        private static void PrepareDraw(float scale) => Ui.PrepareDraw(scale);

        private static float CurrentScale() => Ui.CurrentScale();

        private static Vector2 VirtualMouse(float scale) => Ui.MouseToVirtual(scale);

        // true while the cursor is released for UI use
        private static bool CursorFree => Ui.CursorFree;

        private static string FmtDist(double u) => Ui.FmtDist(u);

        private static string FmtPreset(double u) => Ui.FmtPreset(u);

        private static string FmtSpeed(double s) => Ui.FmtSpeed(s);

        private static void Tip(string s) => Ui.Tip(s);

        // -------------------------------------------------------------------

        public static void Update()
        {
            // The post-close block runs down here, first thing each frame, so the value 2 set by
            // Close covers the closing frame and the one after it.
            if (_blockFrames > 0) _blockFrames--;
            var gd = GameMain.data;
            var player = GameMain.mainPlayer;
            // No game data or player means no game is running: close the menu and clear all EveNav
            // state before anything else reads it.
            if (gd == null || player == null)
            {
                if (_open) Close();
                EveNav.ResetAll();   // quit-to-title: no stale remembered range
                return;
            }

            bool starmap = StarmapActive();
            bool gui = false;
            // If reading inFullscreenGUI throws, the game is treated as having no fullscreen
            // window open.
            try { gui = VFInput.inFullscreenGUI; } catch { }

            // Starmap branch: no sail-mode, alive or cursor-free checks apply here; the menu opens
            // only over a hovered star, planet or hive and offers align/warp.
            if (starmap)
            {
                float s = CurrentScale();

                if (_open)
                {
                    // A space menu still open when the map comes up is closed rather than shown
                    // with the wrong command set.
                    if (_ctx != MenuCtx.Starmap) { Close(); return; }
                    if (!_layoutValid) BuildLayout(s);
                    // Left presses are written to the shared Ui.LastClickFrame before the menu
                    // handlers consume them.
                    if (Input.GetMouseButtonDown(0)) LastClickFrame = Time.frameCount;
                    if (_level == 2) HandleTypedInput(s);
                    else HandleMenuInput(s);
                    return;
                }

                // Pausing only stops new opens; a menu already open keeps handling input above.
                if (GameMain.isPaused) return;

                if (!ShortRightClick()) return;

                NavTarget t = StarmapHoverTarget();
                if (t != null)
                {
                    // GuiMouse is in real pixels; OpenForTarget also stamps _openFrame, unlike
                    // TryOpen.
                    OpenForTarget(t, GuiMouse(), MenuCtx.Starmap);
                }
                return;
            }

            // Space menus need sail mode itself: a fullscreen window, pause, death, leaving sail
            // mode or fast travel all close any open menu.
            if (gui || GameMain.isPaused || !player.isAlive || !player.sailing || player.fastTravelling)
            {
                if (_open) Close();
                return;
            }

            float scale = CurrentScale();

            // Time counts only while the cursor stays locked; freeing it restarts the 25 s window
            // in DrawSailHint.
            if (!CursorFree) _sailHintTime += Time.unscaledDeltaTime;
            else _sailHintTime = 0f;

            if (_open)
            {
                _rdown = false;   // a right-click drag must not re-open here
                // the cursor was locked again: close the menu
                if (!CursorFree) { Close(); return; }
                if (!_layoutValid) BuildLayout(scale);
                if (Input.GetMouseButtonDown(0)) LastClickFrame = Time.frameCount;
                if (_level == 2) HandleTypedInput(scale);
                else HandleMenuInput(scale);
                return;
            }

            // cursor free + left click on the HUD checkbox toggles it
            // (only in sail mode, where the HUD is drawn at all)
            if (CursorFree && Input.GetMouseButtonDown(0))
            {
                // Uses the same HudLayout as DrawHud, so the clickable area is exactly the drawn
                // checkbox row; its zero width when no box is drawn keeps clicks from toggling.
                HudLayout(scale, out _, out var check);
                if (check.width > 0 && check.Contains(VirtualMouse(scale)))
                {
                    NavCfg.ShowFlightPath.Value = !NavCfg.ShowFlightPath.Value;
                    return;
                }
            }

            // ShortRightClick records the right-button press, so it has to run on the press frame;
            // a frame that returns earlier leaves _rdown unset and that release is ignored.
            if (!ShortRightClick()) return;

            TryOpen(GuiMouse());
        }

        private static Vector2 GuiMouse()
        {
            // Input.mousePosition counts y up from the bottom of the screen while IMGUI counts
            // down from the top, hence the flip; the result is still in real pixels, and TryOpen
            // and BuildLayout divide by the scale.
            return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        }

        // a right click only opens the menu for a quick press: holding the
        // right button to RMB-drag the camera must not pop it open on release
        private static bool ShortRightClick()
        {
            if (Input.GetMouseButtonDown(1)) { _rdown = true; _rtime = Time.unscaledTime; _rpos = Input.mousePosition; }
            // Only a release that follows a recorded press counts.
            if (!_rdown || !Input.GetMouseButtonUp(1)) return false;
            _rdown = false;
            // Example: press at 10.00 s and release at 10.25 s after 5 px of travel gives held
            // 0.25 and moved 5, so the menu may open; a 0.4 s hold or a 12 px drag returns false.
            // Distances are real screen pixels.
            float held = Time.unscaledTime - _rtime;
            float moved = ((Vector2)Input.mousePosition - _rpos).magnitude;
            return held <= 0.3f && moved <= 8f;
        }

        private static bool StarmapActive()
        {
            try
            {
                var u = UIRoot.instance;
                // Any exception while walking the UI tree counts as no starmap.
                return u != null && u.uiGame != null && u.uiGame.starmap != null
                    && u.uiGame.starmap.active;
            }
            catch { return false; }
        }

        // StarmapHoverTarget(): which star / planet / hive does the map
        // cursor point at? No projection: the starmap exposes its hit objects.
        private static NavTarget StarmapHoverTarget()
        {
            try
            {
                var u = UIRoot.instance;
                var sm = u != null && u.uiGame != null ? u.uiGame.starmap : null;
                if (sm == null) return null;
                // Checked in the order planet, hive, star: when several hover objects are set at
                // once, the planet wins. Any exception returns null and nothing opens.
                if (sm.mouseHoverPlanet != null && sm.mouseHoverPlanet.planet != null)
                    return NavTarget.FromPlanet(sm.mouseHoverPlanet.planet);
                if (sm.mouseHoverHive != null && sm.mouseHoverHive.hive != null)
                    return NavTarget.FromHive(sm.mouseHoverHive.hive);
                if (sm.mouseHoverStar != null && sm.mouseHoverStar.star != null)
                    return NavTarget.FromStar(sm.mouseHoverStar.star);
            }
            catch { }
            return null;
        }

        private static void TryOpen(Vector2 guiPoint)
        {
            // while the cursor is still locked the right click is swallowed
            // here; with a body under the cursor, tell the player why no menu
            // opens (at most once every 3 s).
            if (!CursorFree)
            {
                // AstroPicker.Pick is only consulted here to decide whether a warning is worth
                // showing; the click itself is never used while the cursor is locked.
                if (Time.unscaledTime - _warnedLockedAt > 3f
                    && AstroPicker.Pick(guiPoint) != null)
                {
                    _warnedLockedAt = Time.unscaledTime;
                    Tip(L10n.T("按 Tab 释放鼠标后才能使用右键菜单",
                               "Press Tab to free the cursor, then right click"));
                }
                return;
            }
            if (PointOverGameUi())
            {
                // a game window under the cursor takes the click
                if (_open) Close();
                return;
            }
            // The overview expects virtual coordinates: a GUI point (1200, 600) at scale 1.5
            // becomes (800, 400).
            float scale = CurrentScale();
            // a right click on the orbital overview belongs to the overview
            bool overviewUnderCursor = OverviewApi.BlocksPointer(
                new Vector2(guiPoint.x / scale, guiPoint.y / scale));
            if (overviewUnderCursor) return;

            var astro = AstroPicker.Pick(guiPoint);
            // Empty space with no active navigation opens nothing; with navigation running, the
            // same click opens the Stop-only menu (SpaceNoTarget) so the route can be cancelled.
            if (astro == null && !EveNav.Active)
            {
                if (_open) Close();
                return;
            }
            // All menu state is reset together, as in OpenForTarget; clearing _layoutValid makes
            // the next Update or Draw build the layout at the new position.
            _target = astro;
            _ctx = astro != null ? MenuCtx.Space : MenuCtx.SpaceNoTarget;
            _openPos = guiPoint;
            _open = true;
            _level = 0;
            _subMode = NavMode.None;
            _input = "";
            _hover = -1; _mainHover = -1;
            _layoutValid = false;
        }

        // true while the game's own IMGUI reports the pointer over its GUI
        private static bool PointOverGameUi()
        {
            try { return VFInput.onGUI; }
            catch { return false; }
        }

        public static void Close()
        {
            // after our own close, block game input for two more frames so the
            // closing click does not pass through
            if (_open) _blockFrames = 2;
            // Everything describing an open menu goes back to its closed values; _target and _ctx
            // are left as they are and are overwritten by the next open.
            _open = false; _level = 0; _subMode = NavMode.None; _input = "";
            _hover = -1; _mainHover = -1;
            _layoutValid = false;
        }

        /// <summary>
        /// Entry for callers outside this class; this form always opens the space command set.
        /// </summary>
        public static void OpenForTarget(NavTarget target, Vector2 guiPoint)
        {
            OpenForTarget(target, guiPoint, MenuCtx.Space);
        }

        public static void OpenForTarget(NavTarget target, Vector2 guiPoint, MenuCtx ctx)
        {
            // A null or invalid target leaves the current menu state untouched, including an
            // already open menu.
            if (target == null || !target.valid) return;
            _target = target;
            _ctx = ctx;
            _openFrame = Time.frameCount;
            _openPos = guiPoint;
            _open = true;
            _level = 0;
            _subMode = NavMode.None;
            _input = "";
            _hover = -1; _mainHover = -1;
            _layoutValid = false;
        }

        // -------------------------------------------------------------------

        private static void HandleMenuInput(float scale)
        {
            // The cursor in virtual units, the coordinate space of every rect BuildLayout builds.
            Vector2 m = VirtualMouse(scale);

            // Right button steps back one level: from the preset list to the command list, or from
            // the command list to closed.
            if (Input.GetMouseButtonDown(1))
            {
                if (Time.frameCount == _openFrame) return;
                if (_level == 1) { _level = 0; BuildLayout(scale); }
                else Close();
                return;
            }

            if (_level == 0)
            {
                _hover = HitTest(_itemRects, m);
                _mainHover = _hover;
                // scroll wheel over a movement command nudges that command's
                // range: wheel up x1.25, down x0.8
                if (_hover >= 0 && IsRangeKey(_itemKeys[_hover]))
                {
                    NavMode mode = ModeOf(_itemKeys[_hover]);
                    float dy = Input.mouseScrollDelta.y;
                    if (Mathf.Abs(dy) > 0.01f)
                    {
                        // Example: a 1 km range wheeled up once becomes 1.25 km, wheeled down once
                        // 800 m; one step up and one down gives the same value again since 1.25 x
                        // 0.8 = 1. The row's right-hand value follows on the next draw, as
                        // DrawMenu calls ModeRight every frame.
                        double cur = EveNav.RangeFor(mode);
                        double next = cur * (dy > 0 ? 1.25d : 0.8d);
                        EveNav.SetRangeFor(mode, next);
                    }
                }
                // A left click at level 0 is resolved by HandleMainClick against the _hover just
                // computed.
                if (Input.GetMouseButtonDown(0))
                    HandleMainClick(scale, m);
                return;
            }

            // level 1: range preset list; the main rows stay hoverable so the
            // player can switch between Approach / Orbit / Keep ranges directly
            int mainHover = HitTest(_itemRects, m);
            // Only a row under the cursor updates _mainHover; moving into the side panel keeps the
            // last row. The side panel itself stays in place until the next BuildLayout.
            if (mainHover >= 0 && mainHover != _mainHover) _mainHover = mainHover;
            // From here _hover indexes _subRects; DrawMenu never highlights command rows at level
            // 1.
            _hover = HitTest(_subRects, m);
            if (Input.GetMouseButtonDown(0))
            {
                if (_hover >= 0)
                {
                    // Custom... prefills the box with the current range rounded to whole metres,
                    // e.g. 1250.4 becomes 1250, and marks it fresh so typing a digit replaces it.
                    if (_hover == CustomKeyIndex)
                    {
                        _level = 2;
                        _input = ((long)Math.Round(EveNav.RangeFor(_subMode))).ToString();
                        _inputFresh = true;
                        BuildLayout(scale);
                    }
                    else
                    {
                        // Preset rows map index to metres, e.g. index 3 sets 2000; the range is
                        // stored first, then ApplyRangeCommand issues the command with it.
                        EveNav.SetRangeFor(_subMode, Presets[_hover]);
                        ApplyRangeCommand();
                    }
                }
                else if (_panelRect.Contains(m))
                {
                    // click on the main panel: back to level 0 and handle the
                    // row under the cursor right away
                    _level = 0;
                    // The layout is rebuilt before the hit test so _hover refers to the level-0
                    // rows again.
                    BuildLayout(scale);
                    _hover = HitTest(_itemRects, m); _mainHover = _hover;
                    HandleMainClick(scale, m);
                }
                else if (!_subRect.Contains(m))
                {
                    // A click inside the side panel but not on a row, such as its header, falls
                    // through and does nothing.
                    Close();
                }
            }
        }

        private static void HandleMainClick(float scale, Vector2 m)
        {
            // A click on a disabled row does nothing; only a click outside both panels closes the
            // menu.
            if (_hover >= 0 && _itemEnabled[_hover])
            {
                string key = _itemKeys[_hover];
                // Range commands never issue on this click, they open their preset list;
                // everything else, including extension keys, goes to Activate and then closes the
                // menu.
                if (IsRangeKey(key))
                {
                    _level = 1;
                    _subMode = ModeOf(key);
                    _subKey = key;
                    _input = "";
                    BuildLayout(scale);
                }
                else
                {
                    Activate(key);
                    Close();
                }
            }
            else if (!_panelRect.Contains(m) && !_subRect.Contains(m))
                Close();
        }

        // index of the rect containing p, or -1
        private static int HitTest(Rect[] rects, Vector2 p)
        {
            // Rows are 28 high on a 30 step, so the rects built here never overlap and the first
            // match is the only one.
            for (int i = 0; i < rects.Length; i++) if (rects[i].Contains(p)) return i;
            return -1;
        }

        private static bool IsRangeKey(string key)
        {
            // Exactly the keys that have a range and a preset list; warp maps to Approach in
            // ModeOf but is not a range key.
            return key == "approach" || key == "orbit" || key == "keep";
        }

        // preset/Enter chosen from the menu: the range is already stored,
        // now navigate with the exact range just applied.
        private static void ApplyRangeCommand()
        {
            // Target and mode are checked again because the menu can stay open while the target
            // turns invalid; every failing path still closes the menu.
            if (_target == null || !_target.valid
                || (_subMode != NavMode.Approach && _subMode != NavMode.Orbit
                    && _subMode != NavMode.KeepRange))
            { Close(); return; }
            var player = GameMain.mainPlayer;
            if (player == null || !player.sailing)
            {
                Tip(L10n.T("只能在航行模式下使用", "Only available in sail mode"));
                Close();
                return;
            }
            Log.Info("Menu issued " + _subMode + " (clicked '" + _subKey + "', range "
                + FmtDist(EveNav.RangeFor(_subMode)) + ") -> " + _target.name);
            // Passes false as the third argument, unlike the warp row in Activate, which passes
            // true.
            EveNav.Issue(_subMode, _target, false);
            Tip(ModeLabel(_subMode) + "  ·  " + _target.name + "  ·  "
                + FmtDist(EveNav.RangeFor(_subMode)));
            Close();
        }

        // digit keys type a custom distance; Backspace deletes, Enter applies,
        // Esc or right click go back to the preset list.
        private static void HandleTypedInput(float scale)
        {
            Vector2 m = VirtualMouse(scale);
            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape))
            { _level = 1; BuildLayout(scale); return; }

            // Top-row and keypad digits both type; KeyCode.Alpha0 + i relies on consecutive key
            // codes, so i = 7 gives Alpha7 and Keypad7.
            for (int i = 0; i <= 9; i++)
                if (Input.GetKeyDown(KeyCode.Alpha0 + i) || Input.GetKeyDown(KeyCode.Keypad0 + i))
                    AppendDigit(i);
            // Backspace also ends the fresh state: after Custom... on 1250, Backspace gives 125
            // and further digits append to it.
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                if (_input.Length > 0) _input = _input.Substring(0, _input.Length - 1);
                _inputFresh = false;
            }
            if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
            { ConfirmTypedValue(); return; }
            // clicking outside the box counts as leaving it: confirm there, so
            // a menu that closes under the player never throws a value away.
            if (Input.GetMouseButtonDown(0) && !_inputBox.Contains(m)) ConfirmTypedValue();
        }

        private static void AppendDigit(int d)
        {
            // Example: prefilled 1250 and fresh, typing 8 gives 8, then 0 gives 80; once five
            // digits are there, further digits are dropped.
            if (_inputFresh) { _input = ""; _inputFresh = false; }
            if (_input.Length >= MaxDigits) return;
            _input += (char)('0' + d);
        }

        private static void ConfirmTypedValue()
        {
            double v;
            // Text that does not parse, or a value below 1 m, shows a tip and returns to the
            // preset list with the menu still open; clearing _layoutValid resizes the side panel
            // on the next Update or Draw.
            if (!double.TryParse(_input, out v) || v < 1)
            {
                Tip(L10n.T("请输入有效距离", "Enter a valid distance"));
                _level = 1; _layoutValid = false;
                return;
            }
            EveNav.SetRangeFor(_subMode, v);
            ApplyRangeCommand();
        }

        // -------------------------------------------------------------------

        private static void Activate(string key)
        {
            // Stop works without a target, which the SpaceNoTarget menu relies on; every other key
            // needs a valid target and sail mode, also when chosen from the starmap menu.
            NavMode mode = ModeOf(key);
            if (mode == NavMode.Stop) { EveNav.Cancel(); Tip(L10n.T("导航已停止", "Navigation stopped")); return; }
            if (_target == null || !_target.valid) return;

            var player = GameMain.mainPlayer;
            if (player == null || !player.sailing)
            { Tip(L10n.T("只能在航行模式下使用", "Only available in sail mode")); return; }

            // NavApi extension item: run its own action
            NavMenuItem extItem = NavApi.Find(key);
            if (extItem != null)
            {
                try { extItem.Invoke?.Invoke(_target); }
                catch (Exception e) { Log.Error("Menu item '" + key + "' failed: " + e); }
                return;
            }

            // Warp is issued as Approach with the third argument true; align and any other key go
            // through ModeOf unchanged with false.
            EveNav.Issue(key == "warp" ? NavMode.Approach : mode, _target, key == "warp");
            Tip(ModeLabel(key) + "  ·  " + _target.name);
        }

        /// <summary>
        /// Any key not listed, including extension keys, maps to NavMode.None.
        /// </summary>
        private static NavMode ModeOf(string key)
        {
            switch (key)
            {
                case "approach":
                case "warp": return NavMode.Approach;
                case "orbit": return NavMode.Orbit;
                case "keep": return NavMode.KeepRange;
                case "align": return NavMode.Align;
                case "stop": return NavMode.Stop;
            }
            return NavMode.None;
        }

        /// <summary>
        /// Called once per BuildLayout, so a row's enabled state stays fixed while the layout is
        /// valid. Warp also needs mecha.thrusterLevel of at least 3; an extension whose Enabled
        /// callback throws is disabled.
        /// </summary>
        private static bool IsEnabled(string key)
        {
            if (key == "stop") return true;
            if (_target == null || !_target.valid) return false;
            if (key == "warp")
            {
                if (!_warpAllowed) return false;
                Player p = GameMain.mainPlayer;
                return p != null && p.mecha.thrusterLevel >= 3;
            }

            NavMenuItem ext = NavApi.Find(key);
            if (ext != null)
            {
                try { return ext.Enabled == null || ext.Enabled(_target); }
                catch { return false; }
            }
            return true;
        }

        private static string ModeLabel(string key)
        {
            // Extension label callbacks fall back to the key itself on null or exception; any
            // other key not listed below shows as Stop.
            NavMenuItem ext = NavApi.Find(key);
            if (ext != null)
            {
                try { return ext.Label != null ? ext.Label() : key; }
                catch { return key; }
            }
            switch (key)
            {
                case "approach": return L10n.T("接近", "Approach");
                case "orbit": return L10n.T("环绕", "Orbit");
                case "keep": return L10n.T("保持距离", "Keep at range");
                case "align": return L10n.T("朝向", "Align to");
                case "warp": return L10n.T("曲速跃迁", "Warp to");
                default: return L10n.T("停止", "Stop");
            }
        }

        /// <summary>
        /// Used for the preset and input headers, the log-free tips and ApplyRangeCommand, where
        /// the mode is known but the clicked key may not be.
        /// </summary>
        private static string ModeLabel(NavMode m)
        {
            switch (m)
            {
                case NavMode.Approach: return L10n.T("接近", "Approach");
                case NavMode.Orbit: return L10n.T("环绕", "Orbit");
                case NavMode.KeepRange: return L10n.T("保持距离", "Keep at range");
                case NavMode.Align: return L10n.T("朝向", "Align to");
                case NavMode.Stop: return L10n.T("停止", "Stop");
                default: return "-";
            }
        }

        /// <summary>
        /// Only the three range commands get a right-hand value: the stored range plus an arrow
        /// pointing at the preset list.
        /// </summary>
        private static string ModeRight(string key)
        {
            switch (key)
            {
                case "approach": return FmtPreset(EveNav.ApproachRange) + "  >";
                case "orbit": return FmtPreset(EveNav.OrbitRange) + "  >";
                case "keep": return FmtPreset(EveNav.KeepRange) + "  >";

                default: return "";
            }
        }

        // log once per target when the warp entry disappears, so a
        // "missing button" report already says why
        private static void ReportWarpGate()
        {
            // Logs nothing while warp is allowed. The memory is a single astroId, so switching
            // between two gated targets logs again on each switch.
            if (_warpAllowed || _target == null) return;
            if (_loggedGateAstro == _target.astroId) return;
            _loggedGateAstro = _target.astroId;
            StarData cur = GameMain.localStar;
            string why = cur != null && _target.starIndex >= 0 && _target.starIndex != cur.index
                ? "target system has no interstellar station / orbital collector (Warp.AllowEmptySystem=false)"
                : "no target system information";
            Log.Info("Warp entry hidden for " + _target.name + ": " + why);
        }

        // warp to a body in another system is only offered when the target
        // system has an interstellar station or an orbital collector, unless
        // Warp.AllowEmptySystem is set. Same-system targets: always ok.
        private static bool WarpAllowed(NavTarget target)
        {
            if (target == null || !target.valid) return false;
            StarData cur = GameMain.localStar;
            if (cur == null) return true;
            if (target.starIndex < 0 || target.starIndex == cur.index) return true;

            if (NavCfg.AllowEmptySystem.Value) return true;   // Warp.AllowEmptySystem
            GalaxyData g = GameMain.data != null ? GameMain.data.galaxy : null;
            if (g == null || g.stars == null) return true;
            if (target.starIndex >= g.stars.Length) return true;
            return SystemHasStationOrCollector(g.stars[target.starIndex]);
        }

        // interstellar station or orbital collector anywhere in the target
        // star system
        private static bool SystemHasStationOrCollector(StarData star)
        {
            // First pass: the transport of each planet that has a factory.
            if (star == null || star.planets == null) return false;
            for (int i = 0; i < star.planets.Length; i++)
            {
                PlanetData pd = star.planets[i];
                if (pd == null) continue;
                var factory = pd.factory;
                if (factory == null) continue;
                var transport = factory.transport;
                if (transport == null || transport.stationPool == null) continue;
                // Slots run from 1 up to the pool's cursor, bounded by the array length; slot 0 is
                // never read, and an entry whose id differs from its slot index is skipped.
                int end = Math.Min(transport.stationPool.Length, transport.stationCursor);
                for (int s = 1; s < end; s++)
                {
                    StationComponent sc = transport.stationPool[s];
                    if (sc == null || sc.id != s) continue;
                    if (sc.isStellar || sc.isCollector) return true;
                }
            }
            // systems not loaded by any factory can still own interstellar
            // stations / collectors -- ask the galactic logistics pool
            GameData data = GameMain.data;
            GalacticTransport gt = data != null ? data.galacticTransport : null;
            StationComponent[] gpool = gt != null ? gt.stationPool : null;
            if (gpool != null)
            {
                // Second pass matches the galactic pool by planetId against this system's planet
                // ids; with no non-null planet there is nothing to match and the answer is false.
                var systemPlanetIds = new HashSet<int>();
                for (int p = 0; p < star.planets.Length; p++)
                    if (star.planets[p] != null) systemPlanetIds.Add(star.planets[p].id);
                if (systemPlanetIds.Count > 0)
                {
                    int end = Math.Min(gpool.Length, gt.stationCursor);
                    for (int s = 1; s < end; s++)
                    {
                        StationComponent sc = gpool[s];
                        if (sc == null || sc.id != s) continue;
                        if ((sc.isStellar || sc.isCollector)
                            && systemPlanetIds.Contains(sc.planetId))
                            return true;
                    }
                }
            }

            return false;
        }

        // movement commands (warp only while allowed), followed by the
        // visible NavApi extension items in registration order
        private static string[] BuildSpaceKeys()
        {
            // Runs inside BuildLayout after _warpAllowed is set; an extension whose Visible
            // callback throws is left out.
            var keys = new List<string>(SpaceModes);
            if (!_warpAllowed) keys.Remove("warp");
            for (int i = 0; i < NavApi.Items.Count; i++)
            {
                NavMenuItem it = NavApi.Items[i];
                bool visible;
                try { visible = it.Visible == null || it.Visible(_target); }
                catch { visible = false; }
                if (!visible) continue;
                keys.Add(it.Key);
            }
            return keys.ToArray();
        }

        private static void BuildLayout(float scale)
        {
            // Also picks the header height: 64 with a target (name line plus distance and speed
            // line), 40 for the plain title.
            bool spaceMenu = _target != null && _target.valid;
            _warpAllowed = WarpAllowed(_target);
            ReportWarpGate();
            string[] keys = _ctx == MenuCtx.Starmap
                ? (_warpAllowed ? StarmapModes : StarmapAlignOnly)
                : (_ctx == MenuCtx.SpaceNoTarget || !spaceMenu ? StopOnly : BuildSpaceKeys());

            float virtW = Screen.width / scale;
            float virtH = Screen.height / scale;
            _headerH = spaceMenu ? 64f : 40f;
            const float itemH = 30f;
            // Example: five commands give 64 + 5 x 30 + 10 = 224 high.
            float panelH = _headerH + itemH * keys.Length + 10f;

            // The panel opens at the click point in virtual units and is pushed back inside a
            // 6-unit margin; with a virtual width of 1920 and a click at x 1800, x becomes 1920 -
            // 6 - 268 = 1646.
            float px = _openPos.x / scale;
            float py = _openPos.y / scale;
            const float panelW = 268f;
            if (px + panelW + 6f > virtW) px = virtW - 6f - panelW;
            if (py + panelH + 6f > virtH) py = virtH - 6f - panelH;
            if (px < 6f) px = 6f;
            if (py < 6f) py = 6f;
            _panelRect = new Rect(px, py, panelW, panelH);

            _itemKeys = keys;
            _itemRects = new Rect[keys.Length];
            _itemEnabled = new bool[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                // Rows are 28 high on a 30 step below the header, inset 4 on each side; HitTest
                // and DrawMenu use these same rects.
                _itemRects[i] = new Rect(px + 4f, py + _headerH + itemH * i, panelW - 8f, 28f);
                _itemEnabled[i] = IsEnabled(keys[i]);
            }

            _subRects = new Rect[0];
            _subKeys = new string[0];
            _subRect = new Rect(0, 0, 0, 0);
            if (_level >= 1)
            {
                float subW = 196f;
                float subH;
                // Level 1: header 36, eleven rows of 30, bottom padding 8, so 374 high.
                if (_level == 1) { int n = Presets.Length + 1; subH = 36f + 30f * n + 8f; }
                else subH = 8f + 26f + 34f + 32f + 8f;   // 108, typed-input panel

                // The side panel goes right of the main panel and flips to its left when it would
                // cross the right margin.
                float sx = _panelRect.xMax + 4f;
                if (sx + subW > virtW - 6f) sx = _panelRect.x - subW - 4f;
                if (sx < 6f) sx = 6f;
                float sy = _panelRect.y + _headerH;
                // It lines up with the last hovered command row, else with the first row's
                // position, then is pulled up to stay on screen.
                if (_mainHover >= 0) sy = _itemRects[_mainHover].y;
                if (sy + subH > virtH - 6f) sy = virtH - 6f - subH;
                if (sy < 6f) sy = 6f;
                _subRect = new Rect(sx, sy, subW, subH);
                _inputBox = new Rect(sx + 10f, sy + 36f, subW - 28f, 32f);

                if (_level == 1)
                {
                    int n = Presets.Length + 1;
                    _subKeys = new string[n];
                    _subRects = new Rect[n];
                    for (int i = 0; i < n; i++)
                    {
                        _subKeys[i] = i == CustomKeyIndex ? "custom" : "p" + i;
                        _subRects[i] = new Rect(sx + 4f, sy + 36f + 30f * i, subW - 8f, 28f);
                    }
                }
            }
            // Set last, after every array has been replaced, so readers never see a mix of old and
            // new arrays.
            _layoutValid = true;
        }

        // -------------------------------------------------------------------

        public static void Draw()
        {
            // Paints in this order: marker, path, HUD, hint, debug, then the menu, so the menu
            // lands on top of the overlays.
            if (GameMain.data == null || GameMain.mainPlayer == null) return;

            bool starmap = StarmapActive();
            bool gui = false;
            try { gui = VFInput.inFullscreenGUI; } catch { }
            // The starmap is also a fullscreen GUI; it still gets the menu, but none of the flight
            // overlays.
            if (gui && !starmap) return;

            float scale = CurrentScale();
            PrepareDraw(scale);

            if (!starmap)
            {
                if (NavCfg.ShowHud.Value) DrawTargetMarker(scale);
                if (NavCfg.ShowFlightPath.Value) DrawFlightPath(scale);
                if (NavCfg.ShowHud.Value) DrawHud(scale);
                if (NavCfg.ShowHud.Value) DrawSailHint(scale);
                if (NavCfg.DebugRegions.Value) DrawPickDebug(scale);
            }

            // when the orbital overview drew this frame, the menu is drawn
            // after it by DrawAfterOverview instead
            if (_open
                && OverviewApi.DrawnFrame != Time.frameCount)
            {
                // Building the layout here too lets a menu opened this frame be drawn before
                // Update's next pass.
                if (!_layoutValid) BuildLayout(scale);
                if (_layoutValid) DrawMenu(scale);
            }
        }

        // called after the orbital overview has drawn, so the menu stays on top
        public static void DrawAfterOverview(float scale)
        {
            // Uses the scale passed in by the caller rather than CurrentScale.
            if (!_open) return;
            if (!_layoutValid) BuildLayout(scale);
            if (_layoutValid) DrawMenu(scale);
        }

        private static void DrawMenu(float scale)
        {
            Player player = GameMain.mainPlayer;
            if (player == null) return;

            Rect r = _panelRect;
            Fill(r, new Color(0.03f, 0.05f, 0.07f, 0.95f));
            Border(r, new Color(0.55f, 0.72f, 0.85f, 0.85f));

            if (_target != null && _target.valid)
            {
                // Refreshed on each draw so the header distance and relative speed follow a moving
                // target.
                _target.Refresh();
                Lbl(new Rect(r.x + 10f, r.y + 6f, r.width - 20f, 26f), _target.name, _title);
                // Distance is to the target's surface from the player's universe position; speed
                // is the magnitude of the velocity difference.
                string sub = FmtDist(_target.SurfaceDistance(player.uPosition)) + "   "
                    + FmtSpeed((player.uVelocity - _target.vel).magnitude);
                Lbl(new Rect(r.x + 10f, r.y + 34f, r.width - 20f, 22f), sub, _label);
                // Divider 8 units above the row block, which starts at _headerH as in BuildLayout.
                Fill(new Rect(r.x + 10f, r.y + _headerH - 8f, r.width - 20f, 1f), new Color(1f, 1f, 1f, 0.18f));
            }
            else
            {
                Lbl(new Rect(r.x + 10f, r.y + 8f, r.width - 20f, 26f), L10n.T("航行指令", "Navigation"), _title);
            }

            for (int i = 0; i < _itemRects.Length; i++)
            {
                Rect ir = _itemRects[i];
                string key = _itemKeys[i];
                bool enabled = _itemEnabled[i];
                // Highlight only at level 0 and only on enabled rows; at levels 1 and 2 no command
                // row lights up.
                bool hover = _hover == i && _level == 0 && enabled;
                if (hover) Fill(ir, new Color(0.22f, 0.42f, 0.60f, 0.85f));
                GUIStyle ls = !enabled ? _itemDisabled : (hover ? _itemHover : _item);
                // The label stops 96 short of the row's width, leaving the 94-wide right column
                // for ModeRight's range.
                Lbl(new Rect(ir.x + 10f, ir.y + 2f, ir.width - 96f, 26f), ModeLabel(key), ls);
                string right = ModeRight(key);
                if (right.Length > 0)
                    Lbl(new Rect(ir.x + ir.width - 104f, ir.y + 2f, 94f, 26f), right, _labelRight);
            }

            // no check box: the hover highlight plus the parameter on the right
            // already say which command a click performs
            Lbl(new Rect(r.x + 10f, r.yMax - 18f, r.width - 20f, 16f),
                L10n.T("滚轮调距 · 右键关闭 · Tab 锁回鼠标", "Wheel = nudge · Right click = close · Tab = lock cursor"), _hint);

            if (_level == 1) DrawPresetMenu(scale);
            else if (_level == 2) DrawInputMenu(scale);
        }

        private static void DrawPresetMenu(float scale)
        {
            Rect r = _subRect;
            Fill(r, new Color(0.04f, 0.06f, 0.09f, 0.97f));
            Border(r, new Color(0.55f, 0.72f, 0.85f, 0.85f));
            string header = ModeLabel(_subMode) + "  ·  " + L10n.T("距离", "range");
            Lbl(new Rect(r.x + 10f, r.y + 5f, r.width - 20f, 26f), header, _title);
            Fill(new Rect(r.x + 8f, r.y + 33f, r.width - 16f, 1f), new Color(1f, 1f, 1f, 0.15f));

            double current = EveNav.RangeFor(_subMode);
            for (int i = 0; i < _subRects.Length; i++)
            {
                Rect ir = _subRects[i];
                bool hover = _hover == i;
                if (hover) Fill(ir, new Color(0.22f, 0.42f, 0.60f, 0.85f));
                string text;
                bool active;
                if (i == CustomKeyIndex)
                {
                    text = L10n.T("自定义…", "Custom...");
                    active = false;
                }
                else
                {
                    text = FmtPreset(Presets[i]);
                    // The star marks a preset within 0.5 m of the stored range; after a wheel
                    // nudge from 1000 to 1250 no preset is marked, and Custom... never is.
                    active = Math.Abs(current - Presets[i]) < 0.5;
                }
                GUIStyle ls = hover ? _itemHover : _item;
                Lbl(new Rect(ir.x + 10f, ir.y + 2f, ir.width - 30f, 26f), text, ls);
                if (active)
                    Lbl(new Rect(ir.x + ir.width - 24f, ir.y + 2f, 20f, 26f), "*", _labelRight);
            }
        }

        private static void DrawInputMenu(float scale)
        {
            Rect r = _subRect;
            Fill(r, new Color(0.04f, 0.06f, 0.09f, 0.97f));
            Border(r, new Color(0.55f, 0.72f, 0.85f, 0.85f));
            Lbl(new Rect(r.x + 10f, r.y + 5f, r.width - 20f, 26f),
                ModeLabel(_subMode) + "  ·  " + L10n.T("自定义距离", "custom range"), _title);
            Rect ir = _inputBox;
            Fill(ir, new Color(0.10f, 0.14f, 0.18f, 0.95f));
            Border(ir, new Color(0.45f, 0.62f, 0.75f, 0.90f));
            // An empty box shows 0 rather than nothing.
            string shown = string.IsNullOrEmpty(_input) ? "0" : _input;
            // crude caret: visible for about the first half of each second
            bool caret = Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f;
            Lbl(new Rect(ir.x + 10f, ir.y + 1f, ir.width - 20f, ir.height - 2f),
                shown + (caret ? "_" : ""), _inputStyle);
            // Rows sit at 5, 36 and 76 inside the 108-high panel BuildLayout sized for level 2.
            Lbl(new Rect(r.x + 10f, r.y + 76f, r.width - 20f, 22f),
                L10n.T("单位 m · 点输入框外确认 · Esc 返回", "unit m · click outside to apply · Esc back"), _hint);
        }

        // HUD box in virtual coords, top-centre; the check row at its bottom
        // toggles the flight path display.
        private static void HudLayout(float scale, out Rect panel, out Rect check)
        {
            // Update uses this for hit-testing and DrawHud for painting, so the checkbox geometry
            // lives only here. With navigation there are three text rows, 34 + 66 + 24 + 8 = 132
            // high; in free flight one row, 88 high.
            bool navActive = EveNav.Active && EveNav.Target != null && EveNav.Target.valid;
            float virtW = Screen.width / scale;
            int rows = navActive ? 3 : 1;
            float boxH = 34f + 22f * rows + 24f + 8f;     // title + rows + checkbox
            const float boxW = 330f;
            // Centred horizontally, 74 units below the top edge.
            float boxX = (virtW - boxW) * 0.5f;
            float boxY = 74f;
            panel = new Rect(boxX, boxY, boxW, boxH);
            check = new Rect(boxX + 12f, boxY + boxH - 8f - 24f, boxW - 24f, 24f);
            // no box drawn -> no clickable checkbox
            if (!NavCfg.ShowHud.Value || (!navActive && !NavCfg.ShowFlightPath.Value)) check = new Rect(0, 0, 0, 0);
        }

        // -------------------------------------------------------------------

        private static void DrawHud(float scale)
        {
            Player player = GameMain.mainPlayer;
            if (player == null) return;

            // The target is refreshed before the validity check below, so a target that has just
            // turned invalid is caught in this same frame.
            if (EveNav.Active && EveNav.Target != null) EveNav.Target.Refresh();

            // the target can become invalid without passing through the cancel
            // paths: drop the navigation, otherwise the box keeps saying that
            // the ship is heading somewhere.
            if (EveNav.Active)
            {
                NavTarget t = EveNav.Target;
                bool ok = t != null && t.valid;
                if (!ok) EveNav.Cancel();
            }

            bool navActive = EveNav.Active && EveNav.Target != null && EveNav.Target.valid;
            // with no navigation and the path display off there is nothing to draw
            if (!navActive && !NavCfg.ShowFlightPath.Value) return;
            // your own ship's HUD is a sail-mode surface
            if (!player.sailing) return;

            HudLayout(scale, out Rect box, out Rect check);

            // dark self-contained panel
            Fill(box, new Color(0.03f, 0.05f, 0.07f, 0.78f));
            Border(box, new Color(0.45f, 0.68f, 0.85f, 0.65f));

            float textX = box.x + 12f;
            float textW = box.width - 24f;
            float y = box.y + 8f;
            if (navActive)
            {
                string head = L10n.T("航行", "NAV") + " · " + ModeName(EveNav.Mode);
                Lbl(new Rect(textX, y, textW, 26f), head, _title);
                y += 26f;
                Lbl(new Rect(textX, y, textW, 22f), EveNav.Target.name, _label);
                y += 22f;
                double surface = EveNav.Target.SurfaceDistance(player.uPosition);
                string info = L10n.T("距离 ", "Range ") + FmtDist(surface)
                    + "    " + FmtSpeed((player.uVelocity - EveNav.Target.vel).magnitude);
                Lbl(new Rect(textX, y, textW, 22f), info, _label);
                y += 22f;
                string third;
                // Third line: set range for orbit and keep, stop distance for approach, raw speed
                // otherwise; during warp the warpState share is appended, e.g. 0.42 shows as 42%.
                if (EveNav.Mode == NavMode.Orbit || EveNav.Mode == NavMode.KeepRange)
                    third = L10n.T("设定 ", "Set ") + FmtDist(EveNav.CurrentRange);
                else if (EveNav.Mode == NavMode.Approach)
                    third = L10n.T("停止距离 ", "Stop at ") + FmtDist(EveNav.CurrentRange);
                else
                    third = L10n.T("速度 ", "Speed ") + FmtSpeed(player.uVelocity.magnitude);
                if (EveNav.WarpEngaged || player.warping)
                    third += L10n.T("   曲速 ", "   WARP ") + (player.warpState * 100f).ToString("0") + "%";
                Lbl(new Rect(textX, y, textW, 22f), third, _label);
            }
            else
            {
                Lbl(new Rect(textX, y, textW, 26f), L10n.T("自由飞行", "FREE FLIGHT"), _title);
                y += 26f;
                Lbl(new Rect(textX, y, textW, 22f),
                    L10n.T("速度 ", "Speed ") + FmtSpeed(player.uVelocity.magnitude), _label);
            }
            DrawCheckbox(check, NavCfg.ShowFlightPath.Value, L10n.T("显示飞行路径", "Show flight path"));
        }

        // small check box + label in one row
        private static void DrawCheckbox(Rect row, bool on, string label)
        {
            // The 14-unit box is centred vertically in the row, with a fill inset by 3 on each
            // side when on; the label starts 8 right of the box.
            Rect box = new Rect(row.x, row.y + (row.height - 14f) * 0.5f, 14f, 14f);
            Fill(box, new Color(0.08f, 0.13f, 0.18f, 0.95f));
            Border(box, new Color(0.55f, 0.72f, 0.85f, 0.85f));
            if (on) Fill(new Rect(box.x + 3f, box.y + 3f, box.width - 6f, box.height - 6f),
                new Color(0.55f, 0.85f, 1f, 0.95f));
            Lbl(new Rect(row.x + 14f + 8f, row.y, row.width - 14f - 8f, row.height), label, _label);
        }

        // sail-mode overlay: heading arrow, predicted path and target orbit ring
        private static void DrawFlightPath(float scale)
        {
            Player player = GameMain.mainPlayer;
            Camera cam = GameCamera.main;
            if (player == null || cam == null) return;
            // only in sail mode
            if (!player.sailing) return;
            float screenH = Screen.height;
            // Tangent of half the vertical field of view, passed on to every projection; a
            // near-zero value stops all drawing here.
            float halfFovTan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (halfFovTan <= 0.0001f) return;

            // own-ship anchor = the player's projected position; the screen
            // centre when the ship is behind the camera
            GameData data = GameMain.data;
            Vector3 pScreen = Vector3.zero;
            bool pVis = false;
            if (data != null)
            {
                // Rotates the player's universe position into the frame given by data.relativePos
                // and relativeRot, then projects it; z > 0 means the point is in front of the
                // camera.
                VectorLF3 pRel = Maths.QInvRotateLF(data.relativeRot, player.uPosition - data.relativePos);
                Vector3 pv = new Vector3((float)pRel.x, (float)pRel.y, (float)pRel.z);
                pScreen = cam.WorldToScreenPoint(pv);
                pVis = pScreen.z > 0f;
            }
            Vector2 origin;
            if (pVis)
                origin = new Vector2(pScreen.x, screenH - pScreen.y);
            else
                origin = new Vector2(Screen.width * 0.5f, screenH * 0.5f);
            origin /= scale;

            // Only the heading arrow uses this anchor; the path and ring project their own points.
            DrawHeadingArrow(player, cam, halfFovTan, screenH, scale, origin);
            DrawPredictedPath(player, cam, halfFovTan, screenH, scale);
            DrawTargetOrbit(player, cam, halfFovTan, screenH, scale);
        }

        // heading in space: a short arrow from the ship in the direction of
        // travel
        private static void DrawHeadingArrow(Player p, Camera cam, float halfFovTan,
            float screenH, float scale, Vector2 origin)
        {
            double speed = p.uVelocity.magnitude;
            // Below 0.5 the velocity is too small to give a stable direction, so no arrow.
            if (speed < 0.5) return;
            // direction of travel: project a point ahead on the CURRENT
            // velocity (two seconds of travel, kept between 200 m and 20 km)
            double probe = Math.Min(20000d, Math.Max(200d, speed * 2d));
            Vector2 probePoint;
            float r;
            Vector2 map;
            if (AstroPicker.ProjectUPos(p.uPosition + p.uVelocity.normalized * probe, 0, cam,
                halfFovTan, screenH, out probePoint, out r))
                map = probePoint / scale - origin;
            else
            {
                // probe not projectable: fall back to the world direction
                // mapped onto the screen plane
                GameData gd = GameMain.data;
                Quaternion qr = gd != null ? gd.relativeRot : Quaternion.identity;
                VectorLF3 w = Maths.QRotateLF(qr, p.uVelocity.normalized);
                Vector3 local = cam.transform.InverseTransformDirection((Vector3)w.normalized);
                // Camera-local x points right and y up, so y is negated for GUI coordinates.
                map = new Vector2(local.x, -local.y);
            }
            if (map.magnitude < 0.05f) return;          // heading points into the screen
            Vector2 fwd = map.normalized;
            // fwd turned by 90 degrees, used to spread the two barbs.
            Vector2 side = new Vector2(-fwd.y, fwd.x);

            const float LENGTH = 34f;   // visible arrow length
            Vector2 tip = origin + fwd * LENGTH;
            // The haft runs 23 units from the ship; both barbs run from the tip back to points 4.6
            // either side of the haft's end.
            Vector2 axisEnd = tip - fwd * 11f;          // straight part of the haft
            Color c = EveNav.WarpEngaged
                ? new Color(0.70f, 0.92f, 1.00f, 0.98f)
                : new Color(0.62f, 0.92f, 1.00f, 0.92f);
            Ui.Line(origin, axisEnd, c, 2f);                            // haft
            Ui.Line(tip, axisEnd + side * 4.6f, c, 2f);               // head
            Ui.Line(tip, axisEnd - side * 4.6f, c, 2f);
        }

        // predicted path = the navigation guidance replayed forward in time
        // from the ship's CURRENT velocity and position, against the live
        // target; it vanishes when the target is gone.
        private static void DrawPredictedPath(Player p, Camera cam,
            float halfFovTan, float screenH, float scale)
        {
            if (!EveNav.Active || EveNav.Target == null || !EveNav.Target.valid) return;
            NavMode mode = EveNav.Mode;
            if (mode != NavMode.Approach && mode != NavMode.Orbit
                && mode != NavMode.KeepRange && mode != NavMode.Align) return;

            // Falls back to 2000 without a mecha; acceleration is that speed times AccelRatio,
            // never below 5 %, so 2000 with a ratio of 0.02 gives 100.
            double maxSpeed = p.mecha != null ? p.mecha.maxSailSpeed : 2000.0;
            double accel = maxSpeed * Math.Max(0.05, NavCfg.AccelRatio.Value);

            // 360 steps of 1/30 s simulate 12 seconds ahead.
            const int STEPS = 360;
            const double STEP = 1.0 / 30.0;
            VectorLF3 pos = p.uPosition;
            VectorLF3 vel = p.uVelocity;
            Color mainCol = new Color(0.60f, 1.00f, 0.72f, 0.45f);
            Vector2 prev = Vector2.zero;
            bool havePrev = false;
            for (int i = 1; i <= STEPS; i++)
            {
                double t = i * STEP;
                VectorLF3 mainWant;
                // Each step asks EveNav for the wanted velocity at this point, moves the velocity
                // toward it by NavMath.StepDelta, then advances the position; a false return ends
                // the path early.
                if (!EveNav.SampleWantVelocity(pos, vel, mode,
                    EveNav.Target, t, maxSpeed, accel, STEP, out mainWant))
                    break;
                vel += NavMath.StepDelta(vel, mainWant, STEP, accel);
                pos += vel * STEP;
                Vector2 sp;
                float rp;
                if (!AstroPicker.ProjectUPos(pos, 0, cam, halfFovTan, screenH, out sp, out rp))
                { havePrev = false; continue; }   // point behind/outside the view
                sp /= scale;
                if (!havePrev) { prev = sp; havePrev = true; }
                else if ((sp - prev).magnitude >= 2f)
                {
                    Ui.Line(prev, sp, mainCol, 1.4f);
                    prev = sp;
                }
            }
        }

        private static void DrawTargetOrbit(Player p, Camera cam,
            float halfFovTan, float screenH, float scale)
        {
            // only for orbit / keep-range navigation
            if (!EveNav.Active || EveNav.Target == null || !EveNav.Target.valid) return;
            if (EveNav.Mode != NavMode.Orbit && EveNav.Mode != NavMode.KeepRange) return;
            // the target's current position
            VectorLF3 center = EveNav.Target.pos;
            // Ring radius is the target radius plus the current range, e.g. 1500 + 2000 = 3500
            // from the target's centre.
            double R = EveNav.Target.radius + EveNav.CurrentRange;
            if (R < 1.0) return;
            VectorLF3 n = EveNav.Mode == NavMode.Orbit
                ? EveNav.OrbitPlaneNormal
                // KeepRange: the ring faces the ship
                : (p.uPosition - center);
            DrawRing(center, R, n, cam, halfFovTan, screenH, scale,
                new Color(0.62f, 0.80f, 1.00f, 0.55f));
        }

        // world circle: centre + radius + normal, drawn as a projected polyline
        private static void DrawRing(VectorLF3 center, double radius, VectorLF3 normal,
            Camera cam, float halfFovTan, float screenH, float scale, Color col)
        {
            // a degenerate normal falls back to the flat (y-up) plane
            if (normal.magnitude < 1e-6)
                normal = VectorLF3.unit_y;
            normal = normal.normalized;
            // u: any unit vector in the plane, deterministic per normal
            VectorLF3 helper = Math.Abs(normal.y) < 0.9 ? VectorLF3.unit_y : VectorLF3.unit_x;
            // Crossing with an axis well away from the normal (y, unless |normal.y| is 0.9 or
            // more, then x) keeps u well defined; v completes the right-angled pair, so u and v
            // span the ring plane.
            VectorLF3 u = VectorLF3.Cross(normal, helper).normalized;
            if (u.magnitude < 1e-6) return;
            VectorLF3 v = VectorLF3.Cross(normal, u).normalized;

            const int SEGMENTS = 160;
            Vector2 prev = Vector2.zero;
            bool havePrev = false;
            // 161 points: i = 160 returns to angle 2 pi and closes the ring onto its first point.
            for (int i = 0; i <= SEGMENTS; i++)
            {
                double a = i * (2.0 * Math.PI / SEGMENTS);
                VectorLF3 pt = center
                    + u * (radius * Math.Cos(a))
                    + v * (radius * Math.Sin(a));
                Vector2 sp;
                float rp;
                if (!AstroPicker.ProjectUPos(pt, 0, cam, halfFovTan, screenH, out sp, out rp))
                { havePrev = false; continue; }   // segment behind/outside the view
                sp /= scale;
                // Points closer than 1.4 units to the last drawn one are skipped, thinning the 160
                // segments when the ring is small or far away.
                if (havePrev && (sp - prev).magnitude < 1.4f) continue;
                if (havePrev) Ui.Line(prev, sp, col, 1.4f);
                prev = sp; havePrev = true;
            }
        }

        private static string ModeName(NavMode m)
        {
            switch (m)
            {
                case NavMode.Approach: return L10n.T("接近", "Approach");
                case NavMode.Orbit: return L10n.T("环绕", "Orbit");
                case NavMode.KeepRange: return L10n.T("保持距离", "Keep range");
                case NavMode.Align: return L10n.T("朝向", "Align");
                case NavMode.Stop: return L10n.T("停止", "Stop");
                default: return "-";
            }
        }

        private static void DrawSailHint(float scale)
        {
            // shown only for the first 25 s of each locked-cursor period
            if (_sailHintTime > 25f) return;
            var player = GameMain.mainPlayer;
            if (player == null || !player.sailing || CursorFree) return;
            float virtW = Screen.width / scale;
            string text = L10n.T("Tab 释放鼠标 → 右键天体打开航行菜单",
                "Tab frees the cursor -> right click a body for navigation");
            // The measured text size is divided by Ui.PxScale before it is used with the
            // virtual-unit rects.
            Vector2 ts = _hint.CalcSize(new GUIContent(text)); ts /= _px;
            float tx = (virtW - ts.x) * 0.5f;
            // Centred horizontally, 92 units above the bottom edge.
            float ty = Screen.height / scale - 92f;
            Fill(new Rect(tx - 8f, ty - 3f, ts.x + 16f, ts.y + 6f), new Color(0.03f, 0.05f, 0.07f, 0.62f));
            Lbl(new Rect(tx, ty, ts.x, ts.y), text, _hint);
        }

        // ---------------- target marker ------------------------------------

        private static void DrawTargetMarker(float scale)
        {
            if (!EveNav.Active || EveNav.Target == null) return;
            Camera cam = GameCamera.main;
            if (cam == null) return;
            float screenH = Screen.height;
            float halfFovTan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (halfFovTan <= 0.0001f) return;

            Player p = GameMain.mainPlayer;
            // Refresh runs before projecting so the marker follows the target's current position.
            if (p != null) EveNav.Target.Refresh();   // follow the moving target
            Vector2 sp;
            float r;
            if (!AstroPicker.Project(EveNav.Target.astroId, EveNav.Target.radius, cam,
                halfFovTan, screenH, out sp, out r))
                return;

            // Half-size of the marker: at least 26, else the projected radius plus 8, capped at 42
            // % of the virtual screen height; a projected radius of 100 gives 108.
            float size = Mathf.Max(26f, r + 8f);
            size = Mathf.Min(size, Screen.height / scale * 0.42f);
            float cx = sp.x / scale, cy = sp.y / scale;
            // Corner arms are 45 % of the half-size, at most 26; at size 26 that is 11.7.
            float arm = Mathf.Min(size * 0.45f, 26f);
            Color col = EveNav.WarpEngaged
                ? new Color(0.55f, 0.85f, 1f, 0.95f)
                : new Color(0.75f, 0.92f, 1f, 0.85f);

            // Four corners at (cx ± size, cy ± size); the sign pairs turn each corner's arms
            // inward.
            DrawCorner(cx - size, cy - size, arm, 1, 1, col);
            DrawCorner(cx + size, cy - size, arm, -1, 1, col);
            DrawCorner(cx - size, cy + size, arm, 1, -1, col);
            DrawCorner(cx + size, cy + size, arm, -1, -1, col);

            string name = EveNav.Target.name;
            // The distance is appended only for a live player and a valid target.
            if (p != null && EveNav.Target.valid)
                name += "  ·  " + FmtDist(EveNav.Target.SurfaceDistance(p.uPosition));
            Vector2 ts = _label.CalcSize(new GUIContent(name));
            ts /= _px;
            // Name plate centred under the marker, padded 6 on each side and 2 vertically.
            Fill(new Rect(cx - ts.x * 0.5f - 6f, cy + size + 6f, ts.x + 12f, ts.y + 4f),
                new Color(0.03f, 0.05f, 0.07f, 0.72f));
            Lbl(new Rect(cx - ts.x * 0.5f, cy + size + 8f, ts.x, ts.y), name, _label);
        }

        // debug overlay: the body nearest to the cursor (within 220 px),
        // green circle = its projected ball, orange box = its name rect.
        private static void DrawPickDebug(float scale)
        {
            var cam = GameCamera.main;
            if (cam == null || GameMain.mainPlayer == null) return;
            float screenH = Screen.height;
            float halfFovTan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (halfFovTan <= 0.0001f) return;
            Vector2 mouse = VirtualMouse(scale);
            GameData gd = GameMain.data;
            if (gd == null || gd.galaxy == null || gd.galaxy.stars == null) return;
            Vector2 bestC = Vector2.zero;
            // bestD starts at 220 squared, since Probe compares squared distances.
            float bestR = 0f, bestD = 48400f;
            string bestName = null;
            for (int i = 0; i < gd.galaxy.stars.Length; i++)
            {
                StarData star = gd.galaxy.stars[i];
                if (star == null) continue;
                // Stars are probed with viewRadius, planets with realRadius.
                Probe(star.id, star.displayName, star.viewRadius, scale, cam, halfFovTan,
                    screenH, mouse, ref bestC, ref bestR, ref bestName, ref bestD);
                if (star.planets == null) continue;
                for (int j = 0; j < star.planets.Length; j++)
                {
                    PlanetData pd = star.planets[j];
                    if (pd == null) continue;
                    Probe(pd.id, pd.displayName, pd.realRadius, scale, cam, halfFovTan,
                        screenH, mouse, ref bestC, ref bestR, ref bestName, ref bestD);
                }
            }
            if (bestName == null) return;
            // Projected values are in real pixels; the circle and name box are drawn in virtual
            // units.
            Vector2 cs = bestC / scale;
            float rs = bestR / scale;
            Color col = new Color(0.20f, 1.00f, 0.40f, 0.85f);
            Circle(cs, rs, col, 24, 1.2f);
            // the name box the hover/menu resolver measures
            Rect nb = AstroPicker.NameRect(bestC, bestR, bestName);
            Rect nv = new Rect(nb.x / scale, nb.y / scale, nb.width / scale, nb.height / scale);
            Border(nv, new Color(1.00f, 0.70f, 0.20f, 0.85f));
            Lbl(new Rect(nv.x, nv.y - 16f, 220f, 14f), "pick: " + bestName, _hint);
        }

        private static void Probe(int astroId, string name, double radius, float scale,
            Camera cam, float halfFovTan, float screenH, Vector2 mouse,
            ref Vector2 bestC, ref float bestR, ref string bestName, ref float bestD)
        {
            Vector2 sp;
            float r;
            if (!AstroPicker.Project(astroId, radius, cam, halfFovTan, screenH, out sp, out r))
                return;
            // The stored ball radius is at least 13, so tiny bodies still get a visible circle.
            float ball = Mathf.Max(r, AstroPicker.RingMinPx);
            float d = (sp / scale - mouse).sqrMagnitude;
            // Only a strictly closer body wins, so on a tie the first probed body (a star before
            // its planets) keeps the pick.
            if (d >= bestD) return;
            bestD = d;
            bestC = sp;
            bestR = ball;
            // A body without a name is labelled with # and its astroId.
            bestName = string.IsNullOrEmpty(name) ? "#" + astroId : name;
        }

        // circle outline from short horizontal bars: IMGUI has no arbitrary thin lines
        private static void Circle(Vector2 centre, float radius, Color col, int segments, float thick)
        {
            // Starts at angle 0; each bar covers the chord to the next point, centred on the
            // chord's midpoint and lengthened by thick to close gaps. With 24 segments each bar
            // spans 15 degrees.
            float px = centre.x + radius, py = centre.y;
            for (int i = 1; i <= segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                float cx = centre.x + Mathf.Cos(a) * radius;
                float cy = centre.y + Mathf.Sin(a) * radius;
                float mx = (px + cx) * 0.5f, my = (py + cy) * 0.5f;
                float len = Mathf.Sqrt((cx - px) * (cx - px) + (cy - py) * (cy - py)) + thick;
                Fill(new Rect(mx - len * 0.5f, my - thick * 0.5f, len, thick), col);
                px = cx; py = cy;
            }
        }

        private static void DrawCorner(float x, float y, float arm, float dx, float dy, Color c)
        {
            // dx > 0 runs the horizontal arm right from x, else left; dy > 0 runs the vertical arm
            // down from y, else up. Both arms are 1.5 thick.
            Fill(new Rect(dx > 0 ? x : x - arm, y, arm, 1.5f), c);
            Fill(new Rect(x, dy > 0 ? y : y - arm, 1.5f, arm), c);
        }
    }
}
