/*
 * Drives the Docking tab against ships set a short way along the same orbit or waiting on the
 * launch pad, and checks targeting, docking, rendezvous and launch windows. Ships come from the
 * FlightTests text helpers, plus PortAt for ports turned or sized on purpose; Pad splices a ship
 * into the example pad save. Each test picks targets and options through the Host and lets the
 * docker or rendezvous job run. It then checks the job status, which ports otherNode joins, and
 * the distances and orbits. A mean anomaly of d / 700000 at SMA 700000 puts a ship d metres ahead
 * along the arc.
 */
using System;
using System.Linq;
using Xunit;
using static KerbalAutoPilot.Tests.FlightTests;

namespace KerbalAutoPilot.Tests
{
    // The Docking tab: picking ports, docking, rendezvous and launch to rendezvous, from the window.
    public class DockingTests
    {
        // A docking port turned by rot (x,y,z,w), of node type size.
        static string PortAt(string title, string pos, string rot, string size = "size1")
        {
            // Unlike P, the position and rotation are given whole, the parent is always the root
            // pod and no istg is written. nodeType decides which ports this one fits.
            return "PART {;name = " + title + ";title = " + title + ";parent = 0;mass = 0.05;pos = " + pos + ";rot = " + rot + ";" + M("ModuleDockingNode", "nodeType = " + size + ";") + "};";
        }
        /// <summary>
        /// Crewed pod, RCS and, unless other ports are passed, one front port at y 0.9.
        /// </summary>
        static string Chaser(string ports = null) { return Pod("crew = Val;") + (ports ?? P("Port", 0, 0.05, 0.9, Port)) + P("Rcs", 0, 0.05, -0.5, Rcs); }
        static string Rocket()
        {
            return Chaser() + P("Tank", 0, 0.25, -1.2, Fuel) + P("Engine", 3, 0.5, -2.3, M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;"));
        }
        /// <summary>
        /// Null when the vessel has no port with that title.
        /// </summary>
        static ModuleDockingNode PortOf(Vessel v, string title) { return v.FindPartModulesImplementing<ModuleDockingNode>().Find(n => n.part.partInfo.title == title); }
        /// <summary>
        /// Null once the named vessel is gone, as after docking merges it.
        /// </summary>
        static Vessel Named(string name) { return FlightGlobals.Vessels.Find(v => v.vesselName == name); }

        // The example's pad with a station in orbit (or anything else) added.
        static Host Pad(string ship)
        {
            string pad = TestGame.Pad();
            // The ship text goes just before the last tab-indented SCENARIO block, so it joins the
            // pad game's vessels. The pad save must contain one: LastIndexOf returns -1 otherwise
            // and Substring throws.
            int i = pad.LastIndexOf("\tSCENARIO", StringComparison.Ordinal);
            return TestGame.Load(pad.Substring(0, i) + ship.Replace(";", "\n") + pad.Substring(i));
        }

        /// <summary>
        /// The station is 100 m ahead. Its aft port, half turned about z, faces the chaser and its
        /// nose port faces away; the chaser's side port is turned a quarter turn about z.
        /// </summary>
        [Fact]
        public void PickingTheShipTheirPortAndOurPortDocksThoseTwoGoingRoundToTheFarSide()
        {
            // The station ahead shows us its aft port; its nose port faces away.
            var h = Fly(Game(Ship("Chaser", "Kerbin", 700000, 0, 0, Chaser(P("Front Port", 0, 0.05, 0.9, Port) + PortAt("Side Port", "0.7,0,0", "0,0,-0.7071068,0.7071068"))),
                Ship("Station", "Kerbin", 700000, 0, 100 / 700000.0, Pod("") + P("Nose Port", 0, 0.05, 0.9, Port) + PortAt("Aft Port", "0,-0.9,0", "0,0,1,0"))));
            var chaser = FlightGlobals.ActiveVessel;
            Assert.Null(h.Click("Docking"));
            Assert.Contains("No target.", h.Screen());
            Assert.Null(h.Click("Station"));
            // Picking the ship targets its port that faces us.
            Assert.Same(PortOf(Named("Station"), "Aft Port"), chaser.targetObject);
            Assert.Contains("Port: Aft Port on Station", h.Screen());
            // Numbered rows choose their port and ours: row 1 retargets the nose port, and row 2
            // makes the side port the part we control from.
            Assert.Null(h.Click("1: Nose Port"));
            Assert.Same(PortOf(Named("Station"), "Nose Port"), chaser.targetObject);
            Assert.Null(h.Click("2: Side Port"));
            Assert.Equal("Side Port", chaser.GetReferenceTransformPart().partInfo.title);
            Assert.Contains("[x] 2: Side Port", h.Screen());
            var nose = PortOf(Named("Station"), "Nose Port");
            Assert.Null(h.Click("DOCK"));
            var seen = new System.Collections.Generic.HashSet<string>();
            // Collects each docker status while the job runs, up to frame time 600, so a passing
            // step can be checked afterwards.
            while (h.Busy && h.FrameTime < 600) { h.Run(1); seen.Add(Core.Instance.docker.status); }
            // The nose port faces away, so the docker must circle to the far side first.
            Assert.Contains("Going around to the docking side", seen);
            Assert.Contains("Docked!", h.Status());
            Assert.Same(nose, PortOf(chaser, "Side Port").otherNode);
        }

        [Fact]
        public void ApproachSettingsCapTheClosingSpeedAndMatchTheRollWithTheOffset()
        {
            // The station's aft port is rolled 50° against our front port.
            var h = Fly(Game(Ship("Chaser", "Kerbin", 700000, 0, 0, Chaser()),
                Ship("Station", "Kerbin", 700000, 0, 60 / 700000.0, Pod("") + PortAt("Aft Port", "0,-0.9,0", "-0.42262,0,0.90631,0"))));
            Assert.Null(h.Target("Station"));
            Assert.Null(h.Click("Docking"));
            // The cap is 0.5 m/s, with roll matching at a 90° offset; the station is 60 m ahead.
            Assert.Null(h.Type("Max approach speed", "0.5"));
            Assert.Null(h.Click("Match roll"));
            Assert.Null(h.Type("Roll offset", "90"));
            Assert.Null(h.Click("DOCK"));
            double fastest = 0;
            // The highest relative speed seen must stay within 0.3 to 0.55, close to the 0.5 cap.
            while (h.Busy && h.FrameTime < 600) { h.Run(1); fastest = Math.Max(fastest, Core.Instance.docker.relSpeed); }
            Assert.Contains("Docked!", h.Status());
            Assert.InRange(fastest, 0.3, 0.55);
            var ours = PortOf(FlightGlobals.ActiveVessel, "Port");
            // ax is our port's axis. top is our part's -forward and up is the other port's up,
            // each with its component along ax removed so both lie in the docking plane.
            Vector3d ax = ours.nodeTransform.forward, top = Vector3d.Exclude(ax, -(Vector3d)ours.part.transform.forward), up = Vector3d.Exclude(ax, ours.otherNode.nodeTransform.up);
            // This is the signed angle from up to top about ax, in degrees: atan2 of the cross
            // product along ax over the dot product. A roll offset of 90 must leave it between -92
            // and -88.
            Assert.InRange(Math.Atan2(Vector3d.Dot(Vector3d.Cross(up, top), ax), Vector3d.Dot(up, top)) * 180 / Math.PI, -92, -88);
        }

        [Fact]
        public void RendezvousFromFiveKmStopsAtTheSetDistanceWhereTheShipComesIntoLoadingRange()
        {
            var h = Fly(Game(Ship("Chaser", "Kerbin", 700000, 0, 0, Rocket()), Ship("Station", "Kerbin", 700000, 0, 5000 / 700000.0, Pod("") + P("Port", 0, 0.05, 0.9, Port))));
            Assert.Null(h.Target("Station"));
            Assert.Null(h.Click("Docking"));
            // At 5 km the station is outside the list of nearby ships with free ports.
            Assert.Contains("No ships with free docking ports within loading range", h.Screen());
            // With a stop distance of 300 m, the rendezvous must end 280 to 320 m off at under 0.3
            // m/s, and the station then shows ticked in the list.
            Assert.Null(h.Type("Stop this far away", "300"));
            Assert.Null(h.Click("RENDEZVOUS WITH STATION"));
            Assert.True(h.Idle(3000));
            Assert.Matches(@"Rendezvous: 3\d\d m from Station, 0\.[0-2]\d m/s", h.Status());
            Assert.InRange((FlightGlobals.ActiveVessel.CoMD - Named("Station").CoMD).magnitude, 280, 320);
            Assert.Contains("[x] Station   3", h.Screen());

            // Inside the stop distance with no RCS, the speed is matched with a burn.
            h = Fly(Game(Ship("Chaser", "Kerbin", 701000, 0, 0, Pod("crew = Val;") + P("Tank", 0, 0.25, -1.2, Fuel) + P("Engine", 1, 0.5, -2.3, M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;"))),
                Ship("Station", "Kerbin", 700000, 0, 300 / 700000.0, Pod("") + P("Port", 0, 0.05, 0.9, Port))));
            Assert.Null(h.Target("Station"));
            Assert.Null(h.Click("Docking"));
            // The chaser is 1 km higher and the station 300 m ahead, so they start about √(1000² +
            // 300²) ≈ 1044 m apart, inside 2000. With no RCS part the status must still read 1xxx
            // m.
            Assert.Null(h.Type("Stop this far away", "2000"));
            Assert.Null(h.Click("RENDEZVOUS WITH STATION"));
            Assert.True(h.Idle(600));
            Assert.Matches(@"Rendezvous: 1\d\d\d m from Station, 0\.[0-2]\d m/s", h.Status());
        }

        [Fact]
        public void RendezvousFromALowerTiltedOrbitMatchesPlanesThenInterceptsAndBrakes()
        {
            // The chaser sits at SMA 700000 tilted 0.5°, and the station at SMA 780000, 2.5 rad
            // ahead in mean anomaly.
            var h = Fly(Game(Ship("Chaser", "Kerbin", 700000, 0, 0, Rocket()).Replace("ECC = 0;", "ECC = 0;INC = 0.5;"),
                Ship("Station", "Kerbin", 780000, 0, 2.5, Pod("") + P("Port", 0, 0.05, 0.9, Port))));
            Assert.Null(h.Target("Station"));
            Assert.Null(h.Click("Docking"));
            Assert.Contains("Plane difference  0.50°", h.Screen());
            Assert.Null(h.Click("RENDEZVOUS WITH STATION"));
            h.Frame();
            // After one frame the job is matching planes and quotes the 0.50° gap.
            Assert.Contains("Matching planes (0.50° off", Core.Instance.rdv.status);
            Assert.True(h.Idle(3000));
            Assert.Contains("Rendezvous: ", h.Status());
            Assert.InRange((FlightGlobals.ActiveVessel.CoMD - Named("Station").CoMD).magnitude, 90, 110);
            // The chaser's orbit has been raised: it ends 90 to 110 m from the station, with
            // periapsis in 170 to 190 km.
            Assert.InRange(FlightGlobals.ActiveVessel.orbit.PeA, 170000, 190000);
        }

        [Fact]
        public void LaunchToRendezvousWaitsForTheWindowFliesUpAndDocks()
        {
            // The station is inclined 6°, one radian ahead; the active vessel is the pad rocket.
            var h = Pad(Ship("Station", "Kerbin", 700000, 0, 1.0, Pod("") + PortAt("Aft Port", "0,-0.9,0", "0,0,1,0") + P("Nose Port", 0, 0.05, 0.9, Port)).Replace("ECC = 0;", "ECC = 0;INC = 6;"));
            var pod = FlightGlobals.ActiveVessel.rootPart;
            Assert.Null(h.Target("Station"));
            Assert.Null(h.Click("Docking"));
            // The tab offers the next window about 4h 1x m away at a heading of 96.x°, and docking
            // on arrival is ticked by default.
            Assert.Matches(@"Next launch window in 4h 1\dm \d+s, heading 96\.\d°", h.Screen());
            Assert.Contains("[x] Dock when we get there", h.Screen());
            Assert.Null(h.Click("LAUNCH TO RENDEZVOUS WITH STATION"));
            Assert.True(h.Idle(3000));
            Assert.Contains("Docked with Station", h.Status());
            // A docked pair sets otherNode on both its nodes, so one docking counts 2. The ship
            // must also end in the station's 6° plane.
            Assert.Equal(2, pod.vessel.FindPartModulesImplementing<ModuleDockingNode>().Count(n => n.otherNode != null));
            Assert.InRange(pod.vessel.orbit.inclination, 5.9, 6.1);
        }

        [Fact]
        public void DockingAndRendezvousSayWhyTheyCannotStart()
        {
            // Hulk has only a pod, Big has a size2 port our plain port doesn't fit, and Munar
            // orbits the Mun.
            var h = Fly(Game(Ship("Chaser", "Kerbin", 700000, 0, 0, Chaser()), Ship("Hulk", "Kerbin", 700000, 0, 50 / 700000.0, Pod("")),
                Ship("Big", "Kerbin", 700000, 0, -80 / 700000.0, Pod("") + PortAt("Big Port", "0,-0.9,0", "0,0,1,0", "size2")),
                Ship("Munar", "Mun", 250000, 0, 0, Pod(""))));
            Assert.Null(h.Click("Docking"));
            // With no target the button starts no job and writes no idle-task status.
            Assert.Null(h.Click("PICK A TARGET FIRST"));
            Assert.False(h.Busy);
            Assert.DoesNotContain("task IDLE:", h.Status());
            Assert.Null(h.Target("Hulk"));
            Assert.Null(h.Click("DOCK"));
            Assert.Contains("Hulk has no free docking port.", h.Status());
            Assert.Null(h.Target("Big"));
            Assert.Null(h.Click("DOCK"));
            Assert.Contains("No free docking port on this ship that fits Big Port.", h.Status());
            Assert.Null(h.Target("Mun"));                                       // a body is no docking target
            Assert.Contains("No target. Pick a ship below", h.Screen());
            Assert.Null(h.Click("DOCK"));
            Assert.Contains("Target a docking port or a ship first", h.Status());
            Assert.Null(h.Target("Munar"));
            // The tab flags a target around another body before any button is pressed, and
            // clicking says why it cannot start.
            Assert.Contains("Around Mun. Get there first.", h.Screen());
            Assert.Null(h.Click("RENDEZVOUS WITH MUNAR"));
            h.Run(1);
            Assert.Contains("Munar is around Mun. Get there first.", h.Status());
        }

        [Fact]
        public void LaunchWindowsGoEastForAPlaneThePadNeverCrossesAndThereIsNoneToALandedShip()
        {
            // A station with no inclination gives heading 90.0° with the plane fixed in orbit.
            var h = Pad(Ship("Station", "Kerbin", 700000, 0, 1.0, Pod("") + P("Port", 0, 0.05, 0.9, Port)));
            Assert.Null(h.Target("Station"));
            Assert.Null(h.Click("Docking"));
            Assert.Matches(@"Next launch window in [^,]+, heading 90\.0° \(plane fixed in orbit\)", h.Screen());
            // A rover landed on Kerbin has no launch window, and the launch button says so.
            h = Pad("VESSEL {;name = Rover;sit = LANDED;body = Kerbin;lat = 0.5;lon = -74;alt = 0;" + Pod("") + "};");
            Assert.Null(h.Target("Rover"));
            Assert.Null(h.Click("Docking"));
            Assert.Contains("No window found", h.Screen());
            Assert.Null(h.Click("LAUNCH TO RENDEZVOUS WITH ROVER"));
            Assert.Contains("Couldn't find a launch window to Rover", h.Status());
        }
    }
}
