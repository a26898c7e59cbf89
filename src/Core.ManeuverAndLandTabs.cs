/*
 * Draws the flight window's pitch-versus-altitude ascent graph and its maneuver and landing tabs,
 * all as Unity immediate-mode GUI called on every GUI event. The graph is rebuilt into a cached
 * texture only on Repaint and at most every 0.4 s, then drawn on every event. The maneuver tab
 * sends button presses to Planner, always clearing old nodes first, and writes Planner's outcome
 * to planMsg for display. The landing tab keeps the chosen spot in shared fields (landSpot,
 * landBody, landName, landLat, landLon), changed only through SetLandSpot. It refreshes that
 * spot's slope and sun readings at most once a second.
 */
using KSP.UI.Screens;
using System;
using UnityEngine;

namespace KerbalAutoPilot {
    public partial class Core : MonoBehaviour {

        #region Profile graph + maneuver/land tabs

        private void ProfileGraph() {
            // The texture is made once and kept across scene changes by HideAndDontSave, so later
            // calls only repaint its pixels.
            if (graphTex == null) { graphTex = new Texture2D(360, 110, TextureFormat.RGBA32, false); graphTex.hideFlags = HideFlags.HideAndDontSave; }
            var b = vessel.mainBody;
            // The horizontal axis runs 5% past the higher of the target altitude and the turn-end
            // altitude, e.g. 80 km and 70 km give a right edge at 84 km.
            double topAlt = Math.Max(cfg.ascAlt, ascent.TurnEndAlt(b)) * 1.05;
            // Pixels are rebuilt only on Repaint and throttled by graphNext on real time, so other
            // GUI events and paused time still reuse the last texture.
            if (Event.current.type == EventType.Repaint && Time.realtimeSinceStartup > graphNext) {
                graphNext = Time.realtimeSinceStartup + 0.4f;
                var bg = new Color(0.04f, 0.05f, 0.06f, 0.9f); var grid = new Color(0.2f, 0.22f, 0.26f, 1f);
                var px = new Color[360 * 110];
                for (int i = 0; i < px.Length; i++) px[i] = bg;
                // Integer division puts the two grid lines at rows 36 and 73, splitting the 110
                // rows into thirds.
                for (int g = 1; g < 3; g++) { int row = g * 110 / 3; for (int x = 0; x < 360; x++) px[row * 360 + x] = grid; }
                if (b.atmosphere) { // dashed line where the air ends
                    // The atmosphere edge maps to a column by the same altitude scale as the
                    // profile, e.g. 70 km of air over an 84 km axis gives column 299; drawing
                    // every third row makes it dotted.
                    int top = (int)(b.atmosphereDepth / topAlt * 359.0);
                    for (int y = 0; y < 110; y += 3) if (top < 360) px[y * 360 + top] = new Color(0.3f, 0.5f, 0.8f);
                }
                // planned: bright accent line through every sample
                double turnStart = ascent.TurnBegan >= 0 ? ascent.TurnBegan : ascent.TurnStartAlt(b);
                int prev = -1;
                for (int x = 0; x < 360; x++) {
                    // Column x stands for altitude topAlt·x/359, so column 359 is exactly the
                    // right-hand label's altitude.
                    double a = topAlt * x / 359.0, p = ascent.ProfilePitch(b, a, turnStart);
                    // Pitch 0–90° spans rows 2–108, e.g. 45° lands on row 55; SetPixels fills from
                    // the bottom row, so level flight is low and vertical is high.
                    int y = (int)U.Clamp(p / 90.0 * 106.0 + 2.0, 0, 109);
                    int from = prev < 0 ? y : prev;
                    // Every row between the previous and current sample is filled, and one extra
                    // row above, so steep pitch changes still draw as an unbroken line two pixels
                    // thick.
                    for (int yy = Math.Min(y, from); yy <= Math.Max(y, from); yy++) { px[yy * 360 + x] = Theme.Accent; if (yy + 1 < 110) px[(yy + 1) * 360 + x] = Theme.Accent; }
                    prev = y;
                }
                if (!vessel.LandedOrSplashed) { // you: where you are now and the pitch you're holding
                    int mx = (int)U.Clamp(vessel.altitude / topAlt * 359.0, 0, 359);
                    double pitch = U.CurrentPitch(vessel, vessel.ReferenceTransform.up);
                    int my = (int)U.Clamp(pitch / 90.0 * 106.0 + 2.0, 0, 109);
                    // A filled disc of radius 3 (dx²+dy² ≤ 9) marks the craft, and pixels falling
                    // outside the texture are skipped near the edges.
                    for (int dy = -3; dy <= 3; dy++) for (int dx = -3; dx <= 3; dx++) {
                            int xx = mx + dx, yy = my + dy;
                            if (xx < 0 || xx >= 360 || yy < 0 || yy >= 110 || dx * dx + dy * dy > 9) continue;
                            px[yy * 360 + xx] = Theme.Info;
                        }
                }
                // Apply uploads the pixel changes so DrawTexture shows them.
                graphTex.SetPixels(px); graphTex.Apply();
            }
            GUILayout.Label("Pitch vs altitude  (blue = you, dotted = edge of air)", th.muted);
            var r = GUILayoutUtility.GetRect(360, 110, GUILayout.ExpandWidth(false));
            GUI.DrawTexture(r, graphTex);
            GUILayout.BeginHorizontal();
            GUILayout.Label("0 km   ·   90° at top", th.muted);
            GUILayout.FlexibleSpace();
            GUILayout.Label(U.Dist(topAlt), th.muted);
            GUILayout.EndHorizontal();
        }

        void ManeuverTab() {
            string why;
            // When Planner refuses, only its reason is shown and the rest of the tab is not laid
            // out.
            if (!Planner.CanPlan(vessel, out why)) { GUILayout.Label(why, th.statusBad); return; }
            Card("CHANGE ORBIT");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Circularize now", th.button)) {
                var b = vessel.mainBody;
                if (vessel.LandedOrSplashed) planMsg = "You're on the ground";
                else if (b.atmosphere && vessel.altitude < b.atmosphereDepth)
                    planMsg = "Still in the air: wait until you're above " + U.Dist(b.atmosphereDepth);
                else { Planner.ClearNodes(vessel); var up = U.Up(vessel);
                    // Horizontal speed is orbital velocity with its component along local up
                    // removed.
                    double hvel = Vector3d.Exclude(up, vessel.obt_velocity).magnitude;
                    // Circular speed is √(μ/r), e.g. μ = 3.5e12 and r = 7e5 m give about 2236 m/s.
                    double circ = Math.Sqrt(b.gravParameter / vessel.orbit.radius);
                    // The estimate combines the horizontal shortfall with cancelling vertical
                    // speed, e.g. circ 2236, hvel 2100 and 50 m/s climb give √(136² + 50²) ≈ 145
                    // m/s.
                    double dvN = Math.Sqrt((circ - hvel) * (circ - hvel) + vessel.verticalSpeed * vessel.verticalSpeed);
                    Planner.CircularizeNow(vessel, stats.BurnTime(dvN)); planMsg = "Node placed a few seconds ahead (" + dvN.ToString("0") + " m/s): EXECUTE to burn"; }
            }
            if (GUILayout.Button("Circularize at Ap", th.button)) { Planner.ClearNodes(vessel); Planner.CircularizeAtAp(vessel); planMsg = "Node placed at apoapsis"; }
            if (GUILayout.Button("Circularize at Pe", th.button)) { Planner.ClearNodes(vessel); Planner.CircularizeAtPe(vessel); planMsg = "Node placed at periapsis"; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            NumInline("New apoapsis", ref apKm, 10, 0, 1000000.0, "0", "km");
            // Inputs are kept in km and passed to Planner in metres; the periapsis field below
            // allows down to −1000 km.
            if (GUILayout.Button("Set", th.button, GUILayout.Width(44))) { Planner.ClearNodes(vessel); Planner.ChangeApAtPe(vessel, apKm * 1000.0); planMsg = "Apoapsis change planned"; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            NumInline("New periapsis", ref peKm, 10, -1000.0, 1000000.0, "0", "km");
            if (GUILayout.Button("Set", th.button, GUILayout.Width(44))) { Planner.ClearNodes(vessel); Planner.ChangePeAtAp(vessel, peKm * 1000.0); planMsg = "Periapsis change planned"; }
            GUILayout.EndHorizontal();
            EndCard();

            Card("TRANSFER");
            // A transfer target must exist before the picker and the button label read pickBody,
            // so it defaults to the current body.
            if (pickBody == null) pickBody = vessel.mainBody;
            BodyPicker(ref xferBodyScroll, 110);
            Num("Arrive with periapsis", ref xferPeKm, 5, -100, 1000000.0, "0", "km");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Plan transfer to " + pickBody.bodyName, th.button)) {
                Planner.ClearNodes(vessel);
                // Planner reports success or failure through planMsg, shown below the card
                // whenever it is not empty.
                Planner.PlanTransfer(vessel, pickBody, xferPeKm * 1000.0, out planMsg);
            }
            if (GUILayout.Button("Fine-tune course", th.button)) {
                Planner.ClearNodes(vessel);
                Planner.PlanCorrection(vessel, pickBody, xferPeKm * 1000.0, out planMsg);
            }
            GUILayout.EndHorizontal();
            EndCard();
            if (planMsg != string.Empty) GUILayout.Label(planMsg, th.status);

            Card("EXECUTE");
            var nodes = vessel.patchedConicSolver.maneuverNodes;
            if (nodes.Count > 0) {
                // Only the first node's Δv and timing are shown, and later nodes are just counted.
                var n = nodes[0]; var dv = n.GetBurnVector(vessel.orbit).magnitude;
                Row("Next node", dv.ToString("0.0") + " m/s in " + U.Time(n.UT - U.Now));
                Row("Burn time", U.Time(stats.BurnTime(dv)) + (nodes.Count > 1 ? "   (+" + (nodes.Count - 1) + " more)" : string.Empty));
            } else GUILayout.Label("No maneuver nodes.", th.muted);
            GUILayout.BeginHorizontal();
            // The && short-circuit keeps these buttons out of the layout entirely when there are
            // no nodes.
            if (nodes.Count > 0 && GUILayout.Button("EXECUTE NODE", th.primary)) Run(exec);
            if (nodes.Count > 0 && GUILayout.Button("Delete all", th.button, GUILayout.Width(80), GUILayout.Height(32))) { Planner.ClearNodes(vessel); planMsg = string.Empty; }
            GUILayout.EndHorizontal();
            // Fold returns whether the section is open, and EndFold is called only in that case to
            // pair with it.
            if (Fold("BURN TUNING", ref foldBurn)) {
                Toggle("Auto-warp to burns", ref cfg.autoWarp);
                Num("Stop warping before burn", ref cfg.warpLead, 5, 5, 600, "0", "s");
                Num("Done when within", ref cfg.burnTolerance, 0.05, 0.01, 10, "0.00", "m/s");
                Num("Full throttle only within", ref cfg.burnAlign, 0.5, 0.5, 45.0, "0.0", "°");
                Num("Cut throttle beyond", ref cfg.burnStopAngle, 1, 2, 90.0, "0", "°");
                EndFold();
            }
            EndCard();
        }

        void LandTab() {
            var b = vessel.mainBody;
            Card("LAND ON " + b.bodyName.ToUpper());
            GUILayout.Label(b.atmosphere
                ? "Drops periapsis into the air, holds retrograde, opens parachutes, and uses engines for the last bit if it has them."
                : "Deorbit burn, a suicide burn timed off the radar altitude, then a gentle vertical touchdown.", th.muted);
            // The low-TWR warning appears only on airless bodies, where no parachutes can help.
            Row("Engine TWR here", stats.twr.ToString("0.00") + (stats.twr < 1.2 && !b.atmosphere ? "   too low to land safely" : string.Empty));
            Row("Radar altitude", U.Dist(vessel.radarAltitude));
            EndCard();
            // Pressing while landed does nothing; the label just reports the state.
            if (GUILayout.Button(vessel.LandedOrSplashed ? "(LANDED)" : "LAND NOW", th.primary) && !vessel.LandedOrSplashed) Run(lander);
            if (vessel.mainBody != FlightGlobals.GetHomeBody())
                if (GUILayout.Button("RETURN TO " + FlightGlobals.GetHomeBody().bodyName.ToUpper() + " AND LAND", th.button, GUILayout.Height(28))) { Run(mission); mission.Begin(FlightGlobals.GetHomeBody(), Mission.Goal.Land, 0); tab = 0; shrinkNext = true; }

            Card("WHERE TO LAND");
            GUILayout.BeginHorizontal();
            // "Anywhere" shows as selected when no spot is set or the spot belongs to another
            // body; clicking it clears only a spot on this body.
            bool wantedAnywhere = !landSpot || landBody != b;
            if (GUILayout.Toggle(wantedAnywhere, "Anywhere good", th.toggleButton) && landSpot && landBody == b) landSpot = false;
            var tgt = vessel.targetObject != null ? vessel.targetObject.GetVessel() : null;
            bool tgtOk = tgt != null && tgt != vessel && tgt.mainBody == b && tgt.LandedOrSplashed;
            GUI.enabled = tgtOk;
            // Each spot button shows as on when landName matches, and re-aims only when clicked
            // while another spot is active, so SetLandSpot is not called every frame; GUI.enabled
            // greys out invalid choices, and the tgtOk and wpOk checks are repeated in the
            // conditions.
            if (GUILayout.Toggle(landSpot && landName == (tgt != null ? tgt.vesselName : "?"), "Target", th.toggleButton) && tgtOk && (!landSpot || landName != tgt.vesselName)) SetLandSpot(b, tgt.latitude, tgt.longitude, tgt.vesselName);
            var wp = NavWaypoint.fetch;
            bool wpOk = wp != null && wp.IsActive && wp.Body == b;
            GUI.enabled = wpOk;
            if (GUILayout.Toggle(landSpot && landName == "the waypoint", "Waypoint", th.toggleButton) && wpOk && (!landSpot || landName != "the waypoint")) SetLandSpot(b, wp.Latitude, wp.Longitude, "the waypoint");
            bool atHome = b == FlightGlobals.GetHomeBody();
            GUI.enabled = atHome;
            // Fixed coordinates named "KSC", offered only on the home body.
            if (GUILayout.Toggle(landSpot && landName == "KSC", "KSC", th.toggleButton) && atHome && (!landSpot || landName != "KSC")) SetLandSpot(b, -0.0972, -74.5577, "KSC");
            GUI.enabled = true;
            if (GUILayout.Toggle(landSpot && landName == "the coordinates", "Coordinates", th.toggleButton) && (!landSpot || landName != "the coordinates")) SetLandSpot(b, spotLatIn, spotLonIn, "the coordinates");
            GUILayout.EndHorizontal();
            if (landSpot && landName == "the coordinates") {
                // The old values are kept so the spot is re-aimed only when an edit actually
                // changed latitude or longitude.
                double plat = spotLatIn, plon = spotLonIn;
                Num("Latitude", ref spotLatIn, 0.5, -90, 90, "0.000", "°");
                Num("Longitude", ref spotLonIn, 0.5, -180, 180, "0.000", "°");
                if (plat != spotLatIn || plon != spotLonIn) SetLandSpot(b, spotLatIn, spotLonIn, "the coordinates");
            }
            // A spot chosen on another body is kept and only reported until a spot is picked here.
            if (landSpot && landBody != b) GUILayout.Label("Set to land at " + landName + " on " + landBody.bodyName + ". Choose a spot here to change it.", th.muted);
            else if (landSpot) {
                // Slope and sun are recomputed only on the Layout event and at most once a second,
                // and every other event reuses the cached spotSlope and spotSun.
                if (Event.current.type == EventType.Layout && Time.realtimeSinceStartup > spotInfoAt) {
                    spotInfoAt = Time.realtimeSinceStartup + 1f;
                    spotSlope = LandingSite.Rough(b, landLat, landLon, 20, 120);
                    // The sun check is given the unit direction from the body's centre to the spot
                    // at zero altitude.
                    spotSun = LandingSite.SunElevation(b, (b.GetWorldSurfacePosition(landLat, landLon, 0) - b.position).normalized);
                }
                Row("Aiming for", landName + "  (" + landLat.ToString("0.000") + "°, " + landLon.ToString("0.000") + "°)");
                // Positive sun elevation means above the horizon; zero or below is shown as dark.
                Row("There now", "slope " + spotSlope.ToString("0") + "°, sun " + (spotSun > 0 ? spotSun.ToString("0") + "° up" : "down (dark)"));
                Num("Biggest plane change allowed", ref cfg.landMaxPlane, 1, 1, 60, "0", "°");
                if (b.atmosphere) {
                    Num("Allow for drag (aim past by)", ref cfg.landAirLead, 0.5, -10, 20, "0.0", "°");
                    GUILayout.Label("With air in the way this is rough: expect to land within tens of km. Raise \"aim past by\" if you keep landing short.", th.muted);
                } else GUILayout.Label("Times the descent and folds a plane change into the deorbit burn, leans the braking burn toward the spot, then settles on the flattest patch within 100 m of it.", th.muted);
            } else GUILayout.Label("Anywhere good: flat ground in daylight under your path (moons, and planets other than Kerbin).", th.muted);
            EndCard();

            Card("TOUCHDOWN");
            Toggle("Show the landing target on the map", ref cfg.mapMarkers);
            Toggle("Pick flat ground in sunlight (moons, and planets like Duna)", ref cfg.landPickSite);
            if (cfg.landPickSite) {
                Num("Sun at least", ref cfg.landMinSun, 5, -90, 80, "0", "° up");
                Num("Steepest ground allowed", ref cfg.landMaxSlope, 1, 1, 30, "0", "°");
                Num("Look for a flat spot within", ref cfg.landDivert, 25, 0, 1000, "0", "m");
            }
            // The current plan is described only while the lander runs and has built one.
            if (lander.running && lander.plan != null) GUILayout.Label("Landing " + lander.plan.Describe(), th.muted);
            Num("Touchdown speed", ref cfg.touchdownSpeed, 0.5, 0.2, 10, "0.0", "m/s");
            Num("Gentle descent below", ref cfg.finalAlt, 10, 20, 2000, "0", "m");
            Num("Max lean in final descent", ref cfg.maxTilt, 1, 0, 60, "0", "°");
            Num("Braking safety margin", ref cfg.brakeMargin, 0.05, 0.8, 2.0, "0.00", "x");
            GUILayout.Label("Higher margin starts braking earlier: safer, uses a bit more fuel.", th.muted);
            Toggle("Drop the service module (engines) before re-entry", ref cfg.jettisonBeforeEntry);
            // Zero is offered as the automatic setting, per the label; the range allows up to 200
            // km.
            Num("Re-entry periapsis (0 = auto)", ref cfg.reentryPeKm, 1, 0, 200, "0", "km");
            Toggle("Open parachutes automatically", ref cfg.useChutes);
            Toggle("Lower landing gear automatically", ref cfg.deployGear);
            EndCard();
        }

        #endregion Profile graph + maneuver/land tabs
    }
}
