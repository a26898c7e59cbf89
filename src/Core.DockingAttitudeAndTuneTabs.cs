/*
 * Draws three tabs of the flight-assist panel (docking with rendezvous and the Apollo sequences,
 * attitude holds, and steering tuning) plus two small formatting and warp helpers. Each tab method
 * runs on every IMGUI pass, reads live vessel and autopilot state, and writes clicks straight into
 * shared fields such as vessel.targetObject, docker.ours, hold.mode and cfg. Tasks start through
 * Run, and busy flags worked out at the top of a tab decide whether start buttons or status lines
 * appear. Costly orbit predictions are cached in caText and lrText and only recomputed during the
 * Layout event on a real-time timer, so the Layout and Repaint passes of one frame draw the same
 * text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalAutoPilot
{
    public partial class Core : MonoBehaviour
    {
        #region Docking tab

        private void DockingTab()
        {
            // Counts as busy only when the docker is the active task and running; a docker running
            // under some other active task does not hide the DOCK button.
            bool dockBusy = active == docker && docker.running;
            // TD&E blocks docking either when it is the active task or when it runs inside a
            // mission.
            bool tdeBusy = (active == tde && tde.running) ||
                (mission.running && tde.running);

            Card("TARGET");
            ITargetable tgt = vessel.targetObject;
            ModuleDockingNode tgtPort = tgt as ModuleDockingNode;
            // A port target yields the ship that owns it, and a ship target yields itself; for any
            // other kind of target tgtVessel stays null.
            Vessel tgtVessel = tgtPort != null ? tgtPort.vessel : tgt as Vessel;

            // A target that is neither a port nor a ship (a body) counts as no target here.
            GUILayout.Label(tgtVessel == null
                ? "No target. Pick a ship below, or right-click a docking port > Set as target."
                : tgtPort != null
                    ? "Port: " + Docker.Describe(tgtPort)
                    : "Ship: " + tgtVessel.vesselName + " (I'll pick its best free port)",
                tgtVessel == null ? th.muted : th.label);

            GUILayout.Label("Nearby ships", th.muted);
            dockScroll = GUILayout.BeginScrollView(dockScroll, GUILayout.Height(90));
            bool any = false;
            // Only loaded vessels are listed, so the list reaches as far as physics loading range
            // and no further.
            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < loaded.Count; i++)
            {
                Vessel v = loaded[i];
                // Skips our own ship and packed ships; the next check also drops ships with no
                // free port, so every listed row has something to dock to.
                if (v == vessel || v.packed) continue;
                List<ModuleDockingNode> ports = Ports.Free(v);
                if (ports.Count == 0) continue;
                any = true;
                double d = (v.CoMD - vessel.CoMD).magnitude;
                GUILayout.BeginHorizontal();
                // Toggle returns its new state, and the extra check makes a click act only when
                // choosing a different ship; clicking the selected row does not clear the target.
                if (GUILayout.Toggle(tgtVessel == v,
                    v.vesselName + "   " + U.Dist(d), bodyRow) && tgtVessel != v)
                {
                    // Targets the free port that faces our centre of mass rather than the ship
                    // itself, so on the next pass tgtPort is set and the port chooser below shows
                    // it selected.
                    ModuleDockingNode best = Ports.Facing(v, vessel.CoMD, null);
                    vessel.targetObject = best;
                    FlightGlobals.fetch.SetVesselTarget(best);
                }
                GUILayout.EndHorizontal();
            }
            if (!any)
                GUILayout.Label("No ships with free docking ports within loading range (about 2 km).",
                    th.muted);
            GUILayout.EndScrollView();

            // pick their port when the ship has several
            if (tgtVessel != null)
            {
                // The port chooser appears only with two or more free ports; with a single port,
                // picking the ship has already targeted it.
                List<ModuleDockingNode> dps = Ports.Free(tgtVessel);
                if (dps.Count > 1)
                {
                    GUILayout.Label("Their port", th.muted);
                    GUILayout.BeginHorizontal();
                    int k = 0;
                    for (int i = 0; i < dps.Count; i++)
                    {
                        ModuleDockingNode dp = dps[i];
                        // k is bumped while the label is built, numbering buttons 1, 2, 3…, and
                        // the check after it closes a row after every second button; with three
                        // ports that gives rows 1–2 and 3.
                        if (GUILayout.Toggle(tgtPort == dp,
                            (k = k + 1) + ": " + dp.part.partInfo.title,
                            th.toggleButton) && tgtPort != dp)
                        {
                            vessel.targetObject = dp;
                            FlightGlobals.fetch.SetVesselTarget(dp);
                        }
                        if (k % 2 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    }
                    GUILayout.EndHorizontal();
                }
            }

            // our port
            List<ModuleDockingNode> ours = Ports.Free(vessel);
            if (ours.Count > 1)
            {
                GUILayout.Label("Our port", th.muted);
                GUILayout.BeginHorizontal();
                int k = 0;
                for (int i = 0; i < ours.Count; i++)
                {
                    ModuleDockingNode dp = ours[i];
                    // docker.ours is the port we fly with; a port of another vessel left there is
                    // never shown as selected here.
                    bool sel = docker.ours == dp;
                    if (GUILayout.Toggle(sel,
                        (k = k + 1) + ": " + dp.part.partInfo.title,
                        th.toggleButton) && !sel)
                    {
                        docker.ours = dp;
                        // Makes the chosen port the control reference, so the craft's pointing
                        // axis becomes that port's axis.
                        dp.MakeReferenceTransform();
                    }
                    if (k % 2 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            }
            EndCard();

            // The approach readout only appears while the docker is flying.
            if (dockBusy)
            {
                Card("APPROACH");
                Row("In front of port", U.Dist(docker.zSep));
                Row("Off the axis", docker.latSep.ToString("0.00") + " m");
                Row("Closing speed", docker.relSpeed.ToString("0.00") + " m/s");
                EndCard();
            }

            // The start button is hidden while docking or TD&E is running, so one cannot be
            // started over the other.
            if (!dockBusy && !tdeBusy)
            {
                // With no target the button still draws with a prompt label, but the click is
                // ignored.
                if (GUILayout.Button(tgt == null ? "PICK A TARGET FIRST" : "DOCK", th.primary) && tgt != null)
                {
                    // tgtPort is null when a whole ship is targeted, so the docker gets no port in
                    // that case.
                    docker.target = tgtPort;
                    // A remembered port of ours that now belongs to a different vessel is dropped
                    // before starting.
                    if (docker.ours != null && docker.ours.vessel != vessel) docker.ours = null;
                    Run(docker);
                }
            }
            GUILayout.Label(
                "Uses RCS to fly our port onto theirs: backs off, lines up on the docking axis, then closes slowly. Needs RCS.",
                th.muted);

            #region Rendezvous

            Card("RENDEZVOUS");
            bool rdvBusy = rdv.running;
            Vessel rdvTarget = Rendezvous.TargetVessel(vessel);
            if (rdvTarget != null)
            {
                Orbit o = vessel.orbit;
                // A loaded target is measured centre of mass to centre of mass; an unloaded one by
                // orbital positions at the current time.
                double ds = rdvTarget.loaded
                    ? (vessel.CoMD - rdvTarget.CoMD).magnitude
                    : OrbitMath.Sep(o, rdvTarget.orbit, U.Now);
                Row("Target", rdvTarget.vesselName);
                Row("Distance", U.Dist(ds) + "   ·   " +
                    (vessel.obt_velocity - rdvTarget.obt_velocity).magnitude.ToString("0.0") + " m/s relative");
                // Plane difference and closest approach are only meaningful around the same body;
                // otherwise the row tells the player to get there first.
                if (rdvTarget.mainBody == vessel.mainBody)
                {
                    Row("Plane difference", OrbitMath.RelInc(o, rdvTarget.orbit).ToString("0.00") + "°");
                    // Recomputed at most once per real-time second and only during Layout, so the
                    // Repaint pass shows exactly what Layout measured.
                    if (Event.current.type == EventType.Layout && caCacheAt < Time.realtimeSinceStartup)
                    {
                        caCacheAt = Time.realtimeSinceStartup + 1f;
                        double dist;
                        // ut is the time of closest approach and dist its distance, shown as a
                        // distance plus a countdown from now.
                        double ut = OrbitMath.NextClosestApproach(o, rdvTarget.orbit, U.Now, out dist);
                        caText = U.Dist(dist) + " in " + U.Time(ut - U.Now);
                    }
                    Row("Closest approach", caText);
                }
                else
                    Row(string.Empty, "Around " + rdvTarget.mainBody.bodyName + ". Get there first.");
            }
            else
                GUILayout.Label("Target a ship to rendezvous with it.", th.muted);

            // PRELAUNCH counts as on the ground, so a ship sitting on the pad gets the launch
            // option.
            bool onGround = vessel.LandedOrSplashed ||
                vessel.situation == Vessel.Situations.PRELAUNCH;
            // Status shows in this order: launch-rendezvous first, then rendezvous; only with
            // neither running does the launch option (on the ground) or the rendezvous button
            // (otherwise) appear.
            if (lrdv.running)
                GUILayout.Label(lrdv.status, th.status);
            else if (rdvBusy)
                GUILayout.Label(rdv.status, th.status);
            else if (rdvTarget != null && onGround && rdvTarget.mainBody == vessel.mainBody)
            {
                if (Event.current.type == EventType.Layout && lrCacheAt < Time.realtimeSinceStartup)
                {
                    // The launch-window search refreshes at most every five real seconds, again
                    // only in Layout.
                    lrCacheAt = Time.realtimeSinceStartup + 5f;
                    // A null result means no window within the pad wait limit and lead given; a
                    // window that is not in plane gets a note that the plane is fixed later in
                    // orbit.
                    LaunchRdv.Window w = LaunchRdv.Find(vessel, rdvTarget, cfg.lrMaxWaitH, cfg.lrLead);
                    lrText = w == null
                        ? "No window found"
                        : "Next launch window in " + U.Time(w.ut - U.Now) +
                          ", heading " + w.heading.ToString("0.0") + "°" +
                          (w.inPlane ? string.Empty : " (plane fixed in orbit)");
                }
                GUILayout.Label(lrText, th.muted);
                Toggle("Dock when we get there", ref cfg.lrDock);
                if (GUILayout.Button("LAUNCH TO RENDEZVOUS WITH " + rdvTarget.vesselName.ToUpper(), th.primary))
                {
                    // Target and dock choice are copied when pressed, so changing the toggle later
                    // does not change this field of a running launch.
                    lrdv.target = rdvTarget;
                    lrdv.dockAfter = cfg.lrDock;
                    Run(lrdv);
                }
            }
            else if (rdvTarget != null &&
                GUILayout.Button("RENDEZVOUS WITH " + rdvTarget.vesselName.ToUpper(), th.primary))
            {
                // The launch path hands over rdvTarget, but this path clears rdv.target before
                // starting.
                rdv.target = null;
                Run(rdv);
            }
            // These settings stay editable whether or not a rendezvous is running.
            Num("Stop this far away", ref cfg.rdvDistance, 10, 10, 5000, "0", "m");
            Num("Max closing speed", ref cfg.rdvMaxClosing, 1, 1, 100, "0", "m/s");
            Num("Max orbits to wait", ref cfg.rdvMaxPhasing, 1, 2, 20, "0", "");
            Num("Planes matched within", ref cfg.rdvPlaneTol, 0.05, 0.01, 5, "0.00", "°");
            Num("Longest wait on the pad", ref cfg.lrMaxWaitH, 1, 1, 200, "0", "h");
            GUILayout.Label(
                "Matches planes, waits for the intercept window (or moves to a faster orbit), " +
                "corrects on the way, then stops beside the target. Press DOCK after.",
                th.muted);
            EndCard();

            Card("APPROACH SETTINGS");
            Num("Max approach speed", ref cfg.dockSpeed, 0.1, 0.1, 5, "0.0", "m/s");
            Num("Speed for the last 3 m", ref cfg.dockFinalSpeed, 0.05, 0.05, 1, "0.00", "m/s");
            Num("Safe distance (0 = auto)", ref cfg.dockSafeDist, 1, 0, 200, "0", "m");
            Num("RCS response", ref cfg.dockRcsGain, 0.1, 0.1, 5, "0.0", "x");
            Toggle("Match roll to the target", ref cfg.dockForceRoll);
            if (cfg.dockForceRoll)
                Num("Roll offset", ref cfg.dockRoll, 15, -180, 180, "0", "°");
            EndCard();
            #endregion

            Card("APOLLO TRANSPOSITION, DOCKING & EXTRACTION");
            GUILayout.Label(
                "After the transfer burn: separate the orbiter, move clear, turn 180°, dock nose-to-nose with the lander still on the stage, then release it and pull it free. Apollo 11 separated at 3:17 into the flight and docked about 7 minutes later.",
                th.muted);
            // While TD&E runs, its current step text replaces the start button.
            if (tdeBusy)
                GUILayout.Label(tde.step, th.status);
            else if (GUILayout.Button("RUN TD&E NOW", th.button, GUILayout.Height(28)))
                Run(tde);

            Num("Coast before separating", ref cfg.tdeWait, 5, 3, 600, "0", "s");
            Num("Move clear by", ref cfg.tdeSepDist, 1, 3, 100, "0", "m");
            Num("Separation speed (RCS)", ref cfg.tdeSepSpeed, 0.25, 0.25, 5, "0.00", "m/s");
            Num("Pull lander clear by", ref cfg.tdeExtractDist, 5, 5, 200, "0", "m");
            Toggle("Stop auto-staging afterwards (protects the lander's stages)", ref cfg.tdeLockStaging);
            Toggle("Do this automatically on missions", ref cfg.tdeEnabled);
            EndCard();

            Card("APOLLO LUNAR MODULE");
            GUILayout.Label(
                "With the lander docked to the orbiter in orbit: crew into the lander, undock, land, lift off on the ascent stage when the orbiter is in the right place, rendezvous, dock, crew back, cast the lander off.",
                th.muted);
            // Same pattern as TD&E: the lander's step text while busy, the start button otherwise.
            if (lm.running) GUILayout.Label(lm.step, th.status);
            else if (GUILayout.Button("RUN LUNAR MODULE NOW", th.button, GUILayout.Height(28)))
                Run(lm);
            Num("Time on the surface", ref cfg.surfaceStay, 10, 0, 3600, "0", "s");
            // lmOrbitBelow is kept in metres but edited in kilometres: 15000 m shows as 15, and an
            // edit to 16 writes back 16000; the write-back runs every pass even when nothing
            // changed.
            double lower = cfg.lmOrbitBelow / 1000.0;
            Num("Lander orbit below orbiter", ref lower, 1, 1, 100, "0", "km");
            cfg.lmOrbitBelow = lower * 1000.0;
            Num("Climb time estimate", ref cfg.lmAscentTime, 10, 30, 1200, "0", "s");
            Num("Ground covered in climb", ref cfg.lmDownrange, 1, 0, 90, "0", "°");
            Num("Orbiter lead at orbit", ref cfg.lmExtraLead, 1, -60, 90, "0", "°");
            GUILayout.Label(
                "If the lander always ends up far behind or ahead of the orbiter, adjust the lead.",
                th.muted);
            EndCard();
        }

        #endregion

        #region Attitude tab

        private void AttitudeTab()
        {
            Card("HOLD A DIRECTION");
            // Twelve modes laid out three per row, so i takes 0, 3, 6 and 9 for four rows.
            Hold.Mode[] modes =
            {
                Hold.Mode.Fixed, Hold.Mode.Prograde, Hold.Mode.Retrograde,
                Hold.Mode.Normal, Hold.Mode.AntiNormal, Hold.Mode.RadialOut,
                Hold.Mode.RadialIn, Hold.Mode.SrfPrograde, Hold.Mode.SrfRetrograde,
                Hold.Mode.Target, Hold.Mode.AntiTarget, Hold.Mode.Node
            };
            for (int i = 0; i < modes.Length; i += 3)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < i + 3 && j < modes.Length; j++)
                {
                    // A mode shows selected only while the hold is the active, running task in
                    // that mode.
                    bool sel = active == hold && hold.running && hold.mode == modes[j];
                    if (GUILayout.Toggle(sel, Hold.Label(modes[j]), th.toggleButton, GUILayout.Width(118)) && !sel)
                    {
                        hold.mode = modes[j];
                        // Fixed captures the nose direction at the moment of the click and keeps
                        // that direction from then on.
                        if (modes[j] == Hold.Mode.Fixed) hold.fixedDir = vessel.ReferenceTransform.up;
                        Run(hold);
                    }
                }
                GUILayout.EndHorizontal();
            }
            EndCard();

            Card("HEADING · PITCH · ROLL");
            // These fields write straight into the hold, so while holding in HeadingPitch mode
            // edits take effect at once.
            Num("Heading", ref hold.heading, 1, 0, 360, "0", "°");
            Num("Pitch", ref hold.pitch, 1, -90, 90, "0", "°");
            Toggle("Control roll too", ref hold.useRoll);
            if (hold.useRoll) Num("Roll", ref hold.roll, 5, -180, 180, "0", "°");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Use current", th.button))
            {
                Vector3d f = vessel.ReferenceTransform.up;
                // Current heading and pitch of the nose are rounded to whole degrees.
                hold.heading = Math.Round(U.CurrentHeading(vessel, f));
                hold.pitch = Math.Round(U.CurrentPitch(vessel, f));
            }
            if (GUILayout.Button("Horizon", th.button)) hold.pitch = 0;
            if (GUILayout.Button("Straight up", th.button)) hold.pitch = 90;
            GUILayout.EndHorizontal();

            bool holdingPitchHdg = active == hold && hold.running &&
                hold.mode == Hold.Mode.HeadingPitch;
            // Clicking while already holding heading and pitch does nothing; the label just
            // confirms the hold.
            if (GUILayout.Button(holdingPitchHdg ? "HOLDING (edit values live)" : "HOLD THIS",
                th.primary) && !holdingPitchHdg)
            {
                hold.mode = Hold.Mode.HeadingPitch;
                Run(hold);
            }
            EndCard();

            Card("STEERING ENGINE");
            GUILayout.BeginHorizontal();
            // The two toggles work as a radio pair; both are drawn each pass and the later one
            // wins, so a click on either sets cfg.useSas and the other shows off on the next pass.
            if (GUILayout.Toggle(!cfg.useSas, "Autopilot", th.toggleButton)) cfg.useSas = false;
            if (GUILayout.Toggle(cfg.useSas, SasAvailable ? "Stock SAS" : "Stock SAS (none)",
                th.toggleButton)) cfg.useSas = true;
            GUILayout.EndHorizontal();
            Toggle(stats.hasRcs ? "Auto RCS" : "Auto RCS (no RCS fitted)", ref cfg.useRcs);
            // Stops every task, leaving the ship to stock SAS.
            if (GUILayout.Button("Release: back to stock SAS hold", th.button)) StopAll();
            EndCard();
        }

        #endregion

        #region Tune tab

        private void TuneTab()
        {
            Card("LIVE TRIMS  ·  nudge the autopilot without stopping it");
            // The format shows a sign on non-zero values: 1.5 shows as "+1.5", -2 as "-2.0", 0 as
            // "0.0".
            Num("Pitch trim", ref trimPitch, 0.5, -30, 30, "+0.0;-0.0;0.0", "°");
            Num("Heading trim", ref trimHeading, 0.5, -30, 30, "+0.0;-0.0;0.0", "°");
            Num("Max throttle", ref cfg.maxThrottle, 5, 5, 100, "0", "%");
            // Resetting trims also puts the throttle limit back to 100%.
            if (GUILayout.Button("Reset trims", th.button)) { trimPitch = 0; trimHeading = 0; cfg.maxThrottle = 100; }
            GUILayout.Label("Trims apply to launches and heading holds. They reset when you start a new task.", th.muted);
            EndCard();

            Card("STEERING FEEL");
            Num("Aggressiveness", ref cfg.steerStrength, 0.1, 0.2, 2, "0.0", "x");
            Num("Turn rate in thick air", ref cfg.slewAtmo, 0.5, 0.5, 30, "0.0", "°/s");
            Num("Turn rate elsewhere", ref cfg.slewSpace, 1, 1, 90, "0", "°/s");
            Num("RCS on when off by", ref cfg.rcsOnAngle, 0.5, 0.5, 45, "0.0", "°");
            Num("Take over again after", ref cfg.overrideSeconds, 0.5, 0, 10, "0.0", "s");
            Toggle("Wobble damper: ease off an axis if the engines start see-sawing", ref cfg.ctlWobbleDamp);
            GUILayout.Label("Engine gimbals (swivelling engines) while the autopilot steers", th.small);
            GUILayout.BeginHorizontal();
            // gimbalMode is 0 leave alone, 1 auto lock, 2 keep locked; the three toggles act as a
            // radio group.
            if (GUILayout.Toggle(cfg.gimbalMode == 0, "Leave alone", th.toggleButton)) cfg.gimbalMode = 0;
            if (GUILayout.Toggle(cfg.gimbalMode == 1, "Auto lock", th.toggleButton)) cfg.gimbalMode = 1;
            if (GUILayout.Toggle(cfg.gimbalMode == 2, "Keep locked", th.toggleButton)) cfg.gimbalMode = 2;
            GUILayout.EndHorizontal();
            // Only in auto mode is the live gimbal state added, and only when it is non-empty.
            GUILayout.Label(cfg.gimbalMode == 1
                ? "Auto: gimbals only swivel as much as the pointing error needs, and lock once on target, so they stop chasing the rocket's bend." +
                  (gimbalState.Length > 0 ? "  Now: " + gimbalState : string.Empty)
                : cfg.gimbalMode == 2
                    ? "Locked whenever the autopilot steers (freed only if it gets more than 8° off). Needs reaction wheels, fins or RCS to steer."
                    : "The engines swivel freely, as the game normally does.", th.muted);
            Num("Flex smoothing (tall rockets)", ref cfg.ctlFlexFilter, 0.05, 0, 2, "0.00", "s");
            GUILayout.Label(
                "Big ship sluggish? Raise the turn rates and stopping time. Still wobbling? Raise flex smoothing a little, lower aggressiveness, and turn on Stiffen in the Launch tab.",
                th.muted);
            EndCard();

            if (Fold("CONTROLLER (ADVANCED)", ref foldCtl))
            {
                Num("Max stopping time", ref cfg.ctlStoppingTime, 0.5, 0.5, 20, "0.0", "s");
                Num("Position gain", ref cfg.ctlPosKp, 0.1, 0.1, 10, "0.00", string.Empty);
                Num("Rate gain", ref cfg.ctlVelKp, 0.5, 0.5, 30, "0.00", string.Empty);
                Num("Soften big turns", ref cfg.ctlSoften, 0.05, 0.05, 1, "0.00", string.Empty);
                Num("Roll only within", ref cfg.ctlRollRange, 1, 0, 90, "0", "°");
                GUILayout.Label("Longer stopping time = faster turns on low-torque ships.", th.muted);
                if (GUILayout.Button("Reset controller to defaults", th.button)) cfg.ResetDefaults("ctl", "steerStrength");
                EndFold();
            }

            if (Fold("LIVE READOUT", ref foldReadout))
            {
                Row("Pointing error", att.errorDeg.ToString("0.00") + "°");
                // rateMag is in radians per second, converted here to degrees per second.
                Row("Rotation rate", (att.rateMag * 180.0 / Math.PI).ToString("0.00") + " °/s");
                // Torque over moment of inertia per axis gives angular acceleration in rad/s²,
                // scaled to °/s²: torque 10 over inertia 5 gives 2 rad/s², shown as about 114.6.
                Vector3d a = new Vector3d(
                    stats.torque.x / stats.moi.x,
                    stats.torque.y / stats.moi.y,
                    stats.torque.z / stats.moi.z) * (180.0 / Math.PI);
                // x, y and z are labelled pitch, roll and yaw in that order.
                Row("Turn authority", "P " + a.x.ToString("0.0") + "  R " + a.y.ToString("0.0") +
                    "  Y " + a.z.ToString("0.0") + " °/s²");
                Vector3d d = att.Damp;
                // Damping factors are fractions shown as percents: 0.25 shows as "25%".
                Row("Wobble damping", "P " + (d.x * 100).ToString("0") + "%  R " + (d.y * 100).ToString("0") +
                    "%  Y " + (d.z * 100).ToString("0") + "%");
                // The RCS suffix only applies to the autopilot branch and only when the RCS action
                // group is on.
                Row("Steering", usingSas ? "Stock SAS" : "Autopilot" + (vessel.ActionGroups[KSPActionGroup.RCS] ? " + RCS" : string.Empty));
                EndFold();
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Scales a rate to a short label: 2500000 gives "2.5M", 1000 gives "1k", 4 gives "4x";
        /// only values under 1000 get the "x".
        /// </summary>
        private static string RateLabel(float r)
        {
            if (r >= 1000000f) return (r / 1000000f).ToString("0.#") + "M";
            if (r >= 1000f) return (r / 1000f).ToString("0.#") + "k";
            return r.ToString("0.##") + "x";
        }

        /// <summary>
        /// Aims the warp at ut minus the lead so it stops early, and refuses when under five
        /// seconds would remain: with a 30 s lead, an event 100 s away warps to 70 s out, but one
        /// 30 s away is refused.
        /// </summary>
        private void WarpTo(double ut, string what)
        {
            double lead = cfg.warpToLead;
            if (ut - lead - U.Now < 5)
            {
                warpMsg = what + " is too close to warp to";
                return;
            }
            TimeWarp.fetch.WarpTo(ut - lead, 8, 2.5);
            // The early-stop note is added only for a positive lead, in whole seconds.
            warpMsg = "Warping to " + what + (lead > 0 ? " (" + lead.ToString("0") + " s early)" : string.Empty);
        }

        #endregion
    }
}
