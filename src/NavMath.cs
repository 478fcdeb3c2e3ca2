/*
 * Velocity-command math for the auto-pilot modes. Each mode helper takes the ship position, the
 * body position and velocity, and limits, and returns the velocity the ship should have in the
 * galaxy frame. ApproachVelocity, KeepRangeVelocity and OrbitVelocity share Frame for the
 * body-to-ship direction and BrakeSpeed for a speed-to-go that shrinks to zero at the target
 * distance. StepDelta turns a wanted velocity into a per-tick change bounded by maxAccel*TickDt,
 * so large jumps in the command are spread over several ticks.
 */
namespace EveNavD.Nav
{
    // Pure helper math for the navigation controllers.
    internal static class NavMath
    {
        public const double TickDt = 1.0 / 60.0; // GameTick is fixed at 60 Hz
        /// <summary>
        /// Share of maxAccel that the brake curves assume for deceleration, leaving headroom over
        /// full throttle; maxAccel 10 gives aBrake 4.5.
        /// </summary>
        public const double BrakeFraction = 0.45;

        public static double Clamp(double v, double lo, double hi)
        {
            // If lo > hi, a v below lo still returns lo and anything else returns hi.
            return v < lo ? lo : (v > hi ? hi : v);
        }

        public static double Clamp01(double v)
        {
            return v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
        }

        public static VectorLF3 ClampMagnitude(VectorLF3 v, double max)
        {
            double m = v.magnitude;
            // The m > 1e-9 guard skips the division for a zero vector, which is returned
            // unchanged.
            return (m > max && m > 1e-9) ? v * (max / m) : v;
        }

        // Signed speed-to-go for an error err: sqrt(2*aBrake*(|err|-dead)), capped at maxSpeed and
        // carrying the sign of err. Inside the dead band it is zero, which avoids hovering on the
        // setpoint. aBrake is the deceleration used for the approach.
        public static double BrakeSpeed(double err, double aBrake, double maxSpeed, double dead)
        {
            double a = System.Math.Abs(err);
            if (a <= dead) return 0.0;
            // Example: err 100, aBrake 4.5, dead 0.5 gives sqrt(2*4.5*99.5) = sqrt(895.5), about
            // 29.9, before the maxSpeed cap.
            double s = System.Math.Sqrt(2.0 * aBrake * (a - dead));
            if (s > maxSpeed) s = maxSpeed;
            return err > 0.0 ? s : -s;
        }

        // Excess for a two-sided band. Inside [-band, +band] the point is good enough and needs no
        // radial push (excess 0); outside it, the part beyond the nearer edge (err - band if too far,
        // err + band if too close). So the craft brakes to the band edge and then holds.
        public static double Excess(double err, double band)
        {
            // Example with band 200: err 350 gives 150, err -250 gives -50, err 100 gives 0.
            if (err > band) return err - band;
            if (err < -band) return err + band;
            return 0.0;
        }

        // Radial frame around a body: returns the unit vector from the body to the ship (dirOut) and
        // the scalar distance (dist). A degenerate zero-distance reading falls back to an arbitrary
        // direction so callers don't divide by zero.
        private static void Frame(VectorLF3 pos, VectorLF3 vel, VectorLF3 bodyPos, VectorLF3 bodyVel,
            out VectorLF3 dirOut, out double dist)
        {
            VectorLF3 r = pos - bodyPos;
            dist = r.magnitude;
            if (dist < 1e-6)
            {
                r = new VectorLF3(1.0, 0.0, 0.0); // degenerate: arbitrary direction
                dist = 1e-6;
            }
            // dirOut is always unit length, even in the degenerate case.
            dirOut = r * (1.0 / dist);
        }

        // APPROACH: velocity for the stop point a stopDistance away from the body centre.
        // Command = body motion + brake toward the point.
        public static VectorLF3 ApproachVelocity(VectorLF3 pos, VectorLF3 bodyPos, VectorLF3 bodyVel,
            double stopDistance, double maxSpeed, double maxAccel)
        {
            VectorLF3 dir; double d;
            Frame(pos, VectorLF3.zero, bodyPos, bodyVel, out dir, out d);
            // closing speed that shrinks d to the stop distance; negative if we're inside the standoff
            double rr = BrakeSpeed(d - stopDistance, maxAccel * BrakeFraction, maxSpeed, 0.5);
            // dir points from body to ship, so a positive rr subtracts along it and closes in; a
            // negative rr (inside the standoff) pushes outward.
            return bodyVel + dir * (-rr);
        }

        // KEEP RANGE: extends APPROACH by regulating d around a standoff SHELL — want is the centre,
        // the band ±0.4% of it (so ~200 m at 50 000 m).
        // Inside the band no radial command (holds); outside an APPROACH-style brake to the band edge. No orbit.
        public static VectorLF3 KeepRangeVelocity(VectorLF3 pos, VectorLF3 bodyPos, VectorLF3 bodyVel,
            double wantDistance, double maxSpeed, double maxAccel)
        {
            VectorLF3 dir; double d;
            Frame(pos, VectorLF3.zero, bodyPos, bodyVel, out dir, out d);
            double band = wantDistance * 0.004;         // ±0.4% of the shell distance
            // Example: want 1000 gives 4, raised to 5; want 50000 gives 200.
            if (band < 5.0) band = 5.0;                 // floor so tiny shells don't chatter
            double rr = BrakeSpeed(Excess(d - wantDistance, band), maxAccel * BrakeFraction, maxSpeed, 0.5);
            return bodyVel + dir * (-rr);
        }

        // ORBIT: hold the shell at wantDistance while moving along the tangent t = normalize(cross(n, dir))
        // of the plane with normal n, plus a bounded radial correction toward the shell.
        public static VectorLF3 OrbitVelocity(VectorLF3 pos, VectorLF3 bodyPos, VectorLF3 bodyVel,
            double wantDistance, VectorLF3 planeNormal, double maxSpeed, double maxAccel,
            double tangentialFraction)
        {
            VectorLF3 dir; double d;
            Frame(pos, VectorLF3.zero, bodyPos, bodyVel, out dir, out d);

            // A plane normal parallel to dir makes the cross product near zero, which the check
            // below catches.
            VectorLF3 t = VectorLF3.Cross(planeNormal.normalized, dir).normalized;
            if (t.magnitude < 0.5)   // near-degenerate plane, fall back to any perpendicular
            {
                // Cross(Cross(dir, y), dir) is the part of the y axis perpendicular to dir. It
                // vanishes when dir lies along y, hence the x-axis retry and the final fixed
                // fallback.
                t = VectorLF3.Cross(VectorLF3.Cross(dir, VectorLF3.unit_y), dir).normalized;
                if (t.magnitude < 0.5) t = VectorLF3.Cross(VectorLF3.Cross(dir, VectorLF3.unit_x), dir).normalized;
                if (t.magnitude < 0.5) t = VectorLF3.unit_x;
            }

            // tangential speed as a fraction (0..1) of maxSpeed
            double tangential = Clamp01(tangentialFraction) * maxSpeed;
            // cap to a turn-sustainable rate: at constant tangential rate the centripetal need is
            // tangential^2 / radius, so keep it ≲ maxAccel (0.95 factor). On a close orbit it shrinks
            // so the ship doesn't outrun the circle.
            double ballistic = 0.95 * System.Math.Sqrt(System.Math.Max(1.0, maxAccel) * d);
            if (tangential > ballistic) tangential = ballistic;

            // radial correction back toward the shell, capped at half the tangential speed (at least 1)
            double rr = -BrakeSpeed(d - wantDistance, maxAccel * BrakeFraction, maxSpeed, 1.0);
            double rrCap = tangential * 0.5;
            if (rrCap < 1.0) rrCap = 1.0;
            // Capping the radial part keeps the tangential motion dominant, so a far-off ship
            // spirals in rather than flying straight at the shell.
            if (rr > rrCap) rr = rrCap; else if (rr < -rrCap) rr = -rrCap;

            return bodyVel + dir * rr + t * tangential;
        }

        // ALIGN: keep the speed the ship already carries (held ≥ minSpeed) and rotate it toward the
        // body, no orbit. Rotates by the throttle-limited angle maxAccel*dt/speed per tick. Once within
        // that angle the velocity points straight at the body. A degenerate rotation axis also snaps
        // straight to the body direction.
        public static VectorLF3 AlignVelocity(VectorLF3 pos, VectorLF3 bodyPos, VectorLF3 bodyVel,
            VectorLF3 currentVel, double maxAccel, double dt, double minSpeed)
        {
            VectorLF3 d = bodyPos - pos;                 // direction to the body
            double dn = d.magnitude;
            if (dn < 1e-6) return currentVel;            // on top of the body: leave it alone
            d *= 1.0 / dn;

            double speed = currentVel.magnitude;
            // A floor of 0.2 applies even when minSpeed is zero or negative.
            double sp = minSpeed < 0.2 ? 0.2 : minSpeed; // even a held-still ship learns a direction
            if (speed < sp) return d * sp;               // held motion; also handles "just engaged"

            double cosT = (currentVel.x * d.x + currentVel.y * d.y + currentVel.z * d.z) / speed;
            if (cosT > 1.0) cosT = 1.0; else if (cosT < -1.0) cosT = -1.0;
            double theta = System.Math.Acos(cosT);       // angle to rotate (0 .. PI)

            // Example: speed 100, maxAccel 10, dt 1/60 gives 0.1/60, about 0.00167 rad (about
            // 0.1°) per tick. Faster ships therefore turn more slowly.
            double maxRot = System.Math.Max(1e-9, maxAccel / speed) * dt;  // throttle-limited rotation per tick
            if (theta <= maxRot || theta < 1e-9) return d * speed;         // aligned: stop rotating

            // rotate toward d keeping magnitude (speed); the rotation axis is the component of d
            // perpendicular to the travel direction.
            VectorLF3 axis = d - currentVel * (cosT / speed);
            double al = axis.magnitude;
            if (al < 1e-9) return d * speed;
            axis *= 1.0 / al;                            // unit direction of rotation
            double ca = System.Math.Cos(maxRot), sa = System.Math.Sin(maxRot);
            // The unit travel direction times cos plus the perpendicular unit axis times sin is
            // again a unit vector, so the result keeps magnitude speed while turning by maxRot
            // toward d.
            return (currentVel * (ca / speed) + axis * sa) * speed;
        }

        // STOP: fly to zero in the ship's galaxy frame.
        public static VectorLF3 StopVelocity()
        {
            return VectorLF3.zero;
        }

        // Angle in degrees between two vectors. 0 when either is zero-length.
        public static double AngleDeg(VectorLF3 a, VectorLF3 b)
        {
            double la = a.magnitude, lb = b.magnitude;
            if (la < 1e-9 || lb < 1e-9) return 0.0;
            double cos = (a.x * b.x + a.y * b.y + a.z * b.z) / (la * lb);
            if (cos > 1.0) cos = 1.0; else if (cos < -1.0) cos = -1.0;
            return System.Math.Acos(cos) * (180.0 / System.Math.PI);
        }

        // Scale the wanted direction to the current speed (at least minSpeed).
        public static VectorLF3 MatchCurrentSpeed(VectorLF3 wanted, VectorLF3 currentVel, double minSpeed)
        {
            double wm = wanted.magnitude;
            if (wm < 1e-9) return currentVel; // nothing wanted: keep the current velocity
            double cm = currentVel.magnitude;
            if (cm < minSpeed) cm = minSpeed; // don't stall when starting from rest
            // Example: wanted of length 5, current speed 20 gives wanted scaled to length 20. From
            // rest with minSpeed 2, it is scaled to length 2.
            return wanted * (cm / wm);
        }

        // Bound the per-tick velocity change to maxAccel*dt.
        public static VectorLF3 StepDelta(VectorLF3 currentVel, VectorLF3 wantedVel, double dt, double maxAccel)
        {
            VectorLF3 dv = wantedVel - currentVel;
            double dm = dv.magnitude;
            // Example: maxAccel 60 and dt 1/60 allow at most 1 unit of velocity change per tick.
            double cap = maxAccel * dt;
            if (dm > cap && dm > 1e-12) dv *= cap / dm;
            return dv;
        }

        // Rate of change between two velocities over dt; zero for a vanishing dt.
        public static VectorLF3 Differentiate(VectorLF3 currentVel, VectorLF3 previousVel, double dt)
        {
            return dt < 1e-9 ? VectorLF3.zero : (currentVel - previousVel) * (1.0 / dt);
        }
    }
}
