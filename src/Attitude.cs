/*
 * Turns a requested aim into pitch, yaw and roll inputs each frame. It builds a target rotation
 * and hands it to a Control.BetterController, then writes the clamped outputs into the flight
 * control state. Tune copies settings into that controller, and Measure reads back the pointing
 * error and spin rate. Roll about the aim line comes from topHint when one is given. Otherwise it
 * comes from a remembered up vector, so no new roll is steered for. Any axis the pilot is
 * deflecting away from trim is left to the pilot, and that axis of the controller is reset.
 */
using UnityEngine;

namespace KerbalAutoPilot
{
    // Holds the vehicle on one line but leaves the angle round that line free:
    // the engines only push along it, so the spin about it is nobody's business.
    public class Attitude
    {
        public Vector3d target = Vector3d.up;   // requested aim
        /// <summary>
        /// Measure compares against goal, but Drive steers toward target, so errorDeg only tracks
        /// the aim when callers keep the two the same.
        /// </summary>
        public Vector3d goal = Vector3d.up;     // aim we're actually driving toward right now

        // Roll reference; when set, the controller is told to point only.
        public Vector3d? topHint = null;

        public double strength = 1.0;
        public double errorDeg, rateMag;

        Vector3d lastUp;
        /// <summary>
        /// The first Drive without a hint seeds lastUp from -rt.forward. Reset clears haveUp so the
        /// next Drive seeds it again.
        /// </summary>
        bool haveUp;

        readonly Control.BetterController ctrl = new Control.BetterController();

        public Attitude() { }

        // ---------------------------------------------------------------------
        // Control tuning surface.
        // ---------------------------------------------------------------------
        public bool Wobbling => ctrl.Damp.x < 0.95 || ctrl.Damp.z < 0.95;

        public void Reset() { ctrl.Reset(); haveUp = false; }

        public void Tune(Settings cfg)
        {
            ctrl.MaxStoppingTime        = cfg.ctlStoppingTime;
            ctrl.PosKp                  = cfg.ctlPosKp;
            ctrl.VelKp                  = cfg.ctlVelKp;
            ctrl.Soften                 = cfg.ctlSoften;
            ctrl.RollControlRange       = cfg.ctlRollRange;
            ctrl.FlexFilter             = cfg.ctlFlexFilter;
            ctrl.WobbleDamp             = cfg.ctlWobbleDamp;
        }

        public Vector3d Damp => ctrl.Damp;

        // After any discrete attitude change (staging, decoupling, docking),
        // the rate-damping lag estimate is no longer trustworthy.
        public void ResetDamping() { ctrl.ResetDamping(); }

        // Refresh the measurements the mission logic reads.
        public void Measure(Vessel v)
        {
            rateMag = v.angularVelocityD.magnitude;
            errorDeg = Vector3d.Angle(v.ReferenceTransform.up, goal);
        }

        public void Drive(Vessel v, FlightCtrlState s, VesselStats st)
        {
            Transform rt = v.ReferenceTransform;

            Vector3 fwd = ((Vector3)target).normalized;
            Vector3 up;

            bool point = topHint.HasValue;
            if (point)
            {
                up = topHint.Value;
            }
            else
            {
                // No roll reference: hold the roll we already have.
                if (!haveUp) { lastUp = -rt.forward; haveUp = true; }
                up = lastUp;
            }

            Vector3.OrthoNormalize(ref fwd, ref up);
            // OrthoNormalize has made up perpendicular to the aim. Saving it lets the held roll
            // reference follow each new aim.
            if (!point) lastUp = up;

            QuaternionD tgt = QuaternionD.LookRotation(fwd, up);

            // Tell the controller how long this ship's actuators take to respond.
            ctrl.ActuatorLag = st.actuatorLag;

            Vector3d input = ctrl.Drive(v, tgt, st.torque, point, strength);

            // An axis counts as held by the pilot when its input differs from its trim by more
            // than 0.1.
            bool pitchLocked = !Mathfx.Approx(s.pitch, s.pitchTrim, 0.1f);
            bool yawLocked   = !Mathfx.Approx(s.yaw, s.yawTrim, 0.1f);
            bool rollLocked  = !Mathfx.Approx(s.roll, s.rollTrim, 0.1f);

            if (pitchLocked) ctrl.Reset(0);
            if (rollLocked) ctrl.Reset(1);
            if (yawLocked) ctrl.Reset(2);

            if (!rollLocked)
                s.roll = Mathf.Clamp((float)input.y, -1f, 1f);

            // Pitch and yaw are written only together. If either one is held, neither is written.
            if (!pitchLocked && !yawLocked)
            {
                s.pitch = Mathf.Clamp((float)input.x, -1f, 1f);
                s.yaw   = Mathf.Clamp((float)input.z, -1f, 1f);
            }
        }
    }
}
