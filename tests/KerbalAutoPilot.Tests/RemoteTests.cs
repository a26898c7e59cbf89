/*
 * Plays the phone link over loopback. Start writes a free port into remote.cfg and loads the saved
 * game again so the link reads it. Pairing with the code gives a token, sent in the X-KAP-Token
 * header (or as t), and each JSON reply is checked field by field. Cmd wraps /cmd and marks a
 * failed command with a leading "!". Dispose quits the game after each test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using KerbalAutoPilot;
using KSP.UI.Screens;
using Xunit;

namespace KerbalAutoPilot.Tests
{
    // The phone link as a phone uses it: HTTP and UDP on 127.0.0.1, at a free port set in remote.cfg.
    public class RemoteTests : IDisposable
    {
        /// <summary>
        /// One client serves every test; the 10 s timeout bounds a request that gets no answer.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        Host h;
        int port;
        string token;

        // A fresh game (the link reads remote.cfg once, at start-up), its remote.cfg holding a free port.
        Host Start(string save = null, bool on = true)
        {
            // The port must be in remote.cfg before Host.Load, because the link reads the file
            // only at start-up. The game is loaded and quit once before the file is written.
            TestGame.Load(save ?? TestGame.Pad()).Quit();
            // Binding port 0 lets the system pick a free port, which is read back and released for
            // the link to take.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Appended, so these keys follow anything already in the file. UDP discovery answers
            // on port + 1.
            File.AppendAllText(KSPUtil.ApplicationRootPath + "GameData/KerbalAutoPilot/PluginData/remote.cfg", "enabled = " + on + "\nport = " + port + "\n");
            h = Host.Load(KSPUtil.ApplicationRootPath + "s.sfs");
            h.Run(0.5);
            return h;
        }

        public void Dispose() { if (h != null) h.Quit(); }

        // A request; until the answer comes the game runs 50 frames a second, as it does in play,
        // or none while it is busy.
        (int code, string body) Get(string path, string tok = null, string form = null, bool busy = false)
        {
            // With a form the request is a POST with a url-encoded body; otherwise it is a GET.
            var q = new HttpRequestMessage(form != null ? HttpMethod.Post : HttpMethod.Get, "http://127.0.0.1:" + port + path);
            if (form != null) q.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            if (tok != null) q.Headers.Add("X-KAP-Token", tok);
            var t = http.SendAsync(q);
            // Polls every 20 ms, so the Result reads below only run once the task has finished. A
            // timeout or refused connection surfaces as an exception from Result.
            while (!t.IsCompleted) { if (!busy) h.Frame(); System.Threading.Thread.Sleep(20); }
            return ((int)t.Result.StatusCode, t.Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Returns one top-level JSON property as text. Booleans come back as True or False,
        /// numbers as written, and strings without quotes. A missing property throws.
        /// </summary>
        static string Field(string json, string name) { return JsonDocument.Parse(json).RootElement.GetProperty(name).ToString(); }

        /// <summary>
        /// The current pairing code is read straight from RemoteServer, and the token kept for
        /// later calls.
        /// </summary>
        void Pair() { token = Field(Get("/pair?code=" + RemoteServer.pairCode).body, "token"); }

        // A /cmd; the message, with "!" in front when ok is false.
        string Cmd(string q)
        {
            var (code, body) = Get("/cmd?" + q, token);
            Assert.Equal(200, code);
            // A refused command still answers 200, with ok false; only then does the "!" go in
            // front.
            return (Field(body, "ok") == "True" ? "" : "!") + Field(body, "msg");
        }

        [Fact]
        public void TheSettingsTabTurnsTheLinkOnAndPairsAPhone()
        {
            Start(on: false);
            h.Click("Settings");
            Assert.Null(h.Click("Let the KAP Remote phone app connect"));
            // The six-digit pairing code is read off the settings screen.
            string code = Regex.Match(h.Screen(), @"Pairing code\s+(\d{6})").Groups[1].Value;
            Assert.Contains(":" + port, h.Screen());
            Assert.Contains("enabled = True", File.ReadAllText(KSPUtil.ApplicationRootPath + "GameData/KerbalAutoPilot/PluginData/remote.cfg"));

            var (c, ping) = Get("/ping");
            Assert.Equal(200, c);
            Assert.Equal("KerbalAutoPilot", Field(ping, "app"));
            using (var u = new UdpClient())
            {
                u.Client.ReceiveTimeout = 5000;
                // The probe KAP? sent to port + 1 must be answered with KAP, the HTTP port, and
                // more after a bar.
                u.Send(Encoding.UTF8.GetBytes("KAP?"), 4, "127.0.0.1", port + 1);
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.StartsWith("KAP|" + port + "|", Encoding.UTF8.GetString(u.Receive(ref from)));
            }
            // Without a token /status is refused, and a wrong code is refused as well.
            Assert.Equal(403, Get("/status").code);
            Assert.Equal(403, Get("/pair?code=000000").code);
            var (pc, pair) = Get("/pair?code=" + code + "&device=phone");
            Assert.Equal(200, pc);
            string tok = Field(pair, "token");
            Assert.Matches("^[0-9a-f]{32}$", tok);
            var (sc, status) = Get("/status", tok);
            Assert.Equal(200, sc);
            Assert.Equal("Kerbal Two", Field(status, "vessel"));
            Assert.Equal("PRELAUNCH", Field(status, "situation"));
            Assert.InRange(double.Parse(Field(status, "dvStage"), System.Globalization.CultureInfo.InvariantCulture), 1500, 2500);   // the first stage's
            // The token is also accepted as the t query parameter.
            Assert.Equal(200, Get("/log?t=" + tok).code);
            Assert.Equal("Unknown request /nope", Field(Get("/nope", tok).body, "msg"));
            var bodies = JsonDocument.Parse(Get("/bodies", tok).body).RootElement.GetProperty("bodies");
            Assert.Contains(bodies.EnumerateArray(), b => b.GetProperty("name").GetString() == "Kerbin" && b.GetProperty("home").GetBoolean());
            h.Frame();
            // A frame after the requests, the settings show the phone as last heard from loopback.
            Assert.Contains("Phone  last heard from 127.0.0.1", h.Screen());

            // Unpairing takes the code off the screen and revokes the token already handed out.
            Assert.Null(h.Click("Unpair all phones"));
            Assert.DoesNotContain("Pairing code  " + code, h.Screen());
            Assert.Equal(403, Get("/status", tok).code);
            // The same toggle turns the link off, so new connections to the port are refused.
            Assert.Null(h.Click("Let the KAP Remote phone app connect"));
            Assert.False(RemoteServer.Running);
            Assert.ThrowsAny<Exception>(() => new TcpClient("127.0.0.1", port));
            // While another listener holds the port, turning the link on fails, and the screen
            // names the port.
            var other = new TcpListener(IPAddress.Any, port);
            other.Start();
            h.Click("Let the KAP Remote phone app connect");
            other.Stop();
            Assert.False(RemoteServer.Running);
            Assert.Contains("Couldn't open port " + port + ": ", h.Screen());
        }

        [Fact]
        public void TheFifthWrongCodeLocksPairingEvenForTheRightOne()
        {
            Start();
            // Four wrong codes and one request with no code make five failures. After that, even
            // the right code gets 429.
            for (int i = 0; i < 4; i++) Assert.Equal(403, Get("/pair?code=1").code);
            Assert.Equal(403, Get("/pair").code);
            var (c, body) = Get("/pair?code=" + RemoteServer.pairCode);
            Assert.Equal(429, c);
            Assert.Equal("Too many wrong codes. Try again in a minute.", Field(body, "msg"));
        }

        [Fact]
        public void ThePhoneStartsAMissionReadsItsLogAndStopsIt()
        {
            Start();
            Pair();
            Assert.Equal("0", Field(Get("/log", token).body, "count"));
            Assert.Equal("!No command", Cmd("a="));
            Assert.Equal("!Unknown command fly", Cmd("a=fly"));
            // Lower-case mun is not taken as a destination.
            Assert.Equal("!Pick where to go", Cmd("a=go&dest=mun"));
            // alt is in km: 20.5 shows as 20500 in status, and ret=on and aero=0 show as
            // landReturn True and aerobrake False.
            Assert.Equal("Mission to Mun started", Cmd("a=go&dest=Mun&goal=land&alt=20.5&ret=on&aero=0"));
            h.Run(1);
            var st = Get("/status", token).body;
            Assert.Equal("True", Field(st, "missionRunning"));
            Assert.Equal("Land", Field(st, "goal"));
            Assert.Equal("20500", Field(st, "missionAlt"));
            Assert.Equal("True", Field(st, "landReturn"));
            Assert.Equal("False", Field(st, "aerobrake"));
            var log = Get("/log", token).body;
            Assert.Equal(Field(st, "missionId"), Field(log, "id"));
            Assert.Contains("Mission: land on Mun", log);
            // The query says stop with a bad token. The form's pausebetween and real token are
            // what count.
            Assert.Equal("Will pause before each step", Field(Get("/cmd?a=stop&t=x", null, "a=pausebetween&t=" + token).body, "msg"));   // the body wins
            Assert.Equal("Won't pause between steps", Cmd("a=pausebetween"));
            Assert.Equal("Carrying on", Cmd("a=continue"));
            Assert.Equal("Stopped", Cmd("a=stop"));
            Assert.Equal("IDLE", Core.Instance.ActiveName);
            Assert.Equal("!No mission running", Cmd("a=continue"));
            Assert.Equal("Returning to Kerbin", Cmd("a=home"));
            h.Run(1);
            Assert.Equal("True", Field(Get("/status", token).body, "missionRunning"));   // just off the pad, not on Kerbin: back up to orbit first
        }

        [Fact]
        public void ThePhoneWorksTheShipOnThePad()
        {
            Start();
            Pair();
            // On the pad, landing and circularizing are refused, and exec needs a node.
            Assert.Equal("!Already landed", Cmd("a=land"));
            Assert.Equal("!On the ground", Cmd("a=circnow"));
            Assert.Equal("!No manoeuvre node", Cmd("a=exec"));
            Assert.Equal("GEAR on", Cmd("a=ag&v=gear"));
            Assert.Equal("3 on", Cmd("a=ag&v=3"));
            // Action groups accept gear and the number 3 but refuse 11.
            Assert.Equal("!Unknown group", Cmd("a=ag&v=11"));
            // A throttle of 1.7 is clamped to 100%, while a non-number is refused.
            Assert.Equal("Throttle 100%", Cmd("a=throttle&v=1.7"));
            Assert.Equal(1f, FlightInputHandler.state.mainThrottle);
            Assert.Equal("!Bad throttle", Cmd("a=throttle&v=half"));
            // The game busy past the 4 s wait: the phone hears so, and the command never runs later.
            Assert.Equal("The game didn't answer (paused or loading?)", Field(Get("/cmd?a=throttle&v=0.5", token, busy: true).body, "msg"));
            h.Run(1);
            // The timed-out 0.5 throttle never arrives, so the throttle stays at 1.
            Assert.Equal(1f, FlightInputHandler.state.mainThrottle);
            Assert.Equal("Saved", Cmd("a=set&k=equatorial&v=0"));
            // Setting equatorial to 0 clears arriveEquatorial in the config.
            Assert.False(Core.Instance.cfg.arriveEquatorial);
            Assert.Equal("!Unknown setting", Cmd("a=set&k=maxQ&v=1"));
            Assert.Equal("Quicksaved", Cmd("a=quicksave"));
            Assert.True(File.Exists(KSPUtil.ApplicationRootPath + "quicksave.sfs"));
            // On the pad rate warps count as in the air, so they are refused. Rate 8 is out of
            // range, and a warp with no v is unknown.
            Assert.Equal("!In the air: only physics warp (use Faster)", Cmd("a=warp&v=rate:3"));
            Assert.Equal("!Bad warp rate", Cmd("a=warp&v=rate:8"));
            Assert.Equal("!Unknown warp", Cmd("a=warp"));
            Assert.Equal("Launching", Cmd("a=launch"));
            h.Run(3);
            // Launching has moved the current stage to 3, and the stage command takes it to 2.
            Assert.Equal(3, StageManager.CurrentStage);
            Assert.Equal("Staged", Cmd("a=stage"));
            Assert.Equal(2, StageManager.CurrentStage);
            // In the air "faster" goes to physics warp, as the game does by itself.
            Assert.Equal("Faster", Cmd("a=warp&v=faster"));
            // From 1x, faster in the air gives physics warp at 2x.
            Assert.Equal(2f, TimeWarp.CurrentRate);
            Assert.Equal(TimeWarp.Modes.LOW, TimeWarp.WarpMode);
            Assert.Equal("ABORT", Cmd("a=abort"));
            Assert.True(FlightGlobals.ActiveVessel.ActionGroups[KSPActionGroup.Abort]);
        }

        [Fact]
        public void ThePhoneBurnsAndWarpsInOrbit()
        {
            // The save text's semicolons become newlines before it is loaded.
            Start(FlightTests.Game(FlightTests.Ship("Orbiter", "Kerbin", 750000, 0.06, 0, FlightTests.Pod("crew = Val;") + FlightTests.P("Tank", 0, 0.25, -1.2, FlightTests.Fuel)
                + FlightTests.P("Engine", 1, 0.5, -2.3, FlightTests.M("ModuleEngines", "maxThrust = 60;isp = 345;EngineIgnited = True;")))).Replace(";", "\n"));
            Pair();
            Assert.Equal("!No change of sphere of influence ahead", Cmd("a=warp&v=soi"));
            // Rate 7, 100000x, needs the ship above 1.12 Mm here, and it is lower.
            Assert.Equal("!Too low for 100000x here (needs 1.12 Mm)", Cmd("a=warp&v=rate:7"));
            Assert.Equal("Warp 10x", Cmd("a=warp&v=rate:2"));
            h.Run(0.5);
            // After half a second the warp is at rate index 2, the 10x asked.
            Assert.Equal(2, TimeWarp.CurrentRateIndex);
            Assert.Equal("Slower", Cmd("a=warp&v=slower"));
            Assert.Equal("Warp stopped", Cmd("a=warp&v=stop"));
            Assert.Equal("Warping to apoapsis", Cmd("a=warp&v=ap"));
            Assert.Equal("Warp stopped", Cmd("a=warp&v=stop"));
            Assert.Equal("Circularizing at apoapsis", Cmd("a=circap"));
            // circap puts a node at apoapsis and starts burning it, and stop ends the burn but
            // keeps the node.
            Assert.Equal("BURN", Core.Instance.ActiveName);
            Assert.Equal("Stopped", Cmd("a=stop"));
            Assert.Equal("Warping to the burn", Cmd("a=warp&v=node"));
            // Frames run, at most 5000, until the warp falls back to 1x, which must leave the node
            // 30 to 40 s ahead.
            for (int i = 0; i < 5000 && TimeWarp.CurrentRateIndex > 0; i++) h.Frame();
            Assert.InRange(FlightGlobals.ActiveVessel.patchedConicSolver.maneuverNodes[0].UT - Planetarium.UT, 30, 40);
            Assert.Equal("Executing the next node", Cmd("a=exec"));
            Assert.StartsWith("Circularizing now (", Cmd("a=circnow"));
            // After exec and circnow the ship still has exactly one node.
            Assert.Single(FlightGlobals.ActiveVessel.patchedConicSolver.maneuverNodes);
            Assert.Equal("Landing", Cmd("a=land"));
            Assert.Equal("LANDING", Core.Instance.ActiveName);
            // In orbit, launch is refused.
            Assert.Equal("!Already in orbit", Cmd("a=launch"));
        }
    }
}
