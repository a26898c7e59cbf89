/*
 * Builds maneuver nodes on the vessel's patched-conic solver. Circularize and apoapsis or
 * periapsis changes come straight from vis-viva. Transfers and corrections start from a
 * Hohmann-style estimate, then hill-climb node time and delta-v, scoring each trial by walking the
 * patches after the burn for an encounter and its periapsis. Every trial rewrites one node through
 * SetNode, so the solver's flight plan is the state each evaluation reads back. Inclination passes
 * must sit between BeginIncPass and EndIncPass, which set the static fields IncCost reads. Launch
 * windows come from a phase-angle search.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot
{
    public static class Planner
    {
        /// <summary>Prefer low-inclination arrivals when optimising burns.</summary>
        public static bool equatorial = true;

        // While one of the inclination passes optimises a burn: whether the inclination
        // term applies, and the extra dV the optimiser may spend to get it. Saving
        // inclination is worth a little delta-v, not more.
        private static bool incTerm;
        /// <summary>
        /// Delta-v magnitude of the plan when the inclination pass began; IncCost charges only the
        /// part of a trial's burn above dvBase plus dvSpare.
        /// </summary>
        private static double dvBase;
        private static double dvSpare;
        /// <summary>
        /// Cost per degree of arrival inclination (inclination is in degrees, as IncText prints it
        /// with a degree sign): 1 degree weighs the same as 3 km of periapsis error in Cost.
        /// </summary>
        private const double IncWeight = 3000d;
        /// <summary>
        /// Cost per m/s beyond the allowance: 5000 against 3000 per degree, so one extra m/s pays
        /// only if it removes more than about 1.7 degrees of tilt.
        /// </summary>
        private const double ExtraDvPenalty = 5000d;

        /// <summary>
        /// Most planners below use patchedConicSolver without checking it for null, so this check
        /// belongs before them; why is left empty when planning is possible.
        /// </summary>
        public static bool CanPlan(Vessel v, out string why)
        {
            why = string.Empty;
            if (v.patchedConicSolver == null)
            {
                why = "Maneuver nodes aren't available (upgrade Mission Control / Tracking Station).";
                return false;
            }
            return true;
        }

        public static void ClearNodes(Vessel v)
        {
            // Removal always takes index 0, and the loop ends only because RemoveSelf shrinks the
            // list.
            if (v.patchedConicSolver == null) return;
            while (v.patchedConicSolver.maneuverNodes.Count > 0)
                v.patchedConicSolver.maneuverNodes[0].RemoveSelf();
        }

        public static ManeuverNode AddNode(Vessel v, double ut, Vector3d dv)
        {
            // DeltaV is in the node's frame: x radial, y normal, z prograde, matching the axis
            // notes in RefineCircular.
            ManeuverNode n = v.patchedConicSolver.AddManeuverNode(ut);
            n.DeltaV = dv;
            // Recomputing the plan here makes nextPatch reflect the new burn before any caller
            // reads it.
            v.patchedConicSolver.UpdateFlightPlan();
            return n;
        }

        private static void SetNode(Vessel v, ManeuverNode n, double ut, Vector3d dv)
        {
            // One node is reused for every trial; the plan is recomputed so Walk and Ecc see this
            // trial's patches. The last trial may be a rejected one, which is why each optimiser
            // ends with a SetNode to its best values.
            n.UT = ut;
            n.DeltaV = dv;
            v.patchedConicSolver.UpdateFlightPlan();
        }

        private static double PeTime(Orbit o)
        {
            double t = o.timeToPe;
            // A Pe already passed on a closed orbit moves forward one period; hyperbolic orbits
            // keep the negative value.
            if (o.eccentricity < 1 && t < 0) t += o.period;
            // Never sooner than 15 s past U.Now: a timeToPe of 4 s gives U.Now + 15.
            return U.Now + Math.Max(t, 15d);
        }

        private static double ApTime(Orbit o)
        {
            double t = o.timeToAp;
            // Unlike PeTime this wraps without checking eccentricity.
            if (t < 0) t += o.period;
            return U.Now + Math.Max(t, 15d);
        }

        /// <summary>
        /// Node that circularizes at a given time, then refined so the first patch
        /// after the burn is really near-circular. The tangential formula alone is
        /// not exact away from Pe/Ap, where the ship still has radial speed.
        /// </summary>
        public static ManeuverNode CircularizeAt(Vessel v, double ut)
        {
            Orbit o = v.orbit;
            double r = U.RadiusAt(o, ut);
            double mu = o.referenceBody.gravParameter;
            Vector3d vel = o.getOrbitalVelocityAtUT(ut);
            Vector3d rel = o.getRelativePositionAtUT(ut);
            // Circular speed at r is sqrt(mu/r), and the gap to the current speed goes all
            // prograde. Example: mu 3.5316e12 and r 700 km give about 2246 m/s; at 2100 m/s the
            // burn is +146 m/s.
            double need = Math.Sqrt(mu / r) - vel.magnitude;
            ManeuverNode node = AddNode(v, ut, new Vector3d(0, 0, need));
            // Radial speed at the burn. Near Pe or Ap it is close to zero and the prograde burn is
            // enough; above 5 m/s it would leave noticeable eccentricity, so the node is refined.
            double radialSpeed = Vector3d.Dot(vel, rel.normalized);
            if (Math.Abs(radialSpeed) > 5d) RefineCircular(v, node, ut);
            return node;
        }

        /// <summary>
        /// Small re-aims of the radial and prograde parts until the next patch
        /// is as circular as it gets.
        /// </summary>
        private static void RefineCircular(Vessel v, ManeuverNode n, double ut)
        {
            Vector3d dv = n.DeltaV;
            // Score to beat is the eccentricity of the patch after the unrefined burn.
            double best = Ecc(n);
            double step = 20d; // m/s
            // Tries plus and minus step on each axis, keeps the first improvement, and halves the
            // step when none helps; 20 m/s falls below 0.05 after nine halvings, or the 80-pass
            // cap ends it.
            for (int pass = 0; pass < 80 && step > 0.05; pass++)
            {
                bool moved = false;
                // only radial/prograde: normal does not change eccentricity
                for (int ax = 0; ax < 3 && !moved; ax += 2)
                for (int sgn = -1; sgn <= 1 && !moved; sgn += 2)
                {
                    Vector3d dv2 = dv;
                    dv2[ax] += sgn * step;
                    SetNode(v, n, ut, dv2);
                    double e = Ecc(n);
                    if (e < best) { best = e; dv = dv2; moved = true; }
                }
                if (!moved) step *= 0.5;
            }
            // Trials leave the node at the last tried vector, which may have been rejected, so the
            // best one is written back.
            SetNode(v, n, ut, dv);
        }

        private static double Ecc(ManeuverNode n)
        {
            // A missing next patch scores 9, worse than any eccentricity below 9, so such trials
            // never win.
            return n.nextPatch != null ? n.nextPatch.eccentricity : 9d;
        }

        public static ManeuverNode CircularizeAtAp(Vessel v)
        {
            return CircularizeAt(v, ApTime(v.orbit));
        }

        /// <summary>
        /// Circularize shortly from now: the burn brings the velocity to circular speed
        /// in the local horizontal plane, leaving time to turn before half the burn.
        /// </summary>
        public static ManeuverNode CircularizeNow(Vessel v, double burnTime)
        {
            Orbit o = v.orbit;
            CelestialBody body = o.referenceBody;
            // At least 25 s away, later for long burns: a 60 s burn gives U.Now + 40, half the
            // burn plus 10 s.
            double ut = U.Now + Math.Max(25d, burnTime / 2d + 10d);
            Vector3d pos = OrbitMath.Pos(o, ut);
            Vector3d vel = OrbitMath.Vel(o, ut);
            Vector3d up = pos.normalized;
            // Velocity with its radial part removed keeps the current direction of travel along
            // the horizon; vc - vel then both sets circular speed and cancels radial speed.
            Vector3d t = Vector3d.Exclude(up, vel).normalized;
            Vector3d vc = t * Math.Sqrt(body.gravParameter / pos.magnitude);
            return OrbitMath.NodeFromVector(v, ut, vc - vel);
        }

        public static ManeuverNode CircularizeAtPe(Vessel v)
        {
            return CircularizeAt(v, PeTime(v.orbit));
        }

        /// <summary>Keep Pe, change Ap. Burn at the next Pe.</summary>
        public static ManeuverNode ChangeApAtPe(Vessel v, double newApAlt)
        {
            Orbit o = v.orbit;
            // A near-circular orbit has no clear Pe time, so the burn goes a minute from now
            // instead.
            double ut = o.eccentricity < 0.01 ? U.Now + 60d : PeTime(o);
            double rb = U.RadiusAt(o, ut);
            double mu = o.referenceBody.gravParameter;
            double ra = newApAlt + o.referenceBody.Radius;
            double a = (rb + ra) / 2d;
            // Vis-viva for the ellipse between rb and ra, sqrt(mu(2/rb - 1/a)). Example: rb 700
            // km, newApAlt 600 km on a 600 km body gives ra 1200 km, a 950 km and, with mu
            // 3.5316e12, about 2524 m/s.
            double want = Math.Sqrt(mu * (2d / rb - 1d / a));
            double cur = U.SpeedAt(o, ut);
            // The speed change goes all prograde; a negative value lowers Ap.
            return AddNode(v, ut, new Vector3d(0, 0, want - cur));
        }

        /// <summary>Keep Ap, change Pe. Burn at the next Ap.</summary>
        public static ManeuverNode ChangePeAtAp(Vessel v, double newPeAlt)
        {
            Orbit o = v.orbit;
            // Ap time is used only for closed orbits that are not near-circular; otherwise the
            // burn goes a minute from now. The vis-viva step below matches ChangeApAtPe, with rPe,
            // the wanted periapsis radius, in place of ra.
            double ut = o.eccentricity < 0.01 ? U.Now + 60d : o.eccentricity < 1 ? ApTime(o) : U.Now + 60d;
            double rb = U.RadiusAt(o, ut);
            double mu = o.referenceBody.gravParameter;
            double rPe = newPeAlt + o.referenceBody.Radius;
            double a = (rb + rPe) / 2d;
            double want = Math.Sqrt(mu * (2d / rb - 1d / a));
            double cur = U.SpeedAt(o, ut);
            return AddNode(v, ut, new Vector3d(0, 0, want - cur));
        }

        /// <summary>
        /// Result of walking the patches: whether the target's SOI is reached, the Pe there
        /// and the arrival patch, or else the closest miss seen.
        /// </summary>
        public struct Eval { public bool hit; public double pe; public double miss; public Orbit arrival; }

        /// <summary>
        /// Follows at most 8 patches. The first patch around the target ends the walk with its Pe
        /// and zero miss. Patches around the target's parent lower miss to the closest track
        /// approach. FINAL or INITIAL transitions, or a next patch that is the same patch, missing
        /// or inactive, stop the walk early. A null start returns a miss of double.MaxValue.
        /// </summary>
        public static Eval Walk(Orbit o, CelestialBody target)
        {
            Eval e = new Eval { hit = false, pe = 0, miss = double.MaxValue };
            int guard = 0;
            while (o != null && guard++ < 8)
            {
                if (o.referenceBody == target)
                {
                    e.hit = true;
                    e.pe = o.PeA;
                    e.miss = 0;
                    e.arrival = o;
                    return e;
                }
                if (o.referenceBody == target.referenceBody)
                {
                    // same parent, so see how close the two orbital tracks come
                    double d = ClosestApproach(o, target.orbit);
                    if (d < e.miss) e.miss = d;
                }
                if (o.patchEndTransition == Orbit.PatchTransitionType.FINAL || o.patchEndTransition == Orbit.PatchTransitionType.INITIAL)
                    break;
                if (o.nextPatch == o || o.nextPatch == null || !o.nextPatch.activePatch)
                    break;
                o = o.nextPatch;
            }
            return e;
        }

        /// <summary>
        /// Minimum distance between two live orbits. Both move, so this compares separation
        /// over time rather than distance to a fixed point.
        /// </summary>
        private static double ClosestApproach(Orbit a, Orbit b)
        {
            // The window starts at the later of the patch start and U.Now and ends at the patch
            // end, capped at one period of a when closed or three quarters of b's period when a is
            // open. An infinite, NaN or earlier end also falls back to that span.
            double start = Math.Max(a.StartUT, U.Now);
            double span = a.eccentricity < 1 ? a.period : b.period * 0.75;
            double end = a.EndUT;
            if (double.IsInfinity(end) || double.IsNaN(end) || end <= start || end - start > span) end = start + span;

            // 91 evenly spaced samples locate the coarse minimum; a 90 min window gives one sample
            // a minute.
            const int n = 90;
            double best = double.MaxValue, bestT = start;
            double dt = (end - start) / n;
            for (int i = 0; i <= n; i++)
            {
                double t = start + i * dt;
                double d = (a.getRelativePositionAtUT(t) - b.getRelativePositionAtUT(t)).magnitude;
                if (d < best) { best = d; bestT = t; }
            }
            // golden search around the sampled minimum
            double lo = Math.Max(start, bestT - dt), hi = Math.Min(end, bestT + dt);
            for (int i = 0; i < 30; i++)
            {
                double m1 = lo + (hi - lo) * 0.382, m2 = lo + (hi - lo) * 0.618;
                double d1 = (a.getRelativePositionAtUT(m1) - b.getRelativePositionAtUT(m1)).magnitude;
                double d2 = (a.getRelativePositionAtUT(m2) - b.getRelativePositionAtUT(m2)).magnitude;
                if (d1 < d2) hi = m2; else lo = m1;
                best = Math.Min(best, Math.Min(d1, d2));
            }
            return best;
        }

        public static double ArrivalInc(Eval e)
        {
            // Gives 0 for a miss as well, so a flat arrival and no arrival look alike unless hit
            // is checked.
            return e.hit && e.arrival != null ? e.arrival.inclination : 0d;
        }

        private static void BeginIncPass(double baseDv, double spare)
        {
            // The term only switches on when equatorial is set. Each call needs a matching
            // EndIncPass, or later passes would keep charging inclination.
            incTerm = equatorial;
            dvBase = baseDv;
            dvSpare = spare;
        }

        private static void EndIncPass()
        {
            incTerm = false;
        }

        /// <summary>
        /// Inclination term shared by the optimised burns. Extra delta-v beyond what the
        /// plan needs plus the spare is charged heavily, so it is never a reason to overshoot.
        /// </summary>
        private static double IncCost(Eval e, double dvMag)
        {
            // Example with dvBase 800 and spare 16: a trial burning 820 m/s that arrives at 2
            // degrees adds 6000 + 5000 × 4 = 26000.
            if (!incTerm || !e.hit || e.arrival == null) return 0d;
            return IncWeight * e.arrival.inclination
                 + ExtraDvPenalty * Math.Max(0d, dvMag - dvBase - dvSpare);
        }

        private static double Cost(Eval e, double wantPe, CelestialBody target)
        {
            // Any hit then beats any miss, and among misses the nearer pass wins.
            if (!e.hit)
                // no encounter: push hard in the direction that gets closest
                return 1e12 + e.miss;
            double d = Math.Abs(e.pe - wantPe);
            // Example: want 30 km and Pe -5 km gives 35,000 + 1e6.
            if (e.pe < 0 && wantPe > 0) d += 1e6; // crashing is always worse than missing
            return d;
        }

        private static double TryNode(Vessel v, ManeuverNode n, double ut, Vector3d dv, CelestialBody target, double wantPe, out Eval e)
        {
            SetNode(v, n, ut, dv);
            // Walks from the patch after the burn. The 0.01 per m/s means 100 m/s of extra burn
            // weighs as much as 1 km of Pe error.
            e = Walk(n.nextPatch, target);
            // tiny dV penalty so the optimiser prefers cheaper solutions
            return Cost(e, wantPe, target) + dv.magnitude * 0.01 + IncCost(e, dv.magnitude);
        }

        /// <summary>
        /// Hill-climb over (ut, dv). Time is axis 0; set moveTime=false to skip it.
        /// useRadNorm: include radial and normal axes (false for a pure prograde nudge).
        /// </summary>
        private static double Optimize(
            Vessel v, ManeuverNode n, CelestialBody target, double wantPe,
            ref double ut, ref Vector3d dv,
            bool moveTime, bool useRadNorm,
            double utStep, double dvStep, double utMin, int maxIter)
        {
            Eval e;
            // Axis 0 moves time; axes 1-3 move dv components 0-2 (radial, normal, prograde). Each
            // iteration takes the first improving move in that order; with none, both steps halve.
            double best = TryNode(v, n, ut, dv, target, wantPe, out e);
            for (int iter = 0; iter < maxIter; iter++)
            {
                bool moved = false;
                for (int axis = 0; axis < 4 && !moved; axis++)
                {
                    if (axis == 0 && !moveTime) continue;
                    if ((axis == 1 || axis == 2) && !useRadNorm) continue;
                    for (int sgn = -1; sgn <= 1 && !moved; sgn += 2)
                    {
                        double ut2 = ut;
                        Vector3d dv2 = dv;
                        if (axis == 0)
                        {
                            ut2 += sgn * utStep;
                            // Times before utMin are skipped, not clamped.
                            if (ut2 < utMin) continue;
                        }
                        else
                        {
                            dv2[axis - 1] += sgn * dvStep;
                        }
                        double c = TryNode(v, n, ut2, dv2, target, wantPe, out e);
                        if (c < best) { best = c; ut = ut2; dv = dv2; moved = true; }
                    }
                }
                if (!moved)
                {
                    utStep *= 0.5;
                    dvStep *= 0.5;
                    // Stops once the dv step is under 0.01 m/s and time is fixed or its step is
                    // under 0.5 s; otherwise maxIter ends it.
                    if (dvStep < 0.01 && (!moveTime || utStep < 0.5)) break;
                }
            }
            // The last trial left the node on whatever was tried, so the best is written back.
            SetNode(v, n, ut, dv);
            return best;
        }

        // ---------- transfers ----------

        /// <summary>
        /// Plan a burn that puts us on an intercept course. Burn length doesn't matter;
        /// only where we end up does.
        /// </summary>
        public static ManeuverNode PlanTransfer(Vessel v, CelestialBody target, double wantPe, out string msg)
        {
            msg = string.Empty;
            CelestialBody cur = v.mainBody;
            Orbit o = v.orbit;
            // The phase timing and the orbit scan below use the period, which only a closed orbit
            // has.
            if (o.eccentricity >= 1)
            {
                msg = "Get into a closed orbit first.";
                return null;
            }

            int savedMax = v.patchedConicSolver.maxTotalPatches;
            // Walk has to see the escape and encounter patches, so at least 6 are allowed while
            // searching. Every later exit restores savedMax.
            if (savedMax < 6) v.patchedConicSolver.maxTotalPatches = 6;

            double mu = cur.gravParameter;
            double now = U.Now;

            double burnUt;
            double dv;

            if (target.referenceBody == cur)
            {
                // Target orbits the body we orbit (e.g. a moon from a low orbit).
                // Timing matters: the encounter has to happen at the far end of the transfer
                // ellipse, so burn while the target leads by (180 deg - its motion during
                // half the transfer).
                double sma = o.semiMajorAxis;
                double smaTgt = target.orbit.semiMajorAxis;
                // Half the period of the transfer ellipse with a = (sma + smaTgt)/2. The target
                // moves halfTp × 2π/period radians meanwhile, so it must lead by π minus that: if
                // it moves 110 degrees, the burn waits for a 70 degree lead.
                double halfTp = Math.PI * Math.Sqrt(Math.Pow((sma + smaTgt) / 2, 3) / mu);
                double wantAngle = U.WrapPi(Math.PI - halfTp * 2 * Math.PI / target.orbit.period);
                burnUt = FindPhaseTime(o, target.orbit, wantAngle, now + 60);
                double r = U.RadiusAt(o, burnUt);
                // Vis-viva at r for the ellipse whose far end is at the target's distance,
                // semi-major axis (r + smaTgt)/2.
                double v1 = Math.Sqrt(mu * (2 / r - 2 / (r + smaTgt)));
                dv = v1 - U.SpeedAt(o, burnUt);
            }
            else if (target == cur.referenceBody)
            {
                // Parent body: escape with the excess speed that drops the orbit around
                // the parent to the wanted Pe. The exact time is left to the optimiser.
                CelestialBody parent = target;
                double a1 = cur.orbit.semiMajorAxis;
                double rTarget = parent.Radius + wantPe;
                double vNeeded = Math.Sqrt(parent.gravParameter * (2 / a1 - 2 / (a1 + rTarget)));
                // Excess speed relative to cur's own speed around the parent, taken at distance
                // a1.
                double vinf = Math.Abs(cur.orbit.getOrbitalSpeedAtDistance(a1) - vNeeded);
                double r = o.semiMajorAxis;
                // Burn from excess speed: sqrt(vinf² + 2mu/r) minus circular speed, with r the
                // ship's semi-major axis. Example: vinf 300, mu 3.5316e12, r 700 km give 3190.7 -
                // 2246.1, about 945 m/s.
                dv = Math.Sqrt(vinf * vinf + 2 * mu / r) - Math.Sqrt(mu / r);
                burnUt = now + 60;
            }
            else if (target.referenceBody == cur.referenceBody && cur.referenceBody != cur)
            {
                // Same system, target is a sibling around our parent: escape with the excess
                // speed of a Hohmann transfer around the shared parent, timed like the case
                // above so the encounter happens at the end of the transfer arc.
                CelestialBody parent = cur.referenceBody;
                double mu2 = parent.gravParameter;
                double a1 = cur.orbit.semiMajorAxis;
                double a2 = target.orbit.semiMajorAxis;
                double halfTp = Math.PI * Math.Sqrt(Math.Pow((a1 + a2) / 2, 3) / mu2);
                double wantAngle = U.WrapPi(Math.PI - halfTp * 2 * Math.PI / target.orbit.period);
                double windowUt = FindPhaseTime(cur.orbit, target.orbit, wantAngle, now + 60);
                // Excess speed for a Hohmann transfer between the two bodies around the shared
                // parent, turned into a burn below the same way as the parent case.
                double vinf = Math.Abs(Math.Sqrt(mu2 * (2 / a1 - 2 / (a1 + a2))) - Math.Sqrt(mu2 / a1));
                double r = o.semiMajorAxis;
                dv = Math.Sqrt(vinf * vinf + 2 * mu / r) - Math.Sqrt(mu / r);
                // Half an orbit before the window, never sooner than a minute from now.
                burnUt = Math.Max(now + 60, windowUt - o.period / 2);
            }
            else
            {
                msg = "Can't go straight to " + target.bodyName + " from here.";
                // Restores the patch limit, since it was raised above.
                v.patchedConicSolver.maxTotalPatches = savedMax;
                return null;
            }

            ManeuverNode node = AddNode(v, burnUt, new Vector3d(0, 0, dv));

            // scan the orbit for an encounter - a wide scan because the first good
            // approach can be far from where we started
            double best = double.MaxValue;
            double bestUt = burnUt;
            // 72 burn times spaced evenly over one orbit (5 degrees apart) at the estimated dv;
            // the cheapest time is kept.
            int scan = 72;
            for (int i = 0; i < scan; i++)
            {
                double ut = burnUt + o.period * i / scan;
                Eval e;
                double c = TryNode(v, node, ut, new Vector3d(0, 0, dv), target, wantPe, out e);
                if (c < best) { best = c; bestUt = ut; }
            }

            // refine direction
            double utBest = bestUt;
            Vector3d dvVec = new Vector3d(0, 0, dv);
            // At that time the burn is scaled from 80% to 120% in 2% steps.
            for (int d = -10; d <= 10; d++)
            {
                Vector3d cand = new Vector3d(0, 0, dv * (1 + d * 0.02));
                Eval e;
                double c = TryNode(v, node, bestUt, cand, target, wantPe, out e);
                if (c < best) { best = c; dvVec = cand; utBest = bestUt; }
            }

            // full optimisation
            Optimize(v, node, target, wantPe, ref utBest, ref dvVec,
                     moveTime: true, useRadNorm: false,
                     utStep: o.period / scan, dvStep: Math.Max(1d, dv * 0.02),
                     utMin: now + 30, maxIter: 200);
            // radial/normal help nudge PE once the encounter is found
            Optimize(v, node, target, wantPe, ref utBest, ref dvVec,
                     moveTime: true, useRadNorm: true,
                     utStep: o.period / (4 * scan), dvStep: 1,
                     utMin: now + 30, maxIter: 200);

            // Skim inclination last, only while an encounter still holds.
            if (equatorial && Walk(node.nextPatch, target).hit)
            {
                // Allowance is 2% of the burn, at least 10 m/s: a 1200 m/s burn may grow to 1224
                // m/s before the heavy charge starts.
                BeginIncPass(dvVec.magnitude, Math.Max(10d, dvVec.magnitude * 0.02));
                Optimize(v, node, target, wantPe, ref utBest, ref dvVec,
                         moveTime: true, useRadNorm: true,
                         utStep: o.period / (8 * scan), dvStep: 2,
                         utMin: now + 30, maxIter: 300);
                EndIncPass();
            }

            // Restores the patch limit and recomputes, so the final Walk sees the plan under the
            // player's own setting.
            v.patchedConicSolver.maxTotalPatches = savedMax;
            v.patchedConicSolver.UpdateFlightPlan();

            Eval final = Walk(node.nextPatch, target);
            if (!final.hit)
                msg = "No encounter found (closest " + U.Dist(final.miss) + "). Try again from a rounder orbit.";
            else
                msg = "Encounter: Pe " + U.Dist(final.pe) + " at " + target.bodyName + IncText(final) + ", burn " + dvVec.magnitude.ToString("0") + " m/s";
            // The node is returned even without an encounter; only msg tells the two apart.
            return node;
        }

        /// <summary>
        /// Mid-course correction: a burn shortly from now that brings the encounter
        /// with the target to the wanted Pe.
        /// </summary>
        public static ManeuverNode PlanCorrection(Vessel v, CelestialBody target, double wantPe, out string msg)
        {
            int savedMax = v.patchedConicSolver.maxTotalPatches;
            if (savedMax < 6) v.patchedConicSolver.maxTotalPatches = 6;

            // The burn stays 90 s from now (moveTime false), so only the three dv axes move, from
            // zero in 5 m/s steps.
            double ut = U.Now + 90;
            Vector3d dv = Vector3d.zero;
            ManeuverNode node = AddNode(v, ut, dv);
            Optimize(v, node, target, wantPe, ref ut, ref dv,
                     moveTime: false, useRadNorm: true,
                     utStep: 0, dvStep: 5, utMin: 0, maxIter: 300);
            if (equatorial && Walk(node.nextPatch, target).hit)
            {
                // A flat 15 m/s above the correction already found may be spent on inclination.
                BeginIncPass(dv.magnitude, 15d);
                Optimize(v, node, target, wantPe, ref ut, ref dv,
                         moveTime: false, useRadNorm: true,
                         utStep: 0, dvStep: 2, utMin: 0, maxIter: 400);
                EndIncPass();
            }

            v.patchedConicSolver.maxTotalPatches = savedMax;
            v.patchedConicSolver.UpdateFlightPlan();

            Eval e = Walk(node.nextPatch, target);
            // Correction size is shown to 0.1 m/s; without a hit only the target name is reported.
            msg = e.hit ? "Correction " + dv.magnitude.ToString("0.0") + " m/s → Pe " + U.Dist(e.pe) + IncText(e) : "Correction can't reach " + target.bodyName;
            return node;
        }

        /// <summary>Just fix Pe after an encounter, no target body.</summary>
        public static ManeuverNode PlanSetPe(Vessel v, double wantPe, out string msg)
        {
            double ut = U.Now + 60;
            Vector3d dv = Vector3d.zero;
            ManeuverNode node = AddNode(v, ut, dv);

            // Starting score has no dv term because dv is zero; a missing patch scores 1e12.
            double best = node.nextPatch != null ? Math.Abs(node.nextPatch.PeA - wantPe) : 1e12;
            double step = 10;
            // Same coordinate search as RefineCircular over all three axes, from 10 m/s. The 0.5
            // per m/s means one m/s must gain more than 0.5 m of Pe.
            for (int iter = 0; iter < 300 && step > 0.01; iter++)
            {
                bool moved = false;
                for (int axis = 0; axis < 3 && !moved; axis++)
                for (int sgn = -1; sgn <= 1 && !moved; sgn += 2)
                {
                    Vector3d dv2 = dv;
                    dv2[axis] += sgn * step;
                    SetNode(v, node, ut, dv2);
                    double c = node.nextPatch != null
                        ? Math.Abs(node.nextPatch.PeA - wantPe) + dv2.magnitude * 0.5
                        : 1e12;
                    if (c < best) { best = c; dv = dv2; moved = true; }
                }
                if (!moved) step *= 0.5;
            }

            // Equatorial: polish again with the inclination in the cost, starting from
            // smaller steps.
            if (equatorial && node.nextPatch != null)
            {
                double baseDv = dv.magnitude;
                double spare = 15d;
                // PE match plus inclination; dV beyond the spare is charged heavily.
                Func<Vector3d, double> cost = (d) => {
                    SetNode(v, node, ut, d);
                    if (node.nextPatch == null) return 1e12;
                    return Math.Abs(node.nextPatch.PeA - wantPe) + d.magnitude * 0.5
                         + IncWeight * node.nextPatch.inclination
                         + ExtraDvPenalty * Math.Max(0d, d.magnitude - baseDv - spare);
                };
                // The current vector is rescored with the new terms, so it compares fairly with
                // the trials.
                best = cost(dv);
                step = 5d;
                for (int iter = 0; iter < 400 && step > 0.01; iter++)
                {
                    bool moved = false;
                    for (int axis = 0; axis < 3 && !moved; axis++)
                    for (int sgn = -1; sgn <= 1 && !moved; sgn += 2)
                    {
                        Vector3d dv2 = dv;
                        dv2[axis] += sgn * step;
                        double c = cost(dv2);
                        if (c < best) { best = c; dv = dv2; moved = true; }
                    }
                    if (!moved) step *= 0.5;
                }
            }
            SetNode(v, node, ut, dv);
            // Tilt is shown only while a next patch exists.
            msg = "Pe fix " + dv.magnitude.ToString("0.0") + " m/s" + (node.nextPatch != null ? ", tilt " + node.nextPatch.inclination.ToString("0.0") + "°" : string.Empty);
            return node;
        }

        private static string IncText(Eval e)
        {
            if (!e.hit || e.arrival == null) return string.Empty;
            double i = e.arrival.inclination;
            // Above 90 degrees the orbit runs retrograde, which is reported instead of a tilt.
            return i > 90 ? ", going round the wrong way (" + i.ToString("0") + "°)" : ", tilt " + i.ToString("0.0") + "°";
        }

        // ---------- inclination skim ----------

        /// <summary>
        /// Plane change onto the equator at the next crossing of the equatorial plane.
        /// </summary>
        public static ManeuverNode FlattenOrbit(Vessel v, out double dvNeeded)
        {
            dvNeeded = 0;
            Orbit o = v.orbit;
            // Open orbits get no node and dvNeeded stays 0.
            if (o.eccentricity >= 1) return null;
            // Circular orbit at zero inclination with the same semi-major axis and body; it stands
            // for the equatorial plane the node time and plane change are taken against.
            Orbit equator = new Orbit(0, 0, o.semiMajorAxis, 0, 0, 0, U.Now, o.referenceBody);
            double t = OrbitMath.NextNodeTime(o, equator, U.Now + 90);
            Vector3d dv = OrbitMath.PlaneChangeDv(o, equator, t);
            dvNeeded = dv.magnitude;
            return OrbitMath.NodeFromVector(v, t, dv);
        }

        /// <summary>How much delta-v it would take to go flat at the next node.</summary>
        public static double FlattenCost(Orbit o)
        {
            // MaxValue for open orbits makes flattening lose any cost comparison.
            if (o.eccentricity >= 1) return double.MaxValue;
            Orbit equator = new Orbit(0, 0, o.semiMajorAxis, 0, 0, 0, U.Now, o.referenceBody);
            double t = OrbitMath.NextNodeTime(o, equator, U.Now + 90);
            return OrbitMath.PlaneChangeDv(o, equator, t).magnitude;
        }

        /// <summary>
        /// Ut at which a Hohmann transfer from one orbiting body to another fires, so the two arrive
        /// together. NaN when the two orbit different bodies or when either one is the primary itself
        /// (no orbit to wait against).
        /// </summary>
        public static double NextWindow(CelestialBody from, CelestialBody to)
        {
            // NaN for null bodies, either one being its own reference, bodies with different
            // parents, or the same body twice.
            if (from == null || to == null || from.referenceBody == from || to.referenceBody == to || to.referenceBody != from.referenceBody || from == to)
                return double.NaN;
            double mu = from.referenceBody.gravParameter;
            double aA = from.orbit.semiMajorAxis;
            double aB = to.orbit.semiMajorAxis;
            double halfTp = Math.PI * Math.Sqrt(Math.Pow((aA + aB) / 2, 3) / mu);
            // Same lead angle as the sibling case in PlanTransfer, π minus the target's motion
            // during half the transfer.
            double wantAngle = U.WrapPi(Math.PI - halfTp * 2 * Math.PI / to.orbit.period);
            return FindPhaseTime(from.orbit, to.orbit, wantAngle, U.Now + 60);
        }

        /// <summary>
        /// First leg of a route: walking the path from here, the first pair of bodies that
        /// orbit the same parent, which is a hop a single transfer can make.
        /// </summary>
        /// <returns>False when the route has no such hop.</returns>
        public static bool FirstHop(CelestialBody here, System.Collections.Generic.List<CelestialBody> path, out CelestialBody from, out CelestialBody to)
        {
            from = null;
            to = null;
            if (path == null) return false;
            CelestialBody a = here;
            foreach (CelestialBody b in path)
            {
                // Pairs are consecutive bodies from here along the path. A pair counts when the
                // first is not its own reference, both share a parent, and the second is not that
                // parent. Example: from a moon, path [its planet, another planet]: moon to planet
                // fails, then planet to the other planet succeeds if they share a parent.
                if (a.referenceBody != a && b.referenceBody == a.referenceBody && b != a.referenceBody)
                {
                    from = a;
                    to = b;
                    return true;
                }
                a = b;
            }
            return false;
        }

        /// <summary>First ut after start at which the phase angle from a to b comes closest to want.</summary>
        public static double FindPhaseTime(Orbit a, Orbit b, double want, double start)
        {
            // coarse sample over one synodic period, capped for near-equal periods
            double rel = Math.Abs(2 * Math.PI / a.period - 2 * Math.PI / b.period);
            // Synodic period 2π/|n_a - n_b|: periods of 100 and 150 min give 300 min. Near-equal
            // mean motions fall back to 20 periods of a.
            double span = rel > 1e-12 ? (2 * Math.PI / rel) : a.period * 20;
            // Capped at 50 of the longer period.
            span = Math.Min(span, Math.Max(a.period, b.period) * 50);
            const int n = 720;
            double best = start;
            double bestErr = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double t = start + span * i / n;
                // Wrapped error, so the angles just below and above want compare by their actual
                // gap; ties keep the earlier time.
                double err = Math.Abs(U.WrapPi(U.PhaseAngle(a, b, t) - want));
                if (err < bestErr) { bestErr = err; best = t; }
            }
            // refine around the coarse minimum
            double step = span / n;
            for (int iter = 0; iter < 40; iter++)
            {
                // Steps toward a better neighbour, else halves; the earlier neighbour is taken
                // only while after start.
                double m1 = best - step, m2 = best + step;
                double e1 = Math.Abs(U.WrapPi(U.PhaseAngle(a, b, m1) - want));
                double e2 = Math.Abs(U.WrapPi(U.PhaseAngle(a, b, m2) - want));
                if (e1 < bestErr && m1 > start) { bestErr = e1; best = m1; }
                else if (e2 < bestErr) { bestErr = e2; best = m2; }
                else step *= 0.5;
            }
            return best;
        }
    }
}
