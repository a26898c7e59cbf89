/*
 * Draws two tabs of the in-flight panel with Unity IMGUI: the Mission tab and the Launch tab,
 * which edits the ascent settings kept in cfg. The Mission tab shows the running mission's log and
 * controls, or else a setup form for destination, goal and options that ends in a Δv check and
 * start buttons. These methods run on every IMGUI event, so the costly figures are recomputed only
 * on Repaint, after a few seconds or a change of inputs. Those figures are the transfer window,
 * the Δv budget and the stage rows, and they are cached in shared fields. BodyPicker and BodyRow
 * write the chosen world into pickBody, which MissionTab and DvCheck then read; a mission starts
 * by calling Run(mission) and then mission.Begin.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace KerbalAutoPilot
{
    public partial class Core : MonoBehaviour
    {
        // the running mission, written into its own tab
        void MissionLog()
        {
            // Only mouse and scroll-wheel events count as the player moving the view, so a scroll
            // change from layout or from following does not switch following off.
            Event e = Event.current;
            bool input = e.type == EventType.ScrollWheel || e.type == EventType.MouseDown
                || e.type == EventType.MouseUp || e.type == EventType.MouseDrag;
            if (logFollow)
            {
                // A value far past any real content height, so the scroll view opens at its bottom
                // and shows the newest line.
                logScroll.y = 1000000f;
            }
            // Snapshot taken before drawing, used after EndScrollView to tell whether this event
            // moved the view.
            Vector2 before = logScroll;
            logScroll = GUILayout.BeginScrollView(logScroll,
                GUILayout.Height(logViewH));
            GUILayout.BeginVertical();
            List<Mission.LogLine> lines = mission.log;
            // The line's kind picks its style and symbol: Done shares the Ok style with a star,
            // Note gets its own style, and Note and any other kind get no symbol.
            for (int i = 0; i < lines.Count; i++)
            {
                Mission.LogLine l = lines[i];
                GUIStyle st;
                string shown = l.text;
                if (l.kind == Mission.LogKind.Step) { st = th.logStep; shown = "▶ " + shown; }
                else if (l.kind == Mission.LogKind.Ok) { st = th.logOk; shown = "✓ " + shown; }
                else if (l.kind == Mission.LogKind.Bad) { st = th.logBad; shown = "✗ " + shown; }
                else if (l.kind == Mission.LogKind.Done) { st = th.logOk; shown = "★ " + shown; }
                else if (l.kind == Mission.LogKind.Note) st = th.logNote;
                else st = th.logInfo;
                GUILayout.BeginHorizontal();
                // Fixed widths of 72 for the time and 266 for the text keep every row aligned.
                GUILayout.Label(Mission.Met(l.met), th.logTime, GUILayout.Width(72));
                GUILayout.Label(shown, st, GUILayout.Width(266));
                GUILayout.EndHorizontal();
            }
            // Drawn inside the scroll view, so this line counts toward the measured content height
            // and is the one that following keeps in sight.
            if (mission.running)
            {
                // a live line for the step in progress: its own MET and what it is doing
                GUILayout.BeginHorizontal();
                GUILayout.Label(mission.ElapsedText, th.logTime, GUILayout.Width(72));
                // While waiting, this shows the step that the Continue button will start.
                GUILayout.Label(mission.waiting ? "Paused - next: " + mission.waitingFor
                    : "… " + mission.Detail, th.logNote, GUILayout.Width(266));
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
            // GetLastRect gives real sizes only on Repaint, so the inner vertical's height is
            // measured there and used on the next input event.
            if (e.type == EventType.Repaint)
            {
                logContentH = GUILayoutUtility.GetLastRect().height;
            }
            GUILayout.EndScrollView();
            // Worked example: content 1200 and view 300 give max 900, so scrolling to 895 keeps
            // following and scrolling to 880 turns it off.
            if (input && logScroll.y != before.y)
            {
                float max = Math.Max(0f, logContentH - logViewH);
                logFollow = logScroll.y >= max - 8f;   // at the bottom (within a line) or not
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(lines.Count + " entries"
                + (mission.running ? "  ·  " + mission.ElapsedText : string.Empty),
                th.muted);
            bool follow = GUILayout.Toggle(logFollow, "Follow newest", th.toggleButton,
                GUILayout.Width(120));
            // The toggle only flips logFollow when clicked, so a scroll that just changed
            // logFollow is not undone here.
            if (follow != logFollow) logFollow = !logFollow;
            GUILayout.EndHorizontal();
        }

        // the whole log as text, on the clipboard
        void CopyLog()
        {
            StringBuilder txt = new StringBuilder();
            // Each line becomes the MET, two spaces and the text; Note lines get three extra
            // spaces so they read as indented under the step above.
            foreach (Mission.LogLine l in mission.log)
            {
                txt.Append(Mission.Met(l.met)).Append("  ").Append(l.kind == Mission.LogKind.Note ? "   " : "")
                    .Append(l.text).Append('\n');
            }
            // Replaces the whole clipboard with the log text.
            GUIUtility.systemCopyBuffer = txt.ToString();
            ScreenMessages.PostScreenMessage("Mission log copied", 2f);
        }

        /// <summary>
        /// Picks between the log view and the setup form, then builds the chosen one.
        /// </summary>
        void MissionTab()
        {
            // The log view stays up after a mission ends as long as active is still mission and
            // the log has lines; the New mission button clears both so the form returns.
            if (mission.running || (active == mission && mission.log.Count > 0))
            {
                Card("MISSION TO " + (mission.dest != null ? mission.dest.bodyName.ToUpper() : string.Empty));
                MissionLog();
                if (mission.running && mission.waiting &&
                    GUILayout.Button("Continue:  " + mission.waitingFor, th.primary))
                {
                    mission.Continue();
                }
                Toggle("Pause before each step so I can fly in between", ref mission.pauseBetween);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Copy log", th.button)) CopyLog();
                if (GUILayout.Button("Debug report", th.button))
                {
                    // The text DebugReport returns finishes the sentence that begins "Copied to
                    // the".
                    reportMsg = "Copied to the " + DebugReport();
                    ScreenMessages.PostScreenMessage(reportMsg, 4f);
                }
                // Offered only when nothing runs; clearing active and the log makes the test above
                // false on the next event.
                if (!mission.running && GUILayout.Button("New mission", th.button))
                {
                    active = null;
                    mission.log.Clear();
                }
                GUILayout.EndHorizontal();
                EndCard();
                return;
            }

            Card("DESTINATION");
            // Set only once: the vessel's target if it is a celestial body, else the body the
            // vessel is at; after that, only the picker changes it.
            if (pickBody == null)
            {
                pickBody = vessel.targetObject is CelestialBody
                    ? (CelestialBody)vessel.targetObject
                    : vessel.mainBody;
            }
            BodyPicker(ref bodyScroll, 170f);
            // A null route means no path exists, and every later step that needs it is skipped;
            // the route's bodies are printed after the current body's name.
            List<CelestialBody> route = U.Path(vessel.mainBody, pickBody);
            if (route != null)
            {
                string path = vessel.mainBody.bodyName;
                foreach (CelestialBody b in route) path += "  →  " + b.bodyName;
                GUILayout.Label("Route: " + path, th.muted);
            }
            else
            {
                GUILayout.Label("No route to there.", th.statusBad);
            }
            // next transfer window for the first hop, refreshed every few seconds
            if (route != null && Event.current.type == EventType.Repaint &&
                Time.realtimeSinceStartup > winInfoAt)
            {
                // Throttled to once every 5 real seconds, and only on Repaint, because the planner
                // is too costly to run on every event.
                winInfoAt = Time.realtimeSinceStartup + 5f;
                // Cleared first, so a failed first hop or a NaN window leaves no stale text on
                // screen.
                winInfo = string.Empty;
                CelestialBody wnode, wnext;
                if (Planner.FirstHop(vessel.mainBody, route, out wnode, out wnext))
                {
                    double w = Planner.NextWindow(wnode, wnext);
                    if (!double.IsNaN(w))
                        winInfo = "Transfer window " + wnode.bodyName + " → " + wnext.bodyName + ": "
                            + (w - U.Now < 3600 ? "now" : "in " + U.Time(w - U.Now));
                }
            }
            if (route != null && winInfo.Length > 0) GUILayout.Label(winInfo, th.value);
            EndCard();

            Card("GOAL");
            GUILayout.BeginHorizontal();
            // The three toggles act as radio buttons: each stays on while its goal is chosen, and
            // clicking the chosen one again returns false and changes nothing.
            if (GUILayout.Toggle(pickGoal == Mission.Goal.Orbit, "Orbit", th.toggleButton))
            {
                pickGoal = Mission.Goal.Orbit;
            }
            if (GUILayout.Toggle(pickGoal == Mission.Goal.Land, "Land", th.toggleButton))
            {
                pickGoal = Mission.Goal.Land;
            }
            if (GUILayout.Toggle(pickGoal == Mission.Goal.Flyby, "Fly-by", th.toggleButton))
            {
                pickGoal = Mission.Goal.Flyby;
            }
            GUILayout.EndHorizontal();
            if (pickGoal != Mission.Goal.Land)
            {
                // The altitude is kept in km here and turned into metres only when passed to
                // DvCheck or Begin.
                Num("Orbit / fly-by altitude", ref misAltKm, 5, 1, 100000, "0", "km");
                double minAlt = U.MinOrbitAlt(pickBody) / 1000.0;
                // Only a warning: misAltKm is left as typed, and the label says the lower limit
                // will be used instead.
                if (misAltKm < minAlt)
                {
                    GUILayout.Label("That's "
                        + (pickBody.atmosphere ? "inside the atmosphere" : "below the mountains")
                        + " of " + pickBody.bodyName + ": it will use " + minAlt.ToString("0")
                        + " km instead.", th.statusBad);
                }
            }
            Toggle("Pause before each step so I can fly in between", ref mission.pauseBetween);
            Toggle("Orbit round the equator, going east (the way the planet spins)",
                ref cfg.arriveEquatorial);
            if (cfg.arriveEquatorial)
            {
                // The flattening budget is shown only while the equatorial option is on.
                Num("Most to spend flattening an orbit", ref cfg.planeFixMax, 10, 0, 1000, "0", "m/s");
                GUILayout.Label("Course corrections aim the arrival at 0° tilt and the right way "
                    + "round while it's cheap. If an orbit still ends up tilted, it's flattened at "
                    + "the equator crossing, up to this much.", th.muted);
            }
            Toggle("Aerobrake at planets with air (saves fuel, takes longer)", ref cfg.aerobrake);
            if (cfg.aerobrake)
            {
                GUILayout.Label("A small capture burn into a long orbit, then dips through the "
                    + "top of the air each time round until the orbit is small, then lifts the low "
                    + "point back out. Each dip is set from how much the last one slowed you. Not "
                    + "used for Kerbin re-entry (that goes straight in).", th.muted);
            }
            Toggle("Set alarms in the stock alarm clock (transfer burns, arrivals)", ref cfg.alarms);
            Toggle("Apollo-style: after the transfer burn, turn the orbiter round, dock with "
                + "the lander and pull it free", ref cfg.tdeEnabled);
            if (cfg.tdeEnabled)
            {
                GUILayout.Label("Needs two free docking ports (orbiter nose + lander top) and "
                    + "the staging set up like a Saturn V: next stage separates the orbiter, "
                    + "the one after releases the lander. The orbiter then flies the rest of "
                    + "the way.", th.muted);
            }
            if (pickGoal == Mission.Goal.Land)
            {
                NavWaypoint wp = NavWaypoint.fetch;
                bool wp_ok = wp != null && wp.IsActive && wp.Body == pickBody;
                // The spot counts as the waypoint only if it is on this body and carries the name
                // "the waypoint" that SetLandSpot is given below.
                bool atWaypoint = landSpot && landBody == pickBody && landName == "the waypoint";
                if (wp_ok)
                {
                    bool on = GUILayout.Toggle(atWaypoint,
                        "Land at the active waypoint on " + pickBody.bodyName, th.check);
                    // Checking copies the waypoint's latitude and longitude into the landing spot,
                    // while unchecking only clears landSpot and leaves the old coordinates in
                    // place.
                    if (on && !atWaypoint) SetLandSpot(pickBody, wp.Latitude, wp.Longitude, "the waypoint");
                    else if (!on && atWaypoint) landSpot = false;
                }
                else if (landSpot && landBody == pickBody)
                {
                    GUILayout.Label("Landing at " + landName + " (set on the Land tab)", th.muted);
                }
                Toggle("Apollo landing: only the lander goes down, the orbiter waits in orbit",
                    ref cfg.apolloLanding);
                if (cfg.apolloLanding)
                {
                    // surfaceStay is one setting shared with the non-Apollo return below, so
                    // changing it in either place changes both.
                    Num("Time on the surface", ref cfg.surfaceStay, 10, 0, 3600, "0", "s");
                    Toggle("Then fly everyone home to Kerbin and splash down", ref cfg.apolloReturn);
                }
                else if (pickBody != FlightGlobals.GetHomeBody())
                {
                    Toggle("Then fly home to " + FlightGlobals.GetHomeBody().bodyName + " and land",
                        ref cfg.landReturn);
                    if (cfg.landReturn)
                    {
                        Num("Time on the surface", ref cfg.surfaceStay, 10, 0, 3600, "0", "s");
                        GUILayout.Label("Needs a capsule with its own heat shield and parachute, "
                            + "on a decoupler above the engine section (it's dropped before "
                            + "re-entry). Extra parachutes on the engine section are used for this "
                            + "landing; the capsule's are kept for home.", th.muted);
                    }
                }
            }
            EndCard();

            if (route != null)
            {
                // The return leg is counted only for a landing, using apolloReturn or landReturn
                // to match the landing style in force.
                DvCheck(pickBody, pickGoal, misAltKm * 1000.0,
                    pickGoal == Mission.Goal.Land && (cfg.apolloLanding ? cfg.apolloReturn : cfg.landReturn));
            }

            // Hidden only once the vessel is landed or splashed on the home body.
            if (vessel.mainBody != FlightGlobals.GetHomeBody() || !vessel.LandedOrSplashed)
            {
                if (GUILayout.Button("RETURN TO " + FlightGlobals.GetHomeBody().bodyName.ToUpper()
                    + " AND LAND", th.button, GUILayout.Height(28)))
                {
                    Run(mission);
                    // A landing needs no orbit height, so 0 is passed.
                    mission.Begin(FlightGlobals.GetHomeBody(), Mission.Goal.Land, 0);
                    logFollow = true;
                }
            }
            if (route != null &&
                GUILayout.Button("GO TO " + pickBody.bodyName.ToUpper(), th.primary))
            {
                Run(mission);
                mission.Begin(pickBody, pickGoal, misAltKm * 1000.0);
                // Following is switched on so the new mission's first lines stay in view.
                logFollow = true;
            }
            GUILayout.Label("Hold any steering key to fly by hand. The autopilot picks back up "
                + "when you let go. Use the trim buttons above to nudge it without stopping.", th.muted);
        }

        /// <summary>
        /// Compares the Δv the mission needs with what the ship has, and shows a verdict, a
        /// breakdown and a warning for weak lift-off thrust.
        /// </summary>
        void DvCheck(CelestialBody dest, Mission.Goal goal, double alt, bool home)
        {
            Card("Δv CHECK");
            // Returns before any cached value is read, so nothing is drawn from figures Budget has
            // not got ready.
            if (!Budget.Ready(vessel))
            {
                GUILayout.Label("Working out the ship's Δv… (KSP's Δv readout must be on "
                    + "in the game settings)", th.muted);
                EndCard();
                return;
            }
            // The key joins destination, goal, altitude, return flag and vessel id; any change to
            // these forces a fresh budget on the next Repaint.
            string key = dest.bodyName + goal + alt + home + vessel.id;
            // A null dvLegs forces the first build even outside Repaint, so the code below always
            // has data to draw.
            if (dvLegs == null
                || (Event.current.type == EventType.Repaint && (key != dvCacheKey || U.Now - dvCacheAt > 2)))
            {
                dvRows = Budget.Stages(vessel);
                dvLegs = Budget.Mission(vessel, dest, goal, alt, home);
                // Counted as landed only on a world with an atmosphere, and that flag is what
                // Budget.Total receives.
                bool landed = vessel.LandedOrSplashed && vessel.mainBody.atmosphere;
                dvHave = Budget.Total(vessel, landed);
                dvCacheKey = key;
                dvCacheAt = U.Now;
            }
            double need = Budget.Sum(dvLegs);
            double spare = dvHave - need;
            // Worked example: with need 4000, having 4300 leaves 300, which is under 400 and so
            // "Tight"; 5000 leaves 1000 and is "Plenty"; 3500 is "500 m/s short".
            GUIStyle col = spare < 0 ? th.statusBad : spare < need * 0.1 ? th.value : th.status;
            string verdict = spare < 0 ? "Probably not enough: about " + (-spare).ToString("#,0") + " m/s short"
                : spare < need * 0.1 ? "Tight: only about " + spare.ToString("#,0") + " m/s to spare"
                : "Plenty: about " + spare.ToString("#,0") + " m/s to spare";
            GUILayout.Label(verdict, col);
            Row("Mission needs", "≈ " + need.ToString("#,0") + " m/s");
            Row("Ship has", "≈ " + dvHave.ToString("#,0") + " m/s");
            if (Fold("Breakdown", ref dvOpen))
            {
                foreach (Budget.Leg l in dvLegs)
                    Row(l.what, l.dv.ToString("#,0") + " m/s");
                GUILayout.Label("Rough estimate from typical flight paths. A lander's own "
                    + "fuel is counted in the ship's total even though only the lander uses it.", th.muted);
                EndFold();
            }
            List<Budget.StageRow> rows = dvRows;
            // rows[0] is read as the first stage to burn, and a sea-level TWR under 1.15 on the
            // ground draws a warning.
            if (vessel.LandedOrSplashed && rows.Count > 0 && rows[0].twrAsl < 1.15)
            {
                GUILayout.Label("First stage thrust-to-weight is only " + rows[0].twrAsl.ToString("0.00")
                    + ": it will struggle to leave the pad.", th.statusBad);
            }
            EndCard();
        }

        /// <summary>
        /// Lists each stage's vacuum and sea-level Δv, TWR and burn time, plus the total in vacuum.
        /// </summary>
        void StageTable()
        {
            Card("STAGES (Δv)");
            if (!Budget.Ready(vessel))
            {
                GUILayout.Label("Working it out… (KSP's Δv readout must be on in the game settings)", th.muted);
                EndCard();
                return;
            }
            // rebuilt at most once a second, on repaint
            if (Event.current.type == EventType.Repaint && U.Now - stageRowsAt > 1)
            {
                stageRows = Budget.Stages(vessel);
                stageRowsAt = U.Now;
            }
            List<Budget.StageRow> rows = stageRows;
            if (rows.Count == 0)
            {
                GUILayout.Label("No stages with engines and fuel.", th.muted);
                EndCard();
                return;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Stage", th.muted, GUILayout.Width(50));
            GUILayout.Label("Vacuum", th.muted, GUILayout.Width(80));
            GUILayout.Label("Sea level", th.muted, GUILayout.Width(80));
            GUILayout.Label("TWR", th.muted, GUILayout.Width(50));
            GUILayout.Label("Burn", th.muted);
            GUILayout.EndHorizontal();
            // The total adds up vacuum Δv only; the sea-level column is not summed.
            double total = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                Budget.StageRow r = rows[i];
                total += r.vac;
                GUILayout.BeginHorizontal();
                GUILayout.Label(r.stage.ToString(), th.value, GUILayout.Width(50));
                GUILayout.Label(r.vac.ToString("#,0"), th.value, GUILayout.Width(80));
                GUILayout.Label(r.asl.ToString("#,0"), th.value, GUILayout.Width(80));
                // Sea-level TWR is shown while landed, since that is what the ship needs to lift
                // off; vacuum TWR is shown otherwise.
                double twr = vessel.LandedOrSplashed ? r.twrAsl : r.twrVac;
                GUILayout.Label(twr.ToString("0.00"), th.value, GUILayout.Width(50));
                GUILayout.Label(U.Time(r.burn), th.value);
                GUILayout.EndHorizontal();
            }
            Row("Total (vacuum)", total.ToString("#,0") + " m/s");
            EndCard();
        }

        void SetLandSpot(CelestialBody b, double lat, double lon, string name)
        {
            // All five fields are set together, so the landing body, coordinates and name always
            // belong to the same spot.
            landSpot = true;
            landBody = b; landLat = lat; landLon = lon; landName = name;
        }

        // the solar system as a tree, in a scroll view
        void BodyPicker(ref Vector2 scroll, float height)
        {
            // The tree starts from the first entry of FlightGlobals.Bodies as its root, and
            // BodyRow walks down from there.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(height));
            if (FlightGlobals.Bodies.Count > 0)
                BodyRow(FlightGlobals.Bodies[0], 0);
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Draws one body as a selectable row, indented 14 px for each level, and then its moons,
        /// nearest first.
        /// </summary>
        void BodyRow(CelestialBody b, int depth)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(depth * 14);
            string name = b.bodyName
                + (b == vessel.mainBody ? "   (here)" : string.Empty)
                + (vessel.targetObject as CelestialBody == b ? "   (target)" : string.Empty);
            // The toggle returns true on every event while its row is chosen, so the pickBody != b
            // test keeps the change to the click that really switches worlds.
            if (GUILayout.Toggle(pickBody == b, name, bodyRow) && pickBody != b)
            {
                pickBody = b;
                // keep a sane default when you jump between worlds with different sizes
                misAltKm = Math.Max(misAltKm, U.SafeOrbitAlt(b) / 1000.0);
            }
            GUILayout.EndHorizontal();
            // A copy is sorted so the body's own list keeps its order; it is sorted by semi-major
            // axis, closest orbit first.
            List<CelestialBody> kids = new List<CelestialBody>(b.orbitingBodies);
            kids.Sort(delegate (CelestialBody a, CelestialBody c)
            {
                return a.orbit.semiMajorAxis.CompareTo(c.orbit.semiMajorAxis);
            });
            foreach (CelestialBody k in kids) BodyRow(k, depth + 1);
        }

        // ----------------------------------------------------------------- gui

        void LaunchTab()
        {
            CelestialBody here = vessel.mainBody;
            Card("TARGET ORBIT  ·  " + here.bodyName.ToUpper());
            // The altitude is edited in km and stored back in metres every frame, so cfg.ascAlt
            // always stays in metres.
            double km = cfg.ascAlt / 1000.0;
            Num("Altitude", ref km, 5, 1, 100000, "0", "km");
            cfg.ascAlt = km * 1000.0;
            Num("Heading", ref cfg.ascHdg, 1, 0, 360, "0", "°");
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Empty, GUILayout.Width(60));
            // Presets: 90 is east, 0 is north for a polar orbit, and 270 is west for a retrograde
            // orbit.
            if (GUILayout.Button("East 90", th.button)) cfg.ascHdg = 90;
            if (GUILayout.Button("Polar 0", th.button)) cfg.ascHdg = 0;
            if (GUILayout.Button("Retro 270", th.button)) cfg.ascHdg = 270;
            GUILayout.EndHorizontal();
            Toggle("Circularize automatically", ref cfg.autoCirc);
            if (cfg.autoCirc)
            {
                GUILayout.BeginHorizontal();
                // Two toggles used as a radio pair: clicking either sets circNow, and the one
                // already on does nothing when clicked.
                if (GUILayout.Toggle(!cfg.circNow, "At apoapsis (cheapest)", th.toggleButton))
                    cfg.circNow = false;
                if (GUILayout.Toggle(cfg.circNow, "Right away, once out of the air", th.toggleButton))
                    cfg.circNow = true;
                GUILayout.EndHorizontal();
                if (cfg.circNow)
                    GUILayout.Label("Burns as soon as it's above " + U.Dist(U.MinOrbitAlt(vessel.mainBody))
                        + ", making the orbit round at that height. Saves the wait, costs "
                        + "some extra fuel.", th.muted);
            }
            if (cfg.autoCirc)
            {
                Toggle("Burn straight into orbit instead of cutting the engines at apoapsis",
                    ref cfg.directInsertion);
            }
            Toggle("Stiffen the rocket at launch (autostrut, stops bendy stacks wobbling)", ref cfg.stiffenRocket);
            Toggle("Line up for the circularization burn while coasting", ref cfg.preAlign);
            EndCard();

            // Counts as running only when the ascent is the active program and is flying;
            // otherwise the label depends on whether the ship is on the ground.
            bool running = active == ascent && ascent.running;
            if (GUILayout.Button(running ? "RESTART ASCENT" : (vessel.LandedOrSplashed ? "LAUNCH" : "ENGAGE ASCENT"), th.primary))
            {
                // Every label leads to the same call, which restarts the ascent if it is already
                // running.
                Run(ascent);
            }
            // Only a warning: cfg.ascAlt is left as typed, and the message names the lower height
            // that will be used.
            if (cfg.ascAlt < U.MinOrbitAlt(here))
            {
                string why = here.atmosphere
                    ? "That's inside the atmosphere (" + U.Dist(here.atmosphereDepth) + ")"
                    : "That's too low";
                GUILayout.Label(why + ": it will go to " + U.Dist(U.MinOrbitAlt(here)) + " instead.",
                    th.statusBad);
            }

            if (Fold("GRAVITY TURN", ref foldTurn))
            {
                Toggle("Automatic turn (good defaults for this planet)", ref cfg.autoTurn);
                if (!cfg.autoTurn)
                {
                    // The turn altitudes are edited in km and written back in metres right after
                    // each field.
                    double ts = cfg.turnStartAlt / 1000.0, te = cfg.turnEndAlt / 1000.0;
                    Num("Start turning at", ref ts, 0.5, 0, 1000, "0.0", "km");
                    cfg.turnStartAlt = ts * 1000.0;
                    Num("...or at speed", ref cfg.turnSpeed, 10, 0, 2000, "0", "m/s");
                    Num("Flat by", ref te, 5, 1, 1000, "0", "km");
                    cfg.turnEndAlt = te * 1000.0;
                }
                Num("Final pitch", ref cfg.turnEndAngle, 1, -10, 45, "0", "°");
                // The shape runs from 0.2 to 1.0 and is shown as a percent, so 0.35 reads "35%".
                Slider("Turn shape", ref cfg.turnShape, 0.2, 1.0, 0.01,
                    (cfg.turnShape * 100.0).ToString("0") + "%");
                GUILayout.Label("Lower shape = tips over sooner, flatter and cheaper"
                    + " but harder on the rocket.", th.muted);
                ProfileGraph();
                EndFold();
            }

            if (Fold("LIMITS & STABILITY", ref foldLimits))
            {
                Num("Max angle off airflow", ref cfg.maxAoA, 0.5, 0.5, 45, "0.0", "°");
                Num("Relax that limit below", ref cfg.aoaFadeQ, 0.5, 0, 50, "0.0", "kPa");
                // A value of 0 switches this limit off, as the label says; the same holds for the
                // TWR limit below.
                Num("Max dynamic pressure (0 = off)", ref cfg.maxQ, 1, 0, 200, "0", "kPa");
                Num("Max TWR low down (0 = off)", ref cfg.maxTwr, 0.1, 0, 10, "0.0", string.Empty);
                Toggle("Corrective steering (pull back onto the profile)", ref cfg.correctiveSteering);
                if (cfg.correctiveSteering)
                    Num("Correction gain", ref cfg.correctiveGain, 0.05, 0, 2, "0.00", string.Empty);
                Num("Lining up starts below", ref cfg.preAlignQ, 0.25, 0, 10, "0.00", "kPa");
                EndFold();
            }

            if (Fold("ROLL", ref foldRoll))
            {
                Toggle("Hold a fixed roll on the way up (Force Roll)", ref cfg.forceRoll);
                if (cfg.forceRoll)
                {
                    // The roll angles and the height where rolling starts are shown only while
                    // Force Roll is on.
                    Num("Roll going up", ref cfg.verticalRoll, 5, -180, 180, "0", "°");
                    Num("Roll in the turn", ref cfg.turnRoll, 5, -180, 180, "0", "°");
                    Num("Start rolling above", ref cfg.rollAltitude, 10, 0, 5000, "0", "m");
                }
                EndFold();
            }
        }
    }
}
