/*
 * Stand-in for the game's double-precision maths: VectorLF3, the universe-space vector, and
 * Maths, which rotates such vectors by a Unity quaternion. Real maths, in the global namespace as
 * in the game's own assembly.
 */
using System;
using UnityEngine;

public struct VectorLF3
{
    public double x, y, z;

    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static VectorLF3 zero => new VectorLF3(0d, 0d, 0d);
    public static VectorLF3 unit_x => new VectorLF3(1d, 0d, 0d);
    public static VectorLF3 unit_y => new VectorLF3(0d, 1d, 0d);
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    // A zero vector stays zero rather than turning into NaN.
    public VectorLF3 normalized => magnitude > 1e-12 ? this * (1d / magnitude) : zero;

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator *(VectorLF3 a, double k) => new VectorLF3(a.x * k, a.y * k, a.z * k);
    public static implicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static explicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public static double Dot(VectorLF3 a, VectorLF3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static VectorLF3 Cross(VectorLF3 a, VectorLF3 b)
        => new VectorLF3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    // Angle between two directions in degrees, 0 when either has no length.
    public static double AngleDEG(VectorLF3 a, VectorLF3 b)
    {
        double n = a.magnitude * b.magnitude;
        if (n < 1e-12) return 0d;
        return Math.Acos(Math.Max(-1d, Math.Min(1d, Dot(a, b) / n))) * (180d / Math.PI);
    }
}

public static class Maths
{
    // The direction a rotation turns the forward axis (+z) to.
    public static Vector3 Forward(Quaternion q) => (Vector3)QRotateLF(q, new VectorLF3(0d, 0d, 1d));

    // v + 2w(u x v) + 2u x (u x v), with u the vector part of the unit quaternion.
    public static VectorLF3 QRotateLF(Quaternion q, VectorLF3 v)
    {
        VectorLF3 u = new VectorLF3(q.x, q.y, q.z);
        VectorLF3 t = VectorLF3.Cross(u, v) * 2d;
        return v + t * q.w + VectorLF3.Cross(u, t);
    }

    public static VectorLF3 QInvRotateLF(Quaternion q, VectorLF3 v) => QRotateLF(Quaternion.Inverse(q), v);
}
