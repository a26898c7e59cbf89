// Stand-in for Unity's value types (Vector2, Vector3, Quaternion, Matrix4x4, Mathf, Color, Rect,
// RectOffset), KSP's double-precision QuaternionD (in UnityEngine) and the global Vector3d and
// Mathfx, written for this add-on from the calls it makes and from the maths. Unity conventions:
// left-handed axes (x right, y up, z forward), Quaternion * vector rotates the vector, angles taken
// and returned in degrees.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;   // Unity: Sign(0) == 1
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public const float kEpsilon = 1E-05f;
        public const float kEpsilonNormalSqrt = 1E-15f;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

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

        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// Squares and sums in double before the root, so the result can differ in the last bits
        /// from Unity's, which works in float.
        /// </summary>
        public float magnitude => (float)Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        public Vector3 normalized => Normalize(this);
        public void Scale(Vector3 s) { x *= s.x; y *= s.y; z *= s.z; }

        public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > kEpsilon ? v / m : zero; }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        /// <summary>Unsigned angle in degrees, 0..180.</summary>
        public static float Angle(Vector3 from, Vector3 to) => Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude) < kEpsilonNormalSqrt ? 0f : (float)Vector3d.Angle(from, to);
        public static Vector3 Project(Vector3 v, Vector3 onNormal) { float s = Dot(onNormal, onNormal); return s < Mathf.Epsilon ? zero : onNormal * (Dot(v, onNormal) / s); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 planeNormal) => v - Project(v, planeNormal);
        public static Vector3 Exclude(Vector3 excludeThis, Vector3 fromThat) => ProjectOnPlane(fromThat, excludeThis);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        /// <summary>Turns current toward target by at most maxRadiansDelta and changes its length by at most maxMagnitudeDelta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta) => Vector3d.RotateTowards(current, target, maxRadiansDelta, maxMagnitudeDelta);
        public static void OrthoNormalize(ref Vector3 normal, ref Vector3 tangent)
        {
            Vector3d n = normal, t = tangent; Vector3d.OrthoNormalize(ref n, ref t); normal = n; tangent = t;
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

        public Quaternion normalized => Normalize(this);

        public static Quaternion Normalize(Quaternion q) { float m = (float)Math.Sqrt(Dot(q, q)); return m < Mathf.Epsilon ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m); }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) => QuaternionD.Inverse(q);
        public static Quaternion AngleAxis(float angle, Vector3 axis) => QuaternionD.AngleAxis(angle, axis);
        /// <summary>
        /// A zero forward vector gives identity here with no log line. Unity also returns identity,
        /// but logs that the look rotation viewing vector is zero.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => QuaternionD.LookRotation(forward, upwards);
        public static Quaternion FromToRotation(Vector3 from, Vector3 to) => QuaternionD.FromToRotation(from, to);
        /// <summary>Angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b) { float d = Math.Min(Math.Abs(Dot(a, b)), 1f); return d > 1f - kEpsilon ? 0f : (float)(Math.Acos(d) * 2.0 * 180.0 / Math.PI); }
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) => QuaternionD.LerpUnclamped(a, b, Mathf.Clamp01(t));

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
        public static QuaternionD Lerp(QuaternionD a, QuaternionD b, double t) => LerpUnclamped(a, b, Math.Max(0, Math.Min(1, t)));
        public static QuaternionD LerpUnclamped(QuaternionD a, QuaternionD b, double t)
        {
            if (Dot(a, b) < 0) b = new QuaternionD(-b.x, -b.y, -b.z, -b.w);
            return Normalize(new QuaternionD(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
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
    }

    /// <summary>4x4 float matrix, mRC = row R, column C; only the diagonal is held (identity and scale).</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m22, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);

        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() { unchecked { int h = r.GetHashCode(); h = h * 397 ^ g.GetHashCode(); h = h * 397 ^ b.GetHashCode(); return h * 397 ^ a.GetHashCode(); } }
    }

    /// <summary>Screen/GUI rectangle: x, y is the top-left corner in GUI space (y grows downward).</summary>
    public struct Rect
    {
        float m_x, m_y, m_w, m_h;
        public Rect(float x, float y, float width, float height) { m_x = x; m_y = y; m_w = width; m_h = height; }

        public float x { get => m_x; set => m_x = value; }
        public float y { get => m_y; set => m_y = value; }
        public float width { get => m_w; set => m_w = value; }
        public float height { get => m_h; set => m_h = value; }
        // Setting a min edge keeps the opposite edge where it was, as Unity does.
        public float xMin { get => Math.Min(m_x, m_x + m_w); set { float o = xMax; m_x = value; m_w = o - m_x; } }
        public float yMin { get => Math.Min(m_y, m_y + m_h); set { float o = yMax; m_y = value; m_h = o - m_y; } }
        public float xMax { get => Math.Max(m_x, m_x + m_w); set => m_w = value - m_x; }
        public float yMax { get => Math.Max(m_y, m_y + m_h); set => m_h = value - m_y; }

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    /// <summary>Edge insets used by GUI styles (padding, margin, border, overflow).</summary>
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

/// <summary>Double-precision 3-vector with Unity's axis conventions; converts implicitly to and from Vector3.</summary>
public struct Vector3d : IEquatable<Vector3d>
{
    public double x, y, z;
    public const double kEpsilon = 1E-15;   // below this length normalized gives zero
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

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
    public void Scale(Vector3d s) { x *= s.x; y *= s.y; z *= s.z; }

    public static Vector3d Normalize(Vector3d v) { double m = v.magnitude; return m > kEpsilon ? v / m : zero; }
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3d Scale(Vector3d a, Vector3d b) => new Vector3d(a.x * b.x, a.y * b.y, a.z * b.z);
    /// <summary>Unsigned angle in degrees, 0..180 (0 if either vector is zero).</summary>
    public static double Angle(Vector3d from, Vector3d to)
    {
        if (from.sqrMagnitude * to.sqrMagnitude < 1e-300) return 0;
        // atan2 of |cross| and dot keeps precision at small and near-180 angles.
        return Math.Atan2(Cross(from, to).magnitude, Dot(from, to)) * 180.0 / Math.PI;
    }
    /// <summary>Component of vector along onNormal.</summary>
    public static Vector3d Project(Vector3d vector, Vector3d onNormal) { double s = Dot(onNormal, onNormal); return s < 1e-300 ? zero : onNormal * (Dot(vector, onNormal) / s); }
    /// <summary>fromThat with its component along excludeThis removed.</summary>
    public static Vector3d Exclude(Vector3d excludeThis, Vector3d fromThat) => fromThat - Project(fromThat, excludeThis);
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

    /// <summary>Normalizes normal, then makes tangent a unit vector perpendicular to it, in their plane.</summary>
    public static void OrthoNormalize(ref Vector3d normal, ref Vector3d tangent)
    {
        normal = normal.normalized;
        if (normal.sqrMagnitude < 0.5) normal = right;
        Vector3d t = tangent - normal * Dot(normal, tangent);
        double m = t.magnitude;
        tangent = m > 1e-12 * Math.Max(1.0, tangent.magnitude) ? t / m : AnyPerpendicular(normal);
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
}

public static class Mathfx
{
    /// <summary>True when val is within range of about (strictly).</summary>
    public static bool Approx(float val, float about, float range) => Math.Abs(val - about) < range;
}
