/*
 * Turns the running task's per-tick requests into ship control and draws the window around it.
 * ApplySteering eases a command direction toward the goal and either gives it to stock SAS or
 * leaves it for the direct loop in OnFlyByWire, which also writes throttle and RCS translation
 * into the control state. ApplySteering also switches RCS on for large errors. StartPush and
 * PushTick add a backward drift after separation, and GimbalTick scales engine gimbals with the
 * steering error, saving their old settings for RestoreGimbals. GuiStart and GuiUpdate set up the
 * launcher button, hotkey and hover lock that GuiDestroy releases, and OnGUI lays out DrawWindow
 * and StatusCard at the chosen scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;

namespace KerbalAutoPilot
{
    // Steering, throttle and RCS output, the gimbal easing, the separation push,
    // the debug report, and the window with its status card.
    public partial class Core : MonoBehaviour
    {
        // applies the steer command: slews the command direction, hands it to
        // stock SAS when that's available, and clicks RCS on for large errors
        // and off again once the ship has settled
        void ApplySteering()
        {
            bool want = steerThisTick && !iSteer && !PilotSteering && !U.OnRails();
            if (!want)
            {
                // Clearing haveCmd makes the next steering tick reseed cmdDir from the nose and
                // reset att, and clearing sasSteering makes the SAS path reseed sasRot, so a
                // resumed hold starts from where the ship points now.
                haveCmd = false;
                sasSteering = false;
                usingSas = false;
                rcsSettled = 0;
                return;
            }

            // slew: the task's own rate, or the settings' rate for air or space
            double rate = steerSlew > 0 ? steerSlew
                        : ThickAir ? cfg.slewAtmo : cfg.slewSpace;

            // the command moves toward the goal at that rate; SAS or Drive
            // follows the command
            if (!haveCmd)
            {
                // Starting from the ship's current nose axis means the first slew begins where the
                // ship already points instead of jumping to the goal.
                cmdDir = vessel.ReferenceTransform.up;
                haveCmd = true;
                att.Reset();
            }
            // Converts the slew rate in degrees per second to radians per physics tick; e.g. 10°/s
            // with a fixedDeltaTime of 0.02 s gives 10·π/180·0.02 ≈ 0.0035 rad, about 0.2° per
            // tick.
            double step = rate * Math.PI / 180 * TimeWarp.fixedDeltaTime;
            // RotateTowards turns cmdDir by at most step radians toward steerDir and lands exactly
            // on it once it is closer than that; normalizing keeps it a unit vector.
            cmdDir = ((Vector3d)Vector3.RotateTowards(cmdDir, steerDir, (float)step, 0f)).normalized;

            // Steering carrier: stock SAS when available, else the direct
            // loop in OnFlyByWire.
            usingSas = cfg.useSas && SasAvailable;
            // Chosen anew every tick, so toggling cfg.useSas or losing SAS switches the carrier on
            // the next tick; OnFlyByWire reads usingSas to stay out of the way when SAS carries
            // the hold.
            if (usingSas)
            {
                // SAS on, in stability-assist mode
                if (!vessel.ActionGroups[KSPActionGroup.SAS]) vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                // The mode is only set when it differs, so an already held stability-assist mode
                // isn't set again every tick.
                if (vessel.Autopilot.Mode != VesselAutopilot.AutopilotMode.StabilityAssist)
                    vessel.Autopilot.SetMode(VesselAutopilot.AutopilotMode.StabilityAssist);
                // seed the commanded orientation from the ship once; after
                // that it's ours, and we rotate it onto the command
                if (!sasSteering) sasRot = vessel.ReferenceTransform.rotation;
                // frame is where sasRot's up axis points now; the shortest-arc rotation from it to
                // cmdDir is applied on the left, so only the pointing changes and the roll carried
                // in sasRot is kept from tick to tick.
                Vector3 frame = sasRot * Vector3.up;
                sasRot = Quaternion.FromToRotation(frame, cmdDir) * sasRot;
                // The locked rotation and the target orientation both get the same command, so SAS
                // holds the new direction.
                vessel.Autopilot.SAS.LockRotation(sasRot);
                vessel.Autopilot.SAS.SetTargetOrientation(cmdDir, false);
                sasSteering = true;
            }
            else
            {
                sasSteering = false;
                // On the direct path SAS is switched off, so stock SAS isn't also trying to hold
                // while att.Drive writes the rotation inputs.
                if (vessel.ActionGroups[KSPActionGroup.SAS]) vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
            }

            // RCS pulsing needs both the setting and RCS parts on the ship.
            if (cfg.useRcs && stats.hasRcs)
            {
                double a = att.errorDeg;
                // Above cfg.rcsOnAngle RCS is switched on and the settle count restarts.
                // rcsTouched is set only when this code turns RCS on from off, so RCS the player
                // already had on is never switched off below.
                if (a > cfg.rcsOnAngle)
                {
                    rcsSettled = 0;
                    if (!vessel.ActionGroups[KSPActionGroup.RCS])
                    {
                        // Recorded once, on the first switch-on: RCS was off before this code
                        // touched it, which is what allows the switch-off branch.
                        if (!rcsTouched)
                        {
                            rcsWasOn = false;
                            rcsTouched = true;
                        }
                        vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, true);
                    }
                }
                else if (a < 0.4 && rcsTouched && !rcsWasOn && !translateThisTick
                         && ++rcsSettled > 50)
                    vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, false);
            }
        }

        // the direct steering loop, the throttle, and RCS translation,
        // written into the control state each tick
        void OnFlyByWire(FlightCtrlState s)
        {
            // Runs in the control-state callback; with no vessel there is nothing to steer.
            if (vessel == null) return;
            // Drive runs on the direct loop only; the SAS path holds via
            // SAS.SetTargetOrientation from ApplySteering
            if (haveCmd && !usingSas && steerThisTick && !iSteer && !PilotSteering)
            {
                // att gets the command and the top hint, then Drive writes into s; skipped when
                // SAS is the carrier, since ApplySteering already set the SAS target.
                att.target = cmdDir;
                att.topHint = steerTop;
                att.Drive(vessel, s, stats);
            }
            if (throttleThisTick && !iThrottle && !PilotThrottling)
                s.mainThrottle = (float)throttleCmd;
            // translateErr is rotated into the ship's local frame with the inverse of its
            // rotation, then scaled by full = dockRcsGain / (rcsAccel·0.6); e.g. gain 1 and 0.5
            // m/s² of RCS acceleration give full ≈ 3.33, so a 0.1 error asks for 0.33.
            if (translateThisTick && !iSteer && !PilotSteering)
            {
                // the error in the ship's local frame
                Vector3d loc = Quaternion.Inverse(vessel.ReferenceTransform.rotation)
                             * translateErr;
                // gain scaled by the ship's RCS acceleration
                double full = cfg.dockRcsGain / (stats.rcsAccel * 0.6);
                // Components below 0.004 are zeroed so tiny leftover errors don't keep pulsing
                // thrusters.
                for (int i = 0; i < 3; i++)
                    if (Math.Abs(loc[i]) < 0.004)
                        loc[i] = 0;
                // Local x feeds X, local z feeds Y and local y, the nose axis that steering uses
                // as "up", feeds Z; each is clamped to the -1..1 range of the control state.
                s.X = Mathf.Clamp((float)(loc.x * full), -1, 1);
                s.Y = Mathf.Clamp((float)(loc.z * full), -1, 1);
                s.Z = Mathf.Clamp((float)(loc.y * full), -1, 1);
            }
        }

        // an RCS push backwards after separation so the parts drift apart.
        // Runs until the engines throttle up or 4 s pass. Needs RCS; does
        // nothing without it
        void StartPush()
        {
            // Without RCS or a vessel no push window opens, so PushTick returns at once.
            if (!stats.hasRcs || vessel == null) return;
            // The push lasts 4 s from now, along the nose captured at this moment, so turning the
            // ship later doesn't change the push axis.
            rcsPushUntil = U.Now + 4;
            rcsPushDir = vessel.ReferenceTransform.up;
        }

        void PushTick()
        {
            // Nothing is pushed once the window has passed, while a task translates this tick (its
            // own translation wins), or on rails.
            if (U.Now >= rcsPushUntil || translateThisTick || U.OnRails())
                return;
            // A throttle-up above 5% ends the push for good by closing the window, rather than
            // just skipping this tick.
            if (throttleThisTick && throttleCmd > 0.05)
            {
                rcsPushUntil = 0;
                return;
            }
            // Translate gets the reverse of the captured nose scaled by cfg.tdeSepSpeed.
            Translate(-rcsPushDir * cfg.tdeSepSpeed);
        }

        // status, budgets, stage table, settings, and the tail of DebugLog, ready to send to the dev
        public string DebugReport()
        {
            var sb = new System.Text.StringBuilder();
            var v = vessel;
            // Numbers use the invariant culture so decimals print with a dot whatever the player's
            // locale.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            sb.AppendLine("=== Kerbal AutoPilot debug report ===");
            sb.AppendLine("Mod " + typeof(Core).Assembly.GetName().Version
                + "  ·  KSP " + Versioning.version_major + "." + Versioning.version_minor
                + "." + Versioning.Revision + "  ·  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));

            // The ship section needs a vessel; without one the report starts at the task section.
            if (v != null)
            {
                sb.AppendLine();
                sb.AppendLine("--- Ship ---");
                sb.AppendLine("Name: " + v.vesselName + "   parts: " + v.parts.Count
                    + "   mass: " + stats.mass.ToString("0.0", c) + " t");
                sb.AppendLine("Where: " + v.mainBody.bodyName + ", " + v.situation
                    + ", alt " + U.Dist(v.altitude)
                    + ", Ap " + U.Dist(v.orbit.ApA) + ", Pe " + U.Dist(v.orbit.PeA)
                    + ", inc " + v.orbit.inclination.ToString("0.0", c) + "°");
                sb.AppendLine("Speed: surface " + v.srfSpeed.ToString("0", c) + " m/s, orbital "
                    + v.obt_speed.ToString("0", c) + " m/s, vertical "
                    + v.verticalSpeed.ToString("0", c) + " m/s");
                sb.AppendLine("Stage " + StageManager.CurrentStage
                    + "   TWR " + stats.twr.ToString("0.00", c)
                    + "   thrust " + stats.maxThrust.ToString("0", c) + " kN"
                    + "   RCS " + (stats.hasRcs ? "yes" : "no")
                    + "   torque " + stats.torque.x.ToString("0", c) + "/"
                    + stats.torque.y.ToString("0", c) + "/" + stats.torque.z.ToString("0", c));
                // The damping factors are shown as percentages, e.g. 0.35 prints as 35%.
                sb.AppendLine("Steering: error " + att.errorDeg.ToString("0.0", c)
                    + "°, wobble damping P " + (att.Damp.x * 100).ToString("0")
                    + "% R " + (att.Damp.y * 100).ToString("0")
                    + "% Y " + (att.Damp.z * 100).ToString("0") + "%");
                // One entry per stage with vacuum and sea-level Δv and vacuum TWR; the line is
                // left out when Budget.Stages returns no rows.
                var rows = Budget.Stages(v);
                if (rows.Count > 0)
                {
                    sb.Append("Stages (Δv vac/ASL, TWR):");
                    foreach (var r in rows)
                        sb.Append("  [" + r.stage + "] " + r.vac.ToString("0", c)
                            + "/" + r.asl.ToString("0", c) + " " + r.twrVac.ToString("0.00", c));
                    sb.AppendLine();
                }
            }

            sb.AppendLine();
            sb.AppendLine("--- Task ---");
            // With no active task only ActiveName is shown, and the running/done/failed flags and
            // status are skipped.
            sb.AppendLine("Active: " + ActiveName + (active != null
                ? "  running=" + active.running + " done=" + active.done + " failed=" + active.failed : ""));
            if (active != null)
                sb.AppendLine("Status: " + active.status);
            if (!string.IsNullOrEmpty(lastError))
                sb.AppendLine("Last error: " + lastError);

            if (mission.log.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Mission log ---");
                // Notes get three extra spaces so they stand indented under the other entries.
                foreach (var l in mission.log)
                    sb.AppendLine(Mission.Met(l.met) + "  "
                        + (l.kind == Mission.LogKind.Note ? "   " : "") + l.kind + ": " + l.text);
            }

            // the settings that differ from their defaults, so a report
            // shows what the player actually changed
            sb.AppendLine();
            sb.AppendLine("--- Settings (changed from default) ---");
            // A fresh Settings holds the defaults; each public instance field is compared as an
            // invariant-culture string, and only differing fields are listed, with the window
            // position fields left out.
            var def = new Settings();
            foreach (var f in typeof(Settings).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                string a = Convert.ToString(f.GetValue(cfg), c);
                string b = Convert.ToString(f.GetValue(def), c);
                if (a != b && f.Name != "winX" && f.Name != "winY")
                    sb.AppendLine(f.Name + " = " + a + "   (default " + b + ")");
            }

            sb.AppendLine();
            sb.AppendLine("--- Mods loaded ---");
            var mods = new List<string>();
            // Names are kept in load order with duplicates dropped, so an assembly loaded more
            // than once is listed once.
            foreach (var la in AssemblyLoader.loadedAssemblies)
                if (!mods.Contains(la.name)) mods.Add(la.name);
            sb.AppendLine(string.Join(", ", mods.ToArray()));

            sb.AppendLine();
            sb.AppendLine("--- Autopilot log (newest last) ---");
            foreach (var line in DebugLog.Snapshot())
                sb.AppendLine(line);

            string text = sb.ToString();
            // The clipboard copy happens first, so the text is available even when the file write
            // below fails.
            UnityEngine.GUIUtility.systemCopyBuffer = text;

            // Also save it under the mod's PluginData, so a bug report can
            // attach the file.
            string where = "clipboard";
            // Any failure while writing the file only logs a warning; where then stays
            // "clipboard".
            try
            {
                var folder = System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/KerbalAutoPilot/PluginData");
                System.IO.Directory.CreateDirectory(folder);
                // The file name carries the time to the second.
                var path = System.IO.Path.Combine(folder,
                    "debug-report-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                // After the write, where gets the path from "GameData" on, with forward slashes,
                // e.g. "clipboard and GameData/KerbalAutoPilot/PluginData/debug-report-….txt".
                System.IO.File.WriteAllText(path, text);
                where = "clipboard and " + path.Replace('\\', '/')
                    .Substring(path.Replace('\\', '/').IndexOf("GameData", StringComparison.Ordinal));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[KAP] debug report file: " + e.Message);
            }

            // The message is posted whether or not the file was written; the return value tells
            // the caller where the report went.
            ScreenMessages.PostScreenMessage("Debug report copied to the clipboard", 3f);
            return where;
        }

        // eases the engine gimbals in with the steering error; mode 2 frees
        // them only for large errors. The player's own locks are left alone
        void GimbalTick()
        {
            // Gimbals are managed only with gimbal mode on, steering active and off rails, an
            // active engine, and throttle above 1%. That throttle is the task's command when the
            // task throttles, otherwise the player's throttle; in every other case they are
            // restored.
            bool want = cfg.gimbalMode != 0 && vessel != null && steerThisTick && !iSteer && !PilotSteering
                && !U.OnRails() && stats.anyActiveEngine
                && (throttleThisTick ? throttleCmd > 0.01 : FlightInputHandler.state.mainThrottle > 0.01f);
            if (!want)
            {
                RestoreGimbals();
                return;
            }

            double err = att.errorDeg;
            double goal;
            // Mode 2 is all or nothing: fully free above 8° of error, locked otherwise.
            if (cfg.gimbalMode == 2)
                goal = err > 8 ? 100 : 0;
            else
            {
                // Other modes ramp from 0% at 0.6° of error to 100% at 4.6°; e.g. 2.6° gives
                // (2.6−0.6)/4 = 0.5, so 50%.
                goal = U.Clamp((err - 0.6) / 4, 0.0, 1.0) * 100;
                // While att reports wobbling, the goal is capped at 40% unless the error exceeds
                // 10°.
                if (att.Wobbling)
                    goal = Math.Min(goal, err > 10 ? 100 : 40);
                // In thick air with more than 2° of error the goal is kept at 35% or more.
                if (ThickAir && err > 2)
                    goal = Math.Max(goal, 35);
            }

            // opens quickly, closes slowly
            double dt = TimeWarp.fixedDeltaTime;
            // The limit moves toward the goal by at most 300%/s up and 60%/s down; at 0.02 s per
            // tick that is +6 or −1.2 per tick, so 0→100 takes about 0.33 s and 100→0 about 1.7 s.
            gimbalLimit += U.Clamp(goal - gimbalLimit, -60 * dt, 300 * dt);
            // Below 1% counts as locked, matching the lock written to each gimbal below.
            gimbalState = gimbalLimit < 1 ? "gimbals locked" : "gimbals " + gimbalLimit.ToString("0") + "%";

            foreach (Part p in vessel.parts)
                for (int i = 0; i < p.Modules.Count; i++)
                {
                    var g = p.Modules[i] as ModuleGimbal;
                    if (g == null) continue;
                    // Each gimbal's settings are recorded the first time it is seen. One locked
                    // with a limiter under 0.5 looks like this code's own zero-lock and is
                    // recorded as unlocked at 100%. Any other lock is the player's and marks the
                    // gimbal to be skipped.
                    if (!gimbalLimiterWas.ContainsKey(g))
                    {
                        bool zeroLocked = g.gimbalLock && g.gimbalLimiter < 0.5f;
                        gimbalLimiterWas[g] = zeroLocked ? 100f : g.gimbalLimiter;
                        gimbalLockWas[g] = !zeroLocked && g.gimbalLock;
                    }
                    if (gimbalLockWas[g]) continue;
                    // The recorded limiter is scaled by the current percent, e.g. a recorded 80 at
                    // gimbalLimit 50 gives 40; below 1% it is zeroed and locked.
                    g.gimbalLimiter = gimbalLimit < 1 ? 0f : (float)(gimbalLimiterWas[g] * gimbalLimit / 100);
                    g.gimbalLock = gimbalLimit < 1;
                }
        }

        // puts every gimbal we touched back as it was
        void RestoreGimbals()
        {
            // With nothing recorded only the state is reset, so calling this every tick while idle
            // costs nothing.
            if (gimbalLimiterWas.Count == 0)
            {
                gimbalLimit = 100;
                gimbalState = "";
                return;
            }
            foreach (var kv in gimbalLimiterWas)
            {
                // A gimbal whose part has been destroyed compares equal to null under Unity's
                // object equality and is skipped.
                if (kv.Key == null) continue;
                kv.Key.gimbalLimiter = kv.Value;
                bool wasLocked;
                // The lock is restored as recorded; a gimbal with no lock entry ends up unlocked.
                kv.Key.gimbalLock = gimbalLockWas.TryGetValue(kv.Key, out wasLocked) && wasLocked;
            }
            // Clearing both maps makes the next GimbalTick record fresh values from the gimbals as
            // they are then.
            gimbalLimiterWas.Clear();
            gimbalLockWas.Clear();
            gimbalLimit = 100;
            gimbalState = "";
        }

        // -------------------- window --------------------

        void GuiStart()
        {
            winRect.x = cfg.winX;
            winRect.y = cfg.winY;
            // The stored tab is clamped so an index beyond the tab count can't index past tabs.
            tab = Mathf.Clamp(cfg.tab, 0, tabs.Length - 1);
            icon = MakeIcon();
            // The event covers a launcher that becomes ready later, the direct call covers one
            // that already is; AddButton's null check stops a second button.
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready) AddButton();
        }

        // the graph texture, the launcher button and the input lock must not
        // outlive the scene
        void GuiDestroy()
        {
            // GuiDestroy releases what GuiStart and GuiUpdate acquired: the graph texture, the
            // event subscription, the launcher button and any held control lock.
            if (graphTex != null) Destroy(graphTex);
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (appButton != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(appButton);
            if (locked) InputLockManager.RemoveControlLock(LockId);
        }

        void AddButton()
        {
            // Returns when a button already exists or there is no launcher yet, so repeated ready
            // events add only one button.
            if (appButton != null || ApplicationLauncher.Instance == null) return;
            // The on and off callbacks only flip cfg.showWindow; the button shows in flight and in
            // map view.
            appButton = ApplicationLauncher.Instance.AddModApplication(
                () => cfg.showWindow = true,
                () => cfg.showWindow = false,
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW,
                icon);

            // If the window starts open, the button should start lit. This
            // sets the state only, without running the click handler.
            if (cfg.showWindow)
                appButton.SetTrue(false);
        }

        // Set the window's open state and reflect it on the app launcher button.
        // Called from the hotkey and the title-bar X, so the two can't drift apart.
        void SetShown(bool show)
        {
            // Passing false to SetTrue and SetFalse changes the lit state without calling the
            // launcher callbacks.
            cfg.showWindow = show;
            if (appButton != null)
            {
                if (show) appButton.SetTrue(false);
                else appButton.SetFalse(false);
            }
        }

        void GuiUpdate()
        {
            // hotkey: Alt + the configured key
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                if (Input.GetKeyDown(cfg.hotkey))
                    SetShown(!cfg.showWindow);

            // ---- hover lock ----
            // lock the flight controls while the mouse is over the window,
            // so wheel/drag inside it can't also steer or throttle the ship.
            // The size from the last full-size frame is used, in the
            // window's scaled coordinates.
            float sc = (float)U.Clamp(cfg.uiScale, 0.6, 2.0);
            // Input.mousePosition counts y from the screen bottom while the window's coordinates
            // count from the top, so y is flipped, then both axes are divided by the scale; e.g.
            // scale 1.5 on a 1080-high screen turns (600, 300) into (400, 520).
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / sc;
            // A zero-height stableRect means no full-size frame has been recorded yet, so no hover
            // counts.
            bool over = cfg.showWindow && stableRect.height > 0 && stableRect.Contains(mouse);

            // entering locks at once; leaving drops the lock only after a
            // short grace period, so a pointer passing the edge doesn't flicker it
            if (over)
            {
                hovering = true;
                hoverLeftAt = 0;
            }
            else if (hovering)
            {
                // The first frame off the window records the time; hovering ends only after 0.25 s
                // of real time, which game pause and time warp don't affect.
                if (hoverLeftAt == 0) hoverLeftAt = Time.realtimeSinceStartup;
                else if (Time.realtimeSinceStartup - hoverLeftAt > 0.25f) hovering = false;
            }

            // locked tracks the held lock so it is set and removed once per change of hovering,
            // not every frame.
            if (hovering && !locked)
            {
                InputLockManager.SetControlLock((ControlTypes)900719925474098943L, LockId);
                locked = true;
            }
            else if (!hovering && locked)
            {
                InputLockManager.RemoveControlLock(LockId);
                locked = false;
            }
        }

        void OnGUI()
        {
            // Map markers are drawn even while the window is hidden.
            if (vessel != null)
                DrawMapMarkers();
            if (!cfg.showWindow || vessel == null) return;

            // the themes follow the opacity setting
            if (Event.current.type == EventType.Layout || th == null)
            {
                // Themes are rebuilt only at Layout, or when none exists yet, so Layout and
                // Repaint within one event pass draw with the same theme.
                thFade.Build((float)U.Clamp(cfg.opacity, 0.05, 1.0));
                thSolid.Build(1f);
                th = cfg.solidOnHover && hovering ? thSolid : thFade;
                // A change of Busy triggers a shrink, since the status card adds or drops its
                // controls.
                if (Busy != lastBusy)
                {
                    lastBusy = Busy;
                    shrinkNext = true;   // the window gets shorter when idle
                }
            }
            // rebuild the list-row style when the theme is rebuilt or swapped
            if (bodyRow == null || bodyRowGen != th.generation || bodyRowTheme != th)
            {
                // The row style is rebuilt when the theme's generation changes or a different
                // theme is swapped in.
                bodyRowGen = th.generation;
                bodyRowTheme = th;
                bodyRow = new GUIStyle(th.toggleButton) { alignment = TextAnchor.MiddleLeft,
                    fixedHeight = 22f, fontSize = 12, padding = new RectOffset(8, 4, 2, 3) };
            }

            // draw at uiScale: the GUI matrix scales every point, so text,
            // controls and window are crisp at any size instead of being
            // a stretched copy of the 520 px layout
            Matrix4x4 prevMatrix = GUI.matrix;
            // The same 0.6–2.0 clamp as in GuiUpdate, so the hover test and the drawn window agree
            // on the scale.
            float s = (float)U.Clamp(cfg.uiScale, 0.6, 2.0);
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));

            winRect.width = W;
            // at Layout, fit the body height to the screen and keep the
            // window's projected height on screen before Window() lays it out
            if (Event.current.type == EventType.Layout)
            {
                // otherH is the window height outside the body, taken from the last full-size
                // rect, or 260 when there is none or the window is minimized; e.g. a 1080-high
                // screen at scale 1 with a 700-high rect and bodyH 400 gives otherH 300, so the
                // body wants 768 before the BODY_MIN/BODY_MAX clamp.
                float logicalH = Screen.height / s;
                float otherH = stableRect.height > 40f && !cfg.minimized ? stableRect.height - bodyH : 260f;
                float wantBody = Mathf.Clamp(logicalH - otherH - 12f, BODY_MIN, BODY_MAX);
                // Changes of 2 units or less are ignored, so the body height doesn't jitter and
                // re-shrink every frame.
                if (Mathf.Abs(wantBody - bodyH) > 2f) { bodyH = wantBody; shrinkNext = true; }
                float projH = stableRect.height > 40f ? stableRect.height : otherH + bodyH;
                // When the window's bottom would fall below the screen, it is moved up, but never
                // above the top.
                if (winRect.y + projH > logicalH)
                    winRect.y = Mathf.Max(0f, logicalH - projH);
            }
            // GUILayout only shrinks the window to its content when the
            // height is reset before the frame is laid out
            if (shrinkNext && Event.current.type == EventType.Layout)
            {
                // A zero height lets GUILayout.Window size the window to its content on this pass.
                winRect.height = 0;
                shrinkNext = false;
            }
            // The window keeps a fixed id across frames; DrawWindow fills it.
            winRect = GUILayout.Window(4931920, winRect, DrawWindow, GUIContent.none,
                th.window, GUILayout.Width(W));
            // remember the rect only from a Repaint with a full-size window
            if (Event.current.type == EventType.Repaint && winRect.height > 40f)
                stableRect = winRect;
            // clamp, so the window can't be dragged fully off-screen and lost
            winRect.x = Mathf.Clamp(winRect.x, -W + 60f, Screen.width / s - 60f);
            // At least 60 units of width and the top 40 units of the screen height stay reachable,
            // so the title bar can always be grabbed.
            winRect.y = Mathf.Clamp(winRect.y, 0f, Screen.height / s - 40f);

            // Restores the matrix so the scaling doesn't leak into other GUI drawn after this.
            GUI.matrix = prevMatrix;
        }

        void DrawWindow(int id)
        {
            // title bar: drag, collapse, close
            GUILayout.BeginHorizontal(th.titleBar);
            GUILayout.Label("KERBAL AUTOPILOT", th.title);
            GUILayout.FlexibleSpace();
            // Collapsing or expanding changes the height, so the window is shrunk to fit on the
            // next Layout.
            if (GUILayout.Button(cfg.minimized ? "+" : "-", th.iconButton))
            {
                cfg.minimized = !cfg.minimized;
                shrinkNext = true;
            }
            // Closing goes through SetShown so the launcher button goes dark too.
            if (GUILayout.Button("x", th.iconButton)) SetShown(false);
            GUILayout.EndHorizontal();

            // ---- task status + live telemetry ----
            StatusCard();

            // ---- tabbed body ----
            if (!cfg.minimized)
            {
                GUILayout.BeginHorizontal();

                // The tab column has a fixed width SIDE and the same height as the body.
                GUILayout.BeginVertical(GUILayout.Width(SIDE));
                // no scrollbars: the tab list scrolls by the wheel only
                sideScroll = GUILayout.BeginScrollView(sideScroll, false, false,
                    GUIStyle.none, GUIStyle.none, GUIStyle.none,
                    GUILayout.Height(bodyH));
                for (int i = 0; i < tabs.Length; i++)
                    if (GUILayout.Button(tabs[i], i == tab ? th.tabActive : th.tab,
                        GUILayout.Width(SIDE - 4f)))
                    {
                        tab = i;
                        // Dropping focus keeps a text field on the old tab from holding the
                        // keyboard.
                        GUI.FocusControl(null);
                        shrinkNext = true; // shed any stale height
                    }
                GUILayout.EndScrollView();
                GUILayout.EndVertical();
                GUILayout.Space(6);

                GUILayout.BeginVertical();
                // Each tab keeps its own scroll position in tabScroll[tab].
                tabScroll[tab] = GUILayout.BeginScrollView(tabScroll[tab], false, false,
                    GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none,
                    GUILayout.Height(bodyH));
                // A tab index beyond 10 draws an empty body.
                switch (tab)
                {
                    case 0: MissionTab(); break;
                    case 1: LaunchTab(); break;
                    case 2: ManeuverTab(); break;
                    case 3: LandTab(); break;
                    case 4: DockingTab(); break;
                    case 5: AttitudeTab(); break;
                    case 6: WarpTab(); break;
                    case 7: TuneTab(); break;
                    case 8: InfoTab(); break;
                    case 9: CheatsTab(); break;
                    case 10: SettingsTab(); break;
                }
                GUILayout.EndScrollView();
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }

            // the whole window drags by its titlebar
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }

        void StatusCard()
        {
            // latched at Layout so the card keeps its shape through Repaint
            if (Event.current.type == EventType.Layout) statusBusy = Busy;
            // statusBusy, latched at Layout, decides which controls are drawn, so Layout and
            // Repaint see the same controls even if Busy changes in between.
            GUILayout.BeginVertical(th.card);

            // the active task as a status strip
            GUILayout.BeginHorizontal();
            // The pill is accent-coloured while busy, red after an error, grey when idle.
            var pillColor = Busy ? Theme.Accent
                : lastError != "" ? Theme.Bad : new Color(0.45f, 0.48f, 0.53f);
            GUILayout.Label(ActiveName, th.Pill(pillColor), GUILayout.ExpandWidth(false));
            // Status text order: the running task's status, then the last error, then the idle
            // task's status, then the idle prompt.
            string status = Busy && active != null ? active.status
                : lastError != ""        ? lastError
                : active != null && active.status != "" ? active.status
                : "You're flying. Pick a task below.";
            GUILayout.Label(status, (lastError != "" && !Busy) ? th.statusBad : th.status);
            GUILayout.EndHorizontal();

            // telemetry: dynamic pressure in the atmosphere, speed above it
            Orbit o = vessel.orbit;
            GUILayout.BeginHorizontal();
            Tele("ALTITUDE", U.Dist(vessel.altitude));
            Tele("APOAPSIS", U.Dist(o.ApA));
            Tele("PERIAPSIS", U.Dist(o.PeA));
            // Inside the atmosphere the telemetry shows dynamic pressure; above it, orbital speed.
            bool flying = vessel.mainBody.atmosphere && vessel.altitude < vessel.mainBody.atmosphereDepth;
            if (flying)
                Tele("Q", vessel.dynamicPressurekPa.ToString("0.0") + " kPa");
            else
                Tele("SPEED", vessel.obt_velocity.magnitude.ToString("0") + " m/s");
            Tele("TWR", stats.twr.ToString("0.00"));
            GUILayout.EndHorizontal();

            // a task is running: show the steering state with a few quick actions
            if (statusBusy)
            {
                // Says who carries the steering: the player, stock SAS, or the direct loop, with
                // RCS and the current error appended.
                string nav = iSteer || PilotSteering ? "You're steering"
                           : usingSas ? "Stock SAS steering" : "Autopilot steering";
                if (vessel.ActionGroups[KSPActionGroup.RCS]) nav += " + RCS";
                nav += "   ·   " + att.errorDeg.ToString("0.0") + "° off";
                if (PilotSteering) nav += "   ·   resumes when you let go";
                GUILayout.Label(nav, th.muted);

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("STOP", th.danger, GUILayout.Width(110)))
                    StopAll();
                // The toggles write iSteer and iThrottle directly, which ApplySteering,
                // OnFlyByWire and GimbalTick read.
                iSteer = GUILayout.Toggle(iSteer, "I steer", th.toggleButton, GUILayout.Height(30));
                iThrottle = GUILayout.Toggle(iThrottle, "I throttle", th.toggleButton, GUILayout.Height(30));
                GUILayout.EndHorizontal();

                // Nudge the hold: pitch and heading offsets in whole degrees.
                GUILayout.BeginHorizontal();
                GUILayout.Label("Trim", th.small, GUILayout.Width(32));
                GUILayout.Label("pitch", th.muted, GUILayout.Width(30));
                // Each press moves the trim by one degree, with no bound in this code.
                if (GUILayout.Button("-", th.stepper)) trimPitch -= 1;
                // The format shows a sign on non-zero values: +3°, -2°, 0°.
                GUILayout.Label(trimPitch.ToString("+0;-0;0") + "°", th.value, GUILayout.Width(34));
                if (GUILayout.Button("+", th.stepper)) trimPitch += 1;
                GUILayout.Space(8);
                GUILayout.Label("hdg", th.muted, GUILayout.Width(24));
                if (GUILayout.Button("-", th.stepper)) trimHeading -= 1;
                GUILayout.Label(trimHeading.ToString("+0;-0;0") + "°", th.value, GUILayout.Width(34));
                if (GUILayout.Button("+", th.stepper)) trimHeading += 1;
                GUILayout.Space(6);
                if (GUILayout.Button("reset", th.button, GUILayout.Width(48)))
                { trimPitch = 0; trimHeading = 0; }
                GUILayout.EndHorizontal();

                // the throttle ceiling, in percent
                GUILayout.BeginHorizontal();
                GUILayout.Label("Max throttle", th.small, GUILayout.Width(80));
                // The slider runs from 5 to 100 and is rounded to whole percent.
                cfg.maxThrottle = Math.Round(GUILayout.HorizontalSlider(
                    (float)cfg.maxThrottle, 5f, 100f, th.slider, th.thumb));
                GUILayout.Label(cfg.maxThrottle.ToString("0") + "%", th.value, GUILayout.Width(40));
                GUILayout.EndHorizontal();
            }

            GUILayout.EndVertical();
        }

        void Tele(string label, string val)
        {
            // Each telemetry cell is a 96-unit column with the label above the value.
            GUILayout.BeginVertical(GUILayout.Width(96));
            GUILayout.Label(label, th.telemetryLabel);
            GUILayout.Label(val, th.telemetryValue);
            GUILayout.EndVertical();
        }
    }
}
