/*
 * Stores a triangle as three ushort indices into a shared point slice and computes geometry from
 * those points. Equality treats the three rotations of a vertex order as the same triangle, while
 * a reversed order counts as a different one. The circumsphere method builds on GetNormal to place
 * the two possible centres of a ball of a given radius that touches all three vertices.
 */
using System;
using System.Diagnostics;
using Unity.Collections;
using Unity.Mathematics;

namespace BallPivotingAlgorithm
{
    [DebuggerDisplay("{i}, {j}, {k}")]
    public readonly struct Triangle
    {
        public readonly ushort i;
        public readonly ushort j;
        public readonly ushort k;

        /// <summary>
        /// Swapping j and k flips the winding, so GetNormal on the result points the opposite way.
        /// </summary>
        public Triangle Reversed => new Triangle(i, k, j);

        public float3 GetNormal(NativeSlice<float3> points)
        {
            var a = points[i];
            var b = points[j];
            var c = points[k];

            // The direction follows the i, j, k winding; collinear points give a zero cross
            // product, which cannot be normalized.
            return math.normalize(math.cross(b - a, c - b));
        }

        /// <summary>
        /// Indices are cast to ushort, so values above 65535 wrap around.
        /// </summary>
        public Triangle(int a, int b, int c)
        {
            i = (ushort)a;
            j = (ushort)b;
            k = (ushort)c;
        }

        public Triangle(Edge edge, int point)
        {
            var (a, b) = edge;
            i = a;
            j = b;
            k = (ushort)point;
        }

        public void Deconstruct(out ushort a, out ushort b, out ushort c)
        {
            a = i;
            b = j;
            c = k;
        }

        public bool Contains(int index)
        {
            return i == index || j == index || k == index;
        }

        public bool Contains(Edge edge)
        {
            // Tests the three directed sides i-j, j-k and k-i, using Edge's own equality.
            bool hasEdgeIJ = edge == new Edge(i, j);
            bool hasEdgeJK = edge == new Edge(j, k);
            bool hasEdgeKI = edge == new Edge(k, i);
            return hasEdgeIJ || hasEdgeJK || hasEdgeKI;
        }

        public static bool operator ==(Triangle a, Triangle b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Triangle a, Triangle b)
        {
            return !a.Equals(b);
        }

        public bool Equals(Triangle other)
        {
            // XOR of the indices is the same under any reordering, so a mismatch rules out
            // equality cheaply.
            int ijk = i ^ j ^ k;
            int otherIJK = other.i ^ other.j ^ other.k;
            if (ijk != otherIJK)
                return false;
            bool sameAsOther = i == other.i && j == other.j && k == other.k;
            bool sameAsOtherRotated = i == other.j && j == other.k && k == other.i;
            bool sameAsOtherRotatedTwice = i == other.k && j == other.i && k == other.j;
            return sameAsOther || sameAsOtherRotated || sameAsOtherRotatedTwice;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = i;
                hash = (hash*397) ^ j;
                hash = (hash*397) ^ k;
                return hash;
            }
        }

        public bool CalculateCircumsphereCenter(float radius, NativeSlice<float3> points, out float3 center1, out float3 center2)
        {
            float3 a = points[i];
            float3 b = points[j];
            float3 c = points[k];
            float lsqBC = math.lengthsq(b - c);
            float lsqAC = math.lengthsq(a - c);
            float lsqAB = math.lengthsq(a - b);
            // These are unnormalized barycentric weights of the circumcentre. For a=(0,0,0),
            // b=(1,0,0) and c=(0,1,0), the weights are 0, 2 and 2, giving a centre of (0.5,0.5,0).
            float alpha = lsqBC * (-lsqBC + lsqAC + lsqAB);
            float beta = lsqAC * (lsqAB - lsqAC + lsqBC);
            float gamma = lsqAB * (lsqBC + lsqAC - lsqAB);
            float invAbc = 1.0f / (alpha + beta + gamma);

            float3 center = alpha * invAbc * a + beta * invAbc * b + gamma * invAbc * c;
            float circumradius = math.length(a - center);
            if (radius < circumradius)
            {
                center2 = center1 = default;
                return false;
            }

            // The offset along the normal follows Pythagoras. With radius 1 in the example above,
            // it is sqrt(1-0.5)≈0.707, so center1 is (0.5,0.5,0.707).
            var height = GetNormal(points) * math.sqrt(radius * radius - circumradius * circumradius);
            center1 = center + height;
            center2 = center - height;
            return true;
        }
    }
}
