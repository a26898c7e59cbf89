/*
 * Runs the autopilot in the flight scene for whichever vessel is active. It owns one instance of
 * each flight mode and lets the single active one tick each physics step. A mode only asks for
 * things through Steer, Throttle and Translate. FixedUpdate clears those requests, ticks the mode,
 * then applies the requests along with auto staging and RCS. Core also manages physics and
 * on-rails time warp for coasts and burns, and warns when power runs low or will not last the
 * night. It keeps a stored copy of a running mission, keyed by vessel persistentId, so a reload or
 * vessel switch can resume it.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalAutoPilot
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public partial class Core : MonoBehaviour
    {
        /// <summary>
        /// The vessel being flown. Bind sets it, Unbind nulls it, and Update rebinds whenever the
        /// game's active vessel differs from it.
        /// </summary>
        public Vessel vessel;
        public VesselStats stats = new VesselStats();
        public Attitude att = new Attitude();
        public Settings cfg = new Settings();

        public Hold hold;
        public NodeExec exec;
        public Ascent ascent;
        public Lander lander;
        public Mission mission;
        public Docker docker;
        public Tde tde;
        public Rendezvous rdv;
        public LunarModule lm;
        public LaunchRdv lrdv;
        public Part trackPart;
        /// <summary>
        /// Set by SwitchVesselKeepRunning and used up by the next Update, so that one switch binds
        /// the new vessel without stopping the program.
        /// </summary>
        bool keepOnSwitch;

        /// <summary>
        /// Translation request for this physics tick. Cleared at the start of every FixedUpdate, so
        /// a mode must call Translate on each tick it wants RCS.
        /// </summary>
        bool translateThisTick;
        Vector3d translateErr;

        public Module active;
        /// <summary>
        /// Steering and throttle requests. They are reset in FixedUpdate before the active mode
        /// ticks and are read afterwards in the same FixedUpdate.
        /// </summary>
        bool steerThisTick;
        bool throttleThisTick;
        Vector3d steerDir;
        double steerSlew;
        Vector3d? steerTop;
        double throttleCmd;
        /// <summary>
        /// Reset to -1 whenever Run starts the ascent mode.
        /// </summary>
        public int stagingLockedAt = -1;

        public bool wantThrust;
        public bool wantEngine;
        public bool iSteer;
        public bool iThrottle;
        public bool usingSas;
        bool sasSteering;
        bool rcsTouched;
        bool rcsWasOn;
        bool haveCmd;
        Quaternion sasRot;
        Vector3d cmdDir;
        /// <summary>
        /// Times on the U.Now clock until which player input wins. Update pushes them forward on
        /// stick or key input.
        /// </summary>
        double steerOverrideUntil;
        double throttleOverrideUntil;
        double lastStageTime;
        /// <summary>
        /// True once any tick has steered or throttled. ReleaseControls only zeroes the throttle
        /// and hands back to SAS when this is set.
        /// </summary>
        bool hadControl;
        public double trimPitch;
        public double trimHeading;
        /// <summary>
        /// Set in Start. Cleared in OnDestroy only if it still points at this instance, so an older
        /// instance cannot null a newer one.
        /// </summary>
        public static Core Instance;

        public Power.Info power;
        float lastPowerCheck;
        float lastNightCheck;
        bool lowPowerWarned;
        uint storePid;
        float lastStoreSync;
        string nightWarnedFor = "";
        /// <summary>
        /// Time.time at which to try resuming a stored mission. -1 means nothing is pending.
        /// </summary>
        float resumeAt = -1f;

        double burnWarpChanged;
        /// <summary>
        /// burnWarpSet is the warp index BurnWarp last chose, or -1 while it is not managing warp.
        /// burnWarpOverridden stays true until EndBurnWarp once the player changes the rate during
        /// a burn.
        /// </summary>
        int burnWarpSet = -1;
        bool burnWarpOverridden;

        /// <summary>
        /// Null until first asked; then it caches whether an assembly with that name prefix is
        /// loaded, for the rest of the process.
        /// </summary>
        static bool? btw;
        double coastWarpChanged;
        /// <summary>
        /// Same scheme as burn warp: -1 means coast warp is not managed. The rails timestamps start
        /// far in the past so the first on-rails try in IdleWarp is not held back.
        /// </summary>
        int coastWarpSet = -1;
        double railsTriedAt = -100;
        double railsRefusedUntil = -100;

        int rcsSettled;
        public bool ascentStaging;
        public bool landSpot;
        public double landLat;
        public double landLon;
        public CelestialBody landBody;
        public string landName = "";
        double rcsPushUntil;
        Vector3d rcsPushDir;

        readonly Dictionary<ModuleGimbal, float> gimbalLimiterWas = new Dictionary<ModuleGimbal, float>();
        readonly Dictionary<ModuleGimbal, bool> gimbalLockWas = new Dictionary<ModuleGimbal, bool>();
        double gimbalLimit = 100;
        public string gimbalState = "";

        // ---------------- window ----------------

        const float W = 520f;
        const float SIDE = 104f;
        const float BODY_MAX = 480f;
        const float BODY_MIN = 150f;
        Rect winRect = new Rect(300, 100, W, 200);
        float bodyH = BODY_MAX;
        Vector2 sideScroll;
        int tab;
        ApplicationLauncherButton appButton;
        Texture2D icon;
        const string LockId = "KerbalAutoPilot_lock";
        bool locked;
        bool hovering;
        Theme th;
        readonly Theme thFade = new Theme();
        readonly Theme thSolid = new Theme();
        Rect stableRect;
        float hoverLeftAt;
        bool shrinkNext = true;
        bool lastBusy;
        double apKm = 100;
        double peKm = 100;
        double xferPeKm = 30;
        double misAltKm = 80;
        CelestialBody pickBody;
        Mission.Goal pickGoal;
        Vector2 bodyScroll;
        Vector2 logScroll;
        Vector2 xferBodyScroll;
        readonly Vector2[] tabScroll = new Vector2[tabs.Length];
        string planMsg = "";
        bool foldLimits;
        bool foldRoll;
        bool foldBurn;
        bool foldCtl;
        bool foldTurn = true;
        bool foldReadout = true;
        bool waitingKey;
        float savedAt = -10f;
        readonly Dictionary<string, string> buf = new Dictionary<string, string>();
        GUIStyle bodyRow;
        Theme bodyRowTheme;
        int bodyRowGen = -1;
        bool statusBusy;
        bool logFollow = true;
        float logViewH = 230f;
        float logContentH;
        string powerText = "";
        string phoneAddr = "";
        float phoneAddrAt;
        bool dvOpen;
        string dvCacheKey = "";
        double dvCacheAt;
        List<Budget.Leg> dvLegs;
        List<Budget.StageRow> dvRows = new List<Budget.StageRow>();
        double dvHave;
        List<Budget.StageRow> stageRows = new List<Budget.StageRow>();
        double stageRowsAt;
        Texture2D graphTex;
        float graphNext;
        Vector2 dockScroll;
        string caText = "";
        float caCacheAt;
        double warpH;
        double warpM = 10;
        double revertAskedAt = -10;
        string warpMsg = "";
        string reportMsg = "";
        string cheatMsg = "";
        double cheatFunds = 100000;
        double cheatSci = 100;
        double cheatRep = 10;
        string lrText = "";
        double lrCacheAt;
        string winInfo = "";
        float winInfoAt;
        double spotLatIn;
        double spotLonIn;
        double spotSlope;
        double spotSun;
        float spotInfoAt;
        double tpAltKm = 100;
        double tpInc;
        CelestialBody tpBody;
        double tpDist = 100;
        Vector2 tpScroll;
        GUIStyle markerStyle;
        GUIStyle markerDot;
        Settings globalFlight;
        public string profileKey = "";
        int remoteLogRev = -1;
        double remoteLogId = -1;

        // ---------------- staging ----------------

        readonly List<ModuleEngines> stageEngines = new List<ModuleEngines>();
        readonly List<ModuleEngines> stageActive = new List<ModuleEngines>();
        readonly List<int> stageBurned = new List<int>();
        readonly List<PartModule> stageDecouplers = new List<PartModule>();
        public string stagingWhy = "";
        public int launchStage = -1;
        readonly HashSet<Part> jettisonDone = new HashSet<Part>();
        List<ModuleEngines> dropEngines;
        int dropTries;

        /// <summary>
        /// These proxy straight to cfg, so toggling them changes the saved settings.
        /// </summary>
        public bool autoStage { get { return cfg.autoStage; } set { cfg.autoStage = value; } }
        public bool autoWarp { get { return cfg.autoWarp; } set { cfg.autoWarp = value; } }
        public bool PilotSteering { get { return U.Now < steerOverrideUntil; } }
        public bool PilotThrottling { get { return U.Now < throttleOverrideUntil; } }

        // ---------------- output, used by modes ----------------

        public void Steer(Vector3d dir, double slew = 0, Vector3d? top = null) { steerThisTick = true; steerDir = dir.normalized; steerSlew = slew; steerTop = top; }
        /// <summary>
        /// Clamped to the configured ceiling. With maxThrottle 80, a request of 1.5 becomes 0.8 and
        /// -0.2 becomes 0.
        /// </summary>
        public void Throttle(double t) { throttleThisTick = true; throttleCmd = U.Clamp(t, 0, cfg.maxThrottle / 100.0); }
        public string lastError = "";

        public string ActiveName
        {
            get
            {
                // Mission is checked first, so a mission shows as MISSION whatever sub-step it is
                // running.
                if (!Busy) return "IDLE";
                if (active == mission) return "MISSION";
                if (active == ascent) return "LAUNCH";
                if (active == exec) return "BURN";
                if (active == lander) return "LANDING";
                if (active == hold) return "HOLD";
                if (active == docker) return "DOCKING";
                if (active == tde) return "TD&E";
                if (active == rdv) return "RENDEZVOUS";
                if (active == lm) return "LUNAR MODULE";
                if (active == lrdv) return "LAUNCH TO RENDEZVOUS";
                return "AUTO";
            }
        }

        // ---------------- life cycle ----------------

        void Start()
        {
            // Every mode is built with a reference back to this Core before settings load. Bind
            // then attaches to the active vessel and schedules a resume.
            hold = new Hold(this); exec = new NodeExec(this); ascent = new Ascent(this);
            lander = new Lander(this); mission = new Mission(this); docker = new Docker(this); tde = new Tde(this);
            rdv = new Rendezvous(this); lm = new LunarModule(this); lrdv = new LaunchRdv(this);
            cfg.Load();
            Instance = this;
            DebugLog.Hook();
            GuiStart();
            Bind(FlightGlobals.ActiveVessel);
        }

        void OnDestroy()
        {
            // Must run before Unbind: SyncMissionStore returns at once when vessel is null.
            SyncMissionStore();
            if (Instance == this) Instance = null;
            // Needs the vessel still bound to hand throttle, SAS and RCS back.
            ReleaseControls();
            Unbind();
            cfg.winX = winRect.x; cfg.winY = winRect.y; cfg.tab = tab;
            SaveSettings();
            GuiDestroy();
            DebugLog.Unhook();
        }

        // ---------------- power ----------------

        void PowerTick()
        {
            // Measures at most every 3 seconds of Time.time, and never while on rails.
            if (Time.time - lastPowerCheck < 3 || U.OnRails()) return;
            lastPowerCheck = Time.time;
            power = Power.Measure(vessel);
            // Power readings are kept for display, but warnings are only sent while a mission
            // runs.
            if (!power.hasData || !mission.running) return;
            // The floor on capacity avoids dividing by zero on a vessel with no storage.
            double soc = power.stored / Math.Max(power.capacity, 1e-6);
            // Hysteresis: warn once when charge drops below 10%, and re-arm only above 30%.
            // Dropping to 9% warns; recovering to 20% and dropping again stays silent; 31%
            // re-arms.
            if (soc < 0.10 && !lowPowerWarned)
            {
                lowPowerWarned = true;
                mission.Event("Power low: " + power.stored.ToString("0") + " EC left. Steering stops working when it runs out", true);
            }
            else if (soc > 0.30)
                lowPowerWarned = false;
            if (Time.time - lastNightCheck > 30)
            {
                lastNightCheck = Time.time;
                // The key is body plus ground or orbit, for example a body name followed by "
                // orbit". The night warning fires once per place and only for nights longer than
                // 60 seconds.
                string loc = vessel.mainBody.bodyName + (vessel.LandedOrSplashed ? " ground" : " orbit");
                if (!power.OkForNight && loc != nightWarnedFor && power.nightSec > 60)
                {
                    nightWarnedFor = loc;
                    mission.Event("Power: the night " + (vessel.LandedOrSplashed ? "on " : "round ") + vessel.mainBody.bodyName + " lasts " + U.Time(power.nightSec)
                        + " but the batteries only last about " + U.Time(power.LastsDark) + " without sun. Add batteries or panels, or switch off what you don't need", true);
                }
            }
        }

        // Keeps a stored copy of the running mission so a reload can carry on with it.
        public void SyncMissionStore()
        {
            if (!mission.running || vessel == null) return;
            // If the mission's vessel id changed, for example after staging, the old record is
            // deleted so only one record follows the mission.
            if (storePid != 0 && storePid != vessel.persistentId) MissionStore.Remove(storePid);
            storePid = vessel.persistentId;
            MissionStore.Put(storePid, mission.Save());
        }

        void EndMissionRecord()
        {
            // Prefer the id the record was written under. Fall back to the current vessel's id
            // only while a mission is running.
            if (storePid != 0) MissionStore.Remove(storePid);
            else if (vessel != null && mission.running) MissionStore.Remove(vessel.persistentId);
            mission.ClearAlarm();
            storePid = 0;
        }

        // Reload or revert to launch in the same flight scene: pick up where the save recorded it. Called after the resume pad has lapsed.
        void TryResume()
        {
            // Never interrupts a running program; does nothing if no record exists for this
            // vessel.
            if (vessel == null || Busy) return;
            if (!MissionStore.TryGet(vessel.persistentId, out var node)) return;
            // Busy was false, so any module still set here has stopped; Stop clears its leftovers.
            if (active != null) active.Stop();
            // active and storePid are set before Resume. If Resume throws, StopAll's
            // EndMissionRecord deletes that record, so a bad record is not retried on every
            // reload.
            active = mission;
            storePid = vessel.persistentId;
            try { mission.Resume(node); }
            catch (Exception e) { Debug.LogException(e); mission.Crash("Couldn't carry on the mission: " + e.Message); StopAll(); return; }
            ScreenMessages.PostScreenMessage("AutoPilot: carrying on the mission" + (mission.dest != null ? " to " + mission.dest.bodyName : ""), 5);
        }

        void Bind(Vessel v, bool keep = false)
        {
            // Leaving a ship with a running mission, unless keep is set: the mission is stored
            // under the old ship's id before everything below stops it.
            if (!keep && mission.running && vessel != null && v != vessel)
            {
                // Park the mission rather than running it on another vessel; the stored copy
                // brings it back when focus returns to the mission's ship.
                mission.Note("Paused: you switched to " + (v != null ? v.vesselName : "another ship") + ". It carries on when you come back to " + vessel.vesselName);
                SyncMissionStore();
                storePid = 0; // the stored pid is the pilot's ship; don't let a later Stop delete it
            }
            Unbind();
            vessel = v;
            // The fly-by-wire hook joins the new vessel's control input, and the settings profile
            // is swapped for that vessel.
            if (vessel != null) { vessel.OnFlyByWire += OnFlyByWire; SwapProfile(vessel); }
            att.Reset();
            att.ResetDamping();
            haveCmd = false;
            sasSteering = false;
            // Staging or a kept switch returns before anything stops and before a resume is
            // scheduled.
            if (keep) return;                  // staging: the new vessel carries the same program
            if (active != null) { active.Stop(); active = null; }
            if (mission.running) mission.Stop();
            trackPart = null;
            // Update also waits for FlightGlobals.ready and an unpacked vessel before calling
            // TryResume.
            resumeAt = Time.time + 2; // after the flight scene has settled
        }

        public static bool BetterTimeWarp
        {
            get
            {
                if (btw == null)
                {
                    btw = false;
                    foreach (var a in AssemblyLoader.loadedAssemblies)
                        if (a.name.StartsWith("BetterTimeWarp")) { btw = true; break; }
                }
                return btw.Value;
            }
        }

        // Physics warp for a coast: the fastest rung the time left allows.
        public void CoastWarp(double toGo)
        {
            // Turning auto warp off also releases any warp this code set.
            if (!cfg.autoWarp || vessel == null) { EndCoastWarp(); return; }
            if (coastWarpSet >= 0 && TimeWarp.CurrentRateIndex != coastWarpSet)
            {
                // The player changed the warp rate: leave it to them.
                coastWarpSet = -1;
                return;
            }
            // Warp the player set before the coast started is left alone.
            if (coastWarpSet < 0 && TimeWarp.CurrentRateIndex != 0) return;
            var rates = TimeWarp.fetch.physicsWarpRates;
            int want = 0;
            // Picks the highest index whose rate is above 1, within coastWarpMax, and still leaves
            // at least 8 seconds at that rate. With rates 1,2,3,4 and max 4: 200 s to go gives
            // index 3 (200/4 = 50); 20 s gives index 1, since 20/3 is about 6.7.
            for (int i = 1; i < rates.Length; i++)
                if (rates[i] > 1f && rates[i] <= cfg.coastWarpMax && toGo / rates[i] >= 8) want = i;
            // A large pointing error caps warp at the first rung so steering can catch up.
            if (att.errorDeg > 15) want = Math.Min(want, 1);
            int wasSet = coastWarpSet < 0 ? 0 : coastWarpSet;
            if (want == wasSet) return;
            // Slowing down happens at once. Speeding up waits 2 s of U.Now divided by the current
            // rate, which is 0.5 s at 4x.
            if (want < wasSet || U.Now - coastWarpChanged > 2.0 / Math.Max(1f, TimeWarp.CurrentRate))
            {
                // Physics warp needs LOW mode, and the mode is only switched at rate 0.
                if (want > 0 && TimeWarp.WarpMode != TimeWarp.Modes.LOW)
                {
                    if (TimeWarp.CurrentRateIndex != 0) TimeWarp.SetRate(0, true, false);
                    TimeWarp.fetch.Mode = TimeWarp.Modes.LOW;
                }
                // The change is instant only when slowing down. No screen message is posted.
                TimeWarp.SetRate(want, want < wasSet, false);
                coastWarpSet = want;
                coastWarpChanged = U.Now;
            }
        }

        public void EndCoastWarp()
        {
            // Drops the rate only if it is still the one this code set; then puts warp back in
            // HIGH mode for the player.
            if (coastWarpSet > 0 && TimeWarp.CurrentRateIndex == coastWarpSet) TimeWarp.SetRate(0, true, false);
            if (coastWarpSet >= 0 && TimeWarp.CurrentRateIndex == 0 && TimeWarp.WarpMode != TimeWarp.Modes.HIGH)
                TimeWarp.fetch.Mode = TimeWarp.Modes.HIGH;
            coastWarpSet = -1;
        }

        // Waits until untilUT: on-rails warp where it is allowed, otherwise physics warp.
        public void IdleWarp(double untilUT, bool railsOk = true)
        {
            if (!cfg.autoWarp || vessel == null) { EndCoastWarp(); return; }
            double toGo = untilUT - U.Now;
            // Under 3 seconds is not worth warping.
            if (toGo < 3) { EndCoastWarp(); return; }
            var body = vessel.mainBody;
            // Inside an atmosphere on-rails warp is skipped and physics warp is used instead.
            bool thick = body.atmosphere && vessel.altitude < body.atmosphereDepth;
            if (!thick && railsOk && U.Now > railsRefusedUntil && toGo > 20)
            {
                if (U.OnRails()) return;
                // A try was made 3 to 6 seconds ago and nothing is warping, so the game refused.
                // On-rails warp is blocked for 60 seconds and physics warp is used below.
                if (U.Now - railsTriedAt > 3 && U.Now - railsTriedAt < 6 && !U.Warping())
                {
                    railsRefusedUntil = U.Now + 60;
                    UnityEngine.Debug.Log("[KAP] warp: on-rails warp refused here, using physics warp");
                }
                else if (U.Now - railsTriedAt >= 6 && (!U.Warping() || coastWarpSet > 0))
                {
                    EndCoastWarp();
                    U.WarpTo(untilUT);
                    railsTriedAt = U.Now;
                    return;
                }
                // Within 3 seconds of a try, wait for the warp to start rather than adding physics
                // warp.
                if (U.Now - railsTriedAt < 3) return;
            }
            CoastWarp(toGo);
        }

        // Physics warp during a burn while the steering is settled; off in atmosphere and once the player changes the rate.
        public void BurnWarp(double burnLeft, bool steady)
        {
            // Once the player overrides, burn warp stays off until EndBurnWarp.
            if (!cfg.burnWarp || burnWarpOverridden || vessel == null) return;
            if (burnWarpSet >= 0 && TimeWarp.CurrentRateIndex != burnWarpSet) { burnWarpOverridden = true; return; }
            if (burnWarpSet < 0 && TimeWarp.CurrentRateIndex != 0) return;
            var body = vessel.mainBody;
            if (body.atmosphere && vessel.altitude < body.atmosphereDepth) { EndBurnWarp(); return; }
            var rates = TimeWarp.fetch.physicsWarpRates;
            int want = 0;
            // Only a steady burn may warp. With rates 1,2,3,4 and max 4, 40 s of burn left gives
            // index 3 (40/4 = 10 ≥ 8).
            if (steady)
                for (int i = 1; i < rates.Length; i++)
                    if (rates[i] > 1f && rates[i] <= cfg.burnWarpMax && burnLeft / rates[i] >= 8) want = i;
            int wasSet = burnWarpSet < 0 ? 0 : burnWarpSet;
            // Stricter than coast warp: more than 2 degrees of error or damping below 0.8 on
            // either axis forces rate 0.
            bool unsettled = att.errorDeg > 2 || att.Damp.x < 0.8 || att.Damp.z < 0.8;
            if (unsettled) want = 0;
            // Speeding up waits 3 s of U.Now divided by the current rate; slowing is immediate.
            if (want != wasSet && (want < wasSet || U.Now - burnWarpChanged > 3.0 / Math.Max(1f, TimeWarp.CurrentRate)))
            {
                if (want > 0 && TimeWarp.WarpMode != TimeWarp.Modes.LOW)
                {
                    if (TimeWarp.CurrentRateIndex != 0) TimeWarp.SetRate(0, true, false);
                    TimeWarp.fetch.Mode = TimeWarp.Modes.LOW;
                }
                TimeWarp.SetRate(want, want < wasSet, false);
                burnWarpSet = want;
                burnWarpChanged = U.Now;
                if (want > 0) UnityEngine.Debug.Log("[KAP] burn warp " + rates[want] + "x (" + burnLeft.ToString("0") + " s of burn left)");
            }
        }

        public void EndBurnWarp()
        {
            // A rate the player chose is left alone; only our own rate is reset.
            if (burnWarpSet > 0 && !burnWarpOverridden && TimeWarp.CurrentRateIndex == burnWarpSet) TimeWarp.SetRate(0, true, false);
            if (burnWarpSet >= 0 && TimeWarp.CurrentRateIndex == 0 && TimeWarp.WarpMode != TimeWarp.Modes.HIGH)
                TimeWarp.fetch.Mode = TimeWarp.Modes.HIGH;
            burnWarpSet = -1;
            burnWarpOverridden = false;
        }

        // Autostruts each part to its grandparent, skipping launch clamps and parts that already have a strut mode.
        public int Stiffen(Vessel v)
        {
            // Returns how many parts were strutted: 0 when the option is off.
            if (v == null || !cfg.stiffenRocket) return 0;
            int n = 0;
            foreach (var p in v.parts)
            {
                try
                {
                    // The root part has no parent. Parts already set to any strut mode keep the
                    // player's choice.
                    if (p.parent == null || p.autoStrutMode != Part.AutoStrutMode.Off) continue;
                    // Clamps on the part or its parent are skipped so struts do not tie the rocket
                    // to the launch clamps.
                    if (p.FindModuleImplementing<LaunchClamp>() != null || p.parent.FindModuleImplementing<LaunchClamp>() != null) continue;
                    if (!p.AllowAutoStruts()) continue;
                    p.autoStrutMode = Part.AutoStrutMode.Grandparent;
                    p.UpdateAutoStrut();
                    n++;
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[KAP] autostrut " + p.partInfo.name + ": " + e.Message); }
            }
            if (n > 0) UnityEngine.Debug.Log("[KAP] stiffened " + n + " parts with autostruts");
            return n;
        }

        // Switches to another vessel and keeps the running program.
        public void SwitchVesselKeepRunning(Vessel v)
        {
            if (v == null || v == vessel) return;
            // The next Update sees the new active vessel and binds it with keep set.
            keepOnSwitch = true;
            FlightGlobals.ForceSetActiveVessel(v);
        }

        /// <summary>
        /// Recorded only. FixedUpdate switches RCS on for it when RCS is off.
        /// </summary>
        public void Translate(Vector3d velocityError) { translateThisTick = true; translateErr = velocityError; }

        void Unbind()
        {
            // Gimbals are restored while the vessel is still bound; the handler is removed so the
            // old vessel stops receiving steering.
            RestoreGimbals();
            if (vessel != null) vessel.OnFlyByWire -= OnFlyByWire;
            vessel = null;
        }

        public void Run(Module m)
        {
            // StopAll also deletes any stored mission record, so starting a new program drops an
            // interrupted mission.
            StopAll();
            lastError = "";
            trimPitch = trimHeading = 0;
            if (m == ascent) stagingLockedAt = -1;
            if (m == ascent) ascent.overrideAlt = ascent.overrideHdg = null;
            active = m;
            // Run only makes the mission the active module; it does not call Start on it.
            if (m != mission) m.Start();
        }

        public void StopAll()
        {
            // The record is deleted before the mission stops, while storePid still names it.
            EndMissionRecord();
            if (active != null) active.Stop();
            mission.Stop();
            // Every mode is stopped, not just the active one.
            hold.Stop(); exec.Stop(); ascent.Stop(); lander.Stop(); docker.Stop(); tde.Stop(); rdv.Stop(); lm.Stop();
            trackPart = null;
            active = null;
            EndCoastWarp();
            EndBurnWarp();
            ReleaseControls();
        }

        void ReleaseControls()
        {
            RestoreGimbals();
            // Throttle to zero and SAS in stability assist, locked to the current orientation,
            // only if this code was flying.
            if (hadControl && vessel != null)
            {
                FlightInputHandler.state.mainThrottle = 0f;
                vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                if (vessel.Autopilot.CanSetMode(VesselAutopilot.AutopilotMode.StabilityAssist))
                {
                    vessel.Autopilot.SetMode(VesselAutopilot.AutopilotMode.StabilityAssist);
                    // Hold the attitude it was left with rather than SAS's own last target.
                    vessel.Autopilot.SAS.LockRotation(vessel.ReferenceTransform.rotation);
                }
            }
            // RCS goes back to the state it had before this code first turned it on.
            if (rcsTouched && vessel != null) vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, rcsWasOn);
            rcsTouched = false;
            sasSteering = false;
            usingSas = false;
            haveCmd = false;
            hadControl = false;
        }

        public bool Busy { get { return active != null && active.running; } }

        // ---------------- loop ----------------

        void Update()
        {
            if (FlightGlobals.ActiveVessel != vessel)
            {
                var nv = FlightGlobals.ActiveVessel;
                // Keep the program if asked, or if the tracked part now belongs to the new active
                // vessel.
                bool keep = keepOnSwitch
                    || (Busy && trackPart != null && trackPart.vessel == nv); // the tracked part went over to the new vessel
                keepOnSwitch = false;
                Bind(nv, keep);
            }
            if (vessel == null) return;
            // Fires once; resumeAt is cleared before TryResume.
            if (resumeAt > 0 && Time.time > resumeAt && FlightGlobals.ready && !vessel.packed)
            {
                resumeAt = -1;
                TryResume();
            }

            // Player input overrides steering and throttle for a while
            FlightCtrlState s = FlightInputHandler.state;
            // Any stick deflection over 0.05 or steering key holds off autopilot steering for
            // cfg.overrideSeconds. Throttle keys hold off throttle for 2 seconds.
            if (Math.Abs(s.pitch) > 0.05f || Math.Abs(s.yaw) > 0.05f || Math.Abs(s.roll) > 0.05f
                || GameSettings.PITCH_UP.GetKey() || GameSettings.PITCH_DOWN.GetKey()
                || GameSettings.YAW_LEFT.GetKey() || GameSettings.YAW_RIGHT.GetKey()
                || GameSettings.ROLL_LEFT.GetKey() || GameSettings.ROLL_RIGHT.GetKey())
                steerOverrideUntil = U.Now + cfg.overrideSeconds;
            if (GameSettings.THROTTLE_UP.GetKey() || GameSettings.THROTTLE_DOWN.GetKey() || GameSettings.THROTTLE_CUTOFF.GetKeyDown() || GameSettings.THROTTLE_FULL.GetKeyDown())
                throttleOverrideUntil = U.Now + 2;

            GuiUpdate();
        }

        void FixedUpdate()
        {
            if (vessel == null || !FlightGlobals.ready) return;
            // Stats and attitude are measured before the mode ticks, so it decides on this step's
            // state.
            stats.Update(vessel);
            att.Measure(vessel);
            att.strength = cfg.steerStrength;
            att.Tune(cfg);
            // Requests are cleared here. A mode that skips Steer or Throttle in a tick gives up
            // that control for the tick.
            steerThisTick = false;
            throttleThisTick = false;
            wantThrust = false;
            steerSlew = 0;
            steerTop = null;
            ascentStaging = false;
            translateThisTick = false;
            wantEngine = false;
            // Settings are copied into static planner and budget state each tick.
            Planner.equatorial = cfg.arriveEquatorial;
            Budget.aerobrake = cfg.aerobrake;
            PowerTick();
            // The mission record is refreshed every 5 seconds of Time.time.
            if (mission.running && Time.time - lastStoreSync > 5) { lastStoreSync = Time.time; SyncMissionStore(); }
            if (active != null && active.running)
            {
                try { active.Tick(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    string msg = "Error: " + e.Message;
                    if (active == mission) mission.Crash(msg);
                    // lastError is set after StopAll, so the message survives until the next Run
                    // clears it.
                    StopAll(); lastError = msg; return;
                }
                // Controls are handed back on the same tick a mode finishes.
                if (!active.running) ReleaseControls();
            }
            // Mission finished or failed: drop its stored record
            if (active == mission && !mission.running && (mission.done || mission.failed) && storePid != 0) EndMissionRecord();
            mission.ReportEnd();

            // Once set it stays set until ReleaseControls clears it.
            if (steerThisTick || throttleThisTick) hadControl = true;

            att.goal = steerThisTick ? steerDir : (Vector3d)vessel.ReferenceTransform.up;
            ApplySteering();
            GimbalTick();
            DropTick();
            PushTick();

            // Auto Stage
            if (autoStage && !U.OnRails() && JettisonReady())
            {
                // Outside the stage-delay gate.
                StageManager.ActivateNextStage();
                lastStageTime = U.Now;
                mission.Event("Jettisoned escape tower / fairings");
            }
            else if (autoStage && !U.OnRails())
            {
                JettisonParts();
            }
            if (autoStage)
            {
                if (wantThrust || wantEngine)
                {
                    // At least 0.2 seconds between stages, whatever the delay setting.
                    if (!U.OnRails() && U.Now - lastStageTime > 0.2)
                    {
                        // Just staged, nothing lit but engines still to come: stage again after a short wait.
                        bool drained = U.Now - lastStageTime < 4
                            && !stats.anyActiveEngine && stats.enginesLater;
                        double holdOff = drained ? 0.35 : cfg.stageDelay;
                        if (U.Now - lastStageTime > holdOff && ShouldStage())
                        {
                            UnityEngine.Debug.Log("[KAP] staging: firing stage " + (StageManager.CurrentStage - 1)
                                + (drained ? " (no engine lit after last stage)" : ""));
                            mission.Event("Staged" + (drained ? " again (no engine lit)" : "") + " - stage " + (StageManager.CurrentStage - 1));
                            StageManager.ActivateNextStage();
                            lastStageTime = U.Now;
                            // A push starts only when this tick has no throttle, or less than
                            // 0.05, commanded.
                            if (!throttleThisTick || throttleCmd <= 0.05) StartPush();
                        }
                    }
                }
            }

            // RCS for translation only, and only ever put back the way KAP found it
            if (translateThisTick && !U.OnRails() && !vessel.ActionGroups[KSPActionGroup.RCS])
            {
                if (!rcsTouched) { rcsWasOn = false; rcsTouched = true; }
                vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, true);
            }
            // The throttle is written only when the mode asked, iThrottle is off and the player is
            // not throttling.
            if (throttleThisTick && !iThrottle && !PilotThrottling)
                FlightInputHandler.state.mainThrottle = (float)throttleCmd;
        }

        public bool SasAvailable { get { return vessel != null && vessel.Autopilot.CanSetMode(VesselAutopilot.AutopilotMode.StabilityAssist); } }
        /// <summary>
        /// The lower half of the atmosphere's depth, moving faster than 30 m/s over the surface.
        /// With a depth of 70000 m, that means below 35000 m.
        /// </summary>
        bool ThickAir { get { var b = vessel.mainBody; return b.atmosphere && vessel.altitude < b.atmosphereDepth * 0.5 && vessel.srfSpeed > 30; } }
    }
}
