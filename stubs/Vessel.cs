/*
 * Stand-in for KSP's vessel, its controls, action groups, autopilot and delta-v readout, written
 * for this add-on. It is not the game. (compile surface)
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void FlightInputCallback(FlightCtrlState st);

public partial class FlightCtrlState
{
    public float pitch, yaw, roll, pitchTrim, yawTrim, rollTrim, X, Y, Z, mainThrottle;
}

public static partial class FlightInputHandler
{
    public static FlightCtrlState state = new FlightCtrlState();
}

public enum KSPActionGroup
{
    None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64,
    Custom01 = 128, Custom02 = 256, Custom03 = 512, Custom04 = 1024, Custom05 = 2048,
    Custom06 = 4096, Custom07 = 8192, Custom08 = 16384, Custom09 = 32768, Custom10 = 65536
}

public partial class ActionGroupList
{
    internal int groups;
    public bool this[KSPActionGroup g] { get { return (groups & (int)g) != 0; } }
    public void SetGroup(KSPActionGroup g, bool on) { if (on) groups |= (int)g; else groups &= ~(int)g; }
    public void ToggleGroup(KSPActionGroup g) { SetGroup(g, !this[g]); }
}

public partial class VesselAutopilot
{
    public enum AutopilotMode { StabilityAssist, Prograde, Retrograde, Normal, Antinormal, RadialIn, RadialOut, Target, AntiTarget, Maneuver }
    public partial class VesselSAS
    {
        public Quaternion lockedRotation;
        public void LockRotation(Quaternion q) { lockedRotation = q; }
        public void SetTargetOrientation(Vector3 dir, bool reset) { }
    }
    public AutopilotMode Mode;
    public VesselSAS SAS = new VesselSAS();
    public bool CanSetMode(AutopilotMode m) { return true; }
    public bool SetMode(AutopilotMode m) { Mode = m; return true; }
}

public partial class DeltaVStageInfo
{
    public int stage;
    public double deltaVinVac, deltaVatASL, deltaVActual, TWRVac, TWRASL, stageBurnTime;
}

public partial class VesselDeltaV
{
    public bool IsReady;
    public double TotalDeltaVActual;
    public List<DeltaVStageInfo> OperatingStageInfo = new List<DeltaVStageInfo>();
}

public partial class Vessel : MonoBehaviour, ITargetable
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public enum ControlLevel { NONE, PARTIAL_UNMANNED, PARTIAL_MANNED, FULL }
    public enum State { INACTIVE, ACTIVE, DEAD }

    public string vesselName;
    public Guid id = Guid.NewGuid();
    public uint persistentId;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public Orbit orbit = new Orbit();
    public PatchedConicSolver patchedConicSolver;
    public Vessel() { patchedConicSolver = new PatchedConicSolver { vessel = this }; }
    public Situations situation;
    public State state;
    public bool LandedOrSplashed, packed, loaded = true, IsControllable = true;
    public double altitude, radarAltitude, terrainAltitude, latitude, longitude, srfSpeed, obt_speed, verticalSpeed, horizontalSrfSpeed,
        dynamicPressurekPa, totalMass, missionTime;
    public int currentStage;
    public Vector3d CoMD, obt_velocity, srf_velocity, angularVelocityD, north, east;
    public Vector3 MOI;
    public Transform ReferenceTransform = new Transform();
    public ITargetable targetObject;
    public ActionGroupList ActionGroups = new ActionGroupList();
    public VesselAutopilot Autopilot = new VesselAutopilot();
    public VesselDeltaV VesselDeltaV = new VesselDeltaV();
    public FlightInputCallback OnFlyByWire = s => { };

    public Vessel GetVessel() { return this; }
    public Transform GetTransform() { return ReferenceTransform; }
    public int GetCrewCount() { int n = 0; foreach (var p in parts) n += p.protoModuleCrew.Count; return n; }
    public Part GetReferenceTransformPart() { return rootPart; }
    public void SetReferenceTransform(Part p, bool updateTarget = true) { }
    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        var l = new List<T>();
        foreach (var p in parts) l.AddRange(p.FindModulesImplementing<T>());
        return l;
    }
    public void UpdateResourceSetsIfDirty() { }
    public void UpdateResourceSets() { }
    public void BuildCrossfeedPartSets() { }
    public void CrewListSetDirty() { }
    public void SpawnCrew() { }
    public void DespawnCrew() { }
}

public partial class FlightGlobals
{
    public static void ForceSetActiveVessel(Vessel v) { ActiveVessel = v; }
    public void SetShipOrbit(int bodyIndex, double ecc, double sma, double inc, double lan, double mna, double argPe, double ut) { }
    public void SetShipOrbitRendezvous(Vessel target, Vector3d offset, Vector3d relVel) { }
    public void SetVesselTarget(ITargetable t, bool overrideInputLock = false) { if (ActiveVessel != null) ActiveVessel.targetObject = t; }
}
