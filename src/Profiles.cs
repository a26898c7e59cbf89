/*
 * Keeps autopilot settings per craft in one config file. The file is loaded into a dictionary the
 * first time any public member needs it, and the whole file is rewritten after each Store or
 * successful Forget. Key derives the lookup name from a vessel. Store writes every public instance
 * field of Settings as an invariant-culture string. Apply feeds stored strings back through
 * Settings.SetField, and CopyFlight copies values directly between two Settings objects. All three
 * skip the fields named in the shared set, so window and UI state never change when a profile is
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace KerbalAutoPilot
{
    /// <summary>Per-craft-name settings store. The key is the vessel name without a trailing " (...)"
    /// and without vessel-type suffixes (" Lander", " Ship", ...). Shared UI state (window position,
    /// opacity, scale, hotkey, tab) is never profiled.</summary>
    public static class Profiles
    {
        /// <summary>
        /// Entries must match Settings field names exactly, because they are compared against
        /// FieldInfo.Name; a name that matches no field has no effect.
        /// </summary>
        private static readonly HashSet<string> shared = new HashSet<string>
        {
            "version", "showWindow", "winX", "winY", "hotkey", "opacity", "solidOnHover", "uiScale",
            "minimized", "tab", "useProfiles"
        };

        /// <summary>
        /// Null until LoadAll first runs; afterwards it is always a dictionary, even an empty one
        /// when the file is missing or unreadable, so a failed load is not retried.
        /// </summary>
        private static Dictionary<string, ConfigNode> table;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string PathCfg
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbalAutoPilot/PluginData/profiles.cfg"); }
        }

        public static string Key(Vessel v)
        {
            if (v == null)
                return string.Empty;
            string s = v.vesselName ?? string.Empty;
            // Only text from " (" onward is cut, and only when it is not at position 0; for
            // example "Mun Lander (2)" becomes "Mun Lander" here.
            int p = s.IndexOf(" (", StringComparison.Ordinal);
            if (p > 0)
                s = s.Substring(0, p);
            string[] suffixes = { " Debris", " Lander", " Probe", " Relay", " Ship", " Rover", " Plane", " Base", " Station" };
            // Suffixes are tested once each in list order, so one can be removed after another
            // only if it comes later in the list: "Foo Base Ship" loses " Ship" then " Base" and
            // gives "Foo", but "Foo Ship Base" gives "Foo Ship".
            foreach (string suf in suffixes)
                if (s.EndsWith(suf, StringComparison.Ordinal))
                    s = s.Substring(0, s.Length - suf.Length);
            return s.Trim();
        }

        private static void LoadAll()
        {
            if (table != null)
                return;
            // Assigned before the try, so that a throwing load still leaves a usable empty table
            // and later calls return early.
            table = new Dictionary<string, ConfigNode>();
            try
            {
                if (!File.Exists(PathCfg))
                    return;
                ConfigNode root = ConfigNode.Load(PathCfg);
                if (root == null)
                    return;
                // Nodes without a craft value are dropped; if two nodes share a craft name, the
                // later one in the file wins.
                foreach (ConfigNode n in root.GetNodes("PROFILE"))
                {
                    string craft = n.GetValue("craft");
                    if (!string.IsNullOrEmpty(craft))
                        table[craft] = n;
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[KAP] profiles load: " + e.Message); }
        }

        private static void SaveAll()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathCfg));
                ConfigNode root = new ConfigNode();
                // The stored PROFILE nodes are added as they are, so the saved file holds exactly
                // the current table.
                foreach (var kv in table)
                    root.AddNode(kv.Value);
                root.Save(PathCfg);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[KAP] profiles save: " + e.Message); }
        }

        public static bool Has(string key)
        {
            LoadAll();
            return !string.IsNullOrEmpty(key) && table.ContainsKey(key);
        }

        public static int Count { get { LoadAll(); return table.Count; } }

        /// <summary>Capture the current Settings into the store under the craft key.</summary>
        public static void Store(string key, Settings s)
        {
            LoadAll();
            if (string.IsNullOrEmpty(key))
                return;
            ConfigNode n = new ConfigNode("PROFILE");
            n.AddValue("craft", key);
            foreach (FieldInfo f in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (shared.Contains(f.Name))
                    continue;
                // Invariant culture makes numbers such as 0.5 come out with a '.' whatever the
                // PC's locale.
                n.AddValue(f.Name, Convert.ToString(f.GetValue(s), Inv));
            }
            // Replaces any previous profile for this craft wholesale, so fields it lacked are now
            // present.
            table[key] = n;
            SaveAll();
        }

        public static void Forget(string key)
        {
            LoadAll();
            if (table.Remove(key))
                SaveAll();
        }

        /// <summary>Apply a stored profile onto the current Settings; false when the craft is unknown.</summary>
        public static bool Apply(string key, Settings s)
        {
            LoadAll();
            ConfigNode n;
            if (string.IsNullOrEmpty(key) || !table.TryGetValue(key, out n))
                return false;
            foreach (FieldInfo f in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // A field missing from the stored node keeps its current value, so an older
                // profile still applies its remaining fields.
                if (shared.Contains(f.Name) || !n.HasValue(f.Name))
                    continue;
                Settings.SetField(s, f, n.GetValue(f.Name));
            }
            return true;
        }

        /// <summary>Copy every non-shared field from one Settings to another.</summary>
        public static void CopyFlight(Settings from, Settings to)
        {
            foreach (FieldInfo f in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (shared.Contains(f.Name))
                    continue;
                // Assigns the field values directly, without the string round trip that Store and
                // Apply use.
                f.SetValue(to, f.GetValue(from));
            }
        }
    }
}
