/*
 * Represents an infinite plane as a unit normal and an offset d, where every point p on the plane
 * satisfies dot(normal, p) + d = 0. This is the same convention UnityEngine.Plane uses, so the
 * implicit conversions carry both values across unchanged. Most queries are built on the signed
 * distance: projection subtracts it along the normal, ray and line intersections solve for where
 * it reaches zero, and the containment tests compare it with Geometry.DistanceComparer's
 * tolerance. The parallel and perpendicular checks reduce to comparing the normal with a direction
 * or with another plane's normal.
 */
using System;
using System.Xml.Linq;
using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;

namespace privivio
{
    public readonly struct Plane : IEquatable<Plane>
    {
        /// <summary>
        /// Every constructor normalizes this, so GetDistanceToPoint returns a true Euclidean
        /// distance rather than one scaled by the normal's length.
        /// </summary>
        public readonly float3 normal;
        public readonly float distance;

        /// <summary>
        /// The Unity plane's normal goes through the float3 constructor, which normalizes it again.
        /// The distance is copied as is, because both types use the same sign convention.
        /// </summary>
        public static implicit operator Plane(UnityEngine.Plane unityPlane) => new Plane(unityPlane.normal, unityPlane.distance);
        public static implicit operator UnityEngine.Plane(Plane plane) => new UnityEngine.Plane(plane.normal, plane.distance);

        public Plane(float3 normal, float distance)
        {
            this.normal = math.normalize(normal);
            this.distance = distance;
        }

        /// <summary>
        /// The offset is chosen so that the given point lands at distance zero. For example, normal
        /// (0,2,0) becomes (0,1,0), and the point (0,2,0) then gives distance -2.
        /// </summary>
        public Plane(float3 normal, float3 point)
        {
            this.normal = math.normalize(normal);
            this.distance = -math.dot(this.normal, point);
        }

        public Plane(float3 a, float3 b, float3 c)
        {
            // The normal follows the right-hand rule on a→b→c: (0,0,0), (1,0,0), (0,1,0) gives
            // (0,0,1). The three points must not be collinear, because the cross product would
            // then be zero and there would be no direction to normalize.
            normal = math.normalize(math.cross(b - a, c - a));
            distance = -math.dot(normal, a);
        }

        /// <summary>
        /// Components are compared exactly with no tolerance, so two planes built from slightly
        /// different inputs are unequal. Use Contains or IsParallel for comparisons that allow
        /// tolerance.
        /// </summary>
        public bool Equals(Plane other) => normal.Equals(other.normal) && distance.Equals(other.distance);

        public override bool Equals(object obj) => obj is Plane other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiplication by 397 wrap around on overflow instead of
                // throwing in a checked build.
                return (normal.GetHashCode() * 397) ^ (distance.GetHashCode());
            }
        }

        public string ToStringFull() => $"(n: {normal}, d: {distance})";

        /// <summary>
        /// Reads the offset and the normal components from attributes. Casting a missing attribute
        /// to float throws, and the stored normal does not need to be unit length because the
        /// constructor normalizes it.
        /// </summary>
        public Plane LoadPlane(XElement element)
        {
            var d = (float) element.Attribute("distance");
            var x = (float) element.Attribute("x");
            var y = (float) element.Attribute("y");
            var z = (float) element.Attribute("z");

            return new Plane(new float3(x, y, z), d);
        }

        public float GetDistanceToPoint(float3 point)
        {
            // The result is signed: positive on the side the normal points to, negative on the
            // other side. With normal (0,1,0) and distance -2, the point (0,5,0) gives 5 - 2 = 3.
            return dot(normal, point) + distance;
        }

        public float3 Project(float3 point)
        {
            var dist = GetDistanceToPoint(point);
            // Moves the point back along the normal by its signed distance. Continuing the
            // example, (0,5,0) - 3·(0,1,0) = (0,2,0), which is on the plane.
            return point - dist * normal;
        }

        public Segment Project(Segment segment)
        {
            var s = Project(segment.start);
            var e = Project(segment.end);
            return new Segment(s, e);
        }

        public Ray Project(Ray ray)
        {
            // The origin is projected as a point, but the direction only has its normal component
            // removed. A ray that is perpendicular to the plane therefore leaves a zero direction
            // for the Ray constructor.
            var dir = Geometry.ProjectOnPlane(ray.direction, normal);
            return new Ray(Project(ray.origin), dir);
        }

        public Line Project(Line line)
        {
            var dir = Geometry.ProjectOnPlane(line.direction, normal);
            return new Line(Project(line.origin), dir);
        }

        /// <summary>
        /// Returns an angle in the range of [0;90], as measured between this and <paramref name="other"/>
        /// </summary>
        public float GetAngle90(Plane other)
        {
            // Folds the 0–180 angle between the normals so that facing and opposite normals count
            // alike. For example, 120 becomes 90 - |90 - 120| = 60, and 180 becomes 0.
            return (90f - Math.Abs(90f - Geometry.GetAngle180(normal, other.normal)));
        }

        /// <summary>
        /// Returns an angle in the range of [0;180], as measured between this and <paramref name="other"/>
        /// </summary>
        public float GetAngle180(Plane other)
        {
            return Geometry.GetAngle180(normal, other.normal);
        }

        public float GetDistanceAbs(float3 point)
        {
            return Mathf.Abs(GetDistanceToPoint(point));
        }

        public bool Raycast(Ray ray, out float enter)
        {
            // Solves dot(normal, origin + t·direction) + distance = 0 for t = ndote / vdotn. A
            // near-zero vdotn means the ray runs parallel to the plane, so no single hit exists.
            var vdotn = dot(ray.direction, normal);
            var ndote = -dot(ray.origin, normal) - distance;
            if (Mathf.Approximately(vdotn, 0.0f))
            {
                enter = 0.0f;
                return false;
            }

            // Example: origin (0,5,0), direction (0,-1,0), normal (0,1,0), distance -2 gives vdotn
            // = -1 and ndote = -3, so enter = 3. Hits behind the origin or exactly at it still set
            // enter but return false.
            enter = ndote / vdotn;
            return enter > 0;
        }

        public float3? GetIntersection(Segment segment)
        {
            // The start point is tested first because Raycast returns false when enter is 0, which
            // would miss a segment that begins on the plane.
            if (Contains(segment.start)) return segment.start;
            var ray = new Ray(segment.start, segment.Direction);
            if (!Raycast(ray, out var len))
                return null;
            var p = ray.GetPoint(len);
            // Ray normalizes its direction, so len is a real distance along the segment and can be
            // compared directly with the segment's Length.
            if (len <= segment.Length) return p;
            return null;
        }

        public float3? GetIntersection(Ray ray)
        {
            if (Contains(ray.origin)) 
                return ray.origin;
            if (Raycast(ray, out var len)) return ray.GetPoint(len);

            return null;
        }

        public bool GetIntersection(Ray ray, out float3 point)
        {
            if (Contains(ray.origin))
            {
                point = ray.origin;
                return true;
            }
            if (Raycast(ray, out var len))
            {
                point = ray.GetPoint(len);
                return true;
            }

            // On a miss, the float.NaN scalar fills all three components, so the out value is
            // never a usable point.
            point = float.NaN;
            return false;
        }

        public float3? GetIntersection(Line line)
        {
            // Uses the same solution as Raycast but without the sign check, so hits behind
            // line.origin count. The direction does not need to be unit length, because t scales
            // inversely with it.
            var vdotn = dot(line.direction, normal);
            var ndote = -dot(line.origin, normal) - distance;
            if (Mathf.Approximately(vdotn, 0.0f))
                return null;
            return line.origin + line.direction * (ndote / vdotn);
        }
        
        public Line? GetIntersection(Plane other)
        {
            float3 point0 = this.ExtractPoint();
            float3 point1 = other.ExtractPoint();
            float3 normal0 = this.normal;
            float3 normal1 = other.normal;
            // Source: https://en.wikipedia.org/wiki/Plane%E2%80%93plane_intersection
            // 1. Vector along the intersection line
            float3 lineDirection = math.cross(normal0, normal1);
            // 3. Vector pointing from the line to the point
            float3 linePointDirection = math.cross(normal1, lineDirection);
            // With unit normals this dot product equals |n0 × n1|², which is sin² of the angle
            // between them. The 0.0001 cutoff therefore treats planes less than about 0.57° apart
            // as parallel and returns null.
            float normalDotPoint = math.dot(normal0, linePointDirection);
            if (Mathf.Abs(normalDotPoint) < 0.0001f)
                return null;
            float3 pointsDelta = point0 - point1;
            // The point p1 + t·linePointDirection stays on the other plane, because that direction
            // is perpendicular to normal1. Solving dot(normal0, point - point0) = 0 gives this t,
            // which places the point on this plane as well.
            float point0Dot = math.dot(normal0, pointsDelta) / normalDotPoint;
            float3 intersectionPoint = point1 + point0Dot * linePointDirection;
            return new Line(intersectionPoint, lineDirection);
        }
        
        public bool Contains(Plane other)
        {
            var point = other.ExtractPoint();
            var contains = Contains(point);
            // A shared point alone would only mean the planes intersect. The normals must also be
            // parallel for the planes to coincide.
            var parallel = normal.IsParallel(other.normal);
            return contains && parallel;
        }

        public bool Contains(Ray ray) => Contains(ray.ToLine());
        public bool Contains(Segment segment) => Contains(segment.start) && Contains(segment.end);

        public bool Contains(Line line)
        {
            // The line must touch the plane at its origin and run parallel to it. Without the
            // parallel check, any line crossing through its origin would count as contained.
            return Contains(line.origin) && IsParallel(line);
        }

        public bool Contains(float3 point)
        {
            var dist = GetDistanceAbs(point);
            // Both Contains overloads for planes and lines reduce to this tolerance test, so the
            // tolerance in Geometry.DistanceComparer controls all of them.
            return Geometry.DistanceComparer.Equals(dist, 0f);
        }

        public float3 ExtractPoint()
        {
            // Returns the point on the plane closest to the world origin. With normal (0,1,0) and
            // distance -2 this is (0,2,0), and dot(normal, p) + distance = 2 - 2 = 0.
            return -normal * distance;
        }

        #region Perpendicular

        /// <summary>
        /// A direction is perpendicular to the plane exactly when it is parallel to the normal, so
        /// each overload in this region tests the normal for parallelism. The one exception is the
        /// plane overload, which tests the two normals for perpendicularity.
        /// </summary>
        public bool IsPerpendicular(float3 direction)
        {
            return normal.IsParallel(direction);
        }

        public bool IsPerpendicular(Segment segment)
        {
            return normal.IsParallel(segment.Direction);
        }

        public bool IsPerpendicular(Ray ray)
        {
            return normal.IsParallel(ray.direction);
        }

        public bool IsPerpendicular(Line line)
        {
            return normal.IsParallel(line.direction);
        }

        public bool IsPerpendicular(Plane other)
        {
            return normal.IsPerpendicular(other.normal);
        }

        #endregion

        #region Parallel

        /// <summary>
        /// A direction is parallel to the plane when it is perpendicular to the normal, so these
        /// overloads swap the test. Between planes, the normals themselves must be parallel.
        /// </summary>
        public bool IsParallel(float3 direction)
        {
            return normal.IsPerpendicular(direction);
        }

        public bool IsParallel(Segment segment)
        {
            return normal.IsPerpendicular(segment.Direction);
        }

        public bool IsParallel(Ray ray)
        {
            return normal.IsPerpendicular(ray.direction);
        }

        public bool IsParallel(Line line)
        {
            return normal.IsPerpendicular(line.direction);
        }

        public bool IsParallel(Plane other)
        {
            return normal.IsParallel(other.normal);
        }

        #endregion
    }
}
