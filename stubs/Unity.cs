/*
 * Stand-in for Unity's engine objects, written for this add-on: objects, components, transforms,
 * logging, time, screen, input, cameras and textures. It is not Unity. The game host (Host.cs)
 * advances the clocks, feeds the keys and destroys objects as Unity's player loop would.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool dead, kept;
        public HideFlags hideFlags;
        public string name;
        internal virtual bool destroyed { get { return dead; } }
        /// <summary>
        /// Marks the object dead at once, so it compares equal to null straight away. Unity defers
        /// the real destruction until after the current frame's update loop, so there the object
        /// stays non-null until then.
        /// </summary>
        public static void Destroy(Object o) { if (!ReferenceEquals(o, null)) o.dead = true; }
        public static void DontDestroyOnLoad(Object o) { if (!ReferenceEquals(o, null)) o.kept = true; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return this == o as Object; }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public partial class GameObject : Object
    {
        public GameObject() { }
        public GameObject(string name) { this.name = name; }
    }

    public partial class Component : Object
    {
        public GameObject gameObject;
        public Transform transform;
        // A component dies with its game object.
        internal override bool destroyed { get { return dead || (!ReferenceEquals(gameObject, null) && gameObject.dead); } }
    }

    public partial class Behaviour : Component { public bool enabled = true; }
    public partial class MonoBehaviour : Behaviour { }

    public partial class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        /// <summary>
        /// Applies only this transform's rotation and position, with no scale or parent. Unity's
        /// TransformPoint uses the full local-to-world transform, scale included.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) { return position + rotation * p; }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static int mainThread = -1;
        // Unity delivers only the main thread's log lines to this event.
        internal static void Deliver(string text, string trace, LogType type)
        {
            var h = logMessageReceived;
            if (h != null && System.Threading.Thread.CurrentThread.ManagedThreadId == mainThread) h(text, trace, type);
        }
    }

    public static partial class Debug
    {
        public static Action<string> Printer = s => Console.Error.WriteLine(s);
        public static void Log(object m) { Printer(m + ""); Application.Deliver(m + "", "", LogType.Log); }
        public static void LogWarning(object m) { Printer(m + ""); Application.Deliver(m + "", "", LogType.Warning); }
        public static void LogError(object m) { Printer(m + ""); Application.Deliver(m + "", "", LogType.Error); }
        public static void LogException(Exception e) { Printer(e + ""); Application.Deliver(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception); }
    }

    public static partial class Time
    {
        public static float time, unscaledTime, realtimeSinceStartup, fixedTime, deltaTime, fixedDeltaTime = 0.02f;
    }

    public static partial class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static partial class Input
    {
        internal static HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static bool GetKey(KeyCode k) { return held.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { return pressed.Contains(k); }
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60;
        // A pinhole projection: screen pixels from the bottom left, z = depth along the view.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 d = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            // A point at or behind the camera gives x and y of zero here. Unity still projects
            // such a point and returns its x and y with a negative z.
            if (d.z <= 0) return new Vector3(0, 0, d.z);
            return new Vector3(Screen.width / 2f + d.x / d.z * f, Screen.height / 2f + d.y / d.z * f, d.z);
        }
    }

    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public partial class Texture2D : Texture
    {
        Color[] pixels;
        /// <summary>
        /// Format and mipChain are ignored here; the texture is only a width-by-height colour
        /// array.
        /// </summary>
        public Texture2D(int w, int h, TextureFormat format, bool mipChain) { width = w; height = h; pixels = new Color[w * h]; }
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, false) { }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
        public void SetPixels(Color[] c) { Array.Copy(c, pixels, Math.Min(c.Length, pixels.Length)); }
        /// <summary>
        /// Does nothing here, since the pixels live only in the array. Unity's Apply uploads the
        /// changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public partial class Font : Object { }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }
}
