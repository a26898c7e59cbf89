/*
 * Stand-in for KSP's game-wide services, written for this add-on: add-on and scenario attributes,
 * scenes, the flight globals, time warp, staging, saves, toolbar, input locks, messages, alarms,
 * cheats and career balances. It is not the game.
 */
using System;
using System.Collections.Generic;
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
    public static CelestialBody GetHomeBody() { return Bodies.Find(b => b.bodyName == "Kerbin"); }
}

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
    public Modes Mode { get { return WarpMode; } set { WarpMode = value; } }
    public static void SetRate(int index, bool instant, bool postScreenMessage = true) { CurrentRateIndex = index; }
    public double GetAltitudeLimit(int index, CelestialBody body) { return 0; }
    public void CancelAutoWarp(int lockedRateIndex = -1, bool instant = false) { }
    public void WarpTo(double ut, double maxTimeToRate = 8, double minTimeToRate = 2.5) { }
}

public partial class GamePersistence
{
    public static string SaveGame(string name, string folder, SaveMode mode) { return name; }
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
    public static void RevertToLaunch() { }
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
    public static void PostScreenMessage(string msg, float seconds, ScreenMessageStyle style = ScreenMessageStyle.UPPER_CENTER) { Debug.Printer("[screen] " + msg); }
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
    public void AddFunds(double v, TransactionReasons r) { Funds += v; }
}

public partial class Reputation
{
    public static Reputation Instance;
    float rep;
    public static float CurrentRep { get { return Instance != null ? Instance.rep : 0; } }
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

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public Vector3 WorldToScreenPoint(Vector3 p) { return p; }
    }
}

namespace KSP.UI.Screens
{
    public partial class ApplicationLauncherButton : MonoBehaviour
    {
        public bool on;
        public void SetTrue(bool makeCall = true) { on = true; }
        public void SetFalse(bool makeCall = true) { on = false; }
    }

    public partial class ApplicationLauncher : MonoBehaviour
    {
        [Flags] public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
        public static ApplicationLauncher Instance;
        public static bool Ready;
        public List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes scenes, Texture texture)
        { var b = new ApplicationLauncherButton(); buttons.Add(b); return b; }
        public void RemoveModApplication(ApplicationLauncherButton b) { buttons.Remove(b); }
    }

}

public delegate void Callback();

namespace FinePrint
{
    // KSP's contract add-on namespace, imported by Core.9.cs; src/ uses none of its types.
    public partial class Waypoint { }
}
