/*
 * Runs the autopilot from a per-tick call. Issue stores the mode, target and warp wish and
 * captures the orbit plane. Each Tick then validates the player and target and counts manual
 * input. It turns the mecha's sail speed and config into speed and acceleration limits, asks
 * ComputeWantVelocity for the velocity the mode wants, lets HandleWarp start or drop the game's
 * warp command, and adds the limited velocity change to the player's uVelocity. All state is
 * static and shared with the HUD through SampleWantVelocity, DistanceToTarget, RelativeSpeed and
 * the range accessors, and Cancel is the single way back to idle.
 */
using System;
using System.Collections.Generic;
using EveNavD.Core;

namespace EveNavD.Nav
{
    // Client-side navigation autopilot. Each tick it computes the velocity the current mode wants and commits only
    // the velocity change reachable within the acceleration budget, charged like manual sailing.
    //
    // Manual control wins: when the player pilots for two consecutive ticks, the autopilot disengages.
    //
    // Approach uses the game's own warp command when the target is far and the mecha allows it.
    internal static class EveNav
    {
        /// <summary>
        /// Cleared by Cancel together with the mode.
        /// </summary>
        public static NavTarget Target;
        /// <summary>
        /// Read only by the Approach branch, to decide whether warp may be requested at all.
        /// </summary>
        public static bool WarpForced;
        /// <summary>
        /// True only while the player's warp command was set by HandleWarp; Cancel uses it to leave
        /// alone any warp the autopilot did not start.
        /// </summary>
        public static bool WarpEngaged;

        public static NavMode Mode = NavMode.None;
        /// <summary>
        /// Ranges are measured from the surface: each mode adds Target.radius before steering, and
        /// every setter passes values through ClampRange.
        /// </summary>
        public static double ApproachRange = 600d;
        public static double OrbitRange = 1500d;
        public static double KeepRange = 2500d;

        /// <summary>
        /// Consecutive ticks with pilot input; reset by any tick without input and by Issue and
        /// ResetAll.
        /// </summary>
        private static int _manualInputTicks;
        private static bool _loggedIssue;
        /// <summary>
        /// Floor for the computed max speed, so a zero sail speed still leaves some steering; also
        /// passed to MatchCurrentSpeed.
        /// </summary>
        private const double MinSteerSpeed = 1d;

        // The orbit / keep-range plane normal (unit, galaxy space). Captured when the mode engages: from the velocity
        // relative to the target when that is well defined, otherwise from the target's own orbit around its parent,
        // otherwise the conventional north pole.
        private static VectorLF3 _orbitPlane = VectorLF3.unit_y;
        private static int _orbitPlaneTarget = -1;
        public static VectorLF3 OrbitPlaneNormal => _orbitPlane;

        /// <summary>
        /// Keys already logged by LogOnce and CancelWithReason; capped at 12 entries, so each
        /// reason is logged at most once and the log stays bounded.
        /// </summary>
        private static readonly HashSet<string> _loggedCancels = new HashSet<string>();

        public static bool Active => Mode != NavMode.None;
        public static bool HasTarget => Target != null && Target.valid;

        // Range of the current mode, measured from the target's surface.
        public static double CurrentRange
        {
            // Stop, Align and None fall through to OrbitRange, here and in RangeFor.
            get
            {
                switch (Mode)
                {
                    case NavMode.Approach: return ApproachRange;
                    case NavMode.KeepRange: return KeepRange;
                    default: return OrbitRange;
                }
            }
            set
            {
                switch (Mode)
                {
                    case NavMode.Approach: ApproachRange = ClampRange(value); break;
                    case NavMode.KeepRange: KeepRange = ClampRange(value); break;
                    default: OrbitRange = ClampRange(value); break;
                }
            }
        }

        public static double RangeFor(NavMode mode)
        {
            switch (mode)
            {
                case NavMode.Approach: return ApproachRange;
                case NavMode.KeepRange: return KeepRange;
                default: return OrbitRange;
            }
        }

        public static void SetRangeFor(NavMode mode, double value)
        {
            // The clamped value is stored only for Approach, KeepRange and Orbit; any other mode
            // leaves every range unchanged, unlike the CurrentRange setter, which writes
            // OrbitRange.
            double v = ClampRange(value);
            switch (mode)
            {
                case NavMode.Approach: ApproachRange = v; break;
                case NavMode.KeepRange: KeepRange = v; break;
                case NavMode.Orbit: OrbitRange = v; break;
            }
        }

        public static double ClampRange(double v)
        {
            // Example: 100 becomes 150 and 9,000,000 becomes 5,000,000; values in between pass
            // unchanged.
            if (v < 150d) v = 150d;
            if (v > 5000000d) v = 5000000d;
            return v;
        }

        // Engages a mode on a target.
        public static void Issue(NavMode mode, NavTarget target, bool warpForced)
        {
            var player = GameMain.mainPlayer;
            // Any old autopilot warp command must never leak into an Orbit / Align / Keep-range cruise.
            if (player != null && player.warpCommand) player.warpCommand = false;
            WarpEngaged = false;
            Target = target;
            Mode = mode;
            WarpForced = warpForced;
            // A fresh command restarts the two-tick manual input count.
            _manualInputTicks = 0;
            if (target != null)
            {
                // Refresh comes first because CaptureOrbitPlane reads the target's position and
                // velocity; with a null target the mode is stored anyway and the next tick cancels
                // with "no target".
                target.Refresh();
                CaptureOrbitPlane();
            }
            // Only the first command is logged.
            if (!_loggedIssue)
            {
                _loggedIssue = true;
                Log.Info("First navigation command: " + mode + " -> " + (target != null ? target.name + " (valid=" + target.valid + ")" : "(null)") + " warp=" + warpForced);
            }
        }

        // ---------------- lifecycle ----------------

        public static void Cancel()
        {
            var player = GameMain.mainPlayer;
            // Only a warp the autopilot engaged is switched off; a warp the player started keeps
            // running.
            if (player != null && WarpEngaged) player.warpCommand = false;
            WarpEngaged = false;
            Mode = NavMode.None;
            Target = null;
            WarpForced = false;
        }

        public static void ResetAll()
        {
            // Also clears the manual input count, which Cancel leaves as it is.
            Cancel();
            _manualInputTicks = 0;
        }

        // ---------------- per-frame ----------------

        public static void Tick(PlayerMove_Sail sail)
        {
            try
            {
                // Any exception is logged and stops the autopilot, so a failing tick cannot repeat
                // every frame.
                TickInner(sail);
            }
            catch (Exception e)
            {
                Log.Error("EveNav.Tick failed: " + e);
                Cancel();
            }
        }

        private static void TickInner(PlayerMove_Sail sail)
        {
            if (!Active) return;
            var player = GameMain.mainPlayer;
            if (player == null || sail == null) { CancelWithReason("no player/sail"); return; }
            // A pause or missing game state skips the tick but keeps the mode, so navigation
            // resumes when play continues.
            if (GameMain.data == null || !GameMain.isRunning || GameMain.isPaused) return;
            if (!player.isAlive || !player.sailing || player.fastTravelling) { CancelWithReason("not flying in space"); return; }
            // The game's own navigation takes precedence, so the two never steer together.
            if (player.navigating) { CancelWithReason("vanilla autopilot active"); return; }
            if (Target == null) { CancelWithReason("no target"); return; }
            Target.Refresh();
            if (!Target.valid) { CancelWithReason("target became invalid"); return; }

            // Example: input on one tick raises the count to 1, and a second consecutive tick
            // reaches 2 and cancels; a tick without input in between resets it to 0.
            if (ManualInput(player.controller))
            {
                _manualInputTicks++;
                if (_manualInputTicks >= 2)
                {
                    CancelWithReason("manual input");
                    return;
                }
            }
            else _manualInputTicks = 0;

            // Example: a max sail speed of 2000 with SpeedFactor 1 and AccelRatio 0.6 gives
            // maxSpeed 2000 and maxAccel 1200 per second; configured factors below 0.05 and 0.1
            // are raised to those floors.
            double maxSpeed = player.mecha.maxSailSpeed * Math.Max(0.05f, NavCfg.SpeedFactor.Value);
            if (maxSpeed < MinSteerSpeed) maxSpeed = MinSteerSpeed;
            double maxAccel = maxSpeed * Math.Max(0.1f, NavCfg.AccelRatio.Value);

            bool wantsWarp;
            VectorLF3 wantVel = ComputeWantVelocity(maxSpeed, maxAccel, sail, out wantsWarp);
            // Warp is decided from the wish ComputeWantVelocity returned alongside the velocity,
            // before any velocity is applied this tick.
            HandleWarp(player, sail, wantsWarp);

            if (player.warping)
            {
                // While warping, only steer the velocity toward the target without spending sail energy.
                VectorLF3 steer = NavMath.AlignVelocity(player.uPosition, Target.pos, Target.vel, player.uVelocity, maxAccel, NavMath.TickDt, NavCfg.AlignDrift.Value);
                VectorLF3 d = NavMath.StepDelta(player.uVelocity, steer, NavMath.TickDt, maxAccel);
                // While warping, the mode's wanted velocity is ignored and only alignment toward
                // the target is applied, with no sail energy charged.
                if (d.magnitude > 1e-6) player.uVelocity = player.uVelocity + d;
                return;
            }

            // Each tick assumes a 1/60 s step.
            VectorLF3 dv = NavMath.StepDelta(player.uVelocity, wantVel, NavMath.TickDt, maxAccel);
            // Changes of 1e-6 or less are skipped, so a ship already at its wanted velocity spends
            // no energy.
            if (dv.magnitude > 1e-6)
            {
                // Same sail fuel rules as manual sailing.
                sail.UseSailEnergy(ref dv, Math.Max(0f, NavCfg.EnergyScale.Value));
                player.uVelocity = player.uVelocity + dv;
            }
        }

        // Pilot input on input0.x or input1.y always counts; input0.y counts as well, except in
        // Align / Orbit / Keep-range.
        private static bool ManualInput(PlayerController c)
        {
            if (c == null) return false;
            // Axis values of 0.05 or less count as no input.
            bool steer = UnityEngine.Mathf.Abs(c.input0.x) > 0.05f || UnityEngine.Mathf.Abs(c.input1.y) > 0.05f;
            // In these modes input0.y alone never counts, so it cannot disengage the autopilot.
            if (Mode == NavMode.Align || Mode == NavMode.Orbit || Mode == NavMode.KeepRange) return steer;
            return steer || UnityEngine.Mathf.Abs(c.input0.y) > 0.05f;
        }

        // ---------------- desired velocity per mode ----------------

        private static VectorLF3 ComputeWantVelocity(double maxSpeed, double maxAccel, PlayerMove_Sail sail, out bool wantsWarp)
        {
            wantsWarp = false;
            var player = GameMain.mainPlayer;
            // Position and velocity were refreshed in TickInner earlier in the same tick.
            VectorLF3 targetPos = Target.pos;
            VectorLF3 targetVel = Target.vel;
            VectorLF3 toTarget = targetPos - player.uPosition;
            double centreDist = toTarget.magnitude;

            switch (Mode)
            {
                case NavMode.Stop:
                    return NavMath.StopVelocity();

                case NavMode.Approach:
                {
                    // Centre distance at which the approach ends. Example: radius 200 and
                    // ApproachRange 600 give 800, so the gap passed to ShouldWarp is the centre
                    // distance minus 800.
                    double range = Target.radius + ApproachRange;
                    if (WarpEngaged)
                    {
                        // Once warp is on, the alignment stage is skipped and ShouldWarp is asked
                        // with engaged true, so warp holds until the gap falls to the stop
                        // distance.
                        wantsWarp = ShouldWarp(centreDist - range, sail, true);
                        return NavMath.ApproachVelocity(player.uPosition, targetPos, targetVel, range, maxSpeed, maxAccel);
                    }
                    // Alignment stage: while moving faster than 1 u/s, still outside the range and
                    // heading more than ApproachAlignDeg off the target, only the direction of
                    // travel is turned.
                    if (player.uVelocity.magnitude > 1.0 && centreDist > range + 1.0
                        && NavMath.AngleDeg(player.uVelocity, toTarget) > NavCfg.ApproachAlignDeg.Value)
                    {
                        return NavMath.AlignVelocity(player.uPosition, targetPos, targetVel, player.uVelocity, maxAccel, NavMath.TickDt, NavCfg.AlignDrift.Value);
                    }
                    // WarpEngaged is always false here, so warp is requested only when forced and
                    // the gap exceeds ShouldWarp's resume distance.
                    wantsWarp = WarpForced && ShouldWarp(centreDist - range, sail, WarpEngaged);
                    return NavMath.ApproachVelocity(player.uPosition, targetPos, targetVel, range, maxSpeed, maxAccel);
                }

                case NavMode.Orbit:
                {
                    VectorLF3 want = NavMath.OrbitVelocity(player.uPosition, targetPos, targetVel, Target.radius + OrbitRange, _orbitPlane,
                        maxSpeed, maxAccel, NavCfg.OrbitSpeedFactor.Value);
                    // With SteeringOnly on, the wanted velocity goes to MatchCurrentSpeed with the
                    // hull's current velocity instead of being used as it is.
                    return NavCfg.SteeringOnly.Value ? NavMath.MatchCurrentSpeed(want, player.uVelocity, MinSteerSpeed) : want;
                }

                case NavMode.KeepRange:
                {
                    VectorLF3 want = NavMath.KeepRangeVelocity(player.uPosition, targetPos, targetVel, Target.radius + KeepRange, maxSpeed, maxAccel);
                    return NavCfg.SteeringOnly.Value ? NavMath.MatchCurrentSpeed(want, player.uVelocity, MinSteerSpeed) : want;
                }

                case NavMode.Align:
                    return NavMath.AlignVelocity(player.uPosition, targetPos, targetVel, player.uVelocity, maxAccel, NavMath.TickDt, NavCfg.AlignDrift.Value);

                default:
                    // Any other mode simply moves with the target.
                    return targetVel;
            }
        }

        // ---------------- warp ----------------

        // Hysteresis around the end-of-warp distance, so the ship does not chatter between warp and sail.
        private static bool ShouldWarp(double gap, PlayerMove_Sail sail, bool engaged)
        {
            // Example with WarpDropDistance at its default 4000: at warp speed 0 the stop distance
            // is min(4000, 500) = 500 and the resume gap 20000. At warp speed 20000 the stop
            // distance is 2500 and the resume gap is still 20000, so warp starts only above 20000
            // and, once on, holds down to 2500.
            double warpSpeed = sail != null ? sail.currentWarpSpeed : 0d;
            double drop = Math.Max(200d, NavCfg.WarpDropDistance.Value);
            double stopAt = Math.Min(drop, 500d + warpSpeed * 0.1);
            if (stopAt < 50d) stopAt = 50d;
            if (gap <= stopAt) return false;
            if (engaged) return true;
            double resume = Math.Max(stopAt + 2000d, 20000d);
            return gap > resume;
        }

        private static int _warpLogs;
        private static int _warpCooldown;

        private static void LogWarp(string message)
        {
            // At most 24 warp messages are logged.
            if (_warpLogs >= 24) return;
            _warpLogs++;
            Log.Info("Warp " + message);
        }

        private static void LogOnce(string key, string message)
        {
            if (_loggedCancels.Count < 12 && _loggedCancels.Add(key)) Log.Info(message);
        }

        private static void CancelWithReason(string why)
        {
            if (_loggedCancels.Count < 12 && _loggedCancels.Add(why)) Log.Info("Autopilot stopped: " + why);
            Cancel();
        }

        private static void HandleWarp(Player player, PlayerMove_Sail sail, bool wantsWarp)
        {
            if (WarpEngaged)
            {
                // Approach holds / releases warp by distance. Orbit and Align always use sail only.
                if (!wantsWarp || Mode != NavMode.Approach || !player.warpCommand)
                {
                    // Released when warp is no longer wanted, the mode is not Approach, or the
                    // player's warp command was cleared elsewhere; the 45-tick cooldown then
                    // blocks an immediate restart.
                    player.warpCommand = false;
                    WarpEngaged = false;
                    _warpCooldown = 45;
                    LogWarp("released.");
                }
                return;
            }
            // The cooldown counts down by one per tick, and only while warp is not engaged.
            if (_warpCooldown > 0) _warpCooldown--;

            if (!wantsWarp || player.warping || _warpCooldown > 0) return;
            if (Mode != NavMode.Approach) return;
            var mecha = player.mecha;
            // Warp needs thruster level 3 or above and no local planet.
            if (mecha.thrusterLevel < 3) return;
            if (GameMain.localPlanet != null) return;
            // Start cost is warp start power per speed times max warp speed, and core energy must
            // exceed it strictly.
            double power = mecha.warpStartPowerPerSpeed * sail.maxWarpSpeed;
            if (mecha.coreEnergy <= power) { LogOnce("warp-nopower", "Warp not started: core energy below the start cost."); return; }

            UnityEngine.Vector3 aim = Maths.Forward(player.uRotation);
            VectorLF3 dir = (Target.pos - player.uPosition).normalized;
            double off = VectorLF3.AngleDEG((VectorLF3)aim, dir);
            // Only use warp when the nose or the travel direction already points at the target.
            double steer = NavMath.AngleDeg(player.uVelocity, dir);
            // Example: a nose 20 degrees off while travelling 5 degrees off still allows warp;
            // both limits must be exceeded to refuse.
            if (off > 8d && steer > 12d) return;

            // Consume a space warper, replenishing from the inventory when allowed.
            bool canWarper = mecha.UseWarper();
            // The second UseWarper runs only after a successful replenish.
            if (!canWarper && mecha.autoReplenishWarper)
                canWarper = mecha.AutoReplenishWarper() && mecha.UseWarper();
            if (!canWarper)
            {
                LogOnce("warp-nowarper", "Warp not started: no space warper in the mecha inventory.");
                return;
            }
            player.warpCommand = true;
            sail.warpSpeedControl = 1.0;
            WarpEngaged = true;
            LogWarp("engaged -> " + (Target != null ? Target.name : "?"));
        }

        // ---------------- inquiries for the HUD / flight-path overlay ----------------

        // Want-velocity for an arbitrary sample point, used to draw the projected path. Pure function of the mode.
        public static bool SampleWantVelocity(VectorLF3 pos, VectorLF3 vel, NavMode mode, NavTarget target,
            double t, double maxSpeed, double maxAccel, double dt, out VectorLF3 want)
        {
            want = VectorLF3.zero;
            if (target == null || !target.valid) return false;
            // The target is moved linearly by t seconds along its current velocity, and that
            // velocity is held constant, so the sampled path follows a straight-line target.
            VectorLF3 tp = target.pos + target.vel * t;
            VectorLF3 tv = target.vel;
            switch (mode)
            {
                // Mirrors the Approach branch of ComputeWantVelocity without warp, with the
                // caller's dt instead of 1/60.
                case NavMode.Approach:
                    double range = target.radius + RangeFor(NavMode.Approach);
                    VectorLF3 to = (tp - pos).normalized;
                    double sgap = (tp - pos).magnitude - range;
                    if (vel.magnitude > 1.0 && sgap > 1.0 && NavMath.AngleDeg(vel, to) > NavCfg.ApproachAlignDeg.Value)
                        want = NavMath.AlignVelocity(pos, tp, tv, vel, maxAccel, dt, NavCfg.AlignDrift.Value);
                    else
                        want = NavMath.ApproachVelocity(pos, tp, tv, range, maxSpeed, maxAccel);
                    return true;
                case NavMode.Orbit:
                    want = NavMath.OrbitVelocity(pos, tp, tv, target.radius + RangeFor(NavMode.Orbit), OrbitPlaneNormal, maxSpeed, maxAccel, NavCfg.OrbitSpeedFactor.Value);
                    return true;
                case NavMode.KeepRange:
                    want = NavMath.KeepRangeVelocity(pos, tp, tv, target.radius + RangeFor(NavMode.KeepRange), maxSpeed, maxAccel);
                    return true;
                case NavMode.Align:
                    want = NavMath.AlignVelocity(pos, tp, tv, vel, maxAccel, dt, NavCfg.AlignDrift.Value);
                    return true;
                // Stop and None have no sampled path and return false with a zero velocity.
                default:
                    return false;
            }
        }

        public static double DistanceToTarget()
        {
            var player = GameMain.mainPlayer;
            // Without a player or a valid target, both inquiries return 0.
            if (player == null || Target == null || !Target.valid) return 0;
            return Target.SurfaceDistance(player.uPosition);
        }

        public static double RelativeSpeed()
        {
            var player = GameMain.mainPlayer;
            if (player == null || Target == null || !Target.valid) return 0;
            // Speed relative to the target, not absolute speed.
            return (player.uVelocity - Target.vel).magnitude;
        }

        // ---------------- helpers ----------------

        // Best plane for a fixed orbit: the ship's relative angular momentum when the relative velocity is not
        // (nearly) collinear with the line of sight, otherwise the target's own orbit around its parent via finite
        // differences of uPos/uPosNext.
        private static void CaptureOrbitPlane()
        {
            // Starts from the north pole on every capture for another target; the branches below
            // overwrite it, and the same target keeps its earlier plane for the check below.
            if (Target == null || _orbitPlaneTarget != Target.astroId) _orbitPlane = VectorLF3.unit_y;
            var player = GameMain.mainPlayer;
            if (player == null || Target == null || !Target.valid) return;

            VectorLF3 rel = player.uPosition - Target.pos;
            VectorLF3 vrel = player.uVelocity - Target.vel;
            double rMag = rel.magnitude;
            double vMag = vrel.magnitude;
            if (rMag > 1e-6 && vMag > 1e-6)
            {
                VectorLF3 ang = VectorLF3.Cross(rel, vrel);
                // The ratio is the sine of the angle between offset and relative velocity, so 0.2
                // needs roughly 11.5 degrees or more; a near head-on or receding path falls
                // through to the body's orbit.
                if (ang.magnitude / (rMag * vMag) >= 0.2)
                {
                    _orbitPlane = ang.normalized;
                    _orbitPlaneTarget = Target.astroId;
                    return;
                }
            }

            // Keep the previously captured plane when the same target is issued again.
            if (_orbitPlaneTarget == Target.astroId && _orbitPlane.magnitude > 1e-6) return;

            // If the body's own orbit gives no usable normal, the north pole is used.
            VectorLF3 bodyPlane = BodyOrbitalNormal();
            if (bodyPlane.magnitude > 1e-6)
            {
                _orbitPlane = bodyPlane.normalized;
                _orbitPlaneTarget = Target.astroId;
            }
            else
            {
                _orbitPlane = VectorLF3.unit_y;
                _orbitPlaneTarget = Target.astroId;
            }
        }

        private static VectorLF3 BodyOrbitalNormal()
        {
            var data = GameMain.data;
            if (data == null || data.galaxy == null || data.galaxy.astrosData == null) return VectorLF3.zero;
            var astros = data.galaxy.astrosData;
            // Ids outside astrosData, or a parent whose id is 0 or less, yield a zero vector.
            int parentAstroId = Target.orbitCenterId;
            if (parentAstroId <= 0 || parentAstroId >= astros.Length) return VectorLF3.zero;
            var parent = astros[parentAstroId];
            if (parent.id <= 0) return VectorLF3.zero;
            // Parent velocity is estimated from one uPos to uPosNext step, scaled by 60 to units
            // per second.
            VectorLF3 parentVel = (parent.uPosNext - parent.uPos) * 60.0;
            // Crossing the target's offset from its parent with its velocity relative to the
            // parent gives the normal of the target's orbital plane.
            return VectorLF3.Cross(Target.pos - parent.uPos, Target.vel - parentVel);
        }
    }
}
