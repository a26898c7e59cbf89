/*
 * Runs the transposition, docking and extraction sequence as a state machine, one step per Tick.
 * It keeps the crewed pod found at Start as the anchor, because separating, cutting joints and
 * docking can all change which vessel is active and what V is. Each step that waits stores a
 * deadline in until. Each step that needs the other ship finds it with Nearest and keeps it in
 * stage. Docking is handed to Core's Docker, which is set up in MoveAway and ticked in Dock. The
 * lander is released at a joint chosen by FindReleaseJoint, with staging as the fallback. Finish
 * arms the orbiter's engines, found by walking out from the pod.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalAutoPilot
{
    // Transposition, docking and extraction:
    //   1. Settle, then fire the next stage to separate the orbiter from the stage.
    //   2. Find the separated stage and move clear of it.
    //   3. Dock to the stage's port that faces us.
    //   4. Let the dock settle, then cut the joint that releases the lander from the stage.
    //   5. Back off with the lander until clear, then arm the orbiter's engines.
    public class Tde : Module
    {
        enum St { Settle, Separate, FindPieces, MoveAway, Dock, Docked, Extract, BackOff, Finish }
        St st;
        /// <summary>
        /// until holds the time at which the current waiting step may move on, measured with U.Now.
        /// holdDir holds the attitude the pod keeps while translating. A zero holdDir means it has
        /// not been captured yet.
        /// </summary>
        double until;
        Part pod;
        Vessel stage;
        int stageAtStart, releaseStage = -1;
        Vector3d holdDir;
        /// <summary>
        /// step mirrors status for display.
        /// </summary>
        public string step = string.Empty;

        public Tde(Core c) : base(c) { }

        public override void Start()
        {
            base.Start();
            pod = FindPod(V);
            if (pod == null) { Fail("Couldn't find a crewed command part on this ship."); return; }
            Planner.ClearNodes(V);
            st = St.Settle;
            // The wait is the configured tdeWait, but at least 3 s. holdDir is reset so the first
            // Settle tick captures the attitude at that moment.
            until = U.Now + Math.Max(3.0, c.cfg.tdeWait);   // let the ship settle first
            holdDir = Vector3d.zero;
            c.trackPart = pod;
            stageAtStart = StageManager.CurrentStage;
        }

        // The command part to stay on: the control point first, then the one with the most crew
        static Part FindPod(Vessel v)
        {
            Part best = null;
            int bestScore = -1;
            foreach (Part p in v.parts)
            {
                if (p.FindModuleImplementing<ModuleCommand>() == null) continue;
                // The score is the number of crew, plus 100 for the current control point. A
                // crewless control point scores 100 and beats a pod with 3 crew. Parts without
                // ModuleCommand are skipped, so the result is null when there are none.
                int score = p.protoModuleCrew != null ? p.protoModuleCrew.Count : 0;
                if (v.GetReferenceTransformPart() == p) score += 100;
                if (score > bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        public override void Tick()
        {
            if (!running) return;
            switch (st)
            {
                case St.Settle:
                    c.Throttle(0);
                    if (holdDir == Vector3d.zero) holdDir = V.ReferenceTransform.up;
                    c.Steer(holdDir, 0);
                    status = step = "Getting ready to separate (" + Math.Max(0, until - U.Now).ToString("0") + " s)";
                    // Separation only starts once the wait is over and the angular rate has fallen
                    // below 0.02.
                    if (U.Now > until && c.att.rateMag < 0.02) st = St.Separate;
                    break;

                case St.Separate:
                    // fire the next stage to separate the orbiter
                    status = step = "Separating the orbiter from the stage";
                    // Staging fires only once, because the state moves on in the same Tick. The
                    // 1.5 s wait lets the separated part become its own vessel before we search
                    // for it.
                    StageManager.ActivateNextStage();
                    until = U.Now + 1.5;
                    st = St.FindPieces;
                    break;

                case St.FindPieces:
                {
                    c.Throttle(0);
                    if (U.Now < until) break;
                    // separation can switch focus to the detached part
                    if (pod.vessel != V) { c.SwitchVesselKeepRunning(pod.vessel); break; }
                    // Only loaded, unpacked ships within 300 m that have at least two parts and a
                    // free port count. The 4 s grace is counted from the end of the 1.5 s wait.
                    stage = Nearest(V, 300, true, 2);
                    releaseStage = StageManager.CurrentStage - 1;
                    if (stage == null)
                    {
                        // give the separated part a few seconds to show up
                        if (U.Now - until > 4.0) Fail("Nothing separated. Check the next stage separates the orbiter.");
                        break;
                    }
                    if (Ports.Free(stage).Count == 0) { Fail(stage.vesselName + " has no free docking port to dock with."); return; }
                    holdDir = V.ReferenceTransform.up;   // hold the current attitude
                    st = St.MoveAway;
                    break;
                }

                case St.MoveAway:
                {
                    double sep = (V.CoMD - stage.CoMD).magnitude;
                    Vector3d dv = V.obt_velocity - stage.obt_velocity;
                    Vector3d dir = (V.CoMD - stage.CoMD).normalized;

                    // back away from the stage at the set separation speed
                    c.Steer(holdDir, 0);
                    // Translating by the relative velocity minus the wanted one drives the
                    // relative velocity to tdeSepSpeed straight out from the stage.
                    c.Translate(dv - dir * c.cfg.tdeSepSpeed);

                    status = step = "Moving clear of the stage: " + U.Dist(sep) + " / " + U.Dist(c.cfg.tdeSepDist + Size(stage) * 0.5);
                    // The clearance is measured between centres of mass, so half the stage's size
                    // is added. For example, tdeSepDist 20 and a stage of size 12 give 26 m.
                    if (sep > c.cfg.tdeSepDist + Size(stage) * 0.5)
                    {
                        // The port facing our centre of mass is chosen, so the docker turns the
                        // orbiter round to meet it.
                        ModuleDockingNode t = Ports.Facing(stage, V.CoMD);
                        if (t == null) { Fail("No docking port on the lander faces us."); return; }
                        c.docker.target = t;
                        c.docker.ours = null;   // reselect, with the matching port on the orbiter this time
                        V.targetObject = t;
                        FlightGlobals.fetch.SetVesselTarget(t, false);
                        // Docker.Start resolves ports and sets its first state right away, so a
                        // failure in Resolve shows in failed before the Dock state ever ticks it.
                        c.docker.Start();
                        if (c.docker.failed) { Fail(c.docker.status); return; }
                        st = St.Dock;
                    }
                    break;
                }

                case St.Dock:
                    c.docker.Tick();
                    status = step = "Turning round and docking: " + c.docker.status;
                    if (c.docker.failed) { Fail(c.docker.status); return; }
                    if (c.docker.done)
                    {
                        until = U.Now + 5.0;   // let the dock settle
                        holdDir = V.ReferenceTransform.up;   // lock in the docked attitude
                        st = St.Docked;
                    }
                    break;

                case St.Docked:
                    // holdDir was read once as the dock completed, so the stack holds that
                    // attitude until the wait ends.
                    c.Steer(holdDir, 0);
                    status = step = "Hard dock, letting things settle";
                    if (U.Now > until) st = St.Extract;
                    break;

                case St.Extract:
                    status = step = "Releasing the lander from the stage";
                    {
                        Part cut = FindReleaseJoint();
                        if (cut != null)
                        {
                            // If no suitable joint is found, the next stage is fired to release
                            // the lander instead.
                            Stack.CutJoint(cut);
                            Debug.Log("[KAP] TD&E: releasing lander at " + cut.partInfo.title);
                        }
                        else
                        {
                            Debug.Log("[KAP] TD&E: no release joint found, using next stage");
                            StageManager.ActivateNextStage();
                        }
                    }
                    until = U.Now + 2.0;
                    // stage is cleared so BackOff searches for the newly freed piece. The search
                    // needs three parts but no free port, since the lander's port is now taken.
                    stage = null;
                    st = St.BackOff;
                    break;

                case St.BackOff:
                {
                    if (U.Now < until) { c.Throttle(0); break; }
                    if (pod.vessel != V) { c.SwitchVesselKeepRunning(pod.vessel); break; }
                    if (stage == null) stage = Nearest(V, 300, false, 3);
                    if (stage == null)
                    {
                        if (U.Now - until > 4.0) Fail("The lander didn't come free. Check the next stage releases it from the stage.");
                        break;
                    }
                    double sep = (V.CoMD - stage.CoMD).magnitude;
                    Vector3d dv = V.obt_velocity - stage.obt_velocity;
                    Vector3d dir = (V.CoMD - stage.CoMD).normalized;
                    c.Steer(holdDir, 0);
                    // Inside tdeExtractDist the ship backs away at tdeSepSpeed. Once the distance
                    // is passed, the state moves to Finish in the same Tick.
                    if (sep < c.cfg.tdeExtractDist)
                        c.Translate(dv - dir * c.cfg.tdeSepSpeed);
                    else
                        c.Translate(dv - dir * 0.2);   // keep topping it up so it actually reaches clear
                    status = step = "Pulling the lander clear: " + U.Dist(sep) + " / " + U.Dist(c.cfg.tdeExtractDist);
                    if (sep > c.cfg.tdeExtractDist) st = St.Finish;
                    break;
                }

                case St.Finish:
                    // make the orbiter's pod the control point again
                    if (pod.vessel == V) V.SetReferenceTransform(pod, true);
                    int armed = ArmOrbiterEngines(pod);
                    // With tdeLockStaging set, the current stage number is stored in Core.
                    if (c.cfg.tdeLockStaging) c.stagingLockedAt = StageManager.CurrentStage;
                    Planner.ClearNodes(V);
                    Finish("Transposition & docking done" + (armed > 0 ? ", orbiter engine armed" : string.Empty));
                    break;
            }
        }

        // The orbiter's own engines: everything reachable from the control pod without going
        // through a docking node.
        public static List<ModuleEngines> OrbiterEngines(Part pod)
        {
            // A breadth-first walk over parent and child links, starting at the pod. seen keeps
            // parts from being queued twice.
            List<ModuleEngines> engines = new List<ModuleEngines>();
            HashSet<Part> seen = new HashSet<Part>();
            Queue<Part> q = new Queue<Part>();
            q.Enqueue(pod);
            seen.Add(pod);
            while (q.Count > 0)
            {
                Part p = q.Dequeue();
                foreach (ModuleEngines e in p.FindModulesImplementing<ModuleEngines>())
                    // leave out engines that are throttle locked and fire even when disconnected
                    if (!e.throttleLocked || !p.ActivatesEvenIfDisconnected)
                        engines.Add(e);

                // stop at docking ports: beyond them is the other ship
                if (p != pod && p.FindModuleImplementing<ModuleDockingNode>() != null) continue;

                List<Part> nbr = new List<Part>(p.children);
                if (p.parent != null) nbr.Add(p.parent);
                foreach (Part n in nbr)
                    if (n != null && seen.Add(n)) q.Enqueue(n);
            }
            return engines;
        }

        // Lights the orbiter's engines, moves them into the current stage and reports any that
        // can't reach their propellant.
        public static int ArmOrbiterEngines(Part pod)
        {
            Vessel v = pod.vessel;

            // rebuild the crossfeed sets so the engines see the tanks they are connected to now
            try
            {
                // A failed rebuild is only logged, so arming still goes ahead.
                v.BuildCrossfeedPartSets();
                v.UpdateResourceSets();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[KAP] crossfeed rebuild: " + e.Message);
            }
            FuelFix.Ensure(v, false);

            int armed = 0;
            int here = StageManager.CurrentStage;
            bool moved = false;
            List<ModuleEngines> orbiter = OrbiterEngines(pod);
            foreach (ModuleEngines e in orbiter)
            {
                // armed counts only the engines this call lit. Engines already burning are not
                // counted, though they are still moved into the current stage.
                if (!e.EngineIgnited) { e.Activate(); armed++; }

                // move the engine into the current stage
                if (e.part.inverseStage != here)
                {
                    e.part.inverseStage = here;
                    moved = true;
                }
            }
            if (moved)
            {
                // The staging icons are only sorted when an engine's stage changed. A failed sort
                // is logged rather than thrown.
                try { StageManager.Instance.SortIcons(true); }
                catch (Exception ex) { Debug.LogWarning("[KAP] staging sort: " + ex.Message); }
                Debug.Log("[KAP] moved the orbiter engine into the current stage (" + here + ")");
            }

            // warn about any engine that can't reach its propellant
            foreach (ModuleEngines e in orbiter)
            {
                // total ends as the smallest reachable amount among the propellants that count for
                // Isp, and resName names the one that runs short. If every propellant is ignored,
                // total stays at double.MaxValue and no warning is shown.
                double total = double.MaxValue;
                string resName = string.Empty;
                foreach (Propellant pr in e.propellants)
                {

                if (pr.ignoreForIsp) continue;   // only the propellants that count for Isp
                double got, max;
                    e.part.GetConnectedResourceTotals(pr.id, pr.GetFlowMode(), out got, out max, true);
                    if (got < total) { total = got; resName = pr.name; }
                }
                Debug.Log("[KAP] orbiter engine " + e.part.partInfo.title + " can reach " + total.ToString("0") + " " + resName);
                if (total < 1.0)
                    ScreenMessages.PostScreenMessage("AutoPilot: the orbiter engine can't reach any "
                        + resName + ". Check its fuel tanks are connected to it.", 8f, ScreenMessageStyle.UPPER_LEFT);
            }
            return armed;
        }

        static Vessel Nearest(Vessel v, double range, bool needFreePort = false, int minParts = 2)
        {
            Vessel best = null;
            // The range is the starting best distance, so only ships closer than it can win.
            // Packed ships, the ship itself and ships with too few parts are skipped.
            double bd = range;
            foreach (Vessel o in FlightGlobals.VesselsLoaded)
            {
                if (o == v || o.packed) continue;
                if (o.parts.Count < minParts) continue;
                if (needFreePort && Ports.Free(o).Count == 0) continue;   // and has somewhere to dock to
                double d = (o.CoMD - v.CoMD).magnitude;
                if (d < bd) { bd = d; best = o; }
            }
            return best;
        }

        // The joint to cut to release the lander: one on the path from the lander's pod to its main
        // engine that leaves the main engine on the far side and keeps the most of the lander's
        // smaller engines on the pod's side.
        Part FindReleaseJoint()
        {
            ModuleDockingNode mine, other;
            // A missing docked pair, a missing lander pod or a lander with no engine returns null,
            // and Extract then falls back to staging.
            if (!Stack.FindDockedPair(V, pod, out mine, out other)) return null;
            Part landerPod = Stack.PodBeyond(other);
            if (landerPod == null) return null;

            HashSet<Part> lander = Stack.Side(other.part, false);

            // the lander's biggest engine defines what counts as the descent part
            Part mainEngine = null;
            // The main engine is the part with the highest maxThrust on the lander's side. An
            // engine with zero thrust never qualifies.
            double best = 0;
            foreach (Part p in lander)
            {
                ModuleEngines e = p.FindModuleImplementing<ModuleEngines>();
                if (e != null && e.maxThrust > best) { best = e.maxThrust; mainEngine = p; }
            }
            if (mainEngine == null) return null;

            List<Part> path = Stack.TreePath(landerPod, mainEngine);
            HashSet<Part> landerEngines = new HashSet<Part>();
            foreach (Part p in lander)
            {
                ModuleEngines e = p.FindModuleImplementing<ModuleEngines>();
                // The smaller engines are those under half the main engine's thrust.
                // Throttle-locked engines that fire when disconnected are left out, as in
                // OrbiterEngines.
                if (e == null || e.maxThrust >= best * 0.5) continue;
                if (e.throttleLocked && p.ActivatesEvenIfDisconnected) continue;
                landerEngines.Add(p);
            }

            Part chosen = null;
            // keep starts at -1, so the first valid joint is chosen even when it keeps no small
            // engines.
            int keep = -1;
            // Each joint on the path from the lander pod to the main engine is a candidate.
            // Cutting it leaves LanderSideOf on the pod's side. A joint is dropped if the main
            // engine would stay with the pod. Otherwise the one that keeps the most small engines
            // wins, and on a tie the first one along the path is kept.
            for (int i = 0; i < path.Count; i++)
            {
                Part j = path[i];
                if (j == landerPod || j == mainEngine || !Stack.IsJoint(j)) continue;

                HashSet<Part> downSide = LanderSideOf(landerPod, j, other.part);
                if (downSide.Contains(mainEngine)) continue;   // the main engine must end up on the far side

                int spared = 0;
                foreach (Part p in landerEngines) if (downSide.Contains(p)) spared++;
                Debug.Log("[KAP] TD&E: joint " + j.partInfo.title + " keeps " + spared + "/" + landerEngines.Count + " lander engines, " + downSide.Count + " parts");
                if (spared > keep) { keep = spared; chosen = j; }
            }

            return chosen;
        }

        /// <summary>
        /// A breadth-first walk from the lander pod that never crosses j. The lander's docking port
        /// is included but not walked past, so the orbiter is left out of the result.
        /// </summary>
        static HashSet<Part> LanderSideOf(Part landerPod, Part j, Part landerPort)
        {
            // everything on the lander pod's side of joint j
            HashSet<Part> seen = new HashSet<Part> { landerPod };
            Queue<Part> q = new Queue<Part>();
            q.Enqueue(landerPod);
            while (q.Count > 0)
            {
                Part p = q.Dequeue();
                if (p == landerPort) continue;   // it ends at the dock on the orbiter's side
                List<Part> nbr = new List<Part>(p.children);
                if (p.parent != null) nbr.Add(p.parent);
                foreach (Part n in nbr)
                    if (n != null && n != j && seen.Add(n)) q.Enqueue(n);
            }
            return seen;
        }

        static double Size(Vessel v)
        {
            // Uses the same rule as Docker.Size: twice the greatest distance from the centre of
            // mass to a part, with a floor of 2 m.
            double r = 1.0;
            foreach (Part p in v.parts)
                r = Math.Max(r, ((Vector3d)p.transform.position - v.CoMD).magnitude);
            return r * 2.0;
        }
    }
}
