/*
 * Stand-in for KSP's parts, part modules, resources, crew and staging, written for this add-on.
 * It is not the game. Parts form a rigid tree; their modules are plain data that stubs/Flight.cs
 * reads and writes each physics tick (thrust, fuel, torque, power, chutes, docking).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public enum PartStates { IDLE, ACTIVE, DEACTIVATED, DEAD, PLACEMENT }
public enum ResourceFlowMode { NO_FLOW, ALL_VESSEL, STAGE_PRIORITY_FLOW, STACK_PRIORITY_SEARCH, ALL_VESSEL_BALANCE, STAGE_PRIORITY_FLOW_BALANCE, STAGE_STACK_FLOW, STAGE_STACK_FLOW_BALANCE, NULL }

public partial class AvailablePart { public string name, title; }

public partial class ProtoCrewMember { public string name; }

public partial class PartResourceDefinition { public int id; public string name; }

public partial class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public PartResourceDefinition info = new PartResourceDefinition();
    public bool flowState = true;

    internal double Density { get { return DensityOf(resourceName); } }

    // tonnes per unit
    internal static double DensityOf(string name)
    {
        switch (name)
        {
            case "LiquidFuel": case "Oxidizer": return 0.005;
            case "MonoPropellant": return 0.004;
            case "SolidFuel": return 0.0075;
            case "XenonGas": return 0.0001;
            case "Ablator": return 0.001;
            default: return 0;
        }
    }
}

public partial class PartResourceList : IEnumerable<PartResource>
{
    internal List<PartResource> list = new List<PartResource>();
    public int Count { get { return list.Count; } }
    public PartResource this[int i] { get { return list[i]; } }
    public PartResource this[string name] { get { return list.Find(r => r.resourceName == name); } }
    public bool Contains(int id) { return list.Exists(r => r.info.id == id); }
    public bool Contains(string name) { return list.Exists(r => r.resourceName == name); }
    public PartResource Get(int id) { return list.Find(r => r.info.id == id); }
    public IEnumerator<PartResource> GetEnumerator() { return list.GetEnumerator(); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
}

public static partial class PartResourceLibrary
{
    public static int ElectricityHashcode = "ElectricCharge".GetHashCode();
}

public partial class AttachNode
{
    public string id;
    public Part attachedPart;
    public uint attachedPartId;
    public Vector3 position;
    public enum NodeType { Stack, Surface, Dock }
    public NodeType nodeType;
}

public partial class PartSet
{
    internal HashSet<Part> parts = new HashSet<Part>();
    public bool ContainsPart(Part p) { return parts.Contains(p); }
}

public partial class Part : MonoBehaviour
{
    public enum AutoStrutMode { Off, Root, Heaviest, Grandparent, ForceRoot, ForceHeaviest, ForceGrandparent }
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public List<PartModule> Modules = new List<PartModule>();
    public PartResourceList Resources = new PartResourceList();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public List<Part> fuelLookupTargets = new List<Part>();
    public AvailablePart partInfo = new AvailablePart();
    public PartSet crossfeedPartSet = new PartSet();
    public Rigidbody Rigidbody = new Rigidbody();
    public int inverseStage, CrewCapacity;
    public uint flightID;
    public bool ActivatesEvenIfDisconnected, stagingOn = true;
    public double resourceRequestRemainingThreshold = 1e-4;
    public PartStates State;
    public AutoStrutMode autoStrutMode;
    public Vessel.ControlLevel isControlSource;

    // Geometry in the vessel's own frame (metres; +y is the stack axis, the nose), dry mass in t,
    // and whether fuel flows through this part.
    internal Vector3d localPos;
    internal QuaternionD localRot = QuaternionD.identity;
    internal double dryMass;
    internal bool crossfeed = true;
    static uint nextId = 1;

    public Part() { transform = new Transform(); flightID = nextId++; }

    internal double Mass { get { double m = dryMass; foreach (var r in Resources.list) m += r.amount * r.Density; return m; } }

    public T FindModuleImplementing<T>() where T : class { foreach (var m in Modules) if (m is T t) return t; return null; }
    public List<T> FindModulesImplementing<T>() where T : class { var l = new List<T>(); foreach (var m in Modules) if (m is T t) l.Add(t); return l; }
    public AttachNode FindAttachNodeByPart(Part p) { return attachNodes.Find(n => n.attachedPart == p); }
    public bool AllowAutoStruts() { return parent != null; }
    public void UpdateAutoStrut() { }
    public bool AddCrewmember(ProtoCrewMember c) { if (protoModuleCrew.Count >= CrewCapacity) return false; protoModuleCrew.Add(c); return true; }
    public void RemoveCrewmember(ProtoCrewMember c) { protoModuleCrew.Remove(c); }

    // The parts this part draws a resource from under a flow mode.
    internal IEnumerable<Part> FlowSet(ResourceFlowMode mode)
    {
        if (mode == ResourceFlowMode.NO_FLOW) return new[] { this };
        if (mode == ResourceFlowMode.ALL_VESSEL || mode == ResourceFlowMode.ALL_VESSEL_BALANCE) return vessel.parts;
        vessel.UpdateResourceSetsIfDirty();
        return crossfeedPartSet.parts;
    }

    public void GetConnectedResourceTotals(int id, ResourceFlowMode mode, out double amount, out double maxAmount, bool pulling)
    {
        amount = 0; maxAmount = 0;
        foreach (Part p in FlowSet(mode))
        {
            PartResource r = p.Resources.Get(id);
            if (r == null || !r.flowState) continue;
            amount += r.amount; maxAmount += r.maxAmount;
        }
    }
}

public partial class ModuleResource { public string name; public int id; public double rate; }

public partial class ModuleResourceHandler
{
    public List<ModuleResource> inputResources = new List<ModuleResource>(), outputResources = new List<ModuleResource>();
}

public partial class PartModule : MonoBehaviour
{
    public Part part;
    public bool isEnabled = true;
    public ModuleResourceHandler resHandler = new ModuleResourceHandler();
    public Vessel vessel { get { return part != null ? part.vessel : null; } }
}

// Piecewise-linear curve through its keys (time ascending), flat beyond the ends.
public partial class FloatCurve
{
    internal List<Vector2> keys = new List<Vector2>();
    public float Evaluate(float t)
    {
        if (keys.Count == 0) return 0;
        if (t <= keys[0].x) return keys[0].y;
        for (int i = 1; i < keys.Count; i++)
            if (t <= keys[i].x) return Mathf.LerpUnclamped(keys[i - 1].y, keys[i].y, (t - keys[i - 1].x) / (keys[i].x - keys[i - 1].x));
        return keys[keys.Count - 1].y;
    }
}

public partial class Propellant
{
    public int id;
    public string name;
    public bool ignoreForIsp;
    public float ratio;
    public ResourceFlowMode flowMode = ResourceFlowMode.STACK_PRIORITY_SEARCH;
    public ResourceFlowMode GetFlowMode() { return flowMode; }
}

public interface ITorqueProvider
{
    void GetPotentialTorque(out Vector3 pos, out Vector3 neg);
}

// Thrust is maxThrust (kN) in vacuum at full throttle; fuel flow is fixed by the vacuum Isp, so
// thrust falls with the Isp in air (atmosphereCurve: Isp against pressure in atmospheres).
public partial class ModuleEngines : PartModule
{
    public bool EngineIgnited, flameout, isOperational = true, engineShutdown, allowRestart = true, throttleLocked;
    public float maxThrust, thrustPercentage = 100, requestedThrottle, currentThrottle, finalThrust, realIsp;
    public FloatCurve atmosphereCurve = new FloatCurve();
    public List<Propellant> propellants = new List<Propellant>();
    public bool getFlameoutState { get { return flameout; } }
    public void Activate() { EngineIgnited = true; engineShutdown = false; part.State = PartStates.ACTIVE; }
    public void Shutdown() { EngineIgnited = false; engineShutdown = true; finalThrust = 0; part.State = PartStates.DEACTIVATED; }
}

// Torque arms: a part's distance from the vessel's centre of mass.
public partial class ModuleGimbal : PartModule, ITorqueProvider
{
    public float gimbalLimiter = 100, gimbalResponseSpeed = 10, gimbalRange = 5;
    public bool gimbalLock, useGimbalResponseSpeed;
    // pitch and yaw only; neg as magnitudes (>= 0), the game's own convention for gimbals
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
    {
        double t = 0;
        if (!gimbalLock)
            foreach (var e in part.FindModulesImplementing<ModuleEngines>())
                t += e.finalThrust * Math.Sin(gimbalRange * gimbalLimiter / 100 * Math.PI / 180) * FlightModel.Arm(part);
        pos = neg = new Vector3((float)t, 0, (float)t);
    }
}

// Nozzles in a ring: thrusterPower (kN) per nozzle, a quarter of them pushing any one way.
public partial class ModuleRCS : PartModule, ITorqueProvider
{
    public float thrusterPower = 1;
    public List<Transform> thrusterTransforms = new List<Transform>();
    public List<Propellant> propellants = new List<Propellant>();
    internal float isp = 240;
    internal double Force
    {
        get
        {
            double have = 0, max;
            if (isEnabled && propellants.Count > 0) part.GetConnectedResourceTotals(propellants[0].id, propellants[0].GetFlowMode(), out have, out max, true);
            return have > 0 ? thrusterPower * Math.Max(1, thrusterTransforms.Count) / 4.0 : 0;
        }
    }
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
    {
        double f = Force, a = FlightModel.Arm(part);
        pos = new Vector3((float)(f * a), (float)(f * 0.6), (float)(f * a));
        neg = -pos;
    }
}

public partial class ModuleReactionWheel : PartModule, ITorqueProvider
{
    public enum WheelState { Active, Disabled, Broken }
    public WheelState State;
    public float PitchTorque, YawTorque, RollTorque;
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
    {
        bool on = isEnabled && State == WheelState.Active && FlightModel.Charged(vessel);
        pos = on ? new Vector3(PitchTorque, RollTorque, YawTorque) : Vector3.zero;
        neg = -pos;
    }
}

// Force = dynamic pressure (kPa) x ctrlSurfaceArea (m^2), on the part's arm.
public partial class ModuleControlSurface : PartModule, ITorqueProvider
{
    internal float ctrlSurfaceArea = 0.5f;
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
    {
        double t = isEnabled && vessel != null ? vessel.dynamicPressurekPa * ctrlSurfaceArea * FlightModel.Arm(part) : 0;
        pos = new Vector3((float)t, (float)(t * 0.2), (float)t);
        neg = -pos;
    }
}

// Fires by cutting the link to the part on its explosive node (its parent unless it is the
// root), so the decoupler leaves with the stage below it.
public partial class ModuleDecouplerBase : PartModule
{
    public bool isDecoupled, isOmniDecoupler, stagingEnabled = true;
    public AttachNode ExplosiveNode;
    public virtual void Decouple()
    {
        if (isDecoupled || vessel == null) return;
        isDecoupled = true;
        if (isOmniDecoupler) { foreach (var c in part.children.ToArray()) vessel.Split(c, 5); return; }
        Part other = ExplosiveNode != null ? ExplosiveNode.attachedPart : null;
        if (other == null) return;
        vessel.Split(other == part.parent ? part : other, 5);
    }
}
public partial class ModuleDecouple : ModuleDecouplerBase { }
public partial class ModuleAnchoredDecoupler : ModuleDecouplerBase { }

// States: "Ready" (free), "PreAttached" (a part sits on its face), "Docked (docker)" /
// "Docked (dockee)", "Disengage" (just let go; "Ready" again once 2 m apart).
public partial class ModuleDockingNode : PartModule, ITargetable
{
    public string state = "Ready", nodeType = "size1";
    public HashSet<string> nodeTypes = new HashSet<string>();
    public ModuleDockingNode otherNode;
    public Transform nodeTransform = new Transform();
    public AttachNode referenceNode;
    public float acquireRange = 0.5f;
    public bool staged, stagingEnabled;
    internal Part partner;          // the part let go of, while disengaging
    internal string dockedName;     // the name of the vessel this port brought in when it docked

    // Lets go of the docked port; the side below the joint becomes a vessel again.
    public void Undock()
    {
        if (otherNode == null) return;
        ModuleDockingNode o = otherNode;
        Part child = o.part.parent == part ? o.part : part;
        string name = (child == part ? this : o).dockedName;
        otherNode = o.otherNode = null;
        Release(o.part); o.Release(part);
        Vessel nv = vessel.Split(child, 0.5);
        if (name != null) nv.vesselName = name;
    }

    // Cuts whatever sits on the port's face (docked or built on).
    public void Decouple()
    {
        if (otherNode != null) { Undock(); return; }
        Part other = referenceNode != null ? referenceNode.attachedPart : null;
        if (other == null) return;
        Release(other);
        var on = other.FindModuleImplementing<ModuleDockingNode>();
        if (on != null) on.Release(part);
        vessel.Split(other == part.parent ? part : other, 0.5);
    }

    internal void Release(Part from) { state = "Disengage"; partner = from; dockedName = null; }

    public void MakeReferenceTransform() { vessel.SetReferenceTransform(part); }
    public Vessel GetVessel() { return vessel; }
    public Transform GetTransform() { return nodeTransform; }
}

public partial class ModuleCommand : PartModule { public int minimumCrew; }

// Deploy arms it (ACTIVE); it opens partly in air (SEMIDEPLOYED) and fully below deployAltitude
// above the ground (DEPLOYED).
public partial class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, ACTIVE, SEMIDEPLOYED, DEPLOYED, CUT }
    public deploymentStates deploymentState;
    internal float deployAltitude = 1000, area = 450;
    public void Deploy() { if (deploymentState == deploymentStates.STOWED) deploymentState = deploymentStates.ACTIVE; }
    public void CutParachute() { deploymentState = deploymentStates.CUT; }
}
public partial class LaunchClamp : PartModule { }
public partial class ModuleAblator : PartModule { }
public partial class ModuleDeployablePart : PartModule
{
    public enum DeployState { RETRACTED, EXTENDED, RETRACTING, EXTENDING, BROKEN }
    public DeployState deployState;
}
public partial class ModuleDeployableSolarPanel : ModuleDeployablePart { public float chargeRate, flowRate; }
public partial class ModuleGenerator : PartModule { public bool isAlwaysActive, generatorIsActive, isThrottleControlled; public float throttle; }
public partial class ModuleAlternator : PartModule { public float outputRate; }

namespace KSP.UI.Screens
{
    // The active vessel's staging: CurrentStage is its last fired stage.
    public partial class StageManager : MonoBehaviour
    {
        public static StageManager Instance = new StageManager();
        static int noVessel;
        public static int CurrentStage
        {
            get { var v = FlightGlobals.ActiveVessel; return v != null ? v.currentStage : noVessel; }
            set { var v = FlightGlobals.ActiveVessel; if (v != null) v.currentStage = value; else noVessel = value; }
        }

        // Fires the parts of stage CurrentStage-1: engines ignite, chutes arm, then decouplers,
        // staged docking ports and launch clamps let go.
        public static void ActivateNextStage()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.currentStage <= 0) return;
            int s = --v.currentStage;
            var fired = v.parts.FindAll(p => p.inverseStage == s);
            foreach (Part p in fired)
            {
                if (p.State == PartStates.IDLE) p.State = PartStates.ACTIVE;
                foreach (var e in p.FindModulesImplementing<ModuleEngines>()) e.Activate();
                foreach (var c in p.FindModulesImplementing<ModuleParachute>()) c.Deploy();
            }
            foreach (Part p in fired)
            {
                foreach (var d in p.FindModulesImplementing<ModuleDecouplerBase>()) if (d.stagingEnabled && p.stagingOn) d.Decouple();
                foreach (var n in p.FindModulesImplementing<ModuleDockingNode>()) if (n.staged && n.stagingEnabled && p.stagingOn) n.Decouple();
                if (p.FindModuleImplementing<LaunchClamp>() != null && p.vessel.parts.Count > 1)
                    p.vessel.Split(p.parent != null ? p : p.children[0], 0);
            }
            v.dvDirty = true;
        }

        public void SortIcons(bool andResetToggles) { }
    }
}
