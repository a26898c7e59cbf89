/*
 * Draws the settings tab of the autopilot window with IMGUI. Every control reads and writes the
 * shared cfg object directly on each GUI event, and small helpers wrap the begin/end pairs so
 * cards and rows stay balanced. Per-rocket profiles work by swapping the flight part of cfg in and
 * out: globalFlight holds the player's normal flight settings, and profileKey names the rocket
 * whose settings are currently in cfg. SwapProfile, RememberProfile, ForgetProfile,
 * ForgetActiveOnly and SaveSettings keep those two in step. The class also draws landing markers
 * over the map during its GUI pass and answers the phone server with a status object and a capped,
 * change-only mission log in JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace KerbalAutoPilot
{
    public partial class Core : MonoBehaviour
    {
        // ---------------- Settings tab ----------------
        private void SettingsTab()
        {
            // Each Card here is closed by its own EndCard before the next one opens, which keeps
            // IMGUI's layout groups paired.
            Card("WINDOW");
            // Opacity is snapped to steps of 0.01 between 0.1 and 1.0 and shown as a percentage,
            // so 0.73 reads 73%.
            Slider("Opacity", ref cfg.opacity, 0.1, 1.0, 0.01, (cfg.opacity * 100).ToString("0") + "%");
            Toggle("Go solid while the mouse is over it", ref cfg.solidOnHover);
            Slider("Size", ref cfg.uiScale, 0.7, 1.5, 0.05, (cfg.uiScale * 100).ToString("0") + "%");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Show / hide: Alt + " + cfg.hotkey, th.label);
            GUILayout.FlexibleSpace();
            // The button only arms capture; the key itself is taken by the KeyDown check below on
            // a later event.
            if (GUILayout.Button(waitingKey ? "Press a key..." : "Change", th.button, GUILayout.Width(100)))
                waitingKey = true;
            GUILayout.EndHorizontal();
            // Unity also sends KeyDown events for typed characters with KeyCode.None, so those are
            // skipped and only a real key ends the wait.
            if (waitingKey && Event.current.type == EventType.KeyDown && Event.current.keyCode != KeyCode.None)
            {
                // Escape cancels: the wait ends but the old hotkey stays.
                if (Event.current.keyCode != KeyCode.Escape) cfg.hotkey = Event.current.keyCode;
                waitingKey = false;
                // Consuming the event stops other controls later in this pass from also reacting
                // to the key.
                Event.current.Use();
            }
            EndCard();

            // Phone app — lives with the window settings, not with the rocket ones, because it is one
            // switch for the whole machine rather than something that changes between rockets.
            Card("PHONE APP (KAP Remote)");
            {
                // The checkbox shows the server's live state rather than a stored setting, and
                // SetEnabled is called only on the event where the box actually changes.
                bool on = GUILayout.Toggle(RemoteServer.serverOn, "Let the KAP Remote phone app connect (home Wi-Fi only)", th.check);
                if (on != RemoteServer.serverOn) RemoteServer.SetEnabled(on);

                if (RemoteServer.serverOn)
                {
                    // Refreshed on Layout, and only every few seconds: the OS walks its network list for
                    // this and there is no need to do it every frame.
                    if (Event.current.type == EventType.Layout && Time.unscaledTime > phoneAddrAt)
                    {
                        phoneAddr = RemoteServer.LocalAddress();
                        phoneAddrAt = Time.unscaledTime + 10f;
                    }
                    Row("Pairing code", RemoteServer.pairCode);
                    Row("This PC", phoneAddr + ":" + RemoteServer.port);
                    // A negative lastRequestAt means no request has been recorded yet.
                    Row("Phone", RemoteServer.lastRequestAt < 0 ? "not connected yet"
                                                                : "last heard from " + RemoteServer.lastClient);
                    if (RemoteServer.lastError.Length > 0)
                        GUILayout.Label(RemoteServer.lastError, th.statusBad);
                    GUILayout.Label("In the app, tap Search (or type the address above), then enter the pairing code. " +
                                    "Windows may ask to let KSP through the firewall: allow it on private networks.", th.muted);
                    if (GUILayout.Button("Unpair all phones (new code)", th.button))
                        RemoteServer.ForgetPhones();
                }
            }
            EndCard();

            Card("THIS ROCKET");
            // An empty key means this rocket cannot be remembered; the Remember button is then not
            // drawn at all, because the && stops before GUILayout.Button runs.
            string key = Profiles.Key(vessel);
            // A non-empty profileKey means cfg currently holds that rocket's settings, so edits
            // made now go to it.
            if (profileKey.Length > 0)
            {
                GUILayout.Label("Using the saved settings for " + profileKey +
                                ". Changes you make now are kept for this rocket.", th.status);
                if (GUILayout.Button("Forget this rocket's settings (back to my normal ones)", th.button))
                    ForgetProfile();
            }
            else
            {
                GUILayout.Label("Using your normal settings.", th.muted);
                if (key.Length > 0 && GUILayout.Button("Remember these settings for " + key, th.button))
                    RememberProfile();
            }
            // Only the off transition acts at once; turning the switch on waits for the next
            // SwapProfile to look up this rocket's saved settings.
            bool wasUsing = cfg.useProfiles;
            Toggle("Switch to a rocket's saved settings automatically", ref cfg.useProfiles);
            if (wasUsing != cfg.useProfiles)
            {
                if (!cfg.useProfiles) ForgetActiveOnly();   // included in the next save; never dropped mid-flight
            }
            GUILayout.Label(Profiles.Count + " rocket" + (Profiles.Count == 1 ? "" : "s") + " saved. " +
                            "Launch, steering, staging, landing and docking settings are kept per rocket; the window's look is shared.", th.muted);
            EndCard();

            Card("STAGING");
            Toggle("Auto-stage", ref cfg.autoStage);
            Toggle("Drop a stage early once apoapsis is right (keeps the stage for the transfer burn)", ref cfg.stageEarly);
            Toggle("Throw off the escape tower and fairings once the first stage has gone", ref cfg.jettisonEarly);
            Num("Delay between stages", ref cfg.stageDelay, 0.1, 0, 10, "0.0", "s");
            // stageLimit is an int but Num edits a double, so it goes through a copy; the cast
            // truncates, so a typed 2.7 is stored as stage 2.
            double limit = cfg.stageLimit;
            Num("Don't auto-stage past stage (0 = off)", ref limit, 1, 0, 50, "0", "");
            cfg.stageLimit = (int)limit;
            EndCard();

            Card("TIME WARP");
            Toggle("Auto-warp to burns and SOI changes", ref cfg.autoWarp);
            Num("Stop warping before a burn", ref cfg.warpLead, 5, 5, 600, "0", "s");
            EndCard();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save settings", th.button))
            {
                // Window position and open tab are copied into cfg only here, just before writing,
                // so they are saved with the rest.
                cfg.winX = winRect.x; cfg.winY = winRect.y;
                cfg.tab = tab;
                SaveSettings();
                // savedAt drives the label below: for 2 real-time seconds after a save it reads
                // Saved.
                savedAt = Time.realtimeSinceStartup;
            }
            if (GUILayout.Button("Reset all tuning", th.button)) cfg.ResetDefaults();
            GUILayout.EndHorizontal();
            GUILayout.Label(Time.realtimeSinceStartup - savedAt < 2 ? "Saved." : "Settings also save when you leave the flight.", th.muted);
        }

        // ---------------- small UI helpers ----------------
        private void Card(string title)
        {
            // Opens a vertical group in the card style that the matching EndCard closes; a null or
            // empty title draws no header.
            GUILayout.BeginVertical(th.card);
            if (!string.IsNullOrEmpty(title)) GUILayout.Label(title, th.header);
        }
        private void EndCard() { GUILayout.EndVertical(); }

        // A collapsing card: returns true when it is open (and still has to draw inside a Card)
        private bool Fold(string title, ref bool open)
        {
            GUILayout.BeginVertical(th.card);
            if (GUILayout.Button((open ? "v  " : ">  ") + title, th.header)) open = !open;
            // Unlike Card, the group is left open only while the card is open: a closed fold ends
            // its own group, so callers call EndFold only when this returns true.
            if (!open) GUILayout.EndVertical();
            return open;
        }
        private void EndFold() { GUILayout.EndVertical(); }
        private void Row(string label, string value)
        {
            GUILayout.BeginHorizontal();
            // Labels sit in a fixed 120-pixel column so the values in consecutive rows line up.
            GUILayout.Label(label, th.muted, GUILayout.Width(120));
            GUILayout.Label(value, th.label);
            GUILayout.EndHorizontal();
        }
        private void Toggle(string label, ref bool v)
        {
            v = GUILayout.Toggle(v, label, th.check);
        }
        private void Slider(string label, ref double v, double min, double max, double step, string shown)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, th.label, GUILayout.Width(90));
            // IMGUI sliders work in float, so the value makes a round trip through float before it
            // is snapped.
            double nv = GUILayout.HorizontalSlider((float)v, (float)min, (float)max, th.slider, th.thumb);
            // Snaps to the nearest multiple of step: with step 0.05, a raw 1.12 gives round(22.4)
            // = 22 and so 1.1.
            v = Math.Round(nv / step) * step;
            GUILayout.Label(shown, th.value, GUILayout.Width(48));
            GUILayout.EndHorizontal();
        }
        // Number entry with steppers; editing happens in a buffer so commas/dots survive typing.
        private void Num(string label, ref double v, double step, double min, double max, string fmt, string unit)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, th.label);
            GUILayout.FlexibleSpace();
            NumCore(label, ref v, step, min, max, fmt, unit);
            GUILayout.EndHorizontal();
        }
        // Like Num, but the caller supplies the row layout.
        private void NumInline(string label, ref double v, double step, double min, double max, string fmt, string unit)
        {
            // Adds only the label, space and NumCore controls, so the caller must already have
            // opened a horizontal group.
            GUILayout.Label(label, th.label, GUILayout.Width(110));
            GUILayout.FlexibleSpace();
            NumCore(label, ref v, step, min, max, fmt, unit);
        }
        private void NumCore(string key, ref double v, double step, double min, double max, string fmt, string unit)
        {
            // The label doubles as the control name and the buffer key, so two number fields with
            // the same label in one window would share focus and typed text. A stepper press drops
            // the buffer so the field shows the new value at once.
            if (GUILayout.Button("-", th.stepper)) { v = U.Clamp(v - step, min, max); buf.Remove(key); }
            GUI.SetNextControlName(key);
            // Focus is read after naming this field but before drawing it, so it reflects the
            // control focused during earlier events.
            bool focused = GUI.GetNameOfFocusedControl() == key;
            string cur;
            // While focused, the field shows the raw text the player typed, so a half-typed value
            // such as "1." or "-" stays visible instead of being reformatted with fmt; otherwise
            // it shows v formatted.
            if (!focused || !buf.TryGetValue(key, out cur)) cur = v.ToString(fmt);
            string edited = GUILayout.TextField(cur, th.field, GUILayout.Width(66));
            if (edited != cur)
            {
                buf[key] = edited;
                double parsed;
                // Text that does not parse leaves v as it was but stays in the buffer. Text that
                // parses updates v at once through U.Clamp with min and max, even while the field
                // still shows exactly what was typed.
                if (double.TryParse(edited, out parsed)) v = U.Clamp(parsed, min, max);
            }
            // Once focus leaves, the buffer is dropped so the next draw shows v in fmt again.
            if (!focused) buf.Remove(key);
            if (GUILayout.Button("+", th.stepper)) { v = U.Clamp(v + step, min, max); buf.Remove(key); }
            GUILayout.Label(unit, th.muted, GUILayout.Width(30));
        }

        // Little rocket icon inside a ring, drawn in code.
        private static Texture2D MakeIcon()
        {
            // The icon is 38 by 38 pixels with its centre at 18.5, halfway between pixels 18 and
            // 19, so the drawing is symmetric.
            int s = 38;
            Texture2D t = new Texture2D(s, s, TextureFormat.ARGB32, false);
            Color clear = new Color(0, 0, 0, 0), white = Color.white, orange = new Color(1.0f, 0.6f, 0.1f);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float dx = x - 18.5f, dy = y - 18.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = clear;
                    // The tests run in order and later ones overwrite c, so body, nose and tail
                    // are painted over the ring, which is the band between 14 and 17 pixels from
                    // the centre.
                    if (r > 14f && r < 17f) c = white;
                    if (Mathf.Abs(dx) < 2.2f && dy > -9f && dy < 9f) c = orange;        // body
                    // Texture2D rows start at the bottom, so positive dy is up and the nose points
                    // up: half-width 2.4 at dy 9, shrinking to 0 at dy 13.
                    if (dy >= 9f && dy < 13f && Mathf.Abs(dx) < (13f - dy) * 0.6f) c = orange; // nose
                    // Fins widen downward from 2.2 at dy -5 to 7 at dy -11, and the |dx| > 1.5
                    // test leaves a centre strip untouched.
                    if (dy > -11f && dy < -5f && Mathf.Abs(dx) < 2.2f + (-5f - dy) * 0.8f && Mathf.Abs(dx) > 1.5f) c = white; // tail
                    t.SetPixel(x, y, c);
                }
            // Apply uploads the SetPixel changes; until it runs, the drawn pixels do not show on
            // screen.
            t.Apply();
            return t;
        }
        // Coloured circle + text over a celestial body's surface on the map view (drawn during the map's GUI pass).
        private void DrawMapMarkers()
        {
            if (!cfg.mapMarkers || !MapView.MapIsEnabled || vessel == null || PlanetariumCamera.Camera == null) return;
            // Markers are placed with absolute GUI.Label rects, so they are drawn only on Repaint
            // and the other event types are skipped.
            if (Event.current.type != EventType.Repaint) return;
            // The styles are made lazily here because GUI.skin can only be read from inside a GUI
            // call.
            if (markerStyle == null)
            {
                markerStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                markerStyle.normal.textColor = new Color(0.55f, 1f, 0.6f);
                markerDot = new GUIStyle(markerStyle) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            }
            // A chosen landing target is marked on its own body, which need not be the body the
            // vessel is near.
            if (landSpot && landBody != null)
                Marker(landBody, landLat, landLon, "Landing target: " + landName);
            // The lander's own site is marked only while the lander runs and its plan is not
            // flagged targeted; it always lies on the vessel's current main body.
            if (lander.running && lander.plan != null && !lander.plan.targeted)
                Marker(vessel.mainBody, lander.plan.lat, lander.plan.lon,
                       "Landing site (" + lander.plan.slope.ToString("0") + "° slope, sun " + lander.plan.sunElev.ToString("0") + "° up)");
        }
        private void Marker(CelestialBody b, double lat, double lon, string text)
        {
            // A negative terrain height is raised to 0, so a site below sea level is placed at
            // altitude 0.
            Vector3d wp = b.GetWorldSurfacePosition(lat, lon, Math.Max(LandingSite.Terrain(b, lat, lon), 0));
            // The map camera renders scaled space, so the world position is converted before it is
            // projected to the screen.
            Vector3d scaled = ScaledSpace.LocalToScaledSpace(wp);
            Camera cam = PlanetariumCamera.Camera;
            Vector3 sp = cam.WorldToScreenPoint((Vector3)scaled);
            if (sp.z <= 0) return;                                                        // behind the camera
            // Occlusion: a marker on the far side hides behind the globe. A site is hidden when its ray
            // passes through the body's sphere in scaled space first.
            Vector3d camPos = cam.transform.position, bodyPos = ScaledSpace.LocalToScaledSpace(b.position);
            // The radius is scaled by InverseScaleFactor so it matches the scaled-space positions.
            double bodyR = b.Radius * ScaledSpace.InverseScaleFactor;
            Vector3d toSite = scaled - camPos; double toSiteLen = toSite.magnitude;
            if (toSiteLen > 1e-6)
            {
                Vector3d rd = toSite / toSiteLen;
                // tHit is how far along the ray the point nearest the body centre lies, and miss
                // is that point's distance from the centre. Example: body radius 1 centred 10
                // ahead; a far-side site at 11 gives tHit 10 < 10.989 and miss 0, so it is hidden;
                // a near-side site at 9 gives tHit 10 > 8.991, so it is shown.
                double tHit = Vector3d.Dot(bodyPos - camPos, rd);
                // The 0.999 and 0.995 margins keep a site on the near surface, or close to the
                // edge of the disc, from being hidden by its own body.
                if (tHit > 0 && tHit < toSiteLen * 0.999)
                {
                    double miss = (camPos + rd * tHit - bodyPos).magnitude;
                    if (miss < bodyR * 0.995) return;                                     // the body is between us and the site
                }
            }
            float x = sp.x, y = Screen.height - sp.y;                                     // screen y is flipped vs IMGUI
            GUI.Label(new Rect(x - 10, y - 11, 20, 22), "◎", markerDot);                  // the site itself (target circle)
            GUI.Label(new Rect(x + 10, y - 10, 420, 20), text, markerStyle);              // its name, kept to the right of it
        }

        // Load or park a per-rocket settings profile when the rocket changes.
        private void SwapProfile(Vessel v)
        {
            // globalFlight is created once, from cfg, the first time a rocket change is seen, so
            // whatever cfg held then becomes the normal settings.
            if (globalFlight == null)                     // the normal (your) flight settings, kept on the side
            { globalFlight = new Settings(); Profiles.CopyFlight(cfg, globalFlight); }
            // Edits made since the last swap are banked before anything is loaded; otherwise they
            // would be lost when cfg is overwritten below.
            if (profileKey.Length > 0) Profiles.Store(profileKey, cfg);   // bank changes made to this rocket
            else Profiles.CopyFlight(cfg, globalFlight);                                  // ...or to the shared settings

            string key = Profiles.Key(v);
            // A profile is loaded only when the switch is on and one is saved under this rocket's
            // key.
            if (cfg.useProfiles && Profiles.Has(key))
            {
                // Returning to the same rocket skips the reload, so cfg keeps the values just
                // banked above.
                if (key != profileKey)
                {
                    Profiles.CopyFlight(globalFlight, cfg);               // start from the current look ...
                    Profiles.Apply(key, cfg);                             // ... and lay this rocket's flight settings over it
                    ScreenMessages.PostScreenMessage("AutoPilot: using the saved settings for " + key, 3f);
                    Debug.Log("[KAP] profile: loaded settings for " + key);
                }
                profileKey = key;
            }
            else
            {
                if (profileKey.Length > 0) Profiles.CopyFlight(globalFlight, cfg);   // back to the normal settings
                profileKey = string.Empty;
            }
        }

        // Keep the current settings for this rocket.
        public void RememberProfile()
        {
            // When profileKey is already set, globalFlight is left alone, so the normal settings
            // parked earlier are not overwritten by another rocket's values.
            string key = Profiles.Key(vessel);
            if (key.Length == 0) return;
            if (profileKey.Length == 0)                                   // leaving the shared settings: park them first
            { if (globalFlight == null) globalFlight = new Settings(); Profiles.CopyFlight(cfg, globalFlight); }
            // Stored under the current rocket's key, which can differ from profileKey; profileKey
            // then follows it.
            Profiles.Store(key, cfg); profileKey = key;
            Debug.Log("[KAP] profile: saved settings for " + key);
        }
        // Back to the shared settings.
        public void ForgetProfile()
        {
            if (profileKey.Length == 0) return;
            // Deletes the saved profile and puts the parked normal settings back in cfg; if
            // nothing was ever parked, cfg keeps the rocket's values as the normal ones.
            Profiles.Forget(profileKey);
            if (globalFlight != null) Profiles.CopyFlight(globalFlight, cfg);
            // Logged before profileKey is cleared, so the message still names the rocket.
            Debug.Log("[KAP] profile: forgot settings for " + profileKey);
            profileKey = string.Empty;
        }
        // The switch was turned off while this rocket had its own settings: bank them and go back to the
        // shared ones.
        public void ForgetActiveOnly()
        {
            if (profileKey.Length == 0) return;
            // Unlike ForgetProfile, the rocket's settings are stored rather than deleted, so
            // turning the switch back on can load them again.
            Profiles.Store(profileKey, cfg);
            if (globalFlight != null) Profiles.CopyFlight(globalFlight, cfg);
            profileKey = string.Empty;
        }
        // Write out the settings. While a rocket's own settings are on screen, the shared flight settings
        // are what goes to disk; the rocket's are put back afterwards.
        private void SaveSettings()
        {
            if (profileKey.Length > 0)
            {
                // The rocket's current values are banked first. Then, when globalFlight exists,
                // the normal flight settings go into cfg for the write, and the rocket's values
                // are restored afterwards; look settings in cfg are saved as they stand.
                Profiles.Store(profileKey, cfg);
                Settings rocketFlight = new Settings(); Profiles.CopyFlight(cfg, rocketFlight);   // the rocket's own flight settings
                if (globalFlight != null) Profiles.CopyFlight(globalFlight, cfg);
                cfg.Save();
                Profiles.CopyFlight(rocketFlight, cfg);                           // back to what's on screen
            }
            else cfg.Save();
        }

        // ---------------- KAP Remote (phone app) ----------------

        // Everything the phone's main tab shows, from data already computed each frame
        public void RemoteStatus(Json j)
        {
            // Nothing is written when there is no active vessel, so the object stays as the caller
            // passed it.
            Vessel v = vessel;
            if (v == null) return;
            Orbit o = v.orbit; CelestialBody b = v.mainBody;
            // The time is read once, so every time-until value below is measured from the same
            // instant.
            double now = U.Now;
            // For an escape orbit (eccentricity 1 or more), period is sent as 0 and time to
            // apoapsis as NaN. tTransition is the seconds until the patch ends, or NaN unless it
            // ends in an encounter or escape, and trueAnomaly is multiplied by 180/π to turn
            // radians into degrees.
            j.S("vessel", v.vesselName).S("body", b.bodyName)
             .S("situation", v.situation.ToString())
             .B("landed", v.LandedOrSplashed).B("controllable", v.IsControllable).I("crew", v.GetCrewCount())
             .D("met", v.missionTime).D("alt", v.altitude).D("radarAlt", v.radarAltitude)
             .D("speed", v.obt_speed).D("srfSpeed", v.srfSpeed).D("vSpeed", v.verticalSpeed)
             .D("ap", o.ApA).D("pe", o.PeA).D("inc", o.inclination).D("ecc", o.eccentricity).D("sma", o.semiMajorAxis)
             .D("period", o.eccentricity < 1 ? o.period : 0).D("tAp", o.eccentricity < 1 ? o.timeToAp : double.NaN).D("tPe", o.timeToPe)
             .D("argPe", o.argumentOfPeriapsis).D("trueAnomaly", o.trueAnomaly * 180.0 / Math.PI)
             .D("bodyRadius", b.Radius).D("atmoDepth", b.atmosphere ? b.atmosphereDepth : 0)
             .D("soi", b.sphereOfInfluence)
             .S("transition", o.patchEndTransition.ToString())
             .D("tTransition", (o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER
                                || o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE) ? o.EndUT - now : double.NaN);
            // nextBody is added only when an encounter or escape has a next patch, so the phone
            // must allow for the key being absent.
            if (o.nextPatch != null && (o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER
                                        || o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE))
                j.S("nextBody", o.nextPatch.referenceBody.bodyName);
            j.I("warpIndex", TimeWarp.CurrentRateIndex).D("warp", TimeWarp.CurrentRate)
             .B("railsWarp", TimeWarp.WarpMode == TimeWarp.Modes.HIGH);
            // The rates the game will actually use (career difficulty can change them), and whether the
            // current orbit lets it reach the top one -- the client must not offer what the game will refuse.
            if (TimeWarp.fetch != null && TimeWarp.fetch.warpRates != null)
            {
                List<string> rates = new List<string>();
                // "R" with the invariant culture keeps a dot as the decimal separator and full
                // float precision whatever the player's locale, so the array stays valid JSON.
                foreach (float r in TimeWarp.fetch.warpRates) rates.Add(r.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                j.Raw("warpRates", "[" + string.Join(",", rates.ToArray()) + "]");

                // maxIdx ends as the highest rate index whose altitude limit the vessel is above;
                // below the top of an atmosphere, only index 0 passes. If the altitude check
                // throws, every rate is offered.
                int maxIdx = 0;
                try
                {
                    for (int i = 0; i < TimeWarp.fetch.warpRates.Length; i++)
                        if (v.altitude >= TimeWarp.fetch.GetAltitudeLimit(i, v.mainBody)
                            && !(v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth && i > 0))
                            maxIdx = i;
                }
                catch { maxIdx = TimeWarp.fetch.warpRates.Length - 1; }
                j.I("warpMaxIndex", maxIdx);
            }
            // Throttle reads 0 when there is no flight input state.
            j.D("throttle", FlightInputHandler.state != null ? FlightInputHandler.state.mainThrottle : 0f)
             .I("stage", v.currentStage);
            double fuel = 0, fuelMax = 0, mono = 0, monoMax = 0;
            // Liquid fuel and oxidizer are pooled into one fraction, so 300 of 400 pooled units
            // gives 0.75; a kind with no tanks reports 0 instead of dividing by zero.
            foreach (Part p in v.parts)
                foreach (PartResource r in p.Resources)
                {
                    if (r.resourceName == "LiquidFuel" || r.resourceName == "Oxidizer") { fuel += r.amount; fuelMax += r.maxAmount; }
                    else if (r.resourceName == "MonoPropellant") { mono += r.amount; monoMax += r.maxAmount; }
                }
            // powerOk is sent as true when there is no power data.
            j.D("fuel", fuelMax > 0 ? fuel / fuelMax : 0).D("mono", monoMax > 0 ? mono / monoMax : 0)
             // Electric charge and whether the vessel can survive the coming night: stored charge must
             // last nightSec.
             .D("ec", power.stored).D("ecMax", power.capacity)
             .B("powerOk", !power.hasData || power.OkForNight).D("night", power.nightSec);
            // -1 means unknown: it stays -1 when there is no delta-v data or reading it throws,
            // and dvStage comes from the first row of OperatingStageInfo.
            double dv = -1, dvStage = -1;
            try
            {
                if (v.VesselDeltaV != null)
                {
                    dv = v.VesselDeltaV.TotalDeltaVActual;
                    var rows = v.VesselDeltaV.OperatingStageInfo;
                    if (rows != null && rows.Count > 0) dvStage = rows[0].deltaVActual;
                }
            }
            catch { }
            j.D("dv", dv).D("dvStage", dvStage)
             .B("sas", v.ActionGroups[KSPActionGroup.SAS]).B("rcs", v.ActionGroups[KSPActionGroup.RCS])
             .B("gear", v.ActionGroups[KSPActionGroup.Gear]).B("lights", v.ActionGroups[KSPActionGroup.Light])
             .B("brakes", v.ActionGroups[KSPActionGroup.Brakes]);
            // Only the first maneuver node is described, alongside the count of all nodes; with no
            // nodes these keys are left out.
            if (v.patchedConicSolver != null && v.patchedConicSolver.maneuverNodes.Count > 0)
            {
                ManeuverNode node = v.patchedConicSolver.maneuverNodes[0];
                j.D("nodeDv", node.GetBurnVector(o).magnitude).D("tNode", node.UT - now)
                 .I("nodes", v.patchedConicSolver.maneuverNodes.Count);
            }
            // missionId is the mission's start time, the same value RemoteLog sends as its id,
            // letting the phone match the status to the log.
            j.S("task", ActiveName).S("taskStatus", active != null ? active.status : "").B("busy", Busy)
             // The whole-flight plan: lets the phone show what comes after this task and where it ends
             .B("missionRunning", mission.running).B("missionDone", mission.done).B("missionFailed", mission.failed)
             .S("dest", mission.dest != null ? mission.dest.bodyName : "")
             .S("goal", mission.goal.ToString()).D("missionAlt", mission.orbitAlt)
             .S("missionStatus", mission.status).B("waiting", mission.waiting).S("waitingFor", mission.waitingFor)
             .B("pauseBetween", mission.pauseBetween)
             // Identifies the flight being logged
             .D("missionId", mission.StartUT).I("logCount", mission.log.Count)
             .B("landReturn", cfg.landReturn).B("aerobrake", cfg.aerobrake)
             .B("equatorial", cfg.arriveEquatorial).B("alarms", cfg.alarms)
             .B("autoWarp", cfg.autoWarp).B("apolloLanding", cfg.apolloLanding)
             .D("surfaceStay", cfg.surfaceStay);
        }

        // The story, in the game's own clock. Sends the newest lines when the log has changed.
        // Returns null when it has nothing to say, so the client only redraws when there is something to draw.
        public string RemoteLog()
        {
            // Both the revision and the start time are compared, so a new mission is sent even if
            // its revision number matches the old one.
            if (mission.logRevision == remoteLogRev && mission.StartUT == remoteLogId) return null;
            // The remembered revision is updated before building, so each change is returned once
            // and a repeat call with no change gets null.
            remoteLogRev = mission.logRevision;
            remoteLogId = mission.StartUT;
            List<string> lines = new List<string>();
            // Only the newest 300 lines go out: with 450 lines, from is 150 and entries 150 to 449
            // are sent, each keeping its position in the full log as i.
            int from = Math.Max(0, mission.log.Count - 300);
            for (int i = from; i < mission.log.Count; i++)
            {
                Mission.LogLine ln = mission.log[i];
                lines.Add(new Json().I("i", i).D("met", ln.met).S("kind", ln.kind.ToString()).S("text", ln.text).ToString());
            }
            return new Json().D("id", mission.StartUT).I("rev", mission.logRevision).I("count", mission.log.Count)
                             .Raw("lines", Json.Array(lines)).ToString();
        }

        // Reads a yes/no argument: "1", "true" or "on" count as yes; a missing one gives the default.
        private static bool Flag(Dictionary<string, string> a, string k, bool def)
        {
            // A key that is present with any other text, such as 0, no or an empty value, reads as
            // false rather than as the default.
            string v; if (!a.TryGetValue(k, out v)) return def;
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("on", StringComparison.OrdinalIgnoreCase);
        }
    }
}
