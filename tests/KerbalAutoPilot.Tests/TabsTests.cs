/*
 * Player-level tests for the window's placement, opacity and size, and for the Warp, Info and
 * Cheats tabs. The Warp tab's quick controls, refills and autostrut are covered too, along with
 * the debug report, the game's cheat flags, spin and speed matching, and teleports. Each test
 * starts from the sample rocket via WindowTests.Start, or from ships built as config text with the
 * FlightTests helpers imported statically. It then checks both the game state and the rendered
 * screen text.
 */
using System;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;
using static KerbalAutoPilot.Tests.FlightTests;

namespace KerbalAutoPilot.Tests
{
    // The window's place and look, and the Warp, Info and Cheats tabs, worked as a player would.
    public class TabsTests
    {
        /// <summary>
        /// Builds a RESOURCE node in the same semicolon-separated form the FlightTests helpers use.
        /// </summary>
        static string Res(string name, double amount, double max) { return "RESOURCE {;name = " + name + ";amount = " + amount + ";maxAmount = " + max + ";};"; }
        /// <summary>
        /// An engine that is already ignited, so a burn can begin without staging.
        /// </summary>
        static readonly string LitEngine = M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;");
        /// <summary>
        /// A crewed pod over a tank and an engine. Passing an engine string swaps in a variant, and
        /// null uses LitEngine.
        /// </summary>
        static string Probe(string engine = null) { return Pod("crew = Val;") + P("Tank", 0, 0.25, -1.2, Fuel) + P("Engine", 1, 0.5, -2.3, engine ?? LitEngine); }

        /// <summary>
        /// Steps frames until warp drops back to the 1x index. It is capped at 20000 frames, so a
        /// warp that never ends fails the later asserts instead of hanging.
        /// </summary>
        static void WarpEnds(Host h) { for (int i = 0; i < 20000 && TimeWarp.CurrentRateIndex > 0; i++) h.Frame(); }

        [Fact]
        public void TheWindowDragsOnlyWithinTheScreenAndComesBackWhereItWasLeft()
        {
            var h = WindowTests.Start();
            h.Click("Cheats");
            Assert.Null(h.Drag(-5000, 5000));
            // With a width of 520 px, x = -460 leaves 520 - 460 = 60 px visible.
            var m = System.Text.RegularExpressions.Regex.Match(h.Screen(), @"\(window at -460,(\d+), 520x(\d+) px");   // 60 px stay on screen
            // Dragged far down, the window is pushed up until its bottom edge meets the screen's
            // bottom.
            Assert.Equal(Screen.height, int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value));       // pushed up to fit
            // Reloading the save checks that the window's position and open tab outlive the
            // flight.
            h = Host.Load(KSPUtil.ApplicationRootPath + "s.sfs");           // the next flight
            Assert.Contains("(window at -460,", h.Screen());
            Assert.Contains("GAME CHEATS", h.Screen());
        }

        [Fact]
        public void OpacitySolidOnHoverSizeAndEscapeInTheWindowCard()
        {
            var h = WindowTests.Start();
            h.Click("Settings");
            h.Slide("Opacity", 0.3f);
            // Right after the slide the pointer is over the window, so it shows fully opaque.
            // After 0.5 s it fades to the 30% set.
            Assert.Contains("100% opaque", h.Screen());                      // the pointer is on it
            h.Run(0.5);
            Assert.Contains("30% opaque", h.Screen());
            h.Click("Go solid while the mouse is over it");
            Assert.Contains("30% opaque", h.Screen());
            h.Slide("Size", 1.5f);
            // Size 1.5 scales the 520 px width to 780.
            Assert.Contains("780x", h.Screen());
            h.Click("Change");
            h.Key(KeyCode.Escape);
            // Escape cancels the hotkey capture and leaves the old Alt + P binding.
            Assert.Contains("Show / hide: Alt + P  [Change]", h.Screen());
        }

        [Fact]
        public void WarpStepsAndRatesSwitchBetweenRailsAndPhysics()
        {
            var h = WindowTests.Start();
            h.Click("Warp");
            // From 1x, one step up goes to 5x on rails. Two steps down reach index 0, and 3x uses
            // physics warp.
            h.Click(">>");
            Assert.Contains("Now  5x  (on rails)", h.Screen());
            h.Click("<<");
            h.Click("<<");
            Assert.Equal(0, TimeWarp.CurrentRateIndex);
            h.Click("3x");
            Assert.Contains("Now  3x  (physics)", h.Screen());
            h.Click(">>");
            h.Click(">>");
            // Stepping up from 3x stops at 4x, the top physics rate, rather than jumping to rails.
            Assert.Equal(4, TimeWarp.CurrentRate);                          // the last physics rate
            h.Click("1k");
            // Choosing 1k switches to HIGH (rails) mode at 1000x.
            Assert.Equal(TimeWarp.Modes.HIGH, TimeWarp.WarpMode);
            Assert.Equal(1000, TimeWarp.CurrentRate);
            h.Click("STOP");
            Assert.Contains("Now  1x  (normal)", h.Screen());
        }

        [Fact]
        public void WarpToTheNextBodyStopsJustInsideItButNotTooCloseAWarp()
        {
            // An escaping orbit (eccentricity 1.6) whose patch ends at a Mun encounter. Its end
            // time is where the warp should stop.
            var h = Fly(Game(Ship("Probe", "Kerbin", -1200000, 1.6, -0.5, Probe())));
            var o = FlightGlobals.ActiveVessel.orbit;
            Assert.Equal(Orbit.PatchTransitionType.ENCOUNTER, o.patchEndTransition);
            double end = o.EndUT;
            h.Click("Warp");
            h.Type("Minutes", "0");
            h.Click("Warp ahead 0 min");
            // A zero-minute warp is refused as too close.
            Assert.Contains("that time is too close to warp to", h.Screen());
            Assert.Null(h.Click("Mun"));
            Assert.Contains("Warping to Mun", h.Screen());
            WarpEnds(h);
            // The warp ends no more than 1.5 s after the patch changes to Mun.
            Assert.InRange(Planetarium.UT, end, end + 1.5);
            Assert.Equal("Mun", FlightGlobals.ActiveVessel.mainBody.bodyName);
            Assert.Contains("[leaving Mun", h.Screen());
        }

        [Fact]
        public void CoastAutoWarpFollowsItsSwitchAndUsesPhysicsWarpWhereRailsAreRefused()
        {
            var h = Fly(Game(Ship("Probe", "Kerbin", 750000, 0.06, 0, Probe())));
            h.Click("Warp");
            h.Click("Let the autopilot warp through long coasts");
            h.Click("Maneuver");
            h.Click("Circularize at Ap");
            h.Click("EXECUTE NODE");
            h.Run(5);
            // The first click turned coast warping off, so the burn's coast stays at 1x. The
            // second click turns it back on and rails warp starts.
            Assert.Equal(0, TimeWarp.CurrentRateIndex);
            h.Click("Warp");
            h.Click("Let the autopilot warp through long coasts");
            h.Run(5);
            Assert.Equal(TimeWarp.Modes.HIGH, TimeWarp.WarpMode);
            Assert.True(TimeWarp.CurrentRateIndex > 0);

            h = Fly(Game(Ship("Probe", "Mun", 208000, 0, 0, Probe())));   // 8 km up: too low for rails
            h.Click("Maneuver");
            h.Click("Set");
            h.Click("EXECUTE NODE");
            h.Run(6);
            // At 8 km above the Mun rails warp is refused, so the coast uses physics (LOW) warp.
            Assert.Equal(TimeWarp.Modes.LOW, TimeWarp.WarpMode);
            Assert.True(TimeWarp.CurrentRateIndex > 0);
        }

        [Fact]
        public void ALongBurnInSpaceRunsUnderPhysicsWarp()
        {
            // Thrust cut from 60 to 8 makes the burn long enough for physics warp while the
            // throttle is full.
            var h = Fly(Game(Ship("Probe", "Kerbin", 700000, 0, 0, Probe(LitEngine.Replace("60", "8")))));
            h.Click("Maneuver");
            h.Type("New apoapsis", "1500");
            h.Click("Set");
            h.Click("EXECUTE NODE");
            h.Run(8);
            Assert.Equal(1, FlightInputHandler.state.mainThrottle);
            Assert.Equal(TimeWarp.Modes.LOW, TimeWarp.WarpMode);
            Assert.True(TimeWarp.CurrentRate > 1);
        }

        [Fact]
        public void QuickControlsToggleGroupsSetTheThrottleAndStage()
        {
            var h = WindowTests.Start();
            var v = FlightGlobals.ActiveVessel;
            h.Click("Warp");
            h.Click("Gear");
            h.Click("1");
            h.Click("10");
            h.Click("RCS");
            // RCS is clicked twice, so it ends off. Group 2 is never touched, and clicking "10"
            // sets only Custom10.
            h.Click("RCS");
            Assert.True(v.ActionGroups[KSPActionGroup.Gear] && v.ActionGroups[KSPActionGroup.Custom01] && v.ActionGroups[KSPActionGroup.Custom10]);
            Assert.False(v.ActionGroups[KSPActionGroup.RCS] || v.ActionGroups[KSPActionGroup.Custom02]);
            Assert.Contains("[x] Gear", h.Screen());
            h.Click("50%");
            Assert.Equal(0.5f, FlightInputHandler.state.mainThrottle);
            h.Click("Cut");
            Assert.Equal(0, FlightInputHandler.state.mainThrottle);
            h.Click("STAGE");
            // Staging from the sample rocket's stage 4 makes stage 3 current and lights the Lower
            // Engine.
            Assert.Equal(3, StageManager.CurrentStage);
            Assert.True(v.parts.Find(p => p.partInfo.title == "Lower Engine").FindModuleImplementing<ModuleEngines>().EngineIgnited);
        }

        [Fact]
        public void RefillsTopUpTheirOwnTanksAndSaySo()
        {
            // RCS on mono and on the engines' liquid fuel: only the mono is RCS's to refill.
            var h = Fly(Game(Ship("Probe", "Kerbin", 700000, 0, 0, P("Pod", -1, 0.84, 0, "capacity = 1;crew = Val;" + M("ModuleCommand")
                + Res("ElectricCharge", 100, 300) + Res("MonoPropellant", 10, 60)) + P("Tank", 0, 0.25, -1.2, Res("LiquidFuel", 50, 180) + Res("Oxidizer", 60, 220))
                + P("Engine", 1, 0.5, -2.3, LitEngine) + P("Rcs", 0, 0.05, -0.5, Rcs) + P("Vernier", 0, 0.05, -0.6, M("ModuleRCS", "PROPELLANT {;name = LiquidFuel;};")))));
            // ToDictionary throws on a repeated name, so each resource here lives in one part
            // only.
            var res = FlightGlobals.ActiveVessel.parts.SelectMany(p => p.Resources).ToDictionary(r => r.resourceName);
            h.Click("Warp");
            h.Click("Refill RCS");
            Assert.Contains("» RCS refilled (1 tank)", h.Screen());
            Assert.Equal(60, res["MonoPropellant"].amount);
            // The vernier burns liquid fuel, but Refill RCS tops up only the monopropellant, 10 to
            // 60. Liquid fuel stays at 50.
            Assert.Equal(50, res["LiquidFuel"].amount);
            h.Click("Cheats");
            h.Click("Refill fuel only");
            Assert.Contains("Refilled 2 tanks", h.Screen());
            // Refilling fuel leaves the batteries at 100.
            Assert.Equal(100, res["ElectricCharge"].amount);
            h.Click("Charge batteries");
            Assert.Contains("Refilled 1 tank\n", h.Screen());
            h.Click("Refill everything");
            // With every tank already topped up, the last refill has nothing to do.
            Assert.Contains("Already full", h.Screen());
            Assert.All(res.Values, r => Assert.Equal(r.maxAmount, r.amount));
        }

        [Fact]
        public void AutostrutSkipsTheRootAndTheClampAndOnlyOnce()
        {
            var h = WindowTests.Start();
            var parts = FlightGlobals.ActiveVessel.parts;
            h.Click("Warp");
            h.Click("Stiffen ship (autostrut)");
            // The root (parts[0]) and the launch clamp are left off. A second click finds nothing
            // left to stiffen.
            Assert.Contains("Autostrutted 12 parts", h.Screen());
            Assert.Equal(Part.AutoStrutMode.Off, parts[0].autoStrutMode);
            Assert.Equal(Part.AutoStrutMode.Off, parts.Find(p => p.partInfo.title == "Launch Clamp").autoStrutMode);
            Assert.Equal(Part.AutoStrutMode.Grandparent, parts.Find(p => p.partInfo.title == "Lower Engine").autoStrutMode);
            h.Click("Stiffen ship (autostrut)");
            Assert.Contains("Nothing to stiffen", h.Screen());
        }

        [Fact]
        public void InfoShowsTheOrbitTheStagesAndThePower()
        {
            var h = WindowTests.Start();
            h.Run(3.1);
            h.Click("Info");
            string s = h.Screen();
            // After 3.1 s the stage table shows stage 3's row and the vacuum total.
            Assert.Contains("3  2,017  1,576  1.42  1m 23s", s);
            Assert.Contains("Total (vacuum)  5,408 m/s", s);
            // The power line compares the draw with what the panels give now, and judges whether
            // the batteries last the night.
            Assert.Contains("150 / 150 EC. Using about 0.11 EC/s, panels 0.35 EC/s now", s);
            Assert.Contains("batteries last 22m 43s without sun: NOT ENOUGH.", s);

            // A pod alone on an escaping orbit has no period and no stages with engines.
            h = Fly(Game(Ship("Probe", "Kerbin", -1200000, 1.6, -0.5, Pod("crew = Val;"))));
            h.Click("Info");
            s = h.Screen();
            Assert.Contains("Eccentricity  1.6000", s);
            Assert.Contains("Period  escaping", s);
            Assert.Contains("Encounter  Mun   Pe ", s);
            Assert.Contains("No stages with engines and fuel.", s);
        }

        [Fact]
        public void TheDebugReportKeepsOnlyTheAddOnsLogLinesAlsoAfterARevert()
        {
            var h = WindowTests.Start();
            h.Revert();
            Debug.Log("[KAP] one of ours");
            Debug.Log("another mod's line");
            // Thrown, so it carries a stack trace starting in this test class. The exception made
            // below is never thrown and so has none.
            try { throw new InvalidOperationException("boom"); }
            catch (Exception e) { Debug.LogException(e); }
            Debug.LogException(new Exception("elsewhere"));
            h.Click("Info");
            h.Click("Copy debug report");
            string c = h.Clipboard;
            // Only the [KAP]-tagged line is kept, exactly once, even after the revert.
            Assert.Single(c.Split('\n'), l => l.EndsWith("] [KAP] one of ours"));
            Assert.Contains("] Exception: InvalidOperationException: boom\n      at KerbalAutoPilot.Tests.TabsTests", c);
            Assert.DoesNotContain("another mod", c);
            Assert.DoesNotContain("elsewhere", c);
        }

        [Fact]
        public void CheatsAreTheGamesOwnAndItObeysThem()
        {
            var h = WindowTests.Start();
            h.Click("Cheats");
            h.Click("Infinite fuel (all propellants, RCS too)");
            // The add-on's checkbox sets the game's own cheat flag.
            Assert.True(CheatOptions.InfinitePropellant);
            h.Click("Warp");
            h.Click("Full");
            h.Click("STAGE");
            h.Run(2);
            var fuel = FlightGlobals.ActiveVessel.parts.Find(p => p.partInfo.title == "Lower Fuel Tank").Resources[0];
            // With the cheat on, two seconds at full throttle leave the tank full.
            Assert.Equal(fuel.maxAmount, fuel.amount);
            h.Click("Cheats");
            h.Click("Infinite fuel (all propellants, RCS too)");
            Assert.False(CheatOptions.InfinitePropellant);
            h.Run(1);
            // With the cheat off the same tank drains within a second.
            Assert.True(fuel.amount < fuel.maxAmount);
        }

        static Host TwoShips()
        {
            // The Station is the second ship, so the tests below reach it as
            // FlightGlobals.Vessels[1].
            return Fly(Game(Ship("Chaser", "Kerbin", 700000, 0, 0, Probe()), Ship("Station", "Kerbin", 700000, 0.01, 0.05, Pod(""))));
        }

        [Fact]
        public void StopSpinningAndMatchingTheTargetsSpeed()
        {
            var h = TwoShips();
            var v = FlightGlobals.ActiveVessel;
            h.Click("Cheats");
            // One second of full roll input sets the ship spinning before the stop is tried.
            FlightInputHandler.state.roll = 1;
            h.Run(1);
            FlightInputHandler.state.roll = 0;
            Assert.True(v.angularVelocityD.magnitude > 0.1);
            h.Click("Stop spinning");
            Assert.Contains("Rotation stopped", h.Screen());
            h.Frame();
            // The spin is zero one frame after the click.
            Assert.True(v.angularVelocityD.magnitude < 1e-6);
            h.Click("Match target's speed");
            // Matching speed with no target only prints a prompt.
            Assert.Contains("Set a ship as your target first", h.Screen());
            h.Target("Station");
            h.Click("Match target's speed");
            Assert.Matches(@"Relative speed zeroed \(was \d+\.\d m/s\)", h.Screen());
            h.Frame();
            // One frame after matching, the two ships' orbital velocities differ by less than 0.05
            // m/s.
            Assert.True((v.obt_velocity - FlightGlobals.Vessels[1].obt_velocity).magnitude < 0.05);
        }

        [Fact]
        public void TeleportsPutTheShipInOrbitOrBesideItsTarget()
        {
            var h = TwoShips();
            var v = FlightGlobals.ActiveVessel;
            h.Click("Cheats");
            h.Type("Altitude", "50");
            // 50 km is below the 71 km floor given for Kerbin, and the warning says so.
            Assert.Contains("That's below 71 km, inside the air or the ground.", h.Screen());
            h.Click("PUT ME IN ORBIT AROUND KERBIN");
            Assert.Contains("Teleported to 71.0 km around Kerbin", h.Screen());
            // The teleport raises the altitude to the 71 km floor, and periapsis lands within 100
            // m of it.
            Assert.InRange(v.orbit.PeA, 70900, 71100);
            h.Click("Minmus");
            h.Type("Altitude", "10000000");
            h.Click("PUT ME IN ORBIT AROUND MINMUS");
            Assert.Equal("Minmus", v.mainBody.bodyName);
            // 10,000 km is beyond Minmus's reach, so the apoapsis is set to about 0.95 of its
            // sphere of influence.
            Assert.InRange(v.orbit.ApR, 0.949 * v.mainBody.sphereOfInfluence, 0.951 * v.mainBody.sphereOfInfluence);
            h.Click("Teleport next to my target");
            Assert.Contains("Set a ship as your target first", h.Screen());
            h.Target("Station");
            h.Click("Teleport next to my target");
            Assert.Contains("Moved to 100 m from Station. Great for practising docking.", h.Screen());
            var st = FlightGlobals.Vessels[1];
            // The ship is placed about 100 m (95 to 105) from the target's centre of mass, moving
            // at its speed.
            Assert.InRange((v.CoMD - st.CoMD).magnitude, 95, 105);
            Assert.True((v.obt_velocity - st.obt_velocity).magnitude < 0.05);
        }
    }
}
