/*
 * Tests that drive the add-on through a test host: settings saving and loading, migration of an
 * older settings file, the JSON builder and form parser, per-rocket profiles, resetting the
 * tuning, the auto-staging limit, and several flight jobs. Ships and saves are built as
 * semicolon-separated config text with the FlightTests and TestGame helpers, then flown by
 * clicking labelled buttons, typing into fields and advancing simulated time. The settings tests
 * depend on the static KSPUtil.ApplicationRootPath, which GameFolder repoints for each test.
 * Parallel runs are turned off for the assembly so tests cannot swap that root, or the active
 * vessel, under each other.
 */
using System;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using KerbalAutoPilot;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KerbalAutoPilot.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Makes a fresh, uniquely named temp folder and points ApplicationRootPath at it, so each
        /// test reads and writes its own settings files and never sees another test's leftovers.
        /// </summary>
        static string GameFolder()
        {
            // The trailing slash matters because callers append relative paths with plain string
            // concatenation, such as dir + "GameData/...".
            string dir = Path.Combine(Path.GetTempPath(), "kap-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            KSPUtil.ApplicationRootPath = dir;
            return dir;
        }

        [Fact]
        public void SaveThenLoadKeepsChangedValues()
        {
            string dir = GameFolder();
            var s = new Settings { ascAlt = 123456, autoCirc = false, hotkey = KeyCode.K, ctlPosKp = 3.25 };
            // Save must create the PluginData folders itself, since nothing else creates them
            // here.
            s.Save();
            Assert.True(File.Exists(dir + "GameData/KerbalAutoPilot/PluginData/settings.cfg"));
            // A second instance holds the changed values only if Load read them back from the
            // file.
            var back = new Settings();
            back.Load();
            Assert.Equal(123456, back.ascAlt);
            Assert.False(back.autoCirc);
            Assert.Equal(KeyCode.K, back.hotkey);
            Assert.Equal(3.25, back.ctlPosKp);
        }

        [Fact]
        public void OldFileIsMigrated()
        {
            string dir = GameFolder();
            Directory.CreateDirectory(dir + "GameData/KerbalAutoPilot/PluginData");
            // A version 6 file with three keys. After Load, maxAoA goes from 5 to 10 and
            // landMinSun from 10 to 20, while ascAlt keeps 90000 and the version reads 8.
            // Migration rewrites some old values, leaves others alone, and stamps the current
            // version.
            File.WriteAllText(dir + "GameData/KerbalAutoPilot/PluginData/settings.cfg", "version = 6\nmaxAoA = 5\nlandMinSun = 10\nascAlt = 90000\n");
            var s = new Settings();
            s.Load();
            Assert.Equal(10, s.maxAoA);
            Assert.Equal(20, s.landMinSun);
            Assert.Equal(90000, s.ascAlt);
            Assert.Equal(8, s.version);
        }

        [Fact]
        public void JsonAndFormParsing()
        {
            string j = new Json().S("name", "a \"b\"\n").B("ok", true).I("n", 3).D("x", 1.5).ToString();
            // The quotes inside the value come out as \" and the newline as \n. The double prints
            // as 1.5, the int as 3 and the bool as lowercase true, with fields kept in call order.
            Assert.Equal("{\"name\":\"a \\\"b\\\"\\n\",\"ok\":true,\"n\":3,\"x\":1.5}", j);
            // A percent-encoded '=' decodes inside a key, so "x%3Dy" becomes "x=y". A key with no
            // '=' maps to an empty string. A repeated key keeps its later value, so "a" ends as
            // "again".
            var f = RemoteServer.ParseForm("a=go+up&x%3Dy=1&flag&a=again");
            Assert.Equal("again", f["a"]);
            Assert.Equal("1", f["x=y"]);
            Assert.Equal("", f["flag"]);
        }

        /// <summary>
        /// Reads a file under whatever ApplicationRootPath is current when called.
        /// </summary>
        static string Cfg(string file) { return File.ReadAllText(KSPUtil.ApplicationRootPath + "GameData/KerbalAutoPilot/PluginData/" + file); }

        // The sample rocket and a probe in orbit to switch to.
        static Host PadAndProbe()
        {
            string pad = TestGame.Pad();
            // Splices the probe into the pad save before its last SCENARIO node. Ship emits ';'
            // separators, which become newlines to match the save file's layout.
            return TestGame.Load(pad.Insert(pad.LastIndexOf("SCENARIO"), FlightTests.Ship("Beta Probe", "Kerbin", 700000, 0, 0, FlightTests.Pod("")).Replace(";", "\n")));
        }

        [Fact]
        public void EachRocketKeepsItsOwnSettings()
        {
            var h = PadAndProbe();
            h.Click("Settings");
            Assert.Null(h.Click("Remember these settings for Kerbal Two"));
            Assert.Contains("Using the saved settings for Kerbal Two.", h.Screen());
            h.Type("Delay between stages", "3");
            h.Click("Save settings");
            // The profile edit lands only in profiles.cfg; settings.cfg keeps the normal stage
            // delay of 1.
            Assert.Contains("stageDelay = 1\n", Cfg("settings.cfg"));            // the normal settings go to disk
            Assert.Contains("stageDelay = 3\n", Cfg("profiles.cfg"));
            Assert.Contains("{3.0}", h.Screen());
            h.Switch("Beta Probe");
            // A rocket with no saved profile falls back to the normal settings.
            Assert.Contains("{1.0}", h.Screen());
            Assert.Contains("[Remember these settings for Beta]", h.Screen());
            h.Switch("Kerbal Two");
            // Switching back to a rocket with a profile reloads it and says so in the message
            // line.
            Assert.Contains("» AutoPilot: using the saved settings for Kerbal Two", h.Screen());
            Assert.Contains("{3.0}", h.Screen());
            // With automatic switching turned off, the normal 1.0 shows even on Kerbal Two, yet
            // the saved profile still counts as one rocket. The second click turns switching back
            // on, and the round trip below restores 3.0.
            h.Click("Switch to a rocket's saved settings automatically");
            Assert.Contains("{1.0}", h.Screen());
            Assert.Contains("1 rocket saved.", h.Screen());
            h.Click("Switch to a rocket's saved settings automatically");
            h.Switch("Beta Probe");
            h.Switch("Kerbal Two");
            Assert.Contains("{3.0}", h.Screen());
            Assert.Null(h.Click("Forget this rocket's settings"));
            Assert.Contains("Using your normal settings.", h.Screen());
            Assert.Contains("{1.0}", h.Screen());
            // Forgetting the only profile leaves no PROFILE node in profiles.cfg.
            Assert.DoesNotContain("PROFILE", Cfg("profiles.cfg"));
        }

        [Fact]
        public void SettingsOutliveTheFlightAndResetPutsTheTuningBack()
        {
            var h = WindowTests.Start();
            h.Click("Settings");
            h.Type("Delay between stages", "2.5");
            h.Slide("Opacity", 0.5f);
            // The typed delay and the opacity survive the revert, so they are kept outside the
            // flight's state.
            h.Revert();
            Assert.Contains("{2.5}", h.Screen());
            Assert.Contains("Opacity  <0.5>", h.Screen());
            // Reset brings back the defaults, 1.0 s delay and 0.92 opacity, without leaving the
            // Settings tab.
            Assert.Null(h.Click("Reset all tuning"));
            Assert.Contains("{1.0}", h.Screen());
            Assert.Contains("Opacity  <0.92>", h.Screen());
            Assert.Contains("[Save settings]", h.Screen());                    // still on the Settings tab
        }

        [Fact]
        public void AutoStagingStopsAtTheStageLimit()
        {
            var h = WindowTests.Start();
            h.Click("Settings");
            h.Type("Don't auto-stage past stage", "4.9");
            // The field truncates rather than rounds, so typing 4.9 shows 4.
            Assert.Contains("Don't auto-stage past stage (0 = off)  [-]  {4}", h.Screen());
            h.Click("Launch");
            h.Click("LAUNCH");
            h.Run(5);
            // Five seconds after launch the vessel is held at stage 4, and the status still awaits
            // liftoff.
            Assert.Equal(4, StageManager.CurrentStage);
            Assert.Contains("Awaiting liftoff", h.Status());
        }

        // ---- the background jobs ----

        static readonly string Lit = FlightTests.M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;");

        // A crewed pod with an escape tower (its decoupler and motor fire in stage 1) over three
        // engine stages; the first holds more than the climb needs.
        static string Tri()
        {
            // Fuel for the upper stage; the mid and lower tanks get their own larger amounts
            // below.
            string lf = FlightTests.R("LiquidFuel", 180), ox = FlightTests.R("Oxidizer", 220);
            // Every liquid engine also gets a 3° gimbal.
            Func<string, string> eng = more => FlightTests.M("ModuleEngines", more) + FlightTests.M("ModuleGimbal", "gimbalRange = 3;");
            // The launch clamp is written out by hand, hanging from part index 10 with istg 3.
            return "VESSEL {;name = Tri;sit = PRELAUNCH;body = Kerbin;lat = -0.0972;lon = -74.5577;alt = 70;stage = 4;"
                + FlightTests.P("Pod", -1, 0.84, 0, "capacity = 1;crew = Jeb;" + FlightTests.M("ModuleCommand") + FlightTests.M("ModuleReactionWheel", "PitchTorque = 15;YawTorque = 15;RollTorque = 15;") + FlightTests.R("ElectricCharge", 200))
                + FlightTests.P("Parachute", 0, 0.1, 0.7, FlightTests.M("ModuleParachute"))
                + FlightTests.P("Tower Decoupler", 0, 0.05, 1, FlightTests.M("ModuleDecouple"), 1)
                + FlightTests.P("Escape Tower", 2, 0.9, 2.5, "sepratron = True;" + FlightTests.M("ModuleEngines", "maxThrust = 200;isp = 160;throttleLocked = True;PROPELLANT {;name = SolidFuel;ratio = 1;};") + FlightTests.R("SolidFuel", 40), 1)
                + FlightTests.P("Upper Tank", 0, 0.25, -1.9, lf + ox)
                + FlightTests.P("Upper Engine", 4, 0.5, -3, eng("maxThrust = 60;isp = 345;ispASL = 85;"), 1)
                + FlightTests.P("Upper Decoupler", 5, 0.05, -3.6, FlightTests.M("ModuleDecouple"), 1)
                + FlightTests.P("Mid Tank", 6, 0.75, -6.5, FlightTests.R("LiquidFuel", 540) + FlightTests.R("Oxidizer", 660))
                + FlightTests.P("Mid Engine", 7, 1.5, -10, eng("maxThrust = 215;isp = 320;ispASL = 250;"), 2)
                + FlightTests.P("Lower Decoupler", 8, 0.05, -10.6, FlightTests.M("ModuleDecouple"), 2)
                + FlightTests.P("Lower Tank", 9, 2.25, -15, FlightTests.R("LiquidFuel", 2880) + FlightTests.R("Oxidizer", 3520))
                + FlightTests.P("Lower Engine", 10, 3, -20, eng("maxThrust = 1100;isp = 300;ispASL = 270;"), 3)
                + "PART {;name = Clamp;title = Launch Clamp;parent = 10;istg = 3;mass = 0.1;pos = 2,-15,0;" + FlightTests.M("LaunchClamp") + "};};";
        }

        [Fact]
        public void AscentDropsTheBoosterEarlyAndCastsOffTheEscapeTower()
        {
            // The run must settle within 900 s of simulated time for Idle to return true.
            var h = FlightTests.Fly(FlightTests.Game(Tri()));
            var v = FlightGlobals.ActiveVessel;
            h.Click("Launch");
            h.Click("LAUNCH");
            Assert.True(h.Idle(900));
            Assert.Equal(Vessel.Situations.ORBITING, v.situation);
            // Orbit is reached with stage 2 current, after dropping the lower booster and the
            // tower.
            Assert.Equal(2, StageManager.CurrentStage);
            Assert.Equal(new[] { "Mid Engine", "Mid Tank", "Parachute", "Pod", "Upper Decoupler", "Upper Engine", "Upper Tank" }, v.parts.Select(p => p.partInfo.title).OrderBy(t => t));
            var booster = FlightGlobals.Vessels.Find(o => o.parts.Exists(p => p.partInfo.title == "Lower Tank"));
            // Resources are looked up by the hash of the name. Over 100 units of liquid fuel left
            // in the dropped tank shows the booster went before it ran dry.
            Assert.True(booster.parts.Find(p => p.partInfo.title == "Lower Tank").Resources.Get("LiquidFuel".GetHashCode()).amount > 100);
            var tower = FlightGlobals.Vessels.Find(o => o.parts.Exists(p => p.partInfo.title == "Escape Tower"));
            // The tower drifts away as its own vessel with its motor lit, so it was fired off
            // rather than just decoupled.
            Assert.True(tower.FindPartModulesImplementing<ModuleEngines>()[0].EngineIgnited);
        }

        [Fact]
        public void PowerRunningLowIsWrittenInTheMissionLog()
        {
            // The pod draws 0.02 EC/s from only 5 of its 200 EC, so the power warnings come
            // quickly.
            var h = FlightTests.Fly(FlightTests.Game(FlightTests.Ship("Orbiter", "Kerbin", 750000, 0.06, 0,
                FlightTests.P("Pod", -1, 0.84, 0, "capacity = 1;crew = Val;" + FlightTests.M("ModuleCommand", "INPUT_RESOURCE {;name = ElectricCharge;rate = 0.02;};")
                    + FlightTests.M("ModuleReactionWheel", "PitchTorque = 10;YawTorque = 10;RollTorque = 10;") + "RESOURCE {;name = ElectricCharge;amount = 5;maxAmount = 200;};")
                + FlightTests.P("Tank", 0, 0.25, -1.2, FlightTests.Fuel) + FlightTests.P("Engine", 1, 0.5, -2.3, FlightTests.Engine))));
            h.Click("Mun");
            h.Click("GO TO MUN");
            // Polls in 5 s steps, giving up after 60 tries (300 s), until the night warning
            // appears.
            for (int i = 0; i < 60 && !h.Screen().Contains("✗ Power: the night"); i++) h.Run(5);
            Assert.Contains("✗ Power low: ", h.Screen());
            Assert.Contains("✗ Power: the night round Kerbin lasts", h.Screen());
        }

        [Fact]
        public void TheMapMarksWhereTheLanderWillComeDown()
        {
            var h = FlightTests.Fly(FlightTests.Game(FlightTests.Ship("Lander", "Mun", 230000, 0, 0, FlightTests.Pod("crew = Val;")
                + FlightTests.P("Tank", 0, 0.25, -1.2, FlightTests.Fuel) + FlightTests.P("Engine", 1, 0.5, -2.3, Lit))));
            h.Click("Land");
            h.Click("LAND NOW");
            h.ToggleMap();
            // Polls each second, up to 60 s, for the landing marker to show on the map.
            for (int i = 0; i < 60 && !h.Screen().Contains("Landing site ("); i++) h.Run(1);
            // The marker line carries a comma-grouped number after "◎ @". The next line gives the
            // site's slope and sun angle as whole degrees.
            Assert.Matches(@"◎ @[\d,]+\nLanding site \(\d+° slope, sun \d+° up\)", h.Screen());
        }

        [Fact]
        public void SwitchingAwayParksTheMissionAndComingBackCarriesOn()
        {
            var h = FlightTests.Fly(FlightTests.Game(FlightTests.Ship("Orbiter", "Kerbin", 750000, 0.06, 0, FlightTests.Pod("crew = Val;") + FlightTests.P("Tank", 0, 0.25, -1.2, FlightTests.Fuel)
                + FlightTests.P("Engine", 1, 0.5, -2.3, FlightTests.Engine)), FlightTests.Ship("Beta Probe", "Kerbin", 700000, 0, 0, FlightTests.Pod(""))));
            var orbiter = FlightGlobals.ActiveVessel;
            h.Click("Mun");
            h.Click("GO TO MUN");
            h.Run(6);
            h.Switch("Beta Probe");
            // Switching away leaves the core idle and keeps the mission stored under the orbiter's
            // persistentId.
            Assert.Equal("IDLE", Core.Instance.ActiveName);
            Assert.True(MissionStore.Has(orbiter.persistentId));
            h.Switch("Orbiter");
            h.Click("Warp");
            h.Click("STOP");
            h.Run(3);
            // Returning resumes the stored mission, and the Mission tab explains the pause.
            Assert.Equal("MISSION", Core.Instance.ActiveName);
            Assert.Contains("» AutoPilot: carrying on the mission to Mun", h.Screen());
            h.Click("Mission");
            Assert.Contains("Paused: you switched to Beta Probe. It carries on when you come back to Orbiter", h.Screen());
            h.Click("STOP");
            // Stopping the mission deletes its stored copy.
            Assert.False(MissionStore.Has(orbiter.persistentId));
        }

        [Fact]
        public void AnEngineCutOffFromItsTankIsReconnectedForTheBurn()
        {
            // The adapter has crossfeed off, so the engine starts without a fuel path from the
            // tank.
            var h = FlightTests.Fly(FlightTests.Game(FlightTests.Ship("Probe", "Kerbin", 750000, 0.06, 2.9, FlightTests.Pod("crew = Val;") + FlightTests.P("Tank", 0, 0.25, -1.2, FlightTests.Fuel)
                + FlightTests.P("Adapter", 1, 0.1, -2, "crossfeed = False;") + FlightTests.P("Engine", 2, 0.5, -2.6, Lit))));
            h.Click("Maneuver");
            h.Click("Circularize at Ap");
            h.Click("EXECUTE NODE");
            Assert.Contains("» AutoPilot: reconnected an engine to its fuel tanks", h.Screen());
            Assert.True(h.Idle(3000));
            Assert.Contains("Burn complete", h.Status());
            // A circularizing burn that works brings eccentricity below 0.003.
            Assert.True(FlightGlobals.ActiveVessel.orbit.eccentricity < 0.003);
        }
    }
}
