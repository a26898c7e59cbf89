/*
 * Predicts where a deorbit burn started at each sampled time would touch down, and picks a time.
 * For each sample, positions one second apart give radial and tangential speed. Predict (powered
 * braking, used on airless bodies) or VacuumImpact (unpowered fall, used where there is
 * atmosphere) turns these into a travel angle and a flight time, which are rotated into a surface
 * point and corrected for the body's spin. Choose rates those points by sun elevation and by slope
 * from Slope and Rough, ChooseFor by the gap to a chosen spot, and FlatSpot searches a grid around
 * one point for gentler ground. A prediction is reused while the orbital radius stays within 500 m
 * of the last run, so a nearly circular orbit needs one simulation.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot
{
    // Landing-site picker. Samples deorbit times along the current orbit, predicts where and when each
    // one touches down, and rates the spot by sun elevation and slope, or by how close it comes to a
    // chosen target spot.
    public static class LandingSite
    {
        // The sun is checked this many degrees either side of the touchdown point as well.
        public static double SunMarginDeg = 8d;

        /// <summary>
        /// Result of Choose or ChooseFor. Angles are in degrees and times in universal time; ok
        /// marks a plan that met the limits, targeted one made for a chosen spot, and planeDeg and
        /// missKm are filled only by ChooseFor.
        /// </summary>
        public class Plan
        {
            public double deorbitUT, landUT, lat, lon, slope, sunElev;
            public bool ok;
            public bool targeted;
            public double planeDeg, missKm;
            public string Describe()
            { return "site " + lat.ToString("0.00") + "°, " + lon.ToString("0.00") + "°: slope "
                + slope.ToString("0.0") + "°, sun " + sunElev.ToString("0") + "° up"; }
        }

        public static double Terrain(CelestialBody b, double lat, double lon)
        {
            // On bodies with an ocean the height is floored at zero, so a spot over water rates as
            // the flat sea surface rather than the seabed.
            double a = b.TerrainAltitude(lat, lon, true);
            return b.ocean ? Math.Max(a, 0d) : a;
        }

        public static double Slope(CelestialBody b, double lat, double lon, double d)
        {
            double r = b.Radius;
            // d metres along the surface becomes dl degrees of latitude, and the longitude step is
            // widened by 1/cos(lat) so the east and west samples also sit d metres away, with the
            // cosine floored at 0.05 to stay finite near the poles. Example: d = 20 on a 200 km
            // body gives dl ≈ 0.0057°, and at 60° latitude dn ≈ 0.0115°.
            double dl = (d / r) * (180d / Math.PI), dn = dl / Math.Max(Math.Cos(lat * Math.PI / 180d), 0.05);
            double n = Terrain(b, lat + dl, lon), s = Terrain(b, lat - dl, lon), e = Terrain(b, lat, lon + dn), w = Terrain(b, lat, lon - dn), c = Terrain(b, lat, lon);
            double grad = Math.Max(Math.Abs(n - s), Math.Abs(e - w)) / (2d * d); // end-to-end tilt across the pad
            double curv = Math.Abs(c - (n + s + e + w) / 4d) / d;                  // how much the bump sits off the straight line
            // The larger of tilt and bump is returned as an angle in degrees: a 4 m height
            // difference between samples 40 m apart gives 0.1, about 5.7°.
            return Math.Atan(Math.Max(grad, curv)) * 180d / Math.PI;
        }

        // The worse slope of a small and a larger footprint.
        public static double Rough(CelestialBody b, double lat, double lon, double small, double large)
        {
            // The small footprint catches rocks and sharp dips, the large one a broad hillside;
            // either alone can look flat.
            return Math.Max(Slope(b, lat, lon, small), Slope(b, lat, lon, large));
        }

        public static double SunElevation(CelestialBody b, Vector3d radialDir)
        {
            CelestialBody s = Planetarium.fetch.Sun;
            // With no sun, or when the body is the sun itself, the spot counts as lit from
            // straight overhead.
            if (s == null || s == b) return 90d;
            Vector3d to = (s.position - b.position).normalized;
            // Elevation is 90° minus the angle between local up and the body-to-sun direction:
            // zero on the terminator, negative at night.
            return 90d - Vector3d.Angle(radialDir, to);
        }

        // Powered descent from radius r0 with radial/tangential speed vr0/vt0: the speed is first scaled
        // down until the periapsis sits pe above the surface, then the coast is flown until stopping
        // (at aT / margin) would bring the craft down to stopAt, and the braking is flown to a stop.
        // angle: how far round the body the touchdown lies (radians); time: how long it takes.
        public static void Predict(CelestialBody b, double r0, double vr0, double vt0, double pe, double aT, double margin, double stopAt, out double angle, out double time)
        {
            double mu = b.gravParameter, radius = b.Radius;
            double scale = 1d, lo = 0d, hi = 1d;
            // Bisection on a speed factor in [0, 1]: if the resulting periapsis lies more than pe
            // above the surface the factor is lowered, otherwise raised, so it converges on the
            // largest factor that brings the periapsis down to pe; if full speed already meets
            // that, it settles near 1. scale keeps the last midpoint.
            for (int k = 0; k < 50; k++)
            {
                double mid = (lo + hi) / 2d;
                double vr = vr0 * mid, vt = vt0 * mid;
                double h = r0 * vt;
                double energy = (vr * vr + vt * vt) / 2d - mu / r0;
                double sma = -mu / (2d * energy);
                double ecc = Math.Sqrt(Math.Max(0d, 1d + 2d * energy * h * h / (mu * mu)));
                // Bound orbits use a(1 − e), while escape paths (non-negative energy) use h²/μ/(1
                // + e), so the check also works from a hyperbolic start.
                double peR = energy < 0d ? sma * (1d - ecc) : h * h / mu / (1d + ecc);
                if (peR > radius + pe) hi = mid; else lo = mid;
                scale = mid;
            }
            // Motion is integrated in polar form: radius with its rate, angular rate omega and
            // swept angle theta.
            double r = r0, theta = 0d, vRad = vr0 * scale, omega = vt0 * scale / r0, t = 0d;
            bool braking = false;
            // Dividing by margin plans the braking with less than the full acceleration; a margin
            // of 1.25 plans at 80%, which starts the burn earlier.
            double acc = aT / margin;
            for (int k = 0; k < 200000; k++)
            {
                double vTan = r * omega;
                double speed = Math.Sqrt(vRad * vRad + vTan * vTan);
                double alt = r - radius;
                if (!braking)
                {
                    double drop = StopDrop2D(vTan, vRad, acc, mu / (r * r), r);
                    // Braking starts once the height lost while stopping would take the craft
                    // below stopAt, or when it is already below it.
                    if (alt - drop < stopAt || alt < stopAt)
                        braking = true;
                }
                // The descent ends when nearly stopped, or when braking has turned the vertical
                // speed upward with almost no sideways speed left.
                if (braking && (speed < 3d || (vRad > 0d && vTan < 1d)))
                    break;
                // Far below the surface or after 20000 s the run ends with whatever angle and time
                // it has reached.
                if (alt < -2000d || t > 20000d)
                    break;
                // Braking uses fixed 0.1 s steps; the coast step grows with the time to reach the
                // ground, about alt/speed/50, so high coasts take big steps and low ones small
                // steps.
                double dt = braking ? 0.1 : U.Clamp(alt / Math.Max(speed, 1d) / 50d, 0.2, 5d);
                // Gravity plus the centrifugal and Coriolis terms; during braking the thrust
                // points straight against the velocity.
                double aRad = -mu / (r * r) + r * omega * omega;
                double aTan = -vRad * vTan / r;
                if (braking && speed > 0d)
                {
                    aRad += -acc * vRad / speed;
                    aTan += -acc * vTan / speed;
                }
                vRad += aRad * dt;
                vTan += aTan * dt;
                r += vRad * dt;
                omega = vTan / r;
                theta += omega * dt;
                t += dt;
            }
            angle = theta;
            time = t;
        }

        // Height lost while braking to a stop from horizontal speed vx and vertical speed vy at
        // acceleration aT, under gravity g less the centrifugal lift at radius r.
        public static double StopDrop2D(double vx, double vy, double aT, double g, double r)
        {
            // height follows the vertical path relative to the start; lowest keeps the deepest
            // point, returned as a positive drop.
            double height = 0d, lowest = 0d;
            for (int k = 0; k < 2000; k++)
            {
                double speed = Math.Sqrt(vx * vx + vy * vy);
                if (speed < 3d)
                    break;
                // Each step is about a sixtieth of the remaining stop time: 120 m/s at 5 m/s² is
                // 24 s of braking, so 0.4 s steps.
                double dt = U.Clamp(speed / aT / 60d, 0.05, 1d);
                // Sideways speed lifts the craft as an orbit does, so the net pull shrinks as
                // vx²/r grows and turns negative above orbital speed.
                double gNet = g - vx * vx / r;
                // Horizontal speed is stopped at zero and never reverses.
                vx = Math.Max(0d, vx - aT * vx / speed * dt);
                vy += (-aT * vy / speed - gNet) * dt;
                height += vy * dt;
                if (height < lowest)
                    lowest = height;
                // Once the vertical speed turns upward with the sideways speed gone, the lowest
                // point has already passed.
                if (vy > 0d && vx < 1d)
                    break;
            }
            return -lowest;
        }

        // First deorbit time in the coming window whose touchdown has enough sun and a gentle enough
        // slope; if none qualifies, the best scored one.
        public static Plan Choose(Vessel v, double pe, double aT, double margin, double stopAt, double minSun, double maxSlope, double airLeadDeg = 0d)
        {
            CelestialBody b = v.mainBody;
            Orbit o = v.orbit;
            double now = Planetarium.GetUniversalTime();
            // Escape orbits are scanned as if the period were 3600 s.
            double period = o.eccentricity < 1d ? o.period : 3600d;
            Plan best = null, first = null;
            double bestScore = double.MaxValue;
            int n = 400;
            // Two orbits, capped at six hours, sampled 401 times including both ends.
            double window = Math.Min(period * 2d, 21600d);
            // Body spin in degrees per second, zero for bodies that don't rotate.
            double rot = b.rotates && b.rotationPeriod > 0d ? 360d / b.rotationPeriod : 0d;
            double angle = 0d, fall = 0d, lastR = -1d;
            for (int k = 0; k <= n; k++)
            {
                // The first sample lies a minute out, leaving time before the burn.
                double ut = now + 60d + window * k / n;
                Vector3d pos = o.getPositionAtUT(ut) - b.position;
                // Velocity is the position change over one second.
                Vector3d vel = o.getPositionAtUT(ut + 1d) - b.position - pos;
                double r = pos.magnitude;
                Vector3d up = pos / r;
                double vr = Vector3d.Dot(vel, up);
                Vector3d fwd = Vector3d.Exclude(up, vel);
                double vt = fwd.magnitude;
                // A sample with almost no horizontal motion gives no direction along the track, so
                // it is skipped.
                if (vt < 1d)
                    continue;
                fwd /= vt;
                // The prediction depends on radius and speeds; it is rerun only when the radius
                // moved more than 500 m since the last run, otherwise the earlier angle and fall
                // time are reused.
                if (lastR < 0d || Math.Abs(r - lastR) > 500d)
                {
                    if (b.atmosphere)
                    {
                        VacuumImpact(b, r, vr, vt, pe, 0d, out angle, out fall);
                        // On atmospheric bodies the vacuum touchdown is moved airLeadDeg back
                        // toward the deorbit point.
                        angle -= airLeadDeg * Math.PI / 180d;
                    }
                    else
                    {
                        Predict(b, r, vr, vt, pe, aT, margin, stopAt, out angle, out fall);
                    }
                    lastR = r;
                }
                // Rotating up by the travel angle toward the direction of motion gives the
                // touchdown direction within the orbital plane.
                Vector3d dir = up * Math.Cos(angle) + fwd * Math.Sin(angle);
                double landUT = ut + fall;
                Vector3d surface = b.position + dir * b.Radius;
                double lat = b.GetLatitude(surface, false);
                double lon = b.GetLongitude(surface, false);
                // The surface turns while the craft falls, so the longitude under that direction
                // at landing is the present one minus spin × time until landing.
                lon = lon - rot * (landUT - now);
                // Wraps into [−180, 180): 190° becomes (730 % 360) − 180 = −170°, and −200°
                // becomes 160°; the added 360 keeps a remainder from far below −540° positive.
                lon = ((lon + 540d) % 360d + 360d) % 360d - 180d;
                double sm = SunMarginDeg * Math.PI / 180d;
                // The worst of three directions counts: the touchdown and points SunMarginDeg
                // before and after it along the track, so a spot with night just beside it is
                // rated by the darker side.
                double sun = Math.Min(SunElevation(b, dir), Math.Min(
                    SunElevation(b, up * Math.Cos(angle - sm) + fwd * Math.Sin(angle - sm)),
                    SunElevation(b, up * Math.Cos(angle + sm) + fwd * Math.Sin(angle + sm))));
                double slope = Rough(b, lat, lon, 20d, 120d);
                Plan plan = new Plan { deorbitUT = ut, landUT = landUT, lat = lat, lon = lon, slope = slope, sunElev = sun };
                plan.ok = sun >= minSun && slope <= maxSlope;
                // The first sample meeting both limits wins at once and ends the scan.
                if (plan.ok && first == null)
                {
                    first = plan;
                    break;
                }
                // Lack of sun dominates: 5° short of minSun with a 3° slope and a 20 minute wait
                // scores 1050 + 15 + 2 = 1067, while among lit spots one degree of slope weighs as
                // much as 50 minutes of waiting.
                double score = (sun < minSun ? 1000d + (minSun - sun) * 10d : 0d) + slope * 5d + (ut - now) / 600d;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = plan;
                }
            }
            // Null only when every sample was skipped.
            return first ?? best;
        }

        // Plan a touchdown near a chosen spot: sample deorbit times, skip those whose orbit plane lies
        // more than maxPlaneDeg from the spot, and score by the along-track miss, the plane offset and
        // how long the wait is.
        public static Plan ChooseFor(Vessel v, double lat, double lon,
            double peH, double aT, double margin, double stopAt, double maxPlaneDeg, double airLeadDeg)
        {
            CelestialBody b = v.mainBody;
            Orbit o = v.orbit;
            double now = Planetarium.GetUniversalTime();
            double period = o.eccentricity < 1d ? o.period : 3600d;
            double rot = b.rotates && b.rotationPeriod > 0d ? 360d / b.rotationPeriod : 0d;
            // Up to six orbits, capped at one day.
            double window = Math.Min(period * 6d, 86400d);
            // About 300 samples per orbit, kept between 400 and 1500; six orbits would ask for
            // 1800 and get 1500.
            int N = (int)Math.Min(1500d, Math.Max(400d, window / period * 300d));
            Plan best = null;
            double bestScore = double.MaxValue;
            double angle = 0d, fall = 0d, lastR = -1d;
            // The site's height, floored at sea level, is where the vacuum fall stops and where
            // the spot is placed.
            double siteAlt = Math.Max(Terrain(b, lat, lon), 0d);
            for (int k = 0; k <= N; k++)
            {
                double ut = now + 60d + window * k / N;
                Vector3d pos = o.getPositionAtUT(ut) - b.position;
                Vector3d vel = o.getPositionAtUT(ut + 1d) - b.position - pos;
                double r = pos.magnitude;
                Vector3d up = pos / r;
                double vr = Vector3d.Dot(vel, up);
                Vector3d fwd = Vector3d.Exclude(up, vel);
                double vt = fwd.magnitude;
                if (vt < 1d)
                    continue;
                fwd /= vt;
                if (lastR < 0d || Math.Abs(r - lastR) > 500d)
                {
                    // Falling to the site's own height rather than to sea level ends the arc at
                    // the target's altitude.
                    if (b.atmosphere)
                        VacuumImpact(b, r, vr, vt, peH, siteAlt, out angle, out fall);
                    else
                        Predict(b, r, vr, vt, peH, aT, margin, stopAt + siteAlt, out angle, out fall);
                    if (b.atmosphere)
                        angle -= airLeadDeg * Math.PI / 180d;
                    lastR = r;
                }
                double landUT = ut + fall;
                // The chosen spot is carried forward by the body's spin to its place at touchdown,
                // as a unit direction from the centre.
                Vector3d site = (b.GetWorldSurfacePosition(lat, lon + rot * (landUT - now), siteAlt) - b.position).normalized;
                Vector3d orbitAxis = Vector3d.Cross(up, fwd).normalized;
                // Signed angle of the spot off the orbital plane, using the orbit normal built
                // from up and forward.
                double offPlane = Math.Asin(U.Clamp(Vector3d.Dot(site, orbitAxis), -1d, 1d)); // off the orbital plane
                Vector3d inPlane = (site - orbitAxis * Vector3d.Dot(site, orbitAxis)).normalized;
                // The spot's projection into the plane, measured from the deorbit point in the
                // direction of motion, compares directly with the predicted travel angle.
                double along = Math.Atan2(Vector3d.Dot(inPlane, fwd), Vector3d.Dot(inPlane, up));
                double miss = U.WrapPi(along - angle);
                // Dividing by the sine of the travel angle turns the cross-track offset into the
                // plane tilt needed to reach it: 1° off at 90° of travel stays 1°, at 30° it
                // becomes 2°; the 0.2 rad floor keeps short arcs finite.
                double planeScale = Math.Sin(Math.Max(Math.Abs(angle), 0.2));
                double plane = offPlane / planeScale;
                // Samples needing more plane change than maxPlaneDeg are dropped rather than
                // scored.
                if (Math.Abs(plane) * 180d / Math.PI > maxPlaneDeg)
                    continue;
                // A degree of along-track miss costs 1, a degree of plane offset 0.3, and each
                // hour of waiting 0.5.
                double score = Math.Abs(miss) * 180d / Math.PI + Math.Abs(plane) * 180d / Math.PI * 0.3 + (ut - now) / 3600d * 0.5;
                if (score < bestScore)
                {
                    bestScore = score;
                    // Slope and sun are worked out only for a new best. lat and lon are the
                    // requested spot, not the predicted touchdown, and missKm turns the
                    // along-track angle into surface distance.
                    best = new Plan
                    {
                        deorbitUT = ut, landUT = landUT, lat = lat, lon = lon, targeted = true, ok = true,
                        planeDeg = plane * 180d / Math.PI, missKm = Math.Abs(miss) * b.Radius / 1000d,
                        slope = Rough(b, lat, lon, 20d, 120d), sunElev = SunElevation(b, site)
                    };
                }
            }
            // Null when every sample was skipped or out of plane.
            return best;
        }

        // Unpowered fall: the speed is scaled down until the periapsis sits pe above the surface, then
        // the coast is flown in one-second steps until it reaches groundAlt.
        private static void VacuumImpact(CelestialBody b, double r0, double vr0, double vt0, double pe, double groundAlt, out double angle, out double time)
        {
            double mu = b.gravParameter, radius = b.Radius;
            double lo = 0d, hi = 1d, scale = 1d;
            for (int k = 0; k < 50; k++)
            {
                double mid = (lo + hi) / 2d;
                double vr = vr0 * mid, vt = vt0 * mid;
                double h = r0 * vt;
                double energy = (vr * vr + vt * vt) / 2d - mu / r0;
                double ecc = Math.Sqrt(Math.Max(0d, 1d + 2d * energy * h * h / (mu * mu)));
                double peR = energy < 0d ? -mu / (2d * energy) * (1d - ecc) : h * h / mu / (1d + ecc);
                if (peR > radius + pe) hi = mid; else lo = mid;
                scale = mid;
            }
            double r = r0, theta = 0d, vRad = vr0 * scale, t = 0d;
            // Angular momentum per unit mass stays fixed through the fall, so the angular rate
            // follows from h/r² and the radial acceleration from gravity plus h²/r³.
            double hAng = r0 * vt0 * scale;
            // The loop stops at groundAlt above the radius, after 20000 s or at its step cap; a
            // path that turns upward without reaching the ground stops at its lowest point.
            for (int k = 0; k < 400000 && r > radius + groundAlt && t < 20000d; k++)
            {
                double dt = 1d, before = vRad;
                vRad += (-mu / (r * r) + hAng * hAng / (r * r * r)) * dt;
                if (before < 0d && vRad >= 0d)
                    break;
                r += vRad * dt;
                theta += hAng / (r * r) * dt;
                t += dt;
            }
            angle = theta;
            time = t;
        }

        // Flattest spot within range metres of lat/lon, with a small penalty for distance.
        // Returns its slope.
        public static double FlatSpot(CelestialBody b, double lat, double lon, double range, out double bestLat, out double bestLon)
        {
            // Metres to degrees of latitude on this body; longitude offsets are widened by
            // 1/cos(lat), floored at 0.05.
            double degPerM = (180d / Math.PI) / b.Radius;
            double cosLat = Math.Max(Math.Cos(lat * Math.PI / 180d), 0.05);
            bestLat = lat;
            bestLon = lon;
            // The starting point is the baseline, so a neighbour wins only by beating it; the 4 m
            // and 15 m footprints are smaller than the ones used for site rating.
            double here = Rough(b, lat, lon, 4d, 15d);
            double bestScore = here, bestSlope = here;
            // Points sit at least 10 m apart, otherwise range/8, giving about a 17 by 17 grid
            // clipped to a circle.
            double step = Math.Max(10d, range / 8d);
            for (double north = -range; north <= range; north += step)
            {
                for (double east = -range; east <= range; east += step)
                {
                    double dist = Math.Sqrt(east * east + north * north);
                    // The centre point is skipped because it is already the baseline.
                    if (dist > range || dist < 1d)
                        continue;
                    double la = lat + north * degPerM;
                    double lo = lon + east * degPerM / cosLat;
                    double slope = Rough(b, la, lo, 4d, 15d);
                    // Every 50 m of distance costs 1° of slope, so a spot 2° flatter is taken only
                    // within 100 m.
                    double score = slope + dist * 0.02;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestSlope = slope;
                        bestLat = la;
                        bestLon = lo;
                    }
                }
            }
            // Returns the slope of the chosen spot, not its score.
            return bestSlope;
        }
    }
}
