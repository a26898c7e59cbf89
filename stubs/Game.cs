/*
 * Stand-in for KSP's game-wide services, written for this add-on: add-on and scenario attributes,
 * scenes, the flight globals, time warp, staging, saves, toolbar, input locks, messages, alarms,
 * cheats and career balances. It is not the game. The game host (Host.cs) drives them each frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public partial class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, Flight, TrackingStation, EditorAny, PSystemSpawn }
    public Startup startup; public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, SETTINGS, CREDITS }
public enum ScenarioCreationOptions { None, AddToAllGames }

public partial class KSPScenario : Attribute
{
    public ScenarioCreationOptions options; public GameScenes[] scenes;
    public KSPScenario(ScenarioCreationOptions options, params GameScenes[] scenes) { this.options = options; this.scenes = scenes; }
}

public partial class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public static partial class KSPUtil
{
    public static string ApplicationRootPath = "./";
}

public static partial class Versioning
{
    /// <summary>
    /// These numbers are fixed here at 1.12.5, whatever game is running, while the game reports its
    /// own build.
    /// </summary>
    public static int version_major = 1, version_minor = 12, Revision = 5;
}

public partial class AssemblyLoader
{
    public partial class LoadedAssembly { public string name; public System.Reflection.Assembly assembly; }
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public partial class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch = new FlightGlobals();
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded = new List<Vessel>();
    public static Vessel ActiveVessel;
    public static bool ready;
    /// <summary>
    /// The home body is found here by the name "Kerbin", so a renamed home world gives null; the
    /// game picks the body flagged as its home world instead.
    /// </summary>
    public static CelestialBody GetHomeBody() { return Bodies.Find(b => b.bodyName == "Kerbin"); }
}

/// <summary>
/// Time warp: HIGH mode moves everything on rails at warpRates, LOW mode runs physics at
/// physicsWarpRates. Rails rates need the active vessel above the rate's altitude limit (landed
/// ships may warp at any rate); a rate asked for below it is cut to the highest one allowed, and
/// the rate drops by itself when the ship sinks below it. WarpTo picks rates so it stops at its UT.
/// </summary>
public partial class TimeWarp : MonoBehaviour
{
    public enum Modes { HIGH, LOW }
    public static TimeWarp fetch;
    public static int CurrentRateIndex;
    public static float CurrentRate = 1;
    public static Modes WarpMode = Modes.HIGH;
    public static float fixedDeltaTime = 0.02f;
    public float[] warpRates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 };
    public float[] physicsWarpRates = { 1, 2, 3, 4 };
    internal double warpToUT = -1, minTimeToRate = 2.5;
    static bool autoPhysics;
    /// <summary>The mode changes only at 1x, as in the game.</summary>
    public Modes Mode { get { return WarpMode; } set { if (CurrentRateIndex == 0) WarpMode = value; } }

    /// <summary>
    /// The instant argument is ignored here and every change lands at once; in the game a change
    /// that is not instant eases toward the new rate.
    /// </summary>
    public static void SetRate(int index, bool instant, bool postScreenMessage = true)
    {
        if (fetch == null) return;
        // Raised from 1x in the air, where rails warp isn't allowed, the warp goes to physics
        // warp by itself, and back to rails mode when it drops to 1x again.
        var v = FlightGlobals.ActiveVessel;
        if (CurrentRateIndex == 0 && index > 0 && WarpMode == Modes.HIGH && fetch.warpToUT < 0 && v != null && v.situation == Vessel.Situations.FLYING)
        { WarpMode = Modes.LOW; autoPhysics = true; }
        if (index <= 0 && autoPhysics) { WarpMode = Modes.HIGH; autoPhysics = false; }
        float[] rates = WarpMode == Modes.HIGH ? fetch.warpRates : fetch.physicsWarpRates;
        int want = Math.Max(0, Math.Min(index, rates.Length - 1));
        index = WarpMode == Modes.HIGH ? Math.Min(want, fetch.MaxRailsIndex()) : want;
        CurrentRateIndex = index;
        CurrentRate = rates[index];
        fixedDeltaTime = 0.02f * (WarpMode == Modes.LOW ? CurrentRate : 1);
        if (!postScreenMessage) return;
        if (index < want && v != null)
            ScreenMessages.PostScreenMessage("Cannot warp faster than " + CurrentRate + "x while below " + (fetch.GetAltitudeLimit(index + 1, v.mainBody) / 1000).ToString("0") + " km", 2);
        else ScreenMessages.PostScreenMessage("Warp " + CurrentRate + "x", 1);
    }

    /// <summary>
    /// The limit is worked out here from the atmosphere depth, or 5% of the radius on an airless
    /// body, and doubles for each step past index 3; the game instead reads a table of limits set
    /// for each body. For example, with a 70000 m atmosphere, indexes 1 to 3 give 70000 m, 4 gives
    /// 140000 m and 5 gives 280000 m.
    /// </summary>
    public double GetAltitudeLimit(int index, CelestialBody body)
    {
        if (index <= 0) return 0;
        double top = body.atmosphere ? body.atmosphereDepth : body.Radius * 0.05;
        return top * Math.Max(1, Math.Pow(2, index - 3));
    }

    internal int MaxRailsIndex()
    {
        var v = FlightGlobals.ActiveVessel;
        if (v == null || v.LandedOrSplashed || v.mainBody == null) return warpRates.Length - 1;
        int i = warpRates.Length - 1;
        while (i > 0 && v.altitude < GetAltitudeLimit(i, v.mainBody)) i--;
        return i;
    }

    public void CancelAutoWarp(int lockedRateIndex = -1, bool instant = false)
    {
        if (warpToUT < 0) return;
        warpToUT = -1;
        SetRate(Math.Max(0, lockedRateIndex), instant, false);
    }

    public void WarpTo(double ut, double maxTimeToRate = 8, double minTimeToRate = 2.5)
    {
        if (CurrentRateIndex == 0) WarpMode = Modes.HIGH;
        if (WarpMode != Modes.HIGH) return;
        warpToUT = ut;
        this.minTimeToRate = minTimeToRate;
        Step(Planetarium.UT);
    }

    /// <summary>Called by the host before each frame's tick: altitude limits and the auto-warp's rate.</summary>
    internal void Step(double now)
    {
        if (WarpMode == Modes.HIGH && CurrentRateIndex > MaxRailsIndex()) SetRate(MaxRailsIndex(), true, false);
        if (warpToUT < 0) return;
        double left = warpToUT - now;
        int i = 1;
        while (i + 1 < warpRates.Length && left >= warpRates[i + 1] * minTimeToRate) i++;
        if (left > 1e-6) SetRate(i, true, false);
        // Arrived, or refused here: the auto-warp ends.
        if (left <= 1e-6 || CurrentRateIndex == 0) { warpToUT = -1; SetRate(0, true, false); }
    }
}

public partial class GamePersistence
{
    /// <summary>Writes &lt;name&gt;.sfs beside the loaded save (the host knows where), with every scenario's OnSave.</summary>
    public static string SaveGame(string name, string folder, SaveMode mode) { if (Host.current != null) Host.current.Save(name); return name; }
}
public enum SaveMode { OVERWRITE, APPEND, ABORT }

public partial class Game { }

public static partial class HighLogic
{
    public static Game CurrentGame;
    public static string SaveFolder = "default";
    public static GameScenes LoadedScene = GameScenes.FLIGHT;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
}

public static partial class FlightDriver
{
    public static bool CanRevertToPostInit;
    /// <summary>The flight reloads from its first load after the current frame.</summary>
    public static void RevertToLaunch() { if (Host.current != null) Host.current.revertPending = true; }
}

public partial class EventVoid
{
    List<Action> handlers = new List<Action>();
    public void Add(Action a) { handlers.Add(a); }
    public void Remove(Action a) { handlers.Remove(a); }
    public void Fire() { foreach (var h in handlers.ToArray()) h(); }
}

public partial class EventData<T>
{
    List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> a) { handlers.Add(a); }
    public void Remove(Action<T> a) { handlers.Remove(a); }
    public void Fire(T v) { foreach (var h in handlers.ToArray()) h(v); }
}

public static partial class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>();
}

[Flags]
public enum ControlTypes : ulong { None = 0, All = ulong.MaxValue }

public static partial class InputLockManager
{
    public static Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes t, string id) { lockStack[id] = t; return t; }
    public static void RemoveControlLock(string id) { lockStack.Remove(id); }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static partial class ScreenMessages
{
    internal static readonly List<KeyValuePair<string, float>> shown = new List<KeyValuePair<string, float>>();
    public static void PostScreenMessage(string msg, float seconds, ScreenMessageStyle style = ScreenMessageStyle.UPPER_CENTER)
    {
        Debug.Printer("[screen] " + msg);
        lock (shown)
        {
            shown.RemoveAll(m => m.Value < Time.realtimeSinceStartup);
            shown.Add(new KeyValuePair<string, float>(msg, Time.realtimeSinceStartup + seconds));
        }
    }
}

public partial class KeyBinding
{
    public KeyCode primary;
    public KeyBinding(KeyCode k) { primary = k; }
    public bool GetKey() { return Input.GetKey(primary); }
    public bool GetKeyDown() { return Input.GetKeyDown(primary); }
}

public static partial class GameSettings
{
    public static KeyBinding PITCH_UP = new KeyBinding(KeyCode.S), PITCH_DOWN = new KeyBinding(KeyCode.W),
        YAW_LEFT = new KeyBinding(KeyCode.A), YAW_RIGHT = new KeyBinding(KeyCode.D),
        ROLL_LEFT = new KeyBinding(KeyCode.Q), ROLL_RIGHT = new KeyBinding(KeyCode.E),
        THROTTLE_UP = new KeyBinding(KeyCode.LeftShift), THROTTLE_DOWN = new KeyBinding(KeyCode.LeftControl),
        THROTTLE_CUTOFF = new KeyBinding(KeyCode.X), THROTTLE_FULL = new KeyBinding(KeyCode.Z);
}

public partial class AlarmActions
{
    public enum WarpEnum { DoNothing, KillWarp, PauseGame }
    public enum MessageEnum { No, Yes, YesIfOtherVessel }
    public WarpEnum warp; public MessageEnum message; public bool deleteWhenDone, playSound;
    public AlarmActions(WarpEnum warp, MessageEnum message, bool deleteWhenDone, bool playSound)
    { this.warp = warp; this.message = message; this.deleteWhenDone = deleteWhenDone; this.playSound = playSound; }
}

public partial class AlarmTypeRaw
{
    public uint Id;
    internal bool fired;
    public string title, description, vesselName;
    public double ut;
    public uint vesselId;
    public AlarmActions actions;
}

public partial class AlarmClockScenario : ScenarioModule
{
    public static AlarmClockScenario Instance;
    public static Dictionary<uint, AlarmTypeRaw> alarms = new Dictionary<uint, AlarmTypeRaw>();
    static uint nextId = 1;
    public static bool AddAlarm(AlarmTypeRaw a) { if (Instance == null) return false; a.Id = nextId++; alarms[a.Id] = a; return true; }
    public static bool DeleteAlarm(uint id) { return alarms.Remove(id); }
    public static bool AlarmExists(uint id) { return alarms.ContainsKey(id); }

    public override void OnLoad(ConfigNode node)
    {
        alarms.Clear();
        foreach (var n in node.GetNodes("ALARM"))
        {
            var a = new AlarmTypeRaw { Id = uint.Parse(n.GetValue("id")), title = n.GetValue("title"), description = n.GetValue("description"),
                ut = double.Parse(n.GetValue("ut"), CultureInfo.InvariantCulture), vesselId = uint.Parse(n.GetValue("vesselId")), vesselName = n.GetValue("vesselName"),
                fired = n.GetValue("fired") == "True", actions = new AlarmActions((AlarmActions.WarpEnum)Enum.Parse(typeof(AlarmActions.WarpEnum), n.GetValue("warp")),
                    AlarmActions.MessageEnum.Yes, n.GetValue("delete") == "True", false) };
            alarms[a.Id] = a;
            nextId = Math.Max(nextId, a.Id + 1);
        }
    }

    public override void OnSave(ConfigNode node)
    {
        foreach (var a in alarms.Values)
        {
            var n = node.AddNode("ALARM");
            n.AddValue("id", a.Id); n.AddValue("title", a.title); n.AddValue("description", (a.description ?? "").Replace("\n", " "));
            n.AddValue("ut", a.ut.ToString("R", CultureInfo.InvariantCulture)); n.AddValue("vesselId", a.vesselId); n.AddValue("vesselName", a.vesselName);
            n.AddValue("warp", a.actions != null ? a.actions.warp : AlarmActions.WarpEnum.KillWarp); n.AddValue("delete", a.actions != null && a.actions.deleteWhenDone);
            n.AddValue("fired", a.fired);
        }
    }

    /// <summary>Called by the host each frame: a due alarm stops the warp and shows its title.</summary>
    internal static void Step(double now)
    {
        foreach (var a in new List<AlarmTypeRaw>(alarms.Values))
        {
            if (a.fired || a.ut > now) continue;
            a.fired = true;
            if (a.actions == null || a.actions.warp != AlarmActions.WarpEnum.DoNothing) { TimeWarp.fetch.CancelAutoWarp(); TimeWarp.SetRate(0, true, false); }
            ScreenMessages.PostScreenMessage("Alarm: " + a.title, 5);
            if (a.actions != null && a.actions.deleteWhenDone) alarms.Remove(a.Id);
        }
    }
}

public partial class NavWaypoint
{
    public static NavWaypoint fetch = new NavWaypoint();
    public bool IsActive;
    public CelestialBody Body;
    public double Latitude, Longitude;
}

public static partial class CheatOptions
{
    public static bool InfinitePropellant, InfiniteElectricity, NoCrashDamage, UnbreakableJoints, IgnoreMaxTemperature, BiomesVisible,
        AllowPartClipping, NonStrictAttachmentOrientation, IgnoreAgencyMindsetOnContracts, IgnoreKerbalInventoryLimits, IgnoreEVAConstructionMassLimit;
}

public enum TransactionReasons { None, Cheating }

public partial class Funding
{
    public static Funding Instance;
    public double Funds;
    /// <summary>
    /// The reason is ignored and the sum is simply added, with no event fired; the game raises a
    /// funds-changed event.
    /// </summary>
    public void AddFunds(double v, TransactionReasons r) { Funds += v; }
}

public partial class Reputation
{
    public static Reputation Instance;
    internal float rep;
    public static float CurrentRep { get { return Instance != null ? Instance.rep : 0; } }
    /// <summary>
    /// The amount is added as given; the game scales reputation changes with a curve that shrinks
    /// gains as reputation nears its cap.
    /// </summary>
    public void AddReputation(float v, TransactionReasons r) { rep += v; }
}

public partial class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance;
    public float Science;
    public void CheatAddScience(float v) { Science += v; }
}

public static partial class MapView
{
    public static bool MapIsEnabled;
}

public static partial class PlanetariumCamera
{
    public static Camera Camera;
}

namespace KSP.UI.Screens
{
    public partial class ApplicationLauncherButton : MonoBehaviour
    {
        public bool on;
        internal Callback onTrue, onFalse;
        internal Texture texture;
        public void SetTrue(bool makeCall = true) { on = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = true) { on = false; if (makeCall && onFalse != null) onFalse(); }
        /// <summary>The player's click: a lit button goes dark and calls onFalse, a dark one onTrue.</summary>
        internal void Click() { if (on) SetFalse(); else SetTrue(); }
    }

    public partial class ApplicationLauncher : MonoBehaviour
    {
        [Flags] public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
        public static ApplicationLauncher Instance;
        public static bool Ready;
        public List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
        /// <summary>
        /// Only the two toggle callbacks and the texture are kept here; the hover and enable
        /// callbacks and the scenes are ignored, so the button counts as present everywhere, while
        /// the game shows it only in the scenes asked for.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes scenes, Texture texture)
        { var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, texture = texture }; buttons.Add(b); return b; }
        public void RemoveModApplication(ApplicationLauncherButton b) { buttons.Remove(b); }
    }

}

public delegate void Callback();

namespace FinePrint
{
    // KSP's contract add-on namespace, imported by Core.TabsAndGroups.cs; src/ uses none of its types.
    public partial class Waypoint { }
}
