/*
 * Pure orbit geometry on top of the game's Orbit type, with no state kept between calls. Positions
 * and velocities are sampled at chosen times. Minima of separation, or of the angle to the node
 * line, are found by a coarse scan followed by golden-section narrowing. Burns are found by
 * propagating a copied orbit with After and correcting it with Newton steps. InterceptDv and
 * PlaneChangeDv return world-frame velocity changes, and NodeFromVector is the only member that
 * touches the vessel: it turns such a vector into a stock maneuver node by probing how the node's
 * axes map to world directions.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot
{
    /// <summary>
    /// Orbit helpers: sampled closest approach, plane crossings and plane changes,
    /// and numerically solved intercepts turned into stock maneuver nodes.
    /// </summary>
    public static class OrbitMath
    {
        /// <summary>
        /// Positions here are relative to the orbit's reference body, so Sep and the other
        /// comparisons only make sense for two orbits around the same body.
        /// </summary>
        public static Vector3d Pos(Orbit o, double ut) { return o.getRelativePositionAtUT(ut); }
        public static Vector3d Vel(Orbit o, double ut) { return o.getOrbitalVelocityAtUT(ut); }

        /// <summary>Orbit after applying a burn at ut, same epoch, same body.</summary>
        public static Orbit After(Orbit o, double ut, Vector3d dv)
        {
            // A fresh orbit is built from the burned state vectors at ut and the input orbit is
            // not modified, so callers can try many candidate burns.
            Orbit r = new Orbit();
            r.UpdateFromStateVectors(Pos(o, ut), Vel(o, ut) + dv, o.referenceBody, ut);
            return r;
        }

        public static double Sep(Orbit a, Orbit b, double ut)
        {
            return (Pos(a, ut) - Pos(b, ut)).magnitude;
        }

        /// <summary>Time and distance of closest approach, scanned coarse then golden-section refined.</summary>
        public static double ClosestApproach(Orbit a, Orbit b, double t0, double t1,
                                             out double dist, int samples = 120)
        {
            // The coarse pass takes samples+1 evenly spaced times, including both ends. Example: a
            // 6000 s window with 120 samples is evaluated every 50 s.
            double best = double.MaxValue, bestT = t0;
            double step = (t1 - t0) / samples;
            for (int i = 0; i <= samples; i++)
            {
                double t = t0 + i * step;
                double d = Sep(a, b, t);
                if (d < best) { best = d; bestT = t; }
            }
            // The minimum is taken to lie within one step of the best sample, clamped to the
            // window, so this refines the deepest sampled dip and a narrower dip between samples
            // can be passed over.
            double lo = Math.Max(t0, bestT - step), hi = Math.Min(t1, bestT + step);
            // Each golden-section iteration keeps 0.618 of the bracket, so 40 iterations shrink
            // the 100 s bracket of the example to well under a microsecond; both interior points
            // are re-evaluated every iteration.
            for (int i = 0; i < 40; i++)
            {
                double m1 = lo + (hi - lo) * 0.382, m2 = lo + (hi - lo) * 0.618;
                if (Sep(a, b, m1) < Sep(a, b, m2)) hi = m2; else lo = m1;
            }
            bestT = (lo + hi) / 2;
            dist = Sep(a, b, bestT);
            return bestT;
        }

        /// <summary>Closest approach within one of our orbits from the given time
        /// (an hour for escape orbits, at least a minute).</summary>
        public static double NextClosestApproach(Orbit a, Orbit b, double from, out double dist)
        {
            // The window is one period for a closed orbit and an hour when eccentricity is 1 or
            // more, never under 60 s; 180 samples over an 1800 s period means one every 10 s.
            double limit = Math.Max(a.eccentricity < 1 ? a.period : 3600, 60);
            return ClosestApproach(a, b, from, from + limit, out dist, 180);
        }

        /// <summary>Angle from our orbit normal to target orbit normal.</summary>
        public static double RelInc(Orbit a, Orbit b)
        {
            // Vector3d.Angle gives degrees, the unit Rendezvous compares against rdvPlaneTol.
            return Vector3d.Angle(a.GetOrbitNormal(), b.GetOrbitNormal());
        }

        /// <summary>Time of the plane-crossing closest to now.</summary>
        public static double NextNodeTime(Orbit a, Orbit b, double from)
        {
            Vector3d nA = a.GetOrbitNormal(), nB = b.GetOrbitNormal();
            // The cross product of the two normals points along the line where the planes meet;
            // both crossings lie on that line.
            Vector3d line = Vector3d.Cross(nA, nB);
            if (line.magnitude < 1e-9) return from;          // already coplanar
            line = line.normalized;
            double period = a.period, best = double.MaxValue, bestT = from;
            int samples = 360;
            for (int i = 0; i <= samples; i++)
            {
                double t = from + period * i / samples;
                // The absolute cosine reaches 1 when the position points along the node line in
                // either direction, so the angle is zero at either crossing; the scan keeps
                // whichever crossing its 360 samples over one period land nearest.
                double d = Math.Abs(Vector3d.Dot(Pos(a, t).normalized, line));
                double ang = Math.Acos(U.Clamp(d, -1, 1));
                if (ang < best) { best = ang; bestT = t; }
            }
            // The bracket spans one sample interval each side and is not clamped to from; the Max
            // on return keeps the result from falling before from.
            double lo = bestT - period / samples, hi = bestT + period / samples;
            for (int i = 0; i < 40; i++)
            {
                double m1 = lo + (hi - lo) * 0.382, m2 = lo + (hi - lo) * 0.618;
                double cos1 = Math.Abs(Vector3d.Dot(Pos(a, m1).normalized, line));
                double cos2 = Math.Abs(Vector3d.Dot(Pos(a, m2).normalized, line));
                if (Math.Acos(U.Clamp(cos1, -1, 1)) < Math.Acos(U.Clamp(cos2, -1, 1))) hi = m2; else lo = m1;
            }
            return Math.Max(from, (lo + hi) / 2);
        }

        /// <summary>Velocity change at time ut that puts the orbit in the target's plane,
        /// keeping speed and the component of current velocity along the radius.</summary>
        public static Vector3d PlaneChangeDv(Orbit a, Orbit b, double ut)
        {
            Vector3d pos = Pos(a, ut), vel = Vel(a, ut);
            // Velocity is split into its part along the radius and the horizontal rest, and only
            // the horizontal part is turned. The cross product of the target normal and up is
            // horizontal and lies in the target plane, and the sign flip keeps the direction of
            // travel. The radial part stays in the target plane only where the radius lies on the
            // node line, which is why the caller passes a time from NextNodeTime. Example: 2000
            // m/s horizontal and 1° apart gives a burn of 2·2000·sin(0.5°) ≈ 35 m/s.
            Vector3d up = pos.normalized;
            Vector3d radial = up * Vector3d.Dot(vel, up);
            Vector3d along = vel - radial;
            Vector3d target = Vector3d.Cross(b.GetOrbitNormal(), up).normalized;
            if (Vector3d.Dot(target, along) < 0) target = -target;
            return radial + target * along.magnitude - vel;
        }

        /// <summary>
        /// Velocity change that puts us on an intercept arriving at T from now.
        /// Solved numerically: start from the gap left without a burn and refine with
        /// Newton steps until the point of arrival actually lands.
        /// </summary>
        public static Vector3d InterceptDv(Orbit a, double ut, Orbit b, double T)
        {
            // The aim point is where the target will be at arrival, not where it is now.
            Vector3d target = Pos(b, ut + T);
            // The first guess closes the gap between where we would be at T without a burn and
            // the aim point, spread over T. Example: 30 km in 3000 s gives 10 m/s.
            Vector3d dv = (target - Pos(a, ut + T)) / T;
            for (int iter = 0; iter < 12; iter++)
            {
                // miss is the burned orbit's arrival position minus the aim point. The loop stops
                // once miss is under half a metre, after 12 iterations, or when the Jacobian is
                // singular, and returns the last dv whether or not it converged.
                Vector3d miss = Pos(After(a, ut, dv), ut + T) - target;
                if (miss.magnitude < 0.5) break;
                // finite-difference Jacobian
                double h = 0.05;
                // Column i is how the miss moves per m/s of dv along world axis i, from a forward
                // difference of 0.05 m/s; each iteration propagates four copied orbits.
                double[,] J = new double[3, 3];
                for (int i = 0; i < 3; i++)
                {
                    Vector3d d2 = dv;
                    d2[i] += h;
                    Vector3d m2 = Pos(After(a, ut, d2), ut + T) - target;
                    for (int k = 0; k < 3; k++) J[k, i] = (m2[k] - miss[k]) / h;
                }
                Vector3d step;
                // The Newton step solves J·step = miss and is capped at 500 m/s, so one poor
                // linearisation cannot throw dv far off.
                if (!Solve3(J, miss, out step)) break;
                if (step.magnitude > 500) step = step.normalized * 500;
                dv -= step;
            }
            return dv;
        }

        /// <summary>
        /// Uses Cramer's rule: each unknown is the determinant with its column replaced by b,
        /// divided by the main determinant. A determinant under 1e-12 in magnitude returns false
        /// and leaves x at zero.
        /// </summary>
        private static bool Solve3(double[,] m, Vector3d b, out Vector3d x)
        {
            double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                       - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                       + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            x = Vector3d.zero;
            if (Math.Abs(det) < 1e-12) return false;
            for (int c = 0; c < 3; c++)
            {
                double[,] t = (double[,])m.Clone();
                for (int r = 0; r < 3; r++) t[r, c] = b[r];
                double d = t[0, 0] * (t[1, 1] * t[2, 2] - t[1, 2] * t[2, 1])
                         - t[0, 1] * (t[1, 0] * t[2, 2] - t[1, 2] * t[2, 0])
                         + t[0, 2] * (t[1, 0] * t[2, 1] - t[1, 1] * t[2, 0]);
                x[c] = d / det;
            }
            return true;
        }

        /// <summary>Make a stock maneuver node and solve its delta-v onto the patched conic chain.</summary>
        public static ManeuverNode NodeFromVector(Vessel v, double ut, Vector3d dv)
        {
            PatchedConicSolver s = v.patchedConicSolver;
            // The node is added to the vessel's flight plan and stays there after return, so each
            // call adds one more node.
            ManeuverNode n = s.AddManeuverNode(ut);
            // Probe each axis to learn how the game maps node axes to world vectors,
            // then project the wanted vector onto each of them.
            // The velocity before this burn: with no delta-v set yet, the node's next patch carries
            // on the orbit it sits on, the burns of any earlier nodes included.
            Vector3d vel = Vel(n.nextPatch ?? v.orbit, ut);
            Vector3d[] cols = new Vector3d[3];
            for (int i = 0; i < 3; i++)
            {
                // Setting 10 m/s on one node axis at a time, then reading the following patch's
                // velocity change at ut, gives the world vector for one unit on that axis; a
                // missing next patch leaves a zero column.
                Vector3d p = Vector3d.zero; p[i] = 10;
                n.DeltaV = p;
                s.UpdateFlightPlan();
                cols[i] = n.nextPatch != null ? (Vel(n.nextPatch, ut) - vel) / 10 : Vector3d.zero;
            }
            Vector3d want = Vector3d.zero;
            for (int i = 0; i < 3; i++)
            {
                double d = cols[i].sqrMagnitude;
                // Each node component is dv's projection onto its column divided by that column's
                // squared length; a zero column gets 0.
                want[i] = d > 1e-9 ? Vector3d.Dot(dv, cols[i]) / d : 0;
            }
            // The probe values are overwritten and the flight plan recomputed, so the returned
            // node carries the solved burn.
            n.DeltaV = want;
            s.UpdateFlightPlan();
            return n;
        }
    }
}
