/*
 * Sums a vessel's electric charge: stored and capacity from flowing resources, drain from command
 * modules and active reaction wheels, solar output now and at full sun, and output from generators
 * and from alternators on running engines. It pairs these with the night length for the ship's
 * situation. Measure fills an Info, whose derived properties judge whether the dark-time drain
 * outlasts the night, and Describe turns that into text.
 */
using System;

namespace KerbalAutoPilot
{
    /// <summary>
    /// What the ship's power budget looks like now and over the next night.
    ///
    /// This is a prediction, deliberately rough: fixed-drain units treated as
    /// constant, panels read as they are now and at full sun. It is here to warn
    /// that the batteries will run flat during the night before that happens,
    /// not to be a balance sheet.
    /// </summary>
    public static class Power
    {
        public struct Info
        {
            public double stored, capacity;   // EC, flowing tanks only
            public double use;                // EC/s
            public double solarNow, solarMax; // EC/s
            public double other;              // EC/s non-solar generators
            public double nightSec;           // dark length (0 around the Sun)
            public bool hasData;

            /// <summary>
            /// Drain with panels giving nothing; non-solar generators still count.
            /// </summary>
            public double NetDark { get { return use - other; } }
            /// <summary>
            /// Seconds until empty: 900 EC at 0.5 EC/s net lasts 1800 s. A net of 1e-4 or less
            /// counts as never running out.
            /// </summary>
            public double LastsDark { get { return NetDark > 1e-4 ? stored / NetDark : double.PositiveInfinity; } }
            /// <summary>
            /// Needs a 10% margin: a 1800 s night requires more than 1980 s.
            /// </summary>
            public bool OkForNight { get { return nightSec <= 0 || LastsDark > nightSec * 1.1; } }
        }

        public static Info Measure(Vessel v)
        {
            Info i = new Info();
            if (v == null) return i;
            int ec = PartResourceLibrary.ElectricityHashcode;
            foreach (Part p in v.parts)
            {
                foreach (PartResource r in p.Resources)
                {
                    // Only flowing electric charge counts, so locked tanks add to neither stored
                    // nor capacity.
                    if (r.info == null || r.info.id != ec || !r.flowState) continue;
                    i.stored += r.amount;
                    i.capacity += r.maxAmount;
                }
                foreach (PartModule m in p.Modules)
                {
                    if (!m.isEnabled) continue;
                    ModuleCommand mc = m as ModuleCommand;
                    if (mc != null) { i.use += InputRate(m, ec); continue; }
                    ModuleReactionWheel wh = m as ModuleReactionWheel;
                    // Active wheels count at 30% of their listed input.
                    if (wh != null) { if (wh.State == ModuleReactionWheel.WheelState.Active) i.use += InputRate(m, ec) * 0.3; continue; }

                    ModuleDeployableSolarPanel sp = m as ModuleDeployableSolarPanel;
                    if (sp != null)
                    {
                        // Broken is broken regardless of "isEnabled": the module is still in the list.
                        if (sp.deployState == ModuleDeployablePart.DeployState.BROKEN) continue;
                        i.solarMax += sp.chargeRate;
                        // Negative flow is clamped to zero.
                        i.solarNow += Math.Max(0f, sp.flowRate);
                        continue;
                    }
                    ModuleGenerator g = m as ModuleGenerator;
                    if (g != null)
                    {
                        if (g.isAlwaysActive || g.generatorIsActive)
                            i.other += OutputRate(m, ec) * (g.isThrottleControlled ? g.throttle : 1f);
                        continue;
                    }
                    ModuleAlternator a = m as ModuleAlternator;
                    if (a != null)
                    {
                        ModuleEngines em = null;
                        // The first ignited engine on the same part above 1% throttle drives the
                        // alternator, scaled by that throttle; with none it adds nothing.
                        foreach (ModuleEngines e in p.FindModulesImplementing<ModuleEngines>())
                            if (e.EngineIgnited && e.currentThrottle > 0.01f) { em = e; break; }
                        if (em != null) i.other += a.outputRate * em.currentThrottle;
                    }
                }
            }
            i.nightSec = NightLength(v);
            // Depends on capacity alone, so a ship with generators but no flowing storage reports
            // no data.
            i.hasData = i.capacity > 0;
            return i;
        }

        private static double InputRate(PartModule m, int ec)
        {
            if (m.resHandler == null || m.resHandler.inputResources == null) return 0d;
            double r = 0d;
            foreach (ModuleResource mr in m.resHandler.inputResources)
                if (mr.id == ec || mr.name == "ElectricCharge") r += mr.rate;
            return r;
        }

        private static double OutputRate(PartModule m, int ec)
        {
            if (m.resHandler == null || m.resHandler.outputResources == null) return 0d;
            double r = 0d;
            foreach (ModuleResource mr in m.resHandler.outputResources)
                if (mr.id == ec || mr.name == "ElectricCharge") r += mr.rate;
            return r;
        }

        /// <summary>Length of darkness here. 0 when there always is sun (orbiting a star).</summary>
        public static double NightLength(Vessel v)
        {
            CelestialBody b = v.mainBody;
            if (b == Planetarium.fetch.Sun) return 0d;
            if (v.LandedOrSplashed)
            {
                // Landed: half the solar day, or of the rotation period when no solar day is set.
                double day = b.solarDayLength > 0 ? b.solarDayLength : b.rotationPeriod;
                return day > 0 ? day / 2d : 0d;
            }
            Orbit o = v.orbit;
            if (o.eccentricity >= 1d) return 0d;
            double a = o.semiMajorAxis;
            if (a <= b.Radius) return 0d; // orbit inside the body; nothing sensible to compute
            // Shadow share of a circular orbit: asin(R/a)/π. With R 600 km and a 700 km,
            // asin(0.857) is 1.03 rad, so frac is 0.328.
            double frac = Math.Asin(Math.Min(1d, b.Radius / a)) / Math.PI; // fraction of period in shadow
            return o.period * frac;
        }

        public static string Describe(Info i)
        {
            // Without flowing storage no figures are given.
            if (!i.hasData) return "No batteries on board.";
            string s = i.stored.ToString("0") + " / " + i.capacity.ToString("0") + " EC. Using about " + i.use.ToString("0.00") + " EC/s";
            if (i.solarMax > 0) s += ", panels " + i.solarNow.ToString("0.00") + " EC/s now (" + i.solarMax.ToString("0.00") + " in full sun)";
            if (i.other > 0) s += ", generators " + i.other.ToString("0.00") + " EC/s";
            s += ".";
            // The night sentence appears only where there is a night.
            if (i.nightSec > 0)
            {
                s += " Night here lasts " + U.Time(i.nightSec) + "; ";
                s += double.IsInfinity(i.LastsDark) ? "power holds up without sun." : "batteries last " + U.Time(i.LastsDark) + " without sun" + (i.OkForNight ? "." : ": NOT ENOUGH.");
            }
            return s;
        }
    }
}
