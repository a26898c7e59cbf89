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
        static string GameFolder()
        {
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
            s.Save();
            Assert.True(File.Exists(dir + "GameData/KerbalAutoPilot/PluginData/settings.cfg"));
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
            Assert.Equal("{\"name\":\"a \\\"b\\\"\\n\",\"ok\":true,\"n\":3,\"x\":1.5}", j);
            var f = RemoteServer.ParseForm("a=go+up&x%3Dy=1&flag&a=again");
            Assert.Equal("again", f["a"]);
            Assert.Equal("1", f["x=y"]);
            Assert.Equal("", f["flag"]);
        }

        static string Cfg(string file) { return File.ReadAllText(KSPUtil.ApplicationRootPath + "GameData/KerbalAutoPilot/PluginData/" + file); }

        // The sample rocket and a probe in orbit to switch to.
        static Host PadAndProbe()
        {
            string pad = TestGame.Pad();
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
            Assert.Contains("stageDelay = 1\n", Cfg("settings.cfg"));            // the normal settings go to disk
            Assert.Contains("stageDelay = 3\n", Cfg("profiles.cfg"));
            Assert.Contains("{3.0}", h.Screen());
            h.Switch("Beta Probe");
            Assert.Contains("{1.0}", h.Screen());
            Assert.Contains("[Remember these settings for Beta]", h.Screen());
            h.Switch("Kerbal Two");
            Assert.Contains("» AutoPilot: using the saved settings for Kerbal Two", h.Screen());
            Assert.Contains("{3.0}", h.Screen());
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
            Assert.DoesNotContain("PROFILE", Cfg("profiles.cfg"));
        }

        [Fact]
        public void SettingsOutliveTheFlightAndResetPutsTheTuningBack()
        {
            var h = WindowTests.Start();
            h.Click("Settings");
            h.Type("Delay between stages", "2.5");
            h.Slide("Opacity", 0.5f);
            h.Revert();
            Assert.Contains("{2.5}", h.Screen());
            Assert.Contains("Opacity  <0.5>", h.Screen());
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
            h.Type("Don't auto-stage past stage", "3.9");
            Assert.Contains("Don't auto-stage past stage (0 = off)  [-]  {3}", h.Screen());
            h.Click("Launch");
            h.Click("LAUNCH");
            h.Run(5);
            Assert.Equal(3, StageManager.CurrentStage);
            Assert.Contains("Awaiting liftoff", h.Status());
        }
    }
}
