/*
 * Plays whole lunar mission sequences through the autopilot window and checks them by the order of
 * mission log lines and by where each part ends up. Each test builds a save with the FlightTests
 * text helpers and sets options through the Host. It then steps frames with Until until a given
 * log line appears. Core.Instance is the shared state read between frames. Docking-tab settings
 * are typed before Go, which opens the Mission tab, makes its clicks and ends with a toolbar
 * click.
 */
using System;
using System.Linq;
using KSP.UI.Screens;
using Xunit;
using static KerbalAutoPilot.Tests.FlightTests;

namespace KerbalAutoPilot.Tests
{
    // The long mission steps played from the window: TD&E after the transfer burn, the lunar module
    // at the Mun, the surface stay before going home, and aerobraking. The window is hidden while
    // the ship flies, as a player might on a long trip.
    public class ApolloTests
    {
        /// <summary>
        /// Lit is an engine that starts already ignited. Flip is the quaternion (x,y,z,w) =
        /// (0,0,1,0), a half turn about z that points a part the other way along y.
        /// Lit.Replace("60", "200") gives a 200 kN booster, since the isp text holds no "60".
        /// </summary>
        static readonly string Lit = M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;"), Flip = "rot = 0,0,1,0;";
        static Mission Mission { get { return Core.Instance.mission; } }
        static Vessel Ship0 { get { return FlightGlobals.ActiveVessel; } }
        /// <summary>
        /// Searches the parts of every vessel, so a part is still found after staging or undocking
        /// has moved it. First throws when no title matches.
        /// </summary>
        static Part Find(string title) { return FlightGlobals.Vessels.SelectMany(v => v.parts).First(p => p.partInfo.title == title); }
        /// <summary>
        /// Index of the first log line starting with the prefix, or -1. A missing line's -1 would
        /// sort first in the order checks, so the tests also assert that -1 is absent.
        /// </summary>
        static int At(string line) { return Mission.log.FindIndex(l => l.text.StartsWith(line)); }

        // Frames until the mission log has the line, then the UT.
        static double Until(Host h, string line, double max, Action each = null)
        {
            // The deadline is counted in the Host's frame time. Each pass fails if time ran out or
            // the mission stopped, quoting its status; otherwise it runs one frame and then the
            // callback. A line already logged returns the current UT without a frame.
            double end = h.FrameTime + max;
            while (At(line) < 0) { Assert.True(h.FrameTime < end && Mission.running, line + " never came: " + Mission.status); h.Frame(); if (each != null) each(); }
            return Planetarium.UT;
        }
        static void Go(Host h, params string[] clicks)
        {
            h.Click("Mission");
            // An entry with '=' is typed: "Time on the surface=120" puts 120 in that field. Any
            // other entry is clicked, with Land given 2 in place of 1. Host calls return null on
            // success, so a missing label fails here.
            foreach (var c in clicks) Assert.Null(c.Contains('=') ? h.Type(c.Split('=')[0], c.Split('=')[1]) : h.Click(c, c == "Land" ? 2 : 1));
            h.Toolbar();
        }

        /// <summary>
        /// With the booster in stage 3, the mission must run TD&amp;E by itself after the transfer
        /// burn. It must then carry only the orbiter and the docked lander on to the Mun.
        /// </summary>
        [Fact]
        public void TdeRunsAfterTheTransferBurnAndTheOrbiterCarriesTheLanderOn()
        {
            // The orbiter, the lander hanging nose down in the adapter, and a lit booster for the burn.
            var h = Fly(Game(Ship("Apollo", "Kerbin", 700000, 0, 0, Pod("crew = Jeb;crew = Bill;crew = Bob;", 2) + P("Port", 0, 0.05, 0.9, Port)
                + P("Rcs", 0, 0.05, -0.5, Rcs) + P("Tank", 0, 0.25, -1.9, Fuel) + P("Engine", 3, 0.5, -3, Engine) + P("Decoupler", 4, 0.05, -3.6, M("ModuleDecouple"), 2)
                + P("Adapter", 5, 0.3, -6.8) + P("LM decoupler", 6, 0.05, -6.5, M("ModuleDecouple"), 1) + P("LM engine", 7, 0.5, -6, Engine + Fuel)
                + P("LM pod", 8, 1, -5, "capacity = 2;" + M("ModuleCommand", "minimumCrew = 1;") + R("ElectricCharge", 100) + R("MonoPropellant", 30))
                + P("LM port", 9, 0.05, -4.2, Port) + P("LM rcs", 9, 0.05, -5, Rcs)
                + P("Booster", 6, 2, -9, R("LiquidFuel", 360) + R("Oxidizer", 440) + Lit.Replace("60", "200"), 3), 3)));
            // The root pod is kept rather than the vessel, since docking and separating make new
            // vessels; pod.vessel is read again later.
            var pod = Ship0.rootPart;
            h.Click("Docking");
            h.Type("Pull lander clear by", "50");
            Go(h, "Mun", "GO TO MUN");
            Until(h, "Transposition, docking & extraction", 600);
            h.Toolbar();
            h.Click("Docking");
            Assert.Contains("Getting ready to separate", h.Screen());          // the step in place of the button
            Assert.DoesNotContain("[RUN TD&E NOW]", h.Screen());
            h.Toolbar();
            Until(h, "Transposition & docking done, orbiter engine armed", 600);
            var v = pod.vessel;
            // Typing 50 into Pull lander clear by must leave the spent stage 50 to 55 m from the
            // orbiter.
            Assert.InRange((Find("Booster").vessel.CoMD - v.CoMD).magnitude, 50, 55);
            Assert.Equal(StageManager.CurrentStage, Core.Instance.stagingLockedAt);
            Assert.True(At("Transfer burn") < At("Transposition, docking") && At("Transposition & docking done") < At("Coast to Mun"));
            Until(h, "Entered Mun SOI", 600);
            Assert.Same(v, Ship0);
            // Sorted titles compare the parts as a set: both decouplers, the adapter and the
            // booster are gone.
            Assert.Equal(new[] { "Pod", "Port", "Rcs", "Tank", "Engine", "LM port", "LM pod", "LM engine", "LM rcs" }.OrderBy(s => s), v.parts.Select(p => p.partInfo.title).OrderBy(s => s));
            Assert.Equal("Mun", v.mainBody.bodyName);
        }

        // Docked nose to nose in a 50 km orbit: the lander's ascent stage sits on its descent stage.
        static string Apollo(string crew)
        {
            // Part indices run Pod 0, Port 1, Rcs 2, Tank 3, Engine 4, LM port 5, LM pod 6, LM rcs
            // 7, Ascent 8, LM decoupler 9, Descent 10. So dockedTo = 5 and dockedTo = 1 pair Port
            // with LM port, and the refusal test counts these 11 parts.
            return Ship("Apollo", "Mun", 250000, 0, 0, Pod(crew, 2) + P("Port", 0, 0.05, 0.9, M("ModuleDockingNode", "dockedTo = 5;"))
                + P("Rcs", 0, 0.05, -0.5, Rcs) + P("Tank", 0, 0.25, -1.9, Fuel) + P("Engine", 3, 0.5, -3, Lit)
                + P("LM port", 1, 0.05, 1.1, Flip + M("ModuleDockingNode", "dockedTo = 1;"))
                + P("LM pod", 5, 1, 2, Flip + "capacity = 2;" + M("ModuleCommand", "minimumCrew = 1;") + R("ElectricCharge", 100) + R("MonoPropellant", 30))
                + P("LM rcs", 6, 0.05, 2, Flip + Rcs) + P("Ascent", 6, 0.5, 2.9, Flip + Engine + Fuel) + P("LM decoupler", 8, 0.05, 3.6, Flip + M("ModuleDecouple"), 1)
                + P("Descent", 9, 0.5, 4.5, Flip + Engine + R("LiquidFuel", 360) + R("Oxidizer", 440)), 1);
        }

        [Fact]
        public void LunarModuleLandsClimbsToTheOrbiterDocksAndTheCrewHeadsHome()
        {
            var h = Fly(Game(Apollo("crew = Jeb;crew = Bill;crew = Bob;")));
            var pod = Ship0.rootPart;
            h.Click("Docking");
            h.Type("Time on the surface", "60");
            h.Type("Lander orbit below orbiter", "20");
            Go(h, "Land", "GO TO MUN");
            double down = 0, up = 0, ap = 0;
            // Each value is taken once, while it is still zero: the touchdown UT, the UT the
            // lander starts waiting to launch, and the ship's apoapsis as rendezvous begins.
            Until(h, "Plan transfer to Kerbin", 2500, () =>
            {
                string s = Core.Instance.lm.status;
                if (down == 0 && s.StartsWith("On the surface")) down = Planetarium.UT;
                if (up == 0 && s.StartsWith("Waiting for launch window")) up = Planetarium.UT;
                if (ap == 0 && s.StartsWith("Rendezvous")) ap = Ship0.orbit.ApA;
            });
            // The typed 60 s stay, with one second of slack for frame steps.
            Assert.InRange(up - down, 60, 61);
            Assert.InRange(ap, 28000, 32000);                                      // 20 km below the orbiter
            string[] steps = { "Lunar module: lander goes down, orbiter waits in orbit", "Jeb and Bill moved into the lander; Bob stays in the orbiter",
                "Jeb and Bill back in the orbiter", "Lander mission complete. Crew back in the orbiter", "Heading home to Kerbin", "Plan transfer to Kerbin" };
            // Being equal to its own sorted order means each listed line came after the one before
            // it.
            Assert.Equal(steps.Select(At).OrderBy(i => i), steps.Select(At));
            Assert.DoesNotContain(-1, steps.Select(At));
            Assert.Same(pod.vessel, Ship0);
            // Five parts is the orbiter alone. The ascent stage is undocked and left orbiting, the
            // descent stage is left landed, and all three crew are back in the pod.
            Assert.Equal(5, Ship0.parts.Count);
            Assert.Equal(3, pod.protoModuleCrew.Count);
            Assert.True(Find("Engine").FindModuleImplementing<ModuleEngines>().EngineIgnited);
            Assert.Equal(Vessel.Situations.ORBITING, Find("Ascent").vessel.situation);
            Assert.True(Find("Descent").vessel.LandedOrSplashed);
            Assert.Equal("Kerbin", Mission.dest.bodyName);
        }

        [Fact]
        public void AfterTheStayOnTheSurfaceTheShipLiftsOffForHome()
        {
            var h = Fly(Game(Ship("Lander", "Mun", 250000, 0, 0, Pod("crew = Val;") + P("Tank", 0, 0.25, -1.2, Fuel) + P("Engine", 1, 0.5, -2.3, Lit))));
            Go(h, "Land", "Apollo landing", "Then fly home", "Time on the surface=120", "GO TO MUN");
            // The UT at which the stay line appeared; the lift-off time is measured from it.
            double landed = Until(h, "Stay on Mun for 2m 0s, then fly home", 3000);
            h.Run(5);
            Assert.True(Ship0.LandedOrSplashed);
            // A few seconds into the 2m 0s stay, the prefix "1m 5" admits 1m 50s to 1m 59s left.
            Assert.StartsWith("On Mun. Lifting off for Kerbin in 1m 5", Mission.status);
            Assert.InRange(Until(h, "Heading home to Kerbin", 200) - landed, 120, 121);
            Until(h, "Plan transfer to Kerbin", 900);
            // The stay is followed by heading home, then the launch, then orbit, in that order.
            Assert.True(At("Heading home") < At("Launch to 17.0 km orbit") && At("Launch to 17.0 km orbit") < At("In orbit: "));
            Assert.Equal(Mission.Goal.Land, Mission.goal);
            Assert.Equal("Kerbin", Mission.dest.bodyName);
            Assert.Equal(Vessel.Situations.ORBITING, Ship0.situation);
        }

        [Fact]
        public void WithoutWhatTheyNeedTheApolloStepsStopOrStandAside()
        {
            string lander = Pod("crew = Val;") + P("Port", 0, 0.05, 0.9, Port) + P("Rcs", 0, 0.05, -0.5, Rcs) + P("Tank", 0, 0.25, -1.2, Fuel) + P("Engine", 3, 0.5, -2.3, Lit);
            var h = Fly(Game(Ship("Lander", "Mun", 250000, 0, 0, lander)));
            h.Click("Docking");
            h.Click("RUN LUNAR MODULE NOW");
            Assert.Contains("The lander isn't docked to the orbiter.", h.Status());
            h.Click("RUN TD&E NOW");                                                // nothing in the next stage comes off
            h.Run(12);
            Assert.Contains("Nothing separated. Check the next stage separates the orbiter.", h.Status());
            // A mission landing with no lander docked lands the whole ship.
            Go(h, "Land", "GO TO MUN");
            // A landing with no docked lander plans a plain Land on Mun and has no Lunar module
            // step.
            Assert.True(At("Land on Mun") > 0 && At("Lunar module") < 0);
            // One kerbal aboard stays in the orbiter, so the lander can't be crewed.
            h = Fly(Game(Apollo("crew = Jeb;")));
            h.Click("Docking");
            h.Click("RUN LUNAR MODULE NOW");
            h.Run(1);
            Assert.Contains("The lander needs crew but nobody can move across.", h.Status());
            // The stack stays whole at 11 parts, so nothing undocked.
            Assert.Equal(11, Ship0.parts.Count);
        }

        [Fact]
        public void AerobrakingDipsThroughTheAirUntilTheOrbitIsSmallThenLiftsOut()
        {
            // A heavy ship: the first dip takes off too little, so the next goes deeper.
            var h = Fly(Game(Ship("Probe", "Mun", 250000, 0, 0, Pod("crew = Val;", 4) + P("Tank", 0, 0.25, -1.2, Fuel) + P("Tank", 1, 0.25, -2.4, Fuel)
                + P("Engine", 2, 0.5, -3.5, Lit))));
            // Paused between steps, every step is let go at once, but the capture never waits.
            Go(h, "Kerbin", "Aerobrake", "Orbit / fly-by altitude=4000", "Pause before each step", "GO TO KERBIN");
            // Whenever the mission pauses before a step, the loop checks that the step isn't the
            // capture and releases it. This goes on until the mission ends or 400000 frame time
            // passes.
            for (double end = h.FrameTime + 400000; Mission.running && h.FrameTime < end; h.Frame())
                if (Mission.waiting) { Assert.DoesNotContain("Capture", Mission.waitingFor); Mission.Continue(); }
            // The typed 4000 shows as 4.00 Mm for both apsides.
            Assert.StartsWith("Arrived: Kerbin orbit 4.00 Mm x 4.00 Mm", Mission.status);
            string[] steps = { "Capture into a long orbit (Ap 6.00 Mm), then aerobrake", "Captured: ", "Lower periapsis into the air (52.5 km)",
                "Pass 1: Ap 6.00 Mm → 5.8", "Next dip deeper: periapsis 49.7 km", "Pass 2: ", "Raise periapsis out of the air at apoapsis", "Aerobraking done: " };
            // The first pass takes apoapsis from 6.00 Mm to 5.8x Mm, and the next dip drops
            // periapsis from 52.5 km to 49.7 km.
            Assert.Equal(steps.Select(At).OrderBy(i => i), steps.Select(At));
            Assert.DoesNotContain(-1, steps.Select(At));
            var passes = Mission.log.Where(l => l.text.StartsWith("Pass ")).ToList();
            // There must be 5 to 12 passes, and the done line must quote that same count.
            Assert.InRange(passes.Count, 5, 12);
            Assert.EndsWith("after " + passes.Count + " passes", Mission.log[At("Aerobraking done")].text);
        }
    }
}
