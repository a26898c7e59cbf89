using System;
using System.IO;

namespace KerbalAutoPilot.Tests
{
    // A fresh game folder for each test: the save, and remote.cfg pointing the phone link's probe
    // address at this machine.
    static class TestGame
    {
        internal static Host Load(string saveText)
        {
            string dir = Path.Combine(Path.GetTempPath(), "kap-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "GameData/KerbalAutoPilot/PluginData"));
            File.WriteAllText(Path.Combine(dir, "GameData/KerbalAutoPilot/PluginData/remote.cfg"), "probe = 127.0.0.1\n");
            File.WriteAllText(Path.Combine(dir, "s.sfs"), saveText);
            return Host.Load(Path.Combine(dir, "s.sfs"));
        }

        // The example's sample save.
        internal static string Pad()
        {
            string d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "example/pad.sfs"))) d = Path.GetDirectoryName(d);
            return File.ReadAllText(Path.Combine(d, "example/pad.sfs"));
        }
    }
}
