/*
 * Plays whole missions from the window. Each test builds a saved game, either the pad rocket or a
 * ship in orbit, clicks destinations and options, runs game time, then checks the final orbit or
 * landing and that the mission log holds its steps in order. Orbiting and Start build that save
 * text from FlightTests helpers. Log copies the log through the window's own button, InOrder
 * checks ordered pieces of text, and RunHidden runs long stretches with the window toggled off and
 * back on. Later tests cover pausing, switching ships, stopping, the setup form's warnings,
 * resuming a stored mission and the shortcuts taken when a mission starts.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static KerbalAutoPilot.Tests.FlightTests;

namespace KerbalAutoPilot.Tests
{
    // The Mission tab and the mission's steps, played from the window as the player would. Long
    // runs hide the window (toolbar), as drawing it every frame is most of their time.
    public class MissionTests
    {
        /// <summary>
        /// Engine module text with 60 thrust and 345 isp, already marked as ignited.
        /// </summary>
        static readonly string Lit = M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;");
        /// <summary>
        /// Part list shared by Orbiting and by the landed ship in the resume test: a pod with one
        /// crew member, a chute, a tank holding Fuel twice, and the lit engine.
        /// </summary>
        static readonly string Parts = Pod("crew = Val;") + P("Chute", 0, 0.1, 0.6, M("ModuleParachute")) + P("Tank", 0, 0.5, -1.2, Fuel + Fuel) + P("Engine", 2, 0.5, -2.3, Lit);

        // Our ship (pid 5) with a chute, a big tank and a lit engine in a circular orbit; more goes into the GAME node.
        static string Orbiting(string body, double sma, double inc = 0, string name = "Kerbal")
        {
            // Both replacements edit Ship's text by exact pieces. INC is written right after the
            // zero eccentricity, and pid 5 is added only where the text holds name = Kerbal;. So a
            // ship given another name gets no pid, and pid 5 is the vessel the stored MISSION in
            // the resume test points at.
            return Ship(name, body, sma, 0, 0, Parts).Replace("ECC = 0;", "ECC = 0;INC = " + inc + ";").Replace("name = Kerbal;", "name = Kerbal;pid = 5;");
        }
        /// <summary>
        /// Extra save text, such as a WAYPOINT node, is spliced in right after ACTIVE = 0;. An
        /// empty more leaves the save as Game built it.
        /// </summary>
        static Host Start(string ships, string more = "") { return Fly(Game(ships).Replace("ACTIVE = 0;", "ACTIVE = 0;" + more)); }

        /// <summary>
        /// The click must return null, as every successful click is expected to here; the log is
        /// then read back from the clipboard.
        /// </summary>
        static string Log(Host h) { Assert.Null(h.Click("Copy log")); return h.Clipboard; }

        static void InOrder(string text, params string[] lines)
        {
            // Each search starts where the previous match began, not after it, so two lines may
            // match at the same spot. IndexOf gives -1 once a line is missing or only appears
            // earlier, and the assert stops there.
            int at = 0;
            foreach (string l in lines)
            {
                at = text.IndexOf(l, at, StringComparison.Ordinal);
                Assert.True(at >= 0, "\"" + l + "\" missing or out of order in:\n" + text);
            }
        }

        static void RunHidden(Host h, double seconds = 3000)
        {
            // The window goes off through the toolbar for the idle run and comes back on, so the
            // screen can be read afterwards; Idle's result must be true.
            h.Toolbar();
            Assert.True(h.Idle(seconds));
            h.Toolbar();
        }

        static void FrameUntil(Host h, Func<bool> done, int max = 300000)
        {
            for (int i = 0; i < max && !done(); i++) h.Frame();
            Assert.True(done());
        }

        /// <summary>
        /// From the pad with the sample rocket: launch, transfer and capture must end in a Mun
        /// orbit with both apsides within 8 km of the 80 km default, and the stored mission for the
        /// ship must be gone.
        /// </summary>
        [Fact]
        public void GoToMunFromThePadLaunchesTransfersAndCaptures()
        {
            var h = WindowTests.Start();
            Assert.Null(h.Click("Mun"));
            Assert.Contains("Plenty: about", h.Screen());
            Assert.Null(h.Click("GO TO MUN"));
            Assert.Contains("MISSION TO MUN", h.Screen());
            Assert.Contains("[STOP]", h.Screen());
            RunHidden(h);
            var o = FlightGlobals.ActiveVessel.orbit;
            Assert.Equal("Mun", o.referenceBody.bodyName);
            Assert.False(KerbalAutoPilot.MissionStore.Has(FlightGlobals.ActiveVessel.persistentId));
            Assert.InRange(o.PeA, 72000, 88000);
            Assert.InRange(o.ApA, 72000, 88000);
            // The log starts at mission time zero, and staging, the SOI change and the capture
            // must each come between the launch and the arrival.
            InOrder(Log(h), "T+0:00:00  Mission: orbit Mun\n", "Route: Kerbin → Mun", "Launch to 80.0 km orbit", "     Staged - stage 2", "In orbit: ",
                "Plan transfer to Mun", "Encounter: Pe 80.0 km at Mun", "Transfer burn", "Coast to Mun", "Entered Mun SOI", "Arrive at Mun",
                "Capture burn at Mun", "In orbit of Mun, tilt 0.0°", "Arrived: Mun orbit");
            string s = h.Screen();
            // Once it has arrived, the screen shows the step list with its current, done and
            // finished marks, then the log controls, then the New mission button.
            InOrder(s, "MISSION TO MUN", "▶ Launch to 80.0 km orbit", "✓ In orbit of Mun", "★ Arrived: Mun orbit", "entries  [x] Follow newest", "[New mission]");
            Assert.Contains("Mission log copied", s);
            // The debug report holds the log text and is written both to the clipboard and to a
            // file under PluginData.
            Assert.Null(h.Click("Debug report"));
            Assert.Contains("Arrived: Mun orbit", h.Clipboard);
            Assert.Contains("Copied to the clipboard and GameData/KerbalAutoPilot/PluginData/debug-report-", h.Screen());
            // New mission returns to the setup form, where the ship's new body, Mun, is marked as
            // here.
            Assert.Null(h.Click("New mission"));
            Assert.Contains("[x] Mun   (here)", h.Screen());
        }

        [Fact]
        public void ReturnToKerbinFromMunOrbitGoesStraightIntoTheAirAndLands()
        {
            // From Mun orbit the return flies from the Kerbin encounter straight into entry and
            // landing, so no capture step is ever logged.
            var h = Start(ManeuverTests.Capsule("Mun", 280000, Fuel + Fuel));   // built like the sample ship
            Assert.Null(h.Click("RETURN TO KERBIN AND LAND"));
            RunHidden(h);
            var v = FlightGlobals.ActiveVessel;
            Assert.Equal("Kerbin", v.mainBody.bodyName);
            Assert.True(v.LandedOrSplashed);
            InOrder(Log(h), "Mission: land on Kerbin", "Route: Mun → Kerbin", "Encounter: Pe 28.0 km at Kerbin", "Transfer burn", "Coast to Kerbin",
                "Entered Kerbin SOI", "Atmospheric entry & landing", "Landed on Kerbin!");
            Assert.DoesNotContain("Capture", h.Clipboard);
        }

        [Fact]
        public void CoastingCorrectsTheCourseBeforeWarpingThenFliesBy()
        {
            // A fly-by from a Kerbin orbit 80 km up. One frame after GO, a game alarm for the Mun
            // burn must exist, and while coasting a correction is planned and logged before the
            // SOI change.
            var h = Start(Orbiting("Kerbin", 680000));
            h.Click("Mun");
            h.Click("Fly-by");
            Assert.Null(h.Click("GO TO MUN"));
            h.Frame();
            Assert.Contains(AlarmClockScenario.alarms.Values, a => a.title == "Kerbal: burn for Mun");
            RunHidden(h);
            var o = FlightGlobals.ActiveVessel.orbit;
            Assert.Equal("Mun", o.referenceBody.bodyName);
            Assert.InRange(o.PeA, 70000, 90000);
            InOrder(Log(h), "Mission: fly by Mun", "Coast to Mun", "Correction ", " m/s → Pe 80.0 km, tilt 0.0°", "Course correction #1",
                "Entered Mun SOI", "Arrive at Mun", "Flying by Mun — Pe ");
            // No separate periapsis fix is needed, because the correction already aimed Pe at 80
            // km.
            Assert.DoesNotContain("Fix periapsis", h.Clipboard);
        }

        [Fact]
        public void ATiltedOrbitIsFlattenedThenTrimmedToTheAskedHeight()
        {
            // The orbit is tilted 10°. With the flattening limit raised to 500 m/s, the 397 m/s
            // plane change is allowed; with the default 150 m/s it is refused, as the last test
            // shows. After that the orbit is set to 150 km.
            var h = Start(Orbiting("Kerbin", 680000, 10));
            Assert.Contains("[x] Kerbin   (here)", h.Screen());
            h.Type("Most to spend flattening", "500");
            h.Type("Orbit / fly-by altitude", "150");
            Assert.Null(h.Click("GO TO KERBIN"));
            RunHidden(h);
            var o = FlightGlobals.ActiveVessel.orbit;
            Assert.True(o.inclination < 0.3, "inc " + o.inclination);
            Assert.InRange(o.PeA, 145000, 155000);
            Assert.InRange(o.ApA, 145000, 155000);
            InOrder(Log(h), "Mission: orbit Kerbin", "Flatten the orbit onto the equator (10.0° off, 397 m/s)", "Orbit tilt now 0.0°",
                "Adjust orbit to 150.0 km", "Arrived: Kerbin orbit 1");

            // From a higher orbit the far side comes down to the asked height, and the orbit is rounded there.
            h = Start(Orbiting("Kerbin", 800000));
            h.Type("Orbit / fly-by altitude", "150");
            Assert.Null(h.Click("GO TO KERBIN"));
            RunHidden(h);
            Assert.InRange(FlightGlobals.ActiveVessel.orbit.PeA, 145000, 155000);
            Assert.InRange(FlightGlobals.ActiveVessel.orbit.ApA, 145000, 155000);
        }

        [Fact]
        public void LandingOnTheMunAtTheActiveWaypoint()
        {
            // The WAYPOINT node reaches the GAME node through Start's more argument, at latitude
            // -6 and longitude 120 on Mun.
            var h = Start(Orbiting("Mun", 230000), "WAYPOINT {;body = Mun;lat = -6;lon = 120;};");   // on ground 2.7 km high
            Assert.Null(h.Click("Land", 2));
            // Landing defaults to the Apollo style with everyone flown home. Clicking Apollo
            // landing turns that off, and the return becomes a plain option that starts unticked.
            Assert.Contains("[x] Apollo landing", h.Screen());
            Assert.Contains("Then fly everyone home", h.Screen());
            Assert.Null(h.Click("Apollo landing"));
            Assert.Contains("[ ] Then fly home to Kerbin and land", h.Screen());
            Assert.Null(h.Click("Land at the active waypoint on Mun"));
            Assert.Null(h.Click("GO TO MUN"));
            RunHidden(h);
            var v = FlightGlobals.ActiveVessel;
            Assert.Equal(Vessel.Situations.LANDED, v.situation);
            // The distance between the waypoint's surface point and the ship's surface point, both
            // at zero altitude, must be under 4 km.
            Assert.InRange((v.mainBody.GetWorldSurfacePosition(-6, 120, 0) - v.mainBody.GetWorldSurfacePosition(v.latitude, v.longitude, 0)).magnitude, 0, 4000);
            InOrder(Log(h), "Mission: land on Mun", "Land on Mun", "Aiming for the waypoint", "Landed on Mun!");
        }

        [Fact]
        public void PausedStepsWaitForContinue()
        {
            // With pausing on, the mission waits before its very first step. The ship stays in
            // PRELAUNCH with the throttle at zero, and Continue then lets it lift off.
            var h = WindowTests.Start();
            h.Click("Mun");
            Assert.Null(h.Click("Pause before each step"));
            h.Click("GO TO MUN");
            h.Run(3);
            Assert.Equal(Vessel.Situations.PRELAUNCH, FlightGlobals.ActiveVessel.situation);
            Assert.Equal(0, FlightInputHandler.state.mainThrottle);
            // The status line uses an em dash while the screen's log line uses a hyphen, so both
            // spellings are checked.
            Assert.Contains("MISSION  Paused — next: Launch to 80.0 km orbit", h.Screen());
            Assert.Contains("Paused - next: Launch to 80.0 km orbit", h.Screen());
            Assert.Null(h.Click("Continue:  Launch to 80.0 km orbit"));
            h.Run(5);
            Assert.False(FlightGlobals.ActiveVessel.LandedOrSplashed);
            Assert.DoesNotContain("Continue:", h.Screen());
        }

        [Fact]
        public void SwitchingShipsParksTheMissionAndComingBackCarriesOn()
        {
            // Two ships share the same orbit. Switching to Station parks Kerbal's mission, so
            // nothing is busy; switching back carries it on, and the transfer is planned again
            // before it burns.
            var h = Start(Orbiting("Kerbin", 680000) + Orbiting("Kerbin", 680000, 0, "Station"));
            h.Click("Mun");
            h.Click("GO TO MUN");
            h.Run(2);
            Assert.Null(h.Switch("Station"));
            h.Run(3);
            Assert.False(h.Busy);
            Assert.Null(h.Switch("Kerbal"));
            h.Run(3);
            Assert.Equal("MISSION", Core.Instance.ActiveName);
            InOrder(h.Screen(), "carrying on the mission to Mun", "▶ Transfer burn", "Paused: you switched to Station. It carries on when you come back to Kerbal",
                "Carrying on (after loading, or coming back to this ship)", "▶ Plan transfer to Mun", "▶ Transfer burn");
        }

        [Fact]
        public void StopEndsTheMissionAndEveryHelper()
        {
            // After 20 s the ascent helper is flying and the mission is stored. STOP must end the
            // mission, the ascent and the node executor, cut the throttle, log Stopped by you,
            // drop the stored mission and bring the go button back.
            var h = WindowTests.Start();
            h.Click("Mun");
            h.Click("GO TO MUN");
            h.Run(20);
            var c = Core.Instance;
            Assert.True(c.ascent.running);
            Assert.True(KerbalAutoPilot.MissionStore.Has(FlightGlobals.ActiveVessel.persistentId));
            Assert.Null(h.Click("STOP"));
            h.Run(1);
            Assert.False(c.mission.running || c.ascent.running || c.exec.running);
            Assert.Equal(0, FlightInputHandler.state.mainThrottle);
            Assert.Equal("Stopped by you", c.mission.log.Last().text);
            Assert.False(KerbalAutoPilot.MissionStore.Has(FlightGlobals.ActiveVessel.persistentId));
            Assert.Contains("[GO TO MUN]", h.Screen());
        }

        [Fact]
        public void TheSetupFormShowsRouteWindowHeightWarningAndDeltaV()
        {
            // The form on the pad lists the bodies in order with Kerbin marked as here. It offers
            // no return to Kerbin, since the ship is already there.
            var h = WindowTests.Start();
            string s = h.Screen();
            InOrder(s, "DESTINATION", "[ ] Sun", "[ ] Eve", "[x] Kerbin   (here)", "[ ] Mun", "[ ] Minmus", "[ ] Duna", "[ ] Ike", "Route: Kerbin\n", "[GO TO KERBIN]");
            Assert.DoesNotContain("RETURN TO KERBIN", s);
            h.Type("Orbit / fly-by altitude", "10");
            // An altitude of 10 km is inside Kerbin's air, so the form says it will use 75 km.
            Assert.Contains("That's inside the atmosphere of Kerbin: it will use 75 km instead.", h.Screen());
            h.Click("Duna");
            h.Run(5.1);
            s = h.Screen();
            Assert.Contains("{57}", s);                                  // raised to Duna's safe orbit
            Assert.Contains("Route: Kerbin  →  Duna", s);
            Assert.Contains("Transfer window Kerbin → Duna: in 215d", s);
            Assert.Contains("Tight: only about", s);
            Assert.Null(h.Click(">  Breakdown"));
            InOrder(h.Screen(), "Mission needs  ≈ ", "Ship has  ≈ 5,187 m/s", "Launch from Kerbin  3,404 m/s", "Transfer Kerbin → Duna", "Capture at Duna");
            h.Click("Mun");
            h.Type("Orbit / fly-by altitude", "4");
            // On Mun a height below the mountains is raised to 8 km.
            Assert.Contains("That's below the mountains of Mun: it will use 8 km instead.", h.Screen());

            // A heavy rocket on the pad gets the thrust warning.
            h = TestGame.Load(TestGame.Pad().Replace("maxThrust = 300", "maxThrust = 200"));
            // Cutting maxThrust from 300 to 200 in the pad save drops the first stage's
            // thrust-to-weight to 0.94, which triggers the warning.
            Assert.Contains("First stage thrust-to-weight is only 0.94: it will struggle to leave the pad.", h.Screen());
        }

        [Fact]
        public void ResumingPicksTheStepFromTheShipOrRefuses()
        {
            // Saved in the docking step: refused, and the end is written once.
            string store = "SCENARIO {;name = KapScenario;MISSION {;vessel = 5;dest = Mun;goal = Orbit;alt = 80000;step = Tde;LOG {;line = 0|0|Mission: orbit Mun;line = 12|1|a | b;};};};";
            // The stored mission names vessel 5, the pid Orbiting gives our ship. Its second LOG
            // line holds a bar inside its own text, and that text must come back whole as a | b.
            var h = Fly(Game(Orbiting("Kerbin", 680000) + store));
            h.Run(3);
            var log = Core.Instance.mission.log;
            Assert.Equal("a | b", log[1].text);
            Assert.Equal("Stopped: Can't pick up the Apollo docking or lunar module steps part-way. Finish that bit by hand, then start the mission again", log.Last().text);
            // Another second of play must not add a second Stopped line.
            h.Run(1);
            Assert.Single(log, l => l.text.StartsWith("Stopped:"));

            // Landed on the destination of a landing: nothing left to do.
            string landed = "VESSEL {;name = Kerbal;pid = 5;sit = LANDED;body = Mun;lat = 0;lon = 0;alt = 0;" + Parts + "};";
            // The same store is rewritten to a landing goal in its Landing step, with the ship
            // already landed on Mun.
            h = Fly(Game(landed + store.Replace("goal = Orbit", "goal = Land").Replace("Tde", "Landing")));
            h.Run(3);
            Assert.Equal("Landed on Mun", Core.Instance.mission.log.Last().text);

            // A body this game doesn't have.
            h = Fly(Game(Orbiting("Kerbin", 680000) + store.Replace("dest = Mun", "dest = Jool")));
            h.Run(3);
            Assert.Equal("Stopped: Can't find Jool to carry on the mission", Core.Instance.mission.log.Last().text);
        }

        [Fact]
        public void BeginSkipsFlatteningBackwardOrCostlyOrbitsAndEndsWhenAlreadyThere()
        {
            // At 170° the orbit runs west. Flattening is skipped with its cost logged, and since a
            // 680 km orbit is 80 km up, the mission ends at once as already there.
            var h = Start(Orbiting("Kerbin", 680000, 170));
            h.Click("GO TO KERBIN");
            h.Run(1);
            InOrder(Log(h), "Going round Kerbin the wrong way (west, 170°). Turning round in orbit would cost about ", "Arrived: Kerbin orbit 80.0 km x 80.0 km");

            // The same 10° tilt at the default 150 m/s limit: 397 m/s is over it, so the orbit is
            // left tilted.
            h = Start(Orbiting("Kerbin", 680000, 10));
            h.Click("GO TO KERBIN");
            h.Run(1);
            InOrder(Log(h), "Orbit is tilted 10.0°. Flattening it would cost 397 m/s (limit 150 m/s in Settings), so it's left as it is", "Arrived: Kerbin orbit");

            // Flying with the periapsis in the air is not being on the ground: it climbs to orbit first.
            h = Start(Orbiting("Kerbin", 660000));
            h.Click("Land", 2);
            h.Click("GO TO KERBIN");
            h.Run(1);
            InOrder(Log(h), "Mission: land on Kerbin", "Launch to 80.0 km orbit");

            // On the pad, a landing goal on Kerbin ends at once.
            h = WindowTests.Start();
            h.Click("Land", 2);
            h.Click("GO TO KERBIN");
            h.Run(1);
            Assert.Contains("★ You're already on Kerbin", h.Screen());
            Assert.True(FlightGlobals.ActiveVessel.LandedOrSplashed);
        }
    }
}
