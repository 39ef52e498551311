/*
 * An infinite 3D line, stored as an origin and a direction normalized on construction, with
 * distance, projection, containment, orientation and intersection queries. Segment and ray
 * intersections convert the shape to a line, intersect the two lines, and keep the point only if
 * the original shape's Contains accepts it.
 */
using System;
using Unity.Mathematics;

namespace privivio
{
    public readonly struct Line
    {
        public readonly float3 origin;
        public readonly float3 direction;

        public Line(float3 origin, float3 direction)
        {
            this.origin = origin;
            // Normalizing here lets Project and both GetDistance overloads read dot and cross
            // results directly as lengths, with no division by |direction|.
            this.direction = math.normalize(direction);
        }

        public float3 Project(float3 point)
        {
            float3 d = point - origin;
            float dot = math.dot(direction, d);
            return origin + direction * dot;
        }

        public float GetDistance(float3 point)
        {
            return math.length(math.cross(point - origin, direction));
        }

        public float GetDistance(Line other)
        {
            if (Geometry.AreParallel(direction, other.direction))
                return GetDistance(other.origin);
            // For non-parallel lines, the gap is the origin difference measured along the common
            // normal. Example: the x-axis through (0,0,0) and a y-direction line through (0,0,3)
            // give n = (0,0,1) and d = (0,0,-3), so the distance is 3.
            float3 n = math.normalize(math.cross(direction, other.direction));
            float3 d = origin - other.origin;
            return math.length(Geometry.ProjectOnVector(d, n));
        }

        public float3? GetClosestPoint(Line other)
        {
            if (Geometry.AreParallel(direction, other.direction))
                return null;
            // Builds a Plane from the common normal and this line's origin, projects both lines
            // with it, and returns their intersection. Parallel lines have no single closest
            // point, so they return null.
            float3 vecN = math.normalize(math.cross(direction, other.direction));
            var plane = new Plane(vecN, origin);
            Line line1 = plane.Project(this);
            Line line2 = plane.Project(other);
            return line1.GetIntersection(line2);
        }

        public bool Contains(float3 point)
        {
            float distance = GetDistance(point);
            return Geometry.DistanceComparer.Equals(distance, 0.0f);
        }

        public bool Contains(Line line)
        {
            return Contains(line.origin) && IsParallel(line);
        }

        public bool Contains(Ray ray)
        {
            return Contains(ray.origin) && IsParallel(ray);
        }

        public bool Contains(Segment segment)
        {
            return Contains(segment.start) && Contains(segment.end);
        }

        public bool IsParallel(Segment segment)
        {
            return direction.IsParallel(segment.Vector);
        }

        public bool IsParallel(Ray ray)
        {
            return direction.IsParallel(ray.direction);
        }

        public bool IsParallel(Line other)
        {
            return direction.IsParallel(other.direction);
        }

        public bool IsParallel(Plane plane)
        {
            return plane.IsParallel(this);
        }

        public bool IsPerpendicular(Segment segment)
        {
            return direction.IsPerpendicular(segment.Vector);
        }

        public bool IsPerpendicular(Ray ray)
        {
            return direction.IsPerpendicular(ray.direction);
        }

        public bool IsPerpendicular(Line other)
        {
            return direction.IsPerpendicular(other.direction);
        }

        public bool IsPerpendicular(Plane plane)
        {
            return plane.IsPerpendicular(this);
        }

        public float3? GetIntersection(Line other)
        {
            if (IsParallel(other))
            {
                return null;
            }

            float3 vecN = math.cross(direction, other.direction);
            // With unit directions, |vecN| is the sine of the angle between the lines, so this
            // value is that sine times the gap between them. Above 1e-4, the lines are treated as
            // not meeting.
            float planeDist = math.abs(math.dot(vecN, other.origin - origin));
            if (planeDist > 1e-4f)
            {
                return null;
            }

            float3 num = math.cross(other.origin - origin, other.direction);
            float3 den = math.cross(direction, other.direction);
            // From origin + t·direction = other.origin + s·other.direction, crossing both sides
            // with other.direction gives t·den = num. So t is |num|/|den|, taking the sign of
            // num·den. Example: the x-axis and a y-direction line through (3,-1,0) give num =
            // (0,0,3) and den = (0,0,1), so t = 3 and the point is (3,0,0).
            float t = math.sqrt(math.lengthsq(num) / math.lengthsq(den));
            t *= math.sign(math.dot(num, den));
            return origin + t * direction;
        }

        public bool GetIntersection(Line other, out float3 point)
        {
            float3? result = GetIntersection(other);
            // When there is no intersection, NaN converts to a float3 with all three components
            // NaN.
            point = result ?? float.NaN;
            return result != null;
        }

        public float3? GetIntersection(Segment segment)
        {
            float3? point = GetIntersection(segment.ToLine());
            if (point != null && segment.Contains(point.Value))
            {
                return point;
            }

            return null;
        }

        public float3? GetIntersection(Ray ray)
        {
            float3? point = GetIntersection(ray.ToLine());
            if (point != null && ray.Contains(point.Value))
            {
                return point;
            }

            return null;
        }
    }
}
