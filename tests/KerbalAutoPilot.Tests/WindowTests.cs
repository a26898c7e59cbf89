/*
 * Drives the autopilot window through the Host test driver as a player would. Each test builds its
 * own game from the sample save through Start, then uses toolbar presses, keys, clicks, sliders,
 * typing and timed runs. Results are read from the Screen text, the clipboard, files written under
 * KSPUtil.ApplicationRootPath, and game singletons such as Funding, TimeWarp and Core.Instance.
 * Click returns null when a button is pressed, and a message string otherwise.
 */
using System;
using System.IO;
using KerbalAutoPilot;
using UnityEngine;
using Xunit;

namespace KerbalAutoPilot.Tests
{
    // The window's jobs, played through the game host as a player would: toolbar, keys, clicks, typing.
    public class WindowTests
    {
        // The sample save in a fresh game folder of its own (settings and PluginData go beside it).
        internal static Host Start(string extra = "")
        {
            // The sample save text, loaded fresh from the example folder for every test.
            string text = TestGame.Pad();
            // Puts extra just after the save's first '{', so it becomes the first lines inside the
            // outer node; with the default empty extra, only two newlines are added.
            return TestGame.Load(text.Insert(text.IndexOf('{') + 1, "\n" + extra + "\n"));
        }

        [Fact]
        public void ToolbarButtonAndHotkeyShowAndHideTheWindow()
        {
            var h = Start();
            Assert.Contains("KERBAL AUTOPILOT", h.Screen());
            Assert.Contains("(toolbar button lit)", h.Screen());
            h.Toolbar();
            Assert.Contains("(no window open)", h.Screen());
            Assert.Contains("(toolbar button dark)", h.Screen());
            h.Toolbar();
            Assert.Contains("KERBAL AUTOPILOT", h.Screen());
            h.Key(KeyCode.P, true);
            Assert.Contains("(no window open)", h.Screen());
            Assert.Contains("(toolbar button dark)", h.Screen());
            h.Key(KeyCode.P);                                  // no Alt: nothing
            Assert.Contains("(no window open)", h.Screen());
            // Reopens the window so the title bar's close button exists, then checks that closing
            // it that way also darkens the toolbar button.
            h.Key(KeyCode.P, true);
            Assert.Null(h.Click("x"));                          // the title bar's close button
            Assert.Contains("(toolbar button dark)", h.Screen());
        }

        [Fact]
        public void TabsSwitchTheBodyAndMinimizeKeepsTheStatusCard()
        {
            var h = Start();
            Assert.Null(h.Click("Warp"));
            Assert.Contains("[STOP]", h.Screen());
            Assert.Null(h.Click("Info"));
            Assert.Contains("[Copy debug report]", h.Screen());
            Assert.Null(h.Click("-"));
            Assert.DoesNotContain("[Copy debug report]", h.Screen());
            Assert.Contains("ALTITUDE", h.Screen());
            Assert.Null(h.Click("+"));
            Assert.Contains("[Copy debug report]", h.Screen());
            // An unknown label is not pressed; Click returns a message beginning "No button"
            // instead of null.
            Assert.StartsWith("No button", h.Click("No such thing"));
            Assert.True(InputLockManager.lockStack.ContainsKey("KerbalAutoPilot_lock"));   // the pointer was on the window
            // Half a second of running must drop the input lock, as checked below.
            h.Run(0.5);
            Assert.False(InputLockManager.lockStack.ContainsKey("KerbalAutoPilot_lock"));
        }

        [Fact]
        public void TheMapShowsTheLandingTarget()
        {
            var h = Start();
            h.Click("Land");
            h.Click("KSC");
            // Choosing KSC alone does not show the target; it is drawn only once the map view is
            // open.
            Assert.DoesNotContain("Landing target: KSC", h.Screen());
            h.ToggleMap();
            Assert.Contains("Landing target: KSC", h.Screen());
            // This toggle on the Land tab hides the target again while the map stays open.
            h.Click("Show the landing target on the map");
            Assert.DoesNotContain("Landing target: KSC", h.Screen());
        }

        [Fact]
        public void SaveSettingsWritesTheFileAndANewHotkeyWorks()
        {
            var h = Start();
            h.Click("Settings");
            h.Click("Change");
            // The hotkey button waits for the next key press, which becomes the new hotkey.
            Assert.Contains("[Press a key...]", h.Screen());
            h.Key(KeyCode.K);
            Assert.Contains("Show / hide: Alt + K", h.Screen());
            h.Slide("Opacity", 0.5f);
            h.Type("Delay between stages", "2.5");
            Assert.Null(h.Click("Save settings"));
            Assert.Contains("Saved.", h.Screen());
            // Saving writes the settings under a KAP node, with values stored as plain strings.
            var cfg = ConfigNode.Load(KSPUtil.ApplicationRootPath + "GameData/KerbalAutoPilot/PluginData/settings.cfg").GetNode("KAP");
            Assert.Equal("K", cfg.GetValue("hotkey"));
            Assert.Equal("0.5", cfg.GetValue("opacity"));
            Assert.Equal("2.5", cfg.GetValue("stageDelay"));
            Assert.Equal("10", cfg.GetValue("tab"));
            // Alt with the new key now closes the window, so the saved hotkey is live without a
            // reload.
            h.Key(KeyCode.K, true);
            Assert.Contains("(no window open)", h.Screen());
        }

        [Fact]
        public void DebugReportGoesToTheClipboardAndAFile()
        {
            var h = Start();
            h.Click("Info");
            h.Click("Copy debug report");
            Assert.StartsWith("=== Kerbal AutoPilot debug report ===", h.Clipboard);
            Assert.Contains("KerbalAutoPilot", h.Clipboard);                  // mods loaded
            // Exactly one report file is expected, which relies on this test's own fresh folder.
            Assert.Single(Directory.GetFiles(KSPUtil.ApplicationRootPath + "GameData/KerbalAutoPilot/PluginData", "debug-report-*.txt"));
            Assert.Contains("Copied to the clipboard and GameData/KerbalAutoPilot/PluginData/debug-report-", h.Screen());
        }

        [Fact]
        public void CareerGrantsRaiseTheBalances()
        {
            // The extra lines start the career balances at 5,000 funds, 12 science and 3
            // reputation.
            var h = Start("funds = 5000\nscience = 12\nreputation = 3");
            h.Click("Cheats");
            Assert.Contains("Funds (have 5,000)", h.Screen());
            h.Click("Add");
            // The second argument picks the second button labelled Add.
            h.Click("Add", 2);
            h.Click("Add", 3);
            // Each Add raises a different balance: funds by 100,000 (5,000 to 105,000), science by
            // 100 (12 to 112) and reputation by 10 (3 to 13).
            Assert.Equal(105000, Funding.Instance.Funds);
            Assert.Equal(112, ResearchAndDevelopment.Instance.Science);
            Assert.Equal(13, Reputation.CurrentRep);
        }

        [Fact]
        public void QuicksaveHoldsTheRunningMissionAndReloadingResumesIt()
        {
            var h = Start();
            h.Click("Mun");
            Assert.Null(h.Click("GO TO MUN"));
            h.Run(5);
            h.Click("Warp");
            Assert.Null(h.Click("Quicksave"));
            // The quicksave is written beside the save, and the running mission is stored in the
            // KapScenario SCENARIO node.
            var game = ConfigNode.Load(KSPUtil.ApplicationRootPath + "quicksave.sfs").GetNode("GAME");
            var scen = Array.Find(game.GetNodes("SCENARIO"), n => n.GetValue("name") == "KapScenario");
            Assert.Equal("Mun", scen.GetNode("MISSION").GetValue("dest"));
            h.Run(5);
            var back = Host.Load(KSPUtil.ApplicationRootPath + "quicksave.sfs");
            // A freshly loaded quicksave is not busy yet; the mission only resumes after some
            // running.
            Assert.False(back.Busy);
            back.Run(3);
            Assert.Equal("MISSION", Core.Instance.ActiveName);
            Assert.Contains("carrying on the mission to Mun", back.Screen());
        }

        [Fact]
        public void WarpAheadStopsAtItsTimeAndRevertGoesBackToLaunch()
        {
            var h = Start();
            double t0 = Planetarium.UT;
            var core = Core.Instance;
            h.Click("Warp");
            // A greyed-out button is not pressed; Click returns a message starting with its quoted
            // label.
            Assert.StartsWith("\"Apoapsis", h.Click("Apoapsis"));         // greyed out on the pad
            h.Click("Warp ahead 10 min");
            Assert.True(TimeWarp.CurrentRateIndex > 0);
            // Steps at most 3,000 frames while warp is still on; warp must drop back to rate 0 at
            // 600 s, within 0.1 s.
            for (int i = 0; i < 3000 && TimeWarp.CurrentRateIndex > 0; i++) h.Frame();
            Assert.InRange(Planetarium.UT - t0, 600, 600.1);
            h.Click("Revert to launch");
            // Revert needs a second confirming click.
            h.Click("Sure? Click again");
            Assert.InRange(Planetarium.UT - t0, 0, 0.1);
            // Reverting builds a new Core, so a reference held from before is stale.
            Assert.NotSame(core, Core.Instance);
            Assert.Contains("KERBAL AUTOPILOT", h.Screen());
        }
    }
}
