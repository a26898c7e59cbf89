using System;
using System.IO;
using KerbalAutoPilot;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KerbalAutoPilot.Tests
{
    public class SettingsTests
    {
        static string GameFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kap-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            KSPUtil.ApplicationRootPath = dir;
            return dir;
        }

        [Fact]
        public void SaveThenLoadKeepsChangedValues()
        {
            string dir = GameFolder();
            var s = new Settings { ascAlt = 123456, autoCirc = false, hotkey = KeyCode.K, ctlPosKp = 3.25 };
            s.Save();
            Assert.True(File.Exists(dir + "GameData/KerbalAutoPilot/PluginData/settings.cfg"));
            var back = new Settings();
            back.Load();
            Assert.Equal(123456, back.ascAlt);
            Assert.False(back.autoCirc);
            Assert.Equal(KeyCode.K, back.hotkey);
            Assert.Equal(3.25, back.ctlPosKp);
        }

        [Fact]
        public void OldFileIsMigrated()
        {
            string dir = GameFolder();
            Directory.CreateDirectory(dir + "GameData/KerbalAutoPilot/PluginData");
            File.WriteAllText(dir + "GameData/KerbalAutoPilot/PluginData/settings.cfg", "version = 6\nmaxAoA = 5\nlandMinSun = 10\nascAlt = 90000\n");
            var s = new Settings();
            s.Load();
            Assert.Equal(10, s.maxAoA);
            Assert.Equal(20, s.landMinSun);
            Assert.Equal(90000, s.ascAlt);
            Assert.Equal(8, s.version);
        }

        [Fact]
        public void JsonAndFormParsing()
        {
            string j = new Json().S("name", "a \"b\"\n").B("ok", true).I("n", 3).D("x", 1.5).ToString();
            Assert.Equal("{\"name\":\"a \\\"b\\\"\\n\",\"ok\":true,\"n\":3,\"x\":1.5}", j);
            var f = RemoteServer.ParseForm("a=go+up&x%3Dy=1&flag&a=again");
            Assert.Equal("again", f["a"]);
            Assert.Equal("1", f["x=y"]);
            Assert.Equal("", f["flag"]);
        }
    }
}
