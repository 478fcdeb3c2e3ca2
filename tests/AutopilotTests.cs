/*
 * The plugin's load and the autopilot's jobs: the hooks that Awake wires, each mode flown to its
 * goal, what ends or pauses navigation, and warp with its gates, release and cooldown.
 */
using System;
using EveNavD.Core;
using EveNavD.Example;
using EveNavD.Nav;
using UnityEngine;
using Xunit;

namespace EveNavD.Tests
{
    public class AutopilotTests : PluginTest
    {
        [Fact]
        public void Load_BindsDefaults_WiresTheHooks_AndPatchesUntilDestroyed()
        {
            // A fresh load binds these config defaults and sets both overview hooks; with no menu
            // open yet, the pointer is not blocked.
            Assert.Equal(1f, NavCfg.SpeedFactor.Value);
            Assert.Equal(0.36f, NavCfg.EnergyScale.Value);
            Assert.Equal(4000f, NavCfg.WarpDropDistance.Value);
            Assert.True(NavCfg.ShowHud.Value);
            Assert.False(NavCfg.ShowFlightPath.Value);
            Assert.Equal(4f, NavCfg.PickPadding.Value);
            Assert.NotNull(OverviewApi.RowContextMenu);
            Assert.NotNull(OverviewApi.AfterPanelDraw);
            Assert.False(Ui.PointerBlock());
            Assert.Contains("EVE-NAV-D Navigation loaded.", Log);

            // Before any mode is issued, a frame only logs that the sail hook runs and leaves the
            // velocity as it was. Issuing Align then changes it on the next frame, so the hook
            // steers the ship.
            VectorLF3 v = Player.uVelocity;
            Host.Frame();
            Assert.Contains("Sail tick hook is active.", Log);
            Assert.Equal(v, Player.uVelocity);
            Issue(NavMode.Align, Host.Near);
            Host.Frame();
            Assert.NotEqual(v, Player.uVelocity);
            OpenOn(Host.Near);
            Host.Frame();
            Assert.True(Ui.PointerBlock());

            // After OnDestroy a Stop order no longer touches the velocity and the GUI flag stays
            // clear, so destroying the plugin has to take its patches off.
            Host.Message("OnDestroy");
            v = Player.uVelocity;
            Issue(NavMode.Stop, Host.Near);
            Host.Frame();
            Assert.Equal(v, Player.uVelocity);
            Assert.False(VFInput.onGUI);
        }

        [Fact]
        public void Autopilot_FliesEachModeToItsGoal()
        {
            // Approach is given 2000 m and must end within 5 m of that surface distance, nearly at
            // rest, after 12 seconds.
            Assert.True(Host.Command(Host.Near, "Approach", 2000));
            Host.Fly(12f);
            Assert.InRange(Surface(Host.Near), 1995d, 2005d);
            Assert.True(Player.uVelocity.magnitude < 1d);

            // Keep at range has to hold 5000 m within 22 m either way.
            Assert.True(Host.Command(Host.Near, "Keep at range", 5000));
            Host.Fly(12f);
            Assert.InRange(Surface(Host.Near), 5000d - 22d, 5000d + 22d);

            // Orbit is checked three ways: its distance within 10 m of 3000 once 200 is taken off
            // the centre distance, its lying in the plane whose normal EveNav reports, and its
            // speed staying above 500.
            Assert.True(Host.Command(Host.Near, "Orbit", 3000));
            Host.Fly(20f);
            VectorLF3 r = Player.uPosition - Host.Pos(Host.Near);
            Assert.InRange(r.magnitude - 200d, 2990d, 3010d);
            Assert.InRange(VectorLF3.Dot(r.normalized, EveNav.OrbitPlaneNormal), -0.01, 0.01);
            Assert.True(Player.uVelocity.magnitude > 500d);

            // With a 300 m/s sideways velocity, Align must point the velocity at the target to
            // within half a degree in one second while keeping its speed within 1 m/s.
            Assert.True(Host.Command(Host.Near, "Align to"));
            Player.uVelocity = V(0, 300, 0);
            Host.Fly(1f);
            Assert.True(VectorLF3.AngleDEG(Player.uVelocity, Host.Pos(Host.Near) - Player.uPosition) < 0.5);
            Assert.InRange(Player.uVelocity.magnitude, 299d, 301d);
        }

        [Fact]
        public void Autopilot_ChargesSailEnergy_AndTwoTicksOfManualInputDisengageIt()
        {
            // One frame of Approach draws core energy; with the core emptied, the next frame
            // leaves the velocity unchanged.
            Issue(NavMode.Approach, Host.Near);
            double energy = Player.mecha.coreEnergy;
            Host.Frame();
            Assert.True(Player.mecha.coreEnergy < energy);

            Player.mecha.coreEnergy = 0d;
            VectorLF3 v = Player.uVelocity;
            Host.Frame();
            Assert.Equal(v, Player.uVelocity);

            // Two ticks of input split by a zero tick keep Approach. input0 still holds 0.5 on the
            // frame after, which makes two ticks in a row and ends the mode.
            Player.controller.input0 = new Vector2(0.5f, 0f);
            Host.Frame();
            Player.controller.input0 = Vector2.zero;
            Host.Frame();
            Player.controller.input0 = new Vector2(0.5f, 0f);
            Host.Frame();
            Assert.Equal(NavMode.Approach, EveNav.Mode);
            Host.Frame();
            Assert.Equal(NavMode.None, EveNav.Mode);
        }

        [Fact]
        public void Autopilot_EndsOnAnInvalidTargetLeavingSailOrTheGamesNavigation_ButAPauseKeepsIt()
        {
            // Each action spoils navigation in one way: Near's astro slot marked unused, sail
            // left, or the game's own navigation taking over. The loop restores all three
            // afterwards, so the next action starts from a valid state.
            var leave = new Action[]
            {
                () => GameMain.data.galaxy.astrosData[101].id = 0,
                () => Player.sailing = false,
                () => Player.navigating = true
            };
            foreach (Action act in leave)
            {
                Issue(NavMode.Orbit, Host.Near);
                act();
                Host.Frame();
                Assert.Equal(NavMode.None, EveNav.Mode);
                GameMain.data.galaxy.astrosData[101].id = 101;
                Player.sailing = true;
                Player.navigating = false;
            }

            // A pause holds both the mode and the velocity through a whole second of frames; the
            // first unpaused frame lets Stop slow the ship again.
            Issue(NavMode.Stop, Host.Near);
            GameMain.isPaused = true;
            VectorLF3 v = Player.uVelocity;
            Host.Fly(1f);
            Assert.Equal(NavMode.Stop, EveNav.Mode);
            Assert.Equal(v, Player.uVelocity);
            GameMain.isPaused = false;
            Host.Frame();
            Assert.True(Player.uVelocity.magnitude < v.magnitude);
        }

        // Issues Warp to the far planet from rest after setup and runs one frame; true when the
        // autopilot turned warp on.
        private bool WarpStarts(Action setup)
        {
            // Every call starts from one baseline: cancelled, at rest, facing identity, thruster
            // level 3, energy and five warpers. That baseline alone lets warp start, so each setup
            // tests one gate.
            EveNav.Cancel();
            Player.warping = false;
            Player.uVelocity = VectorLF3.zero;
            Player.uRotation = Quaternion.identity;
            Player.mecha.thrusterLevel = 3;
            Player.mecha.coreEnergy = 5e9;
            Player.mecha.warperCount = 5;
            setup();
            Issue(NavMode.Approach, Host.FarPlanet, true);
            Host.Frame();
            return Player.warpCommand;
        }

        [Fact]
        public void Warp_EngagesOnlyWhenTheMechaAndTheHeadingAllowIt()
        {
            Mecha m() => Player.mecha;
            VectorLF3 toFar = (Host.Pos(Host.FarPlanet) - Player.uPosition).normalized;
            // The baseline start uses up one warper, five down to four.
            Assert.True(WarpStarts(() => { }));
            Assert.Equal(4, m().warperCount);
            // Thruster level 2, an energy of 50 × 80000 and no warper each keep warp off, the last
            // two with a log line. A warper in the inventory is taken from there instead, one down
            // to zero.
            Assert.False(WarpStarts(() => m().thrusterLevel = 2));
            Assert.False(WarpStarts(() => m().coreEnergy = 50d * 80000d));
            Assert.Contains("Warp not started: core energy below the start cost.", Log);
            Assert.False(WarpStarts(() => m().warperCount = 0));
            Assert.Contains("Warp not started: no space warper in the mecha inventory.", Log);
            Assert.True(WarpStarts(() => { m().warperCount = 0; m().inventoryWarperCount = 1; }));
            Assert.Equal(0, m().inventoryWarperCount);

            // With the ship turned to face +x, a velocity straight up fails the heading gate but a
            // slow velocity toward the far planet passes it, so the direction of motion counts.
            // Being on a local planet blocks even that.
            Quaternion away = Quaternion.FromToRotation(Vector3.forward, new Vector3(1f, 0f, 0f));
            Assert.False(WarpStarts(() => { Player.uRotation = away; Player.uVelocity = V(0, 0.5, 0); }));
            Assert.True(WarpStarts(() => { Player.uRotation = away; Player.uVelocity = toFar * 0.5; }));
            Assert.False(WarpStarts(() => { Player.uRotation = away; Player.uVelocity = toFar * 0.5; GameMain.localPlanet = Host.Near; }));
        }

        [Fact]
        public void Warp_IsReleasedNearTheDropDistance_AndNotRestartedDuringTheCooldown()
        {
            // Warp is forced from rest, and up to 1800 frames run until the autopilot drops it.
            // The distance left past the approach range must then lie between 2500 and 4000, the
            // upper bound matching the default drop distance.
            Player.uVelocity = VectorLF3.zero;
            Issue(NavMode.Approach, Host.FarPlanet, true);
            Host.Frame();
            Assert.True(Player.warpCommand);
            for (int i = 0; i < 1800 && Player.warpCommand; i++) Host.Frame();
            Assert.False(Player.warpCommand);
            Assert.InRange(Surface(Host.FarPlanet) - EveNav.ApproachRange, 2500d, 4000d);
            Assert.Contains("Warp released.", Log);

            // Pushed 500000 back out, the ship stays out of warp for 44 frames after the release
            // frame and re-enters on the next one, which pins the cooldown's length.
            VectorLF3 back = (Player.uPosition - Host.Pos(Host.FarPlanet)).normalized;
            Player.uPosition = Player.uPosition + back * 500000d;
            for (int i = 0; i < 44; i++) Host.Frame();
            Assert.False(Player.warpCommand);
            Host.Frame();
            Assert.True(Player.warpCommand);
        }
    }
}
