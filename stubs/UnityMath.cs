// Stand-in for Unity's value types (Vector2, Vector3, Quaternion, Matrix4x4, Mathf, Color, Rect,
// RectOffset), KSP's double-precision QuaternionD (in UnityEngine) and the global Vector3d and
// Mathfx, written for this add-on from the calls it makes and from the maths. Unity conventions:
// left-handed axes (x right, y up, z forward), Quaternion * vector rotates the vector, angles taken
// and returned in degrees, Euler(x, y, z) applies z first, then x, then y.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float NegativeInfinity = float.NegativeInfinity;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Min(params float[] v) { if (v.Length == 0) return 0; float m = v[0]; for (int i = 1; i < v.Length; i++) if (v[i] < m) m = v[i]; return m; }
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] v) { if (v.Length == 0) return 0; float m = v[0]; for (int i = 1; i < v.Length; i++) if (v[i] > m) m = v[i]; return m; }
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;   // Unity: Sign(0) == 1
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float LerpAngle(float a, float b, float t) { float d = Repeat(b - a, 360f); if (d > 180f) d -= 360f; return a + d * Clamp01(t); }
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        public static float MoveTowardsAngle(float current, float target, float maxDelta) { float d = DeltaAngle(current, target); if (-maxDelta < d && d < maxDelta) return target; return MoveTowards(current, current + d, maxDelta); }
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float PingPong(float t, float length) { t = Repeat(t, length * 2f); return length - Math.Abs(t - length); }
        public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); if (d > 180f) d -= 360f; return d; }
        public static bool IsPowerOfTwo(int v) => v > 0 && (v & (v - 1)) == 0;
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public const float kEpsilon = 1E-05f;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float this[int i]
        {
            get { switch (i) { case 0: return x; case 1: return y; default: throw new IndexOutOfRangeException("Invalid Vector2 index!"); } }
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; default: throw new IndexOutOfRangeException("Invalid Vector2 index!"); } }
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 down => new Vector2(0f, -1f);
        public static Vector2 left => new Vector2(-1f, 0f);
        public static Vector2 right => new Vector2(1f, 0f);

        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public Vector2 normalized { get { Vector2 v = this; v.Normalize(); return v; } }
        public void Normalize() { float m = magnitude; if (m > kEpsilon) this = this / m; else this = zero; }
        public void Set(float nx, float ny) { x = nx; y = ny; }

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static float Angle(Vector2 from, Vector2 to)
        {
            double d = Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
            if (d < 1E-15) return 0f;
            return (float)(Math.Acos(Math.Max(-1.0, Math.Min(1.0, Dot(from, to) / d))) * 180.0 / Math.PI);
        }
        public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDelta)
        {
            Vector2 d = target - current; float m = d.magnitude;
            return m <= maxDelta || m == 0f ? target : current + d / m * maxDelta;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new Vector2(a.x / b.x, a.y / b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < kEpsilon * kEpsilon;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

        public bool Equals(Vector2 o) => x.Equals(o.x) && y.Equals(o.y);
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => ToString("F1");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public const float kEpsilon = 1E-05f;
        public const float kEpsilonNormalSqrt = 1E-15f;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }

        public float this[int i]
        {
            get { switch (i) { case 0: return x; case 1: return y; case 2: return z; default: throw new IndexOutOfRangeException("Invalid Vector3 index!"); } }
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException("Invalid Vector3 index!"); } }
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 positiveInfinity => new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        public static Vector3 negativeInfinity => new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        public Vector3 normalized => Normalize(this);
        public void Normalize() { this = Normalize(this); }
        public void Set(float nx, float ny, float nz) { x = nx; y = ny; z = nz; }
        public void Scale(Vector3 s) { x *= s.x; y *= s.y; z *= s.z; }

        public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > kEpsilon ? v / m : zero; }
        public static float Magnitude(Vector3 v) => v.magnitude;
        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        /// <summary>Unsigned angle in degrees, 0..180.</summary>
        public static float Angle(Vector3 from, Vector3 to) => Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude) < kEpsilonNormalSqrt ? 0f : (float)Vector3d.Angle(from, to);
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) { float a = Angle(from, to); return Dot(axis, Cross(from, to)) < 0f ? -a : a; }
        public static Vector3 Project(Vector3 v, Vector3 onNormal) { float s = Dot(onNormal, onNormal); return s < Mathf.Epsilon ? zero : onNormal * (Dot(v, onNormal) / s); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 planeNormal) => v - Project(v, planeNormal);
        public static Vector3 Exclude(Vector3 excludeThis, Vector3 fromThat) => ProjectOnPlane(fromThat, excludeThis);
        public static Vector3 Reflect(Vector3 dir, Vector3 normal) => -2f * Dot(normal, dir) * normal + dir;
        public static Vector3 ClampMagnitude(Vector3 v, float maxLength) => v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta) => Vector3d.MoveTowards(current, target, maxDistanceDelta);
        /// <summary>Turns current toward target by at most maxRadiansDelta and changes its length by at most maxMagnitudeDelta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta) => Vector3d.RotateTowards(current, target, maxRadiansDelta, maxMagnitudeDelta);
        /// <summary>Spherical interpolation of direction and linear interpolation of length; t clamped to 0..1.</summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t) => Vector3d.Slerp(a, b, Mathf.Clamp01(t));
        public static Vector3 SlerpUnclamped(Vector3 a, Vector3 b, float t) => Vector3d.Slerp(a, b, t);
        public static void OrthoNormalize(ref Vector3 normal, ref Vector3 tangent)
        {
            Vector3d n = normal, t = tangent; Vector3d.OrthoNormalize(ref n, ref t); normal = n; tangent = t;
        }
        public static void OrthoNormalize(ref Vector3 normal, ref Vector3 tangent, ref Vector3 binormal)
        {
            Vector3d n = normal, t = tangent, b = binormal; Vector3d.OrthoNormalize(ref n, ref t, ref b); normal = n; tangent = t; binormal = b;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => ToString("F1");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;
        public const float kEpsilon = 1E-06f;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public float this[int i]
        {
            get { switch (i) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new IndexOutOfRangeException("Invalid Quaternion index!"); } }
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new IndexOutOfRangeException("Invalid Quaternion index!"); } }
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public void Set(float nx, float ny, float nz, float nw) { x = nx; y = ny; z = nz; w = nw; }

        /// <summary>Z, X, Y Euler angles in degrees, each in [0, 360).</summary>
        public Vector3 eulerAngles { get { Vector3 e = ((QuaternionD)this).eulerAngles; for (int i = 0; i < 3; i++) if (e[i] >= 360f) e[i] = 0f; return e; } set => this = Euler(value); }
        public Quaternion normalized => Normalize(this);
        public void Normalize() { this = Normalize(this); }
        public void ToAngleAxis(out float angle, out Vector3 axis) { ((QuaternionD)this).ToAngleAxis(out double a, out Vector3d ax); angle = (float)a; axis = ax; }
        public void SetFromToRotation(Vector3 from, Vector3 to) { this = FromToRotation(from, to); }
        public void SetLookRotation(Vector3 view) { this = LookRotation(view); }
        public void SetLookRotation(Vector3 view, Vector3 up) { this = LookRotation(view, up); }

        public static Quaternion Normalize(Quaternion q) { float m = (float)Math.Sqrt(Dot(q, q)); return m < Mathf.Epsilon ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m); }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) => QuaternionD.Inverse(q);
        public static Quaternion AngleAxis(float angle, Vector3 axis) => QuaternionD.AngleAxis(angle, axis);
        public static Quaternion Euler(float x, float y, float z) => QuaternionD.Euler(x, y, z);
        public static Quaternion Euler(Vector3 e) => QuaternionD.Euler(e.x, e.y, e.z);
        public static Quaternion LookRotation(Vector3 forward) => QuaternionD.LookRotation(forward, Vector3d.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => QuaternionD.LookRotation(forward, upwards);
        public static Quaternion FromToRotation(Vector3 from, Vector3 to) => QuaternionD.FromToRotation(from, to);
        /// <summary>Angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b) { float d = Math.Min(Math.Abs(Dot(a, b)), 1f); return d > 1f - kEpsilon ? 0f : (float)(Math.Acos(d) * 2.0 * 180.0 / Math.PI); }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => QuaternionD.SlerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t) => QuaternionD.SlerpUnclamped(a, b, t);
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) => QuaternionD.LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float a = Angle(from, to);
            return a == 0f ? to : SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / a));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + 2w (q x v) + 2 q x (q x v), q the vector part
            float tx = 2f * (q.y * v.z - q.z * v.y), ty = 2f * (q.z * v.x - q.x * v.z), tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + (q.y * tz - q.z * ty),
                               v.y + q.w * ty + (q.z * tx - q.x * tz),
                               v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1f - kEpsilon;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object o) => o is Quaternion q && Equals(q);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        public override string ToString() => ToString("F1");
        public string ToString(string f) => "(" + x.ToString(f, CultureInfo.InvariantCulture) + ", " + y.ToString(f, CultureInfo.InvariantCulture) + ", " + z.ToString(f, CultureInfo.InvariantCulture) + ", " + w.ToString(f, CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>Double-precision quaternion with the same conventions as Quaternion.</summary>
    public struct QuaternionD : IEquatable<QuaternionD>
    {
        public double x, y, z, w;
        public const double kEpsilon = 1E-06;
        public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public double this[int i]
        {
            get { switch (i) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new IndexOutOfRangeException("Invalid QuaternionD index!"); } }
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new IndexOutOfRangeException("Invalid QuaternionD index!"); } }
        }

        public static QuaternionD identity => new QuaternionD(0, 0, 0, 1);
        public static implicit operator QuaternionD(Quaternion q) => new QuaternionD(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(QuaternionD q) => new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w);

        public static double Dot(QuaternionD a, QuaternionD b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public QuaternionD normalized => Normalize(this);
        public void Normalize() { this = Normalize(this); }
        public static QuaternionD Normalize(QuaternionD q) { double m = Math.Sqrt(Dot(q, q)); return m < 1e-300 ? identity : new QuaternionD(q.x / m, q.y / m, q.z / m, q.w / m); }
        public static QuaternionD Inverse(QuaternionD q) { double n = Dot(q, q); if (n <= 0) return identity; return new QuaternionD(-q.x / n, -q.y / n, -q.z / n, q.w / n); }

        /// <summary>Rotation of angle degrees about axis (a positive angle about +y turns +z toward +x).</summary>
        public static QuaternionD AngleAxis(double angle, Vector3d axis)
        {
            double m = axis.magnitude;
            if (m < 1e-300) return identity;
            double h = angle * Math.PI / 360.0, s = Math.Sin(h) / m;
            return new QuaternionD(axis.x * s, axis.y * s, axis.z * s, Math.Cos(h));
        }
        /// <summary>Degrees; rotates about z first, then x, then y.</summary>
        public static QuaternionD Euler(double x, double y, double z) => AngleAxis(y, Vector3d.up) * AngleAxis(x, Vector3d.right) * AngleAxis(z, Vector3d.forward);
        public static QuaternionD Euler(Vector3d e) => Euler(e.x, e.y, e.z);

        /// <summary>Z, X, Y Euler angles in degrees, each in [0, 360), such that Euler(eulerAngles) == this.</summary>
        public Vector3d eulerAngles
        {
            get
            {
                QuaternionD q = Normalize(this);
                double m12 = 2 * (q.y * q.z - q.w * q.x);
                double m02 = 2 * (q.x * q.z + q.w * q.y), m22 = 1 - 2 * (q.x * q.x + q.y * q.y);
                double ca = Math.Sqrt(m02 * m02 + m22 * m22);   // |cos x|
                double ax = Math.Atan2(-m12, ca), ay, az;
                if (ca > 1e-8)
                {
                    ay = Math.Atan2(m02, m22);
                    az = Math.Atan2(2 * (q.x * q.y + q.w * q.z), 1 - 2 * (q.x * q.x + q.z * q.z));   // m10, m11
                }
                else
                {
                    // Gimbal lock: x = +-90 degrees, z folded into y.
                    double sx = m12 < 0 ? 1 : -1;
                    ay = Math.Atan2(sx * 2 * (q.x * q.y - q.w * q.z), 1 - 2 * (q.y * q.y + q.z * q.z)); // sx*m01, m00
                    az = 0;
                }
                return new Vector3d(Wrap360(ax * 180 / Math.PI), Wrap360(ay * 180 / Math.PI), Wrap360(az * 180 / Math.PI));
            }
            set { this = Euler(value); }
        }
        static double Wrap360(double d) { d %= 360.0; if (d < 0) d += 360.0; return d >= 360.0 ? 0 : d; }

        public void ToAngleAxis(out double angle, out Vector3d axis)
        {
            QuaternionD q = Normalize(this);
            if (q.w < 0) { q.x = -q.x; q.y = -q.y; q.z = -q.z; q.w = -q.w; }
            double s = Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
            angle = 2.0 * Math.Atan2(s, q.w) * 180.0 / Math.PI;
            axis = s > 1e-12 ? new Vector3d(q.x / s, q.y / s, q.z / s) : Vector3d.right;
        }

        /// <summary>Rotation taking +z to forward and +y as close to upwards as possible.</summary>
        public static QuaternionD LookRotation(Vector3d forward, Vector3d upwards)
        {
            Vector3d f = forward.normalized;
            if (f.sqrMagnitude < 0.5) return identity;
            Vector3d r = Vector3d.Cross(upwards, f);
            double rm = r.magnitude;
            if (rm < 1e-12 * Math.Max(1.0, upwards.magnitude)) return FromToRotation(Vector3d.forward, f);
            r /= rm;
            Vector3d u = Vector3d.Cross(f, r);
            return FromBasis(r, u, f);
        }
        public static QuaternionD LookRotation(Vector3d forward) => LookRotation(forward, Vector3d.up);

        /// <summary>Rotation whose matrix has columns r (x), u (y), f (z); the three must be orthonormal.</summary>
        static QuaternionD FromBasis(Vector3d r, Vector3d u, Vector3d f)
        {
            double m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z;
            double tr = m00 + m11 + m22;
            QuaternionD q;
            if (tr > 0)
            {
                double s = Math.Sqrt(tr + 1.0) * 2;
                q = new QuaternionD((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25 * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2;
                q = new QuaternionD(0.25 * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2;
                q = new QuaternionD((m01 + m10) / s, 0.25 * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2;
                q = new QuaternionD((m02 + m20) / s, (m12 + m21) / s, 0.25 * s, (m10 - m01) / s);
            }
            return Normalize(q);
        }

        /// <summary>Shortest-arc rotation taking the direction of from to the direction of to.</summary>
        public static QuaternionD FromToRotation(Vector3d from, Vector3d to)
        {
            Vector3d a = from.normalized, b = to.normalized;
            if (a.sqrMagnitude < 0.5 || b.sqrMagnitude < 0.5) return identity;
            double d = Vector3d.Dot(a, b);
            if (d < -1 + 1e-12)
            {
                // Opposite: half turn about any axis perpendicular to from.
                Vector3d ax = Vector3d.Cross(Vector3d.right, a);
                if (ax.sqrMagnitude < 1e-12) ax = Vector3d.Cross(Vector3d.up, a);
                ax = ax.normalized;
                return new QuaternionD(ax.x, ax.y, ax.z, 0);
            }
            Vector3d c = Vector3d.Cross(a, b);
            return Normalize(new QuaternionD(c.x, c.y, c.z, 1 + d));
        }

        public static double Angle(QuaternionD a, QuaternionD b) { double d = Math.Min(Math.Abs(Dot(a, b)), 1.0); return d > 1.0 - 1e-15 ? 0 : Math.Acos(d) * 2.0 * 180.0 / Math.PI; }
        public static QuaternionD Slerp(QuaternionD a, QuaternionD b, double t) => SlerpUnclamped(a, b, Math.Max(0, Math.Min(1, t)));
        public static QuaternionD SlerpUnclamped(QuaternionD a, QuaternionD b, double t)
        {
            a = Normalize(a); b = Normalize(b);
            double d = Dot(a, b);
            if (d < 0) { d = -d; b = new QuaternionD(-b.x, -b.y, -b.z, -b.w); }
            if (d > 0.9999995) return LerpUnclamped(a, b, t);
            double th = Math.Acos(Math.Min(1, d)), s = Math.Sin(th);
            double ka = Math.Sin((1 - t) * th) / s, kb = Math.Sin(t * th) / s;
            return Normalize(new QuaternionD(ka * a.x + kb * b.x, ka * a.y + kb * b.y, ka * a.z + kb * b.z, ka * a.w + kb * b.w));
        }
        public static QuaternionD Lerp(QuaternionD a, QuaternionD b, double t) => LerpUnclamped(a, b, Math.Max(0, Math.Min(1, t)));
        public static QuaternionD LerpUnclamped(QuaternionD a, QuaternionD b, double t)
        {
            if (Dot(a, b) < 0) b = new QuaternionD(-b.x, -b.y, -b.z, -b.w);
            return Normalize(new QuaternionD(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
        }
        public static QuaternionD RotateTowards(QuaternionD from, QuaternionD to, double maxDegreesDelta)
        {
            double a = Angle(from, to);
            return a == 0 ? to : SlerpUnclamped(from, to, Math.Min(1.0, maxDegreesDelta / a));
        }

        public static QuaternionD operator *(QuaternionD a, QuaternionD b) => new QuaternionD(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3d operator *(QuaternionD q, Vector3d v)
        {
            double tx = 2 * (q.y * v.z - q.z * v.y), ty = 2 * (q.z * v.x - q.x * v.z), tz = 2 * (q.x * v.y - q.y * v.x);
            return new Vector3d(v.x + q.w * tx + (q.y * tz - q.z * ty),
                                v.y + q.w * ty + (q.z * tx - q.x * tz),
                                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
        public static bool operator ==(QuaternionD a, QuaternionD b) => Dot(a, b) > 1.0 - kEpsilon;
        public static bool operator !=(QuaternionD a, QuaternionD b) => !(a == b);

        public bool Equals(QuaternionD o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object o) => o is QuaternionD q && Equals(q);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        public override string ToString() => ToString("F5");
        public string ToString(string f) => "(" + x.ToString(f, CultureInfo.InvariantCulture) + ", " + y.ToString(f, CultureInfo.InvariantCulture) + ", " + z.ToString(f, CultureInfo.InvariantCulture) + ", " + w.ToString(f, CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>4x4 float matrix, mRC = row R, column C; points are column vectors (M * p).</summary>
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }
        /// <summary>Column-major index (index = row + 4 * column).</summary>
        public float this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (i)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => new Matrix4x4();
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };
        public bool isIdentity => this == identity;

        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };
        public static Matrix4x4 Translate(Vector3 v) { Matrix4x4 m = identity; m.m03 = v.x; m.m13 = v.y; m.m23 = v.z; return m; }
        public static Matrix4x4 Rotate(Quaternion q)
        {
            Vector3 c0 = q * Vector3.right, c1 = q * Vector3.up, c2 = q * Vector3.forward;
            return new Matrix4x4 { m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z, m33 = 1f };
        }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);
        public void SetTRS(Vector3 pos, Quaternion q, Vector3 s) { this = TRS(pos, q, s); }

        public Matrix4x4 transpose
        {
            get { Matrix4x4 r = new Matrix4x4(); for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = this[j, i]; return r; }
        }
        /// <summary>General inverse (Gauss-Jordan with partial pivoting); zero matrix if singular.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                double[,] a = new double[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-30) return zero;
                    if (p != c) for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                    double d = a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int r = 0; r < 4; r++)
                        if (r != c && a[r, c] != 0) { double f = a[r, c]; for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j]; }
                }
                Matrix4x4 m = new Matrix4x4();
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] = (float)a[i, j + 4];
                return m;
            }
        }
        public static Matrix4x4 Inverse(Matrix4x4 m) => m.inverse;
        public static Matrix4x4 Transpose(Matrix4x4 m) => m.transpose;

        public Vector3 MultiplyPoint(Vector3 p)
        {
            float x = m00 * p.x + m01 * p.y + m02 * p.z + m03, y = m10 * p.x + m11 * p.y + m12 * p.z + m13, z = m20 * p.x + m21 * p.y + m22 * p.z + m23;
            float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            w = 1f / w;
            return new Vector3(x * w, y * w, z * w);
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.Equals(b);
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !a.Equals(b);
        public bool Equals(Matrix4x4 o) { for (int i = 0; i < 16; i++) if (!this[i].Equals(o[i])) return false; return true; }
        public override bool Equals(object o) => o is Matrix4x4 m && Equals(m);
        public override int GetHashCode() { int h = 0; for (int i = 0; i < 16; i++) h = h * 31 + this[i].GetHashCode(); return h; }
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            for (int r = 0; r < 4; r++)
                sb.Append(string.Format(CultureInfo.InvariantCulture, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n", this[r, 0], this[r, 1], this[r, 2], this[r, 3]));
            return sb.ToString();
        }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public float this[int i]
        {
            get { switch (i) { case 0: return r; case 1: return g; case 2: return b; case 3: return a; default: throw new IndexOutOfRangeException("Invalid Color index!"); } }
            set { switch (i) { case 0: r = value; break; case 1: g = value; break; case 2: b = value; break; case 3: a = value; break; default: throw new IndexOutOfRangeException("Invalid Color index!"); } }
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color gray => grey;
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.921568632f, 0.0156862754f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);

        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public float maxColorComponent => Math.Max(Math.Max(r, g), b);
        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);

        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
        public static Color operator *(float f, Color x) => x * f;
        public static Color operator /(Color x, float f) => new Color(x.r / f, x.g / f, x.b / f, x.a / f);
        /// <summary>Approximate, as Unity: the components differ by less than 1e-5 in total squared distance.</summary>
        public static bool operator ==(Color x, Color y) { Color d = x - y; return d.r * d.r + d.g * d.g + d.b * d.b + d.a * d.a < 9.99999944E-11f; }
        public static bool operator !=(Color x, Color y) => !(x == y);

        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() { unchecked { int h = r.GetHashCode(); h = h * 397 ^ g.GetHashCode(); h = h * 397 ^ b.GetHashCode(); return h * 397 ^ a.GetHashCode(); } }
        public override string ToString() => ToString("F3");
        public string ToString(string f) => "RGBA(" + r.ToString(f, CultureInfo.InvariantCulture) + ", " + g.ToString(f, CultureInfo.InvariantCulture) + ", " + b.ToString(f, CultureInfo.InvariantCulture) + ", " + a.ToString(f, CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>Screen/GUI rectangle: x, y is the top-left corner in GUI space (y grows downward).</summary>
    public struct Rect : IEquatable<Rect>
    {
        float m_x, m_y, m_w, m_h;
        public Rect(float x, float y, float width, float height) { m_x = x; m_y = y; m_w = width; m_h = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public Rect(Rect source) : this(source.m_x, source.m_y, source.m_w, source.m_h) { }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public void Set(float x, float y, float width, float height) { m_x = x; m_y = y; m_w = width; m_h = height; }

        public float x { get => m_x; set => m_x = value; }
        public float y { get => m_y; set => m_y = value; }
        public float width { get => m_w; set => m_w = value; }
        public float height { get => m_h; set => m_h = value; }
        public Vector2 position { get => new Vector2(m_x, m_y); set { m_x = value.x; m_y = value.y; } }
        public Vector2 size { get => new Vector2(m_w, m_h); set { m_w = value.x; m_h = value.y; } }
        public Vector2 center { get => new Vector2(m_x + m_w / 2f, m_y + m_h / 2f); set { m_x = value.x - m_w / 2f; m_y = value.y - m_h / 2f; } }
        public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
        // Setting a min edge keeps the opposite edge where it was, as Unity does.
        public float xMin { get => Math.Min(m_x, m_x + m_w); set { float o = xMax; m_x = value; m_w = o - m_x; } }
        public float yMin { get => Math.Min(m_y, m_y + m_h); set { float o = yMax; m_y = value; m_h = o - m_y; } }
        public float xMax { get => Math.Max(m_x, m_x + m_w); set => m_w = value - m_x; }
        public float yMax { get => Math.Max(m_y, m_y + m_h); set => m_h = value - m_y; }

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Contains(Vector3 p) => Contains(new Vector2(p.x, p.y));
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => m_x.Equals(o.m_x) && m_y.Equals(o.m_y) && m_w.Equals(o.m_w) && m_h.Equals(o.m_h);
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => m_x.GetHashCode() ^ (m_w.GetHashCode() << 2) ^ (m_y.GetHashCode() >> 2) ^ (m_h.GetHashCode() >> 1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", m_x, m_y, m_w, m_h);
    }

    /// <summary>Edge insets used by GUI styles (padding, margin, border, overflow).</summary>
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + left + right, r.height + top + bottom);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - left - right, r.height - top - bottom);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RectOffset (l:{0} r:{1} t:{2} b:{3})", left, right, top, bottom);
    }
}

/// <summary>Double-precision 3-vector with Unity's axis conventions; converts implicitly to and from Vector3.</summary>
public struct Vector3d : IEquatable<Vector3d>
{
    public double x, y, z;
    public const double kEpsilon = 1E-15;   // below this length normalized gives zero
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public Vector3d(double x, double y) { this.x = x; this.y = y; z = 0; }

    public double this[int i]
    {
        get { switch (i) { case 0: return x; case 1: return y; case 2: return z; default: throw new IndexOutOfRangeException("Invalid Vector3d index!"); } }
        set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException("Invalid Vector3d index!"); } }
    }

    public static Vector3d zero => new Vector3d(0, 0, 0);
    public static Vector3d one => new Vector3d(1, 1, 1);
    public static Vector3d up => new Vector3d(0, 1, 0);
    public static Vector3d down => new Vector3d(0, -1, 0);
    public static Vector3d left => new Vector3d(-1, 0, 0);
    public static Vector3d right => new Vector3d(1, 0, 0);
    public static Vector3d forward => new Vector3d(0, 0, 1);
    public static Vector3d back => new Vector3d(0, 0, -1);

    public static implicit operator UnityEngine.Vector3(Vector3d v) => new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(UnityEngine.Vector3 v) => new Vector3d(v.x, v.y, v.z);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized => Normalize(this);
    public void Normalize() { this = Normalize(this); }
    /// <summary>The same vector with y and z swapped (KSP's orbit frame vs world frame).</summary>
    public Vector3d xzy => new Vector3d(x, z, y);
    public void Zero() { x = y = z = 0; }
    public void Scale(Vector3d s) { x *= s.x; y *= s.y; z *= s.z; }

    public static Vector3d Normalize(Vector3d v) { double m = v.magnitude; return m > kEpsilon ? v / m : zero; }
    public static double Magnitude(Vector3d v) => v.magnitude;
    public static double SqrMagnitude(Vector3d v) => v.sqrMagnitude;
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3d Scale(Vector3d a, Vector3d b) => new Vector3d(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3d Min(Vector3d a, Vector3d b) => new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3d Max(Vector3d a, Vector3d b) => new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    public static double Distance(Vector3d a, Vector3d b) => (a - b).magnitude;
    public static double SqrDistance(Vector3d a, Vector3d b) => (a - b).sqrMagnitude;
    /// <summary>Unsigned angle in degrees, 0..180 (0 if either vector is zero).</summary>
    public static double Angle(Vector3d from, Vector3d to)
    {
        if (from.sqrMagnitude * to.sqrMagnitude < 1e-300) return 0;
        // atan2 of |cross| and dot keeps precision at small and near-180 angles.
        return Math.Atan2(Cross(from, to).magnitude, Dot(from, to)) * 180.0 / Math.PI;
    }
    public static double SignedAngle(Vector3d from, Vector3d to, Vector3d axis) { double a = Angle(from, to); return Dot(axis, Cross(from, to)) < 0 ? -a : a; }
    /// <summary>Component of vector along onNormal.</summary>
    public static Vector3d Project(Vector3d vector, Vector3d onNormal) { double s = Dot(onNormal, onNormal); return s < 1e-300 ? zero : onNormal * (Dot(vector, onNormal) / s); }
    public static Vector3d ProjectOnPlane(Vector3d vector, Vector3d planeNormal) => vector - Project(vector, planeNormal);
    /// <summary>fromThat with its component along excludeThis removed.</summary>
    public static Vector3d Exclude(Vector3d excludeThis, Vector3d fromThat) => fromThat - Project(fromThat, excludeThis);
    public static Vector3d Reflect(Vector3d dir, Vector3d normal) => -2 * Dot(normal, dir) * normal + dir;
    public static Vector3d ClampMagnitude(Vector3d v, double maxLength) => v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v;
    public static Vector3d Lerp(Vector3d a, Vector3d b, double t) => LerpUnclamped(a, b, Math.Max(0, Math.Min(1, t)));
    public static Vector3d LerpUnclamped(Vector3d a, Vector3d b, double t) => new Vector3d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    public static Vector3d MoveTowards(Vector3d current, Vector3d target, double maxDistanceDelta)
    {
        Vector3d d = target - current; double m = d.magnitude;
        return m <= maxDistanceDelta || m == 0 ? target : current + d / m * maxDistanceDelta;
    }

    /// <summary>Unit vector perpendicular to the unit vector n.</summary>
    static Vector3d AnyPerpendicular(Vector3d n)
    {
        Vector3d p = Cross(n, Math.Abs(n.x) < 0.9 ? right : up);
        return p.normalized;
    }

    /// <summary>
    /// Turns current toward target by at most maxRadiansDelta (negative turns away, stopping at
    /// opposite) and moves its length toward target's by at most maxMagnitudeDelta.
    /// </summary>
    public static Vector3d RotateTowards(Vector3d current, Vector3d target, double maxRadiansDelta, double maxMagnitudeDelta)
    {
        double cm = current.magnitude, tm = target.magnitude;
        if (cm < 1e-300 || tm < 1e-300) return MoveTowards(current, target, maxMagnitudeDelta);
        Vector3d a = current / cm, b = target / tm;
        double mag = Math.Abs(tm - cm) <= maxMagnitudeDelta ? tm : cm + Math.Sign(tm - cm) * maxMagnitudeDelta;
        double ang = Math.Atan2(Cross(a, b).magnitude, Dot(a, b));
        double newAng = Math.Max(0, Math.Min(Math.PI, ang - maxRadiansDelta));
        if (newAng == 0) return b * mag;
        Vector3d perp = b - a * Dot(a, b);
        double pm = perp.magnitude;
        perp = pm > 1e-12 ? perp / pm : AnyPerpendicular(a);
        double turn = ang - newAng;   // signed: negative when turning away
        return (a * Math.Cos(turn) + perp * Math.Sin(turn)) * mag;
    }

    /// <summary>Spherical interpolation of direction, linear interpolation of length; t not clamped.</summary>
    public static Vector3d Slerp(Vector3d a, Vector3d b, double t)
    {
        double am = a.magnitude, bm = b.magnitude;
        if (am < 1e-300 || bm < 1e-300) return LerpUnclamped(a, b, t);
        Vector3d an = a / am, bn = b / bm;
        double ang = Math.Atan2(Cross(an, bn).magnitude, Dot(an, bn));
        Vector3d perp = bn - an * Dot(an, bn);
        double pm = perp.magnitude;
        perp = pm > 1e-12 ? perp / pm : AnyPerpendicular(an);
        double th = ang * t;
        return (an * Math.Cos(th) + perp * Math.Sin(th)) * (am + (bm - am) * t);
    }

    /// <summary>Normalizes normal, then makes tangent a unit vector perpendicular to it, in their plane.</summary>
    public static void OrthoNormalize(ref Vector3d normal, ref Vector3d tangent)
    {
        normal = normal.normalized;
        if (normal.sqrMagnitude < 0.5) normal = right;
        Vector3d t = tangent - normal * Dot(normal, tangent);
        double m = t.magnitude;
        tangent = m > 1e-12 * Math.Max(1.0, tangent.magnitude) ? t / m : AnyPerpendicular(normal);
    }
    public static void OrthoNormalize(ref Vector3d normal, ref Vector3d tangent, ref Vector3d binormal)
    {
        OrthoNormalize(ref normal, ref tangent);
        Vector3d b = binormal - normal * Dot(normal, binormal) - tangent * Dot(tangent, binormal);
        double m = b.magnitude;
        binormal = m > 1e-12 * Math.Max(1.0, binormal.magnitude) ? b / m : Cross(normal, tangent);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    /// <summary>Approximate, as Unity's Vector3: squared distance below 1e-10.</summary>
    public static bool operator ==(Vector3d a, Vector3d b) => (a - b).sqrMagnitude < 9.99999944E-11;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

    public bool Equals(Vector3d o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
    public override bool Equals(object o) => o is Vector3d v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    public override string ToString() => "[" + x.ToString(CultureInfo.InvariantCulture) + ", " + y.ToString(CultureInfo.InvariantCulture) + ", " + z.ToString(CultureInfo.InvariantCulture) + "]";
    public string ToString(string format) => "[" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + "]";
}

public static class Mathfx
{
    /// <summary>True when val is within range of about (strictly).</summary>
    public static bool Approx(float val, float about, float range) => Math.Abs(val - about) < range;
}
