/*
 * Accumulates attitude change by comparing each new orientation with the previous one, so
 * continuous turns add up past a full revolution instead of wrapping. Update must be called every
 * step with the current rotation. Reset() makes the next call reseed, while Reset(int) zeroes one
 * axis and keeps tracking from the stored orientation.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot.Control
{
    /// <summary>
    /// Tracks rotation by accumulating the Euler angles of consecutive quaternion deltas.
    /// </summary>
    public class DirectionTracker
    {
        QuaternionD prev;
        bool init;

        /// <summary>Angles tracked so far (radians), updated each <see cref="Update"/>.</summary>
        public Vector3d Tracked;

        public void Reset()
        {
            init = false;
            Tracked = Vector3d.zero;
        }

        /// <summary>Reset one axis to zero.</summary>
        public void Reset(int axis) => Tracked[axis] = 0;

        /// <summary>
        /// Accumulates the change of <paramref name="current"/> relative to the previous call and
        /// returns the new tracked angles. First call returns zero and seeds state.
        /// </summary>
        public Vector3d Update(QuaternionD current)
        {
            if (!init)
            {
                prev = current;
                Tracked = Vector3d.zero;
                init = true;
                return Tracked;
            }

            // The rotation since the last call comes back as degrees in [0,360). ClampPi turns
            // each one into a signed step, so 359° becomes about −0.0175 rad.
            Vector3d delta = CtlMath.EulerAngles(QuaternionD.Inverse(prev) * current);
            Tracked.x += CtlMath.ClampPi(delta.x * Math.PI / 180.0);
            // Tracked.y takes the roll component and Tracked.z takes the negated yaw component.
            Tracked.y += CtlMath.ClampPi(delta.z * Math.PI / 180.0);
            Tracked.z += -CtlMath.ClampPi(delta.y * Math.PI / 180.0);
            // Storing current makes the next step relative to this one.
            prev = current;
            return Tracked;
        }
    }
}
