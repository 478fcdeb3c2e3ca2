/*
 * The rules the jobs rest on, each case on its own path: the autopilot's velocity maths, the
 * range and warp rules and the orbit plane in EveNav, the picker's scoring, and the menu's warp
 * gate and typed-range limit.
 */
using System;
using EveNavD.Nav;
using UnityEngine;
using Xunit;

namespace EveNavD.Tests
{
    /// <summary>
    /// Every test here starts from the base class's reset, so the ranges begin at 600, 1500 and
    /// 2500 and the plugin's static timers and first-time flags are cleared.
    /// </summary>
    public class RuleTests : PluginTest
    {
        /// <summary>
        /// Serves both as the origin and as zero velocity in the NavMath calls.
        /// </summary>
        private static readonly VectorLF3 O = VectorLF3.zero;

        [Fact]
        public void NavMath_BrakeSpeedIsZeroInTheDeadBand_SignedAndCapped_AndExcessCountsBeyondTheBand()
        {
            // A distance of 0.5 sits inside the 0.5 dead band, so no braking speed is asked for.
            Assert.Equal(0d, NavMath.BrakeSpeed(0.5, 4.5, 100, 0.5));
            // The speed from v² = 2ad uses only the distance past the band: 100 - 0.5 = 99.5,
            // giving about 29.9.
            Assert.Equal(Math.Sqrt(2 * 4.5 * 99.5), NavMath.BrakeSpeed(100, 4.5, 100, 0.5), 9);
            Assert.Equal(-Math.Sqrt(2 * 4.5 * 99.5), NavMath.BrakeSpeed(-100, 4.5, 100, 0.5), 9);
            // A cap of 10 is below the uncapped 29.9, so the cap wins.
            Assert.Equal(10d, NavMath.BrakeSpeed(100, 4.5, 10, 0.5));
            // Excess is signed and counts only the part beyond 200: 350 gives 150, -250 gives -50,
            // and 100 inside the band gives 0.
            Assert.Equal(150d, NavMath.Excess(350, 200));
            Assert.Equal(-50d, NavMath.Excess(-250, 200));
            Assert.Equal(0d, NavMath.Excess(100, 200));
        }

        [Fact]
        public void NavMath_KeepRangeHoldsInsideABandWithAFloorOf5()
        {
            // 4.9 past a range of 1000 is inside the band, so zero velocity comes back.
            Assert.Equal(O, NavMath.KeepRangeVelocity(V(1004.9, 0, 0), O, O, 1000, 100, 10));
            // 6 past the range is outside the band, so the ship is pulled back toward the target
            // on -x.
            Assert.True(NavMath.KeepRangeVelocity(V(1006, 0, 0), O, O, 1000, 100, 10).x < 0);
            // At range 50000 an offset of 190 is still held, so the band there is much wider than
            // the floor of 5.
            Assert.Equal(O, NavMath.KeepRangeVelocity(V(50190, 0, 0), O, O, 50000, 100, 10));
        }

        [Fact]
        public void NavMath_OrbitCapsTheTangentialSpeedToTheTurnAndTheRadialSpeedToHalfOfIt()
        {
            // On the ring at radius 100 with acceleration 10, speed is 0.95 of sqrt(a·r) =
            // sqrt(1000), about 30.0, all of it tangential.
            VectorLF3 close = NavMath.OrbitVelocity(V(100, 0, 0), O, O, 100, VectorLF3.unit_y, 1000, 10, 1);
            Assert.Equal(0.95 * Math.Sqrt(10 * 100), close.magnitude, 6);
            Assert.Equal(0d, close.x, 9);

            // 10000 beyond the ring, the tangential speed comes out at 50 and the inward radial
            // speed at 25, half of it.
            VectorLF3 far = NavMath.OrbitVelocity(V(10100, 0, 0), O, O, 100, VectorLF3.unit_y, 100, 10, 0.5);
            Assert.Equal(-25d, far.x, 9);
            Assert.Equal(50d, Math.Abs(far.z), 9);
        }

        [Fact]
        public void NavMath_AlignTurnsByTheThrottleLimitedAnglePerTick_AndStepDeltaCapsTheChange()
        {
            // The turn per tick is a·dt/|v| = 10·(1/60)/100 = 0.1/60 rad, and the speed of 100 is
            // kept.
            VectorLF3 turned = NavMath.AlignVelocity(O, V(0, 0, 1000), O, V(100, 0, 0), 10, 1d / 60, 1);
            Assert.Equal(100d, turned.magnitude, 9);
            Assert.Equal(0.1 / 60, NavMath.AngleDeg(turned, V(1, 0, 0)) * Math.PI / 180, 9);
            // Here the heading is only about 0.001 rad off, less than one tick's turn, so it snaps
            // onto the target direction and x becomes exactly 0.
            Assert.Equal(0d, NavMath.AlignVelocity(O, V(0, 0, 1000), O, V(0.1, 0, 100), 10, 1d / 60, 1).x);

            // The change per tick is capped at 60 · 1/60 = 1, so a jump of 100 is cut to 1 while
            // 0.5 passes unchanged.
            Assert.Equal(V(1, 0, 0), NavMath.StepDelta(O, V(100, 0, 0), 1d / 60, 60));
            Assert.Equal(V(0.5, 0, 0), NavMath.StepDelta(O, V(0.5, 0, 0), 1d / 60, 60));
        }

        [Fact]
        public void EveNav_ClampsRanges_AndSetRangeForIgnoresModesThatTheCurrentRangeSetterWritesToOrbit()
        {
            // Ranges are clamped to between 150 and 5000000.
            Assert.Equal(150d, EveNav.ClampRange(100));
            Assert.Equal(5000000d, EveNav.ClampRange(9000000));
            // SetRangeFor with Align writes none of the three ranges.
            EveNav.SetRangeFor(NavMode.Align, 9000);
            Assert.Equal((600d, 1500d, 2500d), (EveNav.ApproachRange, EveNav.OrbitRange, EveNav.KeepRange));
            EveNav.Mode = NavMode.Align;
            // In Align mode the CurrentRange setter stores into OrbitRange.
            EveNav.CurrentRange = 9000;
            Assert.Equal(9000d, EveNav.OrbitRange);
            EveNav.Mode = NavMode.KeepRange;
            // The KeepRange write goes through the clamp: 100 becomes 150.
            EveNav.CurrentRange = 100;
            Assert.Equal(150d, EveNav.KeepRange);
        }

        [Fact]
        public void EveNav_StartsWarpOnlyPastTheResumeGap()
        {
            VectorLF3 toFar = (Host.Pos(Host.FarPlanet) - Player.uPosition).normalized;
            foreach (double gap in new[] { 15000d, 25000d })
            {
                // Cancel and the zeroed velocity keep one loop pass from carrying into the next.
                EveNav.Cancel();
                Player.uVelocity = O;
                // The ship is placed on the line to the planet, gap beyond 200 + 600, where 600 is
                // the base ApproachRange.
                Player.uPosition = Host.Pos(Host.FarPlanet) - toFar * (200 + 600 + gap);
                Issue(NavMode.Approach, Host.FarPlanet, true);
                Host.Frame();
                // Warp starts only when the gap exceeds 20000: 15000 gives no warp and 25000 does.
                Assert.Equal(gap > 20000d, Player.warpCommand);
            }
        }

        [Fact]
        public void EveNav_ThrottleInputAloneDisengagesOnlyApproach()
        {
            foreach (NavMode mode in new[] { NavMode.Approach, NavMode.Orbit, NavMode.KeepRange, NavMode.Align })
            {
                Issue(mode, Host.Near);
                Player.controller.input0 = new Vector2(0f, 1f);
                Host.Fly(3f / 60f);
                // Forward throttle on input0 for three ticks ends only Approach; the other modes
                // stay on.
                Assert.Equal(mode != NavMode.Approach, EveNav.Active);
            }
            Player.controller.input0 = Vector2.zero;
            // Align is still active from the last pass, and input1 alone ends it.
            Player.controller.input1 = new Vector2(0f, 1f);
            Host.Fly(3f / 60f);
            Assert.False(EveNav.Active);
        }

        [Fact]
        public void EveNav_TakesTheOrbitPlaneFromTheRelativeMotion_ElseFromTheBodysOwnOrbit()
        {
            Player.uVelocity = V(0, 200, 0);
            Issue(NavMode.Orbit, Host.Near);
            // Motion along y, seen from the ship's place, gives a plane whose normal lies on x.
            Assert.Equal(1d, EveNav.OrbitPlaneNormal.x, 9);
            // Issued again on the same body with no relative motion, the earlier plane stays.
            Player.uVelocity = O;
            Issue(NavMode.Orbit, Host.Near);
            Assert.Equal(1d, EveNav.OrbitPlaneNormal.x, 9);

            // Second moves along y and the ship sits on that line, so their relative motion is
            // head-on and the plane comes from Second's orbit around its star at the origin.
            VectorLF3 p = Host.Pos(Host.Second);
            GameMain.data.galaxy.astrosData[102].uPosNext = p + V(0, 1, 0);
            Player.uPosition = p + V(0, -12000, 0);
            Player.uVelocity = O;
            Issue(NavMode.Orbit, Host.Second);
            // The normal is parallel to p × y, the plane of Second's motion around the origin.
            Assert.True(VectorLF3.AngleDEG(VectorLF3.Cross(p, V(0, 1, 0)), EveNav.OrbitPlaneNormal) < 1e-6);
        }

        // A camera at the universe origin looking along +z: a body at depth 100000 shows at GUI
        // pixel (x, y), with a radius of 1000 shown 9.35 pixels wide.
        private PlanetData Body(StarData star, int id, string name, float x, float y, double radius)
        {
            const double z = 100000d;
            // k is the pixel focal length for a 30° half-angle over 540 pixels, about 935.3, so a
            // radius of 1000 at depth 100000 shows as 9.35 pixels.
            double k = 540d / Math.Tan(30d * Math.PI / 180d);
            // This inverts the projection about the centre (960, 540), and y is flipped because
            // GUI y grows downward.
            VectorLF3 pos = V((x - 960) * z / k, (540 - y) * z / k, z);
            GameMain.data.galaxy.astrosData[id] = new AstroData { id = id, uPos = pos, uPosNext = pos };
            var planet = new PlanetData { id = id, displayName = name, realRadius = (float)radius, star = star };
            // At most two planets are kept: the first one and the new one.
            star.planets = star.planets == null ? new[] { planet } : new[] { star.planets[0], planet };
            return planet;
        }

        private StarData Scene()
        {
            GameMain.data.relativePos = O;
            Host.Camera.transform.position = Vector3.zero;
            Host.Camera.transform.rotation = Quaternion.identity;
            var star = new StarData { id = 10, index = 0, displayName = "Sigma Star", viewRadius = 100f };
            GameMain.data.galaxy.stars = new[] { star };
            return star;
        }

        private static string Pick(float x, float y) => AstroPicker.Pick(new Vector2(x, y))?.name;

        [Fact]
        public void Picker_ARingBeatsANamePlate_AndTheSmallerBodyWins()
        {
            StarData star = Scene();
            // The star's centre lands at x = 960 - 60 = 900, so a pick at 990 is 90 pixels to its
            // right.
            GameMain.data.galaxy.astrosData[10] = new AstroData { id = 10, uPos = V(-60 * 100000 / 935.3, 0, 100000) };
            Body(star, 12, "Big", 940, 560, 3000);
            Body(star, 11, "Small", 930, 540, 1000);
            Assert.Equal("Sigma Star", Pick(990, 540));
            // The point is 23.3 pixels from Big's centre, inside its 28-pixel ring, and 31 pixels
            // from Small.
            Assert.Equal("Big", Pick(960, 548));
            // The point is 7.1 pixels from Small, inside its 9.35 ring, and also inside Big's
            // ring; the smaller body is chosen.
            Assert.Equal("Small", Pick(935, 545));
            NavCfg.PickNameText.Value = false;
            // With name text off, the hit at 990 is gone, so it came from the star's name.
            Assert.Null(Pick(990, 540));
        }

        [Fact]
        public void Picker_PadsAMinimumRing_AndNamesAnUnnamedBodyByItsId()
        {
            Body(Scene(), 11, "", 960, 540, 1000);
            // A 9.35-pixel body is still hit 16 pixels away but not 18.
            Assert.Equal("#11", Pick(960, 556));
            Assert.Null(Pick(960, 558));
            NavCfg.PickPadding.Value = 0f;
            Assert.Null(Pick(960, 556));
            // With no padding, 12 pixels still hits, more than the drawn 9.35.
            Assert.Equal("#11", Pick(960, 552));
        }

        private bool StarmapOffersWarp()
        {
            UIStarmap map = UIRoot.instance.uiGame.starmap;
            map.active = true;
            map.mouseHoverPlanet = new UIStarmapPlanet { planet = Host.FarPlanet };
            Host.RightClick(new Vector3(150f, 150f, 0f));
            // The answer is read while the menu opened by the first click is showing.
            bool warp = Labels.Contains("Warp to");
            Host.RightClick(new Vector3(150f, 150f, 0f));
            return warp;
        }

        [Fact]
        public void WarpGate_CountsAStationOfTheSystemInAFactoryOrTheGalacticPool()
        {
            StationComponent[] pool = GameMain.data.galacticTransport.stationPool;
            pool[1].planetId = Host.Near.id;
            // A station in the pool on Near's planet does not unlock warp to FarPlanet.
            Assert.False(StarmapOffersWarp());
            var station = new StationComponent { id = 2, isCollector = true };
            Host.FarPlanet.factory = new PlanetFactory
            {
                transport = new PlanetTransport { stationPool = new[] { null, station }, stationCursor = 2 }
            };
            // The factory station is not counted while its id is 2, but is once its id is 1.
            Assert.False(StarmapOffersWarp());
            station.id = 1;
            Assert.True(StarmapOffersWarp());
        }

        [Fact]
        public void TypedRange_TakesFiveDigitsAtMost_AndBackspaceEndsTheFreshPrefill()
        {
            OpenOn(Host.Near);
            Host.Click("Orbit");
            Host.Click("Custom...");
            Host.Type("1234567");
            Host.Press(KeyCode.Return);
            // Only the first five digits are taken: 1234567 becomes 12345.
            Assert.Equal(12345d, EveNav.OrbitRange);

            OpenOn(Host.Near);
            Host.Click("Orbit");
            Host.Click("Custom...");
            // The prefill is the 12345 left from before; Backspace trims it to 1234 and keeps it,
            // so typing 9 gives 12349.
            Host.Press(KeyCode.Backspace);
            Host.Type("9");
            Host.Press(KeyCode.Return);
            Assert.Equal(12349d, EveNav.OrbitRange);
        }
    }
}
