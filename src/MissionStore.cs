/*
 * Keeps a static map from vessel persistentId to one mission ConfigNode. Load replaces the whole
 * map from the MISSION child nodes of a scenario node. Save first drops ids that match no current
 * vessel, then writes a renamed copy of each entry tagged with its vessel id.
 */
using System.Collections.Generic;

namespace KerbalAutoPilot
{
    // Holds one saved mission per vessel while a flight is running. Persisted to the save file
    // by the KapScenario module so missions survive quitting and reloading.
    public static class MissionStore
    {
        static readonly Dictionary<uint, ConfigNode> missions = new Dictionary<uint, ConfigNode>();

        public static void Put(uint vesselId, ConfigNode n) { if (n != null) missions[vesselId] = n; }
        public static void Remove(uint vesselId)            { missions.Remove(vesselId); }
        public static bool TryGet(uint vesselId, out ConfigNode n) { return missions.TryGetValue(vesselId, out n); }
        public static bool Has(uint vesselId) { return missions.ContainsKey(vesselId); }

        public static void Load(ConfigNode node)
        {
            missions.Clear();
            if (node == null) return;
            foreach (ConfigNode m in node.GetNodes("MISSION"))
            {
                uint id;
                // Nodes whose vessel value is missing or is not a uint are skipped, and a repeated
                // id keeps the last node read.
                if (uint.TryParse(m.GetValue("vessel"), out id)) missions[id] = m;
            }
        }

        public static void Save(ConfigNode node)
        {
            // Forget vessels that no longer exist (destroyed/recovered with a mission running).
            List<uint> gone = new List<uint>();
            // With a null or empty vessel list nothing is pruned, so every stored mission is kept
            // rather than wiped.
            if (FlightGlobals.Vessels != null && FlightGlobals.Vessels.Count > 0)
                foreach (uint id in missions.Keys)
                {
                    bool found = false;
                    foreach (Vessel v in FlightGlobals.Vessels)
                        if (v != null && v.persistentId == id) { found = true; break; }
                    if (!found) gone.Add(id);
                }
            foreach (uint id in gone) missions.Remove(id);

            foreach (KeyValuePair<uint, ConfigNode> kv in missions)
            {
                // Writing a copy leaves the stored node untouched while the name and vessel value
                // are forced onto the written one.
                ConfigNode copy = kv.Value.CreateCopy();
                copy.name = "MISSION";
                copy.SetValue("vessel", kv.Key.ToString(), true);
                node.AddNode(copy);
            }
        }
    }
}
