/*
 * Plays the Maneuver and Land tabs through the simulated window: planning buttons that place a
 * single node, node execution with auto-warp, transfers, landings on the Mun and returns to
 * Kerbin. Ships are put together from save text by small helpers here and handed to Game and Fly,
 * and the tests then read the nodes, status and screen. Node assumes exactly one maneuver node,
 * and Away hides the window while idling so that long flights run without it.
 */
using System;
using System.Linq;
using KerbalAutoPilot;
using Xunit;
using static KerbalAutoPilot.Tests.FlightTests;

namespace KerbalAutoPilot.Tests
{
    // The Maneuver and Land tabs played through the window: planning buttons, node burns, landings
    // on the Mun and at home.
    public class ManeuverTests
    {
        /// <summary>
        /// Engine module that is already lit, shared by Probe and Capsule.
        /// </summary>
        static readonly string Lit = M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;");
        static string Probe(string body, double sma, double ecc = 0)
        {
            // Pod, tank and lit engine in orbit of the given body, with optional eccentricity.
            return Ship("Probe", body, sma, ecc, 0, Pod("crew = Val;") + P("Tank", 0, 0.25, -1.2, Fuel) + P("Engine", 1, 0.5, -2.3, Lit));
        }
        // A pod and chute on a decoupler above the service module (tank, engine).
        internal static string Capsule(string body, double sma, string fuel)
        {
            // Once the service module is dropped, only the pod and chute remain, which the return
            // tests check.
            return Ship("Capsule", body, sma, 0, 0, Pod("crew = Val;") + P("Chute", 0, 0.1, 0.6, M("ModuleParachute"))
                + P("Decoupler", 0, 0.05, -0.7, M("ModuleDecouple"), 1) + P("Tank", 2, 0.25, -1.5, fuel) + P("Engine", 3, 0.5, -2.6, Lit), 1);
        }
        /// <summary>
        /// Raw VESSEL text for a landed pod at alt 0, placed beside the probe in Game.
        /// </summary>
        static string Base(double lat, double lon) { return "VESSEL {;name = Base;sit = LANDED;body = Mun;lat = " + lat + ";lon = " + lon + ";alt = 0;" + Pod("") + "};"; }
        static Vessel Ship0 { get { return FlightGlobals.ActiveVessel; } }
        /// <summary>
        /// Single throws unless there is exactly one node, so each planning button must replace any
        /// earlier node.
        /// </summary>
        static ManeuverNode Node { get { return Ship0.patchedConicSolver.maneuverNodes.Single(); } }
        // Idles with the window hidden, as a player might on a long flight.
        static void Away(Host h, double s) { h.Toolbar(); Assert.True(h.Idle(s)); h.Toolbar(); }
        static double Km(CelestialBody b, double lat, double lon)
        {
            // Straight-line distance in km between the two points at sea level, measured through
            // the body, not along its surface.
            return (b.GetWorldSurfacePosition(lat, lon, 0) - b.GetWorldSurfacePosition(Ship0.latitude, Ship0.longitude, 0)).magnitude / 1000;
        }

        [Fact]
        public void ChangeOrbitButtonsEachPlaceOneNode()
        {
            // The probe fires nothing until a button places a node.
            var h = Fly(Game(Probe("Kerbin", 750000, 0.06)));           // Pe 105 km, Ap 195 km
            double tPe = Planetarium.UT + Ship0.orbit.timeToPe;
            h.Click("Maneuver");
            h.Click("Circularize now");
            Assert.Contains("Node placed a few seconds ahead (66 m/s): EXECUTE to burn", h.Screen());
            // Circularize now puts its node 20 to 30 s ahead, and the orbit after the node has
            // eccentricity below 0.002.
            Assert.InRange(Node.UT - Planetarium.UT, 20, 30);
            Assert.True(Node.nextPatch.eccentricity < 0.002, "e " + Node.nextPatch.eccentricity);
            h.Click("Circularize at Pe");
            Assert.Contains("Node placed at periapsis", h.Screen());
            Assert.Equal(tPe, Node.UT, 0);
            // A burn at Pe lowers Ap to Pe's 105 km, within 500 m.
            Assert.Equal(105000, Node.nextPatch.ApA, 500.0);
            h.Type("New apoapsis", "500");
            h.Click("Set");
            Assert.Contains("Apoapsis change planned", h.Screen());
            Assert.Equal(500000, Node.nextPatch.ApA, 500.0);
            h.Type("New periapsis", "60");
            // The second Set button is the periapsis one.
            h.Click("Set", 2);
            Assert.Contains("Periapsis change planned", h.Screen());
            Assert.Equal(60000, Node.nextPatch.PeA, 500.0);
            Assert.Contains("Next node  36.0 m/s in 18m", h.Screen());
            h.Click("Delete all");
            Assert.Empty(Ship0.patchedConicSolver.maneuverNodes);
            Assert.Contains("No maneuver nodes.", h.Screen());
            Assert.DoesNotContain("planned", h.Screen());
        }

        [Fact]
        public void TransferToTheMunThenAFineTuneKeepsTheEncounter()
        {
            var h = Fly(Game(Probe("Kerbin", 750000, 0.06)));
            var mun = FlightGlobals.Bodies.Find(b => b.bodyName == "Mun");
            h.Click("Maneuver");
            h.Click("Mun");
            h.Click("Plan transfer to Mun");
            Assert.Contains("Encounter: Pe 30.0 km at Mun", h.Screen());
            h.Click("EXECUTE NODE");
            // 9000 s is enough for the transfer burn to finish while the window is hidden.
            Away(h, 9000);
            Assert.Contains("Burn complete", h.Status());
            h.Click("Fine-tune course");
            Assert.Matches(@"Correction \d+\.\d m/s → Pe 30\.0 km", h.Screen());
            // The fine-tune node is placed 90 s ahead; its second patch after the node lies inside
            // the Mun.
            Assert.Equal(Planetarium.UT + 90, Node.UT, 1);
            Assert.Same(mun, Node.nextPatch.nextPatch.referenceBody);
            Assert.Equal(30000, Node.nextPatch.nextPatch.PeA, 1000.0);
        }

        [Fact]
        public void BurnTuningSetsWhenWarpStopsAndWhenTheBurnIsDone()
        {
            var h = Fly(Game(Probe("Kerbin", 750000, 0.06)));
            h.Click("Maneuver");
            h.Click(">  BURN TUNING");
            // This click turns auto-warp off, so the next 10 s pass in real time.
            h.Click("Auto-warp to burns");
            h.Click("Circularize at Ap");
            h.Click("EXECUTE NODE");
            double t0 = Planetarium.UT;
            h.Run(10);
            Assert.InRange(Planetarium.UT - t0, 9.9, 10.1);                  // no warp
            h.Type("Stop warping before burn", "100");
            h.Type("Done when within", "5");
            h.Click("Auto-warp to burns");
            h.Toolbar();
            // Waits until warp has dropped and the node is within 200 s, or until 9000 frames have
            // run.
            for (int i = 0; i < 9000 && (TimeWarp.CurrentRateIndex > 0 || Node.UT - Planetarium.UT > 200); i++) h.Frame();
            h.Toolbar();
            // Warp stopped 100 to 110 s before the node, as typed.
            Assert.InRange(Node.UT - Planetarium.UT, 100, 110);
            Away(h, 600);
            Assert.Contains("Burn complete", h.Status());
            Assert.InRange(Ship0.orbit.PeA, 170000, 192000);                   // stopped up to 5 m/s short
            // A node deleted while the burn runs under warp cuts the engine and ends that warp.
            h.Type("New apoapsis", "3000");
            h.Click("Set");
            h.Click("EXECUTE NODE");
            // Waits until the executor reports a burn under warp.
            for (int i = 0; i < 20000 && !Core.Instance.exec.status.Contains("warp)"); i++) h.Frame();
            Assert.Contains("x warp)", Core.Instance.exec.status);
            h.Click("Delete all");
            h.Frame();
            // Deleting the node during the burn ends it at once: warp index 0, throttle 0.
            Assert.Equal("Node done", Core.Instance.exec.status);
            Assert.Equal(0, TimeWarp.CurrentRateIndex);
            Assert.Equal(0, FlightInputHandler.state.mainThrottle);
        }

        [Fact]
        public void LandAnywhereOnTheMunComesDownSoftlyOnItsSunlitSite()
        {
            var h = Fly(Game(Probe("Mun", 230000)));
            var mun = Ship0.mainBody;
            h.Click("Land");
            h.Type("Touchdown speed", "1");
            h.Click("LAND NOW");
            h.Run(1);
            Assert.Contains("Waiting to start down", h.Status());
            var plan = Core.Instance.lander.plan;
            // The chosen site must be valid, sloped under 6° and have the sun more than 20° up.
            Assert.True(plan.ok && plan.slope < 6 && plan.sunElev > 20, plan.Describe());
            Assert.Contains("Landing " + plan.Describe(), h.Screen());
            h.Toolbar();
            double vs = 0;
            // Records the last vertical speed before touchdown, since it drops to about 0 once
            // landed.
            while (h.Busy) { h.Frame(); if (!Ship0.LandedOrSplashed) vs = Ship0.verticalSpeed; }
            h.Toolbar();
            Assert.Contains("Landed on Mun!", h.Status());
            // A 1 m/s touchdown target, allowed up to 1.2 m/s down.
            Assert.InRange(vs, -1.2, 0);
            Assert.True(Ship0.ActionGroups[KSPActionGroup.Gear]);
            Assert.InRange(Km(mun, plan.lat, plan.lon), 0, 25);                 // the plan takes the ground at sea level
            Assert.Contains("[(LANDED)]", h.Screen());
        }

        [Fact]
        public void LandAtATargetShipBurnsAPlaneChangeNodeAndSetsDownBesideIt()
        {
            var h = Fly(Game(Probe("Mun", 230000), Base(-6, 120)));            // on ground 2.7 km high
            var mun = Ship0.mainBody;
            h.Click("Land");
            h.Target("Base");
            h.Click("Target");
            h.Click("LAND NOW");
            h.Run(1);
            Assert.Contains("Deorbit toward Base: Burn", h.Status());
            // A normal component above 5 m/s shows the deorbit node also changes the plane.
            Assert.True(Math.Abs(Node.DeltaV.y) > 5, "normal " + Node.DeltaV);
            Away(h, 5000);
            Assert.Contains("Landed on Mun!", h.Status());
            Assert.InRange(Km(mun, -6, 120), 0, 3);
        }

        [Fact]
        public void LandingSpotPicksAimAndKscComesBackAfterAnywhereGood()
        {
            // A probe around Kerbin and a second ship, renamed Lander, around the Mun, with a
            // Kerbin waypoint inserted after ACTIVE.
            var h = Fly(Game(Probe("Kerbin", 700000), Probe("Mun", 230000).Replace("Probe", "Lander")).Replace("ACTIVE = 0;", "ACTIVE = 0;WAYPOINT {;body = Kerbin;lat = 1.5;lon = -70;};"));
            h.Click("Land");
            Assert.Contains("[x] Anywhere good", h.Screen());
            h.Click("KSC");
            Assert.Contains("Aiming for  KSC  (-0.097°, -74.558°)", h.Screen());
            h.Click("Anywhere good");
            Assert.Contains("Anywhere good: flat ground in daylight", h.Screen());
            Assert.DoesNotContain("There now", h.Screen());
            h.Click("KSC");                                                     // issue 10
            // After going to Anywhere good and back, KSC now shows the slope and sun at the spot.
            Assert.Matches(@"Aiming for  KSC  .*\nThere now  slope \d+°, sun ", h.Screen());
            h.Click("Waypoint");
            Assert.Contains("Aiming for  the waypoint  (1.500°, -70.000°)", h.Screen());
            h.Click("Coordinates");
            h.Type("Latitude", "5");
            Assert.Contains("Aiming for  the coordinates  (5.000°, 0.000°)", h.Screen());
            h.Switch("Lander");
            Assert.Contains("Set to land at the coordinates on Kerbin. Choose a spot here to change it.", h.Screen());
            Assert.Contains("[x] Anywhere good", h.Screen());
            // On the Mun the KSC choice is shown with ~, since it only applies at home.
            Assert.Contains("[ ] KSC ~", h.Screen());                           // home only
        }

        [Fact]
        public void WhatCannotBeDoneIsRefusedWithTheReason()
        {
            var h = Fly(TestGame.Pad());
            h.Click("Maneuver");
            h.Click("Circularize now");
            Assert.Contains("You're on the ground", h.Screen());
            // 650000 m is 50 km up, inside Kerbin's 70 km atmosphere.
            h = Fly(Game(Probe("Kerbin", 650000)));
            h.Click("Maneuver");
            h.Click("Circularize now");
            Assert.Contains("Still in the air: wait until you're above 70", h.Screen());
            Assert.Empty(Ship0.patchedConicSolver.maneuverNodes);
            // A negative semi-major axis with eccentricity 1.5 is an open, hyperbolic path.
            h = Fly(Game(Ship("Probe", "Kerbin", -2000000, 1.5, -1, Pod(""))));
            h.Click("Maneuver");
            h.Click("Mun");
            h.Click("Plan transfer to Mun");
            Assert.Contains("Get into a closed orbit first.", h.Screen());
            h = Fly(Game(Probe("Mun", 230000), Base(40, 40)));
            h.Click("Maneuver");
            h.Click("Duna");
            h.Click("Plan transfer to Duna");
            Assert.Contains("Can't go straight to Duna from here.", h.Screen());
            h.Click("Land");
            h.Target("Base");
            h.Click("Target");
            h.Click("LAND NOW");
            h.Run(1);
            // The base lies more than the default 15° off the track; raising the limit to 45° lets
            // a 35° to 45° plane change go ahead.
            Assert.Contains("Can't line up with Base from this orbit: it's more than 15° off the track.", h.Status());
            h.Type("Biggest plane change allowed", "45");
            h.Click("LAND NOW");
            h.Run(1);
            Assert.Contains("Deorbit toward Base", h.Status());
            Assert.InRange(Math.Abs(Core.Instance.lander.plan.planeDeg), 35, 45);
        }

        [Fact]
        public void ReturnToKerbinFromTheMunDropsTheEnginesAndLandsOnChutes()
        {
            var h = Fly(Game(Capsule("Mun", 230000, Fuel)));
            h.Click("Land");
            h.Type("Re-entry periapsis", "35");
            h.Click("RETURN TO KERBIN AND LAND");
            Assert.Contains("Route: Mun → Kerbin", h.Screen());
            Away(h, 30000);
            Assert.Contains("★ Landed on Kerbin!", h.Screen());
            Assert.Contains("Encounter: Pe 35.0 km at Kerbin", h.Screen());
            Assert.DoesNotContain("Correction can't reach", h.Screen());        // the escape patch holds up to the SOI edge
            Assert.True(Ship0.LandedOrSplashed && Ship0.mainBody.bodyName == "Kerbin");
            // Only the pod and chute come home, after the service module is dropped.
            Assert.Equal(new[] { "Pod", "Chute" }, Ship0.parts.Select(p => p.partInfo.title));
            Assert.Equal(ModuleParachute.deploymentStates.DEPLOYED, Ship0.FindPartModulesImplementing<ModuleParachute>()[0].deploymentState);
        }

        [Fact]
        public void LandAtKscDropsTheEnginesAfterTheDeorbitBurnAndComesDownShortOfIt()
        {
            var h = Fly(Game(Capsule("Kerbin", 680000, Fuel)));
            h.Click("Land");
            h.Click("KSC");
            // The aim point is moved 20 past KSC to allow for drag.
            h.Type("Allow for drag (aim past by)", "20");
            h.Click("LAND NOW");
            Away(h, 30000);
            Assert.Contains("Landed on Kerbin!", h.Status());
            Assert.Equal(new[] { "Pod", "Chute" }, Ship0.parts.Select(p => p.partInfo.title));
            Assert.InRange(Ship0.longitude, -100, -74.6);                      // KSC at -74.6°: short of it, within 270 km
        }

        [Fact]
        public void LandNowAtHomeKeepingTheEnginesComesDownOnTheChute()
        {
            var h = Fly(Game(Capsule("Kerbin", 680000, R("LiquidFuel", 45) + R("Oxidizer", 55))));
            h.Click("Land");
            // This click unchecks dropping the service module, so all 5 parts land together.
            h.Click("Drop the service module (engines) before re-entry");
            h.Click("LAND NOW");
            h.Run(1);
            Assert.Contains("Deorbit burn: Pe 80.0 km → 28.0 km", h.Status());
            h.Toolbar();
            double vs = 0;
            while (h.Busy) { h.Frame(); if (!Ship0.LandedOrSplashed) vs = Ship0.verticalSpeed; }
            h.Toolbar();
            Assert.Contains("Landed on Kerbin!", h.Status());
            Assert.Equal(5, Ship0.parts.Count);
            Assert.Equal(ModuleParachute.deploymentStates.DEPLOYED, Ship0.FindPartModulesImplementing<ModuleParachute>()[0].deploymentState);
            // Touchdown on the chute at no more than 3 m/s down.
            Assert.InRange(vs, -3, 0);
        }
    }
}
