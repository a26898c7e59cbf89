/*
 * Finds engines that cannot draw any of their main propellant although fuel still sits in their
 * own stage, and reconnects them. Ensure drives the work: MainPropellant and Reach decide whether
 * an engine is stuck, and StageParts collects its stage by walking part links up to docking ports
 * and unfired decouplers. RepairNodes then mends attachment records that exist on one side only.
 * The vessel's crossfeed sets are rebuilt after each change so the next Reach sees the new links,
 * and extra crossfeed targets are added only when the repaired tree still leaves the engine dry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalAutoPilot
{
    // Reconnects engines to propellant that still sits in their own stage when the crossfeed tree
    // no longer lets them draw it. The fix has two steps: first repair stack attachments inside the
    // stage, then add crossfeed lines ("fuelLookupTargets") from the engine to the tanks it can't reach.
    public static class FuelFix
    {
        // For every engine (only ignited ones if asked) that can't draw a single unit of its main
        // propellant while tanks in its stage still hold some: repair the attachments in that stage,
        // and if the engine still can't draw, add a crossfeed line to each of those tanks.
        // Returns how many engines can draw again afterwards.
        public static int Ensure(Vessel v, bool onlyIgnited = false)
        {
            // A vessel without a part list has nothing to fix, so zero engines are counted.
            if (v == null || v.parts == null)
                return 0;
            try
            {
                // Refreshing the resource sets first makes the first Reach reflect the current
                // tree; a failure here is ignored and the check runs on whatever sets already
                // exist.
                v.UpdateResourceSetsIfDirty();
            }
            catch (Exception)
            {
            }
            int n = 0;
            foreach (var e in v.FindPartModulesImplementing<ModuleEngines>())
            {
                if (onlyIgnited && !e.EngineIgnited)
                    continue;
                // Engines with a locked throttle are left alone.
                if (e.throttleLocked)
                    continue;
                Propellant p = MainPropellant(e);
                // An engine whose propellants are all ignored for Isp has no main propellant to
                // check.
                if (p == null)
                    continue;
                // One reachable unit means the engine is not stuck, and such engines are never
                // counted in the result, which counts only engines that were stuck and now draw.
                if (Reach(e, p) >= 1d)
                    continue;
                // Tanks in the engine's own stage that still hold its propellant.
                List<Part> unreachable = new List<Part>();
                foreach (Part q in StageParts(e.part))
                {
                    PartResource rr = q.Resources.Get(p.id);
                    // Tanks holding under half a unit are ignored so dregs don't trigger a fix,
                    // and the engine's own part is excluded. Boundary parts belong to the stage
                    // set, so a decoupler that holds this propellant can be listed too.
                    if (rr != null && rr.amount > 0.5 && q != e.part)
                        unreachable.Add(q);
                }
                if (unreachable.Count == 0)
                    continue;
                // Attachments are repaired before any crossfeed line is added, because mended
                // nodes may restore the normal flow and make the extra lines unnecessary. The
                // stage is collected again here, giving the same set as above.
                int joined = RepairNodes(StageParts(e.part));
                try
                {
                    // Both rebuilds must run before Reach is asked again; without them the old
                    // sets would still report zero.
                    v.BuildCrossfeedPartSets();
                    v.UpdateResourceSets();
                }
                catch (Exception)
                {
                }
                if (Reach(e, p) < 1d)
                {
                    foreach (Part tank in unreachable)
                    {
                        // Skipping tanks already listed keeps repeated calls from adding duplicate
                        // targets.
                        if (e.part.fuelLookupTargets.Contains(tank))
                            continue;
                        e.part.fuelLookupTargets.Add(tank);
                    }
                    try
                    {
                        v.BuildCrossfeedPartSets();
                        v.UpdateResourceSets();
                    }
                    catch (Exception)
                    {
                    }
                }
                double reach = Reach(e, p);
                Debug.Log("[KAP] fuel fix: " + e.part.partInfo.title + " couldn't reach its "
                    + p.name + " (" + unreachable.Count + " tanks in its stage"
                    + (joined > 0 ? ", repaired " + joined + " attachments" : string.Empty)
                    + "). Now reaches " + reach.ToString("0"));
                // An engine still dry after both steps is logged but not counted.
                if (reach >= 1d)
                    n++;
            }
            return n;
        }

        // The propellant with the largest ratio, skipping those that don't count for Isp.
        public static Propellant MainPropellant(ModuleEngines e)
        {
            // Ties keep the earliest propellant in the list; the result is null when the list is
            // empty or every entry is ignored for Isp.
            Propellant mp = null;
            foreach (Propellant p in e.propellants)
            {
                if (p.ignoreForIsp)
                    continue;
                if (mp == null || p.ratio > mp.ratio)
                    mp = p;
            }
            return mp;
        }

        // Units of one propellant this engine's part can draw through its current crossfeed tree.
        // A vessel that can't answer counts zero.
        public static double Reach(ModuleEngines e, Propellant pr)
        {
            double amt = 0d, cap = 0d;
            try
            {
                // Only the amount is used; the capacity filled in beside it is discarded. Any
                // exception leaves amt at zero.
                e.part.GetConnectedResourceTotals(
                    pr.id,
                    pr.GetFlowMode(),
                    out amt,
                    out cap,
                    true); // fuelCrossFeed
            }
            catch (Exception)
            {
            }
            return amt;
        }

        // Docking ports, and decouplers that haven't fired, bound a stage.
        private static bool IsBoundary(Part p)
        {
            // A docking port bounds the stage whatever its state, while a decoupler does so only
            // until it fires.
            if (p.FindModuleImplementing<ModuleDockingNode>() != null)
                return true;
            foreach (PartModule m in p.Modules)
            {
                ModuleDecouplerBase d = m as ModuleDecouplerBase;
                if (d != null && !d.isDecoupled)
                    return true;
            }
            return false;
        }

        // Every part reachable from the start part through parent and child links, without walking
        // past a boundary part (the boundary part itself is included).
        private static HashSet<Part> StageParts(Part start)
        {
            // Breadth-first walk; the set doubles as the visited mark, so each part is queued at
            // most once.
            HashSet<Part> s = new HashSet<Part>();
            s.Add(start);
            Queue<Part> q = new Queue<Part>();
            q.Enqueue(start);
            while (q.Count > 0)
            {
                Part p = q.Dequeue();
                // The start part is always expanded even when it is a boundary itself, so an
                // engine mounted on a decoupler still finds its neighbours.
                if (p != start && IsBoundary(p))
                    continue;
                List<Part> ns = new List<Part>(p.children);
                if (p.parent != null) ns.Add(p.parent);
                foreach (Part n in ns)
                    if (n != null && s.Add(n))
                        q.Enqueue(n);
            }
            return s;
        }

        // Attachments recorded on one side only: a node points at a parent or child whose own nodes
        // don't point back. Link the nearest free stack node of that part (within 0.6) back to it.
        private static int RepairNodes(HashSet<Part> parts)
        {
            int linked = 0;
            foreach (Part p in parts)
            {
                foreach (AttachNode node in p.attachNodes)
                {
                    Part attached = node.attachedPart;
                    // Nodes pointing outside the given set are skipped, so repairs stay inside one
                    // stage.
                    if (attached == null || !parts.Contains(attached))
                        continue;
                    if (attached.FindAttachNodeByPart(p) != null) continue; // read back: healthy

                    // Only a direct parent/child pair.
                    if (p.parent != attached && attached.parent != p) continue;
                    // World position of p's node; the candidate nodes on attached are measured against
                    // it in world space.
                    Vector3 seam = p.transform.TransformPoint(node.position);
                    AttachNode mate = null;
                    // Distance alone decides.
                    float best = 0.6f;
                    foreach (AttachNode m in attached.attachNodes)
                    {
                        // Only free stack nodes can take the link, so an occupied node is never
                        // rewired.
                        if (m.attachedPart != null || m.nodeType != AttachNode.NodeType.Stack)
                            continue;
                        float d = Vector3.Distance(attached.transform.TransformPoint(m.position), seam);
                        // The comparison is strict, so a node exactly 0.6 away is not taken, and
                        // among equal distances the first one wins.
                        if (d < best) { best = d; mate = m; }
                    }
                    if (mate == null) continue;
                    // Both the part reference and its flight id are set, so the node's two records
                    // agree.
                    mate.attachedPart = p;
                    mate.attachedPartId = p.flightID;
                    Debug.Log("[KAP] fuel fix: linked " + attached.partInfo.title + " node '" + mate.id
                        + "' back to " + p.partInfo.title);
                    linked++;
                }
            }
            return linked;
        }
    }
}
