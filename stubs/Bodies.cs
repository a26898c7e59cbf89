/*
 * Stand-in for KSP's celestial bodies, orbits, patched conics and maneuver nodes, written for
 * this add-on. It is not the game. (compile surface; behaviour comes with the stand-in issues)
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ITargetable
{
    Vessel GetVessel();
    Transform GetTransform();
}

public partial class CelestialBody : MonoBehaviour, ITargetable
{
    public string bodyName;
    public double Radius, gravParameter, GeeASL, atmosphereDepth, atmospherePressureSeaLevel, rotationPeriod, solarDayLength, sphereOfInfluence;
    public bool atmosphere, ocean, rotates;
    public CelestialBody referenceBody;
    public Orbit orbit;
    public List<CelestialBody> orbitingBodies = new List<CelestialBody>();
    public Vector3d position;
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) { return position; }
    public double GetLatitude(Vector3d pos, bool asRadians = false) { return 0; }
    public double GetLongitude(Vector3d pos, bool asRadians = false) { return 0; }
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false) { return 0; }
    public Vessel GetVessel() { return null; }
    public Transform GetTransform() { return transform; }
}

public partial class Orbit
{
    public enum PatchTransitionType { INITIAL, FINAL, ENCOUNTER, ESCAPE, MANEUVER, IMPACT }
    public double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public double ApA, PeA, ApR, PeR, period, timeToAp, timeToPe, trueAnomaly, radius, orbitalSpeed, StartUT, EndUT;
    public PatchTransitionType patchEndTransition;
    public Orbit nextPatch;
    public bool activePatch;
    public Orbit() { }
    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body) { }
    public Vector3d getRelativePositionAtUT(double ut) { return new Vector3d(); }
    public Vector3d getOrbitalVelocityAtUT(double ut) { return new Vector3d(); }
    public Vector3d getPositionAtUT(double ut) { return new Vector3d(); }
    public Vector3d GetOrbitNormal() { return new Vector3d(); }
    public double getOrbitalSpeedAtDistance(double r) { return 0; }
    public double GetNextTimeOfRadius(double ut, double r) { return double.NaN; }
    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody body, double ut) { }
}

public partial class PatchedConicSolver
{
    public Vessel vessel;
    public List<ManeuverNode> maneuverNodes = new List<ManeuverNode>();
    public int maxTotalPatches = 3;
    public ManeuverNode AddManeuverNode(double ut) { var n = new ManeuverNode { UT = ut, solver = this }; maneuverNodes.Add(n); return n; }
    public void UpdateFlightPlan() { }
}

public partial class ManeuverNode
{
    public double UT;
    public Vector3d DeltaV;
    public Orbit nextPatch;
    internal PatchedConicSolver solver;
    public Vector3d GetBurnVector(Orbit o) { return DeltaV; }
    public void RemoveSelf() { solver.maneuverNodes.Remove(this); }
}

public partial class Planetarium
{
    public static Planetarium fetch = new Planetarium();
    public CelestialBody Sun;
    public static double UT;
    public static double GetUniversalTime() { return UT; }
}

public static partial class ScaledSpace
{
    public static double InverseScaleFactor = 1.0 / 6000;
    public static Vector3d LocalToScaledSpace(Vector3d p) { return p * InverseScaleFactor; }
}
