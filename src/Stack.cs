// Stack surgery: finding the two pods the mission uses, knowing what part
// belongs to which end, cutting the right joint, and moving crew across.
using System.Collections.Generic;
using UnityEngine;

namespace KerbalAutoPilot
{
    /// <summary>
    /// Keeps no state of its own. Every method reads the live parent and children links, or the
    /// vessel's part list, at the moment it is called, so results always reflect the current shape
    /// of the ship.
    /// </summary>
    public static class Stack
    {
        // ---- The pods the assembly is built around ------------------------

        // The pod with the most crew seats.
        public static Part MainPod(Vessel v)
        {
            Part best = null;
            // Starts below zero so that a command part with no seats and no crew, which scores 0,
            // can still be chosen. Null is returned only when no part carries a ModuleCommand.
            int bestScore = -1;

            foreach (Part p in v.parts)
            {
                if (p.FindModuleImplementing<ModuleCommand>() == null) continue;

                // Capacity is weighted by ten so it outranks current crew, and crew only breaks
                // ties. A 3-seat pod with 1 aboard scores 31 and beats a 2-seat pod with 2 aboard,
                // which scores 22. Because the comparison is strict, the earliest part in the list
                // wins an exact tie.
                int score = p.CrewCapacity * 10 + (p.protoModuleCrew != null ? p.protoModuleCrew.Count : 0);
                if (score > bestScore) { bestScore = score; best = p; }
            }

            return best;
        }

        // ---- Walking the tree ---------------------------------------------

        // Every part reachable from `start` without crossing a docked port's
        // joint and, if asked, without passing a decoupler that hasn't fired.
        public static HashSet<Part> Side(Part start, bool stopAtDecouplers)
        {
            HashSet<Part> seen = new HashSet<Part>();
            if (start == null) return seen;

            Queue<Part> q = new Queue<Part>();
            q.Enqueue(start);
            // Parts are marked as seen when they are queued, not when they are dequeued, so a part
            // reached by two routes is only queued once.
            seen.Add(start);

            while (q.Count > 0)
            {
                Part p = q.Dequeue();

                // A docked port must not drag its partner into this side.
                ModuleDockingNode port = p.FindModuleImplementing<ModuleDockingNode>();
                bool port_docked = port != null && port.otherNode != null;

                // A decoupler's far side is a separate vessel. Its own part is
                // still kept — we may be asked for the joint to it.
                bool blocked = stopAtDecouplers && p != start && IsUnfiredDecoupler(p);

                // The start part is never blocked, so calling Side on a decoupler still walks out
                // of it. Any other unfired decoupler is already in the set from when it was
                // reached, but its neighbours are not explored.
                if (blocked) continue;

                // Neighbours are the children plus the parent, so the walk runs both up and down
                // the tree.
                List<Part> nbrs = new List<Part>(p.children);
                if (p.parent != null) nbrs.Add(p.parent);

                foreach (Part n in nbrs)
                {
                    if (n == null || seen.Contains(n)) continue;
                    if (port_docked && port.otherNode.part == n) continue; // across the port

                    ModuleDockingNode np = n.FindModuleImplementing<ModuleDockingNode>();
                    // The check above only applies when p is the port. This one covers the case
                    // where the neighbour n is the port, so the docked link is cut whichever
                    // member of the pair is reached first.
                    if (np != null && np.otherNode != null && np.otherNode.part == p)
                        continue; // that's the same port seen from the other side

                    seen.Add(n);
                    q.Enqueue(n);
                }
            }
            return seen;
        }

        public static bool IsUnfiredDecoupler(Part p)
        {
            // A part carrying an ablator (a heat shield) never counts as a decoupler.
            if (p.FindModuleImplementing<ModuleAblator>() != null) return false;

            foreach (PartModule m in p.Modules)
            {
                // Returns true at the first decoupler-type module that hasn't fired. A part whose
                // decoupler modules have all fired is treated as an ordinary part.
                if (m is ModuleDecouplerBase d && !d.isDecoupled) return true;
            }
            return false;
        }

        public static bool IsJoint(Part p)
        {
            if (IsUnfiredDecoupler(p)) return true;

            ModuleDockingNode port = p.FindModuleImplementing<ModuleDockingNode>();
            // An undocked port only counts as a joint when Ports.IsFree returns false for it. A
            // docked port never counts.
            return port != null && port.otherNode == null && !Ports.IsFree(port);
        }

        public static void CutJoint(Part p)
        {
            // When a part has both a decoupler and a docking port, the decoupler is used. A part
            // with neither is left untouched.
            if (IsUnfiredDecoupler(p)) { Decouple(p); return; }

            ModuleDockingNode port = p.FindModuleImplementing<ModuleDockingNode>();
            if (port != null) port.Decouple();
        }

        // ---- Asking the tree which side is which ---------------------------

        // The parts from `a` up to the lowest common ancestor and then down
        // to `b`. Returns an empty list if `b` isn't in `a`'s own tree at all.
        public static List<Part> TreePath(Part a, Part b)
        {
            // Example: root R has children X and Y, a is a child of X, and b is a child of Y. Then
            // up is [a, X, R], down becomes [b, Y], and meet is R. The path is a, X, R, Y, b.
            List<Part> up = new List<Part>();
            for (Part p = a; p != null; p = p.parent) up.Add(p);

            // Every part from `b` up until we hit one of `a`'s own ancestors.
            List<Part> down = new List<Part>();
            Part meet = b;
            // If b is a itself or one of a's ancestors, the loop stops at once and the path runs
            // straight up from a to b.
            while (meet != null && !up.Contains(meet))
            {
                down.Add(meet);
                meet = meet.parent;
            }

            // Never found one: the trees are split (a docking port has no
            // parent link to its partner). Returning an empty list rather than
            // a half-built one lets the caller wait.
            List<Part> path = new List<Part>();
            if (meet == null) return path;

            // Copies the upward chain up to and including the meeting part.
            foreach (Part p in up) { path.Add(p); if (p == meet) break; }
            // The down list is reversed so the path continues from the meeting part towards b.
            for (int i = down.Count - 1; i >= 0; i--) path.Add(down[i]);
            return path;
        }

        // Find the docking port on the orbiter's side of `pod` along with the
        // port it's currently docked to.
        public static bool FindDockedPair(Vessel v, Part pod,
                                          out ModuleDockingNode orbiterPort,
                                          out ModuleDockingNode otherPort)
        {
            orbiterPort = null;
            otherPort = null;

            // Decouplers are not treated as walls here, but docked ports still are. The set is
            // therefore everything on the pod's side of any docking.
            HashSet<Part> side = Side(pod, stopAtDecouplers: false);

            foreach (ModuleDockingNode pn in v.FindPartModulesImplementing<ModuleDockingNode>())
            {
                if (pn.otherNode == null) continue;
                if (!side.Contains(pn.part)) continue;
                if (side.Contains(pn.otherNode.part)) continue; // docked within its own side

                // Returns the first qualifying port in the order FindPartModulesImplementing
                // yields them. With several dockings leading out of the side, which pair is found
                // depends on that order.
                orbiterPort = pn;
                otherPort = pn.otherNode;
                return true;
            }
            return false;
        }

        // The pod on the port's side with the most crew seats, same rule as the main pod.
        public static Part PodBeyond(ModuleDockingNode port)
        {
            // port must not be null. The walk starts at the port's own part and stops at its
            // docked partner, so it covers only the far vessel's side.
            HashSet<Part> side = Side(port.part, stopAtDecouplers: false);
            Part best = null;
            int bestScore = -1;

            foreach (Part p in side)
            {
                if (p.FindModuleImplementing<ModuleCommand>() == null) continue;
                int score = p.CrewCapacity * 10 + (p.protoModuleCrew != null ? p.protoModuleCrew.Count : 0);
                if (score > bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        // ---- Engines: which ones are "ours" --------------------------------

        // Splits a pod’s engines into the ones attached to it (ascent) and the
        // ones hanging off a decoupler (descent).
        public static void SplitEngines(Part pod, out List<ModuleEngines> near,
                                        out List<ModuleEngines> far, out Part firstDecoupler)
        {
            near = new List<ModuleEngines>();
            far = new List<ModuleEngines>();
            firstDecoupler = null;

            // home includes the boundary decouplers themselves. An engine on such a part is
            // therefore counted as near.
            HashSet<Part> home = Side(pod, true);
            foreach (Part p in home)
            {
                ModuleEngines e = p.FindModuleImplementing<ModuleEngines>();
                if (e != null && !IsSepratronLike(e)) near.Add(e);
            }

            // Walk out to every unfired decoupler. The first one whose far
            // side carries engines is the descent stage.
            Queue<Part> q = new Queue<Part>();
            HashSet<Part> seen = new HashSet<Part>();
            // Unlike Side, this walk does not look at docking ports. The only walls are unfired
            // decouplers other than the pod.
            q.Enqueue(pod); seen.Add(pod);

            while (q.Count > 0)
            {
                Part p = q.Dequeue();

                // The pod itself is never treated as a decoupler, so the walk always leaves it.
                if (p != pod && IsUnfiredDecoupler(p))
                {
                    HashSet<Part> beyond = Beyond(p, home);
                    List<ModuleEngines> got = new List<ModuleEngines>();
                    foreach (Part bp in beyond)
                    {
                        ModuleEngines e = bp.FindModuleImplementing<ModuleEngines>();
                        if (e != null && !IsSepratronLike(e)) got.Add(e);
                    }

                    // Only the first engine-bearing decoupler reached in breadth-first order
                    // counts, which is the one the fewest hops from the pod. Decouplers found
                    // later with engines beyond them are ignored.
                    if (got.Count > 0 && firstDecoupler == null)
                    {
                        firstDecoupler = p;
                        far = got;
                    }
                    // The walk never passes an unfired decoupler. Stages further out are only seen
                    // through Beyond.
                    continue;
                }

                List<Part> nbrs = new List<Part>(p.children);
                if (p.parent != null) nbrs.Add(p.parent);
                foreach (Part n in nbrs)
                {
                    if (n != null && seen.Add(n)) q.Enqueue(n);
                }
            }
        }

        public static HashSet<Part> Beyond(Part d, HashSet<Part> home)
        {
            // Seeding the visited set with d keeps the walk from returning through the decoupler.
            // d is still left out of the returned stage, which collects only dequeued parts.
            HashSet<Part> seen = new HashSet<Part> { d };
            Queue<Part> q = new Queue<Part>();

            List<Part> start = new List<Part>(d.children);
            if (d.parent != null) start.Add(d.parent);
            foreach (Part n in start)
            {
                // Neighbours that lie in home are skipped, so only the side away from the pod is
                // explored. For a decoupler whose parent is in home and whose child is a tank,
                // only the tank is queued.
                if (n != null && !home.Contains(n) && seen.Add(n)) q.Enqueue(n);
            }

            HashSet<Part> stage = new HashSet<Part>();
            while (q.Count > 0)
            {
                Part p = q.Dequeue();
                stage.Add(p);
                List<Part> nbrs = new List<Part>(p.children);
                if (p.parent != null) nbrs.Add(p.parent);
                foreach (Part n in nbrs)
                {
                    // The walk does not stop at further decouplers, so the stage includes
                    // everything hanging beyond d.
                    if (n != null && !home.Contains(n) && seen.Add(n)) q.Enqueue(n);
                }
            }
            return stage;
        }

        // A sepratron or similar self-igniting solid motor — not part of the
        // throttled set, so neither splitting nor staging should treat it as one.
        static bool IsSepratronLike(ModuleEngines e)
        {
            // Both conditions must hold. A throttle-locked motor that doesn't activate when
            // disconnected stays in the engine lists.
            return e.throttleLocked && e.part.ActivatesEvenIfDisconnected;
        }

        public static void Decouple(Part p)
        {
            foreach (PartModule m in p.Modules)
            {
                ModuleDecouplerBase d = m as ModuleDecouplerBase;
                // Fires only the first unfired decoupler module on the part, then returns.
                if (d != null && !d.isDecoupled) { d.Decouple(); return; }
            }
        }

        // ---- Crew ----------------------------------------------------------

        // Move up to `count` crew from one part of the vessel to another.
        public static int MoveCrew(Vessel v, Part from, Part to, int count)
        {
            List<string> names;
            // Same transfer; the list of names is simply discarded.
            return MoveCrew(v, from, to, count, out names);
        }

        // Instead of baking "N kerbals" into a status string, hand back who
        // actually moved so the caller can say exactly who's sitting where.
        public static int MoveCrew(Vessel v, Part from, Part to, int count, out List<string> names)
        {
            names = new List<string>();
            // Nothing is despawned for these inputs, and names stays empty.
            if (from == null || to == null || from == to) return 0;

            int moved = 0;
            try
            {
                // Works on a copy because RemoveCrewmember changes protoModuleCrew while the loop
                // is running.
                List<ProtoCrewMember> crew = new List<ProtoCrewMember>(from.protoModuleCrew);
                // Returns before DespawnCrew, so an empty source causes no despawn or respawn.
                if (crew.Count == 0) return 0;

                // Despawn the crew while the seats change, respawn afterwards.
                v.DespawnCrew();

                foreach (ProtoCrewMember kk in crew)
                {
                    if (moved >= count) break;
                    // Example: count is 2 and the target has 3 seats with 2 taken. One kerbal
                    // moves, then the loop stops because the target is full.
                    if (to.protoModuleCrew.Count >= to.CrewCapacity) break;

                    from.RemoveCrewmember(kk);
                    // If AddCrewmember refuses a kerbal, that kerbal is put back where they were,
                    // and their name is not recorded.
                    if (to.AddCrewmember(kk)) { moved++; names.Add(kk.name); }
                    else from.AddCrewmember(kk);
                }

                // Marks the crew list dirty and respawns the crew before the event fires, so
                // listeners see the new seating.
                v.CrewListSetDirty();
                v.SpawnCrew();
                GameEvents.onVesselCrewWasModified.Fire(v);
            }
            catch (System.Exception e)
            {
                // The exception is logged and swallowed. The return value counts only the
                // transfers completed before the throw.
                Debug.LogWarning("[KAP] crew transfer: " + e.Message);
            }
            return moved;
        }

        // Crew seated anywhere in a set of parts.
        public static int CrewOn(HashSet<Part> side, out Part anyCrewedPart)
        {
            int n = 0;
            anyCrewedPart = null;
            foreach (Part p in side)
            {
                if (p.protoModuleCrew != null && p.protoModuleCrew.Count > 0)
                {
                    n += p.protoModuleCrew.Count;
                    // This ends up as the last crewed part in the set's enumeration order. It is
                    // null whenever the count is 0.
                    anyCrewedPart = p;
                }
            }
            return n;
        }
    }
}
