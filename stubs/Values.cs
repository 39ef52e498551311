// Stand-in for the engine's value types (vectors, quaternion, matrix, colours, bounds, Mathf,
// Random, Ray, Plane, Rect), written for this project so it builds and runs without the engine.
// Not the real library.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Vectors, a quaternion, a 4x4 matrix stored column by column, colours, bounds, rays, planes
    /// and rects as plain structs, with Mathf helpers and a static xorshift Random whose state
    /// every caller shares.
    /// </summary>
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float sqrMagnitude => x * x + y * y;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);

        // Vectors shorter than 1e-5 normalize to zero instead of blowing up.
        public Vector3 normalized
        {
            get
            {
                var m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        // t is clamped to [0, 1].
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        // == tolerates tiny differences (squared distance below 1e-10); Equals is exact.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        public override int GetHashCode() => unchecked((x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode());
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float sqrMagnitude => x * x + y * y + z * z + w * w;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);

        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2}, {w:F2})");
    }

    public struct Vector3Int : IEquatable<Vector3Int>
    {
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(Vector3Int other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3Int other && Equals(other);
        public override int GetHashCode() => unchecked((x * 397 ^ y) * 397 ^ z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    // Rotation as a unit quaternion (x, y, z) * sin(angle / 2), w = cos(angle / 2).
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        // Hamilton product: the result rotates by b first, then by a.
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        // v' = v + w t + q x t with t = 2 (q x v), the expanded form of q v q*.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            var n = Dot(q, q);
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var n = axis.normalized;
            if (n.sqrMagnitude == 0)
                return identity;
            var half = angle * Mathf.Deg2Rad * 0.5f;
            var s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        // Rotates about Z first, then X, then Y (all world axes).
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        // Maps +Z to forward and +Y as close to upwards as possible; a zero forward gives identity.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var zAxis = forward.normalized;
            // A zero forward quietly returns identity here, whereas Unity also logs a message that
            // the look rotation viewing vector is zero.
            if (zAxis.sqrMagnitude == 0)
                return identity;
            var xAxis = Vector3.Cross(upwards, zAxis).normalized;
            // upwards parallel to forward: any perpendicular will do.
            if (xAxis.sqrMagnitude == 0)
                xAxis = Vector3.Cross(Mathf.Abs(zAxis.y) < 0.9f ? Vector3.up : Vector3.right, zAxis).normalized;
            var yAxis = Vector3.Cross(zAxis, xAxis);
            return FromBasis(xAxis, yAxis, zAxis);
        }

        // Rotation matrix with columns x, y, z to quaternion, dividing by the largest of the four
        // candidates to stay accurate.
        private static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z)
        {
            var trace = x.x + y.y + z.z;
            if (trace > 0)
            {
                var s = Mathf.Sqrt(trace + 1) * 2;
                return new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, 0.25f * s);
            }
            if (x.x > y.y && x.x > z.z)
            {
                var s = Mathf.Sqrt(1 + x.x - y.y - z.z) * 2;
                return new Quaternion(0.25f * s, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
            }
            if (y.y > z.z)
            {
                var s = Mathf.Sqrt(1 + y.y - x.x - z.z) * 2;
                return new Quaternion((y.x + x.y) / s, 0.25f * s, (z.y + y.z) / s, (z.x - x.z) / s);
            }
            var s2 = Mathf.Sqrt(1 + z.z - x.x - y.y) * 2;
            return new Quaternion((z.x + x.z) / s2, (z.y + y.z) / s2, 0.25f * s2, (x.y - y.x) / s2);
        }

        // t is clamped to [0, 1]; b is negated when needed so the blend takes the shorter way round.
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            var sign = Dot(a, b) < 0 ? -1f : 1f;
            var r = new Quaternion(
                a.x + (sign * b.x - a.x) * t,
                a.y + (sign * b.y - a.y) * t,
                a.z + (sign * b.z - a.z) * t,
                a.w + (sign * b.w - a.w) * t);
            var n = Mathf.Sqrt(Dot(r, r));
            return new Quaternion(r.x / n, r.y / n, r.z / n, r.w / n);
        }

        public override string ToString() => FormattableString.Invariant($"({x:F5}, {y:F5}, {z:F5}, {w:F5})");
    }

    // Column vectors: a point p maps to M p. mRC is row R, column C; m03, m13, m23 hold the
    // translation. Fields are stored column by column.
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00;
        public float m10;
        public float m20;
        public float m30;
        public float m01;
        public float m11;
        public float m21;
        public float m31;
        public float m02;
        public float m12;
        public float m22;
        public float m32;
        public float m03;
        public float m13;
        public float m23;
        public float m33;

        public static Matrix4x4 zero => default;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        // Index is row + 4 * column, matching the field order.
        public unsafe float this[int index]
        {
            get
            {
                if ((uint)index >= 16)
                    throw new IndexOutOfRangeException();
                fixed (float* p = &m00)
                    return p[index];
            }
            set
            {
                if ((uint)index >= 16)
                    throw new IndexOutOfRangeException();
                fixed (float* p = &m00)
                    p[index] = value;
            }
        }

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        // Translation * rotation * scale: scales first, then rotates, then moves.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            var m = new Matrix4x4();
            m.m00 = (1 - 2 * (y * y + z * z)) * s.x;
            m.m10 = 2 * (x * y + z * w) * s.x;
            m.m20 = 2 * (x * z - y * w) * s.x;
            m.m01 = 2 * (x * y - z * w) * s.y;
            m.m11 = (1 - 2 * (x * x + z * z)) * s.y;
            m.m21 = 2 * (y * z + x * w) * s.y;
            m.m02 = 2 * (x * z + y * w) * s.z;
            m.m12 = 2 * (y * z - x * w) * s.z;
            m.m22 = (1 - 2 * (x * x + y * y)) * s.z;
            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            m.m33 = 1;
            return m;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (var row = 0; row < 4; row++)
            {
                for (var column = 0; column < 4; column++)
                {
                    var sum = 0f;
                    for (var k = 0; k < 4; k++)
                        sum += a[row, k] * b[k, column];
                    r[row, column] = sum;
                }
            }
            return r;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives zero.
        public Matrix4x4 inverse
        {
            get
            {
                var a = this;
                var r = identity;
                for (var c = 0; c < 4; c++)
                {
                    var pivot = c;
                    for (var i = c + 1; i < 4; i++)
                    {
                        if (Math.Abs(a[i, c]) > Math.Abs(a[pivot, c]))
                            pivot = i;
                    }
                    if (a[pivot, c] == 0)
                        return zero;
                    for (var j = 0; j < 4; j++)
                    {
                        (a[c, j], a[pivot, j]) = (a[pivot, j], a[c, j]);
                        (r[c, j], r[pivot, j]) = (r[pivot, j], r[c, j]);
                    }
                    var d = a[c, c];
                    for (var j = 0; j < 4; j++)
                    {
                        a[c, j] /= d;
                        r[c, j] /= d;
                    }
                    for (var i = 0; i < 4; i++)
                    {
                        if (i == c)
                            continue;
                        var f = a[i, c];
                        for (var j = 0; j < 4; j++)
                        {
                            a[i, j] -= f * a[c, j];
                            r[i, j] -= f * r[c, j];
                        }
                    }
                }
                return r;
            }
        }

        public bool Equals(Matrix4x4 other)
        {
            for (var i = 0; i < 16; i++)
            {
                if (!this[i].Equals(other[i]))
                    return false;
            }
            return true;
        }

        public override bool Equals(object obj) => obj is Matrix4x4 other && Equals(other);

        public override int GetHashCode()
        {
            var h = 0;
            for (var i = 0; i < 16; i++)
                h = unchecked(h * 397 ^ this[i].GetHashCode());
            return h;
        }

        public override string ToString() => FormattableString.Invariant(
            $"{m00:F5}\t{m01:F5}\t{m02:F5}\t{m03:F5}\n{m10:F5}\t{m11:F5}\t{m12:F5}\t{m13:F5}\n{m20:F5}\t{m21:F5}\t{m22:F5}\t{m23:F5}\n{m30:F5}\t{m31:F5}\t{m32:F5}\t{m33:F5}\n");
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1) { }

        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color blue => new Color(0, 0, 1);
        public static Color cyan => new Color(0, 1, 1);
        public static Color yellow => new Color(1, 0.92156863f, 0.015686275f);

        // All four channels, alpha included, are scaled.
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        private static byte ToByte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    // Axis-aligned box stored as centre and half-size.
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }

        public Vector3 size
        {
            get => extents * 2;
            set => extents = value * 0.5f;
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public static class Mathf
    {
        public const float PI = 3.14159265358979323846f;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Epsilon = float.Epsilon;

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        // Equal within a millionth of the larger magnitude, with a floor of a few float.Epsilon so
        // values at zero still compare.
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8);
    }

    // Global random source: a xorshift128 generator, so InitState(seed) replays the same sequence.
    // Starts as if InitState(0) had been called.
    public static class Random
    {
        private static uint s0, s1, s2, s3;

        static Random()
        {
            // Unity seeds its generator from the clock at startup, so sequences differ between
            // runs there unless InitState is called. Here every run starts with the sequence for
            // seed 0.
            InitState(0);
        }

        // Splitmix-style scrambling of the seed fills the four state words; they are never all zero.
        public static void InitState(int seed)
        {
            // The same seed gives a different sequence here than in Unity, because the seed is
            // spread into the four state words in a different way.
            var z = unchecked((ulong)seed * 0x9E3779B97F4A7C15UL + 0x632BE59BD9B4E019UL);
            s0 = Scramble(ref z);
            s1 = Scramble(ref z);
            s2 = Scramble(ref z);
            s3 = Scramble(ref z) | 1;
        }

        private static uint Scramble(ref ulong z)
        {
            unchecked
            {
                z += 0x9E3779B97F4A7C15UL;
                var r = z;
                r = (r ^ (r >> 30)) * 0xBF58476D1CE4E5B9UL;
                r = (r ^ (r >> 27)) * 0x94D049BB133111EBUL;
                return (uint)((r ^ (r >> 31)) >> 32);
            }
        }

        private static uint Next()
        {
            var t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // 23 random bits scaled so both 0 and 1 can occur.
        public static float value => (Next() >> 9) / 8388607f;

        // Rejection sampling: uniform points in the enclosing square or cube, kept once inside.
        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var p = new Vector2(value * 2 - 1, value * 2 - 1);
                    if (p.sqrMagnitude <= 1)
                        return p;
                }
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(value * 2 - 1, value * 2 - 1, value * 2 - 1);
                    if (p.sqrMagnitude <= 1)
                        return p;
                }
            }
        }

        // Shoemake's method: uniform over all rotations.
        public static Quaternion rotationUniform
        {
            get
            {
                var u1 = value;
                var a = 2 * Mathf.PI * value;
                var b = 2 * Mathf.PI * value;
                var s = Mathf.Sqrt(1 - u1);
                var t = Mathf.Sqrt(u1);
                return new Quaternion(s * (float)Math.Sin(a), s * (float)Math.Cos(a), t * (float)Math.Sin(b), t * (float)Math.Cos(b));
            }
        }
    }

    public struct Ray
    {
        private Vector3 dir;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            dir = direction.normalized;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction
        {
            get => dir;
            set => dir = value.normalized;
        }

        public override string ToString() => $"Origin: {origin}, Dir: {direction}";
    }

    // The points p with Dot(normal, p) + distance == 0.
    public struct Plane
    {
        public Plane(Vector3 inNormal, float d)
        {
            normal = inNormal.normalized;
            distance = d;
        }

        public Vector3 normal { get; set; }
        public float distance { get; set; }

        public override string ToString() => $"(normal:{normal}, distance:{distance})";
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public override string ToString() => FormattableString.Invariant($"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})");
    }
}
