/*
 * The menu's jobs, driven as a player: the space menu, the range commands with presets, wheel
 * and typed ranges, Align/Warp/Stop, the starmap menu, rows from other plugins, the overview's
 * hooks and the return to the title screen.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using EveNavD.Core;
using EveNavD.Nav;
using UnityEngine;
using Xunit;

namespace EveNavD.Tests
{
    public class MenuTests : PluginTest
    {
        /// <summary>
        /// A screen point these tests use as empty space, with no body under it.
        /// </summary>
        private static readonly Vector3 Empty = new Vector3(150f, 150f, 0f);

        [Fact]
        public void SpaceMenu_OpensOnlyOnAShortRightClickOnABodyWithTheCursorFree()
        {
            Vector3 near = Host.ScreenOf(Host.Pos(Host.Near));
            // With the cursor locked, a right click opens nothing and pops a tip on how to free
            // the cursor.
            Host.RightClick(near);
            Assert.False(NavUI.MenuOpen);
            Assert.Equal("Press Tab to free the cursor, then right click", UIRealtimeTip.lastText);

            Host.FreeCursor();
            // A free cursor still needs a short click in one spot. A 0.5 second hold, a 12-pixel
            // move between press and release, the game's GUI flag set during the release frame,
            // and empty space each leave the menu closed.
            Host.RightClick(near, 0.5f);
            Assert.False(NavUI.MenuOpen);
            Host.Frame(() => { Input.mousePosition = near; Input.buttonsDown.Add(1); });
            Host.Frame(() => { Input.mousePosition = near + new Vector3(12f, 0f, 0f); Input.buttonsUp.Add(1); });
            Assert.False(NavUI.MenuOpen);
            Host.Frame(() => { Input.mousePosition = near; Input.buttonsDown.Add(1); });
            Host.Frame(() => Input.buttonsUp.Add(1), () => VFInput.onGUI = true);
            Assert.False(NavUI.MenuOpen);
            Host.RightClick(Empty);
            Assert.False(NavUI.MenuOpen);

            // A plain right click on Near opens the menu with the name and all five commands;
            // locking the cursor again closes it.
            Host.RightClick(near);
            Assert.True(NavUI.MenuOpen);
            foreach (string row in new[] { "Alpha I", "Approach", "Orbit", "Keep at range", "Align to", "Warp to" })
                Assert.Contains(row, Labels);
            Cursor.lockState = CursorLockMode.Locked;
            Host.Frame();
            Assert.False(NavUI.MenuOpen);
        }

        [Fact]
        public void RangeCommand_PresetIssuesWithItsRange_AndTheWheelScalesTheRowsRange()
        {
            OpenOn(Host.Near);
            // One wheel notch over a row scales its range. Orbit's default 1500 m goes up to 1875
            // m, shown rounded as 1.88 km, and Keep at range's 2500 m goes down to 2000 m: factors
            // of 1.25 and 0.8.
            Host.At("Orbit", () => Input.mouseScrollDelta = new Vector2(0f, 1f));
            Assert.Equal(1875d, EveNav.OrbitRange, 6);
            Assert.Contains("1.88 km  >", Labels);
            Host.At("Keep at range", () => Input.mouseScrollDelta = new Vector2(0f, -1f));
            Assert.Equal(2000d, EveNav.KeepRange, 6);

            // Clicking Approach opens a preset list of eleven entries, counting Custom.... A
            // preset issues the command at its range, closes the menu and does not force warp.
            Assert.True(Host.Click("Approach"));
            Assert.Equal(11, Labels.Count(l => Regex.IsMatch(l, @"^(\d+ m|\d+ km|Custom\.\.\.)$")));
            Assert.True(Host.Click("5 km"));
            Assert.False(NavUI.MenuOpen);
            Assert.Equal(NavMode.Approach, EveNav.Mode);
            Assert.Equal(5000d, EveNav.ApproachRange);
            Assert.Equal("Alpha I", EveNav.Target.name);
            Assert.False(EveNav.WarpForced);
        }

        [Fact]
        public void RangeCommand_CustomTakesTypedDigitsBackspaceAndEnterOrAClickOutside()
        {
            OpenOn(Host.Near);
            // Typing 4321, then Backspace and Keypad 5, leaves 4325, and Return issues Orbit at
            // that range; a keypad digit is taken like any other.
            Host.Click("Orbit");
            Host.Click("Custom...");
            Host.Type("4321");
            Host.Press(KeyCode.Backspace);
            Host.Press(KeyCode.Keypad5);
            Host.Press(KeyCode.Return);
            Assert.False(NavUI.MenuOpen);
            Assert.Equal(NavMode.Orbit, EveNav.Mode);
            Assert.Equal(4325d, EveNav.OrbitRange);

            // With digits typed, a left click away from the menu issues the command rather than
            // discarding the entry.
            OpenOn(Host.Near);
            Host.Click("Keep at range");
            Host.Click("Custom...");
            Host.Type("7000");
            Host.Frame(() => { Input.mousePosition = new Vector3(5f, 5f, 0f); Input.buttonsDown.Add(0); });
            Assert.Equal(NavMode.KeepRange, EveNav.Mode);
            Assert.Equal(7000d, EveNav.KeepRange);
        }

        [Fact]
        public void RangeCommand_AnEmptyOrZeroEntryGoesBackToTheList_EscapeAndRightClickStepBack()
        {
            // A zero entry is refused with a tip and goes back to the preset list. Four Backspaces
            // then clear the reopened entry, and an empty entry on KeypadEnter is refused the same
            // way without issuing a mode.
            OpenOn(Host.Near);
            Host.Click("Approach");
            Host.Click("Custom...");
            Host.Type("0");
            Host.Press(KeyCode.Return);
            Assert.Equal("Enter a valid distance", UIRealtimeTip.lastText);
            Assert.Contains("250 m", Labels);
            UIRealtimeTip.lastText = null;
            Host.Click("Custom...");
            for (int i = 0; i < 4; i++) Host.Press(KeyCode.Backspace);
            Host.Press(KeyCode.KeypadEnter);
            Assert.Equal("Enter a valid distance", UIRealtimeTip.lastText);
            Assert.Equal(NavMode.None, EveNav.Mode);

            // Escape steps from the entry back to the presets. A right click steps from the
            // presets back to the commands, and a second right click closes the menu, leaving
            // Approach's range at its default 600 m.
            Host.Click("Custom...");
            Host.Press(KeyCode.Escape);
            Assert.Contains("250 m", Labels);
            Host.RightClick(Input.mousePosition);
            Assert.DoesNotContain("250 m", Labels);
            Assert.True(NavUI.MenuOpen);
            Host.RightClick(Input.mousePosition);
            Assert.False(NavUI.MenuOpen);
            Assert.Equal(600d, EveNav.ApproachRange);
        }

        [Fact]
        public void AlignWarpAndStop_FromTheMenu()
        {
            OpenOn(Host.Near);
            // Align to issues Align and confirms with a tip; Warp to issues Approach with warp
            // forced.
            Host.Click("Align to");
            Assert.Equal(NavMode.Align, EveNav.Mode);
            Assert.Equal("Align to  ·  Alpha I", UIRealtimeTip.lastText);

            OpenOn(Host.Near);
            Host.Click("Warp to");
            Assert.Equal(NavMode.Approach, EveNav.Mode);
            Assert.True(EveNav.WarpForced);

            // A right click on empty space opens a menu headed Navigation with no body commands.
            // Its Stop ends navigation, clears the target and pops a tip.
            Host.RightClick(Empty);
            Assert.Contains("Navigation", Labels);
            Assert.DoesNotContain("Approach", Labels);
            Host.Click("Stop");
            Assert.False(NavUI.MenuOpen);
            Assert.Equal(NavMode.None, EveNav.Mode);
            Assert.Null(EveNav.Target);
            Assert.Equal("Navigation stopped", UIRealtimeTip.lastText);
        }

        [Fact]
        public void StarmapMenu_OffersAlignAndWarp_OrAlignAloneForAnEmptySystem()
        {
            // A planet hovered on the starmap gives a menu whose filtered labels are the name,
            // Align to and Warp to, in that order, with no Approach row. A second right click
            // closes it.
            UIStarmap map = UIRoot.instance.uiGame.starmap;
            map.active = true;
            map.mouseHoverPlanet = new UIStarmapPlanet { planet = Host.FarPlanet };
            Host.RightClick(Empty);
            Assert.Equal(new[] { "Beta I", "Align to", "Warp to" }, Labels.Where(l => l == "Beta I" || l.EndsWith(" to") || l == "Approach"));
            Host.RightClick(Empty);
            Assert.False(NavUI.MenuOpen);

            // With galactic station 1 no longer stellar, Warp to is hidden on both openings but
            // the reason is logged only once. AllowEmptySystem brings the row back.
            GameMain.data.galacticTransport.stationPool[1].isStellar = false;
            for (int i = 0; i < 2; i++)
            {
                Host.RightClick(Empty);
                Assert.Contains("Align to", Labels);
                Assert.DoesNotContain("Warp to", Labels);
                Host.RightClick(Empty);
            }
            Assert.Single(Regex.Matches(Log, "Warp entry hidden for Beta I: target system has no interstellar station"));
            NavCfg.AllowEmptySystem.Value = true;
            Host.RightClick(Empty);
            Assert.Contains("Warp to", Labels);
            Host.RightClick(Empty);

            // A hovered hive targets its own astro slot, 250, which is filled in here with a
            // position. A hovered star gives a menu named after the star.
            GameMain.data.galaxy.astrosData[250] = new AstroData { id = 250, uPos = V(0, 9000, 1200000), uPosNext = V(0, 9000, 1200000) };
            map.mouseHoverPlanet = null;
            map.mouseHoverHive = new UIStarmapHive { hive = new HiveSystem { hiveAstroId = 250, displayName = "Hive", starData = Host.Far } };
            Host.RightClick(Empty);
            Host.Click("Align to");
            Assert.Equal(NavMode.Align, EveNav.Mode);
            Assert.Equal(250, EveNav.Target.astroId);

            map.mouseHoverHive = null;
            map.mouseHoverStar = new UIStarmapStar { star = Host.Far };
            Host.RightClick(Empty);
            Assert.Contains("Beta", Labels);
        }

        [Fact]
        public void NavApi_ShowsHidesDisablesAndInvokesRowsFromOtherPlugins()
        {
            NavTarget got = null;
            // The second row under the same key is dropped, so the first registration wins. A
            // Visible that returns false or throws hides its row, and an Enabled of false draws
            // the row in the disabled style.
            NavApi.AddMenuItem(new NavMenuItem { Key = "Test.Mark", Label = () => "Mark", Invoke = t => got = t });
            NavApi.AddMenuItem(new NavMenuItem { Key = "Test.Mark", Label = () => "Second" });
            NavApi.AddMenuItem(new NavMenuItem { Key = "Test.Hidden", Label = () => "Hidden", Visible = t => false });
            NavApi.AddMenuItem(new NavMenuItem { Key = "Test.Broken", Label = () => "Broken", Visible = t => throw new InvalidOperationException() });
            NavApi.AddMenuItem(new NavMenuItem { Key = "Test.Off", Label = () => "Off", Enabled = t => false, Invoke = t => got = t });
            NavApi.AddMenuItem(new NavMenuItem { Key = "Test.Boom", Label = () => "Boom", Invoke = t => throw new InvalidOperationException("boom") });
            Assert.False(NavApi.IsMenuOpen);
            OpenOn(Host.Near);
            Assert.True(NavApi.IsMenuOpen);
            Assert.Single(Labels, "Mark");
            Assert.DoesNotContain("Second", Labels);
            Assert.DoesNotContain("Hidden", Labels);
            Assert.DoesNotContain("Broken", Labels);
            Assert.Equal(Ui.StyleItemDisabled.normal.textColor, Host.Labels.First(p => p.text == "Off").color);

            // A disabled row ignores the click and keeps the menu open. An enabled one is invoked
            // with the menu's target, Near at astro id 101, and the menu closes.
            Host.Click("Off");
            Assert.True(NavUI.MenuOpen);
            Assert.Null(got);
            Host.Click("Mark");
            Assert.False(NavUI.MenuOpen);
            Assert.Equal(101, got.astroId);

            // An Invoke that throws still closes the menu, and the row's key is logged.
            OpenOn(Host.Near);
            Host.Click("Boom");
            Assert.False(NavUI.MenuOpen);
            Assert.Contains("Menu item 'Test.Boom' failed", Log);

            // CancelNavigation through the API ends a running mode.
            Issue(NavMode.Orbit, Host.Near);
            NavApi.CancelNavigation();
            Assert.Equal(NavMode.None, EveNav.Mode);
        }

        [Fact]
        public void OverviewHooks_OpenTheMenuAtARow_DrawItAfterThePanel_AndReportTheTarget()
        {
            // With no mode running, the active target id reads 0.
            Assert.Equal(0, OverviewApi.ActiveTargetAstroId());
            // The panel opens the menu from its own handling of the right button's press.
            Host.FreeCursor();
            // Opened from a row at (600, 300), the menu's title is drawn 10 pixels to the right,
            // at x 610.
            Host.Frame(() => Input.buttonsDown.Add(1),
                () => OverviewApi.RowContextMenu(NavTarget.FromPlanet(Host.Second), new Vector2(600f, 300f)));
            Assert.Equal(610f, Host.Labels.First(p => p.text == "Alpha II").rect.x);

            // Once the overview reports it drew this frame, the plugin leaves the menu out of its
            // own paint and AfterPanelDraw draws it instead. Align to then reports Second's astro
            // id, 102.
            Host.Frame(null, () => OverviewApi.DrawnFrame = Time.frameCount);
            Assert.DoesNotContain("Alpha II", Labels);
            OverviewApi.AfterPanelDraw(Ui.CurrentScale());
            Assert.Contains("Alpha II", Labels);
            Host.Click("Align to");
            Assert.Equal(102, OverviewApi.ActiveTargetAstroId());

            // A right click on a body under the panel belongs to the panel.
            OverviewApi.IsVisible = true;
            // Covering the whole 1920 × 1080 screen puts Near under the panel, so the menu stays
            // shut. Cancel sets the reported target back to 0.
            OverviewApi.PanelRect = new Rect(0f, 0f, 1920f, 1080f);
            OpenOn(Host.Near);
            Assert.False(NavUI.MenuOpen);
            EveNav.Cancel();
            Assert.Equal(0, OverviewApi.ActiveTargetAstroId());
        }

        [Fact]
        public void BackToTheTitle_ClosesTheMenuAndEndsNavigation()
        {
            Issue(NavMode.Approach, Host.Near);
            OpenOn(Host.Near);
            Assert.True(NavUI.MenuOpen);
            // Clearing GameMain.data, as when the game returns to the title, closes the open menu
            // and ends the running Approach along with its target.
            GameMain.data = null;
            Host.Frame();
            Assert.False(NavUI.MenuOpen);
            Assert.Equal(NavMode.None, EveNav.Mode);
            Assert.Null(EveNav.Target);
        }
    }
}
