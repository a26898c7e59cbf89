/*
 * Turns a wanted rotation into pitch, roll and yaw commands, one call per physics frame. An outer
 * loop maps the angle left on each axis to a wanted turn rate, capped so the turn can still be
 * stopped in time, and an inner loop pushes the estimated rate toward it as a fraction of the
 * available authority. The rate estimate follows the commands sent and is corrected toward the
 * DirectionTracker's measurement through the "flex" filter; a slowly learnt drift term takes up
 * outside torque, which the commands then cancel. The wobble damper lowers an axis's authority
 * while its command keeps reversing quickly, and lets it climb back by itself once that axis has
 * been calm for two seconds.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot.Control
{
    /// <summary>
    /// Cascaded angle and rate attitude controller. Axis order everywhere is x = pitch (about
    /// ReferenceTransform.right), y = roll (about .up, the nose) and z = yaw (about .forward).
    /// </summary>
    public class BetterController
    {
        /// <summary>Longest time (s) a turn at the capped rate may take to stop.</summary>
        public double MaxStoppingTime = 2.0;
        /// <summary>Outer gain: wanted rate (rad/s) per radian of error.</summary>
        public double PosKp = 2.03;
        /// <summary>Inner gain: wanted angular acceleration (rad/s²) per rad/s of rate error.</summary>
        public double VelKp = 7.98;
        /// <summary>Half-width of the zone where the outer gain eases off, as a fraction of its corner.</summary>
        public double Soften = 0.5;
        /// <summary>Roll is steered only while the nose is within this many degrees of the aim.</summary>
        public double RollControlRange = 5.0;
        /// <summary>Time constant (s) over which the rate estimate is pulled toward the measurement.</summary>
        public double FlexFilter = 0.3;
        public bool WobbleDamp = true;
        /// <summary>Actuator response delay (s), written by the caller before each Drive.</summary>
        public double ActuatorLag;

        readonly DirectionTracker trk = new DirectionTracker();
        Vector3d prevTracked, rate;             // rate: estimated turn rate (rad/s)
        Vector3d push;                          // last commands as the actuators deliver them
        Vector3d drift;                         // turn acceleration the commands do not explain (rad/s²)
        double lastCall = double.NaN;           // universal time of the previous Drive

        // Wobble damper, per axis: sign of the last strong command, time of the last reversal,
        // and the authority factor as dampAt, climbing 0.25 per second from calmFrom onwards.
        readonly int[] lastSign = new int[3];
        readonly double[] lastFlip = new double[3], dampAt = new double[3], calmFrom = new double[3];

        public BetterController() { ResetDamping(); }

        /// <summary>Authority factor per axis in [0.3, 1]; exactly 1 unless the axis has see-sawed.</summary>
        public Vector3d Damp
        {
            get
            {
                if (!WobbleDamp) return new Vector3d(1, 1, 1);
                double now = Planetarium.GetUniversalTime();
                return new Vector3d(DampOf(0, now), DampOf(1, now), DampOf(2, now));
            }
        }

        // With dampAt = 1 this is exactly 1 whatever the times are.
        double DampOf(int i, double now) => Math.Min(1, dampAt[i] + 0.25 * Math.Max(0, now - calmFrom[i]));

        /// <summary>Forget all rate and reversal history. Damp is kept.</summary>
        public void Reset()
        {
            trk.Reset();
            for (int i = 0; i < 3; i++) Reset(i);
        }

        /// <summary>Forget one axis's history (0 pitch, 1 roll, 2 yaw) so it resumes without a spike.</summary>
        public void Reset(int axis)
        {
            // The tracker keeps its last orientation, so the next step still measures a true rate.
            trk.Reset(axis);
            prevTracked[axis] = 0;
            rate[axis] = 0;
            // The caller writes pitch and yaw only together, so holding either leaves both
            // unwritten: neither may learn from commands that were never applied.
            push[axis] = 0;
            drift[axis] = 0;
            if (axis != 1) { push[2 - axis] = 0; drift[2 - axis] = 0; }
            lastSign[axis] = 0;
            lastFlip[axis] = double.NegativeInfinity;
        }

        /// <summary>Damp back to (1,1,1) and reversal history cleared.</summary>
        public void ResetDamping()
        {
            for (int i = 0; i < 3; i++)
            {
                dampAt[i] = 1;
                calmFrom[i] = 0;
                lastSign[i] = 0;
                lastFlip[i] = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// Commands (pitch, roll, yaw), each in [-1, 1], that turn <paramref name="v"/> toward
        /// <paramref name="target"/> (local +z = nose, +y = top). Roll is only steered when
        /// <paramref name="rollToTarget"/> is set and the nose is within RollControlRange; otherwise
        /// the roll rate is just damped.
        /// </summary>
        public Vector3d Drive(Vessel v, QuaternionD target, Vector3d torque, bool rollToTarget, double strength)
        {
            double dt = TimeWarp.fixedDeltaTime;
            if (dt <= 0) dt = 0.02;
            double now = Planetarium.GetUniversalTime();
            // Drive is skipped while SAS or the pilot steers. History from before a gap is stale.
            if (now - lastCall > 1.5 * dt || now < lastCall) Reset();
            lastCall = now;
            if (!WobbleDamp) ResetDamping();

            // Current attitude in the target's convention: +z = nose (rt.up), +y = top (-rt.forward).
            QuaternionD cur = (QuaternionD)v.ReferenceTransform.rotation * CtlMath.Euler(-90, 0, 0);
            QuaternionD q = QuaternionD.Inverse(cur) * target;

            // Wanted nose in the ship's frame (unnormalised; only its direction is used). Pitch and
            // yaw errors are the great-circle turn onto it, so large turns take the short way.
            double nx = 2 * (q.x * q.z + q.w * q.y), ny = 2 * (q.y * q.z - q.w * q.x);
            double nz = q.w * q.w + q.z * q.z - q.x * q.x - q.y * q.y;
            double s = Math.Sqrt(nx * nx + ny * ny), theta = Math.Atan2(s, nz);
            Vector3d err = Vector3d.zero;
            if (s > 1e-12) { err.x = -theta * ny / s; err.z = -theta * nx / s; }
            else if (nz < 0) err.x = Math.PI;   // exactly backwards: pick pitch
            // Roll error is the twist about the nose left over after that turn.
            err.y = CtlMath.ClampPi(2 * Math.Atan2(q.z, q.w));
            bool steerRoll = rollToTarget && theta * 180 / Math.PI <= RollControlRange;

            // Measured rates have err's signs by construction: a positive rate shrinks a positive error.
            Vector3d tracked = trk.Update(cur);
            Vector3d measured = (tracked - prevTracked) / dt;
            prevTracked = tracked;

            Vector3d moi = v.MOI;
            double k = dt / (FlexFilter + dt), kd = k / 4;       // drift learns over about 4 s
            double gain = ActuatorLag > 0 ? Math.Min(VelKp, 1 / (2 * ActuatorLag)) : VelKp;
            double soft = Math.Max(0.05, Math.Min(1, Soften));
            double flipWindow = Math.Max(0.5, 6 * (ActuatorLag + FlexFilter) + 4 * dt);

            Vector3d u = Vector3d.zero;
            for (int i = 0; i < 3; i++)
            {
                double accel = Math.Max(torque[i] / Math.Max(moi[i], 0.01), 1e-3);   // rad/s²
                // Predict the rate from what was commanded plus the drift, then pull it toward the
                // measurement through the flex filter: bending noise is smoothed, commanded turns
                // are not delayed. The drift learns aerodynamic torque and authority misestimates,
                // so the estimate carries no lasting bias.
                rate[i] += (accel * push[i] + drift[i]) * dt;
                double miss = measured[i] - rate[i];
                rate[i] += k * miss;
                drift[i] += kd * miss;
                // Aim at where the error will be once the actuators have responded.
                double e = err[i] - rate[i] * ActuatorLag;
                double want = i == 1 && !steerRoll ? 0 : Math.Sign(e) * WantedRate(Math.Abs(e), accel, soft);
                double r = gain * (want - rate[i]) / accel;
                if (WobbleDamp) Watch(i, r, now, flipWindow);
                u[i] = Math.Max(-1, Math.Min(1, strength * (WobbleDamp ? DampOf(i, now) : 1) * r - drift[i] / accel));
                push[i] += (u[i] - push[i]) * dt / (ActuatorLag + dt);
            }
            return u;
        }

        // Outer loop for one axis: linear in the error, bending smoothly over to the stoppable
        // rate cap, and never faster than braking on half the authority allows.
        double WantedRate(double e, double accel, double soft)
        {
            double cap = accel * MaxStoppingTime, corner = cap / PosKp, w;
            if (e <= (1 - soft) * corner) w = PosKp * e;
            else if (e < (1 + soft) * corner)
            {
                double d = (1 + soft) * corner - e;
                w = cap - PosKp * d * d / (4 * soft * corner);
            }
            else w = cap;
            return Math.Min(w, Math.Sqrt(e * accel));
        }

        // Counts reversals of a strong command on one axis; two within the window cut its authority.
        void Watch(int i, double r, double now, double window)
        {
            if (Math.Abs(r) < 0.3) return;
            int sign = Math.Sign(r);
            if (sign == lastSign[i]) return;
            if (lastSign[i] != 0)
            {
                double d = DampOf(i, now);
                dampAt[i] = now - lastFlip[i] < window ? Math.Max(0.3, 0.8 * d) : d;
                calmFrom[i] = now + 2;
                lastFlip[i] = now;
            }
            lastSign[i] = sign;
        }
    }
}
