/*
 * An immutable 2D line segment between two float2 points, with measurement, projection, distance,
 * containment, intersection and XML load/save. Point comparisons go through tolerance comparers in
 * Geometry, so equality, containment and endpoint matching are approximate rather than exact. The
 * queries build on each other: Project feeds Snap, the point GetDistance feeds Contains, and
 * Contains feeds Overlap. Parallel, perpendicular and intersection tests against a Line2 are
 * handed to Line2 itself. Save and the XElement constructor use the same Start and End child
 * names, so a saved segment can be read back.
 */
using System;
using System.Diagnostics;
using System.Xml.Linq;
using Unity.Mathematics;

namespace privivio
{
    [DebuggerDisplay("Start={start}, End={end}")]
    public readonly struct Segment2
    {
        public readonly float2 start;
        public readonly float2 end;

        public Segment2(float2 start, float2 end)
        {
            this.start = start;
            this.end   = end;
        }

        public override string ToString()
        {
            return $"({start}, {end})";
        }

        /// <summary>
        /// Reads the Start and End child elements that Save writes, so the two form a round trip.
        /// </summary>
        public Segment2(XElement element)
        {
            start = element.Element("Start").LoadVector2();
            end   = element.Element("End").LoadVector2();
        }

        /// <summary>
        /// Index 0 is start and 1 is end; any other index throws.
        /// </summary>
        public float2 this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return start;
                    case 1: return end;
                    default: throw new ArgumentOutOfRangeException();
                }
            }
        }

        public float Length => math.length(end - start);

        public float2 Direction => math.normalize(end - start);

        /// <summary>
        /// Unlike Direction, this keeps the segment's length.
        /// </summary>
        public float2 Vector => end - start;

        public Segment2 Reverse() { return new Segment2(end, start); }

        public float2 Lerp(float t) { return math.lerp(start, end, t); }

        /// <summary>
        /// Returns the closest point, the unit direction and the parameter t along the segment,
        /// with t clamped to 0 or 1 past the ends. For example, with start (0,0), end (4,0) and
        /// point (2,3), projectedLength is 2, t is 0.5 and the position is (2,0).
        /// </summary>
        public (float2 position, float2 direction, float t) GetClosestPoint(float2 point)
        {
            // The unit direction makes the dot product a signed distance along the segment, and
            // dividing it by Length turns that distance into the 0..1 parameter.
            var direction = Direction;

            var   projectedLength = math.dot(direction, point - start);
            float dist     = Length;
            float lerpProp = projectedLength / dist;

            if (lerpProp <= 0)
            {
                return (start, direction, 0);
            }

            if (lerpProp >= 1)
            {
                return (end, direction, 1);
            }

            return (start + projectedLength * direction, direction, lerpProp); // Projection falls on the segment
        }

        /// <summary>
        /// Appends one element named by name under parent, holding Start and End children.
        /// </summary>
        internal void Save(XElement parent, string name)
        {
            var element = parent.AppendElement(name);
            element.AppendElement("Start", start);
            element.AppendElement("End", end);
        }

        public float2 Project(float2 point)
        {
            float2 toPoint = point - start;
            // The signed distance of the point's foot along the segment; this is compared against
            // Length instead of being divided by it, so the result matches GetClosestPoint's
            // position.
            float  dot  = math.dot(Direction, toPoint);

            if (dot < 0)
            {
                return start; // Projection falls outside the segment
            }
            else if (dot > Length)
            {
                return end; // Projection falls outside the segment
            }
            else return start + Direction * dot; // Projection falls on the segment
        }

        /// <summary>
        /// Measures to the nearer endpoint when the foot falls past either end, and otherwise to
        /// the infinite line through the segment.
        /// </summary>
        public float GetDistance(float2 point)
        {
            float2 toPoint = point - start;
            float  dot  = math.dot(Direction, toPoint);

            if (dot < 0)
            {
                return math.distance(start, point); // Projection falls outside the segment
            }
            else if (dot > Length)
            {
                return math.distance(point, end); // Projection falls outside the segment
            }
            else return math.abs(Geometry.Cross(point - start, Direction)); // Projection falls on the segment
        }

        /// <summary>
        /// Takes the smallest of the four endpoint-to-segment distances, measured in both
        /// directions.
        /// </summary>
        public float GetDistance(Segment2 other)
        {
            return Math.Min(Math.Min(Math.Min(GetDistance(other.start),
                                              GetDistance(other.end)),
                                     other.GetDistance(start)),
                            other.GetDistance(end));
        }
        /// <summary>
        /// Returns the projected point only when it lies within snapDistance; otherwise the input
        /// is returned unchanged. Squared lengths avoid a square root: with snapDistance 1 and a
        /// point 0.5 from its projection, 0.25 &lt;= 1, so it snaps.
        /// </summary>
        public float2 Snap(float2 position, float snapDistance)
        {
            var p = Project(position);
            return math.lengthsq(p - position) <= snapDistance * snapDistance ? p : position;
        }

        public bool Contains(float2 point)
        {
            var distance = GetDistance(point);
            // A point counts as on the segment when its distance is zero within DistanceComparer's
            // tolerance.
            return Geometry.DistanceComparer.Equals(distance, 0f);
        }

        public bool Contains(Segment2 other)
        {
            if (!Contains(other.start)) return false;
            return Contains(other.end);
        }

        public bool ContainsAsEndPoint(float2 point)
        {
            if (Geometry.PositionComparer2.Equals(start, point)) return true;
            return Geometry.PositionComparer2.Equals(end, point);
        }

        /// <summary>
        /// Checks the pairs in a fixed order and returns this segment's matching point, or null
        /// when no endpoints coincide.
        /// </summary>
        public float2? GetCommonEndPoint(Segment2 other)
        {
            if (Geometry.PositionComparer2.Equals(start, other.start)) return start;
            if (Geometry.PositionComparer2.Equals(start, other.end)) return start;
            if (Geometry.PositionComparer2.Equals(end, other.start)) return end;
            if (Geometry.PositionComparer2.Equals(end, other.end)) return end;
            return null;
        }

        /// <summary>
        /// Requires parallel vectors, then returns false if either endpoint of other coincides with
        /// an endpoint of this, and true only if an endpoint of other lies on this segment.
        /// </summary>
        public bool Overlap(Segment2 other)
        {
            if (!IsParallel(other)) return false;
            if (ContainsAsEndPoint(other.start)) return false;
            if (ContainsAsEndPoint(other.end)) return false;
            if (Contains(other.start)) return true;
            if (Contains(other.end)) return true;
            return false;
        }

        public bool IsParallel(Segment2 other)
        {
            return Vector.IsParallel(other.Vector);
        }

        public bool IsParallel(Line2 line)
        {
            return line.IsParallel(this);
        }

        public bool IsPerpendicular(Segment2 other)
        {
            return Vector.IsPerpendicular(other.Vector);
        }

        public bool IsPerpendicular(Line2 line)
        {
            return line.IsPerpendicular(this);
        }

        public float2? GetIntersection(Line2 line) { return line.GetIntersection(this); }

        public float2? GetIntersection(Segment2 other)
        {
            float2 r = end  - start;
            float2 s = other.end - other.start;

            float rCrossS = Geometry.Cross(r,
                                               s);

            // A near-zero cross product of the two directions means parallel or collinear
            // segments, which yield no single intersection point.
            if (Math.Abs(rCrossS) < Geometry.DISTANCE_TOLERANCE) return null; //collinear, probably

            var    delta        = other.start - start;
            // t is the parameter along other and u the parameter along this; both must lie in
            // 0..1. With the usual 2D cross, for this (0,0)-(2,0) and other (1,-1)-(1,1): rCrossS
            // is 4, t and u are 0.5, and the result is (1,0).
            float  t            = Geometry.Cross(delta, r) / rCrossS;

            if (t < 0.0f || t > 1.0f) return null;
            
            float  u            = Geometry.Cross(delta, s) / rCrossS;

            if (u < 0.0f || u > 1.0f) return null;

            return start + u * r;
        }

        public Line2 ToLine()
        {
            // The Line2 gets the segment's unnormalized vector as its second argument.
            return new Line2(start, end - start);
        }

        /// <summary>
        /// Directional, so a segment and its Reverse are not equal here.
        /// </summary>
        public bool Equals(Segment2 other)
        {
            if (!Geometry.PositionComparer2.Equals(start, other.start)) return false;
            return Geometry.PositionComparer2.Equals(end, other.end);
        }

        /// <summary>
        /// With ignoreDirection, a match with start and end swapped also counts.
        /// </summary>
        public bool Equals(Segment2 other, bool ignoreDirection)
        {
            if (Equals(other)) return true;
            if (!ignoreDirection) return false;
            if (!Geometry.PositionComparer2.Equals(start, other.end)) return false;
            return Geometry.PositionComparer2.Equals(end, other.start);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;

            if (obj is Segment2 other)
            {
                return Equals(other);
            }

            return false;
        }

        /// <summary>
        /// Equals uses PositionComparer2 tolerance, so the hash is constant like the comparers' own.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        /// <summary>
        /// Both operators delegate to the tolerance-based Equals.
        /// </summary>
        public static bool operator ==(Segment2 left, Segment2 right) { return left.Equals(right); }

        public static bool operator !=(Segment2 left, Segment2 right) { return !left.Equals(right); }
    }
}
