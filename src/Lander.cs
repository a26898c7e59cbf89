/*
 * Flies a descent from orbit to touchdown as a state machine that advances once per Tick. Deorbit
 * lowers the periapsis, or DeorbitNode does it when a map target is set. Coast falls and
 * time-warps, Brake kills the speed, and Final holds a descent rate while drifting over a flat
 * spot. Start must run first: it resets every per-run field and picks the first state. Each Tick
 * first handles events that apply in any state (landing, following the pod after separation,
 * jettison before entry, chutes and gear), then runs the current state. StopDrop and
 * NeededThrottle supply the braking physics used to decide when to brake, how hard, and where
 * WarpDown stops warping.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KerbalAutoPilot
{
    public class Lander : Module
    {
        /// <summary>
        /// States normally run in this order. Final can fall back to Brake and Brake to Coast, and
        /// Coast comes first when the periapsis is already low enough.
        /// </summary>
        enum St { Deorbit, DeorbitNode, Coast, Brake, Final }
        St st;
        /// <summary>
        /// hasChutes is fixed in Start. chutesOut is set once DeployChutes finds any usable chute,
        /// after which deployment is not attempted again.
        /// </summary>
        bool chutesOut, hasChutes, jettisoned;
        // The chosen landing plan, if any.
        public LandingSite.Plan plan;
        /// <summary>
        /// planned stops deorbit planning from running again on later ticks, even when no plan came
        /// out; haveSpot does the same for the flat-spot search in Final.
        /// </summary>
        bool planned, haveSpot;
        /// <summary>
        /// finalSince marks when the flat spot was chosen and times how long Final steers toward
        /// it. lastWarpCheck and warpedAt hold WarpDown to one check per 2 s and one warp per 5 s.
        /// </summary>
        double spotLat, spotLon, finalSince, lastWarpCheck, warpedAt;
        /// <summary>
        /// Set only by JettisonServiceModule; while it is non-null, Tick watches for it to end up
        /// on another vessel.
        /// </summary>
        Part capsule;
        /// <summary>
        /// A spot picked on a body other than the current one is ignored.
        /// </summary>
        bool Targeted { get { return c.landSpot && c.landBody == V.mainBody; } }    // a place was picked on the map

        public Lander(Core c) : base(c) { }
        public override void Start()
        {
            base.Start();
            // Maneuver nodes left over from before are removed so node placement starts from an
            // empty flight plan.
            Planner.ClearNodes(V);
            // Every per-run field is reset here so nothing carries over from an earlier run of
            // this instance.
            chutesOut = false; warpedAt = 0; jettisoned = false; capsule = null;
            plan = null; planned = false; haveSpot = false;
            FuelFix.Ensure(V, true);
            // Checked once per run; Coast uses it to decide whether the engines or the chutes will
            // stop the fall.
            hasChutes = c.cfg.useChutes && UsableChutes().Count > 0;
            if (V.LandedOrSplashed) { Finish("Already landed"); return; }
            // With the periapsis already low enough the burn is skipped and the craft just falls.
            st = NeedsDeorbit() ? St.Deorbit : St.Coast;
        }
        // The periapsis may already be low enough: then there is nothing to lower.
        bool NeedsDeorbit()
        {
            var body = V.mainBody;
            // With an atmosphere 70 km deep, a periapsis above 42 km needs lowering; on an airless
            // body any periapsis above sea level does.
            return body.atmosphere ? V.orbit.PeA > body.atmosphereDepth * 0.6 : V.orbit.PeA > 0;
        }
        // Periapsis inside the atmosphere, otherwise below the ground.
        double DeorbitPe()
        {
            var body = V.mainBody;
            // The same 70 km atmosphere gives a goal of 28 km, under the 42 km cutoff, so a
            // finished burn does not call for another. Airless goals sit a tenth of the radius
            // below the surface, an orbit that meets the ground.
            return body.atmosphere ? body.atmosphereDepth * 0.4 : -body.Radius * 0.1;
        }
        // Height above ground; also counts the sea as ground (ocean worlds).
        double Height()
        {
            double h = V.radarAltitude;
            // Taking the smaller value makes the sea surface count whenever it is closer than what
            // radarAltitude reports; the result is never negative.
            if (V.mainBody.ocean) h = System.Math.Min(h, V.altitude);
            return System.Math.Max(h, 0);
        }

        public override void Tick()
        {
            if (!running) return;
            var body = V.mainBody;
            double h = Height();
            // aMax at or below 0 is treated throughout as no braking available.
            double aMax = c.stats.maxAccel, g = c.stats.g;
            Vector3d up = U.Up(V);
            double vs = V.verticalSpeed, spd = V.srfSpeed;

            // Checked first, so any state ends the run once the craft is down and slower than 3
            // m/s.
            if (V.LandedOrSplashed && spd < 3)
            {
                c.Throttle(0);
                // Away from the home world, cut any deployed chutes.
                if (body != FlightGlobals.GetHomeBody()) CutChutes();
                V.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                Finish("Landed on " + body.bodyName + "!");
                return;
            }
            // Once the crew module has separated, carry on with its vessel.
            if (capsule != null && capsule.vessel != V)
            {
                // The tick returns straight after the switch, so state handling resumes on a later
                // tick.
                c.trackPart = capsule; c.SwitchVesselKeepRunning(capsule.vessel); return;
            }
            // Home world: drop the service module just before entry, once the deorbit burn is done.
            if (WillJettison && !jettisoned && st != St.Deorbit && st != St.DeorbitNode && V.altitude < body.atmosphereDepth * 1.5 && V.verticalSpeed < 0 && V.orbit.PeA < body.atmosphereDepth)
            {
                // The check repeats on every tick until warp has stopped. It fires below 1.5 times
                // the atmosphere depth (105 km for a 70 km atmosphere), while falling, with the
                // periapsis inside the air.
                if (U.OnRails()) { U.StopWarp(); return; }            // not while we're time-warping
                // jettisoned is set before the split, so this branch fires only once even when
                // JettisonServiceModule finds nothing to drop.
                jettisoned = true; JettisonServiceModule(); return;
            }
            // Chutes go out below 35% of the atmosphere depth and under 300 m/s, in every state.
            // The use-chutes setting is read here, not hasChutes.
            if (body.atmosphere && c.cfg.useChutes && !chutesOut && V.altitude < body.atmosphereDepth * 0.35 && spd < 300)
                DeployChutes();

            // Gear down near the ground or once braking.
            if (c.cfg.deployGear && (h < 3000 || st == St.Brake || st == St.Final))
                V.ActionGroups.SetGroup(KSPActionGroup.Gear, true);

            switch (st)
            {
                case St.Deorbit: {
                    // The nose points against the orbital velocity, which lowers the far side of
                    // the orbit.
                    c.Steer((-V.obt_velocity).normalized);
                    double pe = DeorbitPe();
                    // A chosen target: plan the deorbit toward it.
                    if (Targeted && !planned && (aMax > 0 || body.atmosphere))
                    {
                        // planned is set first so a failed plan is not retried every tick. The
                        // acceleration floor of 0.1 lets a craft with no thrust yet still be
                        // planned for when there is air.
                        planned = true;
                        plan = LandingSite.ChooseFor(V, c.landLat, c.landLon, pe, System.Math.Max(aMax, 0.1), c.cfg.brakeMargin, StopTarget(0), c.cfg.landMaxPlane, c.cfg.landAirLead);
                        // A null plan ends the run with the reason shown.
                        if (plan == null)
                        { Fail("Can't line up with " + c.landName + " from this orbit" +
                               ": it's more than " + c.cfg.landMaxPlane.ToString("0") + "° off the track. Change plane first, or allow a bigger plane change."); return; }
                        {
                            string note = "Aiming for " + c.landName + ": start down in " + U.Time(plan.deorbitUT - U.Now) +
                                          ", plane change " + plan.planeDeg.ToString("0.0") + "°, along-track error ≈" + plan.missKm.ToString("0.0") + " km";
                            Debug.Log("[KAP] " + note);
                            if (c.mission.running) c.mission.Note(note);
                        }
                        // With the node placed, the executor flies the burn and the rest of this
                        // branch is skipped.
                        if (PlaceDeorbitNode(pe)) { c.exec.Start(); st = St.DeorbitNode; break; }
                    }
                    // Otherwise pick a landing site ourselves.
                    if (!Targeted && (!body.atmosphere || body != FlightGlobals.GetHomeBody()) && c.cfg.landPickSite && !planned && aMax > 0)
                    {
                        // Self-picking runs only with no target set, an airless body or one other
                        // than the home world, and thrust available. On the home world with air,
                        // no plan is made and the burn starts at once.
                        planned = true;
                        plan = LandingSite.Choose(V, pe, aMax, c.cfg.brakeMargin, StopTarget(0), c.cfg.landMinSun, c.cfg.landMaxSlope, c.cfg.landAirLead);
                        // A null plan leaves the burn to start immediately below; plan.ok only
                        // changes the wording of the note.
                        if (plan != null)
                        {
                            string note = (plan.ok ? "Landing " : "Best landing I can find: ") + plan.Describe() +
                                          ", start down in " + U.Time(plan.deorbitUT - U.Now);
                            Debug.Log("[KAP] " + note);
                            if (c.mission.running) c.mission.Note(note);
                        }
                    }
                    // With a plan, wait (warping) until the burn is due, then take it.
                    if (plan != null)
                    {
                        // Starting half the burn time early centres the burn on the planned time:
                        // for a 60 s burn the throttle opens 30 s before deorbitUT.
                        double burnDv = DeorbitDv(pe), startUT = plan.deorbitUT - c.stats.BurnTime(burnDv) * 0.5;
                        if (U.Now < startUT)
                        {
                            c.Throttle(0);
                            // ready means pointed within 5° and nearly still.
                            bool ready = c.att.errorDeg < 5 && c.att.rateMag < 0.05;
                            // More than 40 s out, warp is requested to 30 s before the start; it
                            // is allowed before settling only while more than 180 s remain. Inside
                            // 40 s the coast warp is ended.
                            if (startUT - U.Now > 40) c.IdleWarp(startUT - 30, ready || startUT - U.Now > 180);
                            else c.EndCoastWarp();
                            status = "Waiting to start down: " + U.Time(startUT - U.Now) + " (" + plan.Describe() + ")";
                            break;
                        }
                    }
                    // Thrust only while pointed within 5°: full throttle until the periapsis is
                    // within 5 km of the goal, then a quarter for a fine finish.
                    bool can = c.att.errorDeg < 5;
                    c.Throttle(can ? (V.orbit.PeA - pe > 5000 ? 1 : 0.25f) : 0);
                    c.wantThrust = can;
                    status = "Deorbit burn: Pe " + U.Dist(V.orbit.PeA) + " → " + U.Dist(pe);
                    // Reaching the goal periapsis hands over to Coast.
                    if (V.orbit.PeA <= pe) { c.Throttle(0); st = St.Coast; }
                    break;
                }
                case St.DeorbitNode: {
                    c.exec.Tick();
                    status = "Deorbit toward " + c.landName + ": " + c.exec.status;
                    // An executor failure ends the whole run, with its status as the reason.
                    if (c.exec.failed) { Fail(c.exec.status); return; }
                    if (c.exec.done) { c.Throttle(0); st = St.Coast; }
                    break;
                }
                case St.Coast: {
                    // Surface retrograde while moving, else straight up.
                    c.Steer(spd > 1 ? -V.srf_velocity.normalized : up);
                    c.Throttle(0);
                    // Wake the engines for the brake unless chutes will do the stopping.
                    if (aMax <= 0 && c.stats.enginesLater && (!body.atmosphere || !hasChutes)) c.wantEngine = true;
                    // How much throttle the brake will need right now.
                    double need = NeededThrottle(h, vs, spd, aMax, g);
                    // manual is false only in thick air with chutes above 1000 m. In that case the
                    // engine brake is never triggered, and the chutes do the slowing down to that
                    // height.
                    bool thin = U.ThinAir(body), manual = !(body.atmosphere && !thin && hasChutes && h > 1000);
                    if (!body.atmosphere || thin)
                    {
                        // In vacuum or thin air, brake once the stop would come down to the target height.
                        if (aMax > 0)
                        {
                            // This gives the height left after a stop made with thrust reduced by
                            // the brake margin. need becomes all-or-nothing: 1 once that leftover
                            // falls under StopTarget.
                            double drop = h - (StopDrop(V, aMax / c.cfg.brakeMargin, g));
                            need = drop < StopTarget(h) ? 1 : 0;
                        }
                    }
                    // Example: falling 50 m/s at 270 m with g 1.63, total speed 100 m/s and aMax
                    // 20 gives need ≈ 0.66. With a brake margin of 1.3 that is 0.86, enough to
                    // start braking.
                    bool timeToBrake = aMax > 0 && need * c.cfg.brakeMargin > 0.85 && manual;
                    if (timeToBrake) { c.EndCoastWarp(); U.StopWarp(); st = St.Brake; }
                    else if (aMax > 0 && h < 200 && (-vs) > 2) {          // close with little time
                        c.EndCoastWarp(); U.StopWarp(); st = St.Final;
                    }
                    else
                    {
                        // rate is at least 1 m/s, so the division below stays finite when rising
                        // or hovering.
                        double rate = System.Math.Max(-vs, 1);
                        // Without air, coast warp aims 60% of the way down the spare height.
                        // Example: at 10,000 m, a stop that falls 6,000 m and a StopTarget of 260
                        // m (finalAlt 100) leave 3,740 m spare. The target is then 7,756 m, which
                        // at 100 m/s down is about 22 s of warp.
                        double target = (!body.atmosphere || thin) && aMax > 0 ? h - (h - (StopDrop(V, aMax / c.cfg.brakeMargin, g)) - StopTarget(h)) * 0.6
                                                              // With air: coast down toward the final altitude + 500 m, at least 1500 m.
                                                              : body.atmosphere ? System.Math.Max(1500, c.cfg.finalAlt + 500) : h;
                        double secs = (h - target) / rate;
                        bool dragFall = body.atmosphere && V.altitude < body.atmosphereDepth;
                        // Coast warp is used only inside the atmosphere, or off rails within 75 s
                        // of the target. It also needs more than 8 s to go and the nose within
                        // 20°; otherwise it is ended.
                        if (dragFall || (!U.OnRails() && secs < 75))
                        { if (secs > 8 && c.att.errorDeg < 20) c.CoastWarp(secs); else c.EndCoastWarp(); }
                        status = body.atmosphere
                            ? "Descending (" + U.Dist(V.altitude) + ", " + spd.ToString("0") + " m/s)" + (chutesOut ? " — chutes out" : "")
                            : "Falling — braking burn in " + (need > 0 ? "≈" + U.Dist(h * (1 - need)) : "...");
                        // Longer rails warp is left to WarpDown, which returns early while any
                        // warp is on.
                        WarpDown();
                    }
                    break;
                }
                case St.Brake: {
                    // Over a chosen spot, lean the brake toward it.
                    Vector3d brakeDir = spd > 5 ? -V.srf_velocity.normalized : up;
                    string spotNote = "";
                    if (Targeted && (!body.atmosphere || U.ThinAir(body)) && spd > 5 && aMax > 0)
                    {
                        // Aim at the spot minus the ground covered while the horizontal speed is braked away.
                        var spot = body.GetWorldSurfacePosition(c.landLat, c.landLon, LandingSite.Terrain(body, c.landLat, c.landLon));
                        Vector3d vh = Vector3d.Exclude(up, V.srf_velocity);
                        // brakeDist is the ground covered while the horizontal speed is braked away. At
                        // 100 m/s with aMax 10 it is 10,000 / 16 = 625 m, so the aim point is led
                        // back by that much.
                        double brakeDist = vh.sqrMagnitude / (2 * aMax * 0.8);                        // the 0.8: count on ~80% of thrust
                        Vector3d aim = Vector3d.Exclude(up, spot - V.CoMD) - (vh.magnitude > 0.1 ? vh.normalized * brakeDist : Vector3d.zero);
                        // The lean grows with the miss: 1,000 m off with brakeDist 625 gives 1000 /
                        // 3625 ≈ 0.28, under the 0.35 limit.
                        double gain = U.Clamp(aim.magnitude / (5 * brakeDist + 500), 0, 0.35);
                        // The lean is applied only when more than 1 m off, and the sum is
                        // renormalised so it stays a direction.
                        if (aim.magnitude > 1) brakeDir = (brakeDir + aim.normalized * gain).normalized;
                        spotNote = ", " + U.Dist(aim.magnitude) + " off the spot";
                    }
                    c.Steer(brakeDir);
                    // In thick air this margin-scaled need sets the throttle directly; the branch
                    // below replaces it where air is thin or absent.
                    double th = NeededThrottle(h, vs, spd, aMax, g) * c.cfg.brakeMargin;   // margin so the burn actually stops us
                    if (!body.atmosphere || U.ThinAir(body))
                    {
                        // Throttle by how far the full-thrust stop falls short of the target height.
                        if (aMax > 0)
                        {
                            // Full aMax is used here, while Coast triggered the brake with aMax
                            // divided by the margin, so braking begins with thrust to spare.
                            double drop = h - StopDrop(V, aMax, g), target = StopTarget(h), margin = System.Math.Max(60, h * 0.15);
                            // The throttle ramps from 0, when the leftover height exceeds target
                            // plus margin, to 1 as it nears the target. Example: at h 2,000 m the
                            // margin is 300 and the target 100 (finalAlt 100), so a leftover of
                            // 250 m gives (400 - 250) / 300 = 0.5.
                            th = U.Clamp((target + margin - drop) / margin, 0, 1);
                        }
                    }
                    if (vs > 0 && h > 50) th = 0;                // climbing: no brake until the arc falls back
                    if (c.att.errorDeg > 30) th *= 0.2;         // nowhere near the direction yet
                    c.Throttle(th);
                    c.wantThrust = true;
                    status = "Braking: " + spd.ToString("0") + " m/s, " + U.Dist(h) + " up" + spotNote;
                    // Final takes over below finalAlt or under 10 m/s. Final returns here only
                    // above 1.7 times finalAlt and over 25 m/s, which keeps the two states from
                    // flipping back and forth.
                    if (h < c.cfg.finalAlt || spd < 10) st = St.Final;
                    if (aMax <= 0 && !c.stats.enginesLater) st = St.Coast;  // lost the thrust: back to falling
                    c.EndCoastWarp();
                    break;
                }
                case St.Final: {
                    // Target descent rate, slower near the ground.
                    double vv = -U.Clamp(h * 0.12, c.cfg.touchdownSpeed, 10);
                    Vector3d vh = Vector3d.Exclude(up, V.srf_velocity);
                    Vector3d push = Vector3d.zero;
                    string spotNote = "";
                    // Pick the flattest spot nearby once, then steer over it for a while.
                    if ((!body.atmosphere || U.ThinAir(body)) && (c.cfg.landPickSite || Targeted))
                    {
                        if (!haveSpot)
                        {
                            // The steering clock starts when the spot is chosen, once per run.
                            haveSpot = true; finalSince = U.Now;
                            double lat = V.latitude, lon = V.longitude, radius = c.cfg.landDivert;
                            // close to the chosen spot: search around it, in a small radius
                            if (Targeted)
                            {
                                var spot = body.GetWorldSurfacePosition(c.landLat, c.landLon, LandingSite.Terrain(body, c.landLat, c.landLon));
                                double dh = Vector3d.Exclude(up, spot - V.CoMD).magnitude;
                                // Within max(3000 m, 4 × landDivert) of the picked site, the
                                // search is centred on the site with a radius of at most 100 m, so
                                // the craft lands near the site rather than near itself.
                                if (dh < System.Math.Max(3000, c.cfg.landDivert * 4)) { lat = c.landLat; lon = c.landLon; radius = System.Math.Min(c.cfg.landDivert, 100); }
                            }
                            // FlatSpot writes the chosen coordinates into spotLat and spotLon; the
                            // slope it returns is only logged.
                            double slope = LandingSite.FlatSpot(body, lat, lon, radius, out spotLat, out spotLon);
                            Debug.Log("[KAP] landing: flattest spot nearby has slope " + slope.ToString("0.0") + "°");
                        }
                        var target = body.GetWorldSurfacePosition(spotLat, spotLon, LandingSite.Terrain(body, spotLat, spotLon));
                        Vector3d off = Vector3d.Exclude(up, target - V.CoMD);
                        double dist = off.magnitude;
                        bool close = U.Now - finalSince > (Targeted ? 150 : 90);       // 2.5 min for a picked spot, 1.5 otherwise; then just land
                        if (dist > 2 && !close)
                        {
                            // Example: 40 m off gives 6 m/s, the most allowed without a target;
                            // with a target, up to 15 m/s from 100 m away.
                            double gain = System.Math.Min(dist * 0.15, Targeted ? 15 : 6);           // horizontal m/s toward the spot
                            push = off / dist * gain;
                            if (dist > 15) vv = System.Math.Max(vv, h > 30 ? -3 : -0.5);             // sink slower while we're still wide
                            spotNote = ", " + dist.ToString("0") + " m to the flat spot";
                        }
                    }
                    // Hold gravity, close in on the target descent rate, cancel horizontal slip toward the push.
                    Vector3d want = up * g + up * (vv - vs) * 1.5 - (vh - push) * 0.8;
                    // want is an acceleration made of gravity, 1.5 per second of vertical-rate
                    // error, and 0.8 per second of horizontal slip relative to the push. Example:
                    // g 1.63, vv -2 and vs -5 give 1.63 + 4.5 = 6.13 m/s² upward.
                    double tilt = Vector3d.Angle(want, up), maxTilt = c.cfg.maxTilt;
                    // Beyond maxTilt the direction is turned away from up by exactly maxTilt, in
                    // radians for RotateTowards.
                    Vector3d dir = tilt > maxTilt
                        ? (Vector3d)Vector3.RotateTowards((Vector3)up, (Vector3)want.normalized, (float)(maxTilt * System.Math.PI / 180), 0)
                        : want.normalized;
                    c.Steer(dir, 20);                                           // let it lean far for the horizontal push
                    // The throttle is the part of want along the chosen direction per unit of
                    // aMax, so a clipped tilt still delivers its vertical share.
                    double th = aMax > 0 ? Vector3d.Dot(want, dir) / aMax : 0;
                    // More than 20° off the wanted direction, only 30% of that throttle is given.
                    if (c.att.errorDeg > 20) th *= 0.3;
                    c.Throttle(U.Clamp(th, 0, 1));
                    c.wantThrust = true;
                    status = "Touchdown: " + (-vs).ToString("0.0") + " m/s down, " + U.Dist(h) + spotNote;
                    if (h > c.cfg.finalAlt * 1.7 && spd > 25) st = St.Brake;   // high and fast again: back to braking
                    break;
                }
            }
        }
        // Deorbit node toward the chosen site: try both signs of the normal component, keep the one whose new orbit plane passes closest to the site.
        bool PlaceDeorbitNode(double pe)
        {
            var body = V.mainBody; Orbit o = V.orbit;
            // Everything is evaluated at plan.deorbitUT: rA is the radius and v0 the speed there.
            double t = plan.deorbitUT;
            double rA = (o.getPositionAtUT(t) - body.position).magnitude;
            double v0 = o.getOrbitalVelocityAtUT(t).magnitude;
            double rP = body.Radius + pe, mu = body.gravParameter;
            // vTarget is the speed at rA on an ellipse with periapsis rP, from vis-viva with rA as
            // the apoapsis. If rP is not below rA, the speed is left unchanged.
            double vTarget = rP < rA ? System.Math.Sqrt(2 * mu * rP / (rA * (rA + rP))) : v0;
            double plane = plan.planeDeg * System.Math.PI / 180;
            // The new velocity is split by the plan's plane angle. Example: vTarget 500 m/s at 10°
            // with v0 550 gives pro ≈ -57.6 and nrm ≈ 86.8 m/s.
            double pro = vTarget * System.Math.Cos(plane) - v0, nrm = vTarget * System.Math.Sin(plane);
            Planner.ClearNodes(V);
            // Where the site will be at landing time.
            double spinRate = body.rotates && body.rotationPeriod > 0 ? 360.0 / body.rotationPeriod : 0;       // deg/s of spin
            // The site's longitude is moved ahead by the body's spin until landUT: a 21,600 s day
            // turns 1/60° per second, or 10° over 600 s.
            Vector3d goalDir = (body.GetWorldSurfacePosition(c.landLat, c.landLon + spinRate * (plan.landUT - U.Now), 0) - body.position).normalized;
            double bestCross = double.MaxValue; double bestSign = 1;
            // Each sign gets a trial node. The orbit after it is sampled 1 s apart at t + 30, and
            // the cross product of the two positions gives the new plane's normal.
            foreach (double sgn in new[] { 1.0, -1.0 })
            {
                ManeuverNode tn = Planner.AddNode(V, t, new Vector3d(0, nrm * sgn, pro));
                V.patchedConicSolver.UpdateFlightPlan();
                if (tn.nextPatch != null)
                {
                    Vector3d p0 = tn.nextPatch.getPositionAtUT(t + 30) - body.position;
                    Vector3d p1 = tn.nextPatch.getPositionAtUT(t + 31) - body.position;
                    double cross = System.Math.Abs(Vector3d.Dot(goalDir, Vector3d.Cross(p0, p1).normalized)); // how far the site is out of the new plane
                    // A sign whose node yields no next patch is never chosen; if neither yields
                    // one, the sign stays +1.
                    if (cross < bestCross) { bestCross = cross; bestSign = sgn; }
                }
                // Trial nodes are removed before the next try so only one exists at a time.
                Planner.ClearNodes(V);
            }
            Planner.AddNode(V, t, new Vector3d(0, nrm * bestSign, pro));
            V.patchedConicSolver.UpdateFlightPlan();
            return true;
        }
        // Retrograde dv here that lowers the far side of the orbit to pe.
        double DeorbitDv(double pe)
        {
            var body = V.mainBody;
            double r = V.orbit.radius, rT = body.Radius + pe, mu = body.gravParameter;
            // Computed for the current radius; a goal radius at or above it needs no burn.
            if (rT >= r) return 0;
            double vT = System.Math.Sqrt(2 * mu * rT / (r * (r + rT)));       // speed on the target elliptic orbit at radius r
            return System.Math.Max(0, V.orbit.orbitalSpeed - vT);             // slowing down
        }
        // Height above ground the brake should bring us to rest at.
        double StopTarget(double h) { return c.cfg.finalAlt * 0.6 + h * 0.02; }
        // How far the vessel falls, braking at full thrust aT against its surface velocity, before coming to rest.
        static double StopDrop(Vessel v, double aT, double g)
        {
            Vector3d up = U.Up(v);
            double vs = Vector3d.Dot(v.srf_velocity, up);
            double vh = Vector3d.Exclude(up, v.srf_velocity).magnitude;
            // rOrb is used to take the centrifugal lift of horizontal speed away from gravity.
            double rOrb = v.mainBody.Radius + v.altitude;
            // Infinity means the stop never comes within reach of any height.
            if (aT <= 0) return double.PositiveInfinity;                        // no brake possible
            double ver = 0, mx = 0;
            // At most 2000 steps; a longer stop returns the lowest point reached so far.
            for (int i = 0; i < 2000; i++)
            {
                double spd = System.Math.Sqrt(vh * vh + vs * vs);
                // Below 3 m/s the remaining drop is ignored.
                if (spd < 3) break;
                // Small steps near rest.
                double dt = U.Clamp(spd / aT / 60, 0.05, 1);
                double gv = g - vh * vh / rOrb;
                // Thrust points against the velocity, split between horizontal and vertical by
                // each one's share of the speed.
                double ax = -aT * vh / spd, az = -aT * vs / spd - gv;
                // Horizontal speed never goes below 0.
                vh = System.Math.Max(0, vh + ax * dt); vs += az * dt;
                ver += vs * dt;
                // mx keeps the lowest point, since the path can rise again once the horizontal
                // speed is gone.
                if (ver < mx) mx = ver;
                // Rising with the horizontal speed nearly gone means the lowest point has passed.
                if (vs > 0 && vh < 1) break;
            }
            return -mx;
        }
        // Thrust fraction that soft-lands: the deceleration needed to kill the vertical speed
        // before the ground, plus gravity, spread over the share of speed that is vertical.
        static double NeededThrottle(double h, double vs, double spd, double aMax, double g)
        {
            if (aMax <= 0) return 0;
            double down = -vs;
            if (down <= 0) return 0;                   // not falling
            // decel is the deceleration that stops the downward speed over the height above a 20 m
            // cushion, plus gravity. The height term is kept at least 1 m.
            double decel = down * down / (2 * System.Math.Max(h - 20, 1)) + g;
            // vShare is the vertical share of the speed, at least 0.15, so a mostly horizontal path
            // does not divide by almost nothing.
            double vShare = System.Math.Max(down / System.Math.Max(spd, 0.1), 0.15);
            // The result is not capped at 1.
            return decel / (vShare * aMax);
        }
        // While high up, time-warp in steps that stop before the atmosphere or the brake window.
        void WarpDown()
        {
            // Skips when auto warp is off, a warp is already on, a warp started under 5 s ago, or
            // the last check was under 2 s ago.
            if (!c.autoWarp || U.Warping() || U.Now - warpedAt < 5 || U.Now - lastWarpCheck < 2) return;
            lastWarpCheck = U.Now;
            var body = V.mainBody; var o = V.orbit;
            double R = body.Radius;
            double exo = 0;
            if (body.atmosphere)
            {
                // Before the service module is dropped, the warp stops at 1.5 times the atmosphere
                // depth, where Tick's jettison check fires; otherwise it stops at the atmosphere's
                // edge.
                exo = WillJettison && !jettisoned ? body.atmosphereDepth * 1.5 : body.atmosphereDepth;   // step until the module split
                // Within 1000 m above that line there is nothing left to warp over.
                if (V.altitude <= exo + 1000) return;
            }
            // Thrust is reduced by the brake margin, as in Coast's brake test.
            double aVac = c.stats.maxAccel / c.cfg.brakeMargin;                                      // full-throttle accel we can brake with later
            if (!body.atmosphere)
            {
                // vacuum: stop warping some time before the brake has to start
                if (aVac <= 0) return;                 // no engines = no brake
                // Looks ahead to the periapsis, but never more than an hour; when timeToPe is not
                // positive, the full hour is searched.
                double limit = U.Now + System.Math.Min(o.timeToPe > 0 ? o.timeToPe : 3600, 3600);
                double stopAt = double.NaN;
                // Samples every 5 s. The velocity at each sample comes from the position 1 s
                // later, split into radial and horizontal parts.
                for (double t = U.Now + 5; t < limit; t += 5)
                {
                    Vector3d p = o.getPositionAtUT(t) - body.position;
                    Vector3d p2 = o.getPositionAtUT(t + 1) - body.position;
                    Vector3d dd = p2 - p; double rr = p.magnitude; Vector3d dir = p / rr;
                    double dRad = Vector3d.Dot(dd, dir), dHor = Vector3d.Exclude(dir, dd).magnitude;
                    double lat = body.GetLatitude(body.position + p, false), lon = body.GetLongitude(body.position + p, false);
                    // The sea surface counts as ground here, as in Height.
                    double h = rr - R - System.Math.Max(LandingSite.Terrain(body, lat, lon), 0);              // up from the ground, never below
                    double drop = h - LandingSite.StopDrop2D(dHor, dRad, aVac, body.gravParameter / (rr * rr), rr);
                    // The first sample whose predicted stop comes within 3000 m of StopTarget sets
                    // the stop time.
                    if (drop < StopTarget(h) + 3000) { stopAt = t; break; }
                }
                // With no such sample, or one under 45 s away, no warp is started.
                if (double.IsNaN(stopAt) || stopAt - U.Now < 45) return;
                U.WarpTo(stopAt - 30); warpedAt = U.Now; return;
            }
            // In air the warp ends 10 s before the orbit crosses the chosen altitude, and is
            // skipped when that is closer than 15 s.
            double tAlt = o.GetNextTimeOfRadius(U.Now, R + exo);
            if (double.IsNaN(tAlt) || tAlt <= U.Now + 15) return;
            U.WarpTo(tAlt - 10); warpedAt = U.Now;
        }
        // Drop the engines and tanks below the crew pod, and follow the pod from then on.
        void JettisonServiceModule()
        {
            // Without a main pod nothing is split off; jettisoned is already true, so this is not
            // tried again.
            var pod = Stack.MainPod(V);
            if (pod == null) return;
            List<ModuleEngines> near, far; Part decoupler;
            // Needs a decoupler part and at least one engine in far; those engines are shut down
            // before the split.
            Stack.SplitEngines(pod, out near, out far, out decoupler);
            if (decoupler == null || far.Count == 0) return;
            foreach (var e in far) if (e.EngineIgnited) e.Shutdown();   // engines off before separating
            // Track the module that keeps the seats.
            capsule = pod; c.trackPart = pod;
            Stack.Decouple(decoupler);
            status = "Service module jettisoned";
        }
        /// <summary>
        /// True only on the home world when it has air and the jettison setting is on.
        /// </summary>
        bool WillJettison { get { return V.mainBody.atmosphere && c.cfg.jettisonBeforeEntry && V.mainBody == FlightGlobals.GetHomeBody(); } }

        // Parachutes we may fire: all of them at the home world, elsewhere those not on the main pod's own side.
        List<ModuleParachute> UsableChutes()
        {
            var all = V.FindPartModulesImplementing<ModuleParachute>();
            // At the home world every chute counts.
            if (V.mainBody == FlightGlobals.GetHomeBody()) return all;
            var pod = Stack.MainPod(V);
            if (pod == null) return all;
            // Chutes on the parts in the set that Stack.Side returns for the pod are left out.
            var podSide = Stack.Side(pod, true); 
            var keep = new List<ModuleParachute>();
            foreach (var ch in all) if (!podSide.Contains(ch.part)) keep.Add(ch);
            if (keep.Count > 0) return keep;
            // With no chute left, the result is an empty list when a mission is running with
            // landReturn set, and every chute otherwise.
            bool saveForReturn = c.mission.running && c.cfg.landReturn;
            return saveForReturn ? keep : all;
        }
        // Cut deployed chutes.
        void CutChutes()
        {
            foreach (var ch in V.FindPartModulesImplementing<ModuleParachute>())
                if (ch.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED
                    || ch.deploymentState == ModuleParachute.deploymentStates.DEPLOYED)
                    ch.CutParachute();
        }
        // Deploy the ship's own usable chutes.
        void DeployChutes()
        {
            var cs = UsableChutes();
            for (int i = 0; i < cs.Count; i++) { var ch = cs[i]; if (ch.deploymentState == ModuleParachute.deploymentStates.STOWED) ch.Deploy(); }
            // chutesOut becomes true whenever any usable chute exists, even if all were already
            // deployed, so Tick stops calling this. With none it stays false and the call repeats
            // on each tick.
            chutesOut = cs.Count > 0;
        }
    }
}
