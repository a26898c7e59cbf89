/*
 * Holds every tuning value as a public field with its default initialiser. Load, Save and
 * ResetDefaults all walk typeof(Settings).GetFields(), so a new public field is saved, loaded and
 * resettable with no other change, and renaming one drops its stored value. Load matches stored
 * values to fields by exact name and then runs version migrations; Save writes every field under a
 * KAP node. A fresh Settings instance supplies defaults for both migration and reset.
 */
using System;
using System.IO;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
namespace KerbalAutoPilot
{
    /// <summary>
    /// Every tuning knob lives here. Persisted to GameData/KerbalAutoPilot/PluginData/settings.cfg
    /// so they survive save changes.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Saved and loaded like any other field. Load zeroes it before reading and stamps 8 after
        /// migrating, so a new migration must raise this default and that stamp together.
        /// </summary>
        public int version = 8;                        // settings format, used to migrate old files

        // window
        public bool showWindow = true, minimized = false;
        public float winX = 300, winY = 100;
        public int tab = 0;
        public KeyCode hotkey = KeyCode.P;
        public double opacity = 0.92;                  // window transparency 0.3..1.0
        public bool solidOnHover = true;               // interactive while cursor is over the window
        public double uiScale = 1.0;                   // overall UI size multiplier

        // attitude while powered
        public bool useSas;                            // use the stock autopilot when it can hold it
        public double slewAtmo = 5, slewSpace = 30;    // deg/s cap in air / vacuum
        public double overrideSeconds = 1.0;           // pilot pause after touching the controls
        public double steerStrength = 1.0;             // 0.5..2 - how hard we apply torque

        // closed-loop steering controller
        public bool useRcs = true;
        public double rcsOnAngle = 3;
        public double ctlStoppingTime = 2.0;           // tau
        public double ctlPosKp = 2.03;                 // outer angle-loop gain (rad/s per rad)
        public double ctlVelKp = 7.98;                 // inner rate-loop gain
        public double ctlSoften = 0.5;                 // zone fraction where gains ramp from zero
        public double ctlRollRange = 5.0;
        public double ctlFlexFilter = 0.3;
        public bool ctlWobbleDamp = true;

        // Global throttle ceiling.
        public double maxThrottle = 100.0;

        // ascent
        public double ascAlt = 80000, ascHdg = 90;
        public bool autoTurn = true;
        public double turnStartAlt = 3500, turnSpeed = 100, turnEndAlt = 60000, turnShape = 0.4;
        /// <summary>
        /// Fields without an initialiser start at 0 or false, and ResetDefaults restores those
        /// values.
        /// </summary>
        public double turnEndAngle, verticalRoll, turnRoll, maxTwr;
        public double maxAoA = 10, aoaFadeQ = 2.5;
        public bool forceRoll = true;
        public double rollAltitude = 50, maxQ = 25, correctiveGain = 0.6;
        public bool correctiveSteering;
        public bool autoCirc = true;
        public bool circNow, directInsertion;
        public bool useProfiles = true;
        public bool stiffenRocket = true;
        public bool stageEarly = true;
        public bool jettisonEarly = true;
        public bool preAlign = true;                   // roll into azimuth before lift-off
        public double preAlignQ = 1;

        // auto-staging
        public bool autoStage = true;
        public int stageLimit;                         // last stage number to auto-fire
        public double stageDelay = 1.0;                // quiet time after any stage event

        // time warp
        public bool autoWarp = true;
        public double warpToLead = 30;                 // stop this many seconds early
        public bool burnWarp = true;
        public double burnWarpMax = 10;
        public double warpLead = 30;
        public double coastWarpMax = 4;
        public double burnTolerance = 0.1;

        // alignment
        public double burnAlign = 5;
        public double burnStopAngle = 15;

        // landing
        public double touchdownSpeed = 1.5;
        public bool landPickSite = true;               // sunlit, flat site instead of the node's ballistic point
        public double landMinSun = 20, landMaxSlope = 6;
        public double landDivert = 150;
        public double landMaxPlane = 15;
        public double landAirLead = 2;
        public double brakeMargin = 1.15;
        public double finalAlt = 120;
        public double maxTilt = 25;
        public bool useChutes = true, deployGear = true;
        public bool aerobrake, landReturn;
        public double reentryPeKm;

        // rendezvous and docking
        public double dockSpeed = 1, dockFinalSpeed = 0.2, dockRcsGain = 1;
        public double dockSafeDist;
        public bool dockForceRoll;
        public double dockRoll;
        public bool tdeEnabled = true;
        public double tdeWait = 5;
        public double tdeSepDist = 15, tdeSepSpeed = 2, tdeExtractDist = 30;
        public bool tdeLockStaging = true;
        public double rdvDistance = 100;               // distance to stop at from the target
        public double rdvMaxClosing = 15;              // m/s, ceiling during the final run-in
        public double rdvMaxPhasing = 5;               // how many orbits to wait for a phasing window
        public double lrMaxWaitH = 24, lrLead = 8;
        public bool lrDock = true;
        public double rdvPlaneTol = 0.1;               // degrees; above this we change planes first

        // lunar missions
        public bool apolloLanding = true;
        public bool apolloReturn = true;
        public int gimbalMode = 1;
        public bool alarms = true;
        public bool mapMarkers = true;
        public bool arriveEquatorial = true;
        public double planeFixMax = 150;
        public double surfaceStay = 30, lmOrbitBelow = 12e3;
        public int lmCrew = 2;
        public double lmAscentTime = 240, lmDownrange = 12, lmExtraLead = 10;
        public bool jettisonBeforeEntry = true;

        public void Load()
        {
            // If reading throws, a warning is logged, fields set before the exception keep their
            // new values, and migration below still runs.
            try
            {
                string path = PathCfg;
                // A missing file returns from the whole method, so the migrations are skipped and
                // the defaults, with version 8, stay.
                if (!File.Exists(path)) return;
                ConfigNode root = ConfigNode.Load(path);
                // Accepts values nested in a KAP node, as Save writes them, or a flat file.
                ConfigNode n = root != null && root.HasNode("KAP") ? root.GetNode("KAP") : root;
                if (n == null) return;
                // A file without a version value is treated as the oldest format and gets every
                // migration below.
                version = 0;
                // Fields are looked up by exact name; names absent from the file keep their
                // defaults.
                foreach (FieldInfo f in typeof(Settings).GetFields())
                    if (n.HasValue(f.Name)) SetField(this, f, n.GetValue(f.Name));
            }
            catch (Exception e) { Debug.LogWarning("[KAP] settings load: " + e.Message); }

            // Keep values that still mean what the user asked for, but reset parameters whose
            // old meaning changed.
            if (version < 3)
            {
                // Files older than format 3 have these values replaced with fresh defaults
                // outright.
                Settings d = new Settings();
                useSas = d.useSas;
                slewAtmo = d.slewAtmo; slewSpace = d.slewSpace; maxTwr = d.maxTwr; maxAoA = d.maxAoA;
                turnSpeed = d.turnSpeed; turnShape = d.turnShape; steerStrength = d.steerStrength;
            }
            if (version < 5) directInsertion = false;
            if (version < 6)
            {
                // Later steps correct only values still in an old range. Example: a version 6 file
                // with maxAoA 5 and landMinSun 10 loads them as 10 and 20.
                if (tdeSepSpeed <= 0.5) tdeSepSpeed = 2;
                if (tdeWait >= 20) tdeWait = 5;
            }
            if (version < 7 && maxAoA <= 5) maxAoA = 10;
            if (version < 8 && landMinSun <= 10) landMinSun = 20;
            version = 8;
        }

        public static void SetField(Settings target, FieldInfo f, string s)
        {
            // A value that fails to parse is swallowed, and the field keeps its previous value.
            try
            {
                // Only bool, double, float, int and KeyCode are parsed; other field types are
                // ignored. Numbers use the invariant culture so a decimal point reads the same in
                // every locale, and KeyCode is read by its enum name.
                if (f.FieldType == typeof(bool)) f.SetValue(target, bool.Parse(s));
                else if (f.FieldType == typeof(double)) f.SetValue(target, double.Parse(s, Inv));
                else if (f.FieldType == typeof(float)) f.SetValue(target, float.Parse(s, Inv));
                else if (f.FieldType == typeof(int)) f.SetValue(target, int.Parse(s, Inv));
                else if (f.FieldType == typeof(KeyCode)) f.SetValue(target, (KeyCode)Enum.Parse(typeof(KeyCode), s));
            }
            catch (Exception) { }
        }

        public void Save()
        {
            try
            {
                // The directory is created first so the first save also works.
                Directory.CreateDirectory(Path.GetDirectoryName(PathCfg));
                ConfigNode root = new ConfigNode();
                ConfigNode n = root.AddNode("KAP");
                // Every public field is written, window position and version included, in forms
                // SetField reads back, such as True and enum names.
                foreach (FieldInfo f in typeof(Settings).GetFields())
                    n.AddValue(f.Name, Convert.ToString(f.GetValue(this), Inv));
                root.Save(PathCfg);
            }
            catch (Exception e) { Debug.LogWarning("[KAP] settings save: " + e.Message); }
        }

        /// <summary>
        /// Shared by Save and SetField, so numbers round-trip regardless of the player's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        private static string PathCfg { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbalAutoPilot/PluginData/settings.cfg"); } }

        /// <summary>Reset named fields to their constructor defaults.</summary>
        public void ResetDefaults(params string[] prefixes)
        {
            // Defaults come from a fresh instance, so they are always the initialisers above.
            Settings d = new Settings();
            foreach (FieldInfo f in typeof(Settings).GetFields())
            {
                // Window layout fields are never reset.
                if (f.Name == "winX" || f.Name == "winY" || f.Name == "showWindow" || f.Name == "tab" || f.Name == "minimized") continue;
                // With no prefixes, every other field resets; otherwise a field resets when its
                // name starts with any prefix. Example: ResetDefaults("rdv") resets rdvDistance,
                // rdvMaxClosing, rdvMaxPhasing and rdvPlaneTol.
                bool hit = prefixes == null || prefixes.Length == 0;
                if (!hit) foreach (string p in prefixes) if (f.Name.StartsWith(p)) { hit = true; break; }
                if (hit) f.SetValue(this, f.GetValue(d));
            }
        }
    }
}
