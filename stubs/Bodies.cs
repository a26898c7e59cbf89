/*
 * Stand-in for KSP's celestial bodies, planetarium clock and scaled space, written for this
 * add-on. It is not the game. Orbits, patched conics and maneuver nodes are in Orbit.cs.
 *
 * One frame for everything: world axes are orbit axes, positions relative to a body are world
 * minus body.position, the Sun sits at the origin. Every body's north pole is world +y
 * (RotationAxis). Longitude grows eastward: east at a point is Vector3d.Cross(up, north), as
 * Unity's left-handed LookRotation(north, up) expects. Bodies spin eastward, so a point fixed on
 * the ground at longitude L is found dt seconds later where GetWorldSurfacePosition puts L +
 * 360 * dt / rotationPeriod now. Inclination 0 is the equator, below 90 orbits run eastward.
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
    const double D = Math.PI / 180;
    public string bodyName;
    public double Radius, gravParameter, GeeASL, atmosphereDepth, atmospherePressureSeaLevel, rotationPeriod, solarDayLength, sphereOfInfluence;
    public bool atmosphere, ocean, rotates;
    public CelestialBody referenceBody;
    public Orbit orbit;
    public List<CelestialBody> orbitingBodies = new List<CelestialBody>();
    internal double relief, seed;
    double posUT = double.NaN;
    Vector3d pos, posOrigin;

    /// <summary>World position at Planetarium.UT: the parent's position plus the orbit's; the
    /// root sits at the flight model's floating origin.</summary>
    public Vector3d position
    {
        get
        {
            if (orbit == null) return FlightModel.origin;
            if (posUT != Planetarium.UT || posOrigin != FlightModel.origin)
            {
                posUT = Planetarium.UT; posOrigin = FlightModel.origin;
                pos = referenceBody.position + orbit.getRelativePositionAtUT(posUT);
            }
            return pos;
        }
    }

    /// <summary>Stand-in helper: the north pole direction (world +y for every body).</summary>
    public Vector3d RotationAxis { get { return Vector3d.up; } }

    /// <summary>Stand-in helper: world velocity of a point that turns with the ground, relative to the body.</summary>
    public Vector3d SurfaceVelocity(Vector3d worldPos)
    {
        return rotates && rotationPeriod > 0 ? Vector3d.Cross(worldPos - position, RotationAxis) * (2 * Math.PI / rotationPeriod) : Vector3d.zero;
    }

    double Spin { get { return rotates && rotationPeriod > 0 ? 360 * Planetarium.UT / rotationPeriod : 0; } }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * D, lo = (lon + Spin) * D, r = Radius + alt;
        return position + new Vector3d(r * Math.Cos(la) * Math.Cos(lo), r * Math.Sin(la), r * Math.Cos(la) * Math.Sin(lo));
    }

    public double GetLatitude(Vector3d p, bool asRadians = false)
    {
        Vector3d d = (p - position).normalized;
        double la = Math.Asin(Math.Max(-1, Math.Min(1, d.y)));
        return asRadians ? la : la / D;
    }

    public double GetLongitude(Vector3d p, bool asRadians = false)
    {
        Vector3d d = p - position;
        double lo = Math.Atan2(d.z, d.x) / D - Spin;
        lo -= 360 * Math.Floor((lo + 180) / 360);
        return asRadians ? lo * D : lo;
    }

    /// <summary>Smooth relief over the unit sphere, metres above sea level; the sea floor only when allowNegative.</summary>
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        double la = lat * D, lo = lon * D, x = Math.Cos(la) * Math.Cos(lo), y = Math.Sin(la), z = Math.Cos(la) * Math.Sin(lo);
        double h = relief * (0.5 * Math.Sin(4 * x + seed) * Math.Cos(3 * z - seed) + 0.3 * Math.Sin(6 * y + 2 * x + seed)
            + 0.2 * Math.Cos(9 * z + 5 * y) + 0.15);
        return ocean && !allowNegative ? Math.Max(h, 0) : h;
    }

    public Vessel GetVessel() { return null; }
    public Transform GetTransform()
    {
        if (transform == null) transform = new Transform();
        transform.position = position;
        return transform;
    }
}

/// <summary>Stand-in only: builds the fixed stock-like system the host loads a save into.</summary>
public static partial class SolarSystem
{
    /// <summary>
    /// Fills FlightGlobals.Bodies as Sun (0), Kerbin (1), Mun, Minmus, Eve, Duna, Ike with the
    /// game's published figures; new body objects on every call.
    /// </summary>
    public static void Build()
    {
        FlightGlobals.Bodies.Clear();
        // name, parent, radius m, mu m3/s2, SOI m, rotation s, atmosphere m, kPa, ocean, relief m, then the orbit:
        // sma m, ecc, inc deg, LAN deg, argPe deg, mean anomaly at epoch 0 (rad)
        CelestialBody sun = Add("Sun", null, 261600000, 1.1723328e18, double.PositiveInfinity, 432000, 600000, 0.016, false, 0);
        CelestialBody kerbin = Add("Kerbin", sun, 600000, 3.5316e12, 84159286, 21549.425, 70000, 101.325, true, 2000, 13599840256, 0, 0, 0, 0, 3.14);
        Add("Mun", kerbin, 200000, 6.5138398e10, 2429559.1, 138984.38, 0, 0, false, 3000, 12000000, 0, 0, 0, 0, 1.7);
        Add("Minmus", kerbin, 60000, 1.7658e9, 2247428.4, 40400, 0, 0, false, 1500, 47000000, 0, 6, 78, 38, 0.9);
        Add("Eve", sun, 700000, 8.1717302e12, 85109365, 80500, 90000, 506.625, true, 2500, 9832684544, 0.01, 2.1, 15, 0, 3.14);
        CelestialBody duna = Add("Duna", sun, 320000, 3.0136321e11, 47921949, 65517.859, 50000, 6.7549, false, 3000, 20726155264, 0.051, 0.06, 135.5, 0, 3.14);
        Add("Ike", duna, 130000, 1.8568369e10, 1049598.9, 65517.862, 0, 0, false, 2500, 3200000, 0.03, 0.2, 0, 0, 1.7);
        foreach (CelestialBody b in FlightGlobals.Bodies)
        {
            // Solar day against the planet's year (a moon's light follows its planet's year).
            CelestialBody p = b;
            while (p.referenceBody != sun && p != sun) p = p.referenceBody;
            b.solarDayLength = p == sun ? b.rotationPeriod : 1 / (1 / b.rotationPeriod - 1 / p.orbit.period);
        }
        Planetarium.fetch.Sun = sun;
    }

    static CelestialBody Add(string name, CelestialBody parent, double radius, double mu, double soi, double rot, double atmo, double kPa,
        bool ocean, double relief, params double[] o)
    {
        var b = new CelestialBody
        {
            bodyName = name, name = name, Radius = radius, gravParameter = mu, GeeASL = mu / (radius * radius) / 9.80665,
            sphereOfInfluence = soi, rotationPeriod = rot, rotates = true, atmosphere = atmo > 0, atmosphereDepth = atmo,
            atmospherePressureSeaLevel = kPa, ocean = ocean, relief = relief, seed = FlightGlobals.Bodies.Count * 1.7,
        };
        b.referenceBody = parent ?? b;
        if (parent != null)
        {
            b.orbit = new Orbit(o[2], o[1], o[0], o[3], o[4], o[5], 0, parent);
            parent.orbitingBodies.Add(b);
        }
        FlightGlobals.Bodies.Add(b);
        return b;
    }
}

public partial class Planetarium
{
    public static Planetarium fetch = new Planetarium();
    public CelestialBody Sun;
    /// <summary>Current universal time, written by the host.</summary>
    public static double UT;
    public static double GetUniversalTime() { return UT; }
}

public static partial class ScaledSpace
{
    public static double InverseScaleFactor = 1.0 / 6000;
    public static Vector3d LocalToScaledSpace(Vector3d p) { return p * InverseScaleFactor; }
}
