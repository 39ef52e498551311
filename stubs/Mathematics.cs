// Stand-in for the Unity.Mathematics package types (float2, float3, float4, int3, int4, quaternion,
// math), written for this project so it builds and runs without the engine. Not the real library.
using System;

namespace Unity.Mathematics
{
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float2(float v) : this(v, v) { }

        public static float2 zero => default;

        public static implicit operator float2(float v) => new float2(v);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator +(float2 a, float b) => new float2(a.x + b, a.y + b);
        public static float2 operator +(float a, float2 b) => new float2(a + b.x, a + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a, float b) => new float2(a.x - b, a.y - b);
        public static float2 operator -(float a, float2 b) => new float2(a - b.x, a - b.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
        public static float2 operator *(float a, float2 b) => new float2(a * b.x, a * b.y);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);
        public static float2 operator /(float2 a, float b) => new float2(a.x / b, a.y / b);
        public static float2 operator /(float a, float2 b) => new float2(a / b.x, a / b.y);

        /// <summary>
        /// Equals compares components with float.Equals, so two vectors holding NaN in the same
        /// places are equal here, whereas the package compares with == and finds any vector with a
        /// NaN component unequal even to itself; float3, float4 and quaternion equality below
        /// behave the same way.
        /// </summary>
        public bool Equals(float2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object obj) => obj is float2 other && Equals(other);
        /// <summary>
        /// The hash formula here differs from the package's math.hash, so hash values, and any
        /// order that depends on them, will not match the real library.
        /// </summary>
        public override int GetHashCode() => unchecked(x.GetHashCode() * 397 ^ y.GetHashCode());
        /// <summary>
        /// Formats with the invariant culture, so the decimal separator is always a dot; the
        /// package's parameterless ToString uses the current culture.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"float2({x}f, {y}f)");
    }

    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float3(float v) : this(v, v, v) { }

        public static float3 zero => default;

        /// <summary>
        /// Both swizzles here are read-only, while in the package float3.xyz and float3.xy can also
        /// be assigned.
        /// </summary>
        public float3 xyz => this;
        public float2 xy => new float2(x, y);

        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator +(float3 a, float b) => new float3(a.x + b, a.y + b, a.z + b);
        public static float3 operator +(float a, float3 b) => new float3(a + b.x, a + b.y, a + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a, float b) => new float3(a.x - b, a.y - b, a.z - b);
        public static float3 operator -(float a, float3 b) => new float3(a - b.x, a - b.y, a - b.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static float3 operator /(float a, float3 b) => new float3(a / b.x, a / b.y, a / b.z);

        public bool Equals(float3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object obj) => obj is float3 other && Equals(other);
        public override int GetHashCode() => unchecked((x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode());
        public override string ToString() => FormattableString.Invariant($"float3({x}f, {y}f, {z}f)");
    }

    public struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w) { }

        public float4(float v) : this(v, v, v, v) { }

        public static float4 zero => default;

        public float3 xyz
        {
            get => new float3(x, y, z);
            set
            {
                x = value.x;
                y = value.y;
                z = value.z;
            }
        }

        /// <summary>
        /// Read-only here, unlike the package, where float4.xy has a setter.
        /// </summary>
        public float2 xy => new float2(x, y);

        public static implicit operator float4(float v) => new float4(v);
        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);

        public static float4 operator -(float4 a) => new float4(-a.x, -a.y, -a.z, -a.w);
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator +(float4 a, float b) => new float4(a.x + b, a.y + b, a.z + b, a.w + b);
        public static float4 operator +(float a, float4 b) => new float4(a + b.x, a + b.y, a + b.z, a + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator -(float4 a, float b) => new float4(a.x - b, a.y - b, a.z - b, a.w - b);
        public static float4 operator -(float a, float4 b) => new float4(a - b.x, a - b.y, a - b.z, a - b.w);
        public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static float4 operator *(float a, float4 b) => new float4(a * b.x, a * b.y, a * b.z, a * b.w);
        public static float4 operator /(float4 a, float4 b) => new float4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
        public static float4 operator /(float4 a, float b) => new float4(a.x / b, a.y / b, a.z / b, a.w / b);
        public static float4 operator /(float a, float4 b) => new float4(a / b.x, a / b.y, a / b.z, a / b.w);

        public bool Equals(float4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object obj) => obj is float4 other && Equals(other);
        public override int GetHashCode() => unchecked(((x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode()) * 397 ^ w.GetHashCode());
        public override string ToString() => FormattableString.Invariant($"float4({x}f, {y}f, {z}f, {w}f)");
    }

    public struct int3 : IEquatable<int3>
    {
        public int x;
        public int y;
        public int z;

        public int3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        // Casting a float to int truncates toward zero.
        public static explicit operator int3(float3 v) => new int3((int)v.x, (int)v.y, (int)v.z);

        public bool Equals(int3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is int3 other && Equals(other);
        public override int GetHashCode() => unchecked((x * 397 ^ y) * 397 ^ z);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }

    public struct int4 : IEquatable<int4>
    {
        public int x;
        public int y;
        public int z;
        public int w;

        public int4(int x, int y, int z, int w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static explicit operator int4(float4 v) => new int4((int)v.x, (int)v.y, (int)v.z, (int)v.w);

        public static int4 operator +(int4 a, int4 b) => new int4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static int4 operator -(int4 a, int4 b) => new int4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);

        public bool Equals(int4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object obj) => obj is int4 other && Equals(other);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"int4({x}, {y}, {z}, {w})";
    }

    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        public static readonly quaternion identity = new quaternion(0, 0, 0, 1);

        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public bool Equals(quaternion other) => value.Equals(other.value);
        public override bool Equals(object obj) => obj is quaternion other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => FormattableString.Invariant($"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)");
    }

    public static class math
    {
        public const float PI = 3.14159265358979323846f;

        // Smallest positive normal float; shorter vectors count as zero in normalizesafe.
        private const float FLT_MIN_NORMAL = 1.175494351e-38f;

        public static float2 float2(float x, float y) => new float2(x, y);
        public static float3 float3(float v) => new float3(v);
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float4 float4(float x, float y, float z, float w) => new float4(x, y, z, w);

        public static float abs(float x) => Math.Abs(x);
        public static float min(float a, float b) => a < b ? a : b;
        public static int min(int a, int b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float sign(float x) => (x > 0 ? 1f : 0f) - (x < 0 ? 1f : 0f);
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float pow(float x, float y) => (float)Math.Pow(x, y);
        public static float acos(float x) => (float)Math.Acos(x);
        public static float atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float degrees(float radians) => radians * (180f / PI);
        public static float radians(float degrees) => degrees * (PI / 180f);
        public static float ceil(float x) => (float)Math.Ceiling(x);
        public static float3 ceil(float3 v) => new float3(ceil(v.x), ceil(v.y), ceil(v.z));
        // Halfway values round to the even neighbour, as Math.Round does.
        public static float round(float x) => (float)Math.Round(x);
        public static float4 round(float4 v) => new float4(round(v.x), round(v.y), round(v.z), round(v.w));

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float lengthsq(float2 v) => dot(v, v);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float lengthsq(float4 v) => dot(v, v);
        public static float length(float2 v) => sqrt(dot(v, v));
        public static float length(float3 v) => sqrt(dot(v, v));
        public static float length(float4 v) => sqrt(dot(v, v));
        public static float distance(float2 a, float2 b) => length(b - a);
        public static float distance(float3 a, float3 b) => length(b - a);

        // A zero vector divides zero by zero and gives NaN components.
        public static float2 normalize(float2 v) => v / length(v);
        public static float3 normalize(float3 v) => v / length(v);

        public static float2 normalizesafe(float2 v, float2 defaultvalue = default)
        {
            var lsq = lengthsq(v);
            return lsq > FLT_MIN_NORMAL ? v / sqrt(lsq) : defaultvalue;
        }

        public static float3 normalizesafe(float3 v, float3 defaultvalue = default)
        {
            var lsq = lengthsq(v);
            return lsq > FLT_MIN_NORMAL ? v / sqrt(lsq) : defaultvalue;
        }

        public static float2 lerp(float2 a, float2 b, float t) => a + t * (b - a);
        public static float3 lerp(float3 a, float3 b, float t) => a + t * (b - a);

        // Each component is folded into the state by a multiply and rotate, then a final avalanche
        // (murmur3 finaliser) spreads every input bit over the whole result.
        public static uint hash(int4 v)
        {
            unchecked
            {
                var h = 0x9E3779B9u;
                h = Mix(h, (uint)v.x);
                h = Mix(h, (uint)v.y);
                h = Mix(h, (uint)v.z);
                h = Mix(h, (uint)v.w);
                h ^= h >> 16;
                h *= 0x85EBCA6Bu;
                h ^= h >> 13;
                h *= 0xC2B2AE35u;
                h ^= h >> 16;
                return h;
            }
        }

        private static uint Mix(uint h, uint k)
        {
            unchecked
            {
                k *= 0xCC9E2D51u;
                k = (k << 15) | (k >> 17);
                k *= 0x1B873593u;
                h ^= k;
                h = (h << 13) | (h >> 19);
                return h * 5 + 0xE6546B64u;
            }
        }
    }
}
