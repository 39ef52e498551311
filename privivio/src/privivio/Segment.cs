using System;
using System.Diagnostics;
using System.Xml.Linq;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;

namespace privivio
{
    [DebuggerDisplay("Start={start}, End={end}")]
    public readonly struct Segment
    {
        public readonly float3 start;
        public readonly float3 end;

        public Segment(float3 start, float3 end)
        {
            this.start = start;
            this.end = end;
        }

        public override string ToString() => $"({start}, {end})";

        /// <summary>
        /// load this from XML.
        /// </summary>
        /// <param name="element"></param>
        public Segment(XElement element)
        {
            start = element
                .Element("Start")
                .LoadVector3();
            end = element
                .Element("End")
                .LoadVector3();
        }

        /// <summary>
        /// Index 0 is start and index 1 is end. Any other index throws.
        /// </summary>
        public float3 this[int index] => index switch
        {
            0 => start,
            1 => end,
            _ => throw new ArgumentOutOfRangeException(),
        };

        public float Length => length(end - start);

        public float3 Direction => normalize(end - start);

        public float3 Vector => end - start;

        /// <summary>
        /// returns reversed <see cref="Segment"/>. {{start,end}} -> {{end,start}}
        /// </summary>
        /// <returns></returns>
        public Segment Reverse() => new Segment(end, start);

        /// <summary>
        /// t = 0 gives start and t = 1 gives end. t is not clamped, so values outside [0, 1]
        /// extrapolate.
        /// </summary>
        public float3 Lerp(float t) => lerp(start, end, t);

        /// <summary>
        /// The element layout written here matches the Start and End children read by the XML
        /// constructor.
        /// </summary>
        internal void Save(XElement parent, string name)
        {
            var element = parent.AppendElement(name);
            element.AppendElement("Start", (Vector3)start);
            element.AppendElement("End", (Vector3)end);
        }

        /// <summary>
        /// <see cref="point"/> projected to segment.
        /// the result is clamped to `start` and `end`.
        ///</summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public float3 Project(float3 point)
        {
            var v = point - start;
            // Direction is unit length, so d is the signed distance along the segment from start
            // to the foot of the perpendicular.
            var d = dot(Direction, v);
            // Values of d outside [0, Length] are clamped to the nearer end point.
            if (d < 0)
                return start;
            if (d > Length)
                return end;
            return start + Direction * d;
        }

        /// <summary>
        /// returns distance from <see cref="point"/>. for float comparison, use <see cref="Geometry.DistanceComparer"/>.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public float GetDistance(float3 point)
        {
            var v = point - start;
            var d = dot(Direction, v);
            // Before start or past end, the nearest point is that end point, not the foot on the
            // line.
            if (d < 0)
                return distance(start, point);
            if (d > Length)
                return distance(point, end);
            // With a unit Direction, the length of the cross product equals the perpendicular
            // distance to the line.
            return length(cross(point - start, Direction));
        }

        public float GetDistance(Segment other)
        {
            var left = ToLine();
            var right = other.ToLine();
            // Parallel lines give no closest point; the nearest pair then involves an end point.
            var pl = left.GetClosestPoint(right);
            // The line-to-line distance holds only when both closest points fall inside their
            // segments.
            if (pl is float3 pLeft && Contains(pLeft))
            {
                var pRight = right.Project(pLeft);
                if (other.Contains(pRight))
                {
                    // point on line
                    return left.GetDistance(pRight);
                }
            }
            // Otherwise the nearest pair always involves an end point, so the smallest of the four
            // end-point-to-segment distances is returned.
            return Math.Min(Math.Min(Math.Min(Math.Min(float.MaxValue, GetDistance(other.start)), GetDistance(other.end)), other.GetDistance(start)), other.GetDistance(end));
        }

        /// <summary>
        /// returns true if <see cref="point"/> lies on the segment, within range of its end points.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public bool Contains(float3 point)
        {
            var d = GetDistance(point);
            // Containment uses the tolerance of DistanceComparer, so points within that distance
            // of the segment count as on it.
            return Geometry.DistanceComparer.Equals(d, 0f);
        }

        public bool Contains(Segment other)
        {
            if (!Contains(other.start)) return false;
            if (!Contains(other.end)) return false;
            return true;
        }

        public bool ContainsAsEndPoint(float3 point)
        {
            if (Geometry.PositionComparer.Equals(start, point)) return true;
            if (Geometry.PositionComparer.Equals(end, point)) return true;
            return false;
        }

        public float3? GetCommonEndPoint(Segment other)
        {
            // When several end points coincide, start is preferred over end, and the returned
            // value is this segment's point, not other's.
            if (Geometry.PositionComparer.Equals(start, other.start))
                return start;
            if (Geometry.PositionComparer.Equals(start, other.end))
                return start;
            if (Geometry.PositionComparer.Equals(end, other.start))
                return end;
            if (Geometry.PositionComparer.Equals(end, other.end))
                return end;
            return null;
        }

        public bool Overlap(Segment other)
        {
            if (!IsParallel(other))
                return false;
            // If any end point of other coincides with an end point of this, the result is false,
            // even for collinear segments that share a length.
            if (ContainsAsEndPoint(other.start) || ContainsAsEndPoint(other.end))
                return false;
            // Only the end points of other are tested. A longer other that covers this entirely,
            // with both ends outside, gives false.
            if (Contains(other.start)) return true;
            if (Contains(other.end)) return true;
            return false;
        }

        /// <summary>
        /// returns true iff this parallel to <see cref="other"/>.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool IsParallel(Segment other) => Vector.IsParallel(other.Vector);


        /// <summary>
        /// returns true iff this parallel to <see cref="ray"/>.
        /// </summary>
        /// <param name="ray"></param>
        /// <returns></returns>
        public bool IsParallel(Ray ray) => ray.IsParallel(this);


        /// <summary>
        /// returns true iff this parallel to <see cref="line"/>.
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool IsParallel(Line line) => line.IsParallel(this);


        /// <summary>
        /// returns true iff this parallel to <see cref="plane" />.
        /// </summary>
        /// <param name="plane"></param>
        /// <returns></returns>
        public bool IsParallel(Plane plane) => plane.IsParallel(this);


        /// <summary>
        /// returns true iff this perpendicular to <see cref="other"/>.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool IsPerpendicular(Segment other) => Vector.IsPerpendicular(other.Vector);


        /// <summary>
        /// returns ture iff this perpendicular to <see cref="ray"/>.
        /// </summary>
        /// <param name="ray"></param>
        /// <returns></returns>
        public bool IsPerpendicular(Ray ray) => ray.IsPerpendicular(this);


        /// <summary>
        /// returns true iff this perpendicular to <see cref="line"/>.
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool IsPerpendicular(Line line) => line.IsPerpendicular(this);


        /// <summary>
        /// returns true iff this perpendicular to <paramref name="plane"/>.
        /// </summary>
        /// <param name="plane"></param>
        /// <returns></returns>
        public bool IsPerpendicular(Plane plane) => plane.IsPerpendicular(this);

        /// <summary>
        /// returns intersection point of <paramref name="line"/> if exist.
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public float3? GetIntersection(Line line) => line.GetIntersection(this);

        /// <summary>
        /// returns intersection point of <paramref name="ray"/> if exist.
        /// </summary>
        /// <param name="ray"></param>
        /// <returns></returns>
        public float3? GetIntersection(Ray ray) => ray.GetIntersection(this);

        /// <summary>
        /// returns intersection point of <paramref name="other"/> if exist.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public float3? GetIntersection(Segment other)
        {
            // Parallel segments are rejected first because c3 below would be zero and the ratio
            // would divide by zero.
            if (IsParallel(other))
                return null;

          
            // This is a coplanarity test. The scalar triple product of the two directions and the
            // offset between the starts must be near zero. The 0.01 limit is absolute, so it does
            // not scale with segment size.
            if (Mathf.Abs(dot(cross(Direction, other.Direction), other.start - start)) > 0.01f)
                return null;

            // 面積比
            var c2 = cross(other.start - start, other.Vector);
            var c3 = cross(Vector, other.Vector);
            // The parameter t along this segment comes from an area ratio: |c2| / |c3|. The sign
            // of dot(c2, c3) decides whether the point lies before or after start. For example,
            // with this = (0,0,0)-(2,0,0) and other = (1,-1,0)-(1,1,0), c2 = (0,0,2) and c3 =
            // (0,0,4), so t = 0.5 and the point is (1,0,0).
            var t = sqrt(lengthsq(c2) / lengthsq(c3));
            t *= Math.Sign(dot(c2, c3));
            var point = start + t * Vector;

            // in range
            if (Contains(point) && other.Contains(point))
                return point;

            return null;
        }

        /// <summary>
        /// The ray and line direction is the unnormalized Vector, so its length is the segment
        /// length.
        /// </summary>
        public Ray ToRay() => new Ray(start, end - start);
        public Line ToLine() => new Line(start, end - start);

        /// <summary>
        /// Equality is tolerant and directional: start must match start and end must match end.
        /// </summary>
        public bool Equals(Segment other)
        {
            if (!Geometry.PositionComparer.Equals(start, other.start))
                return false;
            if (!Geometry.PositionComparer.Equals(end, other.end))
                return false;
            return true;
        }

        public bool Equals(Segment other, bool ignoreDirection)
        {
            if (Equals(other))
                return true;
            // When ignoreDirection is set, the reversed pairing start=end and end=start is also
            // accepted.
            if (!ignoreDirection)
                return false;
            if (!Geometry.PositionComparer.Equals(start, other.end))
                return false;
            if (!Geometry.PositionComparer.Equals(end, other.start))
                return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Segment other && Equals(other);
        /// <summary>
        /// Equals uses PositionComparer tolerance, so the hash is constant like the comparers' own.
        /// </summary>
        public override int GetHashCode() => 0;

        public static bool operator ==(Segment left, Segment right) => left.Equals(right);
        public static bool operator !=(Segment left, Segment right) => !left.Equals(right);
    }
}
