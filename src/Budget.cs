/*
 * Reads a craft's staged delta-v from KSP's own simulation and, separately, estimates the delta-v
 * each leg of a mission will cost. Stages filters and orders the simulator's rows, and Total adds
 * them up. Mission adds a launch leg when needed, then AddTrip walks U.Path hop by hop: Transfer
 * works out the ejection burn and the arrival excess, then Capture or the aerobraking branch is
 * chosen, and Descent finishes a landing. Sum adds up the legs. AddTrip reads the static aerobrake
 * flag, so it must be set before Mission is called.
 */
using System;
using System.Collections.Generic;

namespace KerbalAutoPilot
{
	// Thinking in delta-v is what separates planning from flailing. KSP already does the physics — it
	// simulates every stage as you stage it and hands back the answers in VesselDeltaV — so this is a
	// thin layer over that: it reads the real numbers, drops stages under 0.5 m/s, and pairs them with
	// the orbital mechanics we already do for targeting so the player can see a whole mission before
	// committing fuel. Nothing here guesses a rocket; it all comes from the vessel actually in hand.

	public static class Budget
	{
		// Whether a capture at a body with an atmosphere is budgeted as an aerobraking pass
		// instead of a full propulsive capture.
		public static bool aerobrake;

		/// <summary>
		/// One stage's figures copied from the simulator: delta-v in vacuum and at sea level in
		/// m/s, the TWR for each, and burn time. The stage index is used only to order the rows.
		/// </summary>
		public class StageRow
		{
			public int stage;
			public double vac;
			public double asl;
			public double twrVac;
			public double twrAsl;
			public double burn;
		}

		public static bool Ready(Vessel v)
		{
			// Any exception while reading the delta-v state counts as not ready, so callers get an
			// empty list instead of a throw.
			try
			{
				return v != null && v.VesselDeltaV != null && v.VesselDeltaV.IsReady
					&& v.VesselDeltaV.OperatingStageInfo != null;
			}
			catch (Exception) { return false; }
		}

		// The vessel's staged delta-v, top stage first — exactly the rows in the KSP editor.
		public static List<StageRow> Stages(Vessel v)
		{
			var rows = new List<StageRow>();
			// When not ready the list is empty, so Total comes out as 0.
			if (!Ready(v)) return rows;
			foreach (DeltaVStageInfo d in v.VesselDeltaV.OperatingStageInfo)
			{
				if (d == null || d.deltaVinVac < 0.5f) continue;   // empty/decoupler stages: noise
				rows.Add(new StageRow { stage = d.stage, vac = d.deltaVinVac, asl = d.deltaVatASL,
					twrVac = d.TWRVac, twrAsl = d.TWRASL, burn = d.stageBurnTime });
			}
			// Sorts descending, so stages 1, 3, 2 become 3, 2, 1 and rows[0] is the stage Total
			// averages.
			rows.Sort((a, b) => b.stage.CompareTo(a.stage));       // highest stage is the first burn
			return rows;
		}

		// What the player really has in his hands as he goes to push the big red button. When
		// launching through air, the first stage to burn is counted halfway between its sea-level and
		// vacuum figures, since it spends part of its burn climbing out. Every other stage, and every
		// stage when not launching through air, gets the vacuum figure untouched.
		public static double Total(Vessel v, bool launchingFromAir)
		{
			var rows = Stages(v);
			double total = 0;
			for (int i = 0; i < rows.Count; i++)
				total += (i == 0 && launchingFromAir) ? (rows[i].asl + rows[i].vac) / 2.0 : rows[i].vac;
			return total;
		}

		// A circular orbit's speed at an altitude is what every leg below is measured against.
		private static double Circ(CelestialBody b, double alt)
		{
			// Speed of a circular orbit, sqrt(mu/r), with r measured from the body's centre.
			return Math.Sqrt(b.gravParameter / (b.Radius + alt));
		}

		// The altitude a launch targets when the mission doesn't dictate one.
		private static double LowAlt(CelestialBody b)
		{
			return U.SafeOrbitAlt(b);
		}

		// Ascent to a low orbit: the circular speed we want, less the ground speed the body's rotation
		// hands us. Without air, add a little for gravity losses and take back only half the rotation;
		// with air, add a drag allowance that grows with surface gravity and sea-level pressure.
		public static double Ascent(CelestialBody b, double alt)
		{
			double vel = Circ(b, alt);
			// Equatorial surface speed is circumference over rotation period. The period check
			// keeps a zero period from dividing by zero.
			double rot = (b.rotates && b.rotationPeriod > 0) ? 2 * Math.PI * b.Radius / b.rotationPeriod : 0;
			if (!b.atmosphere) return vel * 1.08 - rot * .5;
			// Pressure is taken relative to 101.325 and floored at 0.01, and the 0.3 power damps
			// its effect. At 1 g and 101.325 the drag allowance is exactly 1300 m/s.
			double drag = 1300 * b.GeeASL * Math.Pow(Math.Max(b.atmospherePressureSeaLevel, 0.01) / 101.325, 0.3);
			return vel - rot + drag;
		}

		// What it costs to land from a low circular orbit. Thin air only helps a little, so it pays
		// 70% of the orbital speed plus a margin; thick air does the braking and leaves a flat
		// allowance; airless bodies pay the whole orbital speed plus gravity losses and a margin.
		public static double Descent(CelestialBody b)
		{
			// The thin-air test must come before the general atmosphere test; otherwise every
			// atmospheric body would get the flat 80.
			if (b.atmosphere && U.ThinAir(b))
				return Circ(b, LowAlt(b)) * .7 + 60;
			if (b.atmosphere)
				return 80;
			return Circ(b, LowAlt(b)) * 1.12 + 60;
		}

		// The Hohmann punch between two low circular radii — eject from the inner, catch up to the
		// outer. `vInfArrive` is what each leg hands up to the next: positive means we arrive with
		// excess speed to shed, negative means we drop from a moon down towards its parent.
		private static void Transfer(CelestialBody from, CelestialBody to, double arrivePe,
			out double eject, out double vInfArrive)
		{
			// Departure is always from a low circular orbit around the starting body.
			double rFrom = from.Radius + LowAlt(from);
			double mu = from.gravParameter;
			// Three cases: the destination orbits the start (a moon), the destination is the
			// start's parent, or both share a parent.
			if (to.referenceBody == from)
			{
				double rTo = to.orbit.semiMajorAxis;
				// First Hohmann burn, treating the moon's semi-major axis as a circular radius.
				eject = Math.Sqrt(mu / rFrom) * (Math.Sqrt(2 * rTo / (rFrom + rTo)) - 1);
				double vHoh = Math.Sqrt(mu * 2 * rFrom / (rTo * (rFrom + rTo)));
				// Arrival excess is the gap between the moon's circular speed and the transfer's
				// apoapsis speed.
				vInfArrive = Math.Abs(Math.Sqrt(mu / rTo) - vHoh);
			}
			else if (to == from.referenceBody)
			{
				double rFromOrbit = from.orbit.semiMajorAxis;
				double rArr = to.Radius + arrivePe;
				double muP = to.gravParameter;
				// Vis-viva speed at the moon's orbit on an ellipse whose periapsis sits at rArr,
				// with a = (r1 + r2) / 2.
				double vHoh = Math.Sqrt(muP * (2 / rFromOrbit - 2 / (rFromOrbit + rArr)));
				double vInfDep = Math.Abs(Math.Sqrt(muP / rFromOrbit) - vHoh);
				// Ejection from low orbit onto a hyperbola with that excess, less the circular
				// speed already held, so the Oberth effect is credited.
				eject = Math.Sqrt(vInfDep * vInfDep + 2 * mu / rFrom) - Math.Sqrt(mu / rFrom);
				vInfArrive = Math.Sqrt(muP * (2 / rArr - 2 / (rFromOrbit + rArr))) - Math.Sqrt(muP / rArr);
				// Periapsis speed minus circular speed at rArr is the circularising burn. Negating
				// it signals Capture to use it directly.
				vInfArrive = -vInfArrive;
			}
			else
			{
				CelestialBody parent = from.referenceBody;
				double muP = parent.gravParameter;
				double rFromOrbit = from.orbit.semiMajorAxis;
				double rToOrbit = to.orbit.semiMajorAxis;
				double vHoh = Math.Sqrt(muP * (2 / rFromOrbit - 2 / (rFromOrbit + rToOrbit)));
				double vHohTo = Math.Sqrt(muP * (2 / rToOrbit - 2 / (rFromOrbit + rToOrbit)));
				double vInfDep = Math.Abs(vHoh - Math.Sqrt(muP / rFromOrbit));
				// The inclination difference is converted from degrees to radians.
				double incRad = Math.Abs(to.orbit.inclination - from.orbit.inclination) * Math.PI / 180;
				// Half of the full plane change cost, 2v·sin(i/2), at the arrival transfer speed
				// is added to the arrival excess.
				double vInfTo = Math.Abs(vHohTo - Math.Sqrt(muP / rToOrbit)) + 2 * vHohTo * Math.Sin(incRad / 2) * .5;
				eject = Math.Sqrt(vInfDep * vInfDep + 2 * mu / rFrom) - Math.Sqrt(mu / rFrom);
				vInfArrive = vInfTo;
			}
		}

		// Capture into a circular orbit at Pe, burning at periapsis so the Oberth effect is credited.
		private static double Capture(CelestialBody b, double vInf, double pe)
		{
			double rP = b.Radius + pe;
			// Dropping in from a moon: the speed difference left by the transfer is the burn.
			if (vInf < 0) return -vInf;
			// Example: vInf 1000 with a circular speed of 2000 at rP gives sqrt(1e6 + 8e6) − 2000
			// = 1000 m/s.
			return Math.Sqrt(vInf * vInf + 2 * b.gravParameter / rP) - Math.Sqrt(b.gravParameter / rP);
		}

		/// <summary>
		/// A labelled mission step and its delta-v in m/s.
		/// </summary>
		public class Leg { public string what; public double dv; public Leg(string w, double d) { what = w; dv = d; } }

		// DV needed to go there and do the thing — the mission's own summary. Pass returnHome for a
		// there-and-back landing: lift off the destination and fly the same kind of trip home.
		public static List<Leg> Mission(Vessel v, CelestialBody dest, Mission.Goal goal, double orbitAlt, bool returnHome)
		{
			var legs = new List<Leg>();
			CelestialBody from = v.mainBody;
			// Counts as launching when landed, or when periapsis is below the atmosphere's top, or
			// below zero on an airless body.
			bool launching = v.LandedOrSplashed || v.orbit.PeA < (from.atmosphere ? from.atmosphereDepth : 0);
			if (launching) legs.Add(new Leg("Launch from " + from.bodyName, Ascent(from, LowAlt(from))));

			AddTrip(legs, from, dest, goal, orbitAlt);

			// The return leg applies only to landings away from the home body.
			if (goal == KerbalAutoPilot.Mission.Goal.Land && returnHome && dest != FlightGlobals.GetHomeBody())
			{
				legs.Add(new Leg("Lift off " + dest.bodyName, Ascent(dest, LowAlt(dest))));
				// orbitAlt is ignored on this trip because a Land goal always uses a low orbit
				// periapsis.
				AddTrip(legs, dest, FlightGlobals.GetHomeBody(), KerbalAutoPilot.Mission.Goal.Land, 0);
			}
			return legs;
		}

		// One hop along the path: each transfer is worked out against the next stop's periapsis
		// (orbitAlt at the final stop when not landing, a dip into the air for direct entry, a low
		// orbit otherwise), followed by a correction allowance and a capture.
		private static void AddTrip(List<Leg> legs, CelestialBody from, CelestialBody dest, Mission.Goal goal, double orbitAlt)
		{
			List<CelestialBody> path = U.Path(from, dest);
			// With no path, no legs are added, not even the landing.
			if (path == null) return;
			CelestialBody cur = from;
			for (int i = 0; i < path.Count; i++)
			{
				CelestialBody next = path[i];
				bool last = (i == path.Count - 1);
				bool dip = last && goal == KerbalAutoPilot.Mission.Goal.Land && KerbalAutoPilot.Mission.DirectEntry(next);
				// Direct entry aims the periapsis at 40% of atmosphere depth; a 70000 m atmosphere
				// gives 28000 m.
				double pe = dip ? next.atmosphereDepth * .4
					: (last && goal != KerbalAutoPilot.Mission.Goal.Land) ? Math.Max(orbitAlt, LowAlt(next)) : LowAlt(next);
				double eject, vinfArr;
				Transfer(cur, next, pe, out eject, out vinfArr);
				legs.Add(new Leg("Transfer " + cur.bodyName + " → " + next.bodyName, eject));
				// 4% of the ejection with a 20 m/s floor: an ejection of 1000 gives 40, and 300
				// gives 20.
				legs.Add(new Leg("Course corrections", Math.Max(20, eject * .04)));
				// A flyby ends at its final stop with no capture or landing legs.
				if (last && goal == KerbalAutoPilot.Mission.Goal.Flyby) return;
				if (!dip && last && aerobrake && next.atmosphere && goal != KerbalAutoPilot.Mission.Goal.Flyby)
				{
					// Burn only down to a long orbit with its apoapsis at AeroApHigh; the atmosphere
					// does the rest, plus a flat allowance for trims between passes.
					double r = next.Radius + pe;
					double rAp = next.Radius + KerbalAutoPilot.Mission.AeroApHigh(next);
					// Periapsis speed: a negative arrival value from a moon drop adds its size to
					// the circular speed, otherwise hyperbolic vis-viva is used.
					double vp = vinfArr < 0 ? Math.Sqrt(next.gravParameter / r) - vinfArr
						: Math.Sqrt(vinfArr * vinfArr + 2 * next.gravParameter / r);
					// Periapsis speed of the long ellipse reaching from r to rAp.
					double vSkimmed = Math.Sqrt(next.gravParameter * (2 / r - 2 / (r + rAp)));
					legs.Add(new Leg("Capture into a long orbit at " + next.bodyName,
						Math.Max(0, vp - vSkimmed)));
					legs.Add(new Leg("Aerobraking trims", 40));
				}
				else if (!dip)
					legs.Add(new Leg("Capture at " + next.bodyName, Capture(next, vinfArr, pe)));
				// The next hop departs from this stop's low orbit.
				cur = next;
			}
			if (goal == KerbalAutoPilot.Mission.Goal.Land)
				legs.Add(new Leg("Land on " + dest.bodyName, Descent(dest)));
		}

		public static double Sum(List<Leg> legs)
		{
			double s = 0;
			// Plain sum of the legs, to be compared against Total.
			foreach (var l in legs) s += l.dv;
			return s;
		}
	}
}
