/*
 * Flies a simulated game window by window: most tests build a ship, call Fly, then click, type and
 * slide in the autopilot window, advance time with Run, Idle or Frame, and check the screen text,
 * status line, vessel state and throttle. The Launch, Attitude, Tune and Maneuver tabs, the status
 * card and the gimbal and staging helpers are all driven this way. The last three tests skip the
 * window: they hand BetterController.Drive and CtlMath a bare Vessel, set TimeWarp.fixedDeltaTime
 * and advance Planetarium.UT themselves. Game state is static (FlightGlobals.ActiveVessel,
 * Core.Instance, FlightInputHandler.state), so each window test reads it only after its own Fly
 * call.
 */
using System;
using System.Reflection;
using KerbalAutoPilot.Control;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;
using static KerbalAutoPilot.Tests.FlightTests;

namespace KerbalAutoPilot.Tests
{
    // The Launch, Attitude and Tune tabs and the status card, played through the window; the
    // attitude controller's signs and wobble damper called directly.
    public class LaunchTests
    {
        /// <summary>
        /// Gimbal module text with a gimbal range of 4, appended to the orbiter's engine so
        /// FindPartModulesImplementing&lt;ModuleGimbal&gt; has one to return.
        /// </summary>
        static readonly string Gimbal = M("ModuleGimbal", "gimbalRange = 4;");

        // A crewed ship with RCS and an engine (lit, or on stage 1 above a spent part, apoapsis a
        // minute ahead) in a 370 km orbit, nose along world +y.
        static Host Orbiter(double ecc = 0, bool staged = false)
        {
            // In the staged layout the engine sits above a decoupler and a spent part, at falling
            // y offsets, so that firing the next stage splits off a second vessel; the unstaged
            // engine is a ModuleEngines block with EngineIgnited already true.
            string engine = staged ? P("Engine", 2, 0.5, -2.3, Engine + Gimbal, 1) + P("Decoupler", 3, 0.05, -2.9, M("ModuleDecouple"), 1) + P("Spent", 4, 0.5, -4, "", 1)
                : P("Engine", 2, 0.5, -2.3, M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;") + Gimbal);
            // A 970000 m semi-major axis less Kerbin's 600 km radius gives the 370 km orbit; the
            // identity rotation 0,0,0,1 leaves the nose along world +y.
            return Fly(Game(Ship("Probe", "Kerbin", 970000, ecc, staged ? 3 : 1, "rot = 0,0,0,1;" + Pod("crew = Val;") + P("Rcs", 0, 0.05, -0.5, Rcs)
                + P("Tank", 0, 0.25, -1.2, Fuel) + engine, staged ? 2 : 0)));
        }

        // A lander standing on the Mun with one unlit engine.
        static Host MunLander()
        {
            // Built from raw save text, sitting LANDED at latitude and longitude 0, so no orbit
            // values are needed.
            return Fly("GAME {;UT = 0;ACTIVE = 0;VESSEL {;name = Lander;sit = LANDED;body = Mun;lat = 0;lon = 0;stage = 1;" + Pod("crew = Val;")
                + P("Tank", 0, 0.25, -1.2, Fuel) + P("Engine", 1, 0.5, -2.3, Engine) + "};}");
        }

        /// <summary>
        /// Angle in degrees between the nose (ReferenceTransform.up) and a direction; the hold
        /// tests accept 0 to 1.5.
        /// </summary>
        static double Off(Vector3d dir) { return Vector3d.Angle(FlightGlobals.ActiveVessel.ReferenceTransform.up, dir); }

        /// <summary>
        /// Reads the private graphTex field through reflection so the launch profile can be checked
        /// pixel by pixel; if the field is renamed, GetField returns null and GetValue throws.
        /// </summary>
        static Texture2D Graph() { return (Texture2D)typeof(Core).GetField("graphTex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Core.Instance); }

        [Fact]
        public void LaunchTabSettingsShapeTheClimbAndItsGraph()
        {
            var h = Fly(TestGame.Pad());
            var v = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Launch"));
            Assert.Null(h.Type("Altitude", "50"));
            Assert.Contains("That's inside the atmosphere (70.0 km): it will go to 75.0 km instead.", h.Screen());
            Assert.Null(h.Type("Altitude", "80"));
            Assert.Null(h.Click("Polar"));
            Assert.Null(h.Click("Automatic turn"));
            Assert.Null(h.Type("Start turning at", "1"));
            Assert.Null(h.Type("Flat by", "40"));
            Assert.Null(h.Type("Final pitch", "30"));
            // Half a second lets the window redraw the graph before its pixels are read.
            h.Run(0.5);
            // 84 km across: vertical at the left edge, the final 30° (row 37) at the right.
            Assert.Equal(Theme.Accent, Graph().GetPixel(0, 108));
            Assert.Equal(Theme.Accent, Graph().GetPixel(359, 37));
            // Row 2 at the right edge stays unlit, so the line ends at the final 30° and does not
            // stay vertical.
            Assert.NotEqual(Theme.Accent, Graph().GetPixel(359, 2));
            Assert.Null(h.Click(">  LIMITS"));
            Assert.Null(h.Type("Max dynamic pressure (0 = off)", "8"));
            Assert.Null(h.Type("Max TWR low down (0 = off)", "1.5"));
            Assert.Null(h.Click(">  ROLL"));
            Assert.Null(h.Type("Roll going up", "45"));
            Assert.Null(h.Click("LAUNCH"));
            // Once launched, the button is relabelled to restart.
            Assert.Contains("[RESTART ASCENT]", h.Screen());
            h.Toolbar();                                                      // the window away while flying (faster)
            h.Run(12);
            Assert.Contains("Vertical ascent", h.Status());
            Assert.InRange(FlightInputHandler.state.mainThrottle, 0.75, 0.85);   // TWR 1.5 of 1.83
            Vector3d nose, top;
            U.SurfaceAttitude(v, 0, 90, 45, out nose, out top);
            // With roll 45 typed, the ship's -forward axis must lie within 1° of the computed top
            // direction.
            Assert.InRange(Vector3d.Angle(-v.ReferenceTransform.forward, top), 0, 1);
            h.Run(12);
            // After 24 s the ship is 1.0 to 1.3 km up and has begun its turn, in line with the
            // turn start typed as 1.
            Assert.InRange(v.altitude, 1000, 1300);
            Assert.Contains("Gravity turn", h.Status());
            h.Toolbar();
            // The TWR cap is cleared in flight, with the window shown only long enough to type.
            Assert.Null(h.Type("Max TWR low down (0 = off)", "0"));
            h.Toolbar();
            double q = 0;
            // Peak dynamic pressure over the next 30 s must stay close to the 8 kPa cap: 7.5 to 9.
            for (int i = 0; i < 30; i++) { h.Run(1); q = Math.Max(q, v.dynamicPressurekPa); }
            Assert.InRange(q, 7.5, 9);
            // Horizontal surface velocity within 3° of north, because Polar was picked.
            Assert.InRange(Vector3d.Angle(Vector3d.Exclude(U.Up(v), v.srf_velocity), v.north), 0, 3);
            h.Toolbar();
            h.Run(0.5);
            bool you = false;
            // Scans all 360×110 pixels for the Info colour that marks the ship on the graph.
            for (int x = 0; x < 360; x++) for (int y = 0; y < 110; y++) you |= Graph().GetPixel(x, y).Equals(Theme.Info);
            Assert.True(you);
        }

        [Fact]
        public void WithoutAutoCircularizingTheAscentStopsAtApoapsisAndEndsItsWarp()
        {
            var h = Fly(TestGame.Pad());
            var v = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Launch"));
            Assert.Null(h.Click("Right away"));                               // stays picked, hidden once auto is off
            Assert.Null(h.Click("Circularize automatically"));
            Assert.Null(h.Click("LAUNCH"));
            Assert.Contains("» AutoPilot: stiffened 12 parts (autostrut) to stop wobble", h.Screen());
            h.Toolbar();
            // Idle must return true within 400 s of game time.
            Assert.True(h.Idle(400));
            Assert.Contains("Apoapsis set — circularize when ready", h.Status());
            // The ascent has ended its warp and left the rate at 1.
            Assert.Equal(1, TimeWarp.CurrentRate);
            // Ap 78.5 to 80.5 km against the default target.
            Assert.InRange(v.orbit.ApA, 78500, 80500);
        }

        [Fact]
        public void OnTheMunItCircularizesRightAwayOrBurnsStraightIntoOrbit()
        {
            var h = MunLander();
            var v = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Launch"));
            Assert.Null(h.Type("Altitude", "15"));
            Assert.Null(h.Click("Right away"));
            Assert.Null(h.Click("LAUNCH"));
            h.Toolbar();
            while (!h.Status().Contains("Coasting")) h.Run(0.5);
            h.Run(4);                                                         // lined up level for the burn
            // The nose is level while the velocity still points more than 10° up, so the burn
            // starts before the top of the climb.
            Assert.InRange(U.CurrentPitch(v, v.ReferenceTransform.up), -2, 2);
            Assert.True(U.CurrentPitch(v, v.obt_velocity) > 10);
            Assert.True(h.Idle(400));
            Assert.Contains("In orbit", h.Status());
            // For the 15 km target, Pe must fall between 8 and 15 km and Ap may exceed Pe by at
            // most 1 km, which makes the orbit nearly round.
            Assert.InRange(v.orbit.PeA, 8000, 15000);
            Assert.InRange(v.orbit.ApA - v.orbit.PeA, 0, 1000);
            h.Toolbar();
            Assert.Contains("[ENGAGE ASCENT]", h.Screen());

            // A fresh lander and host for the second mode.
            h = MunLander();
            v = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Launch"));
            Assert.Null(h.Type("Altitude", "15"));
            Assert.Null(h.Click("Burn straight"));
            Assert.Null(h.Click("LAUNCH"));
            h.Toolbar();
            h.Run(20);
            Assert.Contains("Burning into orbit", h.Status());
            Assert.True(h.Idle(400));
            Assert.Contains("In orbit", h.Status());
            // Burning straight into orbit must raise Pe above 11.9 km.
            Assert.True(v.orbit.PeA > 11900, "Pe " + v.orbit.PeA);
        }

        [Fact]
        public void AttitudeHoldsTurnTheShipAndHoldItUndamped()
        {
            var h = Orbiter();
            var v = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Attitude"));
            // The ship starts more than 30° away from prograde, so the hold has to turn it.
            Assert.True(Off(v.obt_velocity) > 30);
            Assert.Null(h.Click("Prograde"));
            h.Run(20);
            Assert.InRange(Off(v.obt_velocity), 0, 1.5);
            Assert.Contains("HOLD  Holding Prograde", h.Screen());
            Assert.Null(h.Click("Normal"));
            h.Run(20);
            // Normal is the cross product of orbital velocity and up.
            Assert.InRange(Off(Vector3d.Cross(v.obt_velocity, U.Up(v))), 0, 1.5);
            Assert.Null(h.Click("Use current"));
            // Use current puts the present pitch into the field, shown as {0}.
            Assert.Contains("Pitch  [-]  {0}", h.Screen());
            Assert.Null(h.Type("Heading", "45"));
            Assert.Null(h.Type("Pitch", "20"));
            Assert.Null(h.Click("HOLD THIS"));
            h.Run(20);
            Assert.Contains("Holding heading 45°, pitch 20°", h.Status());
            Assert.InRange(Off(U.HeadingPitch(v, 45, 20)), 0, 1.5);
            // The changed pitch is followed without pressing HOLD THIS again.
            Assert.Null(h.Type("Pitch", "60"));                            // edited live
            h.Run(15);
            Assert.InRange(Off(U.HeadingPitch(v, 45, 60)), 0, 1.5);
            // Damp stays at 1 on every axis, so the wobble damper never eased the steady hold.
            Assert.Equal(new Vector3d(1, 1, 1), Core.Instance.att.Damp);
            Assert.Null(h.Click("Tune"));
            Assert.Contains("Wobble damping  P 100%  R 100%  Y 100%", h.Screen());
        }

        [Fact]
        public void StatusCardShowsTheTaskAndItsButtonsSteerTrimAndStop()
        {
            var h = Orbiter();
            var v = FlightGlobals.ActiveVessel;
            Assert.Contains("IDLE  You're flying. Pick a task below.", h.Screen());
            Assert.Null(h.Click("Attitude"));
            Assert.Null(h.Type("Heading", "90"));
            Assert.Null(h.Type("Pitch", "0"));
            Assert.Null(h.Click("HOLD THIS"));
            h.Run(15);
            string s = h.Screen();
            Assert.Contains("HOLD  Holding heading 90°, pitch 0°", s);
            // 1908 m/s is the orbital speed at this altitude.
            Assert.Contains("SPEED 1908 m/s", s);
            Assert.Contains("Autopilot steering   ·   0.", s);
            // Two presses on the pitch trim give +2°, which the nose follows to between 1.5° and
            // 2.5°.
            Assert.Null(h.Click("+"));
            Assert.Null(h.Click("+"));                                        // pitch trim
            Assert.Contains("pitch  [-]  +2°  [+]", h.Screen());
            h.Run(10);
            Assert.InRange(U.CurrentPitch(v, v.ReferenceTransform.up), 1.5, 2.5);
            Assert.Null(h.Click("I steer"));
            Assert.Null(h.Type("Heading", "0"));
            h.Run(5);
            Assert.Contains("You're steering", h.Screen());
            Assert.True(Off(U.HeadingPitch(v, 0, 2)) > 80);
            // Clicking again takes control back, and the nose reaches heading 0 at the trimmed 2°
            // pitch.
            Assert.Null(h.Click("I steer"));
            h.Run(15);
            Assert.InRange(Off(U.HeadingPitch(v, 0, 2)), 0, 1.5);
            h.Key(KeyCode.W);                                                 // the pilot's pitch key
            Assert.Contains("You're steering   ·   0.0° off   ·   resumes when you let go", h.Screen());
            // Once the key is let go, the autopilot steers again within 1.5 s.
            h.Run(1.5);
            Assert.Contains("Autopilot steering   ·   ", h.Screen());
            Assert.Null(h.Click("reset"));
            Assert.Contains("pitch  [-]  0°  [+]", h.Screen());
            // STOP ends the task but leaves stock SAS on in StabilityAssist.
            Assert.Null(h.Click("STOP"));
            Assert.Contains("IDLE  You're flying.", h.Screen());
            Assert.True(v.ActionGroups[KSPActionGroup.SAS]);
            Assert.Equal(VesselAutopilot.AutopilotMode.StabilityAssist, v.Autopilot.Mode);
        }

        [Fact]
        public void BurnThrottleIsCappedAndLeftToThePilotWhenAsked()
        {
            // Eccentricity 0.05 gives circularizing a real burn to do.
            var h = Orbiter(0.05);
            Assert.Null(h.Click("Maneuver"));
            Assert.Null(h.Click("Circularize now"));
            Assert.Null(h.Click("EXECUTE NODE"));
            // A slider set to 40 caps the throttle at 0.4.
            Assert.Null(h.Slide("Max throttle", 40));
            while (!h.Status().Contains("Burning")) h.Run(0.5);
            h.Run(0.5);
            Assert.Equal(0.4f, FlightInputHandler.state.mainThrottle, 3);
            Assert.Null(h.Click("I throttle"));
            h.Run(0.5);
            h.Key(KeyCode.X);                                                 // the pilot cuts the engine
            h.Run(3);
            Assert.Equal(0, FlightInputHandler.state.mainThrottle);
            // A second click returns the throttle to the autopilot and its 0.4 cap.
            Assert.Null(h.Click("I throttle"));
            h.Run(0.5);
            Assert.Equal(0.4f, FlightInputHandler.state.mainThrottle, 3);
            Assert.Null(h.Click("Tune"));
            // Reset trims puts Max throttle back to 100.
            Assert.Null(h.Click("Reset trims"));
            h.Run(0.5);
            Assert.Contains("Max throttle  <100>", h.Screen());
            Assert.True(h.Idle(60));
            Assert.Contains("Burn complete", h.Status());
        }

        [Fact]
        public void GimbalsSwingOnlyWhileTheNoseIsOff()
        {
            var h = Orbiter();
            var g = FlightGlobals.ActiveVessel.FindPartModulesImplementing<ModuleGimbal>()[0];
            Assert.Null(h.Click("Attitude"));
            // Radial out is a hold the ship must turn to reach, so the gimbals have a while to
            // swing.
            Assert.Null(h.Click("Radial out"));
            Assert.Null(h.Click("Tune"));
            h.Run(0.5);
            h.Key(KeyCode.Z);                                                 // full throttle
            h.Run(0.5);
            Assert.Contains("Now: gimbals 100%", h.Screen());
            Assert.False(g.gimbalLock);
            // After 8 s the nose has settled and the gimbals lock.
            h.Run(8);
            Assert.Contains("Now: gimbals locked", h.Screen());
            Assert.True(g.gimbalLock);
            Assert.Null(h.Click("Keep locked"));
            h.Run(1);
            Assert.True(g.gimbalLock);
            // Leave alone unlocks the gimbal and leaves its limiter at 100.
            Assert.Null(h.Click("Leave alone"));
            h.Run(0.1);
            Assert.False(g.gimbalLock);
            Assert.Equal(100, g.gimbalLimiter);
        }

        [Fact]
        public void StockSasCarriesTheHoldAutoRcsHelpsBigTurnsAndReleaseHandsBack()
        {
            var h = Orbiter();
            var v = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Attitude"));
            Assert.Null(h.Click("Retrograde"));
            // A big turn to retrograde switches RCS on at once.
            h.Run(0.2);
            Assert.True(v.ActionGroups[KSPActionGroup.RCS]);
            Assert.Contains("Autopilot steering + RCS", h.Screen());
            h.Run(30);
            // Once the turn is done, RCS goes off again.
            Assert.False(v.ActionGroups[KSPActionGroup.RCS]);
            Assert.InRange(Off(-v.obt_velocity), 0, 1.5);
            // In Stock SAS mode the hold is carried by stock SAS, with a 2° tolerance.
            Assert.Null(h.Click("Stock SAS"));
            Assert.Null(h.Click("Prograde"));
            h.Run(0.1);
            Assert.Contains("Stock SAS steering", h.Screen());
            h.Run(30);
            Assert.InRange(Off(v.obt_velocity), 0, 2);
            Assert.True(v.ActionGroups[KSPActionGroup.SAS]);
            // Release goes idle and leaves SAS on.
            Assert.Null(h.Click("Release"));
            Assert.Contains("IDLE  You're flying.", h.Screen());
            Assert.True(v.ActionGroups[KSPActionGroup.SAS]);
        }

        [Fact]
        public void TuneTabSetsTheTurnRateAndControllerGains()
        {
            var h = Orbiter();
            var v = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Tune"));
            // At 5°/s, 10 s gives a turn of about 50°, so 40 to 55 is accepted.
            Assert.Null(h.Type("Turn rate elsewhere", "5"));
            Assert.Null(h.Click("Attitude"));
            double start = Off(-v.obt_velocity);
            Assert.Null(h.Click("Retrograde"));
            h.Run(10);
            Assert.InRange(start - Off(-v.obt_velocity), 40, 55);
            Assert.Null(h.Click("Tune"));
            Assert.Null(h.Type("Turn rate elsewhere", "90"));
            Assert.Null(h.Click(">  CONTROLLER"));
            // A small position gain and a short stopping time leave the ship more than 20° off
            // after 10 s.
            Assert.Null(h.Type("Position gain", "0.1"));
            Assert.Null(h.Type("Max stopping time", "0.5"));
            Assert.Null(h.Click("Attitude"));
            Assert.Null(h.Click("Radial out"));
            h.Run(10);
            Assert.True(Off(U.Up(v)) > 20);                                  // sluggish
            Assert.Null(h.Click("Tune"));
            Assert.Null(h.Click("Reset controller to defaults"));
            // Resetting shows the default gain of 2.03, which brings the ship back to radial out
            // within 10 s.
            Assert.Contains("Position gain  [-]  {2.03}", h.Screen());
            h.Run(10);
            Assert.InRange(Off(U.Up(v)), 0, 1.5);
        }

        [Fact]
        public void StagingForAnEngineBacksTheShipAwayOnRcs()
        {
            var h = Orbiter(0.05, true);
            var v = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Maneuver"));
            Assert.Null(h.Click("Circularize at Ap"));
            Assert.Null(h.Click("EXECUTE NODE"));
            // Steps frame by frame, up to 3000 frames, until staging has split off a second
            // vessel.
            for (int i = 0; i < 3000 && FlightGlobals.Vessels.Count < 2; i++) h.Frame();
            var spent = FlightGlobals.Vessels.Find(o => o != v);
            Vector3d nose = v.ReferenceTransform.up;
            // Closing speed along the nose, so that a positive value means the ship is moving away
            // from the spent part.
            Func<double> away = () => Vector3d.Dot(v.obt_velocity - spent.obt_velocity, nose);
            double kicked = away();                                           // the decoupler's own push
            // The spent part was the only stage fired, so the engine is now on stage 1.
            Assert.Equal(1, StageManager.CurrentStage);
            h.Run(4);
            Assert.True(v.ActionGroups[KSPActionGroup.RCS]);
            Assert.InRange(away() - kicked, 3, 6);                            // about 1.2 m/s² of RCS for 4 s
            kicked = away();
            h.Run(1);
            // The RCS push is over by then: separation speed holds within 0.1 m/s.
            Assert.InRange(away() - kicked, -0.1, 0.1);
        }

        /// <summary>
        /// A bare Vessel with moment of inertia (2,3,2) and the given rotation, enough for Drive to
        /// be called without a flight.
        /// </summary>
        static Vessel Still(Quaternion rt)
        {
            var v = new Vessel { MOI = new Vector3(2, 3, 2) };
            v.ReferenceTransform.rotation = rt;
            return v;
        }

        [Fact]
        public void DriveTurnsEachAxisTheWayItsErrorSays()
        {
            // Fixes the physics step that these direct controller tests run at.
            TimeWarp.fixedDeltaTime = 0.02f;
            // A rotation off every world axis, so that sign mistakes between frames cannot cancel
            // out.
            Quaternion rt = QuaternionD.AngleAxis(130, Vector3d.up) * QuaternionD.AngleAxis(20, Vector3d.right) * QuaternionD.AngleAxis(-40, Vector3d.forward);
            // cur is the aim that matches the ship's own attitude: the last check below shows it
            // gives zero output.
            QuaternionD cur = (QuaternionD)rt * CtlMath.Euler(-90, 0, 0);
            var v = Still(rt);
            // Index 0, 1 and 2 of Drive's output line up with right, up and forward.
            Vector3d[] axes = { v.ReferenceTransform.right, v.ReferenceTransform.up, v.ReferenceTransform.forward };
            for (int i = 0; i < 3; i++)
                foreach (int s in new[] { 1, -1 })
                {
                    var c = new BetterController();
                    Planetarium.UT += 10;
                    // The aim is turned 10° about one axis in each direction; the output on that
                    // axis must share the sign and exceed 0.1, and the other two must stay within
                    // ±0.01.
                    Vector3d u = c.Drive(v, QuaternionD.AngleAxis(10 * s, axes[i]) * cur, new Vector3d(5, 5, 5), true, 1);
                    Assert.True(u[i] * s > 0.1, "axis " + i + " sign " + s + ": " + u);
                    for (int j = 0; j < 3; j++) if (j != i) Assert.InRange(u[j], -0.01, 0.01);
                }
            // No roll target: a roll error is left alone; no torque on an axis gives no NaN.
            Vector3d r = new BetterController().Drive(v, QuaternionD.AngleAxis(10, axes[1]) * cur, new Vector3d(0, 5, 5), false, 1);
            Assert.Equal(0, r.y, 6);
            Assert.False(double.IsNaN(r.x) || double.IsNaN(r.z));
            // Aiming at the present attitude gives an output of magnitude 0.
            Assert.Equal(0, new BetterController().Drive(v, cur, new Vector3d(5, 5, 5), true, 1).magnitude, 6);
        }

        [Fact]
        public void PitchedStraightDownTheHeadingReadsAsItDoesJustShortOfIt()
        {
            // At -89.99° and at exactly -90° the heading reads 30°; the pole's pitch comes back
            // wrapped as -90 + 360 = 270.
            Vector3d near = CtlMath.EulerAngles(CtlMath.Euler(-89.99, 30, 0)), pole = CtlMath.EulerAngles(CtlMath.Euler(-90, 30, 0));
            Assert.Equal(30, near.y, 3);
            Assert.Equal(270, pole.x, 3);
            Assert.Equal(30, pole.y, 3);
        }

        [Fact]
        public void WobbleDamperEasesASeeSawingAxisAndRecoversWhenCalm()
        {
            TimeWarp.fixedDeltaTime = 0.02f;
            Quaternion rt = QuaternionD.AngleAxis(10, Vector3d.right);
            QuaternionD cur = (QuaternionD)rt * CtlMath.Euler(-90, 0, 0);
            var v = Still(rt);
            Vector3d torque = new Vector3d(5, 5, 5);
            var c = new BetterController();
            // A second controller with WobbleDamp off, as a baseline.
            var off = new BetterController { WobbleDamp = false };
            // The aim jumps 5° either side of the nose every 0.1 s.
            for (int k = 0; k < 100; k++)
            {
                Planetarium.UT += 0.02;
                // k/5 % 2 flips every 5 steps; at 0.02 s a step that is every 0.1 s: k 0–4 gives
                // +5°, k 5–9 gives −5°.
                var aim = QuaternionD.AngleAxis(k / 5 % 2 == 0 ? 5 : -5, v.ReferenceTransform.right) * cur;
                c.Drive(v, aim, torque, true, 1);
                off.Drive(v, aim, torque, true, 1);
            }
            // Only pitch (x) is eased below 0.95; roll (y) stays at 1, and with damping off, all
            // three stay at 1.
            Assert.True(c.Damp.x < 0.95, "pitch " + c.Damp);
            Assert.Equal(1, c.Damp.y);
            Assert.Equal(new Vector3d(1, 1, 1), off.Damp);
            // 250 steps, 5 s of steady aim, bring pitch damping back to 0.95 or above.
            for (int k = 0; k < 250; k++) { Planetarium.UT += 0.02; c.Drive(v, cur, torque, true, 1); }
            Assert.True(c.Damp.x >= 0.95, "pitch " + c.Damp);
        }
    }
}
