/*
 * An immutable 2D circle, stored as a center and a radius, that answers distance, projection,
 * snapping and intersection queries. Snap uses GetDistance and then Project. Both GetIntersection
 * overloads return how many points they found (0, 1 or 2) and set both outputs to NaN when there
 * are none.
 */
using System;
using Unity.Mathematics;

namespace privivio
{
    public readonly struct Circle2
    {
        public readonly float2 center;
        public readonly float radius;

        public Circle2(float2 center, float radius)
        {
            this.center = center;
            this.radius = radius;
        }

        public bool Contains(float2 point)
        {
            float sqrDist = math.lengthsq(point - center);
            // SqrDistanceComparer squares its tolerance, so this passes when |dist² − radius²| ≤
            // 0.001², which is 1e-6.
            return Geometry.SqrDistanceComparer.Equals(sqrDist, radius * radius);
        }

        public float2 Snap(float2 point, float snapDistance)
        {
            if (GetDistance(point) <= snapDistance)
                return Project(point);
            return point;
        }

        public float GetDistance(float2 point)
        {
            return math.abs(math.distance(point, center) - radius);
        }

        public float GetSignedDistance(float2 point)
        {
            return math.distance(point, center) - radius;
        }

        public float2 Project(float2 point)
        {
            // For the center itself, normalizesafe falls back to (1,0), so the result is center +
            // (radius, 0).
            return center + radius * math.normalizesafe(point - center, new float2(1.0f, 0.0f));
        }

        public int GetIntersection(Line2 line, out float2 pointA, out float2 pointB)
        {
            // The t² coefficient is dot(direction, direction), fixed here at 1, so the roots are
            // parameters t of origin + t·direction for a unit direction. Example: unit circle at
            // (0,0), origin (-2,0), direction (1,0) gives b = -4 and c = 3, so t = 3 and 1, which
            // yield (1,0) and (-1,0).
            const int a = 1;
            float2 originDiff = line.origin - center;
            float b = 2.0f * math.dot(line.direction, originDiff);
            float c = math.lengthsq(originDiff) - radius * radius;
            int rootCount = Geometry.SolveQuadratic(a, b, c, out float rootA, out float rootB);
            if (rootCount == 0)
            {
                pointA = pointB = float.NaN;
                return 0;
            }

            pointA = line.origin + rootA * line.direction;
            pointB = line.origin + rootB * line.direction;
            return rootCount;
        }

        public int GetIntersection(Circle2 other, out float2 pointA, out float2 pointB)
        {
            float2 vector = other.center - center;
            float d = math.length(vector);
            // Concentric circles, including identical ones, report no intersection.
            if (d == 0.0f)
            {
                pointA = pointB = float.NaN;
                return 0;
            }

            float r0 = radius;
            float r1 = other.radius;
            // a is the signed distance from this center, toward the other center, to the midpoint
            // of the common chord. Example: centers (0,0) and (6,0) with both radii 5 give a =
            // 36/12 = 3 and h = 4, so the points are (3,4) and (3,-4).
            float a = ((d * d) + (r0 * r0) - (r1 * r1)) / (2.0f * d);
            if (a > r0 || a < -r0)
            {
                pointA = pointB = float.NaN;
                return 0;
            }

            float2 unit = math.normalize(vector);
            float h = math.sqrt((r0 * r0) - (a * a));
            pointA = pointB = center + unit * a;

            if (Geometry.DistanceComparer.Equals(h, 0.0f))
            {
                return 1;
            }

            float2 offset = h * Geometry.Rotate90CCW(unit);
            pointA += offset;
            pointB -= offset;
            return 2;
        }
    }
}
