/*
 * Turns remote-control commands into flight actions, and decides, each time it is asked, whether
 * the autopilot should fire the next stage. RemoteCommand dispatches on an action word plus a
 * string dictionary. It hands work to the mission, ascent, exec or lander routines through Run, or
 * it warps, toggles groups, or changes settings, and it answers with a short message. ShouldStage
 * rebuilds shared lists of engines, separators, active engines and burned propellants, and the
 * helper predicates read those lists, so it must run before them in the same check. JettisonParts,
 * StageEarly and DropTick share lastStageTime to space out separations, and DropTick fires one
 * stage per call until the engines in dropEngines leave the ship.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalAutoPilot
{
    // The central brain. Watches the vessel and decides when to stage.
    public partial class Core : MonoBehaviour
    {
        // A command from the remote control; returns a short message, "!" then an error.
        public string RemoteCommand(string act, Dictionary<string, string> a)
        {
            // Every command needs a vessel, so a missing one ends the call before any argument is
            // read.
            Vessel v = vessel;
            if (v == null)
                return "!No ship";
            // The common "v" argument stays null when absent, so switches on it fall to their
            // defaults: "ag" answers "!Unknown group", "throttle" answers "!Bad throttle", and
            // "warp" reaches "!Unknown warp".
            string val;
            a.TryGetValue("v", out val);
            // Read once, so every warp target below is measured from the same instant.
            double now = U.Now;

            switch (act)
            {
                case "go":
                    {
                        string name;
                        a.TryGetValue("dest", out name);
                        // Bodies are matched by exact name, and the last match wins; a missing or
                        // unknown "dest" leaves body null and gives the error.
                        CelestialBody body = null;
                        foreach (CelestialBody b in FlightGlobals.Bodies)
                            if (b.bodyName == name)
                                body = b;
                        if (body == null)
                            return "!Pick where to go";
                        // Goal names parse case-insensitively; an unknown name throws, the
                        // exception is swallowed, and the goal stays Orbit.
                        Mission.Goal goal = Mission.Goal.Orbit;
                        string gs;
                        if (a.TryGetValue("goal", out gs))
                            try { goal = (Mission.Goal)Enum.Parse(typeof(Mission.Goal), gs, true); } catch { }
                        // The altitude arrives in kilometres, parsed with the invariant culture so
                        // "80.5" reads the same in every locale.
                        double alt = 0;
                        string alts;
                        if (a.TryGetValue("alt", out alts))
                            double.TryParse(alts, NumberStyles.Float, CultureInfo.InvariantCulture, out alt);
                        // A missing, unparsable, zero or negative altitude falls back to
                        // SafeOrbitAlt, which is in metres; for example 80000 becomes 80 here and
                        // goes back to 80000 when multiplied by 1000 at Begin.
                        if (alt <= 0)
                            alt = U.SafeOrbitAlt(body) / 1000;
                        // Each setting changes only when its key is sent, and Flag is given the
                        // current value as its default.
                        if (a.ContainsKey("ret"))
                            cfg.landReturn = Flag(a, "ret", cfg.landReturn);
                        if (a.ContainsKey("aero"))
                            cfg.aerobrake = Flag(a, "aero", cfg.aerobrake);
                        Run(mission);
                        mission.Begin(body, goal, alt * 1000);
                        logFollow = true;
                        return "Mission to " + body.bodyName + " started";
                    }
                // Going home always means landing on the home body, so the altitude is 0.
                case "home":
                    Run(mission);
                    mission.Begin(FlightGlobals.GetHomeBody(), Mission.Goal.Land, 0);
                    return "Returning to " + FlightGlobals.GetHomeBody().bodyName;
                case "stop":
                    StopAll();
                    return "Stopped";
                case "continue":
                    // Continue needs a running mission; without one nothing is called.
                    if (!mission.running)
                        return "!No mission running";
                    mission.Continue();
                    return "Carrying on";
                case "pausebetween":
                    // With no "v" given, Flag's default is the inverse of the current value, so
                    // the bare command toggles.
                    mission.pauseBetween = Flag(a, "v", !mission.pauseBetween);
                    return mission.pauseBetween ? "Will pause before each step" : "Won't pause between steps";
                case "launch":
                    // Only refused in flight with a periapsis above the body's minimum orbit
                    // altitude; a landed or suborbital ship can always launch.
                    if (!v.LandedOrSplashed && v.orbit.PeA > U.MinOrbitAlt(v.mainBody))
                        return "!Already in orbit";
                    Run(ascent);
                    return "Launching";
                case "exec":
                    // The solver is tested for null before its node list is read; at least one
                    // node must exist for exec to run.
                    if (v.patchedConicSolver == null || v.patchedConicSolver.maneuverNodes.Count == 0)
                        return "!No manoeuvre node";
                    Run(exec);
                    return "Executing the next node";
                case "land":
                    if (v.LandedOrSplashed)
                        return "!Already landed";
                    Run(lander);
                    return "Landing";
                case "circnow":
                    {
                        // Circularizing from the current position: refused on the ground and below
                        // the top of an atmosphere.
                        CelestialBody bd = v.mainBody;
                        if (v.LandedOrSplashed)
                            return "!On the ground";
                        if (bd.atmosphere && v.altitude < bd.atmosphereDepth)
                            return "!Still in the air";
                        // Old nodes are cleared first, so exec runs the node made just below and
                        // not an earlier one.
                        Planner.ClearNodes(v);
                        // Horizontal speed is the orbital velocity with its component along the
                        // local up direction removed.
                        double hs = Vector3d.Exclude(U.Up(v), v.obt_velocity).magnitude;
                        // The required change is the gap to circular speed sqrt(mu/r) combined
                        // with the vertical speed that must be cancelled; for example a circular
                        // speed of 2200, a horizontal speed of 2000 and a vertical speed of 150
                        // give sqrt(200² + 150²) = 250 m/s.
                        double dv = Math.Sqrt(Math.Pow(Math.Sqrt(bd.gravParameter / v.orbit.radius) - hs, 2)
                                              + v.verticalSpeed * v.verticalSpeed);
                        Planner.CircularizeNow(v, stats.BurnTime(dv));
                        Run(exec);
                        return "Circularizing now (" + dv.ToString("0") + " m/s)";
                    }
                case "circap":
                    Orbit o = v.orbit;
                    // An eccentricity of 1 or more is an open orbit with no apoapsis to burn at.
                    if (o.eccentricity >= 1)
                        return "!Not in a closed orbit";
                    Planner.ClearNodes(v);
                    Planner.CircularizeAtAp(v);
                    Run(exec);
                    return "Circularizing at apoapsis";
                case "warp":
                    Orbit ob = v.orbit;
                    // Stop cancels any automatic warp before dropping the rate.
                    switch (val)
                    {
                        case "stop":
                            TimeWarp.fetch.CancelAutoWarp();
                            U.StopWarp();
                            return "Warp stopped";
                        case "faster":
                            // The rate table used for the upper bound follows the current mode:
                            // warpRates in high warp, physicsWarpRates otherwise.
                            bool highWarp = TimeWarp.WarpMode == TimeWarp.Modes.HIGH;
                            float[] rf = highWarp ? TimeWarp.fetch.warpRates : TimeWarp.fetch.physicsWarpRates;
                            if (TimeWarp.CurrentRateIndex < rf.Length - 1)
                                TimeWarp.SetRate(TimeWarp.CurrentRateIndex + 1, false, true);
                            return "Faster";
                        // The index only drops while above 0, so "slower" at 1x leaves the rate
                        // alone and still answers "Slower".
                        case "slower":
                            if (TimeWarp.CurrentRateIndex > 0)
                                TimeWarp.SetRate(TimeWarp.CurrentRateIndex - 1, false, true);
                            return "Slower";
                        default:
                            // "rate:N" picks index N from the character after the five-character
                            // prefix; a non-number, a missing warp instance or an index outside
                            // warpRates is rejected.
                            if (val != null && val.StartsWith("rate:"))
                            {
                                int rate;
                                if (!int.TryParse(val.Substring(5), out rate) || TimeWarp.fetch == null
                                    || rate < 0 || rate >= TimeWarp.fetch.warpRates.Length)
                                    return "!Bad warp rate";
                                TimeWarp.fetch.CancelAutoWarp();
                                // Index 0 means no warp, so it simply stops.
                                if (rate == 0)
                                {
                                    U.StopWarp();
                                    return "Warp stopped";
                                }
                                // inside the atmosphere only physics warp is allowed
                                if (v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth)
                                    return "!In the air: only physics warp (use Faster)";
                                // Each rate has a minimum altitude per body; the error quotes both
                                // the multiplier and that altitude.
                                if (v.altitude < TimeWarp.fetch.GetAltitudeLimit(rate, v.mainBody))
                                    return "!Too low for " + TimeWarp.fetch.warpRates[rate].ToString("0")
                                           + "x here (needs " + U.Dist(TimeWarp.fetch.GetAltitudeLimit(rate, v.mainBody)) + ")";
                                // Before switching to high warp the rate is reset to index 0 when
                                // it is not already there, and only then is the mode changed.
                                if (TimeWarp.WarpMode != TimeWarp.Modes.HIGH)
                                {
                                    if (TimeWarp.CurrentRateIndex != 0)
                                        TimeWarp.SetRate(0, true, false);
                                    TimeWarp.fetch.Mode = TimeWarp.Modes.HIGH;
                                }
                                TimeWarp.SetRate(rate, false, true);
                                return "Warp " + TimeWarp.fetch.warpRates[rate].ToString("0") + "x";
                            }
                            // Any other value leaves the inner switch here and ends at "!Unknown
                            // warp".
                            break;
                        case "ap":
                            if (ob.eccentricity >= 1)
                                return "!No apoapsis";
                            return RemoteWarp(now + ob.timeToAp, "apoapsis");
                        case "pe":
                            // On a closed orbit a negative time means periapsis has just passed,
                            // so one period is added: −100 s on a 2000 s orbit becomes 1900 s. An
                            // open orbit keeps the negative value, and RemoteWarp then reports it
                            // as too close.
                            return RemoteWarp(now + (ob.timeToPe < 0 && ob.eccentricity < 1 ? ob.timeToPe + ob.period : ob.timeToPe), "periapsis");
                        case "node":
                            if (v.patchedConicSolver == null || v.patchedConicSolver.maneuverNodes.Count == 0)
                                return "!No manoeuvre node";
                            // Only the first node is used; the warp ends half the burn time plus
                            // warpLead before it, so for a node at UT 5000, a 60 s burn and a 10 s
                            // lead the target is 4960.
                            ManeuverNode nd = v.patchedConicSolver.maneuverNodes[0];
                            return RemoteWarp(nd.UT - stats.BurnTime(nd.GetBurnVector(ob).magnitude) / 2 - cfg.warpLead, "the burn");
                        case "soi":
                            // Only an orbit that ends in an encounter or an escape has a next
                            // sphere; the target is 1 s past the patch end, inside the new one.
                            if (ob.patchEndTransition != Orbit.PatchTransitionType.ENCOUNTER
                                && ob.patchEndTransition != Orbit.PatchTransitionType.ESCAPE)
                                return "!No change of sphere of influence ahead";
                            return RemoteWarp(ob.EndUT + 1, "the next sphere of influence");
                    }
                    return "!Unknown warp";
                case "stage":
                    // Warp is stopped before staging, so the stage fires at normal time.
                    if (U.Warping())
                        U.StopWarp();
                    StageManager.ActivateNextStage();
                    return "Staged";
                case "abort":
                    v.ActionGroups.ToggleGroup(KSPActionGroup.Abort);
                    return "ABORT";
                case "ag":
                    KSPActionGroup ag;
                    switch (val)
                    {
                        case "sas": ag = KSPActionGroup.SAS; break;
                        case "rcs": ag = KSPActionGroup.RCS; break;
                        case "gear": ag = KSPActionGroup.Gear; break;
                        case "lights": ag = KSPActionGroup.Light; break;
                        case "brakes": ag = KSPActionGroup.Brakes; break;
                        default:
                            int group;
                            // Custom groups 1 to 10 map to customGroups indices 0 to 9; anything
                            // else is rejected.
                            if (int.TryParse(val, out group) && group >= 1 && group <= 10)
                                ag = customGroups[group - 1];
                            else
                                return "!Unknown group";
                            break;
                    }
                    v.ActionGroups.ToggleGroup(ag);
                    // The group state is read after the toggle, so the reply gives the new state,
                    // e.g. "gear" becomes "GEAR on".
                    return val.ToUpperInvariant() + (v.ActionGroups[ag] ? " on" : " off");
                case "throttle":
                    // The throttle is a fraction: 0.5 sets half throttle and replies "Throttle
                    // 50%".
                    double throttle;
                    if (!double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out throttle))
                        return "!Bad throttle";
                    FlightInputHandler.state.mainThrottle = (float)U.Clamp(throttle, 0, 1);
                    return "Throttle " + (FlightInputHandler.state.mainThrottle * 100).ToString("0") + "%";
                case "quicksave":
                    // Saving is refused during warp or when the ship cannot be controlled.
                    if (U.Warping() || !v.IsControllable)
                        return "!Can't save now (warping, or the ship can't be controlled)";
                    RestoreGimbals();
                    GamePersistence.SaveGame("quicksave", HighLogic.SaveFolder, SaveMode.OVERWRITE);
                    ScreenMessages.PostScreenMessage("Quicksaved (from phone)", 2f);
                    return "Quicksaved";
                case "set":
                    // A missing "k" matches no setting and gives the error; an omitted "v" turns
                    // the setting off.
                    string k;
                    a.TryGetValue("k", out k);
                    bool on = Flag(a, "v", false);
                    switch (k)
                    {
                        case "landReturn": cfg.landReturn = on; break;
                        case "aerobrake": cfg.aerobrake = on; break;
                        case "equatorial": cfg.arriveEquatorial = on; break;
                        case "alarms": cfg.alarms = on; break;
                        case "autoWarp": cfg.autoWarp = on; break;
                        case "apolloLanding": cfg.apolloLanding = on; break;
                        default: return "!Unknown setting";
                    }
                    return "Saved";
            }
            return "!Unknown command " + act;
        }

        /// <summary>
        /// Rejects targets less than 10 s ahead, including past ones; for example a target 5 s away
        /// gives "!apoapsis is too close to warp to".
        /// </summary>
        string RemoteWarp(double ut, string what)
        {
            if (ut - U.Now < 10)
                return "!" + what + " is too close to warp to";
            U.WarpTo(ut);
            return "Warping to " + what;
        }

        // Yes means "fire this stage now".
        bool ShouldStage()
        {
            // Stages count down as they fire, so cur is the last stage fired and 0 means nothing
            // is left to fire.
            int cur = StageManager.CurrentStage;
            int next = cur - 1; // the stage that would be decoupled by firing the one below
            if (cur <= 0)
                return false;
            // A stageLimit of 0 or less disables the limit; otherwise staging stops once the
            // current stage reaches it.
            if (cfg.stageLimit > 0 && cur <= cfg.stageLimit)
                return false;
            // A negative stagingLockedAt means no lock; otherwise nothing fires at or below that
            // stage.
            if (stagingLockedAt >= 0 && cur <= stagingLockedAt)
                return false;

            // Engines firing right now: ones whose stage hasn't been fired yet and that
            // are still attached (parts in earlier stages drop off when that stage fires).
            stageEngines.Clear();
            // The lists are fields reused on every call, so they are cleared first; the helpers
            // below read them and depend on this pass.
            stageDecouplers.Clear();
            for (int i = 0; i < vessel.parts.Count; i++)
            {
                Part p = vessel.parts[i];
                for (int j = 0; j < p.Modules.Count; j++)
                {
                    PartModule m = p.Modules[j];
                    ModuleEngines e = m as ModuleEngines;
                    if (e != null && !IsSepratron(p))
                        stageEngines.Add(e);
                    if (m is ModuleDecouplerBase || m is ModuleDockingNode)
                        stageDecouplers.Add(m);
                }
            }
            // An engine is active when its stage number is at or above the current one (its stage
            // has fired), when the next stage would not cut it away, and when the module is
            // enabled. For example, with cur 3, an engine in stage 5 is active, and one in stage 2
            // is not.
            stageActive.Clear();
            foreach (ModuleEngines e in stageEngines)
                if (e.part.inverseStage >= cur && !IsDecoupledInStage(e.part, next) && e.isEnabled)
                    stageActive.Add(e);

            // Propellants any active engine draws on - the same rule as the game's own readout.
            stageBurned.Clear();
            // Each propellant id is kept once; ActiveOrIdleBelow uses this set to decide which
            // tank contents still matter.
            foreach (ModuleEngines e in stageActive)
                foreach (Propellant p in e.propellants)
                    if (!stageBurned.Contains(p.id))
                        stageBurned.Add(p.id);

            // Burning is judged over every collected engine, not just the active ones.
            bool burning = AnyBurning();

            // Never fire the next stage off while parachutes are still attached:
            // that is how you end up without a chute.
            if (HasStayingChutes(next))
                return Why(false, "next stage has parachutes");

            // Dropping a lower stage that is still firing, or that still has propellant
            // for something firing, throws away working thrust (the classic mistake that
            // stages all the away-solids on the pad). Hold until it's safe.
            if (DecouplesActiveOrIdleEngineOrTank(next) && !ReleasesClamps(next))
                return Why(false, "next stage would drop a working engine or fuel");

            // With nothing burning, stage only if stats reports engines in later stages or if the
            // next stage drops spent hardware; otherwise firing would gain nothing.
            if (!burning)
                return Why(stats.enginesLater || DecouplesDeactivatedEngineOrTank(next), "no engine firing");

            // Ahead of booster pairs: once the pair you're flying on is out of fuel it
            // must drop even though its sibling still burns (sequenced ascent).
            if (DecouplesDeactivatedEngineOrTank(next))
                return Why(true, "dropping burnt-out engines / empty tanks");

            // During ascent: do not waste a stage on a near-empty booster early.
            // We watch for thrust falling away, unless the next stage does nothing
            // useful and a later one will do the same job.
            if (!ascentStaging)
                return false;

            // Releasing clamps waits until some engine is active and stats reports it spooled up,
            // so the ship does not sag on the pad at partial thrust.
            if (ReleasesClamps(next))
            {
                // Either condition missing holds the clamps; the reason is logged once.
                if (!stats.anyActiveEngine || !stats.spooledUp)
                    return Why(false, "waiting for full thrust before releasing clamps");
            }

            // All holds passed: the next stage fires.
            return Why(true, "next stage is safe");
        }

        /// <summary>
        /// Logs only when the reason differs from the last one, so a check repeated every frame
        /// writes one line per change; the verdict passes through unchanged.
        /// </summary>
        bool Why(bool stage, string why)
        {
            if (why != stagingWhy)
                Debug.Log("[KAP] staging " + (stage ? "YES" : "no") + " at stage "
                          + StageManager.CurrentStage + ": " + why);
            stagingWhy = why;
            return stage;
        }

        bool AnyBurning()
        {
            // An engine counts when it is ignited, operational, not flamed out and not shut down.
            foreach (ModuleEngines e in stageEngines)
                if (e.EngineIgnited && e.isOperational && !e.flameout && !e.engineShutdown)
                    return true;
            return false;
        }

        // Still has propellant to run (ignited is not required; it may be shut down).
        bool HasActiveEngines(int stage)
        {
            // Matches engines in exactly that stage; it reads the list ShouldStage last filled.
            foreach (ModuleEngines e in stageEngines)
                if (e.part.inverseStage == stage && HasFuel(e))
                    return true;
            return false;
        }

        static bool HasFuel(ModuleEngines e)
        {
            // Judges fuel only by the flameout and shutdown flags, not by tank contents.
            return !e.getFlameoutState && !e.engineShutdown;
        }

        // Separators for the CURRENT stage: decouplers that are still attached.
        bool DecouplesActiveOrIdleEngineOrTank(int stage)
        {
            // True when an unfired separator in that stage would take away anything
            // ActiveOrIdleBelow treats as still useful.
            foreach (PartModule m in stageDecouplers)
            {
                Part below;
                if (m.part.inverseStage == stage && UnfiredDecoupler(m, out below) && ActiveOrIdleBelow(below))
                    return true;
            }
            return false;
        }

        // The part that still matters: an engine still attached to the vessel and not
        // burnt out, whether it is firing yet or merely waiting. Separators,
        // not engines.
        bool ActiveOrIdleBelow(Part p)
        {
            // The search recurses through children, so everything under the departing part is
            // scanned; a null part ends that branch.
            if (p == null)
                return false;
            // A separatron part skips both tests, though its children are still searched.
            if (!IsSepratron(p))
            {
                ModuleEngines eng = p.FindModuleImplementing<ModuleEngines>();
                // An engine part that is active or idle, with fuel by HasFuel, counts as working.
                if (p.State == PartStates.ACTIVE || p.State == PartStates.IDLE)
                    if (eng != null && HasFuel(eng))
                        if (!eng.getFlameoutState || eng.allowRestart)
                            return true;
                // fuel only counts if an engine currently firing or armed will use it: drawing on it
                // directly, or through a crossfeed network with feed on, that a drawing tank is part of
                foreach (ModuleEngines e in stageActive)
                    foreach (Propellant pr in e.propellants)
                    {
                        // A tank counts only for resources that an active engine's propellant list
                        // names.
                        if (!p.Resources.Contains(pr.id)) continue;
                        PartResource res = p.Resources.Get(pr.id);
                        // Amounts at or below the part's request threshold count as empty.
                        if (res.amount <= p.resourceRequestRemainingThreshold) continue;
                        // Electric charge never keeps a stage attached.
                        if (res.info.id == PartResourceLibrary.ElectricityHashcode) continue;
                        if (!stageBurned.Contains(res.info.id)) continue;
                        // A propellant that cannot flow only feeds the engine on its own part; any
                        // other propellant counts when this part is in the engine's crossfeed set.
                        if (pr.GetFlowMode() == ResourceFlowMode.NO_FLOW)
                        {
                            if (e.part == p)
                                return true;
                        }
                        else if (e.part.crossfeedPartSet != null && e.part.crossfeedPartSet.ContainsPart(p))
                            return true;
                    }
            }
            // Any useful part anywhere below the separator is enough.
            for (int i = 0; i < p.children.Count; i++)
                if (ActiveOrIdleBelow(p.children[i]))
                    return true;
            return false;
        }

        // Current stage: separators whose engine/tank has nothing more to do.
        bool DecouplesDeactivatedEngineOrTank(int stage)
        {
            // Same scan as the active check, but looking for something spent under an unfired
            // separator.
            foreach (PartModule m in stageDecouplers)
            {
                Part below;
                if (m.part.inverseStage == stage && UnfiredDecoupler(m, out below) && DeactivatedBelow(below))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Static, so it reads only part state and not the lists ShouldStage fills.
        /// </summary>
        static bool DeactivatedBelow(Part p)
        {
            if (p == null)
                return false;
            // A deactivated non-separatron engine is finished.
            ModuleEngines eng = p.FindModuleImplementing<ModuleEngines>();
            // a deactivated engine (other than a separatron) has nothing more to do
            if (p.State == PartStates.DEACTIVATED && eng != null && !IsSepratron(p))
                return true;

            // Tank on the end of the stack that is now empty while another under it still
            // has fuel, i.e. "burnt out": treat it as ready to drop (it takes its engine).
            bool anyCapacity = false;
            // Capacity and contents are tracked separately, so a part with capacity but no fuel
            // reads as emptied, and a part with no capacity reads as not a tank.
            bool anyFuel = false;
            // Example: a tank with a maximum of 360 and an amount of 0 sets only anyCapacity, so
            // it counts as spent; a part holding only electric charge sets neither.
            for (int i = 0; i < p.Resources.Count; i++)
            {
                PartResource r = p.Resources[i];
                if (r.info.id == PartResourceLibrary.ElectricityHashcode)
                    continue;
                if (r.maxAmount > p.resourceRequestRemainingThreshold)
                    anyCapacity = true;
                if (r.amount > p.resourceRequestRemainingThreshold)
                    anyFuel = true;
            }
            if (anyCapacity && !anyFuel)
                return true;
            // an engine with no fuel left is done even if it's still attached and trying
            if (eng != null && !HasFuel(eng))
                return true;

            // One spent part anywhere under the separator makes the whole drop count as spent.
            for (int i = 0; i < p.children.Count; i++)
                if (DeactivatedBelow(p.children[i]))
                    return true;
            return false;
        }

        // Does the vessel release things from its launch clamps at this stage?
        bool ReleasesClamps(int stage)
        {
            // Any part in that stage with a launch clamp module counts.
            foreach (Part p in vessel.parts)
                if (p.inverseStage == stage && p.FindModuleImplementing<LaunchClamp>() != null)
                    return true;
            return false;
        }

        // True if this stage would fire parachutes on parts that stay attached to the vessel.
        bool HasStayingChutes(int stage)
        {
            // A chute whose own stage also cuts it loose leaves with the dropped parts, so it does
            // not block staging.
            foreach (Part p in vessel.parts)
                if (p.inverseStage == stage
                    && p.FindModuleImplementing<ModuleParachute>() != null
                    && !IsDecoupledInStage(p, stage))
                    return true;
            return false;
        }

        // A decoupler or a staged docking port that has not fired yet and fires with its stage.
        // `decoupled` is the part on its explosive (or reference) node; when that node is empty or
        // leads to the parent, the part itself is taken as the one that goes.
        static bool UnfiredDecoupler(PartModule m, out Part decoupled)
        {
            // A decoupler counts only if it has not fired and staging is enabled on both the
            // module and its part.
            ModuleDecouplerBase d = m as ModuleDecouplerBase;
            if (d != null && !d.isDecoupled && d.stagingEnabled && d.part.stagingOn)
            {
                decoupled = d.ExplosiveNode != null ? d.ExplosiveNode.attachedPart : null;
                // With no part on the node, or with the parent on it, the decoupler part itself is
                // the one that goes.
                if (decoupled == null || decoupled == d.part.parent)
                    decoupled = d.part;
                return true;
            }
            ModuleDockingNode n = m as ModuleDockingNode;
            // A docking port counts only when its staged flag and both staging switches are on;
            // the same fallback applies to its reference node.
            if (n != null && n.staged && n.stagingEnabled && n.part.stagingOn)
            {
                decoupled = n.referenceNode != null ? n.referenceNode.attachedPart : null;
                if (decoupled == null || decoupled == n.part.parent)
                    decoupled = n.part;
                return true;
            }
            decoupled = null;
            return false;
        }

        static bool UnfiredDecoupler(Part p, out Part decoupled)
        {
            // The first module that qualifies decides; a part with none gives false and null.
            for (int i = 0; i < p.Modules.Count; i++)
                if (UnfiredDecoupler(p.Modules[i], out decoupled))
                    return true;
            decoupled = null;
            return false;
        }

        // Is this part cut off from the vessel when `stage` is fired? i.e. there is an
        // unfired decoupler between it and the vessel's reference point.
        static bool IsDecoupledInStage(Part p, int stage)
        {
            // Walks up the parent chain toward the root; the guard ends the walk after 500 steps.
            for (int guard = 0; p != null && guard < 500; p = p.parent, guard++)
            {
                Part decoupled;
                // Read as (separator that departs with itself) or (launch clamp): either one, in
                // that stage, cuts everything under it loose.
                if (UnfiredDecoupler(p, out decoupled) && p == decoupled
                    || p.FindModuleImplementing<LaunchClamp>() != null)
                {
                    if (p.inverseStage == stage)
                        return true;
                }
                // Reaching the root with no cut found means the part stays.
                if (p.parent == null)
                    return false;
                // A parent separator whose departing part is this child also cuts it, when the
                // parent's stage matches.
                if (UnfiredDecoupler(p.parent, out decoupled) && p == decoupled && p.parent.inverseStage == stage)
                    return true;
            }
            return false;
        }

        // A separatron-style motor: locked throttle, fires even when cut loose, comes off in its
        // own stage and gives no control over the vessel.
        static bool IsSepratron(Part p)
        {
            // All four must hold: locked throttle, fires when disconnected, cut off by its own
            // stage, and no control source.
            ModuleEngines engine = p.FindModuleImplementing<ModuleEngines>();
            return engine != null && engine.throttleLocked && p.ActivatesEvenIfDisconnected
                   && IsDecoupledInStage(p, p.inverseStage) && p.isControlSource == Vessel.ControlLevel.NONE;
        }

        // Adds `p` and everything beneath it.
        static void Subtree(Part p, HashSet<Part> into)
        {
            // Add returns false for a part already collected, so shared or repeated parts are
            // visited once; null is ignored.
            if (p == null || !into.Add(p))
                return;
            foreach (Part c in p.children)
                Subtree(c, into);
        }

        // The parts that leave the vessel when this separator fires: whichever side of it
        // does not hold the reference part.
        static HashSet<Part> Leaving(Part d, Part refPart, Vessel v)
        {
            // An empty result means nothing leaves, which callers treat as no separation.
            HashSet<Part> result = new HashSet<Part>();
            Part decoupledChild = null;
            bool omni = false;
            // For a plain decoupler, a fired one leaves nothing; an omni one splits both ways;
            // otherwise the side on the explosive node leaves, or the parent side when the node is
            // empty.
            ModuleDecouple dec = d.FindModuleImplementing<ModuleDecouple>();
            if (dec != null)
            {
                if (dec.isDecoupled)
                    return result;
                omni = dec.isOmniDecoupler;
                decoupledChild = dec.ExplosiveNode != null ? dec.ExplosiveNode.attachedPart : null;
                if (!omni && decoupledChild == null)
                    decoupledChild = d.parent;
                if (!omni && decoupledChild == null)
                    return result;
            }
            else
            {
                // An anchored decoupler always releases toward its parent; a docking port is
                // handled as omni; any other part separates nothing.
                ModuleAnchoredDecoupler anch = d.FindModuleImplementing<ModuleAnchoredDecoupler>();
                if (anch != null)
                {
                    if (anch.isDecoupled)
                        return result;
                    decoupledChild = d.parent;
                }
                else if (d.FindModuleImplementing<ModuleDockingNode>() != null)
                    omni = true;
                else
                    return result;
            }
            // upper is the separator and everything under it; whichever side lacks the reference
            // part is the side that leaves.
            HashSet<Part> upper = new HashSet<Part>();
            Subtree(d, upper);
            bool refInUpper = upper.Contains(refPart);
            // For an omni split with the reference outside, only the parts under the separator
            // leave and the separator itself stays; with the reference inside, every part outside
            // that subtree leaves.
            if (omni || decoupledChild == null)
            {
                if (!refInUpper)
                {
                    upper.Remove(d);
                    return upper;
                }
                foreach (Part p in v.parts)
                    if (!upper.Contains(p))
                        result.Add(p);
                return result;
            }
            // When the child side goes, that child's subtree leaves unless it holds the reference
            // part, in which case the rest of the ship leaves instead.
            if (decoupledChild != d.parent)
            {
                HashSet<Part> below = new HashSet<Part>();
                Subtree(decoupledChild, below);
                if (!below.Contains(refPart))
                    return below;
                foreach (Part p in v.parts)
                    if (!below.Contains(p))
                        result.Add(p);
                return result;
            }
            // When the parent side goes, the separator's subtree leaves if the reference part is
            // not in it; otherwise everything above leaves.
            if (!refInUpper)
                return upper;
            foreach (Part p in v.parts)
                if (!upper.Contains(p))
                    result.Add(p);
            return result;
        }

        // An escape-system motor: lifts the command pod away from the rocket rather than
        // driving the rocket, on its own locked throttle and no connection to the stack.
        static bool IsEscapeMotor(Part p, ModuleEngines e)
        {
            // Shares IsSepratron's first two tests but skips the stage and control tests, so it
            // also matches motors that stay attached.
            return e.throttleLocked && p.ActivatesEvenIfDisconnected;
        }

        // True when firing `stage` would only cast off parts - an escape tower, a spent adapter,
        // a shroud - with no parachutes, no working engines, no crew and no fuel among them.
        bool JettisonOnly(int stage)
        {
            // The control reference part, or the root when there is none, marks the side of the
            // ship that stays.
            Part refPart = vessel.GetReferenceTransformPart() ?? vessel.rootPart;
            List<Part> fired = new List<Part>();
            foreach (Part p in vessel.parts)
                if (p.inverseStage == stage)
                    fired.Add(p);
            // A stage with no parts casts nothing off, so it is not treated as jettison-only.
            if (fired.Count == 0)
                return false;
            // The union of everything that any separator in the stage would release.
            HashSet<Part> jettisoned = new HashSet<Part>();
            foreach (Part d in fired)
            {
                // A docking port counts as a separator only where Stack.IsJoint says so.
                bool sep = d.FindModuleImplementing<ModuleDecouplerBase>() != null
                           || (d.FindModuleImplementing<ModuleDockingNode>() != null && Stack.IsJoint(d));
                if (sep)
                    foreach (Part p in Leaving(d, refPart, vessel))
                        jettisoned.Add(p);
            }
            // Any chute in the stage blocks; an engine blocks unless its throttle is locked and it
            // either fires disconnected or leaves with the jettisoned parts.
            foreach (Part d in fired)
            {
                if (d.FindModuleImplementing<ModuleParachute>() != null)
                    return false;
                foreach (ModuleEngines e in d.FindModulesImplementing<ModuleEngines>())
                    if (!e.throttleLocked || (!d.ActivatesEvenIfDisconnected && !jettisoned.Contains(d)))
                        return false;
            }
            // Anything leaving must not be the reference part, carry crew, have a free-throttle
            // engine, or hold more than 1 unit of liquid fuel, oxidizer or monopropellant.
            foreach (Part p in jettisoned)
            {
                if (p == refPart || p.protoModuleCrew.Count > 0)
                    return false;
                foreach (ModuleEngines e in p.FindModulesImplementing<ModuleEngines>())
                    if (!e.throttleLocked)
                        return false;
                foreach (PartResource r in p.Resources)
                    if ((r.resourceName == "LiquidFuel" || r.resourceName == "Oxidizer" || r.resourceName == "MonoPropellant") && r.amount > 1)
                        return false;
            }
            return true;
        }

        // Early jettison is allowed only with the setting on during ascent staging, at least 3 s after
        // the last stage, once two stages are gone or the vessel is above half the atmosphere, and then
        // while an engine is running or the vessel is that high.
        bool JettisonTime()
        {
            // A negative launchStage means no launch stage is recorded, so nothing is jettisoned
            // early.
            if (!cfg.jettisonEarly || !ascentStaging || launchStage < 0)
                return false;
            int cur = StageManager.CurrentStage;
            // The 3 s gap is measured from lastStageTime, which both staging paths reset.
            if (cur <= 0 || U.Now - lastStageTime < 3)
                return false;
            if (stagingLockedAt >= 0 && cur <= stagingLockedAt)
                return false;
            CelestialBody body = vessel.mainBody;
            // For example, with a launchStage of 6, stage 4 counts as late; at stage 5 the ship
            // must be above half the atmosphere depth.
            bool late = cur <= launchStage - 2;
            // A body without an atmosphere never counts as high here, so there only the late rule
            // applies.
            bool high = body.atmosphere && vessel.altitude > body.atmosphereDepth * 0.5;
            if (!late && !high)
                return false;
            // A late stage in the air also needs an engine running; above half the atmosphere no
            // engine is needed.
            return stats.anyActiveEngine || high;
        }

        // The next stage only casts off parts - fairings, a tower adapter - so it can be fired early.
        bool JettisonReady()
        {
            if (!JettisonTime())
                return false;
            // Judges the whole next stage; JettisonParts instead cuts only the spent part of it.
            int toFire = StageManager.CurrentStage - 1;
            if (!JettisonOnly(toFire))
                return false;
            Debug.Log("[KAP] staging: jettisoning stage " + toFire + " (escape tower / fairings)");
            return true;
        }

        // Casts off the spent hardware of the upcoming stage (an escape tower) by cutting only its
        // joint and lighting its motors, so the rest of the stage stays on the ship for its own slot.
        void JettisonParts()
        {
            // Shares the timing gate with JettisonReady, so both obey the same altitude, stage and
            // 3 s rules.
            if (!JettisonTime())
                return;
            int toFire = StageManager.CurrentStage - 1;
            Part refPart = vessel.GetReferenceTransformPart() ?? vessel.rootPart;
            // Iterates a copy, so the loop is not disturbed if cutting a joint changes
            // vessel.parts.
            foreach (Part p in new List<Part>(vessel.parts))
            {
                // Only separators of the next stage are considered, and each is handled at most
                // once through jettisonDone.
                if (p.inverseStage != toFire || jettisonDone.Contains(p))
                    continue;
                // jettisoning happens at a joint: a decoupler, or a docking port that is a joint.
                bool separator = p.FindModuleImplementing<ModuleDecouplerBase>() != null
                                 || (p.FindModuleImplementing<ModuleDockingNode>() != null && Stack.IsJoint(p));
                if (!separator)
                    continue;
                // An empty set means this separator would release nothing, so it is skipped.
                HashSet<Part> leaving = Leaving(p, refPart, vessel);
                if (leaving.Count == 0)
                    continue;
                // only cast off what is plainly spent: no crew, no reference part, only locked-throttle
                // engines (at least one) and no fuel worth keeping.
                bool sawEngine = false;
                // spent starts true, and any crewed part, reference part, free-throttle engine or
                // fuel above 1 unit clears it.
                bool spent = true;
                foreach (Part c in leaving)
                {
                    if (c == refPart || c.protoModuleCrew.Count > 0)
                    {
                        spent = false;
                        break;
                    }
                    foreach (ModuleEngines e in c.FindModulesImplementing<ModuleEngines>())
                    {
                        if (!e.throttleLocked)
                        {
                            spent = false;
                            break;
                        }
                        sawEngine = true;
                    }
                    foreach (PartResource r in c.Resources)
                    {
                        if ((r.resourceName == "LiquidFuel" || r.resourceName == "Oxidizer" || r.resourceName == "MonoPropellant") && r.amount > 1d)
                        {
                            spent = false;
                            break;
                        }
                    }
                    if (!spent)
                        break;
                }
                // At least one engine is required, so a bare shroud with no motor is never cut
                // here.
                if (!spent || !sawEngine)
                    continue;
                // Marked before cutting, so a later call does not try the same separator again.
                jettisonDone.Add(p);
                // Unlit motors on the departing side are lit before the joint is cut.
                foreach (Part c in leaving)
                    foreach (ModuleEngines e in c.FindModulesImplementing<ModuleEngines>())
                        if (!e.EngineIgnited)
                            e.Activate();
                Stack.CutJoint(p);
                // Resetting lastStageTime makes the 3 s gap apply before any further jettison.
                lastStageTime = U.Now;
                Debug.Log("[KAP] staging: escape tower released at " + p.partInfo.title + " (rest of stage " + toFire + " kept)");
                mission.Event("Escape tower jettisoned");
                return;
            }
        }

        // Number of later stages that will still light an engine, not counting escape motors
        // or engines beyond a docking port.
        public int LaterEngineStages()
        {
            // Engines reached only through a docking port on the way to this part are not counted.
            Part refPart = vessel.GetReferenceTransformPart() ?? vessel.rootPart;
            int current = StageManager.CurrentStage;
            HashSet<int> stages = new HashSet<int>();
            // Skips lit engines, engines whose stage has already fired and escape motors; what
            // remains are engines waiting in later stages.
            foreach (ModuleEngines e in vessel.FindPartModulesImplementing<ModuleEngines>())
            {
                Part p = e.part;
                if (e.EngineIgnited || p.inverseStage >= current || IsEscapeMotor(p, e))
                    continue;
                bool docked = false;
                // Any docking node on the tree path other than the reference part marks the engine
                // as belonging to a docked craft.
                foreach (Part n in Stack.TreePath(p, refPart))
                    if (n != refPart && n.FindModuleImplementing<ModuleDockingNode>() != null)
                    {
                        docked = true;
                        break;
                    }
                if (!docked)
                    stages.Add(p.inverseStage);
            }
            // Distinct stage numbers are counted, so engines in stages 2, 2 and 1 give 2.
            return stages.Count;
        }

        // With early staging set and auto staging on, drops the burning stage early when at least
        // two engine stages remain. dropEngines holds the engines being dropped; DropTick does the staging.
        public bool StageEarly()
        {
            // A non-null dropEngines means a drop is already under way, so no second one starts.
            if (!cfg.stageEarly || !autoStage || dropEngines != null)
                return false;
            // Only lit, not flamed-out engines other than escape motors are dropped.
            List<ModuleEngines> live = new List<ModuleEngines>();
            foreach (ModuleEngines e in vessel.FindPartModulesImplementing<ModuleEngines>())
                if (e.EngineIgnited && !e.flameout && !IsEscapeMotor(e.part, e))
                    live.Add(e);
            if (live.Count == 0)
                return false;
            // Needs at least two later engine stages; with fewer it keeps the stage.
            int later = LaterEngineStages();
            if (later < 2)
                return false;
            // dropTries restarts at zero, so DropTick gets its full four firings.
            dropEngines = live;
            dropTries = 0;
            Debug.Log("[KAP] staging: apoapsis reached with fuel left; dropping this stage early (" + later + " engine stages left)");
            mission.Event("Apoapsis reached with fuel to spare: dropping the stage early");
            return true;
        }

        // Fires one stage per call, at most four, while the engines being dropped are still on the vessel.
        void DropTick()
        {
            // Nothing to do unless StageEarly has armed a drop.
            if (dropEngines == null)
                return;
            // The drop is over once none of its engines is still on this vessel.
            bool live = false;
            foreach (ModuleEngines e in dropEngines)
                if (e != null && e.part != null && e.part.vessel == vessel)
                {
                    live = true;
                    break;
                }
            // Gives up after four firings or while the vessel is on rails, clearing the drop.
            if (!live || dropTries >= 4 || U.OnRails())
            {
                dropEngines = null;
                return;
            }
            // Waits 0.8 s after the last staging before firing again.
            if (U.Now - lastStageTime < 0.8)
                return;
            // Stops instead of firing a stage that does not exist or one that would fire
            // parachutes still attached to the ship.
            int stage = StageManager.CurrentStage - 1;
            if (stage < 0 || HasStayingChutes(stage))
            {
                dropEngines = null;
                return;
            }
            // Engines still lit are shut down before their stage is fired.
            foreach (ModuleEngines e in dropEngines)
                if (e.EngineIgnited)
                    e.Shutdown();
            Debug.Log("[KAP] staging: firing stage " + stage + " (early drop)");
            // lastStageTime and dropTries advance with each firing, which paces the next call and
            // counts toward the limit of four.
            StageManager.ActivateNextStage();
            lastStageTime = U.Now;
            dropTries++;
            StartPush();
        }
    }
}
