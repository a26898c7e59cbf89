/*
 * Stand-in for KSP's vessel, its controls, action groups, autopilot (SAS) and delta-v readout,
 * written for this add-on. It is not the game. A vessel is a rigid tree of parts; this file
 * reads and writes it in the save, splits it (decouplers, undocking, clamps) and joins two of
 * them (docking). stubs/Flight.cs moves it.
 *
 * Save format (ConfigNode text), one VESSEL node per ship:
 *   VESSEL
 *   {
 *     name = Kerbal X        type = Ship (or Debris)       pid = 7 (persistentId)
 *     sit = PRELAUNCH        (LANDED, SPLASHED, PRELAUNCH, FLYING, SUB_ORBITAL, ORBITING, ESCAPING)
 *     body = Kerbin          stage = 3 (the last fired stage; nothing fired = highest istg + 1)
 *     met = 0 (mission time, s)   groups = SAS, RCS (action groups that are on)   ref = 0 (control part)
 *     lat = -0.0972   lon = -74.5577   alt = 70          (landed/splashed/prelaunch: degrees and m
 *                                       above sea level; the ship is set down on the ground anyway)
 *     rot = 0,0,0,1   attitude quaternion x,y,z,w: in the local surface frame when landed
 *                     (identity = nose up, belly north), else in world axes (default prograde)
 *     ORBIT { SMA = 680000  ECC = 0  INC = 0 (deg)  LAN = 0 (deg)  ARGPE = 0 (deg; or LPE)
 *             MNA = 0 (rad, at EPH)  EPH = 0  body = Kerbin }                (when not landed)
 *     PART
 *     {
 *       name = mk1pod   title = Command Pod   parent = -1 (index of the parent PART; -1 = root)
 *       istg = 0 (stage that fires it)   mass = 0.84 (dry, t)
 *       pos = 0,1.2,0 (m, in the vessel frame; +y is the nose)   rot = 0,0,0,1 (optional)
 *       capacity = 1    crew = Jebediah Kerman (repeatable)
 *       state = IDLE    crossfeed = False (optional: fuel does not flow through it)
 *       sepratron = True (optional: fires even when cut loose)
 *       MODULE { name = ModuleEngines   any public or internal field of the module by name, e.g.
 *                maxThrust = 215 (kN, vacuum)   isp = 320 (vacuum)   ispASL = 250
 *                PROPELLANT { name = LiquidFuel  ratio = 0.9 }  (default LF 0.9 + Ox 1.1; RCS Mono)
 *                INPUT_RESOURCE { name = ElectricCharge  rate = 0.02 }   OUTPUT_RESOURCE { ... }
 *                thrusters = 4 (ModuleRCS nozzles)   dockedTo = 5 (docking port: partner part) }
 *       RESOURCE { name = LiquidFuel   amount = 180   maxAmount = 180 }
 *     }
 *   }
 * Docking ports point along their part's +y; decouplers fire toward their parent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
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
    internal Vessel vessel;
    public bool this[KSPActionGroup g] { get { return (groups & (int)g) != 0; } }
    // SAS switching on holds the attitude it finds.
    public void SetGroup(KSPActionGroup g, bool on)
    {
        if (g == KSPActionGroup.SAS && on && !this[g] && vessel != null) vessel.Autopilot.SAS.LockRotation(vessel.ReferenceTransform.rotation);
        if (on) groups |= (int)g; else groups &= ~(int)g;
    }
    public void ToggleGroup(KSPActionGroup g) { SetGroup(g, !this[g]); }
}

// Stock SAS: needs a command part and power; Flight.cs turns the ship to lockedRotation
// (StabilityAssist) or to the mode's direction.
public partial class VesselAutopilot
{
    public enum AutopilotMode { StabilityAssist, Prograde, Retrograde, Normal, Antinormal, RadialIn, RadialOut, Target, AntiTarget, Maneuver }
    public partial class VesselSAS
    {
        public Quaternion lockedRotation = Quaternion.identity;
        public void LockRotation(Quaternion q) { lockedRotation = q; }
        public void SetTargetOrientation(Vector3 dir, bool reset) { lockedRotation = Quaternion.FromToRotation(lockedRotation * Vector3.up, dir) * lockedRotation; }
    }
    internal Vessel vessel;
    public AutopilotMode Mode;
    public VesselSAS SAS = new VesselSAS();
    public bool CanSetMode(AutopilotMode m)
    {
        if (vessel == null || !vessel.FindPartModulesImplementing<ModuleCommand>().Exists(c => c.part.protoModuleCrew.Count >= c.minimumCrew) || !FlightModel.Charged(vessel)) return false;
        if (m == AutopilotMode.Target || m == AutopilotMode.AntiTarget) return vessel.targetObject != null;
        return m != AutopilotMode.Maneuver || vessel.patchedConicSolver.maneuverNodes.Count > 0;
    }
    public bool SetMode(AutopilotMode m)
    {
        if (!CanSetMode(m)) return false;
        if (m == AutopilotMode.StabilityAssist && Mode != m) SAS.LockRotation(vessel.ReferenceTransform.rotation);
        Mode = m;
        return true;
    }
}

public partial class DeltaVStageInfo
{
    public int stage;
    public double deltaVinVac, deltaVatASL, deltaVActual, TWRVac, TWRASL, stageBurnTime;
}

// Rows from the current stage down to stage 0 (Flight.cs simulates the staging).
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

    // Motion: the centre of mass relative to mainBody in world axes; the attitude of the vessel
    // frame (srfRot: the same in the local surface frame, kept while landed, with landLat/Lon/Alt).
    internal Vector3d pos, vel, omega, com;
    internal QuaternionD rot = QuaternionD.identity, srfRot = QuaternionD.identity;
    internal double landLat, landLon, landAlt, lastUT = double.NaN, dvAt;
    internal Part refPart;
    internal string type = "Ship";
    internal FlightCtrlState ctrl = new FlightCtrlState();
    internal bool xfDirty = true, dvDirty = true;
    static uint nextPid = 1;

    public Vessel()
    {
        patchedConicSolver = new PatchedConicSolver { vessel = this };
        ActionGroups.vessel = this;
        Autopilot.vessel = this;
        persistentId = nextPid++;
    }

    public Vessel GetVessel() { return this; }
    public Transform GetTransform() { return ReferenceTransform; }
    public int GetCrewCount() { int n = 0; foreach (var p in parts) n += p.protoModuleCrew.Count; return n; }
    public Part GetReferenceTransformPart() { return refPart ?? rootPart; }
    public void SetReferenceTransform(Part p, bool updateTarget = true) { if (p != null && p.vessel == this) { refPart = p; FlightModel.Refresh(this); } }
    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        var l = new List<T>();
        foreach (var p in parts) l.AddRange(p.FindModulesImplementing<T>());
        return l;
    }
    public void UpdateResourceSetsIfDirty() { if (xfDirty) BuildCrossfeedPartSets(); }
    public void UpdateResourceSets() { BuildCrossfeedPartSets(); }

    // Each part's crossfeed set: the parts reached through tree links, not passing a part that
    // blocks fuel (unfired decouplers, crossfeed = False), plus its fuel lookup targets.
    public void BuildCrossfeedPartSets()
    {
        foreach (Part p in parts)
        {
            var set = new HashSet<Part> { p };
            var q = new Queue<Part>();
            q.Enqueue(p);
            while (q.Count > 0)
            {
                Part c = q.Dequeue();
                if (c != p && (!c.crossfeed || c.FindModulesImplementing<ModuleDecouplerBase>().Exists(d => !d.isDecoupled))) continue;
                foreach (Part n in Links(c)) if (set.Add(n)) q.Enqueue(n);
            }
            foreach (Part t in p.fuelLookupTargets) if (t.vessel == this) set.Add(t);
            p.crossfeedPartSet = new PartSet { parts = set };
        }
        xfDirty = false;
    }
    public void CrewListSetDirty() { }
    public void SpawnCrew() { }
    public void DespawnCrew() { }

    internal static List<Part> Links(Part p) { var l = new List<Part>(p.children); if (p.parent != null) l.Add(p.parent); return l; }

    internal static List<Part> Subtree(Part top)
    {
        var l = new List<Part> { top };
        for (int i = 0; i < l.Count; i++) l.AddRange(l[i].children);
        return l;
    }

    internal double Mass { get { double m = 0; foreach (Part p in parts) m += p.Mass; return m; } }

    internal Vector3d Com()
    {
        double m = 0;
        Vector3d s = Vector3d.zero;
        foreach (Part p in parts) { double pm = p.Mass; m += pm; s += p.localPos * pm; }
        return m > 0 ? s / m : Vector3d.zero;
    }

    // After the tree changed: attach nodes both ways on every link (nodes at the midpoint), port
    // reference nodes and states, decoupler explosive nodes, the control part and the caches.
    internal void Rebuild()
    {
        foreach (Part p in parts) p.attachNodes.Clear();
        foreach (Part p in parts) if (p.parent != null) { Node(p, p.parent); Node(p.parent, p); }
        foreach (Part p in parts)
        {
            foreach (var d in p.FindModulesImplementing<ModuleDecouplerBase>())
                d.ExplosiveNode = p.FindAttachNodeByPart(p.parent) ?? (p.attachNodes.Count > 0 ? p.attachNodes[0] : null);
            foreach (var n in p.FindModulesImplementing<ModuleDockingNode>())
            {
                n.referenceNode = p.attachNodes.Find(a => a.id == "top") ?? new AttachNode { id = "top", nodeType = AttachNode.NodeType.Dock };
                if (n.otherNode == null && n.state == "Ready" && n.referenceNode.attachedPart != null) n.state = "PreAttached";
                if (n.state == "PreAttached" && n.referenceNode.attachedPart == null) n.state = "Ready";
            }
        }
        if (refPart == null || refPart.vessel != this)
            refPart = parts.Find(p => p.FindModuleImplementing<ModuleCommand>() != null) ?? rootPart;
        xfDirty = dvDirty = true;
    }

    static void Node(Part p, Part to)
    {
        Vector3d seam = (p.localPos + to.localPos) / 2, d = QuaternionD.Inverse(p.localRot) * (seam - p.localPos);
        p.attachNodes.Add(new AttachNode { id = d.y >= 0 ? "top" : "bottom", attachedPart = to, attachedPartId = to.flightID, position = d, nodeType = AttachNode.NodeType.Stack });
    }

    static void Register(Vessel v)
    {
        if (!FlightGlobals.Vessels.Contains(v)) FlightGlobals.Vessels.Add(v);
        if (!FlightGlobals.VesselsLoaded.Contains(v)) FlightGlobals.VesselsLoaded.Add(v);
    }

    // Cuts child from its parent; child and everything below it fly on as a new vessel, the two
    // pushed apart by impulse (t m/s). Control follows the control part.
    internal Vessel Split(Part child, double impulse)
    {
        Part par = child.parent;
        if (par == null || child.vessel != this) return null;
        par.children.Remove(child);
        child.parent = null;
        var moved = Subtree(child);
        bool hasCmd = moved.Exists(p => p.FindModuleImplementing<ModuleCommand>() != null);
        var nv = new Vessel
        {
            vesselName = vesselName + (hasCmd ? " Ship" : " Debris"), type = hasCmd ? "Ship" : "Debris", mainBody = mainBody,
            rot = rot, omega = omega, srfRot = srfRot, situation = situation, LandedOrSplashed = LandedOrSplashed,
            currentStage = currentStage, missionTime = missionTime, parts = moved, rootPart = child, lastUT = lastUT
        };
        parts.RemoveAll(moved.Contains);
        foreach (Part p in moved) p.vessel = nv;
        bool follow = refPart != null && refPart.vessel == nv;
        if (follow) nv.refPart = refPart;
        Vector3d c0 = com;
        com = Com();
        nv.com = nv.Com();
        Vector3d r1 = rot * (com - c0), r2 = rot * (nv.com - c0), dir = (r2 - r1).normalized;
        double m1 = Math.Max(Mass, 1e-3), m2 = Math.Max(nv.Mass, 1e-3);
        if (LandedOrSplashed) impulse = 0;
        nv.pos = pos + r2; nv.vel = vel + Vector3d.Cross(omega, r2) + dir * (impulse / m2);
        pos += r1; vel += Vector3d.Cross(omega, r1) - dir * (impulse / m1);
        Rebuild(); nv.Rebuild();
        Register(nv);
        if (FlightGlobals.ActiveVessel == this && follow) FlightGlobals.ForceSetActiveVessel(nv);
        FlightModel.Settle(this);
        FlightModel.Settle(nv);
        return nv;
    }

    // Docks: b (theirs' vessel) is turned and moved so the two port faces meet, then its parts
    // join this vessel, hanging from our port.
    internal void Dock(ModuleDockingNode mine, ModuleDockingNode theirs)
    {
        Vessel b = theirs.vessel;
        Vector3d pa = WorldPos(mine.part), pb = b.WorldPos(theirs.part);
        QuaternionD fix = QuaternionD.FromToRotation(b.rot * theirs.part.localRot * Vector3d.up, -(rot * mine.part.localRot * Vector3d.up));
        double ma = Mass, mb = b.Mass;
        foreach (Part p in b.parts)
        {
            Vector3d w = pa + fix * (b.WorldPos(p) - pb);
            p.localPos = com + QuaternionD.Inverse(rot) * (w - (mainBody.position + pos));
            p.localRot = QuaternionD.Inverse(rot) * fix * b.rot * p.localRot;
            p.vessel = this;
        }
        vel = (vel * ma + b.vel * mb) / (ma + mb);
        omega = (omega * ma + b.omega * mb) / (ma + mb);
        Reroot(theirs.part);
        theirs.part.parent = mine.part;
        mine.part.children.Add(theirs.part);
        parts.AddRange(Subtree(theirs.part));
        Vector3d c1 = Com();
        pos += rot * (c1 - com);
        com = c1;
        mine.otherNode = theirs; theirs.otherNode = mine;
        mine.state = "Docked (docker)"; theirs.state = "Docked (dockee)";
        theirs.dockedName = b.vesselName;
        // a target now on this ship (or the ship gone) is dropped
        Vessel tv = targetObject != null ? targetObject.GetVessel() : null;
        if (tv == this || tv == b) targetObject = null;
        b.Remove(this);
        Rebuild();
        FlightModel.Refresh(this);
    }

    // The ship leaves the game (docked into another, or broken up); the player flies heir (or none) if this was theirs.
    internal void Remove(Vessel heir)
    {
        parts = new List<Part>();
        state = State.DEAD;
        FlightGlobals.Vessels.Remove(this); FlightGlobals.VesselsLoaded.Remove(this);
        if (FlightGlobals.ActiveVessel == this) FlightGlobals.ForceSetActiveVessel(heir);
        Destroy(this);
    }

    internal Vector3d WorldPos(Part p) { return mainBody.position + pos + rot * (p.localPos - com); }

    // Turns p's tree so that p is its root.
    static void Reroot(Part p)
    {
        var chain = new List<Part>();
        for (Part c = p; c != null; c = c.parent) chain.Add(c);
        for (int i = 0; i + 1 < chain.Count; i++)
        {
            chain[i + 1].children.Remove(chain[i]);
            chain[i].children.Add(chain[i + 1]);
            chain[i + 1].parent = chain[i];
        }
        p.parent = null;
    }

    // ---- save file ----

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static double D(string s, double def = 0) { double d; return s != null && double.TryParse(s, NumberStyles.Float, Inv, out d) ? d : def; }
    static double[] Nums(string s) { return s == null ? new double[0] : Array.ConvertAll(s.Split(','), x => D(x.Trim())); }
    static string Vec(Vector3d v) { return string.Format(Inv, "{0},{1},{2}", v.x, v.y, v.z); }
    static string Quat(QuaternionD q) { return string.Format(Inv, "{0},{1},{2},{3}", q.x, q.y, q.z, q.w); }
    static QuaternionD Quat(string s, QuaternionD def) { var n = Nums(s); return n.Length == 4 ? new QuaternionD(n[0], n[1], n[2], n[3]) : def; }
    static CelestialBody Body(string name) { return FlightGlobals.Bodies.Find(b => b.bodyName == name) ?? FlightGlobals.GetHomeBody(); }

    // A module's saved fields: public and internal fields of plain types, declared below PartModule.
    static IEnumerable<FieldInfo> Fields(Type t)
    {
        foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            if ((f.IsPublic || f.IsAssembly) && (f.DeclaringType.IsSubclassOf(typeof(PartModule)) || f.Name == "isEnabled")
                && (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)))
                yield return f;
    }

    public static Vessel Load(ConfigNode node)
    {
        var v = new Vessel { vesselName = node.GetValue("name") ?? "Ship", type = node.GetValue("type") ?? "Ship" };
        v.persistentId = (uint)D(node.GetValue("pid"), v.persistentId);
        nextPid = Math.Max(nextPid, v.persistentId + 1);
        v.situation = (Situations)Enum.Parse(typeof(Situations), node.GetValue("sit") ?? "ORBITING", true);
        v.mainBody = Body(node.GetValue("body"));
        v.currentStage = (int)D(node.GetValue("stage"));
        v.missionTime = D(node.GetValue("met"));
        foreach (string g in (node.GetValue("groups") ?? "").Split(','))
            if (g.Trim().Length > 0) v.ActionGroups.groups |= (int)Enum.Parse(typeof(KSPActionGroup), g.Trim(), true);
        var pn = node.GetNodes("PART");
        foreach (ConfigNode n in pn) v.parts.Add(LoadPart(n, v));
        for (int i = 0; i < pn.Length; i++)
        {
            int par = (int)D(pn[i].GetValue("parent"), -1);
            if (par >= 0) { v.parts[i].parent = v.parts[par]; v.parts[par].children.Add(v.parts[i]); }
            else v.rootPart = v.parts[i];
            var dn = pn[i].GetNodes("MODULE");
            for (int j = 0; j < dn.Length; j++)
                if (dn[j].HasValue("dockedTo") && v.parts[i].Modules[j] is ModuleDockingNode dock)
                    dock.otherNode = v.parts[(int)D(dn[j].GetValue("dockedTo"))].FindModuleImplementing<ModuleDockingNode>();
        }
        int r = (int)D(node.GetValue("ref"), -1);
        v.refPart = r >= 0 && r < v.parts.Count ? v.parts[r] : null;
        v.Rebuild();
        v.com = v.Com();
        v.LandedOrSplashed = v.situation == Situations.LANDED || v.situation == Situations.SPLASHED || v.situation == Situations.PRELAUNCH;
        double ut = Planetarium.GetUniversalTime();
        if (v.LandedOrSplashed)
        {
            v.landLat = D(node.GetValue("lat")); v.landLon = D(node.GetValue("lon")); v.landAlt = D(node.GetValue("alt"));
            v.srfRot = Quat(node.GetValue("rot"), QuaternionD.identity);
            FlightModel.SetDown(v, true);
        }
        else
        {
            ConfigNode o = node.GetNode("ORBIT") ?? new ConfigNode();
            if (o.HasValue("body")) v.mainBody = Body(o.GetValue("body"));
            var orb = new Orbit(D(o.GetValue("INC")), D(o.GetValue("ECC")), D(o.GetValue("SMA"), v.mainBody.Radius * 1.2), D(o.GetValue("LAN")),
                D(o.GetValue("ARGPE") ?? o.GetValue("LPE")), D(o.GetValue("MNA")), D(o.GetValue("EPH"), ut), v.mainBody);
            v.pos = orb.getRelativePositionAtUT(ut);
            v.vel = orb.getOrbitalVelocityAtUT(ut);
            v.rot = Quat(node.GetValue("rot"), QuaternionD.LookRotation(v.pos, v.vel));
        }
        v.lastUT = ut;
        FlightModel.Refresh(v);
        // SAS saved on holds the attitude the ship loads with.
        v.Autopilot.SAS.LockRotation(v.ReferenceTransform.rotation);
        v.patchedConicSolver.UpdateFlightPlan();
        Register(v);
        return v;
    }

    static Part LoadPart(ConfigNode n, Vessel v)
    {
        var p = new Part { vessel = v };
        p.partInfo.name = p.name = n.GetValue("name");
        p.partInfo.title = n.GetValue("title") ?? p.partInfo.name;
        p.inverseStage = (int)D(n.GetValue("istg"));
        p.dryMass = D(n.GetValue("mass"), 0.1);
        var xyz = Nums(n.GetValue("pos"));
        if (xyz.Length == 3) p.localPos = new Vector3d(xyz[0], xyz[1], xyz[2]);
        p.localRot = Quat(n.GetValue("rot"), QuaternionD.identity);
        p.CrewCapacity = (int)D(n.GetValue("capacity"));
        foreach (string c in n.GetValues("crew")) p.protoModuleCrew.Add(new ProtoCrewMember { name = c });
        if (n.HasValue("state")) p.State = (PartStates)Enum.Parse(typeof(PartStates), n.GetValue("state"), true);
        p.crossfeed = n.GetValue("crossfeed") != "False";
        p.ActivatesEvenIfDisconnected = n.GetValue("sepratron") == "True";
        foreach (ConfigNode m in n.GetNodes("MODULE"))
        {
            Type t = typeof(Part).Assembly.GetType(m.GetValue("name"));
            var pm = (PartModule)Activator.CreateInstance(t);
            pm.part = p;
            foreach (FieldInfo f in Fields(t))
            {
                string s = m.GetValue(f.Name);
                if (s != null) f.SetValue(pm, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, s, true) : f.FieldType == typeof(string) ? s : Convert.ChangeType(s, f.FieldType, Inv));
            }
            var props = new List<Propellant>();
            foreach (ConfigNode pr in m.GetNodes("PROPELLANT")) props.Add(Prop(pr.GetValue("name"), (float)D(pr.GetValue("ratio"), 1)));
            if (pm is ModuleEngines e)
            {
                if (props.Count == 0) props.AddRange(new[] { Prop("LiquidFuel", 0.9f), Prop("Oxidizer", 1.1f) });
                e.propellants = props;
                e.atmosphereCurve.keys.Add(new Vector2(0, (float)D(m.GetValue("isp"), 300)));
                e.atmosphereCurve.keys.Add(new Vector2(1, (float)D(m.GetValue("ispASL") ?? m.GetValue("isp"), 300)));
            }
            if (pm is ModuleRCS rcs)
            {
                rcs.propellants = props.Count > 0 ? props : new List<Propellant> { Prop("MonoPropellant", 1) };
                for (int i = (int)D(m.GetValue("thrusters"), 4); i > 0; i--) rcs.thrusterTransforms.Add(new Transform());
            }
            foreach (ConfigNode rn in m.GetNodes("INPUT_RESOURCE")) pm.resHandler.inputResources.Add(ModRes(rn));
            foreach (ConfigNode rn in m.GetNodes("OUTPUT_RESOURCE")) pm.resHandler.outputResources.Add(ModRes(rn));
            p.Modules.Add(pm);
        }
        p.isControlSource = p.FindModuleImplementing<ModuleCommand>() != null ? ControlLevel.FULL : ControlLevel.NONE;
        foreach (ConfigNode rn in n.GetNodes("RESOURCE"))
        {
            string name = rn.GetValue("name");
            p.Resources.list.Add(new PartResource
            {
                resourceName = name, amount = D(rn.GetValue("amount")), maxAmount = D(rn.GetValue("maxAmount")),
                flowState = rn.GetValue("flowState") != "False", info = new PartResourceDefinition { id = name.GetHashCode(), name = name }
            });
        }
        return p;
    }

    static Propellant Prop(string name, float ratio)
    {
        // Solid fuel stays in its part, monopropellant reaches the whole ship (past decouplers), the rest flows through the stack.
        return new Propellant { name = name, id = name.GetHashCode(), ratio = ratio, flowMode = name == "SolidFuel" ? ResourceFlowMode.NO_FLOW
            : name == "MonoPropellant" ? ResourceFlowMode.ALL_VESSEL : ResourceFlowMode.STACK_PRIORITY_SEARCH };
    }

    static ModuleResource ModRes(ConfigNode n) { string s = n.GetValue("name"); return new ModuleResource { name = s, id = s.GetHashCode(), rate = D(n.GetValue("rate")) }; }

    // Writes this vessel's current state into node, in the format Load reads.
    public void Save(ConfigNode node)
    {
        node.AddValue("name", vesselName);
        node.AddValue("type", type);
        node.AddValue("pid", persistentId);
        node.AddValue("sit", situation.ToString());
        node.AddValue("body", mainBody.bodyName);
        node.AddValue("stage", currentStage);
        node.AddValue("met", missionTime);
        var on = new List<string>();
        foreach (KSPActionGroup g in Enum.GetValues(typeof(KSPActionGroup))) if (g != KSPActionGroup.None && ActionGroups[g]) on.Add(g.ToString());
        node.AddValue("groups", string.Join(", ", on.ToArray()));
        node.AddValue("ref", parts.IndexOf(GetReferenceTransformPart()));
        if (LandedOrSplashed)
        {
            node.AddValue("lat", landLat); node.AddValue("lon", landLon); node.AddValue("alt", landAlt);
            node.AddValue("rot", Quat(srfRot));
        }
        else
        {
            node.AddValue("rot", Quat(rot));
            ConfigNode o = node.AddNode("ORBIT");
            o.AddValue("SMA", orbit.semiMajorAxis); o.AddValue("ECC", orbit.eccentricity); o.AddValue("INC", orbit.inclination);
            o.AddValue("LAN", orbit.LAN); o.AddValue("ARGPE", orbit.argumentOfPeriapsis); o.AddValue("MNA", orbit.meanAnomalyAtEpoch);
            o.AddValue("EPH", orbit.epoch); o.AddValue("body", mainBody.bodyName);
        }
        foreach (Part p in parts)
        {
            ConfigNode n = node.AddNode("PART");
            n.AddValue("name", p.partInfo.name); n.AddValue("title", p.partInfo.title);
            n.AddValue("parent", parts.IndexOf(p.parent)); n.AddValue("istg", p.inverseStage); n.AddValue("mass", p.dryMass);
            n.AddValue("pos", Vec(p.localPos)); n.AddValue("rot", Quat(p.localRot));
            n.AddValue("capacity", p.CrewCapacity);
            foreach (var c in p.protoModuleCrew) n.AddValue("crew", c.name);
            n.AddValue("state", p.State.ToString()); n.AddValue("crossfeed", p.crossfeed); n.AddValue("sepratron", p.ActivatesEvenIfDisconnected);
            foreach (PartModule pm in p.Modules)
            {
                ConfigNode m = n.AddNode("MODULE");
                m.AddValue("name", pm.GetType().Name);
                foreach (FieldInfo f in Fields(pm.GetType())) if (f.GetValue(pm) != null) m.AddValue(f.Name, f.GetValue(pm));
                if (pm is ModuleEngines e) { m.AddValue("isp", e.atmosphereCurve.Evaluate(0)); m.AddValue("ispASL", e.atmosphereCurve.Evaluate(1)); }
                if (pm is ModuleRCS rcs) m.AddValue("thrusters", rcs.thrusterTransforms.Count);
                if (pm is ModuleDockingNode d && d.otherNode != null) m.AddValue("dockedTo", parts.IndexOf(d.otherNode.part));
                var props = pm is ModuleEngines me ? me.propellants : pm is ModuleRCS mr ? mr.propellants : new List<Propellant>();
                foreach (Propellant pr in props) { var x = m.AddNode("PROPELLANT"); x.AddValue("name", pr.name); x.AddValue("ratio", pr.ratio); }
                foreach (var mr2 in pm.resHandler.inputResources) { var x = m.AddNode("INPUT_RESOURCE"); x.AddValue("name", mr2.name); x.AddValue("rate", mr2.rate); }
                foreach (var mr2 in pm.resHandler.outputResources) { var x = m.AddNode("OUTPUT_RESOURCE"); x.AddValue("name", mr2.name); x.AddValue("rate", mr2.rate); }
            }
            foreach (PartResource res in p.Resources)
            {
                ConfigNode x = n.AddNode("RESOURCE");
                x.AddValue("name", res.resourceName); x.AddValue("amount", res.amount); x.AddValue("maxAmount", res.maxAmount); x.AddValue("flowState", res.flowState);
            }
        }
    }
}

public partial class FlightGlobals
{
    public static void ForceSetActiveVessel(Vessel v) { ActiveVessel = v; }

    // Cheats: put the active ship on an orbit (angles in degrees, mean anomaly in radians) ...
    public void SetShipOrbit(int bodyIndex, double ecc, double sma, double inc, double lan, double mna, double argPe, double ut)
    {
        Vessel v = ActiveVessel;
        if (v == null) return;
        v.mainBody = Bodies[bodyIndex];
        var o = new Orbit(inc, ecc, sma, lan, argPe, mna, ut, v.mainBody);
        double now = Planetarium.GetUniversalTime();
        Place(v, o.getRelativePositionAtUT(now), o.getOrbitalVelocityAtUT(now));
    }

    // ... or beside a target: offset in world axes, relVel relative to it.
    public void SetShipOrbitRendezvous(Vessel target, Vector3d offset, Vector3d relVel)
    {
        Vessel v = ActiveVessel;
        if (v == null || target == null) return;
        v.mainBody = target.mainBody;
        Place(v, target.pos + offset, target.vel + relVel);
    }

    static void Place(Vessel v, Vector3d pos, Vector3d vel)
    {
        v.pos = pos; v.vel = vel; v.omega = Vector3d.zero;
        v.LandedOrSplashed = false;
        v.situation = Vessel.Situations.ORBITING;
        FlightModel.Refresh(v);
    }

    public void SetVesselTarget(ITargetable t, bool overrideInputLock = false) { if (ActiveVessel != null) ActiveVessel.targetObject = t; }
}
