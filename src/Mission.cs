/*
 * Flies a whole trip as a step machine. Begin, Resume or BeginReturn works out the route from the
 * current body and picks a first step. Each Tick then switches on that step. It runs one helper
 * module at a time (ascent, exec, lander, tde or lm) and moves on through Go when the helper
 * reports done, or ends the mission through Fail when it reports failed. Steps share the leg
 * index, the correction and fix counters and the aerobraking fields, and several steps loop back
 * (Cruise and PlanCorrection, Arrive and ExecFix, Aerobrake and ExecAeroPe) until their checks
 * pass. Every step change and result goes into a capped, timed log that Save writes out and Resume
 * reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbalAutoPilot
{
    /// <summary>
    /// Plans and flies a whole trip: launch, transfer, cruise, arrive, and land if that's the wish.
    /// Everything is re-evaluated every tick, so small mistakes are corrected along the way:
    ///  - while coasting it re-projects the encounter and plans course corrections when the predicted
    ///    periapsis or arrival inclination is off
    ///  - on arrival it fixes the periapsis, then captures by a burn or by aerobraking
    ///  - after capture it can flatten the orbit onto the equator and trim it to the requested height
    ///  - after landing it can wait on the surface and then fly home the same way
    /// </summary>
    public class Mission : Module
    {
        /// <summary>
        /// Land ends on the surface. Flyby ends as soon as the last leg's sphere of influence is
        /// entered. Orbit may end with a trim toward orbitAlt.
        /// </summary>
        public enum Goal { Orbit, Land, Flyby }

        // ---- goal ---------------------------------------------------------
        public CelestialBody dest;
        public Goal goal = Goal.Orbit;
        /// <summary>
        /// Requested orbit height, in the same units as the orbit's PeA and ApA. Begin raises it to
        /// U.MinOrbitAlt unless the goal is Land. The ascent, the leg periapsis, the aerobraking
        /// target and the final trim all read it.
        /// </summary>
        public double orbitAlt = 30000;
        /// <summary>
        /// When set, Go pauses before most steps by raising waiting. Tick then only shows the next
        /// step until Continue clears it.
        /// </summary>
        public bool pauseBetween;
        public bool waiting;
        public string waitingFor = string.Empty;

        // ---- log ----------------------------------------------------------
        public List<LogLine> log = new List<LogLine>();
        /// <summary>
        /// Bumped on every change to the log, including clears and loads, so a reader can tell when
        /// to redraw without comparing lines.
        /// </summary>
        public int logRevision;
        public enum LogKind { Info, Step, Ok, Note, Bad, Done }
        /// <summary>
        /// met is seconds since startUT at the moment the line was added, so saved lines keep their
        /// times after a load that restores startUT.
        /// </summary>
        public class LogLine { public double met; public string text; public LogKind kind; }

        /// <summary>
        /// Every log line's met and the elapsed clock are measured from this time. Save keeps it so
        /// the clock carries over a load.
        /// </summary>
        private double startUT;
        /// <summary>
        /// Set once a crash, a manual stop or ReportEnd has written how the mission ended, so the
        /// ending line is written only once.
        /// </summary>
        private bool reportedEnd;

        public Mission(Core c) : base(c) { }

        public double StartUT { get { return startUT; } }

        /// <summary>
        /// True when the body is home and has an atmosphere: a landing there flies straight into the
        /// atmosphere from the arrival instead of stopping in orbit first.
        /// </summary>
        public static bool DirectEntry(CelestialBody b)
        {
            // Used both to skip capture on a home landing and to exempt that arrival from the
            // equatorial checks in Cruise and Arrive.
            return b.atmosphere && b == FlightGlobals.GetHomeBody();
        }

        // ---- plan ---------------------------------------------------------
        // The route from wherever we are now to the destination, one body per leg.
        public List<CelestialBody> legs = new List<CelestialBody>();
        /// <summary>
        /// Index into legs of the leg being flown. It goes up by one after each capture or finished
        /// aerobraking, so once it reaches legs.Count the ship is at dest.
        /// </summary>
        public int leg;
        /// <summary>
        /// Past the end of the route this falls back to dest, so the arrival, landing and status
        /// text still have a body to name.
        /// </summary>
        public CelestialBody LegTarget { get { return leg < legs.Count ? legs[leg] : dest; } }
        /// <summary>
        /// Also true when legs is empty (0 &gt;= -1), that is, when the mission starts around the
        /// destination itself.
        /// </summary>
        bool LastLeg { get { return leg >= legs.Count - 1; } }

        // ---- state --------------------------------------------------------
        private enum St
        {
            Ascend, PlanTransfer, ExecTransfer, Tde, Lm, Cruise,
            PlanCorrection, ExecCorrection,
            Arrive, ExecFix, ExecCapture, Landing, ExecOrbitTrim, Surface,
            ExecFlatten, ExecAeroCapture, ExecAeroPe, Aerobrake, ExecAeroDone
        }
        /// <summary>
        /// The step Tick runs. It is usually changed through Go, but some loops assign it directly
        /// (Cruise to PlanCorrection and back, ExecFix to Arrive, the aerobraking passes), which
        /// skips the log line, the alarm clearing and the pause.
        /// </summary>
        private St st;
        /// <summary>
        /// Corrections planned on the current coast, including ones too small to fly. Cruise stops
        /// planning at three, and a new transfer resets the count.
        /// </summary>
        private int corrections;
        /// <summary>
        /// Periapsis fixes tried on arrival. Arrive allows two, then captures on whatever periapsis
        /// there is.
        /// </summary>
        private int fixes;
        /// <summary>
        /// Set once the Tde step has run, and at the start of the trip home, so it is offered at
        /// most once.
        /// </summary>
        private bool tdeDone;
        private double surfaceUntil;
        /// <summary>
        /// Time of the last correction or burn end. Cruise waits more than 20 s after it before
        /// planning another correction.
        /// </summary>
        private double lastCorrectionUT;
        private double aeroPe;           // periapsis currently held while skimming
        private double aeroLastAp;       // apoapsis before the pass in progress
        /// <summary>
        /// Passes through the air so far. At 40 the passes stop and the periapsis is raised.
        /// </summary>
        private int aeroPasses;
        private bool aeroWasInAir;       // we have been below the atmosphere on this pass

        // ---- control ------------------------------------------------------

        public void Begin(CelestialBody target, Goal g, double alt)
        {
            dest = target;
            goal = g;
            orbitAlt = alt;
            // A requested orbit below the safe minimum for the body is raised to that minimum.
            double min = U.MinOrbitAlt(target);
            // Landings are exempt because they go below this height anyway. Example: asking for 20
            // km where the minimum is 30 km sets orbitAlt to 30 km and logs a note quoting both.
            bool raised = g != Goal.Land && alt < min;
            if (raised) orbitAlt = min;
            // Wipes what a previous mission left (log, leg index, counters, the one-flatten guard
            // and the pause), so Begin can be called again on the same object.
            log.Clear(); logRevision++;
            startUT = U.Now;
            reportedEnd = false;
            leg = 0;
            corrections = 0;
            fixes = 0;
            tdeDone = false;
            flattenTried = false;
            waiting = false;

            // Computed from the body the ship is at now. An empty list means the ship is already
            // around dest and no transfer is needed.
            legs = U.Path(V.mainBody, dest);
            // On a null route the mission is started and failed at once, before the mission line
            // is logged.
            if (legs == null) { Start(); Fail("No route to " + dest.bodyName); return; }

            Start();
            Log("Mission: " + (g == Goal.Land ? "land on " : g == Goal.Flyby ? "fly by " : "orbit ") + dest.bodyName);
            if (raised) Note("Raised the orbit to " + U.Dist(orbitAlt) + " so it stays above " +
                (target.atmosphere ? "the atmosphere" : "the mountains") + " (you asked for " + U.Dist(alt) + ")");
            if (legs.Count > 0)
            {
                string route = V.mainBody.bodyName;
                foreach (var b in legs) route += " → " + b.bodyName;
                Log("Route: " + route);
            }
            // Landed, or a periapsis below InOrbitPe of the current body, counts as not yet in
            // orbit, so an ascent comes first. Otherwise the orbit is taken as a parking orbit and
            // NextAfterOrbit picks the step.
            if (V.LandedOrSplashed || V.orbit.PeA < InOrbitPe(V.mainBody))
            {
                // Already landed on the very body we want means there is nothing left to do
                if (legs.Count == 0 && goal == Goal.Land && V.LandedOrSplashed) { Finish("You're already on " + dest.bodyName); return; }
                StartAscent();
            }
            else
            {
                NextAfterOrbit();
            }
        }

        void StartAscent()
        {
            // With no legs the ascent goes straight to the final height (never below MinSafe).
            // With legs ahead it only reaches the safe parking height, since a transfer follows.
            // overrideHdg is 90 for every launch this class starts.
            c.ascent.overrideAlt = legs.Count == 0 ? Math.Max(orbitAlt, MinSafe(V.mainBody)) : U.SafeOrbitAlt(V.mainBody);
            c.ascent.overrideHdg = 90;
            c.ascent.Start();
            Go(St.Ascend, "Launch to " + U.Dist(c.ascent.targetAlt) + " orbit");
        }

        /// <summary>
        /// Aerobraking is used on the last leg at a body with an atmosphere, when the setting allows it,
        /// except for fly-bys and for landings that go straight into the atmosphere.
        /// </summary>
        bool UseAerobrake(CelestialBody t)
        {
            return c.cfg.aerobrake && t.atmosphere && LastLeg && goal != Goal.Flyby
                && !(goal == Goal.Land && DirectEntry(t));
        }

        /// <summary>How high the temporary orbit is put while aerobraking.</summary>
        public static double AeroApHigh(CelestialBody b)
        {
            // Well clear of the atmosphere yet still well inside the sphere of influence
            return Math.Min(b.sphereOfInfluence * 0.2, b.Radius * 10);
        }

        /// <summary>
        /// The periapsis the passes start at, as a share of the atmosphere's depth: deeper where the air
        /// is thin.
        /// </summary>
        static double AeroPeStart(CelestialBody b)
        {
            // Example: a 70 km atmosphere that is not thin starts the passes at 52.5 km; a thin
            // one starts them at 38.5 km.
            return b.atmosphereDepth * (U.ThinAir(b) ? 0.55 : 0.75);
        }

        /// <summary>The deepest a pass is allowed to go, whatever the drag says.</summary>
        static double AeroPeFloor(CelestialBody b)
        {
            // For the same 70 km atmosphere the floor is 38.5 km when not thin and 21 km when
            // thin. Lowering the dip in AerobrakeTick, and picking up the passes in Resume, never
            // go below it.
            return b.atmosphereDepth * (U.ThinAir(b) ? 0.30 : 0.55);
        }

        /// <summary>
        /// The apoapsis at which aerobraking stops and the periapsis is raised out of the air.
        /// </summary>
        double AeroTargetAp()
        {
            // Orbit goals stop 15% above the requested height (never below MinSafe) and leave the
            // rest to the periapsis raise and any trim. Landings stop at 1.5 times the safe
            // height. Example: orbitAlt 80 km with MinSafe 70 km gives 92 km.
            return goal == Goal.Orbit
                ? Math.Max(orbitAlt, MinSafe(dest)) * 1.15
                : U.SafeOrbitAlt(dest) * 1.5;
        }

        /// <summary>
        /// One pass of aerobraking, driven by how much the apoapsis fell on the last pass. The pass in
        /// the air is time-warped and the coast between passes is warped through.
        /// </summary>
        void AerobrakeTick()
        {
            var b = V.mainBody;
            var o = V.orbit;
            bool inAir = V.altitude < b.atmosphereDepth;

            // The apoapsis has come down into the air: the orbit can no longer be held
            if (o.ApA < b.atmosphereDepth * 1.1 && o.eccentricity < 1)
            {
                if (goal == Goal.Land) { Note("Aerobraking went deep enough to come down: landing from here"); c.lander.Start(); Go(St.Landing, "Land on " + dest.bodyName); }
                else Fail("Aerobraking went too deep: apoapsis " + U.Dist(o.ApA) + " is inside the air");
                return;
            }

            if (inAir)
            {
                aeroWasInAir = true;
                // Point retrograde to the airflow with the engine off and warp through the pass.
                c.Steer(V.srfSpeed > 10 ? -V.srf_velocity.normalized : (Vector3d)V.ReferenceTransform.up);
                c.Throttle(0);
                // The warp length is twice the time to climb out at the current vertical speed,
                // with the speed taken as at least 50 m/s and the result at least 10 s. Example:
                // 20 km below the top at 200 m/s gives 200 s; at 20 m/s the 50 m/s floor gives 800
                // s.
                c.CoastWarp(Math.Max(10, (b.atmosphereDepth - V.altitude) / Math.Max(Math.Abs(V.verticalSpeed), 50) * 2));
                status = "Aerobraking pass " + (aeroPasses + 1) + ": " + U.Dist(V.altitude) + " up, Ap " + U.Dist(o.ApA);
                return;
            }
            // Reached only above the atmosphere, so any warp started for the pass is ended before
            // planning or steering.
            c.EndCoastWarp();

            // The pass has just finished
            if (aeroWasInAir && V.verticalSpeed > 0)
            {
                aeroWasInAir = false;
                aeroPasses++;
                // fellBy is the share of apoapsis lost on this pass. Example: 1,000 km before and
                // 950 km now gives 0.05. It stays 0 while no earlier apoapsis is known.
                double fellBy = aeroLastAp > 0 ? (aeroLastAp - o.ApA) / aeroLastAp : 0;
                Log("Pass " + aeroPasses + ": Ap " + U.Dist(aeroLastAp) + " → " + U.Dist(o.ApA) +
                    " (" + (fellBy * 100).ToString("0") + "% lower)");
                aeroLastAp = o.ApA;

                // Reaching the target ends the passes. The periapsis is raised to the safe height
                // by a burn at apoapsis, and ExecAeroDone follows.
                if (o.ApA <= AeroTargetAp())
                {
                    Planner.ClearNodes(V);
                    Planner.ChangePeAtAp(V, U.SafeOrbitAlt(dest));
                    c.exec.Start();
                    Go(St.ExecAeroDone, "Raise periapsis out of the air at apoapsis");
                    return;
                }
                if (aeroPasses >= 40)
                {
                    // Too many passes without reaching the target orbit: stop and raise the periapsis
                    Note("Stopping aerobraking after 40 passes");
                    Planner.ClearNodes(V);
                    Planner.ChangePeAtAp(V, U.SafeOrbitAlt(dest));
                    c.exec.Start();
                    Go(St.ExecAeroDone, "Raise periapsis out of the air");
                    return;
                }

                // A pass that barely lowered the apoapsis means the next one should dip deeper, and one
                // that took a lot off means it should go higher. Periapsis is the only control over how
                // hard a pass bites, so that is what is moved, clamped between the floor and the top.
                double want = aeroPe;
                // Each adjustment moves the periapsis by 4% of the atmosphere depth, which is
                // 2,800 m for a 70 km atmosphere. Example: a pass that took only 2% off lowers
                // aeroPe from 52.5 km to 49.7 km, unless the floor is higher.
                double step = b.atmosphereDepth * 0.04;
                if (fellBy < 0.03) want = Math.Max(AeroPeFloor(b), aeroPe - step);
                else if (fellBy > 0.35) want = Math.Min(b.atmosphereDepth * 0.9, aeroPe + step);
                // Close to the target a big drop could overshoot it, so the dip is eased off
                if (o.ApA < AeroTargetAp() * 3 && fellBy > 0.2) want = Math.Min(b.atmosphereDepth * 0.9, aeroPe + step);

                // Changes of 100 m or less are not worth a burn, so aeroPe is kept and the ship
                // coasts on to the next pass.
                if (Math.Abs(want - aeroPe) > 100)
                {
                    aeroPe = want;
                    Planner.ClearNodes(V);
                    Planner.ChangePeAtAp(V, aeroPe);
                    c.exec.Start();
                    // The label compares the new periapsis with the orbit's current one, not with
                    // the previous aeroPe.
                    Go(St.ExecAeroPe, "Next dip " + (want < o.PeA ? "deeper" : "higher") + ": periapsis " + U.Dist(aeroPe));
                    return;
                }
            }

            // Coasting back up to the atmosphere: nothing happens until then, so warp through it
            double t = o.GetNextTimeOfRadius(U.Now, b.Radius + b.atmosphereDepth);
            // Warp runs only when the next entry is over 40 s away and no warp is running. It
            // stops 15 s short so the in-air branch takes over before the pass.
            if (!double.IsNaN(t) && t - U.Now > 40 && c.autoWarp && !U.Warping()) U.WarpTo(t - 15);
            // Skipped while on rails. Otherwise the ship holds retrograde to its orbital velocity
            // ready for the pass.
            if (!U.OnRails()) c.Steer(-V.obt_velocity.normalized);
            status = "Aerobraking: Ap " + U.Dist(o.ApA) + " (aiming for " + U.Dist(AeroTargetAp()) + "), next dip in " +
                     (double.IsNaN(t) ? "?" : U.Time(t - U.Now));
        }

        // ---- saving -------------------------------------------------------
        //
        // The mission's goal, step and log are written to a ConfigNode on save and read back on load.

        /// <summary>State to carry across a load. Null when there is no mission worth remembering.</summary>
        public ConfigNode Save()
        {
            // A mission that was never begun has no destination and leaves no node.
            if (dest == null) return null;
            var node = new ConfigNode("MISSION");
            node.AddValue("dest", dest.bodyName);
            node.AddValue("goal", goal.ToString());
            // The "R" format writes doubles so that they parse back to the same value.
            node.AddValue("alt", orbitAlt.ToString("R"));
            node.AddValue("pause", pauseBetween);
            node.AddValue("startUT", startUT.ToString("R"));

            node.AddValue("tdeDone", tdeDone);
            node.AddValue("step", st.ToString());
            // The alarm id is saved so Resume can delete the alarm it belongs to.
            node.AddValue("alarm", alarmId);
            var l = node.AddNode("LOG");
            // Only the newest 120 lines are saved, although up to 300 are kept in memory. Each
            // line is written as met|kind|text, with line breaks in the text turned into spaces so
            // one value stays one line.
            for (int i = Math.Max(0, log.Count - 120); i < log.Count; i++)
                l.AddValue("line", log[i].met.ToString("R") + "|" + (int)log[i].kind + "|" + log[i].text.Replace("\n", " ").Replace("\r", " "));
            return node;
        }

        /// <summary>
        /// Take the saved plan back in. Only the goals and the log are restored; the step to carry on
        /// with is worked out from where the ship actually is now.
        /// </summary>
        public void Resume(ConfigNode n)
        {
            dest = null;
            string name = n.GetValue("dest");
            // The body is matched by exact name. If none matches, dest stays null and the mission
            // is started and then failed below.
            foreach (var b in FlightGlobals.Bodies) if (b.bodyName == name) { dest = b; break; }
            // A missing or unknown goal falls back to Orbit. Missing numbers fall back to the
            // current orbitAlt and, for startUT, to U.Now, which restarts the elapsed clock.
            try { goal = (Goal)Enum.Parse(typeof(Goal), n.GetValue("goal")); } catch { goal = Goal.Orbit; }
            orbitAlt = U.ParseD(n.GetValue("alt"), orbitAlt);
            bool.TryParse(n.GetValue("pause"), out pauseBetween);
            startUT = U.ParseD(n.GetValue("startUT"), U.Now);

            bool.TryParse(n.GetValue("tdeDone"), out tdeDone);
            // An unreadable alarm id parses to 0, which ClearAlarm treats as no alarm.
            uint.TryParse(n.GetValue("alarm"), out alarmId);

            // This is read only to refuse the Tde and Lm steps. Every other saved step is ignored
            // and re-derived.
            string savedStep = n.GetValue("step") ?? string.Empty;

            log.Clear();
            var ln = n.GetNode("LOG");
            if (ln != null) foreach (string line in ln.GetValues("line"))
            {
                // The line is split into at most three fields, so a '|' inside the text stays part
                // of the text. Lines with fewer fields are dropped.
                string[] f = line.Split(new[] { '|' }, 3);
                if (f.Length < 3) continue;
                // An unreadable kind parses to 0, which is Info.
                int k; int.TryParse(f[1], out k);
                log.Add(new LogLine { met = U.ParseD(f[0], 0), kind = (LogKind)k, text = f[2] });
            }
            logRevision++;

            reportedEnd = false;
            // The leg index is not saved. The route is rebuilt below from the current body, so leg
            // 0 is always the next body to reach from here.
            leg = 0;
            corrections = 0;
            fixes = 0;
            waiting = false;
            flattenTried = false;

            Start();

            if (dest == null) { Fail("Can't find " + name + " to carry on the mission"); return; }

            // The docking and lunar module steps cannot be resumed part-way
            if (savedStep == "Tde" || savedStep == "Lm")
            {
                Fail("Can't pick up the Apollo docking or lunar module steps part-way. Finish that bit by hand, then start the mission again");
                return;
            }

            Note("Carrying on (after loading, or coming back to this ship)");
            // Deletes the alarm read back from the save, so it cannot fire for a step that may no
            // longer come next.
            ClearAlarm();

            // Anything left over from before the save is re-derived from where the ship actually is now
            Planner.ClearNodes(V);
            CelestialBody cur = V.mainBody;
            CelestialBody home = FlightGlobals.GetHomeBody();
            legs = U.Path(cur, dest);
            if (legs == null) { Fail("No route to " + dest.bodyName); return; }

            var o = V.orbit;
            bool landed = V.LandedOrSplashed;

            if (landed)
            {
                // On the destination with a Land goal the mission is already over, unless the
                // settings ask for a stay and a trip home from a body other than home. In that
                // case the full stay restarts from now.
                if (cur == dest && goal == Goal.Land)
                {
                    if (c.cfg.landReturn && dest != home)
                    {
                        surfaceUntil = U.Now + c.cfg.surfaceStay;
                        Go(St.Surface, "Stay on " + dest.bodyName + " for " + U.Time(c.cfg.surfaceStay) + ", then fly home");
                    }
                    else Finish("Landed on " + dest.bodyName);
                    return;
                }
                // Sitting on some other body: go up and carry on
                StartAscent();
                return;
            }

            // An encounter or escape at the end of the current patch means a transfer is already
            // under way.
            bool transitioning = o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER ||
                                 o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE;
            // True for a bound orbit whose periapsis is below the in-orbit line, so the ship is
            // coming down or still in the air rather than parked.
            bool lowOrbit = o.eccentricity < 1 && o.PeA < InOrbitPe(cur);

            // Still aerobraking: pick the passes up where they stand
            if (cur == dest && UseAerobrake(cur) && o.eccentricity < 1 && o.PeA < cur.atmosphereDepth &&
                o.ApA > cur.atmosphereDepth * 1.1 && o.ApA > AeroTargetAp())
            {
                // A periapsis already below the floor is adjusted from the floor from now on.
                aeroPe = Math.Max(o.PeA, AeroPeFloor(cur));
                aeroLastAp = o.ApA;
                // If the load happened mid-pass, the pass in progress is still counted when the
                // ship climbs out.
                aeroWasInAir = V.altitude < cur.atmosphereDepth;
                st = St.Aerobrake;
                Log("▶ Carry on aerobraking");
                return;
            }

            if (cur == dest)
            {
                // At dest, a hyperbolic orbit means arriving. A low bound orbit lands for a Land
                // goal, or goes through Arrive to a capture otherwise. A parked orbit goes to
                // NextAfterOrbit, which lands, trims or finishes.
                if (o.eccentricity >= 1) { fixes = 0; Go(St.Arrive, "Arrive at " + dest.bodyName); }
                else if (lowOrbit && goal == Goal.Land) { c.lander.Start(); Go(St.Landing, "Land on " + dest.bodyName); }
                else if (lowOrbit) { fixes = 0; Go(St.Arrive, "Arrive at " + dest.bodyName); }
                else NextAfterOrbit();
            }
            else if (transitioning && legs.Count > 0)
            {
                // Coasting resumes with lastCorrectionUT set to now, so the first correction waits
                // more than 20 s.
                lastCorrectionUT = U.Now;
                Go(St.Cruise, "Coast to " + LegTarget.bodyName);
            }
            else if (lowOrbit)
            {
                // A low orbit around a body other than dest, with no transfer under way, climbs
                // back to a parking orbit first.
                StartAscent();
            }
            else
            {
                NextAfterOrbit();
            }
        }

        // ---- alarm clock --------------------------------------------------
        //
        // Long coasts are time-warped. An alarm in the game's alarm clock stops the warp before a burn
        // or a change of sphere of influence, so the ship can be switched back to in time.

        uint alarmId;
        bool flattenTried;
        int trimStep;

        void SetAlarm(string title, string text, double ut)
        {
            // Nothing is set when alarms are off in the settings or the time is under 120 s away.
            // Any existing alarm is cleared first, so at most one is held at a time.
            if (!c.cfg.alarms || ut - U.Now < 120) return;
            ClearAlarm();
            try
            {
                var scen = AlarmClockScenario.Instance;
                if (scen == null) return;
                var a = new AlarmTypeRaw();
                a.title = title;
                a.description = "Kerbal AutoPilot: " + text;
                a.ut = ut;
                // The alarm is tied to this ship by persistent id and name.
                a.vesselId = V.persistentId;
                a.vesselName = V.vesselName;
                // Stop the time warp and show a message
                a.actions = new AlarmActions(AlarmActions.WarpEnum.KillWarp, AlarmActions.MessageEnum.YesIfOtherVessel, true, true);
                // alarmId is kept only if the alarm clock accepted the alarm; otherwise it stays 0
                // from ClearAlarm.
                if (AlarmClockScenario.AddAlarm(a)) alarmId = a.Id;
            }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        public void ClearAlarm()
        {
            if (alarmId == 0) return;
            try
            {
                if (AlarmClockScenario.Instance != null) AlarmClockScenario.DeleteAlarm(alarmId);
            }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
            // Reset even when the delete threw, so the same id is not tried again.
            alarmId = 0;
        }

        /// <summary>
        /// False once the alarm clock no longer holds the id, which lets Cruise set a fresh alarm.
        /// </summary>
        bool AlarmSet { get { return alarmId != 0 && AlarmClockScenario.Instance != null && AlarmClockScenario.AlarmExists(alarmId); } }

        /// <summary>True while the ship is the Apollo docking pair with the lander still attached.</summary>
        bool HasDockedLander()
        {
            var pod = Stack.MainPod(V);
            ModuleDockingNode theirs, ours;
            // True only when a main pod exists, a docked pair is found for it, and PodBeyond
            // returns a pod past our own port.
            return pod != null && Stack.FindDockedPair(V, pod, out theirs, out ours) && Stack.PodBeyond(ours) != null;
        }

        // ---- homeward -----------------------------------------------------

        public void BeginReturn()
        {
            // The goal becomes a landing at home. The log and startUT are kept, so the trip home
            // reads as part of the same mission.
            CelestialBody home = FlightGlobals.GetHomeBody();
            dest = home;
            goal = Goal.Land;
            leg = 0;
            corrections = 0;
            fixes = 0;
            // Set so the transfer home never starts the Tde step.
            tdeDone = true;
            flattenTried = false;
            legs = U.Path(V.mainBody, home);
            if (legs == null) { Fail("No route home"); return;}
            Log("Heading home to " + home.bodyName);
            // Same in-orbit test as Begin, but the ascent here always targets the safe parking
            // height.
            if (V.LandedOrSplashed || V.orbit.PeA < InOrbitPe(V.mainBody))
            {
                c.ascent.overrideAlt = U.SafeOrbitAlt(V.mainBody);
                c.ascent.overrideHdg = 90;
                c.ascent.Start();
                Go(St.Ascend, "Launch to " + U.Dist(c.ascent.targetAlt) + " orbit");
            }
            else NextAfterOrbit();
        }

        // ---- helpers ------------------------------------------------------

        static double MinSafe(CelestialBody b)
        {
            // The lowest orbit that clears this body's atmosphere or terrain
            return U.MinOrbitAlt(b);
        }

        /// <summary>
        /// The periapsis above which the ship counts as in orbit: above the atmosphere on a body with
        /// one, and above a share of the radius on a body without.
        /// </summary>
        static double InOrbitPe(CelestialBody b)
        {
            // Example: an airless body of 200 km radius needs an 8 km periapsis; one of 100 km
            // radius gets the 5 km minimum.
            return b.atmosphere ? b.atmosphereDepth : Math.Max(5000, b.Radius * 0.04);
        }

        /// <summary>
        /// Flattens a tilted orbit onto the equator when the setting asks for it and the cost is within
        /// the limit. Tried once per orbit.
        /// </summary>
        bool StartFlatten()
        {
            // flattenTried is reset after each capture and after aerobraking, so each new orbit
            // gets one try.
            if (!c.cfg.arriveEquatorial || flattenTried) return false;
            var o = V.orbit;
            if (o.eccentricity >= 1 || V.LandedOrSplashed) return false;
            double start = o.inclination;
            string planet = V.mainBody.bodyName;
            // An inclination over 90° is a retrograde orbit. It is marked as tried so the note is
            // written only once.
            if (start > 90)
            {
                // A retrograde orbit: turning it round would cost far too much, so it is left alone
                flattenTried = true;
                Note("Going round " + planet + " the wrong way (west, " + start.ToString("0") + "°). " +
                    "Turning round in orbit would cost about " + Planner.FlattenCost(o).ToString("0") +
                    " m/s, so it's left as it is");
                return false;
            }
            // Under half a degree is close enough. This returns without marking the orbit as
            // tried.
            if (start < 0.5) return false;
            // Marked before the cost check, so a flatten that is too costly or cannot be planned
            // is not tried again on this orbit.
            flattenTried = true;
            double cost = Planner.FlattenCost(o);
            if (cost > c.cfg.planeFixMax)
            {
                Note("Orbit is tilted " + start.ToString("0.0") + "°. Flattening it would cost " +
                    cost.ToString("0") + " m/s (limit " + c.cfg.planeFixMax.ToString("0") +
                    " m/s in Settings), so it's left as it is");
                return false;
            }
            Planner.ClearNodes(V);
            double left;
            // left is the delta-v the planner reports through the out value, and it is shown in
            // the step label.
            if (Planner.FlattenOrbit(V, out left) == null) return false;
            c.exec.Start();
            Go(St.ExecFlatten, "Flatten the orbit onto the equator (" + start.ToString("0.0") + "° off, " + left.ToString("0") + " m/s)");
            return true;
        }

        /// <summary>Decides what has to happen now that the ship is settled in a parking orbit.</summary>
        void NextAfterOrbit()
        {
            // Flatten first, because the transfer has to be planned from where the orbit ends up
            if (StartFlatten()) return;

            // While legs remain, the next transfer is planned before anything happens at the
            // destination.
            if (leg < legs.Count)
            {
                Go(St.PlanTransfer, "Plan transfer to " + LegTarget.bodyName);
                return;
            }

            // At the destination: land, trim the orbit if it is well off the requested height, or finish
            if (goal == Goal.Land)
            {
                // The lander splits off only away from home, with the setting on and a pod docked
                // beyond our port. Otherwise the whole ship lands.
                if (c.cfg.apolloLanding && dest != FlightGlobals.GetHomeBody() && HasDockedLander()) { c.lm.Start(); Go(St.Lm, "Lunar module: lander goes down, orbiter waits in orbit"); }
                else { c.lander.Start(); Go(St.Landing, "Land on " + dest.bodyName); }
            }
            else if (goal == Goal.Orbit && Math.Abs(V.orbit.ApA - orbitAlt) + Math.Abs(V.orbit.PeA - orbitAlt) > Math.Max(orbitAlt * 0.1, 2000))
            {
                // Reached when Ap and Pe together miss orbitAlt by more than 10% of it or 2,000 m,
                // whichever is larger. Example: orbitAlt 30 km, Ap 40 km and Pe 28 km miss by 12
                // km against a 3 km allowance, so the orbit is trimmed. Flybys and close orbits
                // fall through to Finish.
                OrbitTrim();
            }
            else { Finish("Arrived: " + dest.bodyName + " orbit " + U.Dist(V.orbit.PeA) + " x " + U.Dist(V.orbit.ApA)); }
        }

        void OrbitTrim()
        {
            // Move the apoapsis to the requested height, then circularize there
            trimStep = 0;
            // ExecOrbitTrim starts the burns itself; trimStep 0 tells it to begin with the
            // apoapsis change.
            Go(St.ExecOrbitTrim, "Adjust orbit to " + U.Dist(orbitAlt));
        }

        /// <summary>
        /// Where the transfer for the current leg should aim.
        ///
        /// An intermediate body is aimed at its safe orbit height, because the ship stops there before
        /// the next leg. Only the final leg aims at the real goal: a landing at home aims at the
        /// re-entry periapsis, any other landing at the safe orbit height, and an orbit or fly-by at
        /// the requested height.
        /// </summary>
        double LegPe()
        {
            var target = LegTarget;
            if (!LastLeg) return U.SafeOrbitAlt(target);
            if (goal == Goal.Land)
            {
                // A reentryPeKm of 0 or less falls back to 40% of the atmosphere depth, which is
                // 28 km for a 70 km atmosphere.
                if (DirectEntry(target)) return c.cfg.reentryPeKm > 0 ? c.cfg.reentryPeKm * 1000 : target.atmosphereDepth * 0.4;
                return U.SafeOrbitAlt(target);
            }
            if (goal == Goal.Flyby) return Math.Max(orbitAlt, MinSafe(target));
            return Math.Max(orbitAlt, MinSafe(target));
        }

        void Go(St s, string label)
        {
            // Every step change drops the pending alarm. Steps that need an alarm set it after
            // calling Go, as PlanTransfer does.
            ClearAlarm();
            st = s;
            Log("▶ " + label);
            // Steps that follow on immediately are never paused before, since stopping them would
            // strand a half-finished manoeuvre.
            if (pauseBetween && s != St.ExecTransfer && s != St.ExecCorrection && s != St.ExecFix &&
                s != St.ExecCapture && s != St.ExecAeroCapture && s != St.Cruise && s != St.ExecAeroPe)
            {
                waiting = true;
                waitingFor = label;
            }
        }

        /// <summary>
        /// This only lifts the pause; the step chosen by Go runs on the next Tick.
        /// </summary>
        public void Continue() { waiting = false; }

        // ---- log ----------------------------------------------------------
        //
        // Every decision the automation makes is written here with the time it was made, ready to
        // show, copy or share when a run goes wrong.

        void Add(string s, LogKind k)
        {
            // The oldest line is dropped once more than 300 are held, one for each add.
            log.Add(new LogLine { met = U.Now - startUT, text = s, kind = k });
            if (log.Count > 300) log.RemoveAt(0);
            logRevision++;
        }

        void Log(string s)
        {
            // A leading marker sets the kind of line and is stripped from the text
            LogKind k = LogKind.Info;
            // The marker and its space are two UTF-16 characters, so Substring(2) removes exactly
            // them. Unlike Note, Log also sets status, so each logged step or result becomes the
            // status line.
            if (s.StartsWith("▶ ")) { k = LogKind.Step; s = s.Substring(2); }
            else if (s.StartsWith("✓ ")) { k = LogKind.Ok; s = s.Substring(2); }
            Add(s, k);
            status = s;
        }

        public void Note(string s) { Add(s, LogKind.Note); }

        public void Crash(string s)
        {
            // Ignored when not running. Setting reportedEnd keeps ReportEnd and Stop from adding a
            // second ending.
            if (running) { Add(s, LogKind.Bad); reportedEnd = true; }
        }

        /// <summary>
        /// Only logged while running; bad picks the Bad kind over Note.
        /// </summary>
        public void Event(string s, bool bad = false) { if (running) Add(s, bad ? LogKind.Bad : LogKind.Note); }

        public void ReportEnd()
        {
            // Called from Tick while stopped, so it writes once on the first tick after Fail or
            // Finish, using the status left at that moment.
            if (reportedEnd || running) return;
            if (failed) { Add("Stopped: " + status, LogKind.Bad); reportedEnd = true; }
            else if (done) { Add(status, LogKind.Done); reportedEnd = true; }
        }

        /// <summary>The most specific thing the running step has to say, for the mission's own status line.</summary>
        public string Detail
        {
            get
            {
                Module[] all = { c.ascent, c.exec, c.lander, c.tde, c.lm, c.rdv, c.docker };
                // The modules are checked in this order, and the first running one with a status
                // wins.
                foreach (var m in all) if (m.running && !string.IsNullOrEmpty(m.status)) return m.status;
                return status;
            }
        }

        public string ElapsedText
        {
            // While stopped, the clock shows the met of the last log line, so it stays at the
            // final event.
            get { return Met(running ? U.Now - startUT : (log.Count > 0 ? log[log.Count - 1].met : 0)); }
        }

        public static string Met(double t)
        {
            if (t < 0) t = 0;
            // Negative times show as zero. Example: 25000 s gives 1 day with 3400 s left over,
            // shown as "T+1d 0:56:40".
            long s = (long)t, days = s / 21600;
            s %= 21600;
            string clock = (s / 3600) + ":" + (s / 60 % 60).ToString("00") + ":" + (s % 60).ToString("00");
            return days > 0 ? "T+" + days + "d " + clock : "T+" + clock;
        }

        // ---- run ----------------------------------------------------------

        public override void Stop()
        {
            // Stopping by hand is an ending like any other, so it is written to the log.
            if (running && !reportedEnd) { Add("Stopped by you", LogKind.Bad); reportedEnd = true; }
            // The ending line is written before base.Stop while running is still true. Every
            // helper module is then stopped too, so none is left running.
            base.Stop();
            c.ascent.Stop(); c.exec.Stop(); c.lander.Stop(); c.tde.Stop(); c.docker.Stop(); c.lm.Stop(); c.rdv.Stop();
        }

        public override void Tick()
        {
            // A stopped mission only reports its ending, and a paused one only shows what comes
            // next.
            if (!running) { ReportEnd(); return; }
            if (waiting) { status = "Paused — next: " + waitingFor; return; }

            switch (st)
            {
                case St.Ascend:
                {
                    c.ascent.Tick();
                    status = c.ascent.status;
                    if (c.ascent.failed) { Fail(c.ascent.status); break; }
                    // The orbit just reached counts as parked, and NextAfterOrbit decides what
                    // follows.
                    if (c.ascent.done) { Log("✓ " + c.ascent.status); NextAfterOrbit(); }
                    break;
                }

                case St.PlanTransfer:
                {
                    string desc;
                    string why;
                    // A refusal from CanPlan ends the mission with its reason. Old nodes are
                    // cleared so only the new plan remains.
                    if (!Planner.CanPlan(V, out why)) { Fail(why); break; }
                    Planner.ClearNodes(V);
                    ManeuverNode node = Planner.PlanTransfer(V, LegTarget, LegPe(), out desc);
                    // desc is logged whether or not a node came back; a null node ends the mission
                    // with it.
                    Log(desc);
                    if (node == null) { Fail(desc); break; }
                    if (node.UT - U.Now > 6 * 3600)
                        Note("Transfer window to " + LegTarget.bodyName + " opens in " +
                            U.Time(node.UT - U.Now) + ". Waiting in orbit with time warp " +
                            "(you can fly something else meanwhile).");
                    // A new leg starts with fresh correction and fix budgets.
                    corrections = 0;
                    fixes = 0;
                    c.exec.Start();
                    Go(St.ExecTransfer, "Transfer burn");
                    // An alarm is set only when the node is more than 1800 s away. It is timed
                    // half the burn time plus 90 s before the node, so the warp stops ahead of the
                    // burn's start.
                    if (node.UT - U.Now > 1800)
                        SetAlarm(V.vesselName + ": burn for " + LegTarget.bodyName,
                            "transfer burn to " + LegTarget.bodyName + ". Switch back to the ship and the mission carries on.",
                            node.UT - c.stats.BurnTime(node.DeltaV.magnitude) / 2 - 90);
                    break;
                }

                case St.ExecTransfer:
                {
                    c.exec.Tick();
                    status = "Transfer: " + c.exec.status;
                    if (c.exec.failed) { Fail(c.exec.status); break; }
                    if (c.exec.done)
                    {
                        // Marks the end of the burn, so the first correction waits more than 20 s.
                        lastCorrectionUT = U.Now;
                        // While still around the home body with two ports free, do the transposition,
                        // docking and extraction before heading out.
                        if (c.cfg.tdeEnabled && !tdeDone && V.mainBody == FlightGlobals.GetHomeBody() && Ports.Free(V).Count >= 2)
                        {
                            tdeDone = true;
                            c.tde.Start();
                            Go(St.Tde, "Transposition, docking & extraction");
                        }
                        else Go(St.Cruise, "Coast to " + LegTarget.bodyName);
                    }
                    break;
                }

                case St.Cruise:
                {
                    var target = LegTarget;
                    // Arrival is detected by the main body becoming the leg target, not by the
                    // predicted encounter.
                    if (V.mainBody == target)
                    {
                        Log("✓ Entered " + target.bodyName + " SOI");
                        fixes = 0;
                        Go(St.Arrive, "Arrive at " + target.bodyName);
                        break;
                    }
                    // While on rails nothing is predicted or planned; only the status is
                    // refreshed.
                    if (U.OnRails()) { status = "Coasting to " + target.bodyName + "…"; break; }

                    // Every check below works from the predicted encounter rather than the current orbit.
                    Planner.Eval ev = Planner.Walk(V.orbit, target);
                    double wantPe = LegPe();
                    // Off course means no encounter, a predicted periapsis that misses LegPe by
                    // more than 30% or 10 km, or one under half the safe minimum on a goal other
                    // than Land. Example: aiming for 30 km accepts 20 to 40 km.
                    bool bad = !ev.hit ||
                               Math.Abs(ev.pe - wantPe) > Math.Max(wantPe * 0.30, 10000) ||
                               (ev.pe < MinSafe(target) * 0.5 && goal != Goal.Land);
                    if (target == V.mainBody.referenceBody)
                    {
                        // Dropping back to the parent body uses a tighter tolerance
                        bad = !ev.hit || Math.Abs(ev.pe - wantPe) > Math.Max(wantPe * 0.25, 8000);
                    }

                    // A tilted arrival also counts as off course, unless it flies straight into the
                    // home atmosphere.
                    if (c.cfg.arriveEquatorial && ev.hit)
                    {
                        double arriveInc = Planner.ArrivalInc(ev);
                        bool directEntry = LastLeg && goal == Goal.Land && DirectEntry(target);
                        // More than 3° of arrival inclination is off course, except for a
                        // direct-entry landing on the last leg.
                        if (arriveInc > 3 && !directEntry) bad = true;
                    }

                    // Corrections are kept well away from the change of sphere of influence itself.
                    double toEncounter = V.orbit.EndUT - U.Now;
                    // A correction is due on a bad prediction, with fewer than three so far and
                    // either no patch end or more than 600 s until it; it waits 20 s since the last.
                    bool due = bad && corrections < 3 && (double.IsInfinity(toEncounter) || toEncounter > 600);
                    if (due && U.Now - lastCorrectionUT > 20)
                    {
                        st = St.PlanCorrection;
                        break;
                    }
                    // Once three corrections are used, a missing encounter ends the mission. An
                    // encounter that is merely off is flown as it is.
                    if (!ev.hit && corrections >= 3) { Fail("Lost the encounter with " + target.bodyName); break; }

                    bool anyTransition = V.orbit.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER ||
                                         V.orbit.patchEndTransition == Orbit.PatchTransitionType.ESCAPE;
                    // An alarm shortly before a change of sphere of influence that is still far ahead
                    if (anyTransition && toEncounter > 3600 && !AlarmSet)
                        SetAlarm(V.vesselName + ": " + (V.orbit.patchEndTransition == Orbit.PatchTransitionType.ESCAPE ? "leaving " + V.mainBody.bodyName : "arriving at " + target.bodyName),
                            "change of sphere of influence on the way to " + target.bodyName + ".",
                            V.orbit.EndUT - 120);
                    // Warp stops 5 s short of the change, and waits while a correction is due. On a
                    // patch that ends in neither an encounter nor an escape, the ship holds prograde instead.
                    if (anyTransition && c.autoWarp && !due && !U.Warping() && toEncounter > 30)
                        U.WarpTo(V.orbit.EndUT - 5);
                    if (!anyTransition) c.Steer(V.obt_velocity.normalized);
                    status = "Coasting to " + target.bodyName + (ev.hit ? " (Pe " + U.Dist(ev.pe) + ")" : string.Empty) + ", SOI change in " + U.Time(toEncounter);
                    break;
                }

                case St.Tde:
                {
                    c.tde.Tick();
                    status = "TD&E: " + c.tde.status;
                    if (c.tde.failed) { Fail("TD&E: " + c.tde.status); break; }
                    if (c.tde.done)
                    {
                        Log("✓ " + c.tde.status);
                        // The 20 s wait before the first correction counts from the end of Tde
                        // rather than from the transfer burn.
                        lastCorrectionUT = U.Now;
                        Go(St.Cruise, "Coast to " + LegTarget.bodyName);
                    }
                    break;
                }

                case St.Lm:
                {
                    c.lm.Tick();
                    status = "LM: " + c.lm.status;
                    if (c.lm.failed) { Fail("Lunar module: " + c.lm.status); break; }
                    if (c.lm.done)
                    {
                        Log("✓ " + c.lm.status);
                        // With the return setting on, the mission switches to flying home;
                        // otherwise it ends with the lm module's last status.
                        if (c.cfg.apolloReturn) BeginReturn();
                        else Finish(c.lm.status);
                    }
                    break;
                }

                case St.PlanCorrection:
                {
                    // Counted before planning, so a correction too small to fly still uses one of
                    // the three.
                    corrections++;
                    Planner.ClearNodes(V);
                    string desc;
                    ManeuverNode node = Planner.PlanCorrection(V, LegTarget, LegPe(), out desc);
                    lastCorrectionUT = U.Now;
                    Log(desc);
                    // A plan under 0.3 m/s, or none at all, is removed and Cruise resumes
                    // directly, so the coast goes on with no step line and no pause.
                    if (node == null || node.DeltaV.magnitude < 0.3)
                    {
                        // Too small to be worth flying: carry on coasting
                        if (node != null) node.RemoveSelf();
                        st = St.Cruise;
                        break;
                    }
                    c.exec.Start();
                    Go(St.ExecCorrection, "Course correction #" + corrections);
                    break;
                }

                case St.ExecCorrection:
                {
                    c.exec.Tick();
                    status = "Correction: " + c.exec.status;
                    if (c.exec.failed) { Fail(c.exec.status); break; }
                    // Cruise re-checks the prediction and may plan another correction after 20 s.
                    if (c.exec.done) { lastCorrectionUT = U.Now; st = St.Cruise; }
                    break;
                }

                case St.Arrive:
                {
                    var here = V.mainBody;
                    // A fly-by ends on entering the last leg's sphere of influence, with no fix or
                    // capture.
                    if (LastLeg && goal == Goal.Flyby)
                    {
                        Finish("Flying by " + here.bodyName + " — Pe " + U.Dist(V.orbit.PeA));
                        break;
                    }
                    double wantPe = LegPe();
                    // The tolerance is 15% of the wanted periapsis or 3 km, whichever is larger.
                    // Wanting 30 km accepts 25.5 to 34.5 km.
                    double tol = Math.Max(wantPe * 0.15, 3000);
                    bool offTrack = Math.Abs(V.orbit.PeA - wantPe) > tol ||
                        (c.cfg.arriveEquatorial && V.orbit.inclination > 3 &&
                         !(LastLeg && goal == Goal.Land && DirectEntry(here)));

                    // The periapsis is fixed before the capture burn, at most twice and only while
                    // there is time left before the periapsis.
                    double toPe = V.orbit.timeToPe;
                    // After two fixes, or with 180 s or less until periapsis, the capture goes
                    // ahead on the periapsis as it is.
                    if (offTrack && fixes < 2 && toPe > 180)
                    {
                        fixes++;
                        Planner.ClearNodes(V);
                        string desc;
                        Planner.PlanSetPe(V, wantPe, out desc);
                        Log(desc);
                        c.exec.Start();
                        Go(St.ExecFix, "Fix periapsis");
                        break;
                    }

                    // A landing at home with an atmosphere skips capture, and the lander takes
                    // over from the incoming path.
                    if (LastLeg && goal == Goal.Land && DirectEntry(here))
                    {
                        c.lander.Start();
                        Go(St.Landing, "Atmospheric entry & landing");
                        break;
                    }

                    Planner.ClearNodes(V);
                    if (UseAerobrake(here))
                    {
                        // Capture into a long, high orbit first; the periapsis is lowered into the air
                        // at the apoapsis afterwards.
                        double ap = AeroApHigh(here);
                        // The apoapsis is set at periapsis to the AeroApHigh height for this body.
                        Planner.ChangeApAtPe(V, ap);
                        c.exec.Start();
                        Go(St.ExecAeroCapture, "Capture into a long orbit (Ap " + U.Dist(ap) + "), then aerobrake");
                    }
                    else
                    {
                        // Without aerobraking, the capture circularizes at the arrival periapsis.
                        // NextAfterOrbit can trim the result later.
                        Planner.CircularizeAtPe(V);
                        c.exec.Start();
                        Go(St.ExecCapture, "Capture burn at " + here.bodyName);
                    }
                    break;
                }

                case St.ExecFix:
                {
                    c.exec.Tick();
                    status = "Periapsis fix: " + c.exec.status;
                    if (c.exec.failed) { Fail(c.exec.status); break; }
                    // Arrive measures again and may fix once more or go on to capture.
                    if (c.exec.done) st = St.Arrive;
                    break;
                }

                case St.ExecFlatten:
                {
                    c.exec.Tick();
                    status = "Flattening orbit: " + c.exec.status;
                    if (c.exec.failed) { Fail(c.exec.status); break; }
                    if (c.exec.done)
                    {
                        Log("✓ Orbit tilt now " + V.orbit.inclination.ToString("0.0") + "°");
                        // flattenTried is still set, so NextAfterOrbit moves on instead of
                        // flattening again.
                        NextAfterOrbit();
                    }
                    break;
                }

                case St.ExecAeroCapture:
                {
                    c.exec.Tick();
                    status = "Capture: " + c.exec.status;
                    if (c.exec.failed) { Fail(c.exec.status); break; }
                    if (c.exec.done)
                    {
                        Log("✓ Captured: " + U.Dist(V.orbit.PeA) + " x " + U.Dist(V.orbit.ApA));
                        // The aerobraking state starts fresh from the captured orbit, and the
                        // first burn lowers the periapsis at apoapsis to AeroPeStart.
                        aeroPe = AeroPeStart(V.mainBody);
                        aeroPasses = 0;
                        aeroLastAp = V.orbit.ApA;
                        aeroWasInAir = false;
                        Planner.ClearNodes(V);
                        Planner.ChangePeAtAp(V, aeroPe);
                        c.exec.Start();
                        Go(St.ExecAeroPe, "Lower periapsis into the air (" + U.Dist(aeroPe) + ")");
                    }
                    break;
                }

                case St.ExecAeroPe:
                {
                    // The periapsis change into the air; once it is done the passes begin
                    c.exec.Tick();
                    status = "Periapsis into the air: " + c.exec.status;
                    if (c.exec.failed) { Fail(c.exec.status); break; }
                    // aeroLastAp is read after the burn, so the first pass's drop is measured from
                    // the orbit the passes really start from.
                    if (c.exec.done) { st = St.Aerobrake; aeroLastAp = V.orbit.ApA; }
                    break;
                }

                case St.Aerobrake:
                {
                    AerobrakeTick();
                    break;
                }

                case St.ExecAeroDone:
                {
                    c.exec.Tick();
                    status = "Raising periapsis out of the air: " + c.exec.status;
                    if (c.exec.failed) { Fail(c.exec.status); break; }
                    if (c.exec.done)
                    {
                        Log("✓ Aerobraking done: " + U.Dist(V.orbit.PeA) + " x " + U.Dist(V.orbit.ApA) + " after " + aeroPasses + " passes");
                        // Resetting flattenTried and advancing leg close the leg, so
                        // NextAfterOrbit may flatten this new orbit once, then land, trim or
                        // finish.
                        flattenTried = false;
                        leg++;
                        NextAfterOrbit();
                    }
                    break;
                }

                case St.ExecCapture:
                {
                    c.exec.Tick();
                    status = "Capture: " + c.exec.status;
                    if (c.exec.failed) { Fail(c.exec.status); break; }
                    if (c.exec.done)
                    {
                        Log("✓ In orbit of " + V.mainBody.bodyName + ", tilt " + V.orbit.inclination.ToString("0.0") + "°");
                        // Same hand-off as after aerobraking: one flatten try for the new orbit,
                        // then the next leg or the final step.
                        flattenTried = false;
                        leg++;
                        NextAfterOrbit();
                    }
                    break;
                }

                case St.ExecOrbitTrim:
                {
                    // A burn is started only while exec is idle. Step 0 sets the far side to
                    // orbitAlt at periapsis, step 1 circularizes at the apsis that is now at
                    // orbitAlt (the periapsis when the orbit was higher), and step 2 finishes.
                    // exec.Tick still runs every tick to fly the burn in progress.
                    if (!c.exec.running)
                    {
                        if (trimStep == 0) { Planner.ClearNodes(V); Planner.ChangeApAtPe(V, orbitAlt); c.exec.Start(); trimStep = 1; }
                        else if (trimStep == 1 && c.exec.done) { Planner.ClearNodes(V); if (Math.Abs(V.orbit.PeA - orbitAlt) < Math.Abs(V.orbit.ApA - orbitAlt)) Planner.CircularizeAtPe(V); else Planner.CircularizeAtAp(V); c.exec.Start(); trimStep = 2; }
                        else if (trimStep == 2 && c.exec.done) { Finish("Arrived: " + dest.bodyName + " orbit " + U.Dist(V.orbit.PeA) + " x " + U.Dist(V.orbit.ApA)); break; }
                        else if (c.exec.failed) { Fail(c.exec.status); break; }
                    }
                    c.exec.Tick();
                    status = "Orbit trim: " + c.exec.status;
                    break;
                }

                case St.Landing:
                {
                    c.lander.Tick();
                    status = c.lander.status;
                    if (c.lander.failed) { Fail(c.lander.status); break; }
                    if (c.lander.done)
                    {
                        Log("✓ " + c.lander.status);
                        // A stay and a return happen only away from home with the setting on; the
                        // stay length comes from the settings.
                        if (c.cfg.landReturn && dest != FlightGlobals.GetHomeBody())
                        {
                            surfaceUntil = U.Now + c.cfg.surfaceStay;
                            Go(St.Surface, "Stay on " + dest.bodyName + " for " + U.Time(c.cfg.surfaceStay) + ", then fly home");
                        }
                        else Finish(c.lander.status);
                    }
                    break;
                }

                case St.Surface:
                {
                    // The throttle is held at zero through the wait. Leaving the surface for any
                    // reason ends the mission instead of starting the return early.
                    c.Throttle(0);
                    if (!V.LandedOrSplashed) { Fail("Left the surface before lift-off"); break; }
                    status = "On " + V.mainBody.bodyName + ". Lifting off for " + FlightGlobals.GetHomeBody().bodyName +
                        " in " + U.Time(Math.Max(0, surfaceUntil - U.Now)) +
                        " (going on EVA stops the mission: press RETURN TO " + FlightGlobals.GetHomeBody().bodyName.ToUpper() + " when you're back in)";
                    // When the stay is over, BeginReturn makes the goal a landing at home and
                    // plans the route from the current body.
                    if (U.Now >= surfaceUntil) BeginReturn();
                    break;
                }
            }
        }
    }
}
