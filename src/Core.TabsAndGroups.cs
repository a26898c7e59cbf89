/*
 * Holds the flight computer's tab names and the ten custom action groups, kept in a fixed order.
 * Both are static, read-only arrays shared by every Core instance.
 */
using UnityEngine;
using KSP.UI.Screens;
using FinePrint;

namespace KerbalAutoPilot
{
    public partial class Core : MonoBehaviour
    {
        /// <summary>
        /// Tab titles in display order, so a tab's index in this array matches its position on
        /// screen.
        /// </summary>
        private static readonly string[] tabs =
            {"Mission", "Launch", "Maneuver", "Land", "Docking", "Attitude", "Warp", "Tune", "Info", "Cheats", "Settings"};

        // The ten custom action groups
        private static readonly KSPActionGroup[] customGroups =
        {
            KSPActionGroup.Custom01, KSPActionGroup.Custom02, KSPActionGroup.Custom03, KSPActionGroup.Custom04,
            KSPActionGroup.Custom05, KSPActionGroup.Custom06, KSPActionGroup.Custom07, KSPActionGroup.Custom08,
            KSPActionGroup.Custom09, KSPActionGroup.Custom10
        };
    }
}
