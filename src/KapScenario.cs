/*
 * Connects the game's scenario load and save to MissionStore. Loading replaces the stored
 * missions, and saving first lets any running Core instance sync its missions into the store
 * before writing them out.
 */
namespace KerbalAutoPilot
{
    // Persists running missions per save. The scenario is saved in each of the scenes below, so a
    // vessel controlled in Flight is preserved when the player leaves the flight.
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.TRACKSTATION,
                 GameScenes.SPACECENTER, GameScenes.EDITOR)]
    public class KapScenario : ScenarioModule
    {
        public override void OnLoad(ConfigNode node) { MissionStore.Load(node); }
        public override void OnSave(ConfigNode node)
        {
            if (Core.Instance != null) Core.Instance.SyncMissionStore();
            MissionStore.Save(node);
        }
    }
}
