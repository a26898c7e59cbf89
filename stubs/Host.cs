/*
 * Stand-in for the game around the add-on (KSP's scene loader, player loop, saves and input),
 * written for this add-on: it is not the game. The host loads a save, makes the add-on's
 * [KSPAddon] behaviours and ScenarioModules and calls their Unity methods as Unity would (Awake,
 * Start, FixedUpdate per physics tick, Update, OnGUI passes, OnDestroy, OnApplicationQuit), warps
 * time, writes saves and reverts. The player's actions (click, type, slide, key, toolbar, map,
 * target, switch) are applied between frames. The example and the tests drive the game with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using KSP.UI.Screens;
using UnityEngine;

public partial class Host
{
    internal static Host current;
    static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
    static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
    static Assembly addon;
    static bool appRunning;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    readonly string dir;
    readonly ConfigNode launch;
    readonly List<ScenarioModule> scenarios = new List<ScenarioModule>();
    internal bool revertPending;
    bool quit;
    GuiAction act;
    KeyCode key;
    bool keyAlt;

    /// <summary>Frame time since the load: 0.02 s a frame, whatever the warp.</summary>
    public double FrameTime { get; private set; }

    Host(string dir, ConfigNode game) { this.dir = dir; launch = game; }

    /// <summary>Starts the game if needed and loads the flight saved in savePath (a GAME node).</summary>
    public static Host Load(string savePath)
    {
        var root = ConfigNode.Load(savePath);
        if (root == null) throw new IOException("Can't read the save " + savePath);
        if (current != null && !current.quit) current.EndFlight();
        current = new Host(Path.GetDirectoryName(Path.GetFullPath(savePath)), root.GetNode("GAME") ?? root);
        // The game folder is the save's folder, so settings and PluginData go beside it.
        KSPUtil.ApplicationRootPath = current.dir + "/";
        if (!appRunning) StartApp();
        current.StartFlight();
        current.Frame();
        return current;
    }

    static void StartApp()
    {
        Application.mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        addon = Assembly.Load(new AssemblyName("KerbalAutoPilot"));
        AssemblyLoader.loadedAssemblies.Clear();
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { name = addon.GetName().Name, assembly = addon });
        appRunning = true;
        foreach (var t in Addons(KSPAddon.Startup.Instantly)) Create(t);
    }

    static IEnumerable<System.Type> Addons(KSPAddon.Startup s)
    {
        return addon.GetTypes().Where(t => t.GetCustomAttributes(typeof(KSPAddon), false).Cast<KSPAddon>().Any(a => a.startup == s));
    }

    static MonoBehaviour Create(System.Type t)
    {
        var go = new GameObject(t.Name);
        var b = (MonoBehaviour)Activator.CreateInstance(t, true);
        b.gameObject = go;
        b.transform = new Transform { gameObject = go };
        b.name = t.Name;
        live.Add(b);
        Call(b, "Awake");
        return b;
    }

    /// <summary>Calls a Unity message (private, as Unity finds them); an exception is logged and the game goes on.</summary>
    static void Call(MonoBehaviour b, string name)
    {
        var m = b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
        if (m == null) return;
        try { m.Invoke(b, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }

    static double Num(ConfigNode n, string key, double def = 0)
    {
        double v;
        return double.TryParse(n.GetValue(key), NumberStyles.Float, Inv, out v) ? v : def;
    }

    void StartFlight()
    {
        var game = launch.CreateCopy();
        HighLogic.SaveFolder = Path.GetFileName(dir);
        HighLogic.CurrentGame = new Game();
        HighLogic.LoadedScene = GameScenes.FLIGHT;
        Planetarium.UT = Num(game, "UT");
        SolarSystem.Build();
        FlightGlobals.Vessels.Clear();
        FlightGlobals.VesselsLoaded.Clear();
        var nodes = game.GetNodes("VESSEL");
        var vessels = nodes.Select(Vessel.Load).ToList();
        int a = Math.Max(0, Math.Min((int)Num(game, "ACTIVE"), nodes.Length - 1));
        FlightGlobals.ActiveVessel = vessels.Count > 0 ? vessels[a] : null;
        FlightInputHandler.state = new FlightCtrlState();
        TimeWarp.fetch = new TimeWarp();
        TimeWarp.WarpMode = TimeWarp.Modes.HIGH;
        TimeWarp.SetRate(0, true, false);
        // Career balances exist only when the save has them.
        Funding.Instance = game.HasValue("funds") ? new Funding { Funds = Num(game, "funds") } : null;
        ResearchAndDevelopment.Instance = game.HasValue("science") ? new ResearchAndDevelopment { Science = (float)Num(game, "science") } : null;
        Reputation.Instance = game.HasValue("reputation") ? new Reputation { rep = (float)Num(game, "reputation") } : null;
        var w = game.GetNode("WAYPOINT");
        NavWaypoint.fetch = new NavWaypoint { IsActive = w != null };
        if (w != null)
        {
            NavWaypoint.fetch.Body = FlightGlobals.Bodies.Find(b => b.bodyName == w.GetValue("body"));
            NavWaypoint.fetch.Latitude = Num(w, "lat");
            NavWaypoint.fetch.Longitude = Num(w, "lon");
        }
        MapView.MapIsEnabled = false;
        PlanetariumCamera.Camera = new Camera { transform = new Transform() };
        // Scenarios load before the flight's add-ons start, each with its SCENARIO node (empty in a new game).
        var types = new List<System.Type> { typeof(AlarmClockScenario) };
        types.AddRange(addon.GetTypes().Where(t => t.GetCustomAttributes(typeof(KSPScenario), false).Cast<KSPScenario>().Any(s => s.scenes.Contains(GameScenes.FLIGHT))));
        foreach (var t in types)
        {
            var s = (ScenarioModule)Create(t);
            var n = game.GetNodes("SCENARIO").FirstOrDefault(x => x.GetValue("name") == t.Name) ?? new ConfigNode("SCENARIO");
            try { s.OnLoad(n); } catch (Exception e) { Debug.LogException(e); }
            scenarios.Add(s);
        }
        AlarmClockScenario.Instance = (AlarmClockScenario)scenarios[0];
        FlightGlobals.ready = true;
        FlightDriver.CanRevertToPostInit = true;
        foreach (var t in Addons(KSPAddon.Startup.Flight)) Create(t);
    }

    /// <summary>Leaves the flight scene: every behaviour not kept by DontDestroyOnLoad gets OnDestroy.</summary>
    void EndFlight()
    {
        Reap(true);
        scenarios.Clear();
        AlarmClockScenario.Instance = null;
        ApplicationLauncher.Instance = null;
        ApplicationLauncher.Ready = false;
        FlightGlobals.ready = false;
    }

    static void Reap(bool sceneEnd)
    {
        foreach (var b in live.ToArray())
            if (b.destroyed || (sceneEnd && !b.gameObject.kept))
            {
                live.Remove(b);
                started.Remove(b);
                Call(b, "OnDestroy");
                UnityEngine.Object.Destroy(b.gameObject);
            }
    }

    /// <summary>
    /// One frame: Start for new behaviours, one physics tick (FixedUpdate, then the flight model)
    /// or one on-rails step, Update, then the OnGUI passes: Layout, the player's pending input,
    /// Layout, Repaint. A revert asked for during the frame happens at its end.
    /// </summary>
    public void Frame()
    {
        if (quit) return;
        var a = act;
        act = null;
        Input.held.Clear();
        Input.pressed.Clear();
        if (key != KeyCode.None)
        {
            Input.held.Add(key);
            Input.pressed.Add(key);
            if (keyAlt) Input.held.Add(KeyCode.LeftAlt);
        }
        // The pointer is on the window while the player works it.
        var r = Imgui.windowRect;
        Input.mousePosition = a != null ? new Vector3(r.x + r.width / 2, UnityEngine.Screen.height - r.y - 15, 0) : Vector3.zero;
        foreach (var b in live.ToArray()) if (started.Add(b)) Call(b, "Start");
        if (ApplicationLauncher.Instance == null && FlightGlobals.ready)
        {
            ApplicationLauncher.Instance = new ApplicationLauncher();
            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        TimeWarp.fetch.Step(Planetarium.UT);
        bool rails = TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRateIndex > 0;
        double dt = 0.02 * TimeWarp.CurrentRate;
        if (rails && TimeWarp.fetch.warpToUT > 0) dt = Math.Min(dt, TimeWarp.fetch.warpToUT - Planetarium.UT);
        float scale = rails ? 1 : TimeWarp.CurrentRate;
        Time.deltaTime = Time.fixedDeltaTime = 0.02f * scale;
        Time.time += Time.deltaTime;
        Time.fixedTime = Time.time;
        Time.unscaledTime += 0.02f;
        Time.realtimeSinceStartup += 0.02f;
        foreach (var b in live.ToArray()) Call(b, "FixedUpdate");
        Planetarium.UT += dt;
        if (rails) FlightModel.Rails(Planetarium.UT);
        else FlightModel.Tick(dt);
        AlarmClockScenario.Step(Planetarium.UT);

        foreach (var b in live.ToArray()) Call(b, "Update");
        if (key != KeyCode.None) GameKeys();
        if (MapView.MapIsEnabled) PlaceMapCamera();

        Imgui.act = a;
        Gui(EventType.Layout);
        if (a != null) Gui(a.kind == "click" ? EventType.MouseUp : a.kind == "drag" ? EventType.MouseDrag : EventType.KeyDown);
        else if (key != KeyCode.None) Gui(EventType.KeyDown);
        // As in Unity, every event (the Repaint too) comes with its own Layout pass.
        if (a != null || key != KeyCode.None) Gui(EventType.Layout);
        Gui(EventType.Repaint);
        Imgui.act = null;
        key = KeyCode.None;
        FrameTime += 0.02;
        Reap(false);
        if (revertPending)
        {
            revertPending = false;
            EndFlight();
            StartFlight();
            Frame();
        }
    }

    void Gui(EventType t)
    {
        Imgui.BeginPass(t);
        if (t == EventType.KeyDown) Event.current.keyCode = key;
        foreach (var b in live.ToArray())
        {
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
            Call(b, "OnGUI");
        }
        Imgui.EndPass(t);
    }

    /// <summary>The game's own flight keys: Z full throttle, X cut, Space stages; any key stops an auto-warp.</summary>
    void GameKeys()
    {
        TimeWarp.fetch.CancelAutoWarp();
        if (InputLockManager.lockStack.Count > 0) return;
        if (key == GameSettings.THROTTLE_FULL.primary) FlightInputHandler.state.mainThrottle = 1;
        if (key == GameSettings.THROTTLE_CUTOFF.primary) FlightInputHandler.state.mainThrottle = 0;
        if (key == KeyCode.Space) StageManager.ActivateNextStage();
    }

    /// <summary>The map camera looks at the active vessel's body from four radii out, above the ship.</summary>
    static void PlaceMapCamera()
    {
        var v = FlightGlobals.ActiveVessel;
        if (v == null || v.mainBody == null) return;
        Vector3d up = (v.CoMD - v.mainBody.position).normalized;
        var t = PlanetariumCamera.Camera.transform;
        t.position = ScaledSpace.LocalToScaledSpace(v.mainBody.position + up * v.mainBody.Radius * 4);
        t.rotation = Quaternion.LookRotation(-up, Math.Abs(up.y) < 0.9 ? Vector3.up : Vector3.forward);
    }

    internal string Save(string name)
    {
        var root = new ConfigNode();
        var g = root.AddNode("GAME");
        var vessels = FlightGlobals.Vessels.Where(v => v != null && v.state != Vessel.State.DEAD).ToList();
        g.AddValue("UT", Planetarium.UT.ToString("R", Inv));
        g.AddValue("ACTIVE", Math.Max(0, vessels.IndexOf(FlightGlobals.ActiveVessel)));
        if (Funding.Instance != null) g.AddValue("funds", Funding.Instance.Funds.ToString("R", Inv));
        if (ResearchAndDevelopment.Instance != null) g.AddValue("science", ResearchAndDevelopment.Instance.Science.ToString("R", Inv));
        if (Reputation.Instance != null) g.AddValue("reputation", Reputation.CurrentRep.ToString("R", Inv));
        var w = NavWaypoint.fetch;
        if (w != null && w.IsActive && w.Body != null)
        {
            var n = g.AddNode("WAYPOINT");
            n.AddValue("body", w.Body.bodyName); n.AddValue("lat", w.Latitude); n.AddValue("lon", w.Longitude);
        }
        foreach (var v in vessels) v.Save(g.AddNode("VESSEL"));
        foreach (var s in scenarios)
        {
            var n = g.AddNode("SCENARIO");
            n.AddValue("name", s.GetType().Name);
            try { s.OnSave(n); } catch (Exception e) { Debug.LogException(e); }
        }
        string path = Path.Combine(dir, name + ".sfs");
        root.Save(path);
        return path;
    }

    // ---------------- the player's actions, applied between frames ----------------

    string Act(string kind, string text, string value, int n)
    {
        var a = act = new GuiAction { kind = kind, text = text, value = value, n = n, exact = kind == "click" && Imgui.lastScreen != null && Imgui.lastScreen.Has(text) };
        Frame();
        if (a.done) return a.error;
        if (kind == "drag") return "No window to drag";
        return kind == "click" ? "No button or toggle starting with \"" + text + "\"" + (n > 1 ? " (number " + n + ")" : "") + " on the screen"
            : "No " + (kind == "type" ? "text field" : "slider") + " after a label starting with \"" + text + "\" on the screen";
    }

    /// <summary>Clicks the Nth button or toggle whose text is text (or else starts with it); returns an error text, or null.</summary>
    public string Click(string text, int n = 1) { return Act("click", text, null, n); }

    /// <summary>Types text into the field after the label starting with label (replacing its text).</summary>
    public string Type(string label, string text) { return Act("type", label, text, 1); }

    public string Slide(string label, float v) { return Act("slide", label, v.ToString("R", Inv), 1); }

    /// <summary>Drags the window by its title bar, dx/dy screen pixels (y down).</summary>
    public string Drag(float dx, float dy) { return Act("drag", "", dx.ToString("R", Inv) + "," + dy.ToString("R", Inv), 1); }

    /// <summary>Presses a key for one frame (with Alt held if alt): Update and a KeyDown GUI event see it.</summary>
    public string Key(KeyCode k, bool alt = false)
    {
        key = k;
        keyAlt = alt;
        Frame();
        return null;
    }

    /// <summary>Clicks the add-on's toolbar button.</summary>
    public string Toolbar()
    {
        var b = ApplicationLauncher.Instance != null ? ApplicationLauncher.Instance.buttons.FirstOrDefault() : null;
        if (b == null) return "No toolbar button";
        b.Click();
        Frame();
        return null;
    }

    public string ToggleMap()
    {
        MapView.MapIsEnabled = !MapView.MapIsEnabled;
        Frame();
        return null;
    }

    public string Target(string name)
    {
        ITargetable t = (ITargetable)FlightGlobals.Vessels.Find(v => v.vesselName == name) ?? FlightGlobals.Bodies.Find(b => b.bodyName == name);
        if (t == null) return "No vessel or body called " + name;
        FlightGlobals.fetch.SetVesselTarget(t);
        Frame();
        return null;
    }

    public string Switch(string name)
    {
        var v = FlightGlobals.Vessels.Find(x => x.vesselName == name);
        if (v == null) return "No vessel called " + name;
        FlightGlobals.ForceSetActiveVessel(v);
        Frame();
        // The game loads the other ship at 1x: any time warp ends.
        TimeWarp.fetch.CancelAutoWarp();
        TimeWarp.SetRate(0, true, false);
        return null;
    }

    /// <summary>The game's quicksave (F5): writes quicksave.sfs beside the loaded save.</summary>
    public string Quicksave()
    {
        string path = Save("quicksave");
        ScreenMessages.PostScreenMessage("Quicksaved", 2);
        return path;
    }

    public string Revert()
    {
        if (!FlightDriver.CanRevertToPostInit) return "Can't revert";
        FlightDriver.RevertToLaunch();
        Frame();
        return null;
    }

    /// <summary>Quits the game: OnApplicationQuit, then OnDestroy, for every behaviour.</summary>
    public void Quit()
    {
        if (quit) return;
        foreach (var b in live.ToArray()) Call(b, "OnApplicationQuit");
        foreach (var b in live.ToArray()) UnityEngine.Object.Destroy(b);
        Reap(true);
        EndFlight();
        appRunning = false;
        quit = true;
    }

    /// <summary>Runs frames until that much frame time has passed.</summary>
    public void Run(double seconds)
    {
        double end = FrameTime + seconds - 1e-6;
        while (FrameTime < end && !quit) Frame();
    }

    /// <summary>Runs frames until no task is running, or maxSeconds of frame time; true when idle.</summary>
    public bool Idle(double maxSeconds)
    {
        double end = FrameTime + maxSeconds - 1e-6;
        do Frame(); while (Busy && FrameTime < end && !quit);
        return !Busy;
    }

    static object Core { get { var t = addon.GetType("KerbalAutoPilot.Core"); return t.GetField("Instance").GetValue(null); } }
    static object Get(object o, string name)
    {
        if (o == null) return null;
        var t = o.GetType();
        var f = t.GetField(name);
        return f != null ? f.GetValue(o) : t.GetProperty(name).GetValue(o);
    }

    public bool Busy { get { return Core != null && (bool)Get(Core, "Busy"); } }

    public string Clipboard { get { return GUIUtility.systemCopyBuffer; } }

    /// <summary>The screen as text: messages still showing, then the window (and map markers).</summary>
    public string Screen()
    {
        var sb = new StringBuilder();
        lock (ScreenMessages.shown)
            foreach (var m in ScreenMessages.shown)
                if (m.Value > Time.realtimeSinceStartup) sb.AppendLine("» " + m.Key);
        var b = ApplicationLauncher.Instance != null ? ApplicationLauncher.Instance.buttons.FirstOrDefault() : null;
        if (b != null) sb.AppendLine("(toolbar button " + (b.on ? "lit" : "dark") + ")");
        var lines = Imgui.lastScreen != null ? Imgui.lastScreen.Lines() : new List<string>();
        var r = Imgui.windowRect;
        if (lines.Count == 0) sb.AppendLine("(no window open)");
        if (r.width > 0) sb.AppendLine("(window at " + r.x.ToString("0", Inv) + "," + r.y.ToString("0", Inv) + ", " + r.width.ToString("0", Inv) + "x" + r.height.ToString("0", Inv)
            + " px, " + (Imgui.windowAlpha * 100).ToString("0", Inv) + "% opaque)");
        foreach (var l in lines) sb.AppendLine(l);
        return sb.ToString();
    }

    static string Dist(double m) { return Math.Abs(m) >= 100000 ? (m / 1000).ToString("0.0", Inv) + " km" : m.ToString("0", Inv) + " m"; }

    /// <summary>UT, vessel, where it is, its orbit and speed, throttle, stage, warp, the task and the maneuver nodes.</summary>
    public string Status()
    {
        var v = FlightGlobals.ActiveVessel;
        var sb = new StringBuilder();
        sb.AppendLine("UT " + Planetarium.UT.ToString("0.00", Inv) + "   warp " + TimeWarp.CurrentRate + "x " + (TimeWarp.CurrentRateIndex == 0 ? "" : TimeWarp.WarpMode == TimeWarp.Modes.HIGH ? "on rails" : "physics"));
        if (v == null) return sb.AppendLine("no vessel").ToString();
        var o = v.orbit;
        sb.AppendLine("vessel " + v.vesselName + "   " + v.situation + " at " + (v.mainBody != null ? v.mainBody.bodyName : "?") + "   crew " + v.GetCrewCount());
        sb.AppendLine("altitude " + Dist(v.altitude) + "   apoapsis " + Dist(o.ApA) + "   periapsis " + Dist(o.PeA) + "   inclination " + o.inclination.ToString("0.00", Inv) + "°");
        sb.AppendLine("speed " + v.obt_velocity.magnitude.ToString("0.0", Inv) + " m/s (surface " + v.srfSpeed.ToString("0.0", Inv) + ")   throttle "
            + (FlightInputHandler.state.mainThrottle * 100).ToString("0", Inv) + "%   stage " + StageManager.CurrentStage);
        var c = Core;
        if (c != null)
        {
            var active = Get(c, "active");
            string st = active != null ? (string)Get(active, "status") : "";
            string err = (string)Get(c, "lastError");
            sb.AppendLine("task " + Get(c, "ActiveName") + (st != "" ? ": " + st : "") + (err != "" ? "   (last error: " + err + ")" : ""));
        }
        var nodes = v.patchedConicSolver != null ? v.patchedConicSolver.maneuverNodes : new List<ManeuverNode>();
        if (nodes.Count == 0) sb.AppendLine("no maneuver nodes");
        foreach (var n in nodes)
            sb.AppendLine("node in " + (n.UT - Planetarium.UT).ToString("0", Inv) + " s: " + n.DeltaV.magnitude.ToString("0.0", Inv) + " m/s");
        return sb.ToString();
    }
}
