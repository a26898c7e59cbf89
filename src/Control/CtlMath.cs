/*
 * Provides angle helpers for the controller: wrapping radians into [0, 2π) or around zero, a
 * domain-clamped arccos, and conversion between quaternions and pitch, yaw and roll in degrees.
 * EulerAngles reports every angle as a non-negative wrap, so callers that need signed values pass
 * its results through ClampPi.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot.Control
{
    /// <summary>
    /// Pure math helpers working in doubles.
    /// </summary>
    public static class CtlMath
    {
        /// <summary>Approximately 2^-52, the double machine epsilon.</summary>
        public const double EPS = 0.00000000000000022204;
        const double TAU = 2 * Math.PI;

        /// <summary>Clamp radians to [0, 2π).</summary>
        public static double Clamp2Pi(double x)
        {
            // The C# remainder keeps the dividend's sign, so -1 stays -1 here and becomes 2π−1
            // after the shift.
            x %= TAU;
            return x < 0 ? x + TAU : x;
        }

        /// <summary>Clamp radians to [-π, π].</summary>
        public static double ClampPi(double x)
        {
            x = Clamp2Pi(x);
            // Example: 3π/2 becomes −π/2. −π itself comes back as π, so the result lies in (−π,
            // π].
            return x > Math.PI ? x - TAU : x;
        }

        /// <summary>Safe arccos: clamps into domain, NaN on non-finite input.</summary>
        public static double SafeAcos(double x)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return double.NaN;
            // Inputs just past ±1 from rounding are pulled to the boundary instead of yielding
            // NaN.
            return Math.Acos(Math.Max(-1d, Math.Min(1d, x)));
        }

        static double Rad2Deg(double r) => r * 180d / Math.PI;
        static double Deg2Rad(double d) => d * Math.PI / 180d;

        /// <summary>
        /// Decompose a rotation into Euler angles (degrees, each in [0,360)), handling the
        /// poles separately. Returns (pitch, yaw, roll).
        /// </summary>
        public static Vector3d EulerAngles(QuaternionD q)
        {
            // normalize
            double mag = Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A near-zero quaternion has no direction, so all angles come back as zero.
            if (mag < EPS) return Vector3d.zero;
            // The division is skipped when the length is already within 1e-10 of one.
            if (Math.Abs(mag - 1d) > 1e-10)
            {
                q.x /= mag; q.y /= mag; q.z /= mag; q.w /= mag;
            }

            double ww = q.w * q.w, xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            double sumSquares = xx + yy + zz + ww;
            double xy = q.x * q.w - q.y * q.z;

            // Near ±90° pitch, yaw and roll cannot be separated. So roll is set to zero, yaw is
            // taken from y and w alone, and pitch is reported as 90 or 270 degrees.
            if (xy > 0.499999999 * sumSquares)      // singularity at north pole
                return new Vector3d(90, Rad2Deg(Clamp2Pi(2 * Math.Atan2(q.y, q.w))), 0);
            if (xy < -0.499999999 * sumSquares)     // singularity at south pole
                return new Vector3d(270, Rad2Deg(Clamp2Pi(2 * Math.Atan2(q.y, q.w))), 0);

            double pitch = Math.Asin(2 * xy / sumSquares);
            double yaw = Math.Atan2(2 * (q.x * q.z + q.w * q.y), ww - xx - yy + zz);
            double roll = Math.Atan2(2 * (q.x * q.y + q.w * q.z), ww - xx + yy - zz);

            // Each angle wraps to [0, 2π) before conversion, so a pitch of −10° is reported as
            // 350.
            return new Vector3d(Rad2Deg(Clamp2Pi(pitch)), Rad2Deg(Clamp2Pi(yaw)), Rad2Deg(Clamp2Pi(roll)));
        }

        /// <summary>Build a rotation from Euler angles given in degrees.</summary>
        public static QuaternionD Euler(double x, double y, double z)
        {
            x = Deg2Rad(x); y = Deg2Rad(y); z = Deg2Rad(z);
            // Half angles per axis. The components below are the product of three single-axis
            // rotations.
            double c1 = Math.Cos(x * 0.5), s1 = Math.Sin(x * 0.5);
            double c2 = Math.Cos(y * 0.5), s2 = Math.Sin(y * 0.5);
            double c3 = Math.Cos(z * 0.5), s3 = Math.Sin(z * 0.5);
            return new QuaternionD(
                c3 * s1 * c2 - s3 * c1 * s2,
                c3 * c1 * s2 + s3 * s1 * c2,
                s3 * c1 * c2 - c3 * s1 * s2,
                c3 * c1 * c2 + s3 * s1 * s2);
        }
    }
}
