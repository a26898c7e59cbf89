/*
 * Defines the autopilot's flight programs as subclasses of a shared Module base, each doing its
 * work in Tick and reporting through status. Hold points the vessel at an orbital, surface, target
 * or node direction, or at a heading and pitch. NodeExec lines up with the first maneuver node,
 * waits until half the burn time before it, then burns until little remains or the remaining
 * vector reverses. Ascent moves through vertical, gravity-turn, coast and either circularize or
 * direct-insertion phases. For circularization it starts Core's NodeExec (c.exec) and ticks it
 * itself, copying its done or failed result. Finish and Fail both clear running, so once running
 * is false, done versus failed tells success from failure.
 */
using System;
using UnityEngine;

namespace KerbalAutoPilot
{
    public abstract class Module
    {
        protected Core c;
        public bool running, done, failed;
        public string status = "";

        public Module(Core core) { c = core; }
        /// <summary>
        /// Reads c.vessel on every access, so a module always acts on the vessel the Core holds at
        /// that moment.
        /// </summary>
        protected Vessel V { get { return c.vessel; } }
        public abstract void Tick();

        public virtual void Start() { running = true; done = false; failed = false; status = ""; }
        public virtual void Stop() { running = false; }
        protected void Finish(string s) { status = s; done = true; running = false; }
        protected void Fail(string s)  { status = s; failed = true; running = false; }
    }

    // ---- Hold an attitude / do nothing ----
    public class Hold : Module
    {
        /// <summary>
        /// Fixed uses fixedDir as stored and HeadingPitch has its own path in Tick; every other
        /// mode is resolved through Dir.
        /// </summary>
        public enum Mode { Fixed, Prograde, Retrograde, Normal, AntiNormal, RadialOut, RadialIn,
                           SrfPrograde, SrfRetrograde, Target, AntiTarget, Up, Node, HeadingPitch }
        public Mode mode = Mode.Prograde;
        /// <summary>
        /// Heading and pitch are in degrees, and Tick adds c.trimHeading and c.trimPitch to them;
        /// roll only takes effect when useRoll is set.
        /// </summary>
        public double heading = 90, pitch = 45, roll;
        public bool useRoll;
        public Vector3d fixedDir = Vector3d.up;

        public Hold(Core c) : base(c) { }

        /// <summary>
        /// Every mode has its own label except HeadingPitch, which takes the default; Tick
        /// lowercases these labels for its "No … to point at" message.
        /// </summary>
        public static string Label(Mode m)
        {
            switch (m)
            {
                case Mode.Prograde: return "Prograde";
                case Mode.Retrograde: return "Retrograde";
                case Mode.Normal: return "Normal";
                case Mode.AntiNormal: return "Anti-normal";
                case Mode.RadialOut: return "Radial out";
                case Mode.RadialIn: return "Radial in";
                case Mode.SrfPrograde: return "Srf prograde";
                case Mode.SrfRetrograde: return "Srf retro";
                case Mode.Target: return "Target";
                case Mode.AntiTarget: return "Anti-target";
                case Mode.Up: return "Radial up";
                case Mode.Fixed: return "Hold here";
                case Mode.Node: return "Node";
                default: return "Heading/Pitch";
            }
        }

        // World direction for a mode. Used by Hold and, for the one-shot modes, by the node burn.
        public static Vector3d? Dir(Vessel v, Mode m, double hdg, double pit)
        {
            Vector3d up = U.Up(v);
            Vector3d vel = v.obt_velocity, srf = v.srf_velocity;
            // Normal, AntiNormal and both radial modes all come from this one cross product of
            // orbital velocity and the U.Up result.
            Vector3d nrm = Vector3d.Cross(vel, up).normalized;
            switch (m)
            {
                case Mode.Prograde: return vel.normalized;
                case Mode.Retrograde: return (-vel).normalized;
                case Mode.Normal: return nrm;
                case Mode.AntiNormal: return -nrm;
                // RadialOut is nrm × vel, which lies in the orbit plane at right angles to the
                // velocity; RadialIn is its negation.
                case Mode.RadialOut: return Vector3d.Cross(nrm, vel).normalized;
                case Mode.RadialIn: return -Vector3d.Cross(nrm, vel).normalized;
                // Below 0.5 m/s of surface speed the surface direction is not used and the up
                // vector is returned, so a craft resting on the pad holds up for SrfPrograde.
                case Mode.SrfPrograde: return srf.magnitude > 0.5 ? srf.normalized : up;
                case Mode.SrfRetrograde: return srf.magnitude > 0.5 ? (-srf).normalized : up;
                case Mode.Up: return up;
                case Mode.Target: case Mode.AntiTarget:
                    // Returns null when there is no target or it has no transform; Hold's Tick
                    // then shows a status message and sends no steering.
                    if (v.targetObject == null || v.targetObject.GetTransform() == null) return null;
                    // The direction runs from the vessel's centre of mass to the target
                    // transform's position, so it changes as either one moves.
                    Vector3d to = ((Vector3d)v.targetObject.GetTransform().position - v.CoMD).normalized;
                    return m == Mode.Target ? to : -to;
                case Mode.Node:
                    // Only the first maneuver node counts, and its burn vector is evaluated
                    // against the vessel's current orbit.
                    if (v.patchedConicSolver == null || v.patchedConicSolver.maneuverNodes.Count == 0) return null;
                    return v.patchedConicSolver.maneuverNodes[0].GetBurnVector(v.orbit).normalized;
                // Any mode not listed above, Fixed and HeadingPitch included, goes to
                // U.HeadingPitch with the given hdg and pit.
                default: return U.HeadingPitch(v, hdg, pit);
            }
        }

        public override void Tick()
        {
            // HeadingPitch takes both a heading vector and a roll reference from
            // U.SurfaceAttitude, with the trimmed pitch clamped to ±90°; the roll reference goes
            // to c.Steer only when useRoll is on.
            if (mode == Mode.HeadingPitch)
            {
                Vector3d hd, tp;
                U.SurfaceAttitude(V, heading + c.trimHeading, U.Clamp(pitch + c.trimPitch, -90, 90), roll, out hd, out tp);
                c.Steer(hd, 0, useRoll ? (Vector3d?)tp : null);
                status = "Holding heading " + heading.ToString("0") + "°, pitch " + pitch.ToString("0") + "°" +
                         (useRoll ? ", roll " + roll.ToString("0") + "°" : "") + "  (" + c.att.errorDeg.ToString("0.0") + "° off)";
                return;
            }
            // Dir receives the trimmed heading and pitch here, but only its default branch uses
            // them.
            Vector3d? dir = mode == Mode.Fixed ? fixedDir : Dir(V, mode, heading + c.trimHeading, pitch + c.trimPitch);
            if (dir == null) { status = "No " + Label(mode).ToLower() + " to point at"; return; }
            c.Steer(dir.Value, 0);
            status = "Holding " + Label(mode) + "  (" + c.att.errorDeg.ToString("0.0") + "° off)";
        }
    }

    // ---- Execute the next maneuver node ----
    public class NodeExec : Module
    {
        /// <summary>
        /// Tick only separates Burn from the other states, and the switch to Burn happens once the
        /// half-burn time is reached.
        /// </summary>
        enum St { Align, Wait, Burn }
        St st;
        /// <summary>
        /// firstDir is the burn direction frozen at burn start. The burn ends once the remaining
        /// vector points against it, and it is steered to once less than 0.5 m/s remains.
        /// </summary>
        Vector3d firstDir;
        bool warped;

        public NodeExec(Core c) : base(c) { }

        // If the mission is cancelled mid-burn, never leave the game warping on someone else's throttle.
        public override void Stop() { if (running) c.EndBurnWarp(); base.Stop(); }

        /// <summary>
        /// Resets state and ends any burn warp before anything else. With no node it fails at once,
        /// and Tick then returns immediately because Fail has cleared running.
        /// </summary>
        public override void Start()
        {
            base.Start();
            st = St.Align;
            warped = false;
            c.EndBurnWarp();   // we decide, each tick, how far (if at all) to warp during the wait
            // A node execution always needs an engine wired to the tanks - otherwise there is nothing to burn.
            if (FuelFix.Ensure(V, true) > 0)
                ScreenMessages.PostScreenMessage("AutoPilot: reconnected an engine to its fuel tanks", 5);
            if (V.patchedConicSolver == null || V.patchedConicSolver.maneuverNodes.Count == 0) Fail("No maneuver node");
        }

        public override void Tick()
        {
            if (!running) return;
            var nodes = V.patchedConicSolver != null ? V.patchedConicSolver.maneuverNodes : null;
            // Running out of nodes counts as success, so a node that vanishes before or during the
            // burn ends the module as done, with the engine cut and any burn warp ended.
            if (nodes == null || nodes.Count == 0) { c.Throttle(0); c.EndBurnWarp(); Finish("Node done"); return; }
            ManeuverNode nd = nodes[0];
            Vector3d rem = nd.GetBurnVector(V.orbit);
            double mag = rem.magnitude;
            // The burn length for the remaining dv comes from c.stats.BurnTime; it is set to zero
            // below when there is no thrust, so the node is timed as an instant burn.
            double burn = c.stats.BurnTime(mag);

            if (c.stats.maxThrust <= 0)
            {
                // With no thrust but engines in later stages and autostaging on, it only raises
                // c.wantThrust; otherwise it just reports that no engine is active.
                if (c.autoStage && c.stats.enginesLater)
                {
                    c.wantThrust = true;
                    status = "Staging for engines…";
                }
                else status = "No active engines!";
                burn = 0;
            }
            // The burn is centred on the node. A node at UT 1000 with a 40 s burn gives halfBurnT
            // 980, so tToNode reaches zero 20 s before the node.
            double halfBurnT = nd.UT - burn / 2;
            double tToNode = halfBurnT - U.Now;

            if (st != St.Burn)
            {
                // Below 0.05 m/s the burn vector is too short to give a direction, so no steering
                // command is sent this tick.
                if (mag > 0.05) c.Steer(rem.normalized, 0);
                c.Throttle(0);
                // Lined up needs an error under min(burnAlign, 3)° and an angular rate under 0.02;
                // with burnAlign 5 the angle threshold is 3°.
                bool lined = c.att.errorDeg < Math.Min(c.cfg.burnAlign, 3) && c.att.rateMag < 0.02;
                // Stop coast-warping a while before the burn while the ship is still turning, so it has time
                // to line up; inside an atmosphere only coast-warp up to the warp lead.
                bool inAtm = V.mainBody.atmosphere && V.altitude < V.mainBody.atmosphereDepth;
                bool farOff = tToNode > c.cfg.warpLead + 120;     // roughly a couple of minutes of transfer warp left
                // With halfBurnT 5000 and warpLead 30 the warp target is 4970 once lined up, or
                // 4910 while still turning.
                double warpTo = halfBurnT - c.cfg.warpLead - (lined ? 0 : 60);
                // There are three warp choices: in the atmosphere, coast warp up to warpLead
                // before the half-burn time; in space, idle warp only while warpTo is more than 10
                // s ahead; otherwise coast warp is ended.
                if (inAtm) c.CoastWarp(tToNode - c.cfg.warpLead);   // node stays ahead of us, so this stops before it
                else if (warpTo - U.Now > 10) c.IdleWarp(warpTo, lined || farOff);
                else c.EndCoastWarp();
                status = "Burn " + mag.ToString("0.0") + " m/s in " + U.Time(tToNode) + " (" + U.Time(burn) + " long)" +
                         (lined ? "" : " — turning");
                // At the half-burn time both warps stop and the current direction is frozen into
                // firstDir; the throttle stays at zero this tick and only rises on the next one.
                if (tToNode <= 0)
                {
                    c.EndCoastWarp();
                    U.StopWarp();
                    st = St.Burn;
                    firstDir = rem.normalized;
                }
                return;
            }

            // Burn
            if (mag < c.cfg.burnTolerance || Vector3d.Dot(rem, firstDir) < 0)
            {
                // Reached when the remaining dv falls under burnTolerance or the remaining vector
                // has turned more than 90° from firstDir, meaning the node was passed. The node is
                // then removed from the plan.
                c.Throttle(0);
                c.EndBurnWarp();
                nd.RemoveSelf();
                Finish("Burn complete");
                return;
            }
            // Above 0.5 m/s the live burn vector is followed; below that the small remaining
            // vector's direction is not followed and firstDir is held instead.
            if (mag > 0.5) c.Steer(rem.normalized, 0);
            else c.Steer(firstDir, 0);

            // Throttle down once the remaining dv fits in what that throttle delivers in half a second, so
            // low-thrust engines can't overshoot the burn vector - but we never cut out above the deadband,
            // or a burn smaller than accel*0.5s would stop dead several metres shy and read as a botched burn.
            double thr = c.stats.maxAccel > 0 ? U.Clamp(mag / (c.stats.maxAccel * 0.5), 0.05, 1) : 1;
            // Worked throttle: with maxAccel 10 m/s² and 2 m/s left it is 2/5 = 0.4, while 0.2 m/s
            // left gives 0.04, which is raised to the 0.05 floor. Beyond burnStopAngle of error
            // the engine is cut, and beyond burnAlign it runs at 30% of that value.
            if (c.att.errorDeg > c.cfg.burnStopAngle) thr = 0;
            else if (c.att.errorDeg > c.cfg.burnAlign) thr *= 0.3;
            c.Throttle(thr);
            c.wantThrust = true;
            // Accelerate the wait with time warp only once the ship is lined up and burning steadily ("at full thrust").
            bool atFullThrust = thr > 0.9 && c.att.errorDeg < 1 && c.stats.anyActiveEngine;
            // BurnWarp gets the full burn length and the steady-thrust flag; both completion and
            // Stop call EndBurnWarp to end it.
            c.BurnWarp(burn, atFullThrust);
            // The warp rate is read only for the status text, and anything above 1.01 is shown as
            // warp.
            float rate = TimeWarp.CurrentRate;
            status = "Burning: " + mag.ToString("0.0") + " m/s left" + (rate > 1.01f ? "  (" + rate.ToString("0.#") + "x warp)" : "");
        }

    }

    // ---- Gravity-turn ascent to orbit ----
    public class Ascent : Module
    {
        /// <summary>
        /// Vertical and Turn can switch back and forth. From either one, reaching the target
        /// apoapsis leads to Coast, or to Insert with direct insertion. Coast leads to Circ, which
        /// hands the burn to c.exec.
        /// </summary>
        enum St { Vertical, Turn, Coast, Circ, Insert }
        St st;
        public string phase = "";

        // Orbit-insertion pitch (initialised when entering Insert, stepped in Insert).
        double insertPitch = 30;

        /// <summary>
        /// These hold the last gravity-turn command, so the fine-tune branch keeps steering the
        /// same way while only the throttle changes.
        /// </summary>
        double desiredPitch = 90, desiredHdg = 90;
        /// <summary>
        /// This is the altitude where the turn began this run, kept current by IsVertical; profile
        /// fractions are measured from it rather than from TurnStartAlt.
        /// </summary>
        double actualTurnStart;
        /// <summary>
        /// Limits how fast the gravity-turn throttle may move per physics step.
        /// </summary>
        double thrSmooth = 1;
        /// <summary>
        /// lastThr, lastApR and lastUT are the previous sample for ThrottleToRaiseAp's rate
        /// estimate. Start sets lastUT to -10, so the first call after a start has no usable sample
        /// and returns full throttle.
        /// </summary>
        float lastThr;
        double lastApR;
        double lastUT = -10;
        /// <summary>
        /// rateN counts samples written into the three-slot rateAvg ring; Start resets it so stale
        /// rates are not averaged in.
        /// </summary>
        int rateN;
        /// <summary>
        /// Turns on in Coast when apoapsis has sagged short, and stays on until ThrottleToRaiseAp
        /// returns zero.
        /// </summary>
        bool topUp;
        readonly double[] rateAvg = new double[3];

        public double? overrideAlt;     // set by Maneuvers → Launch
        public double? overrideHdg;

        public Ascent(Core c) : base(c) { }

        /// <summary>
        /// With a configured 60 km but a U.MinOrbitAlt result of 70 km, the target becomes 70 km.
        /// </summary>
        public double targetAlt
        {
            get
            {
                double alt = overrideAlt ?? c.cfg.ascAlt;
                return V != null ? Math.Max(alt, U.MinOrbitAlt(V.mainBody)) : alt;   // never aim below the minimum orbit altitude
            }
        }
        /// <summary>
        /// The trim is added on each read, so Start snapshots it into desiredHdg while the turn
        /// re-reads it live.
        /// </summary>
        public double heading { get { return (overrideHdg ?? c.cfg.ascHdg) + c.trimHeading; } }
        /// <summary>
        /// Setting overrideAlt switches both automatic turn shaping and automatic circularization
        /// on, whatever the config says.
        /// </summary>
        bool autoTurn { get { return overrideAlt != null || c.cfg.autoTurn; } }
        bool autoCirc { get { return overrideAlt != null || c.cfg.autoCirc; } }

        // ---- shaped turn profile ----

        // Below this altitude (and turn speed) the rocket is "vertical" and stays pointed straight up.
        public double TurnStartAlt(CelestialBody b)
        {
            if (!autoTurn) return c.cfg.turnStartAlt;
            // With the automatic turn, bodies with an atmosphere start at 5% of its depth (70 km
            // depth gives 3.5 km); airless bodies start 25 m above the terrain altitude under the
            // vessel.
            return b.atmosphere ? b.atmosphereDepth * 0.05 : V.terrainAltitude + 25;
        }
        /// <summary>
        /// Without an atmosphere the speed limit is infinite, so on airless bodies only altitude
        /// ends the vertical phase.
        /// </summary>
        public double TurnStartSpeed(CelestialBody b) { return autoTurn ? (b.atmosphere ? 98.931640625 : double.PositiveInfinity) : c.cfg.turnSpeed; }

        public double TurnEndAlt(CelestialBody b)
        {
            if (!autoTurn) return c.cfg.turnEndAlt;
            // With an atmosphere the turn ends at 85% of its depth or at the target, whichever is
            // lower (70 km depth and an 80 km target give 59.5 km); airless bodies use 30 km or
            // 85% of the target.
            return b.atmosphere ? Math.Min(b.atmosphereDepth * 0.85, targetAlt) : Math.Min(30000, targetAlt * 0.85);
        }

        // Pure profile value (desired pitch, degrees).
        public double ProfilePitch(CelestialBody b, double alt, double turnBegan)
        {
            double end = TurnEndAlt(b), start = TurnStartAlt(b);
            // Below the greater of turnBegan and 99.9% of the start altitude the profile stays
            // vertical; the -1 from TurnBegan leaves only the start altitude in play.
            if (alt < Math.Max(turnBegan, start * 0.999)) return 90;
            double endAngle = c.cfg.turnEndAngle;
            if (alt > end) return endAngle;
            double frac = (alt - turnBegan) / Math.Max(end - turnBegan, 1);
            // Pitch falls from 90° to turnEndAngle as frac^turnShape. With turnBegan 3.5 km, an
            // end at 59.5 km, alt 31.5 km, shape 0.5 and end angle 0, frac is 0.5 and pitch is
            // about 90 − 0.707×90 ≈ 26°.
            return 90 - Math.Pow(Math.Max(frac, 0), c.cfg.turnShape) * (90 - endAngle);
        }

        // Altitude at which the turn actually began this run, for the curve.
        public double TurnBegan { get { return running && st != St.Vertical ? actualTurnStart : -1; } }

        /// <summary>
        /// Refuses a target inside the atmosphere, so 70 km of depth and a 65 km target fails. From
        /// the ground it records the current stage as c.launchStage and has Core stiffen the
        /// vessel. It then resets all phase state and clears existing maneuver nodes.
        /// </summary>
        public override void Start()
        {
            base.Start();
            var b = V.mainBody;
            if (b.atmosphere && targetAlt < b.atmosphereDepth)
            {
                Fail("Target is inside the atmosphere (" + U.Dist(b.atmosphereDepth) + ")");
                return;
            }
            // launchStage stays -1 unless the ascent starts on the ground.
            c.launchStage = -1;
            if (V.LandedOrSplashed || V.situation == Vessel.Situations.PRELAUNCH)
            {
                c.launchStage = KSP.UI.Screens.StageManager.CurrentStage;   // staging keys before this belong to the engines
                int struts = c.Stiffen(V);
                if (struts > 0) ScreenMessages.PostScreenMessage("AutoPilot: stiffened " + struts + " parts (autostrut) to stop wobble", 4);
            }
            st = St.Vertical;
            actualTurnStart = 0;
            thrSmooth = 1;
            lastUT = -10;
            rateN = 0;
            topUp = false;
            desiredHdg = heading;
            desiredPitch = 90;
            Planner.ClearNodes(V);
        }

        // Still flying straight up - vertical until past the turn-start position, or slower than the turn speed.
        bool IsVertical(double alt, double spd)
        {
            // Besides answering, this updates actualTurnStart: it is capped at TurnStartAlt and,
            // while still vertical, raised to the current altitude. When the turn begins it
            // therefore holds the last vertical altitude.
            var b = V.mainBody;
            actualTurnStart = Math.Min(actualTurnStart, TurnStartAlt(b));   // keep the recorded start on a descending pass
            // Both altitude and speed must be under their limits; exceeding either one starts the
            // turn.
            if (alt < TurnStartAlt(b) && spd < TurnStartSpeed(b))
            {
                actualTurnStart = Math.Max(actualTurnStart, alt);           // waiting to lift off? keep the recorded start current
                return true;
            }
            return false;
        }

        // Flight path angle from the profile (clamped away from 0/90 for manoeuvring authority).
        double FlightPathAngle(double alt, double spd)
        {
            double end = TurnEndAlt(V.mainBody);
            if (IsVertical(alt, spd)) return 90;
            double endAngle = c.cfg.turnEndAngle;
            if (alt > end) return endAngle;
            // This is the same curve as ProfilePitch, but measured from actualTurnStart and
            // clamped to 0.01–89.99°.
            double frac = (alt - actualTurnStart) / Math.Max(end - actualTurnStart, 1);
            return U.Clamp(90 - Math.Pow(Math.Max(frac, 0), c.cfg.turnShape) * (90 - endAngle), 0.01, 89.99);
        }

        // Throttle control: cut off near the target, and otherwise scale the throttle by how much
        // apoapsis is still missing compared with how fast it has been rising.
        float ThrottleToRaiseAp(double apR, double finalApR)
        {
            float thr;
            // Cuts off within 50 m of the target apoapsis radius.
            if (apR >= finalApR - 50)
                thr = 0;
            else if (lastUT > U.Now - 1 && U.Now > lastUT && lastThr > 0)
            {
                // A rate is only estimated when the last sample is under 1 s old, time has moved
                // on and the last throttle was above zero; otherwise full throttle is returned.
                // The rate is apoapsis-radius gain per second scaled to full throttle, with a
                // floor of 1.
                double rate = (V.orbit.ApR - lastApR) / ((U.Now - lastUT) * lastThr);   // m/s of ApR per full-power second
                rate = Math.Max(1, rate);
                // The mean covers only the slots filled since Start, up to the last three samples.
                rateAvg[rateN++ % 3] = rate;
                int k = Math.Min(rateN, 3);
                double avg = 0;
                for (int i = 0; i < k; i++) avg += rateAvg[i];
                avg /= k;
                // The throttle is set to close the gap in about half a second at the averaged
                // rate, so 200 m missing at 1000 m/s gives 0.4; it is kept within 0.25–1.
                thr = Mathf.Clamp((float)((finalApR - apR) / (avg * 0.5)), 0.25f, 1f);
            }
            else
                thr = 1;
            // The sample is refreshed on every call, cut-off included, so the next call measures
            // from this one.
            lastThr = thr;
            lastApR = V.orbit.ApR;
            lastUT = U.Now;
            return thr;
        }

        // Clamp the steered attitude so the nose never points further off the real path than allowed while in the
        // atmosphere. The allowance scales with dynamic pressure: below aoaFadeQ the cap relaxes (and releases
        // entirely as Q -> 0), while in the dense atmosphere it holds at MaxAoA.
        // Returns the clamped unit direction.
        Vector3d LimitAoA(Vector3d dir)
        {
            var b = V.mainBody;
            double q = V.dynamicPressurekPa * 1000.0;              // Pa
            const double qFloor = 0.001;                            // avoid division by zero / runaway allowance
            double qFade = c.cfg.aoaFadeQ * 1000.0;                 // Pa
            // With aoaFadeQ 5 kPa and 1 kPa of current pressure, fade is 5 and a 5° maxAoA becomes
            // 25°. At very low pressure the allowance reaches the 180° cap and nothing is clamped.
            double fade = q < qFade ? qFade / Math.Max(q, qFloor) : 1;
            double allowance = Math.Min(fade * c.cfg.maxAoA, 180);
            // Only applies below atmosphereDepth; above it dir is returned unchanged. When the
            // limit bites, the result is the surface-velocity direction rotated toward dir by
            // exactly the allowance.
            if (V.altitude < b.atmosphereDepth && Vector3d.Angle(V.srf_velocity, dir) > allowance)
                dir = ((Vector3d)Vector3.RotateTowards(V.srf_velocity.normalized, dir.normalized,
                                                       (float)(allowance * Math.PI / 180.0), 1)).normalized;
            return dir;
        }

        // Build the steering for a pitch/heading: the attitude from SurfaceAttitude is AoA-limited, then rebuilt from
        // the effective pitch/heading so the roll reference stays consistent.
        void AttitudeTo(double pitch, double hdg)
        {
            pitch = U.Clamp(pitch + c.trimPitch, -89.99, 89.99);
            Vector3d hd, tp;
            U.SurfaceAttitude(V, hdg, pitch, c.cfg.turnRoll, out hd, out tp);
            hd = LimitAoA(hd);                                               // limit over the atmosphere
            double p = U.CurrentPitch(V, hd), h = U.CurrentHeading(V, hd);  // effective pitch/heading after limiting
            U.SurfaceAttitude(V, h, p, c.cfg.turnRoll, out hd, out tp);
            // The roll reference is passed only with forceRoll on and the vessel more than
            // rollAltitude above max(terrain, 0), so terrain below sea level counts as zero.
            bool rollOn = c.cfg.forceRoll && V.altitude - Math.Max(V.terrainAltitude, 0) > c.cfg.rollAltitude;
            c.Steer(hd, 0, rollOn ? (Vector3d?)tp : null);
        }

        // ---- direct insertion: keep burning toward orbit after MECO ----

        bool Direct { get { return c.cfg.directInsertion && (autoCirc || overrideAlt != null); } }

        void Insert(CelestialBody b, double alt)
        {
            double mu = b.gravParameter, r = alt + b.Radius;
            Vector3d up = U.Up(V), vel = V.obt_velocity;
            Vector3d hd = Vector3d.Exclude(up, vel).normalized;
            double vH = Vector3d.Dot(vel, hd), vV = Vector3d.Dot(vel, up);
            double vC = Math.Sqrt(mu / r);                  // circular speed at the current altitude
            double dvc = vC - vH;                           // horizontal speed still needed for a circle here
            double aMax = c.stats.maxAccel;
            double atmD = b.atmosphere ? b.atmosphereDepth : 0;
            // apTarget is the target altitude, but at least 5 km above the atmosphere, or 5 km on
            // an airless body.
            double apTarget = Math.Max(targetAlt, atmD + 5000);   // end clear of the atmosphere
            // peSafe is the lower of 90% of apTarget and 3 km below it, but no less than 2 km
            // above the atmosphere; an 80 km apTarget gives min(72, 77) = 72 km.
            double peSafe = Math.Max(atmD + 2000, Math.Min(apTarget * 0.9, apTarget - 3000));

            // Done once periapsis is safe and either the circle's speed is reached or periapsis is close to the target.
            if (V.orbit.PeA >= peSafe && (dvc <= 0.5 || V.orbit.PeA >= apTarget - 2000))
            {
                c.Throttle(0);
                Finish("In orbit: " + U.Dist(V.orbit.PeA) + " x " + U.Dist(V.orbit.ApA));
                return;
            }

            // With aMax at or below 0.01 the pitch is left where it was.
            if (aMax > 0.01)
            {
                // Pitch so that the vertical thrust component cancels the net downward acceleration and steers the
                // vertical speed toward what is needed to arrive at the target altitude.
                double g = mu / (r * r), wr = vH / r;
                double lossCenter = g - wr * vH;                       // gravity left after the centrifugal term
                double dAlt = apTarget - alt;
                // The desired climb rate is the one that residual gravity would bring to rest at
                // apTarget, √(2·g·Δh), so 2 m/s² and 2500 m to go gives 100 m/s. Above the target
                // it descends at Δh/30, but no faster than 40 m/s.
                double vVDes = dAlt > 0 ? Math.Sqrt(2 * Math.Max(lossCenter, 0) * dAlt) : Math.Max(dAlt / 30, -40);
                // The vertical-speed error is closed over about 8 s on top of cancelling residual
                // gravity.
                double fwd = lossCenter + (vVDes - vV) / 8;
                bool atm = b.atmosphere && alt < atmD;
                // The sine is kept at or below 0.95. In the atmosphere it cannot go below zero, so
                // the nose stays at or above the horizon; in space it may dip to about −20°.
                double sinT = U.Clamp(fwd / aMax, atm ? 0 : -0.35, 0.95);
                double want = Math.Asin(sinT) * 180 / Math.PI;
                // With a 0.02 s physics step the pitch moves at most 0.06° per call, that is 3°
                // per second of physics time.
                double cap = 3 * TimeWarp.fixedDeltaTime;              // slew-rate limit on the pitch
                insertPitch += U.Clamp(want - insertPitch, -cap, cap);
            }

            // Heading follows the current horizontal velocity rather than the configured heading.
            double hdgCmd = U.CurrentHeading(V, hd);
            AttitudeTo(insertPitch, hdgCmd);

            // Hold full power while running well short of the safe periapsis or of the circle's speed;
            // within half a second's worth of remaining ΔV, back off instead of overshooting.
            double thr = 1;
            // With aMax 20 and dvc 4, the throttle is 4/10 = 0.4, never below 0.05, and
            // LimitThrottle's cap still applies afterwards.
            if (aMax > 0 && V.orbit.PeA >= peSafe && dvc < aMax * 0.5)
                thr = U.Clamp(dvc / (aMax * 0.5), 0.05, 1);
            thr = Math.Min(thr, LimitThrottle(1));
            c.Throttle(thr);
            c.wantThrust = true;
            phase = "Insertion";
            status = "Burning into orbit: pitch " + insertPitch.ToString("0") + "°, " + Math.Max(dvc, 0).ToString("0") +
                     " m/s to go, Pe " + U.Dist(V.orbit.PeA);
        }

        // Throttle cap from the "Max TWR" (in the lower atmosphere) and "Max Q" settings.
        float LimitThrottle(float thr)
        {
            var b = V.mainBody;
            var cfg = c.cfg;
            double q = V.dynamicPressurekPa;
            // The TWR cap applies only in the lower half of the atmosphere; maxTwr 2, g 9.81 and
            // maxAccel 30 give about 0.65.
            bool thick = b.atmosphere && V.altitude < b.atmosphereDepth * 0.5;
            if (thick && cfg.maxTwr > 0 && c.stats.maxAccel > 0)
                thr = Math.Min(thr, (float)(cfg.maxTwr * c.stats.g / c.stats.maxAccel));
            // Above 90% of maxQ the throttle falls linearly and hits the 0.3 floor at 104%; maxQ
            // 20 kPa at q 20 gives 1 − 2/4 = 0.5.
            if (cfg.maxQ > 0 && q > cfg.maxQ * 0.9)    // ease off only at the very top of the limit
                thr = Math.Min(thr, (float)U.Clamp(1 - (q - cfg.maxQ * 0.9) / (cfg.maxQ * 0.2), 0.3, 1));
            return thr;
        }

        public override void Tick()
        {
            if (!running) return;
            var b = V.mainBody;
            double alt = V.altitude, spd = V.srfSpeed;
            // This is a radius from the body centre, compared against the orbit's ApR.
            double finalApR = targetAlt + b.Radius;
            bool flying = !V.LandedOrSplashed && V.situation != Vessel.Situations.PRELAUNCH;

            if (st != St.Circ) c.ascentStaging = true;   // let FlightTick fire the planned early staging

            switch (st)
            {
                case St.Vertical:
                    // Vertical can jump straight to Coast or Insert once apoapsis already exceeds
                    // the target, skipping the turn. StageEarly runs only on the coast path, and
                    // insertPitch starts at 90 because the nose still points up.
                    if (!IsVertical(alt, spd)) st = St.Turn;
                    if (V.orbit.ApA > targetAlt)
                    {
                        if (!Direct) c.StageEarly();
                        st = Direct ? St.Insert : St.Coast;
                        insertPitch = 90;
                    }
                    Vector3d hdv, tpv;
                    U.SurfaceAttitude(V, heading, 90, c.cfg.verticalRoll, out hdv, out tpv);
                    // Steer only once off the pad.
                    if (flying) c.Steer(hdv, 0, c.cfg.forceRoll && alt - Math.Max(V.terrainAltitude, 0) > c.cfg.rollAltitude ? (Vector3d?)tpv : null);
                    // Throttle and the thrust request are set even on the pad, before liftoff.
                    c.Throttle(LimitThrottle(1));
                    c.wantThrust = true;
                    status = flying ? "Vertical ascent" : "Awaiting liftoff";
                    phase = "Vertical";
                    break;

                case St.Turn:
                {
                    // Cut-off is 50 m short of the target, matching ThrottleToRaiseAp's margin.
                    // insertPitch starts from the current nose pitch, so Insert's slew limit
                    // carries on smoothly from it.
                    if (V.orbit.ApA >= targetAlt - 50)
                    {
                        // Apoapsis reached: cut off, then coast or go on with the direct insertion.
                        c.Throttle(0);
                        if (!Direct) c.StageEarly();
                        st = Direct ? St.Insert : St.Coast;
                        insertPitch = U.CurrentPitch(V, V.ReferenceTransform.up);
                        break;
                    }
                    if (IsVertical(alt, spd)) { st = St.Vertical; break; }   // launch stalled before the turn: hold straight up until it is off the pad
                    // Direct insertion takes over early above half the atmosphere, or once
                    // apoapsis is within 3% of the target (at least 1 km), which is 2.4 km for an
                    // 80 km target.
                    bool nearlyThere = b.atmosphere && alt > b.atmosphereDepth * 0.5;
                    bool apAtTarget = V.orbit.ApA > targetAlt - Math.Max(1000, targetAlt * 0.03);
                    if (Direct && (nearlyThere || apAtTarget))
                    {
                        // High enough or apoapsis close to the target: switch to the direct insertion burn.
                        st = St.Insert;
                        insertPitch = U.CurrentPitch(V, V.ReferenceTransform.up);
                        break;
                    }
                    float thrAp = ThrottleToRaiseAp(V.orbit.ApR, finalApR);
                    // A throttle below 1 means the rate estimate puts the target close; steering
                    // then keeps the last command and only the throttle tapers.
                    if (thrAp < 1)
                    {
                        AttitudeTo(desiredPitch, desiredHdg);
                        c.Throttle(LimitThrottle(thrAp));
                        c.wantThrust = true;
                        status = "Fine tuning apoapsis: " + U.Dist(V.orbit.ApA);
                        phase = "Fine tune";
                    }
                    else
                    {
                        desiredPitch = FlightPathAngle(alt, spd);
                        if (c.cfg.correctiveSteering)
                        {
                            // Corrective steering takes the error between profile pitch and actual
                            // flight-path angle, scales it by correctiveGain and by a
                            // speed-over-acceleration factor of 0.1–1, and applies it through asin
                            // of a value held to ±0.5, so by at most ±30°.
                            double flightPathAngle = Math.Atan2(V.verticalSpeed, V.horizontalSrfSpeed) * 180 / Math.PI;
                            double overshoot = U.Clamp(V.srfSpeed * 0.02 / Math.Max(c.stats.maxAccel, 0.01), 0.1, 1);
                            double adjustment = c.cfg.correctiveGain * overshoot * (desiredPitch - flightPathAngle) * Math.PI / 180;
                            desiredPitch = U.Clamp(desiredPitch + Math.Asin(U.Clamp(adjustment, -0.5, 0.5)) * 180 / Math.PI, -90, 90);
                        }
                        desiredHdg = heading;
                        AttitudeTo(desiredPitch, desiredHdg);
                        double tgt = LimitThrottle(1);
                        // The throttle may fall by 0.5 or rise by 1 per second of physics time
                        // toward the limit, and the command never exceeds the limit itself.
                        thrSmooth += U.Clamp(tgt - thrSmooth, -0.5 * TimeWarp.fixedDeltaTime, 1 * TimeWarp.fixedDeltaTime);
                        c.Throttle(Math.Min(tgt, thrSmooth));
                        c.wantThrust = true;
                        double q = V.dynamicPressurekPa;
                        phase = "Gravity turn";
                        status = "Gravity turn: pitch " + desiredPitch.ToString("0") + "°, Ap " + U.Dist(V.orbit.ApA) + " / " + U.Dist(targetAlt) +
                                 (q > 1 ? ", Q " + q.ToString("0") + " kPa" : "");
                    }
                    break;
                }

                case St.Coast:
                {
                    // Coast prograde, but once out of the atmosphere or below the pre-align dynamic pressure
                    // (and with "Pre-align" on) line up horizontally for circularization ahead of the burn.
                    bool inAtmC = b.atmosphere && alt < b.atmosphereDepth;
                    double qC = V.dynamicPressurekPa;
                    Vector3d upC = U.Up(V);
                    // Pre-align applies out of the atmosphere or below preAlignQ; the same test
                    // decides whether c.cfg.slewSpace or 0 is passed to c.Steer.
                    bool wantsPrealign = !inAtmC || qC < c.cfg.preAlignQ;
                    Vector3d coastTarget = V.obt_velocity.normalized;
                    if (c.cfg.preAlign && wantsPrealign && autoCirc)
                        coastTarget = Vector3d.Exclude(upC, V.obt_velocity).normalized;   // pure horizontal = circular orbit
                    c.Steer(coastTarget, wantsPrealign ? c.cfg.slewSpace : 0);
                    // Apoapsis dropped short of the target (e.g. drag): relight briefly to top it up.
                    double thrC = 0;
                    // The top-up starts when apoapsis is more than 1.5% short (at least 1 km) and
                    // runs until ThrottleToRaiseAp cuts off within 50 m.
                    if (V.orbit.ApA < targetAlt - Math.Max(1000, targetAlt * 0.015)) topUp = true;
                    if (topUp)
                    {
                        thrC = ThrottleToRaiseAp(V.orbit.ApR, finalApR);
                        if (thrC <= 0) topUp = false;
                    }
                    // While more than 20° off the coast target, top-up thrust is held to 0.2.
                    if (c.att.errorDeg > 20) thrC = Math.Min(thrC, 0.2);
                    c.Throttle(thrC);
                    if (thrC > 0) c.wantThrust = true;
                    if (inAtmC && thrC <= 0)
                    {
                        // Warp toward the edge of the atmosphere, stopping well before apoapsis.
                        double vV = Math.Max(V.verticalSpeed, 1);
                        // This is the time to reach the atmosphere edge at the current climb rate
                        // (at least 1 m/s), but no later than 30 s before apoapsis; 10 km at 200
                        // m/s is 50 s, cut to 40 s when apoapsis is 70 s away.
                        double tToEdge = Math.Min((b.atmosphereDepth - alt) / vV, V.orbit.timeToAp - 30);
                        c.CoastWarp(tToEdge);
                    }
                    else c.EndCoastWarp();
                    status = inAtmC
                        ? "Coasting to edge of atmosphere (" + U.Dist(alt) + ")" + (c.cfg.preAlign && wantsPrealign ? " — lining up" : "")
                        : "Coasting to apoapsis";
                    phase = "Coast";
                    // The circularization dv is circular speed at apoapsis minus the current
                    // orbit's speed at that radius, floored at 0, then turned into a burn time.
                    double burnAtAp = c.stats.BurnTime(
                        Math.Max(0, Math.Sqrt(b.gravParameter / V.orbit.ApR) - V.orbit.getOrbitalSpeedAtDistance(V.orbit.ApR)));
                    // apNowC allows planning inside the thin upper atmosphere once apoapsis is
                    // within half that burn plus 90 s.
                    bool apNowC = inAtmC && qC < 0.05 && alt > b.atmosphereDepth * 0.6
                                  && V.orbit.timeToAp < burnAtAp / 2 + 90;   // apoapsis close: get a node made now
                    // With circNow, out of the atmosphere and at or above U.MinOrbitAlt, a burn is
                    // planned at once. Its dv combines the horizontal shortfall with all of the
                    // vertical speed, so a 100 m/s deficit and 50 m/s vertical give about 112 m/s.
                    if (c.cfg.circNow && autoCirc && !inAtmC && !topUp && alt >= U.MinOrbitAlt(b))
                    {
                        // Circularize now, with the burn sized from the current speed and vertical velocity.
                        c.EndCoastWarp();
                        Planner.ClearNodes(V);
                        Vector3d up = U.Up(V);
                        double vH = Vector3d.Exclude(up, V.obt_velocity).magnitude;
                        double dvR = Math.Sqrt(Math.Pow(Math.Sqrt(b.gravParameter / V.orbit.radius) - vH, 2)
                                               + V.verticalSpeed * V.verticalSpeed);
                        Planner.CircularizeNow(V, c.stats.BurnTime(dvR));
                        c.exec.Start();
                        st = St.Circ;
                    }
                    else if (!inAtmC || apNowC)   // in atmosphere close to Ap, plan now rather than waiting
                    {
                        // Otherwise a node at apoapsis is planned only with no top-up running,
                        // no right-away circularizing (circNow with autoCirc) and apoapsis within
                        // 1.5% of the target. Without autoCirc the ascent finishes here instead.
                        if (!topUp && !(c.cfg.circNow && autoCirc) && V.orbit.ApA >= targetAlt - Math.Max(1000, targetAlt * 0.015))
                        {
                            c.EndCoastWarp();
                            if (!autoCirc)
                            {
                                Finish("Apoapsis set — circularize when ready");
                                break;
                            }
                            Planner.ClearNodes(V);
                            Planner.CircularizeAtAp(V);
                            c.exec.Start();
                            st = St.Circ;
                        }
                    }
                    break;
                }

                case St.Insert:
                    Insert(b, alt);
                    break;

                case St.Circ:
                    // Circ delegates entirely to c.exec, which was started on the transition into
                    // this state, and copies its failure or completion.
                    c.exec.Tick();
                    status = "Circularizing: " + c.exec.status;
                    phase = "Circularize";
                    if (c.exec.failed) { Fail(c.exec.status); return; }
                    if (c.exec.done)
                        Finish("In orbit: " + U.Dist(V.orbit.PeA) + " x " + U.Dist(V.orbit.ApA));
                    break;
            }
        }
    }
}
