/*
 * Builds the save text that the other test classes import with using static, and tests ascent,
 * node execution, TD&E with lunar module separation, and docking. Save text uses ';' as its line
 * separator, and Fly swaps every ';' for a newline before TestGame.Load. As a result no value can
 * hold a ';'. P places parts by parent index, Pod is always the root, Ship wraps parts in a VESSEL
 * with its ORBIT, and Game wraps ships in a GAME at UT 0.
 */
using System;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using Xunit;

namespace KerbalAutoPilot.Tests
{
    // Flying jobs on ships in the stand-in's flight model, started from the window as the player would.
    public class FlightTests
    {
        internal static Host Fly(string game) { return TestGame.Load(game.Replace(";", "\n")); }

        // Save text: a PART, a MODULE, a full RESOURCE, a ship in a circular orbit, a game.
        internal static string P(string title, int parent, double mass, double y, string more = "", int istg = 0)
        {
            // Parts sit on the y axis at pos 0,y,0. parent is the index of the parent part in the
            // vessel's list, -1 for the root, and more is pasted inside the PART block.
            return "PART {;name = " + title + ";title = " + title + ";parent = " + parent + ";istg = " + istg + ";mass = " + mass + ";pos = 0," + y + ",0;" + more + "};";
        }
        internal static string M(string name, string fields = "") { return "MODULE {;name = " + name + ";" + fields + "};"; }
        /// <summary>
        /// amount equals maxAmount, so every resource starts full.
        /// </summary>
        internal static string R(string name, double n) { return "RESOURCE {;name = " + name + ";amount = " + n + ";maxAmount = " + n + ";};"; }
        internal static string Pod(string crew, double mass = 0.84)
        {
            // Parent -1 makes the pod the root: capacity 3, command and reaction wheel modules,
            // 300 ElectricCharge and 60 MonoPropellant. Crew text is pasted as given, e.g. "crew =
            // Val;".
            return P("Pod", -1, mass, 0, "capacity = 3;" + crew + M("ModuleCommand") + M("ModuleReactionWheel", "PitchTorque = 10;YawTorque = 10;RollTorque = 10;")
                + R("ElectricCharge", 300) + R("MonoPropellant", 60));
        }
        /// <summary>
        /// One Fuel is 180 LiquidFuel and 220 Oxidizer; Port sets no nodeType; Rcs has 16
        /// thrusters.
        /// </summary>
        internal static readonly string Fuel = R("LiquidFuel", 180) + R("Oxidizer", 220), Port = M("ModuleDockingNode"), Rcs = M("ModuleRCS", "thrusters = 16;");
        /// <summary>
        /// Engine leaves EngineIgnited unset, unlike the lit engines some tests write out in full.
        /// </summary>
        internal static readonly string Engine = M("ModuleEngines", "maxThrust = 60;isp = 345;");
        internal static string Ship(string name, string body, double sma, double ecc, double mna, string parts, int stage = 0)
        {
            // The ORBIT block repeats the body, has epoch 0 and takes the given SMA, ECC and mean
            // anomaly MNA. stage sets the vessel's current stage.
            return "VESSEL {;name = " + name + ";sit = ORBITING;body = " + body + ";stage = " + stage + ";ORBIT {;SMA = " + sma + ";ECC = " + ecc
                + ";MNA = " + mna + ";EPH = 0;body = " + body + ";};" + parts + "};";
        }
        /// <summary>
        /// UT starts at 0 with ACTIVE = 0, and the tests treat the first ship given as the active
        /// vessel.
        /// </summary>
        internal static string Game(params string[] ships) { return "GAME {;UT = 0;ACTIVE = 0;" + string.Concat(ships) + "}"; }


        [Fact]
        public void AscentStagesTheDryFirstStageOffAndReachesOrbit()
        {
            var h = Fly(TestGame.Pad());
            var rows = Budget.Stages(FlightGlobals.ActiveVessel);
            // Stage 3 burns first. Its vacuum delta-v is 320 × 9.81 × ln(16.9 / 8.9) ≈ 3139 ×
            // 0.641 ≈ 2010 m/s, inside 1900 to 2300.
            Assert.Equal(new[] { 3, 2 }, rows.Select(r => r.stage));
            Assert.InRange(rows[0].vac, 1900, 2300);                        // Isp 320 s, 16.9 t -> 8.9 t
            Assert.InRange(rows[1].vac, 3200, 3700);
            Assert.True(rows[0].asl < rows[0].vac);
            Assert.Null(h.Click("Launch"));
            Assert.Null(h.Click("LAUNCH"));
            // Once idle the ship must be orbiting on stage 2, with the Lower Engine part dropped.
            Assert.True(h.Idle(900));
            var v = FlightGlobals.ActiveVessel;
            Assert.Equal(Vessel.Situations.ORBITING, v.situation);
            Assert.InRange(v.orbit.PeA, 70000, 82000);
            Assert.InRange(v.orbit.ApA, 76000, 86000);
            Assert.Equal(2, StageManager.CurrentStage);
            Assert.DoesNotContain(v.parts, p => p.partInfo.title == "Lower Engine");
            Assert.InRange(Budget.Stages(v)[0].vac, 1500, 2600);             // the upper stage has some left
        }

        [Fact]
        public void NodeExecFinishesACircularizationBurnAfterWarpingToIt()
        {
            // The apoapsis radius is 750000 × 1.06 = 795000 m. Circularizing there must lift
            // periapsis into 190 to 200 km and bring e below 0.003.
            var h = Fly(Game(Ship("Probe", "Kerbin", 750000, 0.06, 0, Pod("crew = Val;") + P("Tank", 0, 0.25, -1.2, Fuel)
                + P("Engine", 1, 0.5, -2.3, M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;")))));
            Assert.Null(h.Click("Maneuver"));
            Assert.Null(h.Click("Circularize at Ap"));
            Assert.Null(h.Click("EXECUTE NODE"));
            Assert.True(h.Idle(3000));
            var o = FlightGlobals.ActiveVessel.orbit;
            Assert.Contains("Burn complete", h.Status());
            Assert.InRange(o.PeA, 190000, 200000);
            Assert.True(o.eccentricity < 0.003, "e = " + o.eccentricity);
            Assert.InRange(Planetarium.UT, 1000, 1500);                     // half an orbit, warped on rails
        }

        [Fact]
        public void TdeDocksWithTheLanderAndPullsItFreeThenTheLunarModuleUndocksIt()
        {
            // Orbiter (pod, port, RCS, tank, engine) on a stage (decoupler, adapter) carrying the
            // lander (decoupler, engine, pod, RCS, port facing up) and a spent booster.
            var h = Fly(Game(Ship("Apollo", "Kerbin", 700000, 0, 0, Pod("crew = Jeb;crew = Bill;crew = Bob;", 2) + P("Port", 0, 0.05, 0.9, Port)
                + P("Rcs", 0, 0.05, -0.5, Rcs) + P("Tank", 0, 0.25, -1.9, Fuel) + P("Engine", 3, 0.5, -3, Engine) + P("Decoupler", 4, 0.05, -3.6, M("ModuleDecouple"), 2)
                + P("Adapter", 5, 0.3, -6.8) + P("LM decoupler", 6, 0.05, -6.5, M("ModuleDecouple"), 1) + P("LM engine", 7, 0.5, -6, Engine + Fuel)
                + P("LM pod", 8, 1, -5, "capacity = 2;" + M("ModuleCommand", "minimumCrew = 1;") + M("ModuleReactionWheel", "PitchTorque = 5;YawTorque = 5;RollTorque = 5;")
                + R("ElectricCharge", 100) + R("MonoPropellant", 30)) + P("LM port", 9, 0.05, -4.2, Port)
                + P("LM rcs", 9, 0.05, -5, Rcs) + P("Booster", 6, 2, -9, Fuel + Fuel + Engine.Replace("60", "200"), 3), 3)));
            var pod = FlightGlobals.ActiveVessel.rootPart;
            Assert.Null(h.Click("Docking"));
            // TD&E is run straight from the tab, with no mission.
            Assert.Null(h.Click("RUN TD&E NOW"));
            Assert.True(h.Idle(900));
            Assert.Contains("Transposition & docking done", h.Status());
            var v = pod.vessel;
            Assert.Same(v, FlightGlobals.ActiveVessel);
            Assert.Equal(new[] { "Pod", "Port", "Rcs", "Tank", "Engine", "LM port", "LM pod", "LM engine", "LM rcs" }.OrderBy(s => s), v.parts.Select(p => p.partInfo.title).OrderBy(s => s));
            // After TD&E the orbiter's Port is joined to the LM port.
            Assert.Same(v.parts.Find(p => p.partInfo.title == "LM port"), v.parts.Find(p => p.partInfo.title == "Port").FindModuleImplementing<ModuleDockingNode>().otherNode.part);
            Assert.True(v.parts.Find(p => p.partInfo.title == "Engine").FindModuleImplementing<ModuleEngines>().EngineIgnited);
            // Some vessel holding the booster must be more than 30 m from the orbiter.
            Assert.Contains(FlightGlobals.Vessels, o => o.parts.Exists(p => p.partInfo.title == "Booster") && (o.CoMD - v.CoMD).magnitude > 30);

            var lander = v.parts.Find(p => p.partInfo.title == "LM pod");
            Assert.Null(h.Click("RUN LUNAR MODULE NOW"));
            // After 15 steps the lander is a separate, active vessel 10 to 40 m off, with one or
            // two of the three crew aboard.
            h.Run(15);
            Assert.Same(lander.vessel, FlightGlobals.ActiveVessel);
            Assert.NotSame(pod.vessel, lander.vessel);
            Assert.Equal(3, pod.protoModuleCrew.Count + lander.protoModuleCrew.Count);
            Assert.InRange(lander.protoModuleCrew.Count, 1, 2);
            Assert.InRange((pod.vessel.CoMD - lander.vessel.CoMD).magnitude, 10, 40);
            Assert.InRange((pod.vessel.obt_velocity - lander.vessel.obt_velocity).magnitude, 1.5, 2.5);   // the lander's RCS backs it off at 2 m/s
        }

        [Fact]
        public void DockerFliesOurPortOntoTheTargetsSideAndTheShipsBecomeOne()
        {
            // The station is 40 m ahead, with its port on its side at x 0.9, turned a quarter turn
            // about z.
            var h = Fly(Game(Ship("Chaser", "Kerbin", 700000, 0, 0, Pod("crew = Val;") + P("Port", 0, 0.05, 0.9, Port) + P("Rcs", 0, 0.05, -0.5, Rcs)),
                Ship("Station", "Kerbin", 700000, 0, 40 / 700000.0, Pod("") + "PART {;name = Port;title = Port;parent = 0;mass = 0.05;pos = 0.9,0,0;rot = 0,0,-0.7071068,0.7071068;" + Port + "};")));
            var chaser = FlightGlobals.ActiveVessel;
            var theirs = FlightGlobals.Vessels.Find(v => v.vesselName == "Station").FindPartModulesImplementing<ModuleDockingNode>()[0];
            var ours = chaser.FindPartModulesImplementing<ModuleDockingNode>()[0];
            Assert.Null(h.Target("Station")); Assert.Null(h.Click("Docking")); Assert.Null(h.Click("DOCK"));
            Assert.True(h.Idle(900));
            Assert.Contains("Docked!", h.Status());
            Assert.Same(chaser, theirs.vessel); Assert.Same(theirs, ours.otherNode); Assert.Same(ours, theirs.otherNode);
            // Docking merges the station into the chaser: no vessel keeps its name, and the chaser
            // holds 3 + 2 parts.
            Assert.Null(FlightGlobals.Vessels.Find(v => v.vesselName == "Station")); Assert.Equal(5, chaser.parts.Count);
        }
    }
}
