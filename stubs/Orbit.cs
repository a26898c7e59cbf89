/*
 * Stand-in for KSP's Orbit, PatchedConicSolver and ManeuverNode, written for this add-on. It is
 * not the game. Two-body Kepler orbits (elliptic and hyperbolic) in the world frame described in
 * Bodies.cs; patches chained through spheres of influence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Orbit
{
    public enum PatchTransitionType { INITIAL, FINAL, ENCOUNTER, ESCAPE, MANEUVER, IMPACT }
    const double D = Math.PI / 180, TwoPi = 2 * Math.PI;
    /// <summary>Elements: inclination, LAN, argumentOfPeriapsis in degrees; meanAnomalyAtEpoch in radians at epoch.</summary>
    public double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public double StartUT, EndUT = double.PositiveInfinity;
    public PatchTransitionType patchEndTransition;
    public Orbit nextPatch;
    public bool activePatch;
    Vector3d P, Q;   // world directions of periapsis and of 90 degrees true anomaly
    double mm;       // mean motion, rad/s

    public Orbit() { }
    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc; eccentricity = e; semiMajorAxis = sma; LAN = lan; argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp; epoch = StartUT = t; referenceBody = body;
        Init();
    }

    // The elements are those of a right-handed frame with z north; the world has y north, so
    // x, y, z swap to x, z, y (a reflection, which is what makes the world left-handed).
    static Vector3d Sw(double x, double y, double z) { return new Vector3d(x, z, y); }
    static Vector3d Sw(Vector3d v) { return new Vector3d(v.x, v.z, v.y); }

    void Init()
    {
        double i = inclination * D, o = LAN * D, w = argumentOfPeriapsis * D;
        double co = Math.Cos(o), so = Math.Sin(o), cw = Math.Cos(w), sw = Math.Sin(w), ci = Math.Cos(i), si = Math.Sin(i);
        P = Sw(co * cw - so * sw * ci, so * cw + co * sw * ci, sw * si);
        Q = Sw(-co * sw - so * cw * ci, -so * sw + co * cw * ci, cw * si);
        double a = Math.Abs(semiMajorAxis);
        mm = Math.Sqrt(referenceBody.gravParameter / (a * a * a));
    }

    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody body, double ut)
    {
        referenceBody = body;
        double mu = body.gravParameter;
        Vector3d r = Sw(pos), v = Sw(vel), h = Vector3d.Cross(r, v);
        double rm = r.magnitude, hm = h.magnitude;
        Vector3d ev = Vector3d.Cross(v, h) / mu - r / rm;
        double e = ev.magnitude;
        if (Math.Abs(e - 1) < 1e-9) e = 1 - 1e-9;   // no parabolas
        eccentricity = e;
        semiMajorAxis = 1 / (2 / rm - v.sqrMagnitude / mu);
        inclination = Math.Acos(Math.Max(-1, Math.Min(1, h.z / hm))) / D;
        // Ascending node along z x h; equatorial orbits measure from x.
        double lan = h.x * h.x + h.y * h.y > 1e-18 * hm * hm ? Math.Atan2(h.x, -h.y) : 0;
        Vector3d n = new Vector3d(Math.Cos(lan), Math.Sin(lan), 0), m = Vector3d.Cross(h, n) / hm;
        double w = e > 1e-11 ? Math.Atan2(Vector3d.Dot(ev, m), Vector3d.Dot(ev, n)) : 0;
        Vector3d p = n * Math.Cos(w) + m * Math.Sin(w), q = Vector3d.Cross(h, p) / hm;
        double nu = Math.Atan2(Vector3d.Dot(r, q), Vector3d.Dot(r, p));
        LAN = (lan / D + 360) % 360;
        argumentOfPeriapsis = (w / D + 360) % 360;
        meanAnomalyAtEpoch = MeanFromTrue(nu);
        epoch = StartUT = ut;
        Init();
    }

    double MeanFromTrue(double nu)
    {
        double e = eccentricity;
        if (e < 1)
        {
            double E = Math.Atan2(Math.Sqrt(1 - e * e) * Math.Sin(nu), e + Math.Cos(nu));
            return E - e * Math.Sin(E);
        }
        double x = Math.Sqrt((e - 1) / (e + 1)) * Math.Tan(nu / 2), H = Math.Log((1 + x) / (1 - x));
        return e * Math.Sinh(H) - H;
    }
    static double Mod(double x, double m) { x %= m; return x < 0 ? x + m : x; }

    double MeanAt(double ut) { return meanAnomalyAtEpoch + mm * (ut - epoch); }

    /// <summary>Body-relative position and velocity at ut (world axes).</summary>
    void State(double ut, out Vector3d pos, out Vector3d vel)
    {
        double e = eccentricity, a = semiMajorAxis, M = MeanAt(ut);
        if (e < 1)
        {
            M = Mod(M + Math.PI, TwoPi) - Math.PI;
            double E = e < 0.8 ? M : Math.PI * Math.Sign(M);
            for (int k = 0; k < 60; k++)
            {
                double d = (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
                E -= d;
                if (Math.Abs(d) < 1e-13) break;
            }
            double c = Math.Cos(E), s = Math.Sin(E), b = a * Math.Sqrt(1 - e * e), f = mm / (1 - e * c);
            pos = P * (a * (c - e)) + Q * (b * s);
            vel = (P * (-a * s) + Q * (b * c)) * f;
        }
        else
        {
            double H = Math.Sign(M) * Math.Log(2 * Math.Abs(M) / e + 1.8);
            for (int k = 0; k < 100; k++)
            {
                double d = (e * Math.Sinh(H) - H - M) / (e * Math.Cosh(H) - 1);
                H -= d;
                if (Math.Abs(d) < 1e-13 * Math.Max(1, Math.Abs(H))) break;
            }
            double c = Math.Cosh(H), s = Math.Sinh(H), b = -a * Math.Sqrt(e * e - 1), f = mm / (e * c - 1);
            pos = P * (a * (c - e)) + Q * (b * s);
            vel = (P * (a * s) + Q * (b * c)) * f;
        }
    }

    public Vector3d getRelativePositionAtUT(double ut) { Vector3d p, v; State(ut, out p, out v); return p; }
    public Vector3d getOrbitalVelocityAtUT(double ut) { Vector3d p, v; State(ut, out p, out v); return v; }
    /// <summary>World position: the body's position now plus the relative position at ut.</summary>
    public Vector3d getPositionAtUT(double ut) { return referenceBody.position + getRelativePositionAtUT(ut); }
    /// <summary>Unit normal, Vector3d.Cross(position, velocity) direction.</summary>
    public Vector3d GetOrbitNormal() { return Vector3d.Cross(P, Q); }
    public double getOrbitalSpeedAtDistance(double r) { return Math.Sqrt(referenceBody.gravParameter * (2 / r - 1 / semiMajorAxis)); }

    public double PeR { get { return semiMajorAxis * (1 - eccentricity); } }
    public double ApR { get { return semiMajorAxis * (1 + eccentricity); } }
    public double PeA { get { return PeR - referenceBody.Radius; } }
    public double ApA { get { return ApR - referenceBody.Radius; } }
    public double period { get { return eccentricity < 1 ? TwoPi / mm : double.PositiveInfinity; } }
    // Now-dependent values, at Planetarium.UT. Closed orbits give the next apsis; hyperbolas a
    // negative timeToPe once past periapsis and no apoapsis.
    public double timeToPe { get { double M = MeanAt(Planetarium.UT); return eccentricity < 1 ? Mod(-M, TwoPi) / mm : -M / mm; } }
    public double timeToAp { get { return eccentricity < 1 ? Mod(Math.PI - MeanAt(Planetarium.UT), TwoPi) / mm : double.PositiveInfinity; } }
    public double trueAnomaly { get { Vector3d p = getRelativePositionAtUT(Planetarium.UT); return Math.Atan2(Vector3d.Dot(p, Q), Vector3d.Dot(p, P)); } }
    public double radius { get { return getRelativePositionAtUT(Planetarium.UT).magnitude; } }
    public double orbitalSpeed { get { return getOrbitalVelocityAtUT(Planetarium.UT).magnitude; } }

    /// <summary>Next UT after ut at distance r from the body's centre; NaN if never.</summary>
    public double GetNextTimeOfRadius(double ut, double r)
    {
        double e = eccentricity, a = semiMajorAxis;
        if (e < 1e-11) return double.NaN;
        double c = (a * (1 - e * e) / r - 1) / e;
        if (c < -1 || c > 1) return double.NaN;
        double nu = Math.Acos(c), best = double.NaN;
        for (int k = 0; k < 2; k++, nu = -nu)
        {
            double M = MeanFromTrue(nu), t = e < 1 ? ut + Mod(M - MeanAt(ut), TwoPi) / mm : epoch + (M - meanAnomalyAtEpoch) / mm;
            if (t > ut && !(t >= best)) best = t;
        }
        return best;
    }
}

public partial class PatchedConicSolver
{
    public Vessel vessel;
    /// <summary>Earliest first after every UpdateFlightPlan.</summary>
    public List<ManeuverNode> maneuverNodes = new List<ManeuverNode>();
    public int maxTotalPatches = 3;

    public ManeuverNode AddManeuverNode(double ut)
    {
        var n = new ManeuverNode { UT = ut, solver = this };
        maneuverNodes.Add(n);
        UpdateFlightPlan();
        return n;
    }

    /// <summary>
    /// Chains the vessel's orbit through its SOI changes, then gives each node a nextPatch (the
    /// burn applied to the patch in effect at its UT) with its own chain. A node whose UT, DeltaV
    /// and starting body are unchanged (and no earlier node changed) keeps its patch, so that
    /// GetBurnVector shrinks while the ship burns.
    /// </summary>
    public void UpdateFlightPlan()
    {
        maneuverNodes.Sort((a, b) => a.UT.CompareTo(b.UT));
        Orbit o = vessel.orbit;
        if (o == null || o.referenceBody == null) return;
        Follow(o, null, maxTotalPatches);
        bool redo = false;
        foreach (ManeuverNode n in maneuverNodes)
        {
            Orbit p = o;
            while (p.nextPatch != null && n.UT >= p.EndUT) p = p.nextPatch;
            if (redo || n.nextPatch == null || n.UT != n.doneUT || (n.DeltaV - n.doneDv).sqrMagnitude > 0 || p.referenceBody != n.doneBody || maxTotalPatches != n.doneMax)
            {
                Vector3d r = p.getRelativePositionAtUT(n.UT), v = p.getOrbitalVelocityAtUT(n.UT);
                Vector3d pro = v.normalized, nrm = Vector3d.Cross(r, v).normalized, rad = Vector3d.Cross(pro, nrm);
                n.nextPatch = new Orbit();
                n.nextPatch.UpdateFromStateVectors(r, v + rad * n.DeltaV.x + nrm * n.DeltaV.y + pro * n.DeltaV.z, p.referenceBody, n.UT);
                Follow(n.nextPatch, null, maxTotalPatches);
                n.doneUT = n.UT; n.doneDv = n.DeltaV; n.doneBody = p.referenceBody; n.doneMax = maxTotalPatches;
                redo = true;
            }
            o = n.nextPatch;
        }
    }

    /// <summary>Ends patch p at its first SOI change (entering a child's, or leaving its body's) and chains on.</summary>
    static void Follow(Orbit p, CelestialBody from, int left)
    {
        p.activePatch = true;
        p.nextPatch = null;
        CelestialBody b = p.referenceBody;
        double t0 = Math.Max(p.StartUT, Planetarium.UT), soi = b.sphereOfInfluence;
        double tEsc = double.NaN;
        if (!double.IsInfinity(soi) && (p.eccentricity >= 1 || p.ApR > soi))
        {
            tEsc = p.GetNextTimeOfRadius(t0 + 1, soi);
            if (double.IsNaN(tEsc)) tEsc = p.GetNextTimeOfRadius(t0, soi);   // leaving within the second
        }
        double end = !double.IsNaN(tEsc) ? tEsc : p.eccentricity < 1 ? t0 + p.period : t0 + 5e7;
        CelestialBody hit = null;
        foreach (CelestialBody c in b.orbitingBodies)
        {
            if (c == from) continue;
            double te = FirstEntry(p, c, t0, end);
            if (te < end) { end = te; hit = c; }
        }
        p.EndUT = end;
        p.patchEndTransition = hit != null ? Orbit.PatchTransitionType.ENCOUNTER
            : !double.IsNaN(tEsc) ? Orbit.PatchTransitionType.ESCAPE : Orbit.PatchTransitionType.FINAL;
        if (p.patchEndTransition == Orbit.PatchTransitionType.FINAL || left <= 1) return;
        // The state carried into the next body's frame: minus the child's, or plus our body's.
        Orbit q = new Orbit(), shift = hit != null ? hit.orbit : b.orbit;
        double sign = hit != null ? -1 : 1;
        q.UpdateFromStateVectors(p.getRelativePositionAtUT(end) + shift.getRelativePositionAtUT(end) * sign,
            p.getOrbitalVelocityAtUT(end) + shift.getOrbitalVelocityAtUT(end) * sign, hit ?? b.referenceBody, end);
        p.nextPatch = q;
        Follow(q, hit == null ? b : null, left - 1);
    }

    /// <summary>
    /// First time in [t0, t1] the patch is inside child c's SOI, else +infinity. Steps are as long
    /// as the gap to the SOI allows at the largest possible closing speed (at least 1/400 of the
    /// window), then the crossing is bisected.
    /// </summary>
    static double FirstEntry(Orbit p, CelestialBody c, double t0, double t1)
    {
        Orbit co = c.orbit;
        double soi = c.sphereOfInfluence;
        if (p.PeR > co.ApR + soi || (p.eccentricity < 1 && p.ApR < co.PeR - soi)) return double.PositiveInfinity;
        double vmax = p.getOrbitalSpeedAtDistance(p.PeR) + co.getOrbitalSpeedAtDistance(co.PeR), minStep = (t1 - t0) / 400;
        Func<double, double> gap = t => (p.getRelativePositionAtUT(t) - co.getRelativePositionAtUT(t)).magnitude - soi;
        for (double t = t0, prev = t0; ;)
        {
            double d = gap(t);
            if (d <= 0)
            {
                double lo = prev, hi = t;
                while (hi - lo > 0.01)
                {
                    double m = (lo + hi) / 2;
                    if (gap(m) <= 0) hi = m; else lo = m;
                }
                return hi;
            }
            if (t >= t1) return double.PositiveInfinity;
            prev = t;
            t = Math.Min(t1, t + Math.Max(d / vmax, minStep));
        }
    }
}

public partial class ManeuverNode
{
    public double UT;
    /// <summary>Node axes: x radial out, y normal (Cross(position, velocity)), z prograde.</summary>
    public Vector3d DeltaV;
    public Orbit nextPatch;
    internal PatchedConicSolver solver;
    internal double doneUT;
    internal Vector3d doneDv;
    internal CelestialBody doneBody;
    internal int doneMax;

    /// <summary>World-frame velocity still to add: the post-burn velocity at UT minus currentOrbit's.</summary>
    public Vector3d GetBurnVector(Orbit currentOrbit)
    {
        return nextPatch == null ? Vector3d.zero : nextPatch.getOrbitalVelocityAtUT(UT) - currentOrbit.getOrbitalVelocityAtUT(UT);
    }

    public void RemoveSelf()
    {
        solver.maneuverNodes.Remove(this);
        solver.UpdateFlightPlan();
    }
}
