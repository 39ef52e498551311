/*
 * Stateless 2D and 3D vector helpers covering angles in degrees, parallel and perpendicular tests,
 * triangle measures, frame axes, projections, segment intersection and a quadratic solver. It also
 * exposes shared comparer instances built from two tolerances. The direction comparers, the
 * parallel and perpendicular tests, GetAngle90 and the 3D GetAngle360 all rest on GetAngle180.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Mathematics;

namespace privivio
{
    [BurstCompile(CompileSynchronously = true)]
    public static class Geometry
    {
        /// <summary>
        /// Distance tolerance is in world units. The angle tolerance is 1/3600 of a degree, because
        /// every angle here is in degrees.
        /// </summary>
        public const float DISTANCE_TOLERANCE = 0.001f;
        public const float ANGLE_TOLERANCE = 1.0f / 3600.0f;

        public static AngleComparer AngleComparer { get; } = new AngleComparer(ANGLE_TOLERANCE);
        public static DistanceComparer DistanceComparer { get; } = new DistanceComparer(DISTANCE_TOLERANCE);
        public static SqrDistanceComparer SqrDistanceComparer { get; } = new SqrDistanceComparer(DISTANCE_TOLERANCE);
        public static PositionComparer PositionComparer { get; } = new PositionComparer(DISTANCE_TOLERANCE);
        public static PositionComparer2 PositionComparer2 { get; } = new PositionComparer2(DISTANCE_TOLERANCE);
        public static DirectionComparer DirectionComparer { get; } = new DirectionComparer(ANGLE_TOLERANCE);
        public static DirectionComparer2 DirectionComparer2 { get; } = new DirectionComparer2(ANGLE_TOLERANCE);
        public static AxisComparer AxisComparer { get; } = new AxisComparer(ANGLE_TOLERANCE);

        private static readonly RayComparer rayComparer = default;
        private static readonly SegmentComparer segmentComparer = default;

        public static RayComparer RayComparer => rayComparer;
        public static SegmentComparer SegmentComparer => segmentComparer;

        public static float GetAngle90(float3 from, float3 to)
        {
            // Folds the 0–180 angle onto 0–90 so that a direction and its opposite read alike; for
            // example, 150 gives 90 − |90 − 150| = 30.
            return 90.0f - math.abs(90.0f - GetAngle180(from, to));
        }

        public static float GetAngle90(float2 from, float2 to)
        {
            return 90.0f - math.abs(90.0f - GetAngle180(from, to));
        }

        public static float GetAngle180(float3 from, float3 to)
        {
            // This is the product of the two lengths; below 1e-15, one vector is effectively zero
            // and 0 is returned instead of an undefined angle.
            float denominator = math.sqrt(math.lengthsq(from) * math.lengthsq(to));
            if (denominator < 1e-15f)
            {
                return 0.0f;
            }

            // atan2 of the cross and dot products stays exact near 0 and 180 degrees, where acos of
            // a dot rounded just below ±1 is already off by about 0.02 degrees.
            return math.degrees(math.atan2(math.length(math.cross(from, to)), math.dot(from, to)));
        }

        public static float GetAngle180(float2 from, float2 to)
        {
            float denominator = math.sqrt(math.lengthsq(from) * math.lengthsq(to));
            if (denominator < 1e-15f)
            {
                return 0.0f;
            }

            return math.degrees(math.atan2(math.abs(from.x * to.y - from.y * to.x), math.dot(from, to)));
        }

        public static float GetAngle360(float3 from, float3 to, float3 axis)
        {
            // The sign of axis·(from × to) gives the turn direction about axis: from (1,0,0) to
            // (0,1,0) is 90 about (0,0,1) and 270 about (0,0,-1). When that sign is exactly 0, the
            // unsigned angle is returned.
            float angle = math.dot(axis, math.cross(from, to));
            if (angle == 0)
            {
                return GetAngle180(from, to);
            }

            angle = GetAngle180(from, to) * math.sign(angle);
            return angle >= 0.0f ? angle : 360.0f + angle;
        }

        public static float GetAngle360(float2 from, float2 to)
        {
            float dot = math.dot(from, to);
            float det = from.x * to.y - from.y * to.x;
            // atan2 yields (-180, 180], and negatives are shifted up by 360. For example, from
            // (1,0) to (0,-1) gives det = -1 and dot = 0, so -90 becomes 270.
            float angle = math.degrees(math.atan2(det, dot));
            return angle >= 0.0f ? angle : 360.0f + angle;
        }

        public static float GetSignedAngle(float2 from, float2 to)
        {
            float dot = math.dot(from, to);
            float det = from.x * to.y - from.y * to.x;
            return math.degrees(math.atan2(det, dot));
        }

        public static float GetSignedAngle(float2 vector)
        {
            return math.degrees(math.atan2(vector.y, vector.x));
        }

        public static float3 CalculateCircumcircleCenter(float3 a, float3 b, float3 c)
        {
            float bcSqrLength = math.lengthsq(b - c);
            float caSqrLength = math.lengthsq(a - c);
            float abSqrLength = math.lengthsq(a - b);

            // Barycentric weights of the circumcenter; their sum is 16 × area², so collinear
            // points give a zero sum and non-finite output. Example: a = (0,0,0), b = (2,0,0), c =
            // (0,2,0) gives p0 = 0 and p1 = p2 = 32, so the center is (1,1,0).
            var p0 = bcSqrLength * (-bcSqrLength + caSqrLength + abSqrLength);
            var p1 = caSqrLength * (abSqrLength - caSqrLength + bcSqrLength);
            var p2 = abSqrLength * (bcSqrLength + caSqrLength - abSqrLength);
            var p = 1 / (p0 + p1 + p2);

            return p0 * p * a + p1 * p * b + p2 * p * c;
        }

        public static float3 CalculateBarycentric(float3 p, float3 a, float3 b, float3 c)
        {
            float3 v0 = b - a;
            float3 v1 = c - a;
            float3 v2 = p - a;

            float d00 = math.dot(v0, v0);
            float d01 = math.dot(v0, v1);
            float d11 = math.dot(v1, v1);
            float d20 = math.dot(v2, v0);
            float d21 = math.dot(v2, v1);
            // Solves the 2×2 normal equations for p − a = v·(b − a) + w·(c − a); the determinant
            // is zero for a degenerate triangle. The weight for a is 1 − v − w, so p = a yields
            // (1,0,0).
            float invDenom = 1.0f / (d00 * d11 - d01 * d01);
            float v = (d11 * d20 - d01 * d21) * invDenom;
            float w = (d00 * d21 - d01 * d20) * invDenom;
            return new float3(1.0f - v - w, v, w);
        }

        public static float CalculateTriangleArea(float3 a, float3 b, float3 c)
        {
            return math.length(math.cross(b - a, c - b)) * 0.5f;
        }

        public static bool IsPointInsideTriangle(float3 point, float3 a, float3 b, float3 c)
        {
            float3 areaVector = math.cross(b - a, c - a);
            if (areaVector.Equals(float3.zero))
            {
                return false;
            }

            float3 vap = a - point;
            float3 vbp = b - point;
            float3 vcp = c - point;
            // Each sub-triangle formed with the point must face the same way as the whole
            // triangle. A zero result, with the point on an edge or corner, is not < 0, so
            // boundary points count as inside.
            if (math.dot(math.cross(vap, vbp), areaVector) < 0 ||
                math.dot(math.cross(vbp, vcp), areaVector) < 0 ||
                math.dot(math.cross(vcp, vap), areaVector) < 0)
            {
                return false;
            }

            return true;
        }

        public static float3 CalculateUp(float3 forward, float3 right)
        {
            return math.normalize(math.cross(forward, right));
        }

        public static float3 CalculateForward(float3 right, float3 up)
        {
            return math.normalize(math.cross(right, up));
        }

        public static float3 CalculateRight(float3 up, float3 forward)
        {
            return math.normalize(math.cross(up, forward));
        }

        public static int GetMaxValueIndex<T>(params T[] values) where T : IComparable<T>
        {
            // An empty array throws at values[0]. The strict comparison keeps the first index when
            // values tie.
            T maxValue = values[0];
            int maxIndex = 0;
            for (int i = 1, count = values.Length; i < count; ++i)
            {
                if (values[i].CompareTo(maxValue) > 0)
                {
                    maxValue = values[i];
                    maxIndex = i;
                }
            }

            return maxIndex;
        }

        public static int GetMinValueIndex<T>(params T[] values) where T : IComparable<T>
        {
            T minValue = values[0];
            int minIndex = 0;
            for (int i = 1, count = values.Length; i < count; ++i)
            {
                if (values[i].CompareTo(minValue) < 0)
                {
                    minValue = values[i];
                    minIndex = i;
                }
            }

            return minIndex;
        }

        public static float3 GetArbitraryPerpendicular(in float3 v)
        {
            float3 result;
            // The components are built so that their dot product with v cancels term by term to 0;
            // for example, v = (1,0,0) gives (0,-1,1) before normalizing.
            result.x = v.y - v.z + v.y * v.z;
            result.y = v.z - v.x + v.z * v.x;
            result.z = v.x - v.y - 2.0f * v.x * v.y;
            return math.normalize(result);
        }

        public static float2 Rotate90CW(float2 v)
        {
            return new float2(v.y, -v.x);
        }

        public static float2 Rotate90CCW(float2 v)
        {
            return new float2(-v.y, v.x);
        }

        public static bool AreParallel(in float3 a, in float3 b)
        {
            float angle = GetAngle180(a, b);
            // Opposite directions count as parallel. A zero vector gives angle 0, so it is
            // parallel to anything but never perpendicular.
            return angle <= ANGLE_TOLERANCE || Math.Abs(angle - 180.0f) <= ANGLE_TOLERANCE;
        }

        public static bool AreParallel(float2 a, float2 b)
        {
            float angle = GetAngle180(a, b);
            return angle <= ANGLE_TOLERANCE || Math.Abs(angle - 180.0f) <= ANGLE_TOLERANCE;
        }

        public static bool ArePerpendicular(in float3 a, in float3 b)
        {
            return Math.Abs(GetAngle180(a, b) - 90.0f) <= ANGLE_TOLERANCE;
        }

        public static bool ArePerpendicular(float2 a, float2 b)
        {
            return Math.Abs(GetAngle180(a, b) - 90.0f) <= ANGLE_TOLERANCE;
        }

        public static float2? GetIntersectionBetweenSegments(float2 start1, float2 end1, float2 start2, float2 end2)
        {
            float2 origin0 = start1;
            float2 direction0 = end1 - start1;

            float2 origin1 = start2;
            float2 direction1 = end2 - start2;

            float denominator = Cross(direction0, direction1);
            // Parallel and near-parallel pairs are rejected by comparing the raw cross product
            // with DISTANCE_TOLERANCE.
            if (Math.Abs(denominator) < DISTANCE_TOLERANCE)
            {
                return null;
            }

            float2 delta = origin1 - origin0;
            // From start1 + t1·direction0 = start2 + t0·direction1, crossing both sides gives t0
            // as the fraction along the second segment and t1 as the fraction along the first.
            // Both must lie in [0, 1].
            float t0 = Cross(delta, direction0) / denominator;
            if (t0 < 0.0f || t0 > 1.0f)
            {
                return null;
            }

            float t1 = Cross(delta, direction1) / denominator;
            if (t1 < 0.0f || t1 > 1.0f)
            {
                return null;
            }

            return origin0 + t1 * direction0;
        }

        public static float Cross(float2 a, float2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        public static float3 ProjectOnVector(in float3 v, in float3 onTarget)
        {
            float targetSqrDistance = math.dot(onTarget, onTarget);
            // A target with squared length below Mathf.Epsilon yields zero instead of a division.
            // Otherwise, projecting v = (2,3,0) onto (2,0,0) gives dot 4 and squared length 4, so
            // the result is (2,0,0); ProjectOnPlane then leaves (0,3,0).
            if (targetSqrDistance < UnityEngine.Mathf.Epsilon)
            {
                return float3.zero;
            }

            return onTarget * math.dot(v, onTarget) / targetSqrDistance;
        }

        public static float3 ProjectOnPlane(in float3 vector, in float3 planeNormal)
        {
            return vector - ProjectOnVector(vector, planeNormal);
        }

        public static int SolveQuadratic(float a, float b, float c, out float root1, out float root2)
        {
            // When a is exactly zero this falls back to the linear case bx + c = 0, which gives
            // one root, or none when b is also 0.
            if (a == 0.0f)
            {
                if (b == 0.0f)
                {
                    root1 = root2 = float.NaN;
                    return 0;
                }

                root1 = root2 = -c / b;
                return 1;
            }

            float d = (b * b) - (4.0f * a * c);
            if (d < 0.0f)
            {
                root1 = root2 = float.NaN;
                return 0;
            }

            if (d == 0.0f)
            {
                root1 = root2 = -b / (2.0f * a);
                return 1;
            }

            // root1 takes +√d, so it is the larger root when a > 0. For example, a = 1, b = -3, c
            // = 2 gives d = 1 and roots 2 and 1.
            root1 = (-b + math.sqrt(d)) / (2.0f * a);
            root2 = (-b - math.sqrt(d)) / (2.0f * a);
            return 2;
        }
    }
}
