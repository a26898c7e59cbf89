// The start: loads a save into the stand-in game (stubs/Host.cs), which starts the add-on as the
// game would, runs frames at 50 a second (--fast: unpaced) and applies the player's commands read
// from standard input, one a line (see README). The game's log goes to standard error.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

bool fast = args.Contains("--fast");
var host = Host.Load(args.FirstOrDefault(a => !a.StartsWith("--")) ?? "example/pad.sfs");
var input = new BlockingCollection<string>();
new Thread(() => { string l; while ((l = Console.ReadLine()) != null) input.Add(l); input.CompleteAdding(); }) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
double start = host.FrameTime, until = -1;
bool idle = false, running = true;
while (running)
{
    bool waiting = host.FrameTime < until && (!idle || host.Busy);
    if (!waiting && input.TryTake(out string line))
    {
        until = -1;
        idle = false;
        try { running = Do(line.Trim()); }
        catch (Exception e) { Console.WriteLine("! " + e.Message); }
    }
    else if (!waiting && input.IsCompleted) break;
    else host.Frame();
    double ahead = host.FrameTime - start - clock.Elapsed.TotalSeconds;
    if (!fast && ahead > 0.001) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
host.Quit();

// One command; false to quit. A label or text with spaces is the rest of the line; the last word is
// the value for type/slide, and a trailing number after click's text is N.
bool Do(string line)
{
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) return true;
    Console.WriteLine("> " + line);
    string rest = line.Substring(w[0].Length).Trim();
    string head = w.Length > 2 ? rest.Substring(0, rest.LastIndexOf(' ')).TrimEnd() : rest;
    string err = null;
    switch (w[0])
    {
        case "click": err = w.Length > 2 && int.TryParse(w[^1], out int n) ? host.Click(head, n) : host.Click(rest); break;
        case "type": err = host.Type(head, w[^1]); break;
        case "slide": err = host.Slide(head, float.Parse(w[^1], CultureInfo.InvariantCulture)); break;
        case "drag": err = host.Drag(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture)); break;
        case "key": err = Enum.TryParse(w[1], true, out KeyCode k) ? host.Key(k, w.Length > 2 && w[2] == "alt") : "Unknown key " + w[1]; break;
        case "toolbar": err = host.Toolbar(); break;
        case "map": err = host.ToggleMap(); break;
        case "target": err = host.Target(rest); break;
        case "switch": err = host.Switch(rest); break;
        case "screen": Console.Write(host.Screen()); break;
        case "status": Console.Write(host.Status()); break;
        case "clipboard": Console.WriteLine(host.Clipboard); break;
        case "wait": until = host.FrameTime + double.Parse(rest, CultureInfo.InvariantCulture); break;
        case "idle": idle = true; until = host.FrameTime + (rest == "" ? 1e9 : double.Parse(rest, CultureInfo.InvariantCulture)); break;
        case "quicksave": Console.WriteLine("saved " + host.Quicksave()); break;
        case "revert": err = host.Revert(); break;
        case "quit": return false;
        default: err = "Unknown command " + w[0]; break;
    }
    if (err != null) Console.WriteLine("! " + err);
    return true;
}
