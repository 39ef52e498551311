/*
 * Represents a half-infinite ray as an origin and a unit direction, with conversions to and from
 * UnityEngine.Ray. Because the direction is always normalized, dot products and cross products
 * with it give real distances. Those distances drive projection and containment, which compare
 * against Geometry's tolerance comparers. Intersections are computed against the other object's
 * line and then kept only if the point lies on both objects.
 */
using System;
using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace privivio
{
    public readonly struct Ray
    {
        public readonly float3 origin;
        public readonly float3 direction;

        public static implicit operator Ray(UnityEngine.Ray unityRay) => new Ray(unityRay.origin, unityRay.direction);
        public static implicit operator UnityEngine.Ray(Ray ray) => new UnityEngine.Ray(ray.origin, ray.direction);
        
        public Ray(float3 origin, float3 direction)
        {
            this.origin = origin;
            this.direction = math.normalize(direction);
        }
        
        public Line ToLine() => new Line(origin, direction);

        public float3 GetPoint(float distance) => origin + distance * direction;

        public float3 Project(float3 point)
        {
            // t is the signed distance along the ray to the foot of the perpendicular. Points
            // behind the origin clamp to the origin: with origin 0, direction (1,0,0) and point
            // (-2,3,0), t = -2, so the result is the origin.
            var t = math.dot(direction, point - origin);
            if (t > 0)
                return origin + direction * t;
            return origin;
        }

        /// <summary>
        /// Gets a distance between a point and this ray (including its origin)
        /// </summary>
        public float GetDistance(float3 point)
        {
            var dot = math.dot(direction, point - origin);
            // Points behind the origin are measured straight to the origin. Otherwise, with a unit
            // direction, the cross product's length is the perpendicular distance: the point
            // (2,3,0) with direction (1,0,0) gives |(0,0,-3)| = 3.
            if (dot <= 0)
                return math.length(point - origin);
            return math.length(math.cross(point - origin, direction));
        }

        public bool Contains(float3 point)
        {
            var dist = GetDistance(point);
            return Geometry.DistanceComparer.Equals(dist, 0f);
        }

        public bool Contains(Ray other)
        {
            // The other ray lies inside this one only if it starts on this ray and points the same
            // way. A ray pointing the opposite way is rejected even when both lie on one line.
            if (!Contains(other.origin))
                return false;
            return Geometry.DirectionComparer.Equals(direction, other.direction);
        }

        /// <summary>
        /// Because a ray is convex, finding both endpoints on it is enough to place the whole
        /// segment on it.
        /// </summary>
        public bool Contains(Segment segment) => Contains(segment.start) && Contains(segment.end);

        public bool IsParallel(Segment segment) => direction.IsParallel(segment.Vector);
        public bool IsParallel(Ray other) => direction.IsParallel(other.direction);
        public bool IsParallel(Line line) => line.IsParallel(this);
        public bool IsParallel(Plane plane) => plane.IsParallel(this);

        public bool IsPerpendicular(Segment segment) => direction.IsPerpendicular(segment.Vector);
        public bool IsPerpendicular(Ray other) => direction.IsPerpendicular(other.direction);
        public bool IsPerpendicular(Line line) => line.IsPerpendicular(this);
        public bool IsPerpendicular(Plane plane) => plane.IsPerpendicular(this);

        public float3? GetIntersection(Ray other)
        {
            var intersection = GetIntersection(other.ToLine());
            // The line intersection ignores where the other ray starts, so a hit behind that ray's
            // origin is discarded by the Contains check.
            return intersection.HasValue && other.Contains(intersection.Value) ? intersection : null;
        }

        public float3? GetIntersection(Line line) => line.GetIntersection(this);

        public float3? GetIntersection(Segment segment)
        {
            var intersection = GetIntersection(segment.ToLine());
            return intersection.HasValue && segment.Contains(intersection.Value) ? intersection : null;
        }
    }
}
