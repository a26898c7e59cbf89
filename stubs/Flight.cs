/*
 * Stand-in for KSP's flight physics, written for this add-on. It is not the game. A plain model:
 * each vessel is one rigid body under its main body's gravity, engine thrust (fuel drawn through
 * the crossfeed tree, flame-out when dry), RCS, drag in air (more with open chutes), torque from
 * wheels, RCS, gimbals and control surfaces, stock SAS, the ground (landed ships ride the
 * turning body; a ship that meets it too fast breaks up), sphere-of-influence changes, power and docking. Units: m, s, t, kN.
 *
 * The host calls Tick(dt) once per physics step and Rails(ut) once per frame of on-rails warp,
 * both after setting Planetarium.UT (and the bodies) to the end of the step.
 * Signs (shared/bettercontroller.md 3.3): positive pitch/roll/yaw turn the ship about
 * +right/+up/+forward of its ReferenceTransform; positive X/Y/Z push it toward
 * -right/-forward/-up. MOI and angularVelocityD are in ReferenceTransform axes (x pitch,
 * y roll, z yaw).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Moves every vessel as one rigid body whose state is pos and vel relative to mainBody, plus rot
/// and omega in world axes. Tick shifts the floating origin onto the active vessel and runs Step on
/// each live vessel: control input, SAS, forces, power, then either holding a landed ship on the
/// turning ground or kick-drift-kick integration with sphere-of-influence change and touchdown or
/// crash. After the steps, Tick updates loading and docking. Rails instead walks packed ships along
/// their orbit patches or holds them on the ground. Refresh derives from that state every readout,
/// transform, rigid-body velocity, orbit and situation the add-on reads, and Feedback takes back
/// changes written to the root part's rigid body before the next step's forces.
/// </summary>
public static class FlightModel
{
    const double G0 = 9.80665;

    // Floating origin: where the Sun-centred frame's zero sits in world coordinates. Kept so
    // that the active vessel is at the world origin at the start of each step, as the game keeps
    // it near, so that float Transform positions stay precise.
    internal static Vector3d origin;

    static void Recentre()
    {
        Vessel a = FlightGlobals.ActiveVessel;
        if (a != null && a.mainBody != null) origin -= a.mainBody.position + a.pos;
    }

    // ---- one physics step ----

    public static void Tick(double dt)
    {
        double ut = Planetarium.GetUniversalTime();
        Recentre();
        foreach (Vessel v in FlightGlobals.Vessels.ToArray())
            if (v.state != Vessel.State.DEAD && v.parts.Count > 0) Step(v, dt, ut);
        Load();
        Docking();
    }

    // Ships beyond loading range of the active one (2.3 km in, 2.5 km out) are unloaded and
    // packed, out of VesselsLoaded; they still move.
    static void Load()
    {
        Vessel a = FlightGlobals.ActiveVessel;
        foreach (Vessel v in FlightGlobals.Vessels)
        {
            v.loaded = a == null || v == a || (v.CoMD - a.CoMD).magnitude < (v.loaded ? 2500 : 2300);
            if (!v.loaded) v.packed = true;
            if (v.loaded != FlightGlobals.VesselsLoaded.Contains(v)) { if (v.loaded) FlightGlobals.VesselsLoaded.Add(v); else FlightGlobals.VesselsLoaded.Remove(v); }
        }
    }

    static void Step(Vessel v, double dt, double ut)
    {
        v.packed = false;
        // once a second: the delta-v readout, and the active ship's patches ahead
        if (ut - v.dvAt > 1)
        {
            v.dvDirty = true;
            if (v == FlightGlobals.ActiveVessel) v.patchedConicSolver.UpdateFlightPlan();
        }
        Feedback(v);
        v.UpdateResourceSetsIfDirty();
        FlightCtrlState s = new FlightCtrlState();
        if (v == FlightGlobals.ActiveVessel)
        {
            var i = FlightInputHandler.state;
            s.pitch = i.pitch; s.yaw = i.yaw; s.roll = i.roll; s.pitchTrim = i.pitchTrim; s.yawTrim = i.yawTrim; s.rollTrim = i.rollTrim;
            s.X = i.X; s.Y = i.Y; s.Z = i.Z; s.mainThrottle = i.mainThrottle;
        }
        v.OnFlyByWire(s);
        Sas(v, s);
        double m = Math.Max(v.Mass, 1e-3);
        Vector3d up = v.pos.normalized, force = Engines(v, s, dt) + Rcs(v, s, dt) + Drag(v, dt);
        Power(v, s, dt);
        double g = v.mainBody.gravParameter / v.pos.sqrMagnitude;
        if (v.LandedOrSplashed)
        {
            bool held = v.parts.Exists(p => p.FindModuleImplementing<LaunchClamp>() != null);
            if (held || Vector3d.Dot(force, up) <= m * g)
            {
                Hold(v);
                if (v.situation != Vessel.Situations.PRELAUNCH) v.missionTime += dt;
                Refresh(v);
                return;
            }
            v.LandedOrSplashed = false;
            v.situation = Vessel.Situations.FLYING;
        }
        else Rotate(v, s, dt);
        Vector3d c1 = v.Com(), a = force / m;
        v.pos += v.rot * (c1 - v.com);
        v.com = c1;
        // kick-drift-kick
        v.vel += (Gravity(v) + a) * (dt / 2);
        v.pos += v.vel * dt;
        v.vel += (Gravity(v) + a) * (dt / 2);
        v.missionTime += dt;
        bool soi = ChangeSoi(v, ut);
        Refresh(v);
        if (soi) v.patchedConicSolver.UpdateFlightPlan();
        double surf = v.mainBody.ocean ? Math.Max(v.terrainAltitude, 0) : v.terrainAltitude;
        if (v.verticalSpeed < 0 && v.altitude - surf - Bottom(v) <= 0)
        {
            if (v.srfSpeed > CrashTolerance && !CheatOptions.NoCrashDamage) { Crash(v); return; }
            SetDown(v, false);
            v.situation = v.mainBody.ocean && v.terrainAltitude < 0 ? Vessel.Situations.SPLASHED : Vessel.Situations.LANDED;
            Refresh(v);
        }
    }

    // Meeting the ground faster than this (m/s, the same for every part) breaks a ship up.
    const double CrashTolerance = 20;

    // The ship breaks up on the ground, as in the game: it is gone, and the log and the screen say so.
    static void Crash(Vessel v)
    {
        // Unlike the game, where only parts that hit above their own tolerance explode and the
        // rest of the ship may survive, the whole vessel is removed here once its surface speed
        // exceeds the one fixed limit.
        string msg = v.vesselName + " crashed on " + v.mainBody.bodyName + " at " + v.srfSpeed.ToString("0") + " m/s";
        Debug.Log("[Flight] " + msg);
        ScreenMessages.PostScreenMessage(msg, 5);
        v.Remove(null);
    }

    static Vector3d Gravity(Vessel v) { return v.pos * (-v.mainBody.gravParameter / Math.Pow(v.pos.sqrMagnitude, 1.5)); }

    // The add-on's cheats write the parts' rigid bodies; take their changes back.
    static void Feedback(Vessel v)
    {
        Rigidbody rb = v.rootPart.Rigidbody;
        Vector3d dv = (Vector3d)rb.velocity - (Vector3d)(Vector3)v.vel;
        if (dv.sqrMagnitude > 0 && !v.LandedOrSplashed) v.vel += dv;
        if (((Vector3d)rb.angularVelocity - (Vector3d)(Vector3)v.omega).sqrMagnitude > 0) v.omega = rb.angularVelocity;
    }

    static Vector3d Up(Part p) { return p.vessel.rot * (p.localRot * Vector3d.up); }
    internal static double Arm(Part p) { return p.vessel != null ? (p.localPos - p.vessel.com).magnitude : 0; }
    internal static bool Charged(Vessel v)
    {
        if (CheatOptions.InfiniteElectricity) return true;
        foreach (Part p in v.parts) { var r = p.Resources.Get(PartResourceLibrary.ElectricityHashcode); if (r != null && r.amount > 0.01) return true; }
        return false;
    }

    // ---- resources ----

    // Takes units of a resource from the parts, each in proportion to what it holds.
    static void Draw(IEnumerable<Part> set, int id, double units)
    {
        var rs = new List<PartResource>();
        double have = 0;
        foreach (Part p in set) { var r = p.Resources.Get(id); if (r != null && r.flowState && r.amount > 0) { rs.Add(r); have += r.amount; } }
        if (units <= 0 || have <= 0) return;
        double f = Math.Min(1, units / have);
        foreach (var r in rs) r.amount -= r.amount * f;
    }

    // Burns mass t of the propellant mix for an engine on part p; returns the share it got (0..1).
    static double Burn(Part p, List<Propellant> props, double mass)
    {
        double perUnit = 0, share = 1;
        foreach (var pr in props) perUnit += pr.ratio * PartResource.DensityOf(pr.name);
        double k = perUnit > 0 ? mass / perUnit : 0;
        foreach (var pr in props)
        {
            double have, max;
            p.GetConnectedResourceTotals(pr.id, pr.GetFlowMode(), out have, out max, true);
            if (CheatOptions.InfinitePropellant && max > 0) have = double.MaxValue;
            share = Math.Min(share, have <= 1e-9 ? 0 : k > 0 ? have / (pr.ratio * k) : 1);
        }
        if (share > 0 && !CheatOptions.InfinitePropellant) foreach (var pr in props) Draw(p.FlowSet(pr.GetFlowMode()), pr.id, pr.ratio * k * share);
        return share;
    }

    // ---- forces (world axes, kN) ----

    static Vector3d Engines(Vessel v, FlightCtrlState s, double dt)
    {
        Vector3d f = Vector3d.zero;
        float atm = (float)(Pressure(v) / 101.325);
        foreach (var e in v.FindPartModulesImplementing<ModuleEngines>())
        {
            if (!e.EngineIgnited || !e.isEnabled) { e.requestedThrottle = e.currentThrottle = e.finalThrust = 0; continue; }
            float thr = e.throttleLocked ? 1 : Mathf.Clamp01(s.mainThrottle);
            e.requestedThrottle = e.currentThrottle = thr;
            double ispV = Math.Max(e.atmosphereCurve.Evaluate(0), 1), mdot = e.maxThrust * e.thrustPercentage / 100 * thr / (ispV * G0);
            e.realIsp = e.atmosphereCurve.Evaluate(atm);
            double got = Burn(e.part, e.propellants, mdot * dt);
            e.flameout = got <= 0;
            e.finalThrust = (float)(mdot * got * e.realIsp * G0);
            f += Up(e.part) * e.finalThrust;
        }
        return f;
    }

    static Vector3d Rcs(Vessel v, FlightCtrlState s, double dt)
    {
        if (!v.ActionGroups[KSPActionGroup.RCS]) return Vector3d.zero;
        Vector3d local = new Vector3d(-Mathf.Clamp(s.X, -1, 1), -Mathf.Clamp(s.Z, -1, 1), -Mathf.Clamp(s.Y, -1, 1));
        double use = Math.Abs(local.x) + Math.Abs(local.y) + Math.Abs(local.z) + Math.Abs(s.pitch) + Math.Abs(s.yaw) + Math.Abs(s.roll), f = 0;
        foreach (var r in v.FindPartModulesImplementing<ModuleRCS>())
            if (r.Force > 0) f += r.Force * Burn(r.part, r.propellants, r.Force * use / (r.isp * G0) * dt);
        return RefRot(v) * local * f;
    }

    static double Pressure(Vessel v)
    {
        var b = v.mainBody;
        double h = v.pos.magnitude - b.Radius;
        // The game reads each body's pressure curve. Here pressure falls exponentially from sea
        // level to e^-12.5 of it at the top of the atmosphere and is 0 above. With Kerbin's
        // 101.325 kPa and 70 km, an altitude of 35 km gives 101.325 × e^-6.25 ≈ 0.20 kPa.
        return !b.atmosphere || h >= b.atmosphereDepth ? 0 : b.atmospherePressureSeaLevel * Math.Exp(-Math.Max(h, 0) * 12.5 / b.atmosphereDepth);
    }

    // Drag on the air speed; armed chutes open partly in air below 300 m/s, fully low down.
    static Vector3d Drag(Vessel v, double dt)
    {
        // Area comes from the part count alone, 0.6 plus 0.05 per part, so a ten-part ship has 1.1
        // before chutes are added. The game instead builds drag from each part's drag cube and its
        // orientation to the airflow, so shape and attitude change nothing here.
        double p = Pressure(v), area = 0.6 + 0.05 * v.parts.Count;
        foreach (var c in v.FindPartModulesImplementing<ModuleParachute>())
        {
            if (c.deploymentState == ModuleParachute.deploymentStates.ACTIVE && p > 0.04 * 101.325 && v.srfSpeed < 300) c.deploymentState = ModuleParachute.deploymentStates.SEMIDEPLOYED;
            if (c.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED && v.radarAltitude < c.deployAltitude) c.deploymentState = ModuleParachute.deploymentStates.DEPLOYED;
            if (c.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED) area += c.area * 0.1;
            if (c.deploymentState == ModuleParachute.deploymentStates.DEPLOYED) area += c.area;
        }
        Vector3d srf = v.vel - Vector3d.Cross(Spin(v.mainBody), v.pos);
        double q = 0.5 * 1.225 * p / 101.325 * srf.sqrMagnitude / 1000, m = Math.Max(v.Mass, 1e-3);
        // never more than stops the ship in the air this step
        return -srf.normalized * Math.Min(q * area, m * srf.magnitude / dt);
    }

    // ---- attitude ----

    static QuaternionD RefRot(Vessel v) { return v.rot * v.GetReferenceTransformPart().localRot; }

    // Full torque per ReferenceTransform axis (x pitch, y roll, z yaw), kN m.
    static Vector3d Torque(Vessel v)
    {
        Vector3d t = Vector3d.zero;
        bool rcs = v.ActionGroups[KSPActionGroup.RCS];
        foreach (Part p in v.parts)
            foreach (var m in p.Modules)
            {
                var tp = m as ITorqueProvider;
                if (tp == null || (m is ModuleRCS && !rcs)) continue;
                Vector3 pos, neg;
                tp.GetPotentialTorque(out pos, out neg);
                t += new Vector3d(Math.Abs(pos.x), Math.Abs(pos.y), Math.Abs(pos.z));
            }
        return t;
    }

    static void Rotate(Vessel v, FlightCtrlState s, double dt)
    {
        QuaternionD r = RefRot(v);
        Vector3d t = Torque(v), w = QuaternionD.Inverse(r) * v.omega, u = Cmd(s);
        for (int i = 0; i < 3; i++) w[i] += u[i] * t[i] / Math.Max(v.MOI[i], 0.01) * dt;
        v.omega = r * w;
        double ang = v.omega.magnitude * dt * 180 / Math.PI;
        if (ang > 0) v.rot = (QuaternionD.AngleAxis(ang, v.omega) * v.rot).normalized;
    }

    static Vector3d Cmd(FlightCtrlState s) { return new Vector3d(Mathf.Clamp(s.pitch, -1, 1), Mathf.Clamp(s.roll, -1, 1), Mathf.Clamp(s.yaw, -1, 1)); }

    // Stock SAS: with no other rotation input, turns to the locked rotation or the mode's direction.
    static void Sas(Vessel v, FlightCtrlState s)
    {
        var ap = v.Autopilot;
        if (!v.ActionGroups[KSPActionGroup.SAS] || v.LandedOrSplashed || !ap.CanSetMode(ap.Mode)) return;
        QuaternionD r = RefRot(v);
        if (Cmd(s).sqrMagnitude > 1e-4) { if (ap.Mode == VesselAutopilot.AutopilotMode.StabilityAssist) ap.SAS.LockRotation(r); return; }
        QuaternionD goal = ap.SAS.lockedRotation;
        Vector3d? dir = SasDir(v);
        if (dir != null) goal = QuaternionD.FromToRotation(r * Vector3d.up, dir.Value) * r;
        double ang;
        Vector3d axis, w = QuaternionD.Inverse(r) * v.omega, t = Torque(v), u = Vector3d.zero;
        (QuaternionD.Inverse(r) * goal).ToAngleAxis(out ang, out axis);
        Vector3d e = axis * (ang * Math.PI / 180);
        for (int i = 0; i < 3; i++)
        {
            double a = Math.Max(t[i] / Math.Max(v.MOI[i], 0.01), 1e-6);
            double want = Math.Sign(e[i]) * Math.Min(2 * Math.Abs(e[i]), Math.Sqrt(a * Math.Abs(e[i])));
            u[i] = Math.Max(-1, Math.Min(1, (want - w[i]) * 8 / a));
        }
        s.pitch = (float)u.x; s.roll = (float)u.y; s.yaw = (float)u.z;
    }

    static Vector3d? SasDir(Vessel v)
    {
        Vector3d vel = v.vel, up = v.pos.normalized, n = Vector3d.Cross(vel, up).normalized;
        var tgt = v.targetObject != null ? v.targetObject.GetTransform() : null;
        switch (v.Autopilot.Mode)
        {
            case VesselAutopilot.AutopilotMode.Prograde: return vel.normalized;
            case VesselAutopilot.AutopilotMode.Retrograde: return -vel.normalized;
            case VesselAutopilot.AutopilotMode.Normal: return n;
            case VesselAutopilot.AutopilotMode.Antinormal: return -n;
            case VesselAutopilot.AutopilotMode.RadialOut: return Vector3d.Cross(n, vel).normalized;
            case VesselAutopilot.AutopilotMode.RadialIn: return -Vector3d.Cross(n, vel).normalized;
            case VesselAutopilot.AutopilotMode.Target: return tgt != null ? ((Vector3d)tgt.position - v.CoMD).normalized : (Vector3d?)null;
            case VesselAutopilot.AutopilotMode.AntiTarget: return tgt != null ? (v.CoMD - (Vector3d)tgt.position).normalized : (Vector3d?)null;
            case VesselAutopilot.AutopilotMode.Maneuver: return v.patchedConicSolver.maneuverNodes[0].GetBurnVector(v.orbit).normalized;
            default: return null;
        }
    }

    // ---- power ----

    static double Rate(List<ModuleResource> l) { double r = 0; foreach (var x in l) if (x.name == "ElectricCharge") r += x.rate; return r; }

    static void Power(Vessel v, FlightCtrlState s, double dt)
    {
        double gen = 0, use = 0, sun = Sunlight(v), cmd = Math.Abs(Cmd(s).x) + Math.Abs(Cmd(s).y) + Math.Abs(Cmd(s).z);
        foreach (Part p in v.parts)
            foreach (var m in p.Modules)
            {
                if (!m.isEnabled) continue;
                if (m is ModuleCommand) use += Rate(m.resHandler.inputResources);
                if (m is ModuleReactionWheel w && w.State == ModuleReactionWheel.WheelState.Active) use += Rate(m.resHandler.inputResources) * Math.Min(1, cmd);
                if (m is ModuleDeployableSolarPanel sp)
                    gen += sp.flowRate = sp.deployState == ModuleDeployablePart.DeployState.EXTENDED ? (float)(sp.chargeRate * sun) : 0;
                if (m is ModuleGenerator g && (g.isAlwaysActive || g.generatorIsActive)) gen += Rate(m.resHandler.outputResources) * (g.isThrottleControlled ? g.throttle : 1);
                if (m is ModuleAlternator a)
                    foreach (var e in p.FindModulesImplementing<ModuleEngines>()) if (e.EngineIgnited && e.finalThrust > 0) { gen += a.outputRate * e.currentThrottle; break; }
            }
        double net = (gen - (CheatOptions.InfiniteElectricity ? 0 : use)) * dt;
        if (net < 0) { Draw(v.parts, PartResourceLibrary.ElectricityHashcode, -net); return; }
        foreach (Part p in v.parts)
        {
            var r = p.Resources.Get(PartResourceLibrary.ElectricityHashcode);
            if (r == null || net <= 0) continue;
            double add = Math.Min(net, r.maxAmount - r.amount);
            r.amount += add; net -= add;
        }
    }

    // 1 in full sun at the home planet's distance, 0 in the main body's shadow.
    static double Sunlight(Vessel v)
    {
        CelestialBody sun = Planetarium.fetch.Sun, b = v.mainBody;
        // In the Sun's own sphere of influence the light is always full, whatever the distance.
        if (sun == null || b == sun) return 1;
        Vector3d d = sun.position - v.CoMD, c = b.position - v.CoMD;
        double t = Vector3d.Dot(c, d.normalized);
        if (t > 0 && (c - d.normalized * t).magnitude < b.Radius) return 0;
        // Output depends only on shadow and distance. The main body's shadow is a cylinder of its
        // radius behind it, and light falls with the square of distance from 13599840256 m, the
        // orbit radius Kerbin gets in SolarSystem.Build. Panel orientation is ignored, unlike the
        // game, where a panel's output follows its angle to the Sun.
        return Math.Pow(13599840256.0 / d.magnitude, 2);
    }

    // ---- the ground ----

    // The body's rotation axis, signed so that axis x r points east.
    static Vector3d Axis(CelestialBody b)
    {
        Vector3d a = (b.GetWorldSurfacePosition(90, 0, 0) - b.position).normalized;
        Vector3d p0 = b.GetWorldSurfacePosition(0, 0, 0), p1 = b.GetWorldSurfacePosition(0, 1, 0);
        return Vector3d.Dot(Vector3d.Cross(a, p0 - b.position), p1 - p0) < 0 ? -a : a;
    }

    // Rotation rate vector of a body (rad/s).
    static Vector3d Spin(CelestialBody b) { return b.rotates && b.rotationPeriod > 0 ? Axis(b) * (2 * Math.PI / b.rotationPeriod) : Vector3d.zero; }

    static QuaternionD SurfaceFrame(CelestialBody b, Vector3d up)
    {
        Vector3d pole = (b.GetWorldSurfacePosition(90, 0, 0) - b.position).normalized;
        return QuaternionD.LookRotation(Vector3d.Exclude(up, pole), up);
    }

    // How far the lowest part reaches below the centre of mass.
    static double Bottom(Vessel v)
    {
        double b = 0;
        Vector3d down = -v.pos.normalized;
        foreach (Part p in v.parts) b = Math.Max(b, Vector3d.Dot(v.rot * (p.localPos - v.com), down));
        return b + 0.5;
    }

    // Puts a ship down on the ground where it is (or, from the save, at its lat/lon), standing on
    // its lowest part, and keeps it turning with the body.
    internal static void SetDown(Vessel v, bool fromSave)
    {
        var b = v.mainBody;
        if (!fromSave)
        {
            Vector3d w = b.position + v.pos;
            v.landLat = b.GetLatitude(w); v.landLon = b.GetLongitude(w);
            v.srfRot = QuaternionD.Inverse(SurfaceFrame(b, v.pos.normalized)) * v.rot;
        }
        v.LandedOrSplashed = true;
        v.landAlt = 0;
        Hold(v);
        double t = b.TerrainAltitude(v.landLat, v.landLon, true);
        v.landAlt = (b.ocean ? Math.Max(t, 0) : t) + Bottom(v);
        Hold(v);
    }

    // After a split on the ground: a piece left standing stays down, one above it flies (falls).
    internal static void Settle(Vessel v)
    {
        bool down = v.LandedOrSplashed;
        var sit = v.situation;
        v.LandedOrSplashed = false;
        Refresh(v);
        if (!down) return;
        double surf = v.mainBody.ocean ? Math.Max(v.terrainAltitude, 0) : v.terrainAltitude;
        if (v.altitude - surf - Bottom(v) < 0.3) { SetDown(v, false); v.situation = sit; Refresh(v); }
        else v.situation = Vessel.Situations.FLYING;
    }

    static void Hold(Vessel v)
    {
        var b = v.mainBody;
        v.pos = b.GetWorldSurfacePosition(v.landLat, v.landLon, v.landAlt) - b.position;
        v.rot = SurfaceFrame(b, v.pos.normalized) * v.srfRot;
        v.omega = Spin(b);
        v.vel = Vector3d.Cross(v.omega, v.pos);
    }

    // ---- spheres of influence ----

    static bool ChangeSoi(Vessel v, double ut)
    {
        var b = v.mainBody;
        if (b.referenceBody != null && b.referenceBody != b && b.sphereOfInfluence > 0 && v.pos.magnitude > b.sphereOfInfluence)
        {
            v.pos += b.position - b.referenceBody.position;
            v.vel += b.orbit.getOrbitalVelocityAtUT(ut);
            v.mainBody = b.referenceBody;
            return true;
        }
        foreach (var c in b.orbitingBodies)
        {
            Vector3d r = b.position + v.pos - c.position;
            if (r.magnitude >= c.sphereOfInfluence) continue;
            v.pos = r;
            v.vel -= c.orbit.getOrbitalVelocityAtUT(ut);
            v.mainBody = c;
            return true;
        }
        return false;
    }

    // ---- docking ----

    static bool Compatible(ModuleDockingNode a, ModuleDockingNode b)
    {
        if (a.nodeTypes.Count == 0 || b.nodeTypes.Count == 0) return a.nodeType == b.nodeType;
        return a.nodeTypes.Overlaps(b.nodeTypes);
    }

    // Two free compatible ports of different ships, face to face within acquire range and closing
    // slowly, dock; the active ship (else the heavier) is the docker.
    static void Docking()
    {
        var free = new List<ModuleDockingNode>();
        foreach (Vessel v in FlightGlobals.VesselsLoaded)
            foreach (var n in v.FindPartModulesImplementing<ModuleDockingNode>())
            {
                if (n.state == "Disengage" && (n.partner == null || n.partner.vessel == null || (v.WorldPos(n.part) - n.partner.vessel.WorldPos(n.partner)).magnitude > 2))
                { n.state = "Ready"; n.partner = null; }
                if (n.otherNode == null && n.state.StartsWith("Ready") && !v.LandedOrSplashed) free.Add(n);
            }
        for (int i = 0; i < free.Count; i++)
            for (int j = i + 1; j < free.Count; j++)
            {
                ModuleDockingNode a = free[i], b = free[j];
                Vessel va = a.vessel, vb = b.vessel;
                if (va == vb || !Compatible(a, b)) continue;
                Vector3d d = vb.WorldPos(b.part) - va.WorldPos(a.part);
                if (d.magnitude > Math.Max(a.acquireRange, b.acquireRange) || Vector3d.Dot(Up(a.part), Up(b.part)) > -0.966
                    || (va.vel - vb.vel).magnitude > 1) continue;
                bool aDocks = va == FlightGlobals.ActiveVessel || (vb != FlightGlobals.ActiveVessel && va.Mass >= vb.Mass);
                if (aDocks) va.Dock(a, b); else vb.Dock(b, a);
                return;
            }
    }

    // ---- on rails ----

    public static void Rails(double ut)
    {
        Recentre();
        foreach (Vessel v in FlightGlobals.Vessels.ToArray())
        {
            if (v.state == Vessel.State.DEAD || v.parts.Count == 0) continue;
            double dt = double.IsNaN(v.lastUT) ? 0 : ut - v.lastUT;
            if (!v.packed) { v.packed = true; v.omega = Vector3d.zero; v.patchedConicSolver.UpdateFlightPlan(); }
            bool soi = false;
            if (v.LandedOrSplashed) Hold(v);
            else
            {
                Orbit o = v.orbit;
                for (int k = 0; k < 10 && o.nextPatch != null && ut > o.EndUT
                    && (o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER || o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE); k++)
                    o = o.nextPatch;
                v.mainBody = o.referenceBody;
                v.pos = o.getRelativePositionAtUT(ut);
                v.vel = o.getOrbitalVelocityAtUT(ut);
                soi = o != v.orbit | ChangeSoi(v, ut);
                if (soi) { v.orbit = new Orbit(); v.orbit.UpdateFromStateVectors(v.pos, v.vel, v.mainBody, ut); }
            }
            Power(v, new FlightCtrlState(), dt);
            if (v.situation != Vessel.Situations.PRELAUNCH) v.missionTime += dt;
            Refresh(v, v.LandedOrSplashed);
            if (soi) v.patchedConicSolver.UpdateFlightPlan();
        }
        Load();
    }

    // ---- what the add-on reads ----

    // Recomputes every derived field from the vessel's motion (and its orbit when asked).
    internal static void Refresh(Vessel v, bool orbit = true)
    {
        var b = v.mainBody;
        double ut = Planetarium.GetUniversalTime();
        v.lastUT = ut;
        v.com = v.Com();
        v.totalMass = v.Mass;
        v.CoMD = b.position + v.pos;
        v.obt_velocity = v.vel;
        v.obt_speed = v.vel.magnitude;
        Vector3d up = v.pos.normalized;
        v.altitude = v.pos.magnitude - b.Radius;
        v.latitude = b.GetLatitude(v.CoMD);
        v.longitude = b.GetLongitude(v.CoMD);
        v.terrainAltitude = b.TerrainAltitude(v.latitude, v.longitude, true);
        v.radarAltitude = v.altitude - v.terrainAltitude;
        v.srf_velocity = v.vel - Vector3d.Cross(Spin(b), v.pos);
        v.srfSpeed = v.srf_velocity.magnitude;
        v.verticalSpeed = Vector3d.Dot(v.vel, up);
        v.horizontalSrfSpeed = Vector3d.Exclude(up, v.srf_velocity).magnitude;
        v.dynamicPressurekPa = 0.5 * 1.225 * Pressure(v) / 101.325 * v.srfSpeed * v.srfSpeed / 1000;
        QuaternionD sf = SurfaceFrame(b, up);
        v.north = sf * Vector3d.forward;
        v.east = Vector3d.Cross(Axis(b), up).normalized;

        Part rp = v.GetReferenceTransformPart();
        QuaternionD rr = RefRot(v), inv = QuaternionD.Inverse(rp.localRot);
        v.ReferenceTransform.position = v.WorldPos(rp);
        v.ReferenceTransform.rotation = rr;
        v.angularVelocityD = QuaternionD.Inverse(rr) * v.omega;
        Vector3d moi = Vector3d.zero;
        foreach (Part p in v.parts)
        {
            double m = p.Mass;
            Vector3d r = inv * (p.localPos - v.com);
            // Inertia treats each part as a point mass at its offset from the centre of mass, in
            // the reference part's axes, plus a fixed term of 0.18, 0.2 and 0.18 per tonne. The
            // game's physics derives it from the parts' colliders instead, so part size and shape
            // do not matter here.
            moi += new Vector3d(r.y * r.y + r.z * r.z + 0.18, r.x * r.x + r.z * r.z + 0.2, r.x * r.x + r.y * r.y + 0.18) * m;
            p.transform.position = v.WorldPos(p);
            p.transform.rotation = v.rot * p.localRot;
            p.Rigidbody.velocity = v.vel;
            p.Rigidbody.angularVelocity = v.omega;
            foreach (var n in p.FindModulesImplementing<ModuleDockingNode>())
            {
                n.nodeTransform.position = p.transform.position;
                n.nodeTransform.rotation = (QuaternionD)p.transform.rotation * QuaternionD.AngleAxis(-90, Vector3d.right);
            }
        }
        v.MOI = moi;
        if (orbit) v.orbit.UpdateFromStateVectors(v.pos, v.vel, b, ut);
        if (!v.LandedOrSplashed)
        {
            Orbit o = v.orbit;
            v.situation = b.atmosphere && v.altitude < b.atmosphereDepth ? Vessel.Situations.FLYING
                : o.eccentricity >= 1 || (b.sphereOfInfluence > 0 && o.ApR > b.sphereOfInfluence) ? Vessel.Situations.ESCAPING
                : o.PeA < (b.atmosphere ? b.atmosphereDepth : 0) ? Vessel.Situations.SUB_ORBITAL : Vessel.Situations.ORBITING;
        }
        v.IsControllable = v.parts.Exists(p => p.FindModuleImplementing<ModuleCommand>() != null && p.protoModuleCrew.Count >= p.FindModuleImplementing<ModuleCommand>().minimumCrew);
        if (v.dvDirty) DeltaV(v);
    }

    // ---- delta-v per stage: fire the stages in turn and burn each stage's reachable fuel; a row for each stage with engines burning ----

    static void DeltaV(Vessel v)
    {
        v.dvDirty = false;
        v.dvAt = Planetarium.GetUniversalTime();
        v.UpdateResourceSetsIfDirty();
        var b = v.mainBody;
        double g = b.GeeASL > 0 ? b.GeeASL * G0 : b.gravParameter / (b.Radius * b.Radius), atm = Pressure(v) / 101.325, total = 0;
        var here = new HashSet<Part>(v.parts);
        var amt = new Dictionary<PartResource, double>();
        foreach (Part p in v.parts) foreach (var r in p.Resources) amt[r] = r.amount;
        var lit = v.FindPartModulesImplementing<ModuleEngines>().FindAll(e => e.EngineIgnited);
        var rows = new List<DeltaVStageInfo>();
        for (int s = v.currentStage; s >= 0; s--)
        {
            if (s < v.currentStage)
                foreach (Part p in new List<Part>(here))
                {
                    if (p.inverseStage != s || !here.Contains(p)) continue;
                    bool clamp = p.FindModuleImplementing<LaunchClamp>() != null;
                    var d = p.FindModuleImplementing<ModuleDecouplerBase>();
                    if (clamp || (d != null && !d.isDecoupled && d.stagingEnabled && p.parent != null)) here.ExceptWith(Vessel.Subtree(p));
                    foreach (var e in p.FindModulesImplementing<ModuleEngines>()) if (!lit.Contains(e)) lit.Add(e);
                }
            var eng = lit.FindAll(e => here.Contains(e.part) && e.isEnabled);
            double fv = 0, fa = 0, fn = 0, mdot = 0;
            var rate = new Dictionary<string, double>();
            var pool = new HashSet<Part>();
            foreach (var e in eng)
            {
                double ispV = Math.Max(e.atmosphereCurve.Evaluate(0), 1), t = e.maxThrust * e.thrustPercentage / 100, md = t / (ispV * G0), per = 0;
                fv += t; fa += md * e.atmosphereCurve.Evaluate(1) * G0; fn += md * e.atmosphereCurve.Evaluate((float)atm) * G0; mdot += md;
                foreach (var pr in e.propellants) per += pr.ratio * PartResource.DensityOf(pr.name);
                foreach (var pr in e.propellants)
                {
                    double u; rate.TryGetValue(pr.name, out u); rate[pr.name] = u + md * pr.ratio / per;
                    pool.UnionWith(pr.GetFlowMode() == ResourceFlowMode.NO_FLOW ? new[] { e.part } : (IEnumerable<Part>)e.part.crossfeedPartSet.parts);
                }
            }
            pool.IntersectWith(here);
            double m0 = 0, time = double.MaxValue;
            foreach (Part p in here) { m0 += p.dryMass; foreach (var r in p.Resources) m0 += amt[r] * r.Density; }
            foreach (var kv in rate)
            {
                double have = 0;
                foreach (Part p in pool) { var r = p.Resources[kv.Key]; if (r != null) have += amt[r]; }
                time = Math.Min(time, have / kv.Value);
            }
            if (eng.Count == 0 || rate.Count == 0) time = 0;
            foreach (var kv in rate)
            {
                double have = 0;
                foreach (Part p in pool) { var r = p.Resources[kv.Key]; if (r != null) have += amt[r]; }
                foreach (Part p in pool) { var r = p.Resources[kv.Key]; if (r != null && have > 0) amt[r] -= amt[r] / have * kv.Value * time; }
            }
            double m1 = m0 - mdot * time, ln = m1 > 0 && time > 0 ? Math.Log(m0 / m1) : 0;
            var row = new DeltaVStageInfo
            {
                stage = s, stageBurnTime = time, deltaVinVac = mdot > 0 ? fv / mdot * ln : 0, deltaVatASL = mdot > 0 ? fa / mdot * ln : 0,
                deltaVActual = mdot > 0 ? fn / mdot * ln : 0, TWRVac = m0 > 0 ? fv / (m0 * g) : 0, TWRASL = m0 > 0 ? fa / (m0 * g) : 0
            };
            total += row.deltaVActual;
            if (eng.Count > 0) rows.Add(row);
        }
        v.VesselDeltaV.OperatingStageInfo = rows;
        v.VesselDeltaV.TotalDeltaVActual = total;
        v.VesselDeltaV.IsReady = true;
    }
}
