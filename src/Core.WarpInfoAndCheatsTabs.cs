/*
 * Draws three in-flight IMGUI tabs for the Core behaviour: warp and quick controls, read-only
 * flight readouts, and the game's cheats with refills, teleports and career grants. Each method is
 * called again on every GUI event and rebuilds its widgets from the live vessel, stats and cfg
 * state, acting on a click within the same pass. Fields such as warpMsg, cheatMsg, reportMsg,
 * revertAskedAt and tpBody belong to the class and persist between frames, which is how status
 * lines and the two-click revert survive redraws. TpRow builds the body picker recursively, and
 * RefillRcs and Refill top tanks up to their maximum and return the status text the caller shows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalAutoPilot {
public partial class Core : MonoBehaviour {

    void WarpTab() {
        var o = vessel.orbit;
        // The clock is read once, so every countdown and warp target built in this pass uses the
        // same instant.
        double now = U.Now;
        // True when the warp mode is HIGH; the label below shows that mode as on rails, and only
        // the rails row marks its buttons as selected when this is true.
        bool railsWarp = TimeWarp.WarpMode == TimeWarp.Modes.HIGH;
        Card("TIME WARP");
        Row("Now", TimeWarp.CurrentRate.ToString("0.#") + "x  " + (TimeWarp.CurrentRateIndex == 0 ? "(normal)" : railsWarp ? "(on rails)" : "(physics)"));
        GUILayout.BeginHorizontal();
        // The index is guarded at 0, so stepping down never goes below normal speed.
        if (GUILayout.Button("<<", th.button) && TimeWarp.CurrentRateIndex > 0) TimeWarp.SetRate(TimeWarp.CurrentRateIndex - 1, false, true);
        // Cancels any automatic warp and stops warping, then clears warpMsg so the default hint
        // returns under the warp-to buttons.
        if (GUILayout.Button("STOP", th.danger)) { TimeWarp.fetch.CancelAutoWarp(-1, false); U.StopWarp(); warpMsg = string.Empty; }
        if (GUILayout.Button(">>", th.button)) {
            // The table that bounds the step up follows the current mode; with eight rates the
            // index stops at 7.
            float[] w = railsWarp ? TimeWarp.fetch.warpRates : TimeWarp.fetch.physicsWarpRates;
            if (TimeWarp.CurrentRateIndex < w.Length - 1) TimeWarp.SetRate(TimeWarp.CurrentRateIndex + 1, false, true);
        }
        GUILayout.EndHorizontal();
        var rates = TimeWarp.fetch.warpRates;
        var prates = TimeWarp.fetch.physicsWarpRates;

        GUILayout.Label("On rails (no engines or steering while warping)", th.muted);
        // Rails rates are laid out four per row starting at index 1, because index 0 is 1x and
        // STOP already covers it; eight rates give a row for 1–4 and a row for 5–7.
        for (int j = 1; j < rates.Length; j += 4) {
            GUILayout.BeginHorizontal();
            for (int i = j; i < j + 4 && i < rates.Length; i++) {
                bool sel = railsWarp && TimeWarp.CurrentRateIndex == i;
                // A toggle keeps returning true while it is selected, so the !sel test makes only
                // a click on an unselected rate change anything.
                if (GUILayout.Toggle(sel, RateLabel(rates[i]), th.toggleButton) && !sel) {
                    // When switching from the other mode, the rate first drops instantly to index
                    // 0 without a screen message and the mode is changed at 1x; only then is the
                    // chosen index set, with a message.
                    if (!railsWarp) { TimeWarp.SetRate(0, true, false); TimeWarp.fetch.Mode = TimeWarp.Modes.HIGH; }
                    TimeWarp.SetRate(i, false, true);
                }
            }
            GUILayout.EndHorizontal();
        }

        GUILayout.Label("Physics warp (engines and steering keep working)", th.muted);
        GUILayout.BeginHorizontal();
        // Physics rates go in a single row and stop at index 7, so there are at most seven buttons
        // however long the table is.
        for (int i = 1; i < prates.Length && i < 8; i++) {
            bool sel = !railsWarp && TimeWarp.CurrentRateIndex == i;
            if (GUILayout.Toggle(sel, RateLabel(prates[i]), th.toggleButton) && !sel) {
                if (railsWarp) { TimeWarp.SetRate(0, true, false); TimeWarp.fetch.Mode = TimeWarp.Modes.LOW; }
                TimeWarp.SetRate(i, false, true);
            }
        }
        GUILayout.EndHorizontal();
        GUILayout.Label(BetterTimeWarp
            ? "Better Time Warp is installed: these are its rates. Pick a different set in its own window (e.g. Physics Warp 4-12) and they show up here."
            : "Stock rates. Install Better Time Warp for more.", th.muted);
        EndCard();

        Card("WARP TO");
        Num("Arrive this early", ref cfg.warpToLead, 5, 0, 3600, "0", "s");
        // Only a closed orbit (eccentricity below 1) has an apoapsis, so the button and its
        // countdown depend on this.
        bool closed = o.eccentricity < 1;
        GUILayout.BeginHorizontal();
        // GUI.enabled greys out every control drawn after it until it is set back to true;
        // apoapsis is unavailable on escape paths and while landed or splashed.
        GUI.enabled = closed && !vessel.LandedOrSplashed;
        if (GUILayout.Button("Apoapsis" + (closed ? "  " + U.Time(o.timeToAp) : string.Empty), th.button)) WarpTo(now + o.timeToAp, "apoapsis");
        GUI.enabled = !vessel.LandedOrSplashed && o.timeToPe > 0;
        // The countdown is clamped at 0 because the periapsis may already be behind the ship; the
        // button is disabled in that case anyway.
        if (GUILayout.Button("Periapsis  " + U.Time(Math.Max(o.timeToPe, 0)), th.button)) WarpTo(now + o.timeToPe, "periapsis");
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        // The solver can be null, and then no node can be used, so hasNode stays false.
        var nodes = vessel.patchedConicSolver != null ? vessel.patchedConicSolver.maneuverNodes : null;
        bool hasNode = nodes != null && nodes.Count > 0;
        bool hasSoi = o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER || o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE;
        GUILayout.BeginHorizontal();
        GUI.enabled = hasNode;
        // The && hasNode after the button keeps nodes[0] from being read when the list is empty,
        // even if the button reports a click.
        if (GUILayout.Button(hasNode ? "Next burn  " + U.Time(nodes[0].UT - now) : "Next burn (none)", th.button) && hasNode) {
            // Targets half the burn time before the node so the burn is centred on it; a 60 s burn
            // for a node at UT 1000 aims for UT 970. A NaN or infinite burn time falls back to the
            // node time.
            double half = stats.BurnTime(nodes[0].GetBurnVector(o).magnitude) / 2;
            if (double.IsInfinity(half) || double.IsNaN(half)) half = 0;
            WarpTo(nodes[0].UT - half, "the burn");
        }
        GUI.enabled = hasSoi;
        // Escape shows "leaving" plus the current body; an encounter shows the next body, or "next
        // SOI" when no next patch exists.
        string nextLabel = hasSoi ? o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE ? "leaving " + o.referenceBody.bodyName : o.nextPatch != null ? o.nextPatch.referenceBody.bodyName : "next SOI" : "SOI change (none)";
        // Targets one second plus warpToLead past the patch end, so the chosen time lies just
        // after the transition.
        if (GUILayout.Button(hasSoi ? nextLabel + "  " + U.Time(o.EndUT - now) : nextLabel, th.button) && hasSoi) WarpTo(o.EndUT + cfg.warpToLead + 1, nextLabel);
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        Num("Hours", ref warpH, 1, 0, 10000, "0", "h");
        Num("Minutes", ref warpM, 1, 0, 59, "0", "min");
        // Hours and minutes become seconds and warpToLead is added; 2 h and 30 min gives now +
        // 7200 + 1800 + lead.
        if (GUILayout.Button("Warp ahead " + (warpH > 0 ? warpH.ToString("0") + " h " : string.Empty) + warpM.ToString("0") + " min", th.button)) WarpTo(now + warpH * 3600 + warpM * 60 + cfg.warpToLead, "that time");
        // Any warpMsg stays on screen until STOP clears it or another action replaces it.
        GUILayout.Label(warpMsg.Length > 0 ? warpMsg : "Warping stops by itself at the target. Any key or STOP cancels.", th.muted);

        Toggle("Let the autopilot warp through long coasts", ref cfg.autoWarp);
        // The two coast settings are drawn only while auto-warp is on.
        if (cfg.autoWarp) {
            Num("Stop warping this long before a burn", ref cfg.warpLead,  5, 5, 600, "0", "s");
            Num("Fastest physics warp while coasting in air", ref cfg.coastWarpMax, 1, 2, 20, "0", "x");
        }
        EndCard();

        Card("WARP DURING BURNS");
        Toggle("Physics warp through long burns in space", ref cfg.burnWarp);
        Num("Fastest physics warp to use", ref cfg.burnWarpMax, 1, 2, 100, "0", "x");
        GUILayout.Label("Speeds up only once the engine is at full throttle and pointing true, never in the atmosphere. Drops back to 1x before the end, if it starts to wobble, or if you touch the warp yourself.", th.muted);
        EndCard();

        Card("QUICK CONTROLS");
        GUILayout.BeginHorizontal();
        AgButton("SAS", KSPActionGroup.SAS);
        AgButton("RCS", KSPActionGroup.RCS);
        AgButton("Gear", KSPActionGroup.Gear);
        AgButton("Lights", KSPActionGroup.Light);
        AgButton("Brakes", KSPActionGroup.Brakes);
        GUILayout.EndHorizontal();
        GUILayout.Label("Action groups", th.muted);
        for (int row = 0; row < 2; row++) {
            GUILayout.BeginHorizontal();
            // Buttons 1 to 10 map to customGroups[0] through [9], in two rows of five, so
            // customGroups needs at least ten entries.
            for (int i = row * 5; i < row * 5 + 5; i++) AgButton((i + 1).ToString(), customGroups[i]);
            GUILayout.EndHorizontal();
        }

        GUILayout.Label("Throttle (the autopilot takes over again if it's flying)", th.muted);
        GUILayout.BeginHorizontal();
        // These write the main throttle directly, one value per button, with no ramp.
        if (GUILayout.Button("Cut", th.button)) FlightInputHandler.state.mainThrottle = 0;
        if (GUILayout.Button("25%", th.button)) FlightInputHandler.state.mainThrottle = 0.25f;
        if (GUILayout.Button("50%", th.button)) FlightInputHandler.state.mainThrottle = 0.5f;
        if (GUILayout.Button("Full", th.button)) FlightInputHandler.state.mainThrottle = 1f;
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("STAGE", th.button)) KSP.UI.Screens.StageManager.ActivateNextStage();
        // The refill result goes into warpMsg, which the warp card shows, and is also posted on
        // screen for 2 s.
        if (GUILayout.Button("Refill RCS", th.button)) { warpMsg = RefillRcs(); ScreenMessages.PostScreenMessage(warpMsg, 2f); }
        if (GUILayout.Button("Stiffen ship (autostrut)", th.button)) {
            // stiffenRocket is forced on only for this call and then restored, so the button works
            // even when the setting is off and leaves the setting unchanged.
            bool before = cfg.stiffenRocket;
            cfg.stiffenRocket = true;
            int n = Stiffen(vessel);
            cfg.stiffenRocket = before;
            warpMsg = n > 0 ? "Autostrutted " + n + " parts" : "Nothing to stiffen (already strutted, or not unlocked yet)";
        }
        GUILayout.EndHorizontal();
        EndCard();

        Card("SAVE");
        GUILayout.BeginHorizontal();
        // Quicksave needs a loaded game, no warp and a controllable vessel; gimbals are restored
        // before the game is written over the quicksave slot.
        GUI.enabled = HighLogic.CurrentGame != null && !U.Warping() && vessel.IsControllable;
        if (GUILayout.Button("Quicksave", th.button)) {
            RestoreGimbals();
            GamePersistence.SaveGame("quicksave", HighLogic.SaveFolder, SaveMode.OVERWRITE);
            ScreenMessages.PostScreenMessage("Quicksaved", 2f);
        }
        GUI.enabled = FlightDriver.CanRevertToPostInit;
        // The revert is a two-click action: the first click stores the time, and a second click
        // within 4 s reverts. A stored time later than now does not count as a request.
        bool asked = now - revertAskedAt < 4 && now >= revertAskedAt;
        if (GUILayout.Button(asked ? "Sure? Click again" : "Revert to launch", asked ? th.danger : th.button)) {
            // Everything is stopped before the revert so nothing carries on acting during the
            // reload.
            if (asked) { StopAll(); FlightDriver.RevertToLaunch(); } else revertAskedAt = now;
        }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        EndCard();
    }

    /// <summary>
    /// The toggle is drawn from the group's real state each frame, and the group is flipped only
    /// when the returned value differs, which means only after a click.
    /// </summary>
    void AgButton(string label, KSPActionGroup g) {
        bool on = vessel.ActionGroups[g];
        if (GUILayout.Toggle(on, label, th.toggleButton) != on) vessel.ActionGroups.ToggleGroup(g);
    }

    void InfoTab() {
        var o = vessel.orbit;
        Card("ORBIT  ·  " + vessel.mainBody.bodyName.ToUpper());
        Row("Apoapsis", U.Dist(o.ApA) + "   in " + U.Time(o.timeToAp));
        Row("Periapsis", U.Dist(o.PeA) + "   in " + U.Time(o.timeToPe));
        Row("Inclination", o.inclination.ToString("0.00") + "°");
        Row("Eccentricity", o.eccentricity.ToString("0.0000"));
        // The period applies only to closed orbits, so open ones read "escaping".
        Row("Period", o.eccentricity < 1 ? U.Time(o.period) : "escaping");
        // The encounter row needs both an ENCOUNTER transition and a next patch to read the target
        // body and its periapsis from.
        if (o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER && o.nextPatch != null) Row("Encounter", o.nextPatch.referenceBody.bodyName + "   Pe " + U.Dist(o.nextPatch.PeA));
        EndCard();

        Card("SURFACE");
        Row("Altitude", U.Dist(vessel.altitude));
        Row("Radar altitude", U.Dist(vessel.radarAltitude));
        Row("Surface speed", vessel.srfSpeed.ToString("0.0") + " m/s");
        Row("Vertical speed", vessel.verticalSpeed.ToString("0.0") + " m/s");
        Row("Dynamic pressure", vessel.dynamicPressurekPa.ToString("0.00") + " kPa");
        EndCard();

        Card("VESSEL");
        Row("TWR", stats.twr.ToString("0.00"));
        Row("Thrust", stats.maxThrust.ToString("0") + " kN");
        Row("Mass", stats.mass.ToString("0.00") + " t");
        Row("Isp", stats.isp.ToString("0") + " s");
        Row("Stage", KSP.UI.Screens.StageManager.CurrentStage.ToString());
        EndCard();

        StageTable();

        Card("POWER");
        // Power.Describe runs only during the Layout event, and the cached text is reused by the
        // later events of the same frame.
        if (Event.current.type == EventType.Layout) powerText = Power.Describe(power);
        // The warning style is used only when power data exists and it does not pass OkForNight.
        GUILayout.Label(powerText, power.hasData && !power.OkForNight ? th.statusBad : th.muted);
        EndCard();

        Card("PROBLEMS?");
        // reportMsg is "Copied to the " followed by the text DebugReport returns.
        if (GUILayout.Button("Copy debug report", th.button)) reportMsg = "Copied to the " + DebugReport();
        GUILayout.Label(reportMsg.Length > 0 ? reportMsg : "Copies the ship, task, mission log, settings and the autopilot's log lines, ready to paste into a bug report.", th.muted);
        EndCard();
    }

    // ---- CHEATS ----
    void CheatsTab() {
        // Each cheat toggle reads and writes the game's static CheatOptions every frame, so a flag
        // changes only when its box is clicked.
        Card("GAME CHEATS");
        GUILayout.Label("The game's own cheats (the same as the Alt+F12 debug menu). They last until you turn them off or restart.", th.muted);
        CheatOptions.InfinitePropellant = GUILayout.Toggle(CheatOptions.InfinitePropellant, "Infinite fuel (all propellants, RCS too)", th.check);
        CheatOptions.InfiniteElectricity = GUILayout.Toggle(CheatOptions.InfiniteElectricity, "Infinite electricity", th.check);
        CheatOptions.NoCrashDamage = GUILayout.Toggle(CheatOptions.NoCrashDamage, "No crash damage", th.check);
        CheatOptions.UnbreakableJoints = GUILayout.Toggle(CheatOptions.UnbreakableJoints, "Unbreakable joints (no wobble snapping)", th.check);
        CheatOptions.IgnoreMaxTemperature = GUILayout.Toggle(CheatOptions.IgnoreMaxTemperature, "Ignore max temperature (no burning up)", th.check);
        CheatOptions.BiomesVisible = GUILayout.Toggle(CheatOptions.BiomesVisible, "Show biomes on planets", th.check);
        CheatOptions.AllowPartClipping = GUILayout.Toggle(CheatOptions.AllowPartClipping, "Allow part clipping (editor)", th.check);
        CheatOptions.NonStrictAttachmentOrientation = GUILayout.Toggle(CheatOptions.NonStrictAttachmentOrientation, "Loose attachment rules (editor)", th.check);
        CheatOptions.IgnoreAgencyMindsetOnContracts = GUILayout.Toggle(CheatOptions.IgnoreAgencyMindsetOnContracts, "Ignore agency mindset on contracts", th.check);
        CheatOptions.IgnoreKerbalInventoryLimits = GUILayout.Toggle(CheatOptions.IgnoreKerbalInventoryLimits, "Ignore Kerbal inventory limits", th.check);
        CheatOptions.IgnoreEVAConstructionMassLimit = GUILayout.Toggle(CheatOptions.IgnoreEVAConstructionMassLimit, "Ignore EVA construction mass limit", th.check);
        EndCard();

        Card("THIS SHIP");
        GUILayout.BeginHorizontal();
        // Refill(null) fills everything, "fuel" fills everything except ElectricCharge, and any
        // other string fills only that resource.
        if (GUILayout.Button("Refill everything", th.button)) cheatMsg = Refill(null);
        if (GUILayout.Button("Refill fuel only", th.button)) cheatMsg = Refill("fuel");
        if (GUILayout.Button("Charge batteries", th.button)) cheatMsg = Refill("ElectricCharge");
        if (GUILayout.Button("Refill RCS", th.button)) cheatMsg = RefillRcs();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Stop spinning", th.button)) {
            // Zeroing the spin of every part that has a rigidbody stops the rotation, and att is
            // reset as well.
            foreach (var part in vessel.parts) if (part.Rigidbody != null) part.Rigidbody.angularVelocity = Vector3.zero;
            att.Reset();
            cheatMsg = "Rotation stopped";
        }
        if (GUILayout.Button("Match target's speed", th.button)) {
            // The target must be a vessel other than this one; any other target only sets the
            // message.
            Vessel tgt = vessel.targetObject != null ? vessel.targetObject.GetVessel() : null;
            if (tgt == null || tgt == vessel) cheatMsg = "Set a ship as your target first";
            else {
                // rel is this ship's orbital velocity minus the target's. Subtracting it from
                // every rigidbody leaves the ship moving with the target; if it is 5 m/s faster, 5
                // m/s comes off each part.
                var rel = vessel.obt_velocity - tgt.obt_velocity;
                foreach (var part in vessel.parts) if (part.Rigidbody != null) part.Rigidbody.velocity -= (Vector3)rel;
                cheatMsg = "Relative speed zeroed (was " + rel.magnitude.ToString("0.0") + " m/s)";
            }
        }
        GUILayout.EndHorizontal();
        EndCard();

        Card("TELEPORT");
        // The picker starts on the body the ship is at.
        if (tpBody == null) tpBody = vessel.mainBody;
        GUILayout.Label("Put this ship in a circular orbit around:", th.muted);
        tpScroll = GUILayout.BeginScrollView(tpScroll, GUILayout.Height(110));
        // The tree is drawn from Bodies[0], and TpRow recurses through the bodies that orbit it.
        if (FlightGlobals.Bodies.Count > 0) TpRow(FlightGlobals.Bodies[0], 0);
        GUILayout.EndScrollView();
        // Floor in km: one above the atmosphere top, or 2 without air; a 70,000 m atmosphere gives
        // 71 km.
        double minAlt = tpBody.atmosphere ? tpBody.atmosphereDepth / 1000 + 1 : 2;
        Num("Altitude", ref tpAltKm, 10, 1, 10000000, "0", "km");
        Num("Inclination", ref tpInc, 5, -180, 180, "0", "°");
        if (tpAltKm < minAlt) GUILayout.Label("That's below " + minAlt.ToString("0") + " km, inside the air or the ground.", th.statusBad);
        if (GUILayout.Button("PUT ME IN ORBIT AROUND " + tpBody.bodyName.ToUpper(), th.primary)) {
            StopAll();
            int idx = FlightGlobals.Bodies.IndexOf(tpBody);
            // The radius is measured from the body's centre: its radius plus the chosen altitude,
            // raised to at least the floor, in metres.
            double r = tpBody.Radius + Math.Max(tpAltKm, minAlt) * 1000;
            // Radii past 95% of a positive sphere of influence are pulled back to that point, so
            // the new orbit stays inside it.
            if (tpBody.sphereOfInfluence > 0 && r > tpBody.sphereOfInfluence * 0.95) r = tpBody.sphereOfInfluence * 0.95;
            // Eccentricity 0 with semi-major axis r gives a circle at that radius, at the chosen
            // inclination and the current time.
            FlightGlobals.fetch.SetShipOrbit(idx, 0, r, tpInc, 0, 0, 0, Planetarium.GetUniversalTime());
            cheatMsg = "Teleported to " + U.Dist(r - tpBody.Radius) + " around " + tpBody.bodyName;
        }

        GUILayout.Space(4);
        Num("Distance from target", ref tpDist, 25, 20, 10000, "0", "m");
        if (GUILayout.Button("Teleport next to my target", th.button)) {
            Vessel tgt = vessel.targetObject != null ? vessel.targetObject.GetVessel() : null;
            if (tgt == null || tgt == vessel) cheatMsg = "Set a ship as your target first";
            else {
                StopAll();
                // Places the ship tpDist metres from the target along the offset's negative Y
                // axis, with no velocity relative to it.
                FlightGlobals.fetch.SetShipOrbitRendezvous(tgt, new Vector3d(0, -tpDist, 0), Vector3d.zero);
                cheatMsg = "Moved to " + U.Dist(tpDist) + " from " + tgt.vesselName + ". Great for practising docking.";
            }
        }
        EndCard();

        // The career card appears only if at least one of funds, science or reputation exists;
        // each row checks its own instance.
        bool hasCareer = Funding.Instance != null || ResearchAndDevelopment.Instance != null || Reputation.Instance != null;
        if (hasCareer) {
            Card("CAREER");
            if (Funding.Instance != null) {
                GUILayout.BeginHorizontal();
                NumInline("Funds (have " + Funding.Instance.Funds.ToString("N0") + ")", ref cheatFunds, 50000, 0, 1e9, "0", string.Empty);
                // Funds are added under TransactionReasons.Cheating, the same reason the
                // reputation grant uses.
                if (GUILayout.Button("Add", th.button, GUILayout.Width(50))) Funding.Instance.AddFunds(cheatFunds, TransactionReasons.Cheating);
                GUILayout.EndHorizontal();
            }
            if (ResearchAndDevelopment.Instance != null) {
                GUILayout.BeginHorizontal();
                NumInline("Science (have " + ResearchAndDevelopment.Instance.Science.ToString("0") + ")", ref cheatSci, 100, 0, 1000000, "0", string.Empty);
                if (GUILayout.Button("Add", th.button, GUILayout.Width(50))) ResearchAndDevelopment.Instance.CheatAddScience((float)cheatSci);
                GUILayout.EndHorizontal();
            }
            if (Reputation.Instance != null) {
                GUILayout.BeginHorizontal();
                NumInline("Reputation (have " + Reputation.CurrentRep.ToString("0") + ")", ref cheatRep, 10, 0, 1000, "0", string.Empty);
                if (GUILayout.Button("Add", th.button, GUILayout.Width(50))) Reputation.Instance.AddReputation((float)cheatRep, TransactionReasons.Cheating);
                GUILayout.EndHorizontal();
            }
            EndCard();
        }

        // cheatMsg stays visible until a later cheat action replaces it.
        if (cheatMsg != string.Empty) GUILayout.Label(cheatMsg, th.status);
    }

    void TpRow(CelestialBody b, int depth) {
        GUILayout.BeginHorizontal();
        GUILayout.Space(depth * 14);
        // The toggle returns true for the selected row every frame, so writing tpBody back to
        // itself changes nothing.
        if (GUILayout.Toggle(tpBody == b, b.bodyName + (b == vessel.mainBody ? "   (here)" : string.Empty), bodyRow)) tpBody = b;
        GUILayout.EndHorizontal();
        // The children are copied before sorting so the body's own list keeps its order. They are
        // listed closest orbit first and indented 14 px per level.
        var kids = new List<CelestialBody>(b.orbitingBodies);
        kids.Sort((x, y) => x.orbit.semiMajorAxis.CompareTo(y.orbit.semiMajorAxis));
        foreach (var k in kids) TpRow(k, depth + 1);
    }

    /// <summary>Fills every propellant tank this ship uses for RCS (MonoPropellant, or whatever its thrusters burn), skipping propellants its engines also burn.</summary>
    string RefillRcs() {
        // MonoPropellant is included from the start so it is refilled even when no RCS module is
        // found.
        var used = new HashSet<string> { "MonoPropellant" };
        var engineUsed = new HashSet<string>();
        foreach (var r in vessel.FindPartModulesImplementing<ModuleRCS>()) foreach (var p in r.propellants) used.Add(p.name);
        foreach (var e in vessel.FindPartModulesImplementing<ModuleEngines>()) foreach (var p in e.propellants) engineUsed.Add(p.name);
        int n = 0;
        foreach (var part in vessel.parts) foreach (PartResource res in part.Resources) {
            if (!used.Contains(res.resourceName)) continue;
            // A propellant that engines also burn is skipped unless it is MonoPropellant; RCS
            // burning LiquidFuel is therefore left alone when the engines use LiquidFuel.
            if (res.resourceName != "MonoPropellant" && engineUsed.Contains(res.resourceName)) continue;
            // Full tanks are skipped, so n counts only the tanks that actually changed, and zero
            // gives the "already full" text.
            if (res.amount >= res.maxAmount) continue;
            res.amount = res.maxAmount;
            n++;
        }
        return n == 0 ? "RCS already full" : "RCS refilled (" + n + " tank" + (n == 1 ? string.Empty : "s") + ")";
    }

    /// <summary>Fills every tank holding the chosen resource: everything (null), all but electric charge ("fuel"), or one named resource.</summary>
    string Refill(string which) {
        int n = 0;
        foreach (var part in vessel.parts) foreach (PartResource res in part.Resources) {
            // "fuel" matches every resource except ElectricCharge, including things like
            // monopropellant.
            bool match = which == null || (which == "fuel" ? res.resourceName != "ElectricCharge" : res.resourceName == which);
            if (!match || res.amount >= res.maxAmount) continue;
            res.amount = res.maxAmount;
            n++;
        }
        return n == 0 ? "Already full" : "Refilled " + n + " tank" + (n == 1 ? string.Empty : "s");
    }


}
}
