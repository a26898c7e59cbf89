/*
 * Stand-in for KSP's parts, part modules, resources and crew, written for this add-on. It is not
 * the game. (compile surface)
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
    public double resourceRequestRemainingThreshold;
    public PartStates State;
    public AutoStrutMode autoStrutMode;
    public Vessel.ControlLevel isControlSource;
    public T FindModuleImplementing<T>() where T : class { foreach (var m in Modules) if (m is T t) return t; return null; }
    public List<T> FindModulesImplementing<T>() where T : class { var l = new List<T>(); foreach (var m in Modules) if (m is T t) l.Add(t); return l; }
    public AttachNode FindAttachNodeByPart(Part p) { return attachNodes.Find(n => n.attachedPart == p); }
    public bool AllowAutoStruts() { return true; }
    public void UpdateAutoStrut() { }
    public bool AddCrewmember(ProtoCrewMember c) { if (protoModuleCrew.Count >= CrewCapacity) return false; protoModuleCrew.Add(c); return true; }
    public void RemoveCrewmember(ProtoCrewMember c) { protoModuleCrew.Remove(c); }
    public void GetConnectedResourceTotals(int id, ResourceFlowMode mode, out double amount, out double maxAmount, bool pulling)
    {
        amount = 0; maxAmount = 0;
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

public partial class FloatCurve
{
    public float Evaluate(float t) { return 0; }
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

public partial class ModuleEngines : PartModule
{
    public bool EngineIgnited, flameout, isOperational = true, engineShutdown, allowRestart = true, throttleLocked;
    public float maxThrust, thrustPercentage = 100, requestedThrottle, currentThrottle, finalThrust, realIsp;
    public FloatCurve atmosphereCurve = new FloatCurve();
    public List<Propellant> propellants = new List<Propellant>();
    public bool getFlameoutState { get { return flameout; } }
    public void Activate() { EngineIgnited = true; }
    public void Shutdown() { EngineIgnited = false; }
}

public partial class ModuleGimbal : PartModule, ITorqueProvider
{
    public float gimbalLimiter = 100, gimbalResponseSpeed = 10, gimbalRange = 5;
    public bool gimbalLock, useGimbalResponseSpeed;
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg) { pos = new Vector3(); neg = new Vector3(); }
}

public partial class ModuleRCS : PartModule, ITorqueProvider
{
    public float thrusterPower = 1;
    public List<Transform> thrusterTransforms = new List<Transform>();
    public List<Propellant> propellants = new List<Propellant>();
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg) { pos = new Vector3(); neg = new Vector3(); }
}

public partial class ModuleReactionWheel : PartModule, ITorqueProvider
{
    public enum WheelState { Active, Disabled, Broken }
    public WheelState State;
    public float PitchTorque, YawTorque, RollTorque;
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg) { pos = new Vector3(); neg = new Vector3(); }
}

public partial class ModuleControlSurface : PartModule, ITorqueProvider
{
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg) { pos = new Vector3(); neg = new Vector3(); }
}

public partial class ModuleDecouplerBase : PartModule
{
    public bool isDecoupled, isOmniDecoupler, stagingEnabled = true;
    public AttachNode ExplosiveNode;
    public virtual void Decouple() { isDecoupled = true; }
}
public partial class ModuleDecouple : ModuleDecouplerBase { }
public partial class ModuleAnchoredDecoupler : ModuleDecouplerBase { }

public partial class ModuleDockingNode : PartModule, ITargetable
{
    public string state = "Ready", nodeType = "size1";
    public HashSet<string> nodeTypes = new HashSet<string>();
    public ModuleDockingNode otherNode;
    public Transform nodeTransform = new Transform();
    public AttachNode referenceNode;
    public float acquireRange = 0.5f;
    public bool staged = true, stagingEnabled = true;
    public void Undock() { }
    public void Decouple() { }
    public void MakeReferenceTransform() { }
    public Vessel GetVessel() { return vessel; }
    public Transform GetTransform() { return nodeTransform; }
}

public partial class ModuleCommand : PartModule { public int minimumCrew; }
public partial class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, ACTIVE, SEMIDEPLOYED, DEPLOYED, CUT }
    public deploymentStates deploymentState;
    public void Deploy() { deploymentState = deploymentStates.SEMIDEPLOYED; }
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
    public partial class StageManager : MonoBehaviour
    {
        public static StageManager Instance = new StageManager();
        public static int CurrentStage;
        public static void ActivateNextStage() { }
        public void SortIcons(bool andResetToggles) { }
    }
}
