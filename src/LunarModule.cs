// The lander mission: crew moves into the lander, it undocks and lands,
// waits on the surface, lifts off in a launch window, meets the orbiter,
// docks, hands the crew back and is cast off again.
using System;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;

namespace KerbalAutoPilot
{
    /// <summary>
    /// A state machine advanced once per Tick. Each state waits for until to pass, ticks c.lander,
    /// c.ascent, c.rdv or c.docker and reads their done and failed flags, or performs one action
    /// and moves on.
    /// </summary>
    public class LunarModule : Module
    {
        /// <summary>
        /// The states only move forward, in the order declared here. Any failure leaves through
        /// Fail.
        /// </summary>
        enum St
        {
            Prepare, Undock, Separate, Land, Surface, LaunchWait,
            Liftoff, Ascent, Rendezvous, Dock, CrewBack, Jettison, BackOff, Done
        }
        St st;
        /// <summary>
        /// A deadline compared against U.Now by the waiting states.
        /// </summary>
        double until;

        /// <summary>
        /// Found once in Start and kept through undocking and redocking. Each part's vessel is
        /// re-read whenever the code needs to know which vessel it is on now.
        /// </summary>
        Part orbiterPod, landerPod;
        ModuleDockingNode orbiterPort, landerPort;

        /// <summary>
        /// Captured just before the undock and just before the cast-off, then held while those
        /// waits run.
        /// </summary>
        Vector3d holdDir;

        public string step = string.Empty;

        public LunarModule(Core c) : base(c) { }

        /// <summary>
        /// Follows the pod rather than a stored vessel, so it stays correct after the split and
        /// after redocking.
        /// </summary>
        Vessel Orbiter { get { return orbiterPod != null ? orbiterPod.vessel : null; } }

        public override void Start()
        {
            base.Start();

            // The checks run in order: the pod, the docked pair, the lander pod, then the orbit.
            // Every failure returns before st is set.
            orbiterPod = Stack.MainPod(V);
            if (orbiterPod == null) { Fail("No command part found."); return; }

            // Only accept a pair of ports that's actually connected.
            if (!Stack.FindDockedPair(V, orbiterPod, out orbiterPort, out landerPort))
            { Fail("The lander isn't docked to the orbiter."); return; }

            landerPod = Stack.PodBeyond(landerPort);
            if (landerPod == null) { Fail("The lander has no cockpit or probe core."); return; }

            if (V.LandedOrSplashed || V.orbit.PeA < 0) { Fail("Get into a stable orbit first."); return; }

            Planner.ClearNodes(V);
            c.trackPart = orbiterPod;       // see Core.trackPart — Switch() overrides it
            st = St.Prepare;
        }

        public override void Stop()
        {
            base.Stop();
            // Stops every helper whichever state is active, so stopping mid-ascent also halts the
            // lander, rendezvous, docking and exec helpers.
            c.lander.Stop();
            c.ascent.Stop();
            c.rdv.Stop();
            c.docker.Stop();
            c.exec.Stop();
        }

        // Follow whichever vessel now carries the given part.
        void Switch(Part p)
        {
            c.trackPart = p;
            // Switches only when the part is on another vessel. Callers break after Switch and
            // re-check on a later tick.
            if (p.vessel != V) c.SwitchVesselKeepRunning(p.vessel);
        }

        public override void Tick()
        {
            if (!running) return;

            switch (st)
            {
                case St.Prepare:
                    // ---- crew across -----------------------------------
                    int want = Math.Min(c.cfg.lmCrew, landerPod.CrewCapacity);
                    int have = landerPod.protoModuleCrew.Count;

                    // Take only what this mission needs, and never the last
                    // kerbal in the orbiter.
                    int orbiterCrew = orbiterPod.protoModuleCrew.Count;
                    int take = Math.Max(0, want - have);
                    // When the orbiter holds one kerbal or none, cap is 0 and nobody moves.
                    int cap = Math.Max(0, orbiterCrew - 1);

                    List<string> who;
                    int moved = Stack.MoveCrew(V, orbiterPod, landerPod, Math.Min(take, cap), out who);

                    ModuleCommand lc = landerPod.FindModuleImplementing<ModuleCommand>();
                    // A lander whose command module has a minimumCrew of 0 may fly empty. Only a
                    // crew-requiring lander that is still empty fails.
                    if (landerPod.protoModuleCrew.Count == 0 && lc != null && lc.minimumCrew > 0)
                    { Fail("The lander needs crew but nobody can move across."); return; }

                    // Say who actually moved and who stayed.
                    string stayer = orbiterPod.protoModuleCrew.Count > 0 ?
                        orbiterPod.protoModuleCrew[0].name : "nobody";
                    step = moved > 0 ?
                        string.Join(" and ", who.ToArray()) + " moved into the lander; " + stayer + " stays in the orbiter" :
                        "Lander crew ready (" + landerPod.protoModuleCrew.Count + " aboard)";
                    if (landerPod.protoModuleCrew.Count < want)
                        step += ". Only " + landerPod.protoModuleCrew.Count + " of " + want + " crew available";
                    status = step;

                    if (c.mission.running) c.mission.Note(step);

                    holdDir = V.ReferenceTransform.up;
                    until = U.Now + 3;
                    st = St.Undock;
                    break;

                case St.Undock:
                    // Hold attitude for a moment, then undock the lander.
                    c.Steer(holdDir);
                    step = status = "Undocking the lander";
                    // Steering runs on every tick of the wait, before the time check.
                    if (U.Now < until) break;
                    landerPort.Undock();
                    until = U.Now + 1.5;
                    st = St.Separate;
                    break;

                case St.Separate:
                    // Follow the lander once the two have come apart.
                    if (U.Now < until) break;

                    // Checked 1.5 s after Undock. If both pods still share a vessel, the undock
                    // did nothing.
                    if (landerPod.vessel == orbiterPod.vessel)
                    { Fail("Undocking didn't work."); return; }

                    if (V != landerPod.vessel)
                    {
                        Switch(landerPod);
                        break;
                    }
                    c.trackPart = landerPod;

                    // Translate away from the orbiter before lighting the engines.
                    double sep = (V.CoMD - Orbiter.CoMD).magnitude;
                    Vector3d away = (V.CoMD - Orbiter.CoMD).normalized;

                    // The vector passed is our velocity relative to the orbiter minus tdeSepSpeed
                    // along the away direction. It is zero once we drift straight away at that
                    // speed.
                    c.Translate(V.obt_velocity - Orbiter.obt_velocity - away * c.cfg.tdeSepSpeed);
                    c.Steer(V.ReferenceTransform.up);

                    step = status = "Lander moving clear: " + U.Dist(sep);

                    // The threshold is 25 metres between the centres of mass.
                    if (sep > 25)
                    {
                        // Prefer the descent cluster beyond the lander's
                        // decoupler; fall back to the lander's own engines.
                        List<ModuleEngines> mine, theirs; Part dec;
                        Stack.SplitEngines(landerPod, out mine, out theirs, out dec);
                        // theirs holds the engines beyond the first engine-bearing decoupler. If
                        // there are none, the lander's own engines fly the descent.
                        List<ModuleEngines> ours = theirs.Count > 0 ? theirs : mine;

                        // Only engines that aren't already running are activated.
                        foreach (ModuleEngines e in ours) if (!e.EngineIgnited) e.Activate();

                        // Keep automatic staging off while the lander flies.
                        c.stagingLockedAt = int.MaxValue;
                        V.SetReferenceTransform(landerPod, true);
                        c.lander.Start();
                        st = St.Land;
                    }
                    break;

                case St.Land:
                    c.lander.Tick();
                    step = status = "Lander: " + c.lander.status;
                    if (c.lander.failed) { Fail(c.lander.status); return; }
                    // The surface stay is counted from the tick the lander reports done.
                    if (c.lander.done) { until = U.Now + c.cfg.surfaceStay; st = St.Surface; }
                    break;

                case St.Surface:
                    // Engines off while the surface stay runs out.
                    c.Throttle(0);
                    // Clamped at 0 so the countdown never shows a negative value on the tick that
                    // overshoots.
                    step = status = "On the surface. Lifting off in " + Math.Max(0, until - U.Now).ToString("0") + " s";
                    if (U.Now >= until) st = St.LaunchWait;
                    break;

                case St.LaunchWait:
                    Vessel o = Orbiter;
                    if (o == null) { Fail("Lost track of the orbiter."); return; }

                    // Where we are vs the orbiter, measured in its orbit plane.
                    double lead = LeadAngle(o);
                    double wantLead = WantedLead(o);
                    // behind is how far the lead exceeds the wanted lead, with the radian value
                    // passed through U.WrapPi and converted back to degrees.
                    double behind = U.WrapPi((lead - wantLead) * Math.PI / 180) * 180 / Math.PI;
                    step = status = "Waiting for launch window: orbiter " + lead.ToString("0") +
                        "° ahead, want " + wantLead.ToString("0") + "°";

                    // Launch once the angle is within the window just past the wanted lead.
                    if (behind >= 0 && behind < 8) { U.StopWarp(); st = St.Liftoff; break; }

                    // Drop out a step or two early and let the tick loop squeeze
                    // into the window rather than coasting through it.
                    double rel = RelRate(o);
                    // The lower limit on rel guards the division below when the orbit's rate
                    // matches the body's rotation.
                    if (rel > 1e-6 && c.autoWarp && !U.Warping())
                    {
                        double back = ((-behind % 360) + 360) % 360; // if we've passed it, wait a full lap
                        // Example: rel is 0.05 deg/s and behind is -30. back is 30, dt is 600 s,
                        // and the warp aims 20 s short at 580 s. At dt of 40 s or less there is no
                        // warp.
                        double dt = back / rel;
                        if (dt > 40) U.WarpTo(U.Now + dt - 20);
                    }
                    break;

                case St.Liftoff:
                    // Drop the descent stack and put us on the ascent ones.
                    List<ModuleEngines> nearE, farE; Part decoupler;
                    Stack.SplitEngines(landerPod, out nearE, out farE, out decoupler);
                    foreach (ModuleEngines e in farE) if (e.EngineIgnited) e.Shutdown();
                    // Descent engines are shut down before the decoupler fires and the ascent
                    // engines are lit after it. With no engine-bearing decoupler, nothing is
                    // dropped.
                    if (decoupler != null) Stack.Decouple(decoupler);
                    foreach (ModuleEngines e in nearE) if (!e.EngineIgnited) e.Activate();

                    // Aim the ascent below the orbiter, or above it when there
                    // is no room below.
                    Vessel orbiter = Orbiter;
                    double targetAlt = Math.Max(U.SafeOrbitAlt(V.mainBody), orbiter.orbit.PeA - c.cfg.lmOrbitBelow);
                    // Example: orbiter PeA is 50 km and lmOrbitBelow is 15 km. The target is 35 km
                    // unless U.SafeOrbitAlt is higher. If the target lands within 2 km of the PeA,
                    // the lander aims lmOrbitBelow above the ApA instead.
                    if (targetAlt > orbiter.orbit.PeA - 2000) targetAlt = orbiter.orbit.ApA + c.cfg.lmOrbitBelow;

                    c.ascent.overrideAlt = targetAlt;

                    // Head into the orbiter's orbit plane.
                    c.ascent.overrideHdg = HeadingIntoPlane(orbiter);

                    c.ascent.Start();
                    st = St.Ascent;
                    break;

                case St.Ascent:
                    // Decoupling can leave the lander pod on another vessel. The ascent skips this
                    // tick until we follow it again.
                    if (landerPod.vessel != V) { Switch(landerPod); break; }
                    c.ascent.Tick();
                    step = status = "Ascent: " + c.ascent.status;
                    if (c.ascent.failed) { Fail(c.ascent.status); return; }
                    if (c.ascent.done)
                    {
                        // Targets whichever vessel carries the orbiter pod right now.
                        c.rdv.target = Orbiter;
                        c.rdv.Start();
                        st = St.Rendezvous;
                    }
                    break;

                case St.Rendezvous:
                    c.rdv.Tick();
                    step = status = "Rendezvous: " + c.rdv.status;
                    if (c.rdv.failed) { Fail(c.rdv.status); return; }

                    if (c.rdv.done)
                    {
                        // Dock with the ports we found earlier, not with
                        // whatever port happens to be nearest.
                        if (!Ports.IsFree(landerPort) || !Ports.IsFree(orbiterPort))
                        { Fail("A docking port isn't free."); return; }

                        c.docker.target = orbiterPort;
                        c.docker.ours = landerPort;
                        V.targetObject = orbiterPort;
                        FlightGlobals.fetch.SetVesselTarget(orbiterPort, false);

                        c.docker.Start();
                        // Checked straight after Start, so a Start that fails at once is caught
                        // before the Dock state.
                        if (c.docker.failed) { Fail(c.docker.status); return; }
                        st = St.Dock;
                    }
                    break;

                case St.Dock:
                    c.docker.Tick();
                    step = status = "Docking with the orbiter: " + c.docker.status;
                    if (c.docker.failed) { Fail(c.docker.status); return; }

                    if (c.docker.done)
                    {
                        // Waits 4 s after docking completes before moving crew.
                        until = U.Now + 4;
                        st = St.CrewBack;
                    }
                    break;

                case St.CrewBack:
                    if (U.Now < until) break;

                    // Make sure the orbiter is the vessel being followed.
                    if (orbiterPod.vessel != V) { Switch(orbiterPod); break; }

                    // Bring back every crewed part of the lander's side, not
                    // just its cockpit.
                    {
                        // Walks from the lander's port without stopping at decouplers. It halts at
                        // the docked link, so only the lander's side is covered.
                        HashSet<Part> lside = Stack.Side(landerPort.part, false);
                        int back = 0;
                        List<string> backNames = new List<string>();
                        // Iterates a copy of the set. MoveCrew stops once the orbiter pod is full.
                        foreach (Part p in new List<Part>(lside))
                        {
                            if (p.protoModuleCrew != null && p.protoModuleCrew.Count > 0)
                            {
                                List<string> got;
                                back += Stack.MoveCrew(V, p, orbiterPod, p.protoModuleCrew.Count, out got);
                                backNames.AddRange(got);
                            }
                        }
                        step = back > 0 ?
                            string.Join(" and ", backNames.ToArray()) + " back in the orbiter" :
                            "Crew already in the orbiter";
                        if (c.mission.running) c.mission.Note(step);

                        // Captured after the crew move so the cast-off hold keeps the pointing of
                        // that moment.
                        holdDir = V.ReferenceTransform.up;
                        until = U.Now + 3;
                        st = St.Jettison;
                    }
                    break;

                case St.Jettison:
                    // Hold still while the dock settles, then let go of the lander.
                    c.Steer(holdDir);
                    step = status = "Casting off the lander";
                    if (U.Now < until) break;

                    // Undock from the orbiter's port; the lander's only if that one has no partner.
                    if (orbiterPort.otherNode != null) orbiterPort.Undock();
                    else if (landerPort.otherNode != null) landerPort.Undock();
                    until = U.Now + 1.5;
                    st = St.BackOff;
                    break;

                case St.BackOff:
                    if (U.Now < until) break;

                    if (orbiterPod.vessel != V) { Switch(orbiterPod); break; }

                    Vessel lv = landerPod.vessel;
                    // Still one vessel after the undock means the two never separated.
                    if (lv == V) { Fail("The lander didn't come free."); return; }

                    double gap = (V.CoMD - lv.CoMD).magnitude;
                    Vector3d awayFromLander = (V.CoMD - lv.CoMD).normalized;

                    c.Steer(holdDir);
                    // Same form as in Separate but relative to the lander, so here the orbiter is
                    // the one backing away.
                    c.Translate(V.obt_velocity - lv.obt_velocity - awayFromLander * c.cfg.tdeSepSpeed);

                    step = status = "Backing away from the lander: " + U.Dist(gap);
                    // The threshold is 30 metres between the centres of mass.
                    if (gap > 30) st = St.Done;
                    break;

                case St.Done:
                    V.SetReferenceTransform(orbiterPod, true);

                    // Bring the orbiter's own engines back up.
                    Tde.ArmOrbiterEngines(orbiterPod);
                    // Lock staging at the current stage.
                    c.stagingLockedAt = StageManager.CurrentStage;
                    c.trackPart = orbiterPod;
                    Finish("Lander mission complete. Crew back in the orbiter");
                    break;
            }
        }

        // The angle by which the orbiter leads us, measured in its orbit
        // plane, in degrees from 0 to 360.
        double LeadAngle(Vessel o)
        {
            Vector3d r1 = V.CoMD - V.mainBody.position;
            Vector3d r2 = o.CoMD - V.mainBody.position;

            // The orbiter's orbit normal. Our position is projected into that plane.
            Vector3d mom = Vector3d.Cross(r2, o.obt_velocity).normalized;
            Vector3d r1p = Vector3d.Exclude(mom, r1);

            // A signed angle from our projected position to the orbiter about the normal. It is
            // positive when the orbiter is ahead along its motion.
            double a = Math.Atan2(Vector3d.Dot(Vector3d.Cross(r1p, r2), mom), Vector3d.Dot(r1p, r2));
            // Shifted into [0, 360). An orbiter 10 degrees behind reads as 350.
            return ((a * 180 / Math.PI) + 360) % 360;
        }

        // How far ahead the orbiter should be at liftoff, in degrees.
        double WantedLead(Vessel o)
        {
            // Example: a 1800 s period gives 0.2 deg/s. With lmAscentTime 300, lmDownrange 20 and
            // lmExtraLead 5, the result is 60 - 20 + 5 = 45 degrees. The two modulo steps turn -10
            // into 350. Max guards a zero period.
            double nR = 360.0 / Math.Max(o.orbit.period, 1);
            return ((nR * c.cfg.lmAscentTime - c.cfg.lmDownrange + c.cfg.lmExtraLead) % 360 + 360) % 360;
        }

        // Rate at which the lead angle changes, degrees per second.
        double RelRate(Vessel o)
        {
            double nR = 360.0 / Math.Max(o.orbit.period, 1);
            // A grounded lander turns with the body, so the lead changes at the orbit rate less
            // the rotation rate. A body that doesn't rotate contributes nothing.
            double body = V.mainBody.rotates ? 360.0 / V.mainBody.rotationPeriod : 0;
            return Math.Abs(nR - body);
        }

        // The heading along the ground track in the orbiter's orbit plane,
        // pointed the way the orbiter travels.
        double HeadingIntoPlane(Vessel o)
        {
            Vector3d up = U.Up(V);
            Vector3d mom = Vector3d.Cross(o.CoMD - V.mainBody.position, o.obt_velocity).normalized;

            // The cross product is horizontal and lies in the orbit plane. The next step flips it
            // to match the orbiter's direction of travel before U.CurrentHeading converts it.
            Vector3d track = Vector3d.Cross(mom, up).normalized; // ground track, pointed east

            // Of the two directions along the plane, take the one the orbiter moves in.
            if (Vector3d.Dot(track, o.obt_velocity) < 0) track = -track;

            return U.CurrentHeading(V, track);
        }
    }
}
