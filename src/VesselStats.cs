/*
 * Refreshes a snapshot of vessel figures on each call to Update. Update resets the engine totals
 * and walks the engine and RCS modules. It then derives acceleration, thrust-to-weight and a
 * thrust-weighted specific impulse, and runs CalcTorque to fill in torque, actuator lag and
 * inertia. All fields are overwritten in place, so a reader between calls sees the last complete
 * pass. BurnTime reads mass, maxThrust and isp, so its answer reflects whatever the most recent
 * Update found.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalAutoPilot
{
    /// <summary>
    /// Snapshot of vessel dynamics used by the autopilot controller.
    /// </summary>
    public class VesselStats
    {
        public double mass;
        /// <summary>Ignited, operational engines only: limited maximum thrust and current thrust.</summary>
        public double maxThrust, curThrust;
        /// <summary>Thrust acceleration ΣT/m, local gravity and thrust-to-weight ratio.</summary>
        public double maxAccel, g, twr;
        public double isp = 300;
        public bool anyActiveEngine, flameout, enginesLater, hasRcs;
        public double rcsAccel = 0.1;

        /// <summary>Every active engine has reached its requested throttle.</summary>
        public bool spooledUp;

        /// <summary>
        /// Torque-weighted mean gimbal response lag (s), scaled by the gimbals' share
        /// of the total torque.
        /// </summary>
        public double actuatorLag;

        /// <summary>
        /// Peak potential torque per principal axis, summed over actuators on
        /// each axis. RCS counts only while the RCS action group is on.
        /// </summary>
        public Vector3d torque = new Vector3d(1, 1, 1);

        /// <summary>Principal moments of inertia.</summary>
        public Vector3d moi = new Vector3d(1, 1, 1);

        /// <summary>
        /// Accumulates the positive and negative parts of torque vectors per axis
        /// and reports the larger of the two on each axis.
        /// </summary>
        private sealed class TorqueSum
        {
            /// <summary>
            /// p sums the positive components and n the sizes of the negative ones. They are kept
            /// apart so that opposite torques on one axis never cancel.
            /// </summary>
            private Vector3d p = Vector3d.zero, n = Vector3d.zero;
            public void Add(Vector3 v)
            {
                for (int i = 0; i < 3; i++)
                    if (v[i] > 0) p[i] += v[i];
                    else n[i] -= v[i];
            }
            /// <summary>
            /// Example: adding (2,-1,0) then (-3,1,0) leaves p=(2,1,0) and n=(3,1,0), so Max gives
            /// (3,1,0).
            /// </summary>
            public Vector3d Max() => new Vector3d(
                Math.Max(p.x, n.x), Math.Max(p.y, n.y), Math.Max(p.z, n.z));
        }

        public void Update(Vessel v)
        {
            // Floored so that later divisions by mass stay finite when the reported total mass is
            // zero.
            mass = Math.Max(v.totalMass, 0.001);

            // local gravity at the vessel
            double r = (v.CoMD - v.mainBody.position).magnitude;
            // Gravitational parameter over the squared distance from the body's centre, so g falls
            // with altitude.
            g = v.mainBody.gravParameter / (r * r);

            maxThrust = curThrust = 0;
            double fuel = 0;
            anyActiveEngine = flameout = enginesLater = false;
            // Starts true and is cleared by any active engine that lags, so with no active engines
            // it stays true.
            spooledUp = true;

            int stage = StageManager.CurrentStage;
            var engines = v.FindPartModulesImplementing<ModuleEngines>();
            for (int i = 0; i < engines.Count; i++)
            {
                var me = engines[i];
                if (me.EngineIgnited)
                {
                    // A flamed-out engine sets the flag but adds nothing to the totals.
                    if (me.flameout) { flameout = true; continue; }
                    if (!me.isOperational) continue;
                    double t = me.maxThrust * me.thrustPercentage / 100d;
                    if (t <= 0) continue;
                    anyActiveEngine = true;
                    // An engine lags when no throttle is requested or when it is under 99% of the
                    // request. For a request of 0.5, anything under 0.495 clears spooledUp.
                    if (me.requestedThrottle <= 0 || me.currentThrottle < me.requestedThrottle * 0.99f)
                        spooledUp = false;
                    maxThrust += t;
                    curThrust += me.finalThrust;
                    // Uses the live specific impulse when it is above 1, otherwise the atmosphere
                    // curve at zero. An engine with neither above 1 adds thrust but no fuel flow.
                    double engineIsp = me.realIsp > 1 ? me.realIsp : me.atmosphereCurve.Evaluate(0);
                    if (engineIsp > 1) fuel += t / engineIsp;
                }
                else if (me.part.inverseStage >= 0 && me.part.inverseStage < stage)
                    enginesLater = true;
            }

            // Total thrust over the summed thrust/Isp gives a thrust-weighted harmonic mean. For
            // example, 100 at 300 s and 100 at 400 s give 200/0.5833 ≈ 342.9 s. With no usable
            // engine it falls back to 300.
            isp = fuel > 0 ? maxThrust / fuel : 300;

            var rcs = v.FindPartModulesImplementing<ModuleRCS>();
            hasRcs = rcs.Count > 0;
            double th = 0;
            foreach (ModuleRCS rc in rcs)
                if (rc.isEnabled) th += rc.thrusterPower * Math.Max(1, rc.thrusterTransforms.Count);
            // The summed power is divided by four and by mass, then held within 0.02 to 5. A power
            // of 8 on mass 2 gives 1.
            rcsAccel = U.Clamp(th / 4d / mass, 0.02, 5);

            maxAccel = maxThrust / mass;     // ΣT/m only
            twr = g > 0 ? maxAccel / g : 0;

            CalcTorque(v);
        }

        private void CalcTorque(Vessel v)
        {
            // delay sums each gimbal's torque magnitude divided by its response speed, and weight
            // sums the magnitudes alone. Their ratio is a magnitude-weighted mean lag.
            double delay = 0, weight = 0;
            TorqueSum rw = new TorqueSum(), rcsT = new TorqueSum(), aero = new TorqueSum(), gim = new TorqueSum(), other = new TorqueSum();
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                for (int j = 0; j < p.Modules.Count; j++)
                {
                    PartModule m = p.Modules[j];
                    ITorqueProvider t = m as ITorqueProvider;
                    if (t == null) continue;
                    Vector3 Lmax, Lmin;
                    // A provider that throws is skipped and adds nothing to any group.
                    try { t.GetPotentialTorque(out Lmax, out Lmin); }
                    catch (Exception) { continue; }
                    if (m is ModuleReactionWheel) { rw.Add(Lmax); rw.Add(Lmin); }
                    else if (m is ModuleRCS)
                    {
                        if (v.ActionGroups[KSPActionGroup.RCS]) { rcsT.Add(Lmax); rcsT.Add(Lmin); }
                    }
                    else if (m is ModuleControlSurface) { aero.Add(Lmax); aero.Add(Lmin); }
                    else if (m is ModuleGimbal gb)
                    {
                        gim.Add(Lmax); gim.Add(-Lmin);
                        double th = Lmax.magnitude;
                        // A gimbal without a usable response speed still adds weight but no delay,
                        // which lowers the mean lag.
                        if (gb.useGimbalResponseSpeed && gb.gimbalResponseSpeed > 0)
                            delay += th / gb.gimbalResponseSpeed;
                        weight += th;
                    }
                    else { other.Add(Lmax); other.Add(Lmin); }
                }
            }
            // Each group's per-axis maximum is summed across the groups.
            torque = rw.Max() + rcsT.Max() + aero.Max() + gim.Max() + other.Max();
            double gimShare = torque.magnitude > 0 ? gim.Max().magnitude / torque.magnitude : 0;
            // The mean lag is scaled by the gimbals' share of the total torque magnitude. A 0.2 s
            // mean with gimbals giving half the magnitude yields 0.1 s. Zero total torque or no
            // gimbal weight gives zero.
            actuatorLag = weight > 0 ? delay / weight * gimShare : 0;

            Vector3 I = v.MOI;
            // Each principal moment is floored at 0.01 so that divisions by inertia stay finite.
            moi = new Vector3d(Math.Max(I.x, 0.01), Math.Max(I.y, 0.01), Math.Max(I.z, 0.01));
        }

        /// <summary>Time to accelerate from current speed by dv under constant thrust, corrected for mass flow.</summary>
        public double BurnTime(double dv)
        {
            // With no thrust the burn never completes.
            if (maxThrust <= 0) return double.PositiveInfinity;
            // Isp times standard gravity gives the exhaust speed. The two factors of 1000 cancel
            // in m0/mfr.
            double ve = isp * 9.80665, m0 = mass * 1000, F = maxThrust * 1000;
            double mfr = F / ve;
            // The rocket equation gives the mass spent, which is divided by the flow rate. Mass
            // 10, thrust 100 and Isp 300 give m0/mfr ≈ 294.2 s, so dv 1000 takes 294.2·(1−e^−0.34)
            // ≈ 84.8 s.
            return m0 * (1 - Math.Exp(-dv / ve)) / mfr;
        }
    }
}
