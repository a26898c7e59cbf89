/*
 * Picks docking ports and flies one ship's port onto another's. The Ports helpers find free ports
 * and match them by node type, and Docker.Resolve uses them to settle on a target port and a port
 * of our own. Start must run before Tick. It makes our port the control point, which Geometry
 * measures from, and Init picks the first state from where we are. Each Tick then recomputes the
 * geometry and runs the state machine to choose speeds along and towards the target's axis. It
 * steers at the port and translates to match the wanted velocity. Tde sets target and clears ours
 * before calling Start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalAutoPilot
{
    // Finds a usable docking port on a vessel, and matches ports to each other
    public static class Ports
    {
        /// <summary>
        /// A port is free when nothing is attached to it and its state string starts with "Ready".
        /// </summary>
        public static bool IsFree(ModuleDockingNode n)
        {
            return n != null
                && n.otherNode == null
                && n.state != null && n.state.StartsWith("Ready");
        }

        /// <summary>
        /// A null vessel gives an empty list, so callers can test Count without checking for null
        /// first.
        /// </summary>
        public static List<ModuleDockingNode> Free(Vessel v)
        {
            List<ModuleDockingNode> r = new List<ModuleDockingNode>();
            if (v == null) return r;
            foreach (ModuleDockingNode n in v.FindPartModulesImplementing<ModuleDockingNode>())
                if (IsFree(n)) r.Add(n);
            return r;
        }

        // The free port of v facing worldPos most, nearer ones winning a tie
        public static ModuleDockingNode Facing(Vessel v, Vector3d worldPos, ModuleDockingNode exclude = null)
        {
            ModuleDockingNode best = null;
            // Score is mostly how well the port points at worldPos, with 100 for head-on, minus
            // 0.01 per metre of distance. A port facing head-on 50 m away scores 99.5 and beats
            // one at 0.99 facing 5 m away, which scores 98.95. Distance only decides between ports
            // that face almost equally. Ports without a node transform are skipped, so the result
            // is null when none qualify.
            double bestScore = double.MinValue;
            foreach (ModuleDockingNode n in Free(v))
            {
                if (n == exclude || n.nodeTransform == null) continue;
                Vector3d d = worldPos - (Vector3d)n.nodeTransform.position;
                double facing = Vector3d.Dot(n.nodeTransform.forward, d.normalized);
                double score = facing * 100.0 - d.magnitude * 0.01;
                if (score > bestScore) { bestScore = score; best = n; }
            }
            return best;
        }

        // Two ports fit if they share a node type
        public static bool Compatible(ModuleDockingNode a, ModuleDockingNode b)
        {
            if (a == null || b == null) return false;
            // A port with no list of node types falls back to comparing its single nodeType.
            // Otherwise the two ports only need to share one entry.
            if (a.nodeTypes == null || b.nodeTypes == null || a.nodeTypes.Count == 0 || b.nodeTypes.Count == 0)
                return a.nodeType == b.nodeType;
            foreach (string t in a.nodeTypes) if (b.nodeTypes.Contains(t)) return true;
            return false;
        }
    }

    // Docks with a chosen port: the targeted one, else the free port on the targeted ship that
    // faces us most, flown in with a matching free port on the active ship.
    public class Docker : Module
    {
        public ModuleDockingNode target;
        public ModuleDockingNode ours;

        /// <summary>
        /// BackUp, ToStart and Dock make the normal approach. The three Wrong states take the ship
        /// round from behind the port to its docking side, and then hand over to BackUp.
        /// </summary>
        enum St { BackUp, ToStart, Dock, WrongBack, WrongLat, WrongSwitch }
        St st;
        /// <summary>
        /// safeDist is the side clearance kept while going round or backing off. targetSize is the
        /// target ship's size. acquire is the distance short of the port at which the approach
        /// speed reaches zero and the port's magnets take over.
        /// </summary>
        double safeDist;
        double targetSize;
        double acquire;
        const double corridor = 1.0;   // how close to the axis counts as lined up

        public double zSep, latSep, relSpeed;   // for the display

        public Docker(Core c) : base(c) { }

        public static string Describe(ModuleDockingNode n)
        {
            if (n == null) return "none";
            return n.part.partInfo.title + " on " + n.vessel.vesselName;
        }

        /// <summary>
        /// Keeps the current target while it is free and on another ship. Otherwise it rebuilds the
        /// target from the vessel's selected target, taking a port directly or the free port of a
        /// targeted ship that faces our centre of mass most. It returns false with a reason for the
        /// player when nothing usable is found.
        /// </summary>
        public bool Resolve(out string why)
        {
            why = string.Empty;
            ITargetable tgt = V.targetObject;

            if (target == null || target.vessel == V || !Ports.IsFree(target))
            {
                target = tgt as ModuleDockingNode;
                if (target == null)
                {
                    Vessel tv = tgt as Vessel;
                    // A target that is neither a port nor a vessel is resolved to its vessel, so
                    // other targetable objects still lead to a ship.
                    if (tv == null && tgt != null) tv = tgt.GetVessel();
                    if (tv == null || tv == V)
                    {
                        why = "Target a docking port or a ship first (right-click it > Set as target).";
                        return false;
                    }
                    target = Ports.Facing(tv, V.CoMD);
                    if (target == null) { why = tv.vesselName + " has no free docking port."; return false; }
                }
            }
            if (!Ports.IsFree(target)) { why = "That docking port is already in use."; return false; }

            // Our port is reselected when it was cleared, belongs to another ship or has been
            // used. Only free ports that share a node type with the target are considered, and the
            // one pointing most at the target port wins. The current control point gets a 0.5
            // bonus, so it wins unless another port faces clearly better.
            if (ours == null || ours.vessel != V || !Ports.IsFree(ours))
            {
                ours = null;
                ModuleDockingNode best = null;
                double bestScore = double.MinValue;
                foreach (ModuleDockingNode n in Ports.Free(V))
                {
                    if (!Ports.Compatible(n, target)) continue;
                    double facing = Vector3d.Dot(n.nodeTransform.forward,
                                                 ((Vector3d)target.nodeTransform.position - (Vector3d)n.nodeTransform.position).normalized);
                    if (V.GetReferenceTransformPart() == n.part) facing += 0.5;   // prefer the control point
                    if (facing > bestScore) { bestScore = facing; best = n; }
                }
                ours = best;
            }
            if (ours == null)
            {
                why = "No free docking port on this ship that fits " + target.part.partInfo.title + ".";
                return false;
            }
            return true;
        }

        public override void Start()
        {
            base.Start();
            string why;
            if (!Resolve(out why)) { Fail(why); return; }

            // Our port is made the control point before Init. Geometry measures from
            // V.ReferenceTransform, so the separations are taken at our port rather than at
            // whatever part was controlling before.
            V.targetObject = target;
            FlightGlobals.fetch.SetVesselTarget(target, false);
            ours.MakeReferenceTransform();
            c.trackPart = ours.part;

            Init();
        }

        double RcsAccel()
        {
            return c.stats.rcsAccel;
        }

        // The fastest we can still stop from: v = sqrt(2 a s) with the deceleration derated to
        // half, held under the set docking speed.
        double MaxSpeed(double dist)
        {
            // With 0.2 m/s² of RCS acceleration and 10 m to go, v = sqrt(2 × 10 × 0.2 × 0.5) =
            // 1.41 m/s, then capped at dockSpeed. The absolute value means a negative distance
            // gives the same speed.
            double v = Math.Sqrt(2.0 * Math.Abs(dist) * RcsAccel() * 0.5);
            return Math.Min(v, c.cfg.dockSpeed);
        }

        // Distance along the target's docking axis, and how far off it we are
        void Geometry(out Vector3d zAxis, out Vector3d lateral)
        {
            Transform t = target.nodeTransform;
            // rel runs from the target port to our port. zSep is its component along the port's
            // forward direction, and lateral is what is left over, square to the axis. For
            // example, 8 m straight out in front and 0.5 m to the side gives zSep 8 and latSep
            // 0.5.
            Vector3d rel = (Vector3d)V.ReferenceTransform.position - (Vector3d)t.position;
            zAxis = -(Vector3d)t.forward;          // along the port's axis, in towards the port
            zSep = -Vector3d.Dot(rel, zAxis);      // positive in front of the port
            lateral = Vector3d.Exclude(zAxis, rel);
            latSep = lateral.magnitude;
            // The relative speed is only shown on the display, and the controller never reads it.
            relSpeed = (V.obt_velocity - target.vessel.obt_velocity).magnitude;
        }

        void Init()
        {
            targetSize = Size(target.vessel);
            // keep clear by both ships' sizes unless a distance is set
            safeDist = c.cfg.dockSafeDist > 0 ? c.cfg.dockSafeDist : Size(V) + targetSize + 0.5;
            // acquire is half the port's acquire range, but never less than 0.1 m.
            acquire = Math.Max(target.acquireRange * 0.5, 0.1);

            Vector3d zAxis, lateral;
            Geometry(out zAxis, out lateral);

            // Behind the port by more than half our size, we have to go round, so the state is
            // WrongBack. Behind by less, BackUp pulls us out in front. In front but more than 1 m
            // off the axis, we back up if we are closer than the target's size, or line up
            // otherwise. Otherwise we go straight in. For example, zSep 20 and latSep 0.5 start in
            // Dock.
            if (zSep < 0)
                st = Math.Abs(zSep) > Size(V) * 0.5 ? St.WrongBack : St.BackUp;
            else if (latSep > corridor)
                st = zSep < targetSize ? St.BackUp : St.ToStart;
            else
                st = St.Dock;
        }

        // Twice the largest distance from the centre of mass to any part
        static double Size(Vessel v)
        {
            // The radius starts at 1 m, so even a single part gives a size of at least 2. Parts
            // reaching 3 m from the centre of mass give a size of 6.
            double r = 1.0;
            foreach (Part p in v.parts)
                r = Math.Max(r, ((Vector3d)p.transform.position - v.CoMD).magnitude);
            return r * 2.0;
        }

        public override void Tick()
        {
            if (!running) return;
            // Checked before anything reads target.nodeTransform, so a port that was destroyed or
            // unloaded ends the run instead of throwing.
            if (target == null || target.vessel == null || target.part == null)
            {
                Fail("Lost the target port"); return;
            }
            // docked once the target is part of our vessel, or our port has married theirs
            if (target.vessel == V || (!Ports.IsFree(ours) && ours.otherNode == target))
            {
                Finish("Docked!");
                return;
            }

            // nothing good is happening on rails
            if (U.OnRails()) U.StopWarp();

            Vector3d zAxis, lateral;
            Geometry(out zAxis, out lateral);

            // The defaults are the approach speed, which falls to zero at the acquire distance,
            // and the speed back towards the axis. Each state then overrides these. A negative s
            // moves us out along the port's forward direction, and a negative l moves us away from
            // the axis.
            double s = MaxSpeed(Math.Max(zSep - acquire, 0));   // velocity along the port axis, + is in towards the port (m/s)
            double l = MaxSpeed(latSep);                        // velocity back towards the axis (m/s)
            bool pointDock = true;

            switch (st)
            {
                case St.WrongBack:
                    // behind the target, somewhere it shouldn't dock from: back away then around
                    s = MaxSpeed(safeDist + zSep + 2.0);
                    // The sideways rule used in several states keeps the ship in a band between
                    // safeDist and twice safeDist off the axis. Inside it we move out, within the
                    // band we hold, and beyond it we come back in.
                    l = latSep < safeDist ? -l : (latSep < safeDist * 2 ? 0 : l);
                    pointDock = false;
                    status = "Backing away from the wrong side";
                    if (-zSep > safeDist) st = St.WrongLat;
                    break;

                case St.WrongLat:
                    s = 0;
                    // The ship stays level with the port along its axis and moves straight out
                    // sideways. The extra 2 m keeps the speed above zero until latSep passes
                    // safeDist.
                    l = -MaxSpeed(safeDist - latSep + 2.0);
                    status = "Moving out sideways to go around";
                    if (latSep > safeDist) st = St.WrongSwitch;
                    break;

                case St.WrongSwitch:
                    // round the side, coming across onto the docking side
                    s = -MaxSpeed(-zSep + targetSize);
                    l = latSep < safeDist ? -l : (latSep < safeDist * 2 ? 0 : l);
                    status = "Going around to the docking side";
                    if (zSep > 0) st = St.BackUp;
                    break;

                case St.BackUp:
                    // back out along their axis, staying clear off to the side
                    l = latSep < safeDist ? -l : (latSep < safeDist * 2 ? 0 : l);
                    // The distance is how far we are short of 1 m past the target's size, so we
                    // slow as we get there. BackUp hands over at zSep > targetSize, before that
                    // distance runs out.
                    s = -MaxSpeed(1.0 + targetSize - zSep);
                    pointDock = false;
                    status = "Backing up to a safe distance";
                    if (zSep > targetSize) st = St.ToStart;
                    break;

                case St.ToStart:
                    // back out on the axis to the safe distance while closing in on the axis
                    s = zSep < safeDist ? -MaxSpeed(safeDist - zSep) : 0;
                    status = "Lining up on the docking axis (" + latSep.ToString("0.0") + " m off)";
                    if (latSep < corridor && zSep >= targetSize) st = St.Dock;
                    break;

                default:
                    // straight in on the axis, and this is the one that has to stop right
                    double timeOff = Math.Abs(latSep / Math.Max(l, 0.001));
                    double timeIn = Math.Abs(zSep / Math.Max(s, 0.001));
                    // slow the run in until the offset from the axis is taken out, so we arrive on it
                    if ((zSep <= latSep * 10.0 || timeIn <= timeOff * 10.0) && timeOff > 0 && timeIn > 0)
                    {
                        // If we would reach the port before the offset is gone, the approach is
                        // slowed by timeIn / timeOff. For example, zSep 2 at 1 m/s gives 2 s, and
                        // latSep 0.8 at 0.2 m/s gives 4 s, so s is halved to 0.5. The sideways
                        // speed is also doubled, up to dockSpeed.
                        s *= Math.Min(timeIn / timeOff, 1.0);
                        l = Math.Min(l * 2.0, c.cfg.dockSpeed);
                    }
                    if (zSep < 3.0) s = Math.Min(s, c.cfg.dockFinalSpeed);
                    if (c.att.errorDeg > 5.0) s = Math.Min(s, 0.05);   // creep until we point right
                    status = "Closing: " + U.Dist(zSep) + " to go at " + s.ToString("0.00") + " m/s, " + latSep.ToString("0.00") + " m off axis";
                    // These checks use a fixed 1 m rather than the corridor. Drifting off axis and
                    // behind sends the ship round, while drifting off within 1 m of the port makes
                    // it back out first.
                    if (latSep > 1.0 && zSep < 0) st = St.WrongBack;
                    else if (latSep > 1.0 && zSep < 1.0) st = St.ToStart;   // lost it: back off first
                    break;
            }

            // face the port, with the roll matched to it if asked for
            if (pointDock)
            {
                Vector3d towards = -(Vector3d)target.nodeTransform.forward;
                Vector3d? roll = null;
                if (c.cfg.dockForceRoll)
                {
                    // the target port's up, turned about the docking axis by the set roll
                    roll = (Vector3d)(Quaternion.AngleAxis((float)-c.cfg.dockRoll, towards) * target.nodeTransform.up);
                }
                c.Steer(towards, 30.0, roll);
            }
            else
            {
                // backing off: hold the current attitude
                c.Steer(V.ReferenceTransform.up, 30.0);
            }

            // lateralDir points from the axis out towards us, and the check keeps a zero offset
            // from dividing by zero. A positive l along -lateralDir brings us in, and s along
            // zAxis moves us towards the port. Both are added to the target's velocity.
            Vector3d lateralDir = latSep > 1e-6 ? lateral / latSep : Vector3d.zero;
            Vector3d local = -lateralDir * l + s * zAxis;
            Vector3d want = target.vessel.obt_velocity + local;

            // translate to take out the difference from the wanted velocity
            c.Translate(V.obt_velocity - want);
        }
    }
}
