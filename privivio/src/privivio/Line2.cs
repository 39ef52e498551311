/*
 * An infinite 2D line stored as an origin and a unit direction that answers projection, distance,
 * containment, parallel and perpendicular tests, snapping and intersections. Distance and
 * projection depend on the unit direction set by the constructor. Segment intersection intersects
 * with the segment's line first and then checks the segment.
 */
using System;
using Unity.Mathematics;

namespace privivio
{
    /// <summary>
    /// 2D infinite line with a normalized direction.
    /// </summary>
    public readonly struct Line2
    {
        public readonly float2 origin;
        public readonly float2 direction;

        public Line2(float2 origin, float2 direction)
        {
            this.origin = origin;
            // A zero direction gives non-finite components, which then spread into every query.
            this.direction = math.normalize(direction);
        }

        public float2 Project(float2 point)
        {
            // Example: origin (0,0), direction (1,0) and point (3,4) give (3,0).
            return origin + direction * math.dot(direction, point - origin);
        }

        public float GetDistance(float2 point)
        {
            // Cross with a unit direction gives the perpendicular distance.
            return math.abs(Geometry.Cross(direction, point - origin));
        }

        public bool Contains(float2 point)
        {
            float distance = GetDistance(point);
            // The comparer is built with Geometry.DISTANCE_TOLERANCE, so points that close count
            // as on the line.
            return Geometry.DistanceComparer.Equals(distance, 0.0f);
        }

        public bool Contains(Line2 line)
        {
            // An origin on this line plus a parallel direction means the two lines coincide.
            return Contains(line.origin) && IsParallel(line);
        }

        public bool Contains(Segment2 segment)
        {
            return Contains(segment.start) && Contains(segment.end);
        }

        public bool IsParallel(Segment2 segment)
        {
            return direction.IsParallel(segment.Vector);
        }

        public bool IsParallel(Line2 other)
        {
            return direction.IsParallel(other.direction);
        }

        public bool IsPerpendicular(Segment2 segment)
        {
            return direction.IsPerpendicular(segment.Vector);
        }

        public bool IsPerpendicular(Line2 other)
        {
            return direction.IsPerpendicular(other.direction);
        }

        /// <summary>
        /// Returns null rather than the input when the point is too far.
        /// </summary>
        public float2? Snap(float2 point, float snapDistance)
        {
            float2 projectedPoint = Project(point);
            // Squared lengths avoid a square root.
            float distSqr = math.lengthsq(projectedPoint - point);
            if (distSqr <= snapDistance * snapDistance)
            {
                return projectedPoint;
            }

            return null;
        }

        public float2? GetIntersection(Line2 other)
        {
            if (IsParallel(other))
            {
                return null;
            }

            // num/den is the parameter along this unit direction. Example: this line (0,0) along
            // (1,0) and other (2,5) along (0,1) give num 2 and den 1, so the point is (2,0).
            float num = Geometry.Cross(other.origin - origin, other.direction);
            float den = Geometry.Cross(direction, other.direction);
            // Correct because den is nonzero after the parallel check.
            return origin + direction * num / den;
        }

        public bool GetIntersection(Line2 other, out float2 point)
        {
            float2? result = GetIntersection(other);
            // A miss gives NaN in both components.
            point = result ?? float.NaN;
            return result != null;
        }

        public float2? GetIntersection(Segment2 segment)
        {
            // Points beyond the segment's ends lie on its line, so segment.Contains filters them
            // out.
            float2? point = GetIntersection(segment.ToLine());
            if (point != null && segment.Contains(point.Value))
            {
                return point;
            }

            return null;
        }
    }
}
