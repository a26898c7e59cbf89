/*
 * Tick is called repeatedly and works as a decision ladder. It measures distance and relative
 * speed, and while any maneuver node exists it only drives the node executor c.exec, so every
 * planning branch leaves a node and returns and the burn happens on later ticks. Without nodes it
 * chooses by range: finish or trim speed inside the stop distance, brake or close in near the
 * target, correct and brake on an existing close pass, and otherwise change plane, circularize, or
 * plan an intercept or phasing orbit. OrbitMath does the geometry and creates the nodes.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;
namespace KerbalAutoPilot
{
    /// <summary>
    /// Closes on the current target from outside, brakes at closest approach, then matches velocity.
    /// Targets out of one-burn range get their plane matched first, then a planned intercept or a
    /// phasing orbit. Small mismatches close to the target are removed with RCS when available.
    /// </summary>
    public class Rendezvous : Module
    {
        /// <summary>
        /// Kept if assigned before Start; otherwise Start takes it from the game's current target.
        /// </summary>
        public Vessel target;
        /// <summary>
        /// These are refreshed by Tick, but caDist and caTime only on ticks that reach the
        /// closest-approach step, so they can hold values from earlier ticks.
        /// </summary>
        public double distance, relSpeed, caDist, caTime;
        /// <summary>
        /// Counts course corrections since Start or the last successful intercept plan; at most
        /// three are made.
        /// </summary>
        int planned;

        public Rendezvous(Core c) : base(c) { }

        public static Vessel TargetVessel(Vessel v)
        {
            // Returns null when nothing is targeted or when the target resolves to this vessel
            // itself.
            if (v.targetObject == null) return null;
            Vessel t = v.targetObject.GetVessel();     // docking ports resolve to their vessel
            return t == v ? null : t;
        }

        public override void Start()
        {
            base.Start();
            if (target == null) target = TargetVessel(V);
            if (target == null) { Fail("Set a ship as your target first."); return; }
            // Planner.CanPlan writes its reason into status, which then becomes the failure
            // message.
            if (!Planner.CanPlan(V, out status)) { Fail(status); return; }
            // Existing nodes are cleared because Tick executes any node it finds, and it must only
            // execute nodes it planned itself.
            Planner.ClearNodes(V);
            planned = 0;
        }

        /// <summary>
        /// Stopping also stops the node executor, so a burn in progress does not carry on alone.
        /// </summary>
        public override void Stop() { base.Stop(); c.exec.Stop(); }

        public override void Tick()
        {
            if (!running) return;
            if (target == null || target.state == Vessel.State.DEAD) { Fail("Lost the target"); return; }
            Orbit o = V.orbit, t = target.orbit;
            if (target.mainBody != V.mainBody)
            { Fail(target.vesselName + " is around " + target.mainBody.bodyName + ". Get there first."); return; }

            double now = U.Now;
            // When the target is loaded, the physics centre-of-mass distance is used; otherwise
            // the two orbits are compared at now.
            distance = target.loaded ? (V.CoMD - target.CoMD).magnitude : OrbitMath.Sep(o, t, now);
            Vector3d relVel = V.obt_velocity - target.obt_velocity;
            relSpeed = relVel.magnitude;
            double final = c.cfg.rdvDistance;
            var nodes = V.patchedConicSolver.maneuverNodes;

            // Inside the stop distance, a node more than a second away that is not being executed
            // is stale; it is removed so the close-range steps below can take over.
            if (distance < final && nodes.Count > 0 && nodes[0].UT > now + 1 && !c.exec.running)
                Planner.ClearNodes(V);

            // Executing a node (intercept or plane change).
            if (c.exec.running || nodes.Count > 0)
            {
                // The executor is started on the first tick that finds a node, and nothing new is
                // planned until every node is gone.
                if (!c.exec.running) c.exec.Start();
                c.exec.Tick();
                status = "Burn: " + c.exec.status;
                if (c.exec.failed) { Fail(c.exec.status); return; }
                return;
            }

            // Close and nearly stopped - done.
            if (distance < final * 1.05 + 2 && relSpeed < 0.3)
            {
                c.Translate(relVel);
                Finish("Rendezvous: " + U.Dist(distance) + " from " + target.vesselName + ", " + relSpeed.ToString("0.00") + " m/s");
                return;
            }
            if (distance < final * 1.05 + 2)
            {
                // Small mismatch with RCS: kill it directly, with the nose aimed at the target.
                if (relSpeed < 2 && c.stats.hasRcs)
                {
                    c.Steer((target.CoMD - V.CoMD).normalized);
                    c.Translate(relVel);
                    status = "Matching speed with RCS (" + relSpeed.ToString("0.00") + " m/s)";
                    return;
                }
                // The executor starts at once, or the next tick would clear this node as stale.
                MatchVelocityAt(now + Lead(relSpeed));
                c.exec.Start();
                status = "Matching speed with " + target.vesselName;
                return;
            }

            // Where does it pass closest? Not where it is.
            caTime = OrbitMath.NextClosestApproach(o, t, now, out caDist);

            // Near the target: brake at the pass or close in directly.
            if (distance < Math.Max(V.mainBody.Radius / 25, 3000))
            {
                // If the coming pass gets inside the stop distance within 150 s, the craft brakes
                // at that pass instead of steering in.
                if (caDist < final && caTime < now + 150)
                { MatchAtApproach(o, t, caTime, caDist); status = "Braking at closest approach"; return; }
                // Closing speed is a hundredth of the gap per second, clamped to
                // 0.5..rdvMaxClosing. Example: 5 km gives 50, clamped to 15 m/s, so T is 333 s;
                // 300 m gives 3 m/s and T is 100 s.
                double v = U.Clamp(distance / 100, 0.5, c.cfg.rdvMaxClosing);
                double T = distance / v;
                double start = now + Lead(v) + 10;
                Vector3d dva = OrbitMath.InterceptDv(o, start, t, T);
                // The solved intercept is used here only to judge size. Under 1.5 m/s with RCS,
                // the gap is closed by translating along the line of sight instead of burning a
                // node.
                if (dva.magnitude < 1.5 && c.stats.hasRcs)
                {
                    Vector3d toTarget = (target.CoMD - V.CoMD).normalized;
                    c.Steer(toTarget);
                    c.Translate(relVel - toTarget * v);      // closing speed sized to the remaining gap
                    status = "Closing with RCS: " + U.Dist(distance) + " at " + relVel.magnitude.ToString("0.0") + " m/s";
                    return;
                }
                // Otherwise the intercept becomes a node, which later ticks execute.
                OrbitMath.NodeFromVector(V, start, dva);
                status = "Closing in: " + U.Dist(distance);
                return;
            }

            // We can reach it: the approach already passes close.
            if (caDist < t.semiMajorAxis / 25)
            {
                // A correction needs the pass more than three stop distances away and over ten
                // minutes off. It burns a minute from now and arrives at the same caTime. planned
                // also counts corrections skipped as under 0.2 m/s, and such a skip falls through
                // to planning the brake.
                if (caDist > final * 3 && caTime - now > 600 && planned < 3)
                {
                    planned++;
                    double soon = now + 60, Tl = caTime - soon;
                    Vector3d dva = OrbitMath.InterceptDv(o, soon, t, Tl);
                    if (dva.magnitude > 0.2)
                    { OrbitMath.NodeFromVector(V, soon, dva); status = "Course correction"; return; }
                }
                // The braking node is placed now even if the pass is far off; later ticks only
                // execute it.
                MatchAtApproach(o, t, caTime, caDist);
                status = "Intercept: " + U.Dist(caDist) + " in " + U.Time(caTime - now) + ". Braking there";
                return;
            }

            // Out of one-burn range. Match the plane first, then phase.
            double inc = OrbitMath.RelInc(o, t);
            // Coplanar and nearly circular, so a transfer is planned; planned is reset only when
            // PlanIntercept reports success.
            if (inc < c.cfg.rdvPlaneTol && o.eccentricity < 0.05)
            {
                string msg;
                if (PlanIntercept(o, t, out msg)) { status = msg; planned = 0; return; }
                status = msg; return;
            }
            if (inc < c.cfg.rdvPlaneTol)
            {
                // Circularizes at the apsis nearer the target's semi-major axis, and hyperbolic
                // orbits always use periapsis. Example: PeR 680 km, ApR 900 km and target 750 km
                // give 70 < 150, so periapsis.
                bool atPe = o.eccentricity > 1 || System.Math.Abs(o.PeR - t.semiMajorAxis) < System.Math.Abs(o.ApR - t.semiMajorAxis);
                if (atPe) Planner.CircularizeAtPe(V); else Planner.CircularizeAtAp(V);
                status = "Circularizing first";
                return;
            }
            // The search starts after the lead for a 50 m/s burn plus 30 s, so the node is not
            // already too close to execute.
            double tn = OrbitMath.NextNodeTime(o, t, now + Lead(50) + 30);
            Vector3d pa = OrbitMath.PlaneChangeDv(o, t, tn);
            OrbitMath.NodeFromVector(V, tn, pa);
            status = "Matching planes (" + inc.ToString("0.00") + "° off, " + pa.magnitude.ToString("0") + " m/s)";
        }

        /// <summary>Lead time before a burn of this size: half its burn time plus 5 s, at least 8 s,
        /// assuming 30 s of burn when the estimate is unusable or longer than half an hour.</summary>
        double Lead(double dv)
        {
            // Example: a 40 s burn gives 25 s of lead; a 4 s burn gives 7, raised to 8.
            double t = c.stats.BurnTime(Math.Abs(dv));
            if (double.IsNaN(t) || double.IsInfinity(t) || t > 1800) t = 30;
            return Math.Max(t / 2 + 5, 8);
        }

        /// <summary>Leave a node at ut that matches the target's velocity there.</summary>
        void MatchVelocityAt(double ut)
        {
            // Both velocities come from the predicted orbits at ut, so the node matches the target
            // at that future time rather than now.
            Vector3d dv = OrbitMath.Vel(target.orbit, ut) - OrbitMath.Vel(V.orbit, ut);
            OrbitMath.NodeFromVector(V, ut, dv);
        }

        /// <summary>Match velocity around closest approach, moved early enough to stop at the
        /// rendezvous distance and never sooner than the burn's lead time from now.</summary>
        void MatchAtApproach(Orbit o, Orbit t, double ut, double approach)
        {
            double want = c.cfg.rdvDistance;
            double speed = (OrbitMath.Vel(o, ut) - OrbitMath.Vel(t, ut)).magnitude;
            // On a straight pass with relative speed s and closest distance a, the range equals
            // want at sqrt(want²−a²)/s before the closest point. Example: want 100 m, approach 60
            // m and 8 m/s gives 80/8, so the burn moves 10 s earlier.
            if (approach < want && speed > 0.1)
                ut -= System.Math.Sqrt(System.Math.Abs(want * want - approach * approach)) / speed;
            // A little early costs far less than late here.
            if (speed > 10) ut -= 1;
            // Never closer to now than the burn's lead, so the executor has time to turn and
            // start.
            ut = System.Math.Max(ut, U.Now + Lead(speed));
            MatchVelocityAt(ut);
        }

        /// <summary>Coplanar, outside: search over burn time and prograde burn around the Hohmann
        /// answer for the smallest miss, or move to a phasing orbit if the window is far off.</summary>
        bool PlanIntercept(Orbit o, Orbit t, out string msg)
        {
            double gm = o.referenceBody.gravParameter;
            double now = U.Now;
            double r1 = o.semiMajorAxis, r2 = t.semiMajorAxis;
            // Half the period of the transfer ellipse whose semi-major axis is the mean of the two
            // radii.
            double tof = Math.PI * Math.Sqrt(Math.Pow((r1 + r2) / 2, 3) / gm);          // half-Hohmann
            // The target must lead by π minus the angle it covers during the transfer; anchor is
            // Planner.FindPhaseTime's time for that phase, searching from a minute ahead.
            double lead = Math.PI - tof * 2 * Math.PI / t.period;                       // phase still to close
            lead = U.WrapPi(lead);
            double anchor = Planner.FindPhaseTime(o, t, lead, now + 60);

            // If that window is far away, detour through a phasing orbit that repeats sooner.
            double waitOrbits = (anchor - now) / o.period;
            // A phasing orbit is used when the window is more than rdvMaxPhasing orbits away (at
            // least 2), or when the semi-major axes are within 1% of each other, where the
            // relative phase barely drifts.
            if (waitOrbits > Math.Max(c.cfg.rdvMaxPhasing, 2) || Math.Abs(r1 - r2) / r2 < 0.01)
            {
                PlanPhasingOrbit(o, t);
                msg = "Next window is " + waitOrbits.ToString("0") + " orbits away. Moving to a faster phasing orbit";
                return true;
            }

            // Search over when to burn and how much, around the Hohmann answer.
            double best = double.MaxValue, bestT = anchor, bestDv = 0;
            // The Hohmann departure burn comes from vis-viva at r1; it is negative when the target
            // is lower, which points the burn backwards.
            double hohmann = Math.Sqrt(gm * (2 / r1 - 2 / (r1 + r2))) - Math.Sqrt(gm / r1);

            // The grid has 37 times, each a 72nd of a period (5° of orbit) apart, and 21 burn
            // sizes 3% apart covering ±30% of hohmann. That is 777 cost evaluations, with times
            // within 30 s of now skipped.
            for (int ti = -18; ti <= 18; ti++)                 // ±quarter of our orbit
            {
                double ut = anchor + o.period * ti / 72;
                if (ut < now + 30) continue;
                for (int di = -10; di <= 10; di++)
                {
                    double dv = hohmann * (1 + di * 0.03);
                    double cost = InterceptCost(o, t, ut, dv, tof);
                    if (cost < best) { best = cost; bestT = ut; bestDv = dv; }
                }
            }
            // refine
            double stepT = o.period / 144, stepD = Math.Max(Math.Abs(hohmann) * 0.015, 0.2);
            for (int it = 0; it < 80 && (stepT > 0.5 || stepD > 0.01); it++)
            {
                bool imp = false;
                double[] candT = { bestT + stepT, bestT - stepT };
                foreach (double ut in candT)
                {
                    if (ut < now + 30) continue;
                    double s = InterceptCost(o, t, ut, bestDv, tof);
                    if (s < best) { best = s; bestT = ut; imp = true; }
                }
                double[] candD = { bestDv + stepD, bestDv - stepD };
                foreach (double dv in candD)
                {
                    double s = InterceptCost(o, t, bestT, dv, tof);
                    if (s < best) { best = s; bestDv = dv; imp = true; }
                }
                if (!imp) { stepT *= 0.5; stepD *= 0.5; }
            }

            // The burn is purely along velocity, and a negative bestDv points it backwards.
            Vector3d dvv = OrbitMath.Vel(o, bestT).normalized * bestDv;
            OrbitMath.NodeFromVector(V, bestT, dvv);
            msg = "Intercept burn planned: " + Math.Abs(bestDv).ToString("0.0") + " m/s, miss about " + U.Dist(best);
            return true;
        }

        static double InterceptCost(Orbit o, Orbit t, double ut, double dv, double tT)
        {
            // Cost is the smallest separation found, sampled 60 times between 0.5 and 1.6 transfer
            // times after the burn; the time of that approach is discarded.
            Orbit n = OrbitMath.After(o, ut, OrbitMath.Vel(o, ut).normalized * dv);
            double d;
            OrbitMath.ClosestApproach(n, t, ut + tT * 0.5, ut + tT * 1.6, out d, 60);
            return d;
        }

        /// <summary>Go to a smaller/larger orbit whose period is a simple ratio of ours, so the
        /// two match up again every couple of revolutions instead of one in hundreds.</summary>
        void PlanPhasingOrbit(Orbit o, Orbit t)
        {
            double maxPh = Math.Max(c.cfg.rdvMaxPhasing, 5);
            // The target period ratio is 1 + 1.25/maxPh, and since period grows with the 1.5 power
            // of semi-major axis, the radius ratio is its 2/3 power. Example: maxPh 5 gives period
            // ratio 1.25 and radius ratio about 1.16.
            double ratio = Math.Pow(1 + 1.25 / maxPh, 2.0 / 3.0);
            // The lowest allowed apsis is the body radius plus atmosphere depth, or 0.6 of
            // U.SafeOrbitAlt for an airless body, plus 3 km.
            double apsis = o.referenceBody.Radius
                         + (o.referenceBody.atmosphere ? o.referenceBody.atmosphereDepth : U.SafeOrbitAlt(o.referenceBody) * 0.6)
                         + 3000;
            double inwards = t.semiMajorAxis / ratio, outwards = t.semiMajorAxis * ratio;
            // Drop inward only if that phasing orbit is still above the atmosphere and we are
            // below the target already; otherwise rise.
            double farR = inwards > apsis && o.semiMajorAxis < t.semiMajorAxis ? inwards : outwards;

            double now = U.Now, gm = o.referenceBody.gravParameter;
            double tb = now + Lead(30) + 15;
            double r1 = U.RadiusAt(o, tb);
            double aNew = (r1 + farR) / 2;
            // The burn at tb changes only the speed along velocity, to the vis-viva value for
            // semi-major axis (r1 + farR)/2, which puts the far side of the orbit at farR.
            double need = Math.Sqrt(gm * (2 / r1 - 1 / aNew));
            Vector3d vb = OrbitMath.Vel(o, tb);
            Vector3d dv = vb.normalized * (need - vb.magnitude);
            OrbitMath.NodeFromVector(V, tb, dv);

            // circularize half an orbit later
            Orbit phasing = OrbitMath.After(o, tb, dv);
            // The second node is half the new orbit's period later, sized to the circular speed at
            // that radius, and is set on the node directly rather than through NodeFromVector.
            double tc = tb + phasing.period / 2;
            Vector3d vc = OrbitMath.Vel(phasing, tc);
            double circ = Math.Sqrt(gm / U.RadiusAt(phasing, tc));
            ManeuverNode circNode = V.patchedConicSolver.AddManeuverNode(tc);
            circNode.DeltaV = new Vector3d(0, 0, circ - vc.magnitude);
            V.patchedConicSolver.UpdateFlightPlan();
        }
    }
}
