/*
 * Stateless helpers that read the live game state on every call. Heading, pitch and attitude
 * conversions all work in the local surface frame built from the vessel's up vector. The rest
 * formats distances and countdowns, sets minimum orbit heights per body, drives time warp,
 * measures phase angles and lists the bodies between two bodies.
 */
using System;
using System.Collections.Generic;

namespace KerbalAutoPilot
{
	public static class U
	{
		public const double G0 = 9.80665;

		/// <summary>
		/// Universal time in seconds. WarpTo measures its target against this value.
		/// </summary>
		public static double Now { get { return Planetarium.GetUniversalTime(); } }

		public static double Clamp(double v, double lo, double hi)
		{
			return v < lo ? lo : (v > hi ? hi : v);
		}

		// Up direction (away from body center) at the vessel.
		public static Vector3d Up(Vessel v)
		{
			return (v.CoMD - v.mainBody.position).normalized;
		}

		// Unit direction for a desired heading + pitch in the vessel's local SURFACE frame, so the
		// steering vector stays in the same earth-fixed reference frame as the measured heading and
		// pitch. (Anchoring on the current vertical instead would let pitching the nose drag the
		// direction around: the hold then chases its own oscillation.) Frame degenerate at the
		// poles.
		public static Vector3d HeadingPitch(Vessel v, double hdg, double pitch)
		{
			double h = hdg * Math.PI / 180.0;
			double p = pitch * Math.PI / 180.0;
			Vector3d up = Up(v);
			// North and east are flattened into the horizontal plane, so heading 0 points north
			// and 90 points east. Pitch 90 gives straight up whatever the heading.
			Vector3d n = Vector3d.Exclude(up, v.north).normalized;
			Vector3d e = Vector3d.Exclude(up, v.east).normalized;
			Vector3d horizDir = n * Math.Cos(h) + e * Math.Sin(h);
			return (horizDir * Math.Cos(p) + up * Math.Sin(p)).normalized;
		}

		// Earth-fixed attitude for the SAS hold: orientation of the vessel axes (fwd = nose,
		// top = dorsal) for a heading + pitch + roll in the local surface frame.
		public static void SurfaceAttitude(Vessel v, double hdg, double pitch, double roll,
			out Vector3d fwd, out Vector3d top)
		{
			Vector3d up = Up(v);
			Vector3d north = Vector3d.Exclude(up, v.north).normalized;
			// Rotations apply in frame order: heading about local up, then pitch about the right
			// axis, then roll about the nose. Unity turns the forward axis downward for a positive
			// angle about right, so the pitch is negated to make positive pitch raise the nose.
			UnityEngine.QuaternionD q = UnityEngine.QuaternionD.LookRotation(north, up)
				* UnityEngine.QuaternionD.AngleAxis(hdg, Vector3d.up)
				* UnityEngine.QuaternionD.AngleAxis(-pitch, Vector3d.right)
				* UnityEngine.QuaternionD.AngleAxis(-roll, Vector3d.forward);
			fwd = (q * Vector3d.forward).normalized;
			top = (q * Vector3d.up).normalized;
		}

		// Current surface heading (0..360) of a direction. When the direction is (near) vertical
		// there is no horizontal part, so heading is reported as 0 there.
		public static double CurrentHeading(Vessel v, Vector3d dir)
		{
			Vector3d up = Up(v);
			Vector3d horiz = Vector3d.Exclude(up, dir);
			if (horiz.magnitude < 1e-6) return 0;
			// atan2(east, north) puts 0 at north and 90 at east. Adding 360 before the modulo
			// turns -90 into 270.
			double h = Math.Atan2(Vector3d.Dot(horiz, v.east), Vector3d.Dot(horiz, v.north)) * 180.0 / Math.PI;
			return (h + 360.0) % 360.0;
		}

		public static double CurrentPitch(Vessel v, Vector3d dir)
		{
			// Pointing straight up gives 90, level gives 0 and straight down gives -90.
			return 90.0 - Vector3d.Angle(Up(v), dir);
		}

		/// <summary>
		/// The unit is chosen from the absolute value, but m itself is divided, so the sign is
		/// kept. For example, 9999 gives "9999 m", 10000 gives "10.0 km" and 2.5e6 gives "2.50 Mm".
		/// </summary>
		public static string Dist(double m)
		{
			double a = Math.Abs(m);
			if (a >= 1e9) return (m / 1e9).ToString("0.00") + " Gm";
			if (a >= 1e6) return (m / 1e6).ToString("0.00") + " Mm";
			if (a >= 10000) return (m / 1000.0).ToString("0.0") + " km";
			return m.ToString("0") + " m";
		}

		// Compact countdown: 5h 23m 10s, 14d 3h 12m, 45s.
		public static string Time(double s)
		{
			if (double.IsNaN(s) || double.IsInfinity(s)) return "--";
			bool neg = s < 0;
			s = Math.Abs(s);
			// Fractional seconds are truncated. For example, 20000 s gives 5h 33m 20s, and 100000
			// s gives 4d 3h 46m, since seconds are dropped once days appear.
			long t = (long)s;
			long days = t / 21600; // 6h days, as KSP uses
			long h = (t % 21600) / 3600;
			long m = (t % 3600) / 60;
			long sec = t % 60;
			string r = days > 0 ? (days + "d " + h + "h " + m + "m")
				: h > 0 ? (h + "h " + m + "m " + sec + "s")
				: m > 0 ? (m + "m " + sec + "s")
				: (sec + "s");
			return neg ? "-" + r : r;
		}

		public static double SpeedAt(Orbit o, double ut)
		{
			return o.getOrbitalVelocityAtUT(ut).magnitude;
		}

		public static double RadiusAt(Orbit o, double ut)
		{
			return o.getRelativePositionAtUT(ut).magnitude;
		}

		// Bodies with a thin atmosphere: sea-level pressure below 30 kPa.
		public static bool ThinAir(CelestialBody b)
		{
			return b.atmosphere && b.atmospherePressureSeaLevel < 30.0;
		}

		// Minimum sane circularization altitude: just above the atmosphere, or 5 km on airless
		// bodies, rounded up to the next km. The planner/executor clamp up to this instead of
		// refusing, so a transfer with an under-sized Pe is corrected to the nearest safe orbit
		// rather than dead-ending on a "too low" warning.
		public static double MinOrbitAlt(CelestialBody b)
		{
			// The margin is the larger of 5 km and 7% of the atmosphere depth, rounded up to the
			// km. A 60 km atmosphere gives 65 km. An airless body of radius 200 km gives max(5 km,
			// 8 km) = 8 km.
			if (b.atmosphere) return Math.Ceiling((b.atmosphereDepth + Math.Max(5000.0, b.atmosphereDepth * 0.07)) / 1000.0) * 1000.0;
			return Math.Ceiling(Math.Max(5000.0, b.Radius * 0.04) / 1000.0) * 1000.0;
		}

		// A safe cruising altitude for plane changes: ~15% above the atmosphere, or ~10 km above terrain.
		public static double SafeOrbitAlt(CelestialBody b)
		{
			// This rounds to the nearest km instead of rounding up. A 60 km atmosphere gives 69
			// km. An airless body of radius 200 km gives 12 + 5 = 17 km.
			if (b.atmosphere) return Math.Round(b.atmosphereDepth * 1.15 / 1000.0) * 1000.0;
			return Math.Round(Math.Max(10000.0, b.Radius * 0.06 + 5000.0) / 1000.0) * 1000.0;
		}

		public static bool OnRails()
		{
			// This is true only for a rate above 1x in high (on-rails) mode. Physics warp returns
			// false.
			return TimeWarp.CurrentRateIndex > 0 && TimeWarp.WarpMode == TimeWarp.Modes.HIGH;
		}

		public static void StopWarp()
		{
			if (TimeWarp.CurrentRateIndex > 0) TimeWarp.SetRate(0, true, true);
		}

		public static void WarpTo(double ut)
		{
			// Targets less than 5 s away are ignored entirely; the current warp is left as it is.
			if (ut - Now < 5) return;
			// When leaving physics warp, the rate drops to 1x before switching to high mode, and
			// only then starts the warp.
			if (TimeWarp.WarpMode != TimeWarp.Modes.HIGH)
			{
				if (TimeWarp.CurrentRateIndex != 0) TimeWarp.SetRate(0, true, false);
				TimeWarp.fetch.Mode = TimeWarp.Modes.HIGH;
			}
			TimeWarp.fetch.WarpTo(ut, 8.0, 2.5);
		}

		public static bool Warping() { return TimeWarp.CurrentRateIndex > 0; }

		// Parse a user-typed number; falls back (typically to the current value) when it isn't one.
		public static double ParseD(string s, double fallback)
		{
			double v;
			// Empty or non-numeric text returns the fallback.
			return double.TryParse(s, out v) ? v : fallback;
		}

		// Angle (rad, 0..2π) from `a` to `b` about `a`'s orbit normal, at ut.
		public static double PhaseAngle(Orbit a, Orbit b, double ut)
		{
			Vector3d ra = a.getRelativePositionAtUT(ut);
			Vector3d rb = b.getRelativePositionAtUT(ut);
			// The normal follows a's direction of motion. rb is flattened into a's plane, and
			// atan2 of the signed sine and the cosine gives the angle measured forward along a's
			// motion. For example, b 90° ahead gives π/2, and b 90° behind gives -π/2, which
			// becomes 3π/2.
			Vector3d normal = Vector3d.Cross(ra, a.getOrbitalVelocityAtUT(ut)).normalized;
			Vector3d rbFlat = Vector3d.Exclude(normal, rb);
			double ang = Math.Atan2(Vector3d.Dot(Vector3d.Cross(ra, rbFlat), normal), Vector3d.Dot(ra, rbFlat));
			if (ang < 0) ang += 2.0 * Math.PI;
			return ang;
		}

		/// <summary>
		/// Brings the angle into the range -π to π. For example, 3π/2 becomes -π/2.
		/// </summary>
		public static double WrapPi(double a)
		{
			while (a > Math.PI) a -= 2.0 * Math.PI;
			while (a < -Math.PI) a += 2.0 * Math.PI;
			return a;
		}

		// Bodies passed on the way between two bodies along the reference chain, excluding `from`
		// and including `to`, e.g. Gilly -> Mun: {Eve, Kerbin, Mun}. The shared parent is skipped
		// unless it is one of the two. Null when the bodies share no parent.
		public static List<CelestialBody> Path(CelestialBody from, CelestialBody to)
		{
			var up = new List<CelestialBody>();
			// The chain runs from the body itself up to the root, whose referenceBody is itself or
			// null. So up[0] is from and toUp[0] is to.
			for (CelestialBody b = from; b != null; b = b.referenceBody == b ? null : b.referenceBody) up.Add(b);
			var toUp = new List<CelestialBody>();
			for (CelestialBody b = to; b != null; b = b.referenceBody == b ? null : b.referenceBody) toUp.Add(b);
			CelestialBody anc = null;
			// The first body in from's chain that also lies in to's chain is their nearest common
			// ancestor.
			foreach (var b in up) if (toUp.Contains(b)) { anc = b; break; }
			if (anc == null) return null;
			var list = new List<CelestialBody>();
			int iu = up.IndexOf(anc), iv = toUp.IndexOf(anc);
			// from is an ancestor of to, so walk down to's chain from just below from to to
			// itself.
			if (anc == from) { for (int i = iv - 1; i >= 0; i--) list.Add(toUp[i]); return list; }
			// to is an ancestor of from, so climb from's parents up to and including to.
			if (anc == to) { for (int i = 1; i <= iu; i++) list.Add(up[i]); return list; }
			// For a moon of one planet going to a sibling planet, up is [moon, P1, star] and toUp
			// is [P2, star]. iu is 2 and iv is 1, so the list becomes [P1, P2].
			for (int i = 1; i < iu; i++) list.Add(up[i]);
			for (int i = iv - 1; i >= 0; i--) list.Add(toUp[i]);
			return list;
		}
	}
}
