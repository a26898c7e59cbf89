/*
 * Collects recent log lines that concern the add-on into a bounded queue, which a display reads
 * through Snapshot. Hook subscribes to Unity's log event once, OnLog filters and formats each
 * message, and Unhook removes the subscription.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalAutoPilot
{
    // Keeps the recent log lines that concern this mod. Errors and exceptions from our mod are
    // always kept, everything else is only kept if it mentions [KAP].
    public static class DebugLog
    {
        /// <summary>
        /// Makes Hook and Unhook safe to call twice, so OnLog is never subscribed more than once
        /// and no line is recorded twice.
        /// </summary>
        private static bool hooked = false;
        private static readonly Queue<string> lines = new Queue<string>();
        private const int Max = 600;

        public static void Hook()
        {
            if (hooked) return;
            Application.logMessageReceived += OnLog;
            hooked = true;
        }

        public static void Unhook()
        {
            if (!hooked) return;
            Application.logMessageReceived -= OnLog;
            hooked = false;
        }

        private static void OnLog(string msg, string stack, LogType type)
        {
            try
            {
                bool ours = msg != null && msg.Contains("[KAP]");
                bool problem = (type == LogType.Error || type == LogType.Exception)
                               && stack != null && stack.Contains("KerbalAutoPilot");
                if (!ours && !problem) return;

                // A plain Log message gets no type prefix, while other types get one such as
                // "Warning: ". For a problem, the first six stack lines are added, each indented
                // under the message.
                string stamp = DateTime.Now.ToString("HH:mm:ss");
                string line = "[" + stamp + "] " + (type == LogType.Log ? string.Empty : type + ": ") + msg;
                if (problem && !string.IsNullOrEmpty(stack))
                {
                    string[] st = stack.Split('\n');
                    for (int i = 0; i < st.Length && i < 6; i++) line += "\n      " + st[i].Trim();
                }

                // Snapshot takes the same lock, so a copy never sees the queue halfway through an
                // enqueue and trim. Once there are more than 600 lines, the oldest are dropped
                // first.
                lock (lines)
                {
                    lines.Enqueue(line);
                    while (lines.Count > Max) lines.Dequeue();
                }
            }
            catch (Exception) { }
        }

        public static List<string> Snapshot()
        {
            lock (lines) return new List<string>(lines);
        }
    }
}
