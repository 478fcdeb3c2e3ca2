/*
 * What the plugin paints and the input hooks: the NAV box, the target marker and the sail hint,
 * the flight-path overlay, the pick debug overlay, and the wheel and GUI flags it sets in the
 * game's input states.
 */
using System.Linq;
using System.Text.RegularExpressions;
using EveNavD.Core;
using EveNavD.Nav;
using UnityEngine;
using Xunit;

namespace EveNavD.Tests
{
    public class HudTests : PluginTest
    {
        /// <summary>
        /// The hint is looked up as an exact label, so any change to its wording must be made here
        /// too.
        /// </summary>
        private const string Hint = "Tab frees the cursor -> right click a body for navigation";

        [Fact]
        public void Hud_ShowsTheNavBoxForEachMode_FreeFlightWithThePathOn_AndItsCheckboxToggles()
        {
            // Each mode's box shows a head line, the target's name and a third line that differs
            // per mode: the set speed, stop distance or range at its default.
            var modes = new[]
            {
                (NavMode.Align, "NAV · Align", "Speed 200 m/s"),
                (NavMode.Approach, "NAV · Approach", "Stop at 600 m"),
                (NavMode.Orbit, "NAV · Orbit", "Set 1.5 km"),
                (NavMode.KeepRange, "NAV · Keep range", "Set 2.5 km")
            };
            foreach (var (mode, head, third) in modes)
            {
                Issue(mode, Host.Near);
                Host.Frame();
                Assert.Contains(head, Labels);
                Assert.Contains("Alpha I", Labels);
                Assert.Contains(third, Labels);
            }
            // A forced warp adds a WARP percentage to the Approach line within half a second.
            // Turning ShowHud off removes every line that starts with NAV.
            Issue(NavMode.Approach, Host.FarPlanet, true);
            Host.Fly(0.5f);
            Assert.Contains(Labels, l => Regex.IsMatch(l, @"^Stop at 600 m   WARP \d+%$"));
            NavCfg.ShowHud.Value = false;
            Host.Frame();
            Assert.DoesNotContain(Labels, l => l.StartsWith("NAV"));

            // With no mode, the FREE FLIGHT box appears only while the flight path is on. Its
            // checkbox, clickable once the cursor is freed, turns the setting back off.
            NavCfg.ShowHud.Value = true;
            EveNav.Cancel();
            Host.Frame();
            Assert.DoesNotContain("FREE FLIGHT", Labels);
            NavCfg.ShowFlightPath.Value = true;
            Host.Frame();
            Assert.Contains("FREE FLIGHT", Labels);
            Host.FreeCursor();
            Host.Click("Show flight path");
            Assert.False(NavCfg.ShowFlightPath.Value);
            Host.Frame();
            Assert.DoesNotContain("FREE FLIGHT", Labels);
        }

        [Fact]
        public void TargetMarker_FramesTheTarget_AndTheSailHintShowsForTheFirst25LockedSeconds()
        {
            // The hint shows at the start and is gone after 25.5 seconds and while the cursor is
            // free; locking the cursor again brings it back.
            Host.Frame();
            Assert.Contains(Hint, Labels);
            Host.Fly(25.5f);
            Assert.DoesNotContain(Hint, Labels);
            Host.FreeCursor();
            Host.Frame();
            Assert.DoesNotContain(Hint, Labels);
            Cursor.lockState = CursorLockMode.Locked;
            Host.Frame();
            Assert.Contains(Hint, Labels);

            Issue(NavMode.Align, Host.Near);
            Host.Frame();
            Vector3 s = Host.ScreenOf(Host.Pos(Host.Near));
            // The marker is eight fills in one colour, and their bounds must span the target's
            // screen point. That point's y is flipped with Screen.height - s.y because ScreenOf
            // counts up from the bottom while the painted rects count down.
            var corners = Fills(new Color(0.75f, 0.92f, 1f, 0.85f)).Select(p => p.rect).ToList();
            Assert.Equal(8, corners.Count);
            Assert.True(corners.Min(r => r.x) < s.x && corners.Max(r => r.xMax) > s.x);
            Assert.True(corners.Min(r => r.y) < Screen.height - s.y && corners.Max(r => r.yMax) > Screen.height - s.y);
            Assert.Contains("Alpha I  ·  " + Ui.FmtDist(Surface(Host.Near)), Labels);
        }

        [Fact]
        public void FlightPath_PaintsTheHeadingArrowThePredictedPathAndTheOrbitRing()
        {
            var arrow = new Color(0.62f, 0.92f, 1f, 0.92f);
            var path = new Color(0.60f, 1f, 0.72f, 0.45f);
            var ring = new Color(0.62f, 0.80f, 1f, 0.55f);
            // Orbit with the path off paints no arrow. Turning the path on paints the arrow, the
            // predicted path and the orbit ring, each told apart by its colour.
            Issue(NavMode.Orbit, Host.Near);
            Host.Frame();
            Assert.Empty(Fills(arrow));
            NavCfg.ShowFlightPath.Value = true;
            Host.Frame();
            Assert.NotEmpty(Fills(arrow));
            Assert.NotEmpty(Fills(path));
            Assert.NotEmpty(Fills(ring));
        }

        [Fact]
        public void PickDebug_OutlinesTheBodyNearestTheCursor()
        {
            // The cursor sits 30 pixels right of Near. Nothing is labelled until DebugRegions is
            // on; then Near is named, with green fills and exactly four orange ones.
            Vector3 s = Host.ScreenOf(Host.Pos(Host.Near));
            Host.Frame(() => Input.mousePosition = s + new Vector3(30f, 0f, 0f));
            Assert.DoesNotContain("pick: Alpha I", Labels);
            NavCfg.DebugRegions.Value = true;
            Host.Frame();
            Assert.Contains("pick: Alpha I", Labels);
            Assert.NotEmpty(Fills(new Color(0.20f, 1f, 0.40f, 0.85f)));
            Assert.Equal(4, Fills(new Color(1f, 0.70f, 0.20f, 0.85f)).Count());
        }

        [Fact]
        public void InputHooks_ZeroTheWheelOverTheOverview_AndGiveInputToTheGuiWhileTheMenuIsOpen()
        {
            // On a 1080-pixel screen, a pointer 1000 up from the bottom is 80 down from the top,
            // inside the 400-pixel panel, so the wheel is zeroed. At (1000, 500) the pointer is
            // outside, the notch of 1 passes through and both GUI flags stay clear.
            OverviewApi.IsVisible = true;
            OverviewApi.PanelRect = new Rect(0f, 0f, 400f, 400f);
            Host.Frame(() => { Input.mousePosition = new Vector3(100f, 1000f, 0f); Input.mouseScrollDelta = new Vector2(0f, 1f); });
            Assert.Equal(0f, VFInput.mouseWheel);
            Host.Frame(() => { Input.mousePosition = new Vector3(1000f, 500f, 0f); Input.mouseScrollDelta = new Vector2(0f, 1f); });
            Assert.Equal(1f, VFInput.mouseWheel);
            Assert.False(VFInput.onGUI || VFInput.onGUIOperate);

            // An open menu sets both GUI flags, handing input to the GUI.
            OpenOn(Host.Near);
            Host.Frame();
            Assert.True(VFInput.onGUI && VFInput.onGUIOperate);
        }
    }
}
