/*
 * Plans and flies a launch from the ground to a ship in orbit. Find scans the coming hours for
 * moments when the launch site, carried round by the body's spin, crosses the target's orbital
 * plane; Build turns each into a heading and the target's expected angle ahead at the end of the
 * ascent, and the best scored one becomes the Window. Start computes it once, then Tick steps a
 * state machine from waiting through ascent, rendezvous and docking, handing each phase to a
 * helper on the shared core and moving on when that helper reports done, or failing with its
 * status. Stop halts every helper and clears the ascent overrides.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot
{
    // Launch-to-rendezvous. Wait for the launch site to pass through the target's orbital plane,
    // launch along that plane up to an orbit just below the target's, then rendezvous and dock.
    public class LaunchRdv : Module
    {
        public enum St
        {
            Wait,
            Ascent,
            Rendezvous,
            Dock
        }

        /// <summary>
        /// Current phase; Tick moves it forward, one phase at a time and in order.
        /// </summary>
        public St st = St.Wait;
        public Vessel target;
        public bool dockAfter = true;
        /// <summary>
        /// Set by Start and read by Tick during the Wait phase.
        /// </summary>
        public Window window;

        public class Window
        {
            /// <summary>
            /// ut is the universal time to launch; alt is the orbit altitude handed to the ascent.
            /// </summary>
            public double ut;
            public double heading;   // launch azimuth
            public double phaseDeg;  // target's angle ahead of us when the ascent is done
            public double alt;
            public bool inPlane;     // launching into its orbital plane
        }

        public LaunchRdv(Core c) : base(c) { }

        // launch site position relative to the body dt seconds from now, carried round by the body's spin
        private static Vector3d SiteAt(CelestialBody b, double lat, double lon, double dt)
        {
            // Spin in degrees per second; shifting the longitude by spin × dt gives the site's
            // future position in the present frame.
            double spin = b.rotates && b.rotationPeriod > 0d ? 360d / b.rotationPeriod : 0d;
            return b.GetWorldSurfacePosition(lat, lon + spin * dt, 0d) - b.position;
        }

        // Scan the coming maxHours for the moments the site crosses the target's orbital plane and
        // pick the one that leaves the target nearest leadDeg ahead, with a small penalty for waiting.
        // If the site never crosses the plane, launch east and leave the plane change for orbit.
        public static Window Find(Vessel v, Vessel t, double maxHours, double leadDeg)
        {
            // No window for a missing target, one around another body, or one on the ground.
            if (v == null || t == null || t.mainBody != v.mainBody || t.LandedOrSplashed) return null;
            CelestialBody b = v.mainBody;
            Orbit to = t.orbit;
            double now = U.Now, lat = v.latitude, lon = v.longitude;
            Vector3d p0 = to.getPositionAtUT(now) - b.position;
            Vector3d p1 = to.getPositionAtUT(now + 10d) - b.position;
            // The normal comes from the target's positions 10 s apart, so its sign follows the
            // target's direction of motion, which Build relies on.
            Vector3d n = Vector3d.Cross(p0, p1).normalized; // target orbit normal
            double safe = U.SafeOrbitAlt(b);
            // Aim a little under the target's periapsis, by the larger of 5 km and 6%, never above
            // it and never under the body's safe altitude: 100 km gives 94 km, 50 km gives 45 km.
            double alt = Math.Max(safe, Math.Min(to.PeA - Math.Max(5000d, to.PeA * 0.06), to.PeA));
            bool under = alt < to.PeA - 1000d;
            // From a lower orbit we catch up, so the target should start leadDeg ahead; when the
            // safe altitude forced us up to the target's height it should start behind instead.
            double lead = under ? leadDeg : -leadDeg;
            // Assumed ascent time in seconds and ground angle covered, both larger where there is
            // atmosphere.
            double tAsc = b.atmosphere ? 360 : 200;
            double downrange = (b.atmosphere ? 30 : 15) * Math.PI / 180d;
            double vOrb = Math.Sqrt(b.gravParameter / (b.Radius + alt));
            // The site's surface speed from the body's spin: circumference at this latitude over
            // the rotation period.
            double vRot = b.rotates && b.rotationPeriod > 0d ? 6.283185307179586 * b.Radius * Math.Cos(lat * Math.PI / 180d) / b.rotationPeriod : 0d;
            Window best = null;
            double bestScore = double.MaxValue, maxT = maxHours * 3600d;
            const double stepS = 30d;
            // Signed distance of the site from the target's plane; a sign change between two
            // samples brackets a crossing.
            double prev = Vector3d.Dot(SiteAt(b, lat, lon, 60d), n);
            for (double dt = 60d + stepS; dt < maxT; dt += stepS)
            {
                double cur = Vector3d.Dot(SiteAt(b, lat, lon, dt), n);
                // Samples every 30 s starting 60 s out; the same sign means no crossing in this
                // step.
                if (Math.Sign(cur) == Math.Sign(prev)) { prev = cur; continue; }
                // refine the crossing by bisection
                double lo = dt - stepS, hi = dt, fLo = prev;
                // Thirty halvings of a 30 s bracket pin the crossing time to well under a
                // microsecond.
                for (int k = 0; k < 30; k++)
                {
                    double mid = (lo + hi) / 2d;
                    double fMid = Vector3d.Dot(SiteAt(b, lat, lon, mid), n);
                    if (Math.Sign(fMid) == Math.Sign(fLo))
                    {
                        lo = mid;
                        fLo = fMid;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
                // prev moves to the end of the bracket so the scan carries on from there.
                prev = cur;
                double cross = (lo + hi) / 2d;
                Window w = Build(b, to, n, lat, lon, cross, now, alt, vOrb, vRot, tAsc, downrange);
                // Phase error in degrees after wrapping, plus 2 per hour of waiting: a 40° phase
                // against a 10° lead two hours out scores 30 + 4 = 34.
                double score = Math.Abs(U.WrapPi((w.phaseDeg - lead) * Math.PI / 180d)) * 180d / Math.PI + cross / 3600d * 2d;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = w;
                }
            }
            // No crossing in the whole span happens when the site's latitude lies beyond the
            // target's inclination.
            if (best == null)
            {
                // Launch east at samples every 60 s over up to 1.2 target periods, scoring only
                // the phase error.
                for (double dt = 120d; dt < Math.Min(maxT, to.period * 1.2); dt += 60d)
                {
                    Vector3d east = (SiteAt(b, lat, lon + 0.01, dt) - SiteAt(b, lat, lon, dt)).normalized;
                    Window w = Build(b, to, n, lat, lon, dt, now, alt, vOrb, vRot, tAsc, downrange, east);
                    w.inPlane = false;
                    double score = Math.Abs(U.WrapPi((w.phaseDeg - lead) * Math.PI / 180d)) * 180d / Math.PI;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = w;
                    }
                }
            }
            return best;
        }

        // Heading for a launch dt seconds from now along the plane with normal h (or along forceDir),
        // and where the target will be relative to us once the ascent (tAsc seconds, downrange radians) is done.
        private static Window Build(CelestialBody b, Orbit o, Vector3d h, double lat, double lon, double dt, double now, double alt, double vOrb, double vRot, double tAsc, double downrange, Vector3d? forceDir = null)
        {
            Vector3d p = SiteAt(b, lat, lon, dt);
            Vector3d u = p.normalized; // site up
            // Local north and east at the launch moment, from small latitude and longitude
            // offsets.
            Vector3d no = (SiteAt(b, lat + 0.01, lon, dt) - p).normalized;
            Vector3d ea = (SiteAt(b, lat, lon + 0.01, dt) - p).normalized;
            // Normal × up points along the target's direction of motion within its plane.
            Vector3d dir = forceDir ?? Vector3d.Cross(h, u).normalized;
            dir = Vector3d.Exclude(u, dir).normalized;
            // The orbital velocity is split into north and east parts and the site's spin speed is
            // taken off the east part, so the heading is the one to fly relative to the ground.
            double vN = Vector3d.Dot(dir, no) * vOrb, vE = Vector3d.Dot(dir, ea) * vOrb - vRot;
            // Compass heading with 0 = north and 90 = east, moved into 0–360.
            double heading = Math.Atan2(vE, vN) * 180d / Math.PI;
            if (heading < 0d) heading += 360d;
            // Our position after the ascent: up rotated downrange along the launch direction.
            Vector3d su = (u * Math.Cos(downrange) + dir * Math.Sin(downrange)).normalized;
            Vector3d ta = (o.getPositionAtUT(now + dt + tAsc) - b.position).normalized;
            Vector3d w = Vector3d.Cross(su, dir).normalized;
            // Signed angle from us to the target about our orbit normal; positive means the target
            // lies ahead in our direction of motion.
            double phase = Math.Atan2(Vector3d.Dot(Vector3d.Cross(su, ta), w), Vector3d.Dot(su, ta)) * 180d / Math.PI;
            return new Window { ut = now + dt, heading = heading, phaseDeg = phase, alt = alt, inPlane = true };
        }

        public override void Start()
        {
            base.Start();
            // Without an explicit target, the vessel's current target is used.
            if (target == null) target = Rendezvous.TargetVessel(V);
            if (target == null || target.mainBody != V.mainBody)
            {
                Fail("Target a ship in orbit around " + V.mainBody.bodyName + " first.");
                return;
            }
            // Starts only from the ground, the water or the launch pad.
            if (!V.LandedOrSplashed && V.situation != Vessel.Situations.PRELAUNCH)
            {
                Fail("Launch to rendezvous starts from the ground. You're already flying: use RENDEZVOUS.");
                return;
            }
            // The longest wait and the lead come from the core's config.
            window = Find(V, target, c.cfg.lrMaxWaitH, c.cfg.lrLead);
            if (window == null)
            {
                Fail("Couldn't find a launch window to " + target.vesselName);
                return;
            }
            st = St.Wait;
            string s = "Launch window in " + U.Time(window.ut - U.Now) + ": heading " + window.heading.ToString("0.0")
                + "°, to " + U.Dist(window.alt) + (window.inPlane ? string.Empty : " (we never pass under its orbit; the plane gets matched in space)");
            Debug.Log("[KAP] launch to rendezvous: " + s + ", target ahead " + window.phaseDeg.ToString("0") + "°");
            status = s;
        }

        public override void Stop()
        {
            base.Stop();
            c.ascent.Stop();
            c.rdv.Stop();
            c.docker.Stop();
            // Clearing the overrides keeps them from carrying into a later ascent started on its
            // own.
            c.ascent.overrideAlt = null;
            c.ascent.overrideHdg = null;
        }

        public override void Tick()
        {
            if (!running) return;
            // Losing the target fails the sequence in any phase but docking, which merges it away.
            if (st != St.Dock && (target == null || target.state == Vessel.State.DEAD)) { Fail("Lost the target"); return; }
            switch (st)
            {
                case St.Wait:
                {
                    double wait = window.ut - U.Now;
                    c.wantThrust = false;
                    // Warp is requested only with more than 90 s left and none running, and ends
                    // 45 s before the window.
                    if (wait > 90d && c.autoWarp && !U.Warping()) { U.WarpTo(window.ut - 45d); }
                    status = "Waiting for the launch window: " + U.Time(Math.Max(wait, 0d)) + "  (heading "
                        + window.heading.ToString("0.0") + "°)";
                    // Warp is stopped and the ascent given the window's altitude and heading
                    // before it starts.
                    if (wait <= 0d)
                    {
                        U.StopWarp();
                        c.ascent.overrideAlt = window.alt;
                        c.ascent.overrideHdg = window.heading;
                        c.ascent.Start();
                        st = St.Ascent;
                    }
                    break;
                }
                case St.Ascent:
                {
                    c.ascent.Tick();
                    status = "Launch: " + c.ascent.status;
                    if (c.ascent.failed) { Fail(c.ascent.status); return; }
                    if (c.ascent.done)
                    {
                        // The overrides are cleared as soon as the ascent ends, before the
                        // rendezvous takes over.
                        c.ascent.overrideAlt = null;
                        c.ascent.overrideHdg = null;
                        c.rdv.target = target;
                        c.rdv.Start();
                        st = St.Rendezvous;
                    }
                    break;
                }
                case St.Rendezvous:
                {
                    c.rdv.Tick();
                    status = "Rendezvous: " + c.rdv.status;
                    if (c.rdv.failed) { Fail(c.rdv.status); return; }
                    if (c.rdv.done)
                    {
                        // Without docking, the sequence ends beside the target.
                        if (!dockAfter) { Finish("Beside " + target.vesselName); return; }
                        // Both the vessel and the flight globals are pointed at the target before
                        // docking starts, and the docker's own target is reset to null.
                        V.targetObject = target;
                        FlightGlobals.fetch.SetVesselTarget(target, false);
                        c.docker.target = null;
                        c.docker.Start();
                        st = St.Dock;
                    }
                    break;
                }
                case St.Dock:
                {
                    c.docker.Tick();
                    status = "Docking: " + c.docker.status;
                    if (c.docker.failed) { Fail(c.docker.status); return; }
                    if (c.docker.done) { Finish("Docked with " + target.vesselName); }
                    break;
                }
            }
        }
    }
}
