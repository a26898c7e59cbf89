/*
 * Runs a small HTTP server that returns JSON and a UDP discovery responder, both on background
 * threads, while the Unity main thread does all game work. Requests are parsed on pool threads and
 * routed: /ping and /pair need no token, and every other path needs the token that a correct
 * pairing code hands out. Read endpoints return strings that Update republishes every 0.4 s
 * through volatile fields. /cmd queues a Cmd and waits on its event until Update runs it and
 * signals the result. Port, enabled flag, token, code and probe address persist in remote.cfg,
 * read once in Awake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace KerbalAutoPilot
{
    /// <summary>The phone link. A tiny HTTP server inside KSP, so plain mobile browsers can control
    /// the autopilot over the local network: no app, no install, nothing on the phone.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class RemoteServer : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake and cleared in OnDestroy; Running and SetEnabled act only through
        /// it.
        /// </summary>
        public static RemoteServer Instance;

        public const int DefaultPort = 8778;

        // Saved in PluginData/remote.cfg: enabled, port, phone token, pairing code and the probe
        // address that LocalAddress routes towards.
        public static int port = DefaultPort;
        public static string probeAddress = "192.168.255.255";
        /// <summary>
        /// The wanted state, saved to disk; whether a listener is actually open is given by
        /// Running.
        /// </summary>
        public static bool serverOn;
        /// <summary>
        /// 32 lowercase hex characters from NewToken; /pair hands it out, and Route compares it on
        /// every request after /pair.
        /// </summary>
        private static string token = string.Empty;
        public static string pairCode = string.Empty;
        public static string lastClient = string.Empty;
        public static string lastError = string.Empty;
        /// <summary>Seconds since 2020-01-01 of the last phone request; -1 until a phone has come.</summary>
        public static double lastRequestAt = -1;

        /// <summary>
        /// False after a failed bind even when serverOn is true, because StartServer leaves
        /// listener null on failure.
        /// </summary>
        public static bool Running { get { return Instance != null && Instance.listener != null; } }

        private static string CfgPath
        {
            get { return KSPUtil.ApplicationRootPath + "GameData/KerbalAutoPilot/PluginData/remote.cfg"; }
        }

        private TcpListener listener;
        private Thread acceptThread;
        private Thread udpThread;
        private UdpClient udp;
        /// <summary>
        /// Volatile so that the accept and UDP loops see StopServer's write and leave.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Written on the main thread and read by pool threads; each update replaces the whole
        /// string reference, so a reader gets either the old or the new JSON. The start values are
        /// valid JSON for requests that arrive before the first BuildStatus.
        /// </summary>
        private volatile string statusJson = "{\"scene\":\"LOADING\"}";
        private volatile string bodiesJson = "[]";
        private volatile string logJson = "{\"id\":0,\"lines\":[]}";
        private volatile string pcName = string.Empty;
        /// <summary>
        /// Unscaled time at which Update may next rebuild the status.
        /// </summary>
        private float nextStatus;

        /// <summary>
        /// Every access is under lock(cmds); pool threads enqueue and the main thread dequeues.
        /// </summary>
        private readonly Queue<Cmd> cmds = new Queue<Cmd>();

        private class Cmd
        {
            public Dictionary<string, string> args;
            public string result;
            /// <summary>
            /// Signalled by Update or StopServer only after result has been set.
            /// </summary>
            public ManualResetEvent done = new ManualResetEvent(false);
            /// <summary>Set when the phone was told it failed while it still waited in the queue.</summary>
            public bool dropped;
        }

        // ----- lifecycle -----

        private void Awake()
        {
            // A second instance destroys itself, so the one kept across scenes stays the single
            // server.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // Keeps the listener and threads alive across scene changes.
            DontDestroyOnLoad(gameObject);
            Load();
            // Falls back to "PC" if the machine name can't be read; the name is sent by /ping,
            // /pair, status and discovery.
            try { pcName = Environment.MachineName; } catch { pcName = "PC"; }
            if (serverOn)
                StartServer();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                StopServer();
                Instance = null;
            }
        }

        private void OnApplicationQuit()
        {
            StopServer();
        }

        private static void Load()
        {
            try
            {
                if (File.Exists(CfgPath))
                {
                    ConfigNode n = ConfigNode.Load(CfgPath);
                    if (n != null)
                    {
                        // A missing or unparseable value leaves serverOn false.
                        bool.TryParse(n.GetValue("enabled"), out serverOn);
                        int p;
                        // Ports outside 1025 to 65534 are ignored and the default stays; the upper
                        // bound leaves room for the UDP port at port+1.
                        if (int.TryParse(n.GetValue("port"), out p) && p > 1024 && p < 65535)
                            port = p;
                        token = n.GetValue("token") ?? string.Empty;
                        pairCode = n.GetValue("code") ?? string.Empty;
                        probeAddress = n.GetValue("probe") ?? probeAddress;
                    }
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            // A missing token or code is generated here; Load itself does not write it to disk.
            if (string.IsNullOrEmpty(token))
                token = NewToken();
            if (string.IsNullOrEmpty(pairCode))
                pairCode = NewCode();
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
                ConfigNode n = new ConfigNode();
                n.AddValue("enabled", serverOn);
                n.AddValue("port", port);
                n.AddValue("token", token);
                n.AddValue("code", pairCode);
                n.AddValue("probe", probeAddress);
                n.Save(CfgPath);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static string NewToken()
        {
            byte[] b = new byte[16];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create())
                r.GetBytes(b);
            // 16 random bytes become 32 hex digits once the dashes are removed.
            return BitConverter.ToString(b).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>Six digits, easy to read off the monitor.</summary>
        private static string NewCode()
        {
            byte[] b = new byte[4];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create())
                r.GetBytes(b);
            // The remainder is 0 to 899999, so adding 100000 always gives six digits from 100000
            // to 999999; for example, 1234567 % 900000 = 334567, which gives 434567.
            return (BitConverter.ToUInt32(b, 0) % 900000u + 100000u).ToString();
        }

        /// <summary>New token and pairing code: every paired phone has to pair again.</summary>
        public static void ForgetPhones()
        {
            // A new token makes every phone that paired earlier fail the token check in Route.
            token = NewToken();
            pairCode = NewCode();
            Save();
        }

        /// <summary>Settings "Enable" checkbox: turn the server on/off, and remember it.</summary>
        public static void SetEnabled(bool on)
        {
            // Saved before the instance check, so the choice sticks even when no server object
            // exists yet.
            serverOn = on;
            Save();
            if (Instance == null)
                return;
            if (on && !Running)
                Instance.StartServer();
            if (!on && Running)
                Instance.StopServer();
        }

        /// <summary>The PC's address on the local network, never blocking the game: a connected (not
        /// sent) UDP socket makes the OS pick the interface it would route through, without talking to anything.</summary>
        public static string LocalAddress()
        {
            try
            {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(probeAddress, 9);
                    IPEndPoint ep = s.LocalEndPoint as IPEndPoint;
                    if (ep != null && !IPAddress.IsLoopback(ep.Address))
                        return ep.Address.ToString();
                }
            }
            catch { }
            try
            {
                // Fallback: the first non-loopback IPv4 address that DNS lists for this host.
                foreach (IPAddress a in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        return a.ToString();
            }
            catch { }
            // "?" when neither lookup gives an address.
            return "?";
        }

        private void StartServer()
        {
            // Cleared before the threads start; otherwise loops started after a stop would exit at
            // once.
            stopping = false;
            try
            {
                // IPAddress.Any accepts connections on every interface, so phones on the LAN can
                // reach it.
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                // Background threads do not keep the process alive when the game quits.
                acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "KAP remote" };
                acceptThread.Start();
                lastError = string.Empty;
                Debug.Log("[KAP] phone link listening on port " + port);
            }
            catch (Exception e)
            {
                lastError = "Couldn't open port " + port + ": " + e.Message;
                Debug.LogWarning("[KAP] " + lastError);
                // Keeps Running false and skips the UDP responder, which only starts after a
                // successful bind.
                listener = null;
                return;
            }
            // UDP answers at port+1: a phone can search for your PC instead of asking what its
            // address is. The TCP server is what counts; this just doesn't exist when another
            // program holds that port.
            try
            {
                // Discovery listens at port+1 and not on the TCP port itself.
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, port + 1));
                udpThread = new Thread(UdpLoop) { IsBackground = true, Name = "KAP remote find" };
                udpThread.Start();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[KAP] phone search answer not available: " + e.Message);
                udp = null;
            }
        }

        private void StopServer()
        {
            // Set first, so that the exceptions thrown into the blocked Accept and Receive calls
            // by Stop and Close end the loops instead of causing a retry.
            stopping = true;
            try { if (listener != null) listener.Stop(); } catch { }
            try { if (udp != null) udp.Close(); } catch { }
            listener = null;
            udp = null;
            // Answers every pending command with "Stopped" so that waiting pool threads return now
            // rather than after their timeout.
            lock (cmds)
            {
                foreach (Cmd c in cmds)
                {
                    c.result = Err("Stopped");
                    c.done.Set();
                }
                cmds.Clear();
            }
        }

        private void UdpLoop()
        {
            // Also ends when StopServer has cleared udp.
            while (!stopping && udp != null)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp.Receive(ref from);
                    string text = Encoding.UTF8.GetString(data);
                    if (text.StartsWith("KAP?"))
                    {
                        // The reply carries the TCP port, not the discovery port, so the phone
                        // learns where to send HTTP; for example "KAP|8778|name|1.2.3".
                        byte[] ans = Encoding.UTF8.GetBytes("KAP|" + port + "|" + pcName + "|" + Version);
                        udp.Send(ans, ans.Length, from);
                    }
                }
                catch (Exception)
                {
                    if (stopping)
                        break;
                    // The pause keeps repeated receive errors from spinning the thread.
                    Thread.Sleep(200);
                }
            }
        }

        private void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception)
                {
                    if (stopping)
                        break;
                    Thread.Sleep(100);
                    continue;
                }
                // Each connection gets its own pool thread, so a slow client never blocks
                // accepting the next one.
                ThreadPool.QueueUserWorkItem(Serve, client);
            }
        }

        private static string Version
        {
            // Three components of the assembly version, for example 1.2.3.
            get { return typeof(RemoteServer).Assembly.GetName().Version.ToString(3); }
        }

        // ----- HTTP -----

        private void Serve(object o)
        {
            TcpClient tcp = (TcpClient)o;
            try
            {
                // With 5 s timeouts a stalled client throws, and the exception is caught and
                // logged below, which frees the pool thread.
                tcp.ReceiveTimeout = 5000;
                tcp.SendTimeout = 5000;
                using (tcp)
                using (NetworkStream ns = tcp.GetStream())
                {
                    string method, path, query, body;
                    Dictionary<string, string> headers;
                    if (!ReadRequest(ns, out method, out path, out query, out headers, out body))
                        return;
                    System.Net.IPEndPoint ep = tcp.Client.RemoteEndPoint as System.Net.IPEndPoint;
                    string who = ep != null ? ep.Address.ToString() : "?";
                    // Query values come first and body values override same-named keys; for
                    // example "?a=x" with a body "a=y" gives a = "y".
                    Dictionary<string, string> a = ParseForm(query);
                    foreach (var kv in ParseForm(body))
                        a[kv.Key] = kv.Value;
                    int code;
                    string json = Route(method, path, a, headers, who, out code);
                    Write(ns, code, json);
                }
            }
            catch (Exception e)
            {
                Debug.Log("[KAP] phone link: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the header up to the blank line with a 16 KiB cap, splits the request line into
        /// method, path and query, stores headers case-insensitively, then reads a body of up to
        /// Content-Length bytes.
        /// </summary>
        private static bool ReadRequest(NetworkStream ns, out string method, out string path,
            out string query, out Dictionary<string, string> headers, out string body)
        {
            method = path = query = body = string.Empty;
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Read bytes until the blank line (GETs have no body): one byte at a time is
            // slow in the
            // millions but requests are a few hundred bytes at phone-polling speed.
            MemoryStream ms = new MemoryStream();
            int b, last = 0, prev = 0;
            while (ms.Length < 16384 && (b = ns.ReadByte()) >= 0)
            {
                ms.WriteByte((byte)b);
                // Matches both "\n\n" and "\r\n\r\n": at the final '\n' of "\r\n\r\n", last is
                // '\r' and prev is '\n'.
                if (b == '\n' && (last == '\n' || (last == '\r' && prev == '\n')))
                    break;
                prev = last;
                last = b;
            }
            string head = Encoding.UTF8.GetString(ms.ToArray());
            string[] lines = head.Split('\n');
            if (lines.Length == 0)
                return false;
            string[] req = lines[0].Trim().Split(' ');
            // A request line without a target, such as an empty read from a client that closed at
            // once, gets no response at all.
            if (req.Length < 2)
                return false;
            method = req[0].ToUpperInvariant();
            string target = req[1];
            int q = target.IndexOf('?');
            // For example "/cmd?a=go&t=x" gives path "/cmd" and query "a=go&t=x".
            path = q >= 0 ? target.Substring(0, q) : target;
            query = q >= 0 ? target.Substring(q + 1) : string.Empty;
            for (int i = 1; i < lines.Length; i++)
            {
                // Trim removes the '\r' that splitting on '\n' leaves on CRLF lines.
                string h = lines[i].Trim();
                if (h.Length == 0)
                    continue;
                int c = h.IndexOf(':');
                // Lines whose first character is a colon are skipped, and a repeated header keeps
                // its last value.
                if (c > 0)
                    headers[h.Substring(0, c).Trim()] = h.Substring(c + 1).Trim();
            }
            string lenStr;
            int len;
            // A body is read only for lengths from 1 to 65535; otherwise body stays empty.
            if (headers.TryGetValue("Content-Length", out lenStr) && int.TryParse(lenStr, out len)
                && len > 0 && len < 65536)
            {
                byte[] db = new byte[len];
                int got = 0;
                while (got < len)
                {
                    int n = ns.Read(db, got, len - got);
                    // If the stream ends early, the bytes received so far become the body.
                    if (n <= 0)
                        break;
                    got += n;
                }
                body = Encoding.UTF8.GetString(db, 0, got);
            }
            return true;
        }

        public static Dictionary<string, string> ParseForm(string s)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(s))
                return d;
            foreach (string pair in s.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                // '+' turns into a space before unescaping, so an encoded "%2B" still yields '+'.
                // For example "a=go+up&x%3Dy=1" gives a="go up" and "x=y"="1". A pair without '='
                // gets an empty value, and a repeated key keeps its last value.
                string k = Uri.UnescapeDataString((eq >= 0 ? pair.Substring(0, eq) : pair).Replace('+', ' '));
                string v = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')) : string.Empty;
                d[k] = v;
            }
            return d;
        }

        private static void Write(NetworkStream ns, int code, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // Status codes other than these four get the reason phrase "Error".
            string status = code == 200 ? "OK" : code == 403 ? "Forbidden"
                : code == 404 ? "Not Found" : code == 429 ? "Too Many Requests" : "Error";
            // Content-Length is the UTF-8 byte count, not the character count. Connection: close
            // matches Serve disposing the socket after one response.
            string head = "HTTP/1.1 " + code + " " + status + "\r\n"
                + "Content-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length + "\r\n"
                + "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            ns.Write(h, 0, h.Length);
            ns.Write(body, 0, body.Length);
            ns.Flush();
        }

        private static string Err(string msg)
        {
            // Produces {"ok":false,"msg":...}, the shape the phone receives for every failure.
            return new Json().B("ok", false).S("msg", msg).ToString();
        }

        // Too many wrong codes: a short lockout so the 900,000 combinations can't be guessed.
        private int badCodes;
        /// <summary>
        /// NowReal seconds until which /pair refuses all codes.
        /// </summary>
        private double lockedUntil;
        private readonly object pairLock = new object();

        /// <summary>Seconds since 2020-01-01, in real time.</summary>
        private static double NowReal() { return (DateTime.UtcNow - new DateTime(2020, 1, 1)).TotalSeconds; }

        private string Route(string method, string path, Dictionary<string, string> a,
            Dictionary<string, string> headers, string who, out int code)
        {
            code = 200;
            // Every request, paired or not, updates the last-client display.
            lastClient = who;
            lastRequestAt = NowReal();

            // Needs no token, so a phone can check that an address it found is this add-on.
            if (path == "/ping")
                return new Json().S("app", "KerbalAutoPilot").S("version", Version).S("name", pcName).ToString();

            if (path == "/pair")
            {
                // Pool threads serve requests side by side, so the lockout check and the count
                // of wrong codes are taken together under one lock.
                lock (pairLock)
                {
                    // During the lockout even the correct code gets 429.
                    if (NowReal() < lockedUntil)
                    {
                        code = 429;
                        return Err("Too many wrong codes. Try again in a minute.");
                    }
                    string g;
                    a.TryGetValue("code", out g);
                    // Surrounding spaces are tolerated; a missing code counts as wrong.
                    if (g != null && g.Trim() == pairCode)
                    {
                        badCodes = 0;
                        string dev;
                        a.TryGetValue("device", out dev);
                        Debug.Log("[KAP] phone paired: " + (dev ?? who));
                        return new Json().B("ok", true).S("token", token).S("name", pcName).ToString();
                    }
                    // The fifth wrong code sets a 60 s lockout and resets the count, so five more
                    // tries are allowed once it ends.
                    if (++badCodes >= 5)
                    {
                        lockedUntil = NowReal() + 60;
                        badCodes = 0;
                    }
                    code = 403;
                    return Err("Wrong pairing code. It's on the Settings tab of the autopilot window in the game.");
                }
            }

            // everything past /pair needs the token the phone got when it paired
            string t;
            // The header is preferred; a "t" form value counts only when the header is absent.
            // Header names match case-insensitively.
            if (!headers.TryGetValue("X-KAP-Token", out t))
                a.TryGetValue("t", out t);
            if (t == null || t != token)
            {
                code = 403;
                return Err("Not paired (or the pairing was reset). Pair again with the code from the game.");
            }

            switch (path)
            {
                // These read paths return the cached strings and never wait for the main thread.
                case "/status": return statusJson;
                case "/bodies": return "{\"bodies\":" + bodiesJson + "}";
                case "/log": return logJson;
                // Only /cmd blocks its pool thread while it waits for the main thread.
                case "/cmd": return RunOnMainThread(a);
                default:
                    code = 404;
                    return Err("Unknown request " + path);
            }
        }

        private string RunOnMainThread(Dictionary<string, string> a)
        {
            Cmd c = new Cmd { args = a };
            lock (cmds)
                cmds.Enqueue(c);
            // Waits at most 4 s for Update or StopServer to signal. A command still queued then is
            // dropped, so it never runs after the phone was told it failed; one that Update has
            // already taken is running, and its answer follows.
            if (!c.done.WaitOne(4000))
            {
                lock (cmds)
                    if (cmds.Contains(c))
                    {
                        c.dropped = true;
                        return Err("The game didn't answer (paused or loading?)");
                    }
                c.done.WaitOne();
            }
            return c.result ?? Err("No answer");
        }

        // ----- main thread: run what the phone asked, publish status -----

        private void Update()
        {
            if (!Running)
                return;
            // Drains every queued command each frame. The lock is held only for the dequeue, so
            // Execute runs without it and pool threads can keep enqueuing.
            while (true)
            {
                Cmd c = null;
                lock (cmds)
                    if (cmds.Count > 0)
                        c = cmds.Dequeue();
                if (c == null)
                    break;
                if (c.dropped)
                    continue;
                try
                {
                    c.result = Execute(c.args);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.result = Err("Error: " + e.Message);
                }
                // Signalled even after an exception, so the waiting request never hangs until its
                // timeout.
                c.done.Set();
            }

            // Unscaled time keeps the 0.4 s refresh going when the game's timescale is zero.
            if (Time.unscaledTime < nextStatus)
                return;
            nextStatus = Time.unscaledTime + 0.4f;
            try { BuildStatus(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private string Execute(Dictionary<string, string> a)
        {
            string cmd;
            a.TryGetValue("a", out cmd);
            if (string.IsNullOrEmpty(cmd))
                return Err("No command");
            // Commands run only in flight with Core present; the error reaches the phone as a
            // normal JSON answer.
            if (Core.Instance == null || !HighLogic.LoadedSceneIsFlight)
                return Err("Not flying: load a ship in the game first");
            string msg = Core.Instance.RemoteCommand(cmd, a);
            // A null reply means success with "Done", and a reply starting with '!' is an error:
            // "!No target" gives ok false with msg "No target".
            bool ok = msg == null || !msg.StartsWith("!");
            return new Json().B("ok", ok).S("msg", ok ? (msg ?? "Done") : msg.Substring(1)).ToString();
        }

        private void BuildStatus()
        {
            Json status = new Json();
            status.S("scene", HighLogic.LoadedScene.ToString());
            status.S("pc", pcName).S("version", Version);
            // ut is 0 while no Planetarium exists.
            status.D("ut", Planetarium.fetch != null ? Planetarium.GetUniversalTime() : 0);
            if (HighLogic.LoadedSceneIsFlight && Core.Instance != null && FlightGlobals.ActiveVessel != null)
            {
                Core.Instance.RemoteStatus(status);
                string lg = Core.Instance.RemoteLog();
                // The previous log is kept when RemoteLog returns null or when not in flight.
                if (lg != null)
                    logJson = lg;
            }
            statusJson = status.ToString();

            // "[]" marks the body list as not yet built, so it is built once when bodies first
            // exist. If every body were null, it would stay "[]" and be retried.
            if (bodiesJson == "[]" && FlightGlobals.Bodies != null && FlightGlobals.Bodies.Count > 0)
            {
                List<string> items = new List<string>();
                CelestialBody home = FlightGlobals.GetHomeBody();
                foreach (CelestialBody b in FlightGlobals.Bodies)
                {
                    if (b == null)
                        continue;
                    Json j = new Json()
                        .S("name", b.bodyName)
                        .S("parent", b.referenceBody != null && b.referenceBody != b ? b.referenceBody.bodyName : string.Empty)
                        .D("radius", b.Radius)
                        .B("atmo", b.atmosphere)
                        .D("atmoDepth", b.atmosphere ? b.atmosphereDepth : 0)
                        .B("home", b == home)
                        .B("star", b == Planetarium.fetch.Sun)
                        .D("safeAlt", U.SafeOrbitAlt(b));
                    items.Add(j.ToString());
                }
                // Published in one assignment, like statusJson.
                bodiesJson = Json.Array(items);
            }
        }
    }
}
