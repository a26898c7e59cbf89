/*
 * Checks maneuver planning and orbit math on Kepler orbits built directly, with no flight running.
 * Each test puts a vessel in a chosen orbit round a named body, asks Planner or OrbitMath for a
 * node or burn, and checks the orbit patch that follows it. Ship rebuilds the solar system and
 * sets the clock to 100000 before every orbit, so all tests start from the same bodies and time.
 * Covered are apsis changes, plane flattening, transfers to Mun and Duna, a long intercept
 * correction and capture from a hyperbola.
 */
using System;
using KerbalAutoPilot;
using UnityEngine;
using Xunit;

namespace KerbalAutoPilot.Tests
{
    /// <summary>Maneuver-tab planning through Planner, and the rendezvous intercept, on ships built in the stand-in's Kepler orbits.</summary>
    public class OrbitTests
    {
        /// <summary>
        /// Find gives null when no body has that name.
        /// </summary>
        static CelestialBody Body(string name) { return FlightGlobals.Bodies.Find(b => b.bodyName == name); }

        static Vessel Ship(string body, double peAlt, double apAlt, double inc = 0)
        {
            SolarSystem.Build();
            Planetarium.UT = 100000;
            CelestialBody b = Body(body);
            // The semi-major axis comes from the two altitudes plus the radius. For Kerbin, 600 km
            // in radius, at 100 by 300 km: a = 200000 + 600000 = 800000 m, and e = (300000 −
            // 100000) / 2 / 800000 = 0.125.
            double a = (peAlt + apAlt) / 2 + b.Radius;
            // Orbit takes inclination, eccentricity and semi-major axis first, then three zero
            // angles, with the epoch at the current UT.
            var v = new Vessel { mainBody = b, orbit = new Orbit(inc, (apAlt - peAlt) / 2 / a, a, 0, 0, 0, Planetarium.UT, b) };
            v.patchedConicSolver.UpdateFlightPlan();
            return v;
        }

        [Fact]
        public void ApsisJobsGiveTheAskedApsides()
        {
            Vessel v = Ship("Kerbin", 100000, 300000);
            ManeuverNode n = Planner.CircularizeAtAp(v);
            Assert.Equal(U.Now + v.orbit.timeToAp, n.UT, 3);
            // DeltaV.z is the prograde part: raising Pe to 300 km at apoapsis takes over 100 m/s,
            // and both apsides must then land within 100 m.
            Assert.True(n.DeltaV.z > 100);
            Assert.Equal(300000, n.nextPatch.PeA, 100.0);
            Assert.Equal(300000, n.nextPatch.ApA, 100.0);

            Planner.ClearNodes(v);
            Assert.Empty(v.patchedConicSolver.maneuverNodes);
            n = Planner.ChangePeAtAp(v, 200000);
            Assert.Equal(200000, n.nextPatch.PeA, 100.0);
            Assert.Equal(300000, n.nextPatch.ApA, 100.0);

            Planner.ClearNodes(v);
            n = Planner.ChangeApAtPe(v, 500000);
            Assert.Equal(100000, n.nextPatch.PeA, 100.0);
            Assert.Equal(500000, n.nextPatch.ApA, 100.0);
            // A second, later node builds on the orbit the first one leaves.
            double tAp = n.UT + n.nextPatch.period / 2;
            Vector3d r = OrbitMath.Pos(n.nextPatch, tAp), vAp = OrbitMath.Vel(n.nextPatch, tAp);
            // The circular velocity there is the velocity's part across the radius, rescaled to
            // sqrt(mu / r). The burn is that minus the current velocity.
            Vector3d circ = Vector3d.Exclude(r.normalized, vAp).normalized * Math.Sqrt(v.mainBody.gravParameter / r.magnitude);
            ManeuverNode n2 = OrbitMath.NodeFromVector(v, tAp, circ - vAp);
            Assert.Equal(500000, n2.nextPatch.PeA, 500.0);
            Assert.Equal(500000, n2.nextPatch.ApA, 500.0);

            // Between the apsides the ship climbs, so the radial axis must be refined too.
            Planner.ClearNodes(v);
            n = Planner.CircularizeAt(v, U.Now + 600);
            Assert.True(n.nextPatch.eccentricity < 0.002, "e " + n.nextPatch.eccentricity);
            // DeltaV.x is the radial part, and it must be sizeable here.
            Assert.True(Math.Abs(n.DeltaV.x) > 5, "radial " + n.DeltaV.x);
        }

        [Fact]
        public void FlattenBurnsOntoTheEquator()
        {
            Vessel v = Ship("Kerbin", 100000, 100000, 10);
            double dv;
            ManeuverNode n = Planner.FlattenOrbit(v, out dv);
            Assert.True(n.nextPatch.inclination < 0.3, "inc " + n.nextPatch.inclination);
            // A plane change on a circular orbit costs 2·v·sin(Δi / 2). At about 2246 m/s: 2 ·
            // 2246 · sin 5° ≈ 391 m/s, within 10 m/s.
            Assert.Equal(2 * 2246 * Math.Sin(5 * Math.PI / 180), dv, 10.0);
            // Precision 0 compares after rounding to whole m/s.
            Assert.Equal(dv, n.GetBurnVector(v.orbit).magnitude, 0);
        }

        [Fact]
        public void TransferFromLowKerbinOrbitFindsTheMun()
        {
            Vessel v = Ship("Kerbin", 100000, 100000);
            CelestialBody mun = Body("Mun");
            string msg;
            // The patch after the burn must end in an encounter, and the arrival is a hyperbola at
            // Mun with Pe within 2 km of the 30 km asked, for 840 to 950 m/s.
            ManeuverNode n = Planner.PlanTransfer(v, mun, 30000, out msg);
            Assert.StartsWith("Encounter", msg);
            Assert.Equal(Orbit.PatchTransitionType.ENCOUNTER, n.nextPatch.patchEndTransition);
            Orbit arrival = n.nextPatch.nextPatch;
            Assert.Same(mun, arrival.referenceBody);
            Assert.True(arrival.eccentricity > 1);
            Assert.Equal(30000, arrival.PeA, 2000.0);
            Assert.InRange(n.DeltaV.magnitude, 840, 950);
        }

        [Fact]
        public void TransferToDunaLeavesKerbinThenMeetsDuna()
        {
            Vessel v = Ship("Kerbin", 100000, 100000);
            string msg;
            ManeuverNode n = Planner.PlanTransfer(v, Body("Duna"), 60000, out msg);
            Assert.StartsWith("Encounter", msg);
            // For Duna the first patch escapes Kerbin into the Sun's patch, so the encounter lies
            // further down the chain.
            Assert.Equal(Orbit.PatchTransitionType.ESCAPE, n.nextPatch.patchEndTransition);
            Assert.Same(Body("Sun"), n.nextPatch.nextPatch.referenceBody);
            Assert.True(double.IsNaN(Planner.NextWindow(Body("Kerbin"), Body("Sun"))));   // the star has no orbit to wait for
        }

        [Fact]
        public void ALongCourseCorrectionIsASmallBurnThatMeetsTheTarget()
        {
            // Rendezvous corrections aim most of an orbit ahead: 1800 s of a 2050 s orbit here.
            Vessel v = Ship("Kerbin", 119000, 121000);
            // The station circles at a 720 km semi-major axis, the ship's 120 km height, with 0.02
            // rad of mean anomaly at epoch.
            var station = new Orbit(0, 0, 720000, 0, 0, 0.02, U.Now, v.mainBody);
            Vector3d dv = OrbitMath.InterceptDv(v.orbit, U.Now, station, 1800);
            Assert.True(dv.magnitude < 20, "dv " + dv.magnitude);
            // The ship's orbit after the burn, run on 1800 s, must pass within 1 m of the station.
            Assert.True((OrbitMath.Pos(OrbitMath.After(v.orbit, U.Now, dv), U.Now + 1800) - OrbitMath.Pos(station, U.Now + 1800)).magnitude < 1);
        }

        [Fact]
        public void HyperbolicArrivalCapturesAtPeriapsis()
        {
            Vessel v = Ship("Mun", 30000, 30000);
            CelestialBody mun = v.mainBody;
            // e 1.5, Pe 30 km, 2 rad of mean anomaly before periapsis
            v.orbit = new Orbit(0, 1.5, -460000, 0, 0, -2, U.Now, mun);
            v.patchedConicSolver.UpdateFlightPlan();
            Assert.Equal(30000, v.orbit.PeA, 3);
            // ApA is negative on a hyperbola, and the patch ends by escaping into Kerbin's sphere.
            Assert.True(v.orbit.ApA < 0);
            Assert.Equal(Orbit.PatchTransitionType.ESCAPE, v.orbit.patchEndTransition);
            Assert.Same(Body("Kerbin"), v.orbit.nextPatch.referenceBody);
            double tPe = v.orbit.timeToPe;
            ManeuverNode n = Planner.CircularizeAtPe(v);
            Assert.Equal(U.Now + tPe, n.UT, 3);
            // A retrograde burn of over 200 m/s at periapsis leaves a near-circular orbit with no
            // further patch change.
            Assert.True(n.DeltaV.z < -200);
            Assert.True(n.nextPatch.eccentricity < 0.001);
            Assert.Equal(Orbit.PatchTransitionType.FINAL, n.nextPatch.patchEndTransition);

            // Past periapsis timeToPe turns negative and the burn goes 15 s out.
            Planner.ClearNodes(v);
            v.orbit = new Orbit(0, 1.5, -460000, 0, 0, 0.5, U.Now, mun);
            Assert.True(v.orbit.timeToPe < 0);
            Assert.Equal(U.Now + 15, Planner.CircularizeAtPe(v).UT, 6);
        }
    }
}
