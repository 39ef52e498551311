/*
 * Tolerance-based IEqualityComparer structs for positions, scalar distances, angles, directions,
 * axes, rays and segments. Positions and distances are checked against a tolerance in world units,
 * and directions against an angle in degrees from Geometry.GetAngle180. RayComparer and
 * SegmentComparer hold no tolerance of their own; they defer to Geometry's shared comparer
 * instances and to Segment.Equals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace privivio
{
    public struct PositionComparer : IEqualityComparer<float3>
    {
        private readonly float positionToleranceSquared;

        public PositionComparer(float positionTolerance)
        {
            // Stored squared so Equals can compare it with lengthsq and skip a square root; for
            // example, 0.001 becomes 1e-6.
            this.positionToleranceSquared = positionTolerance * positionTolerance;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(float3 a, float3 b)
        {
            return math.lengthsq(a - b) <= positionToleranceSquared;
        }

        /// <summary>
        /// Every GetHashCode here returns 0, so all values share one hash and hashed collections
        /// fall back to Equals. Tolerance equality is not transitive: with 0.001, 0 equals 0.0008
        /// and 0.0008 equals 0.0016, yet 0 differs from 0.0016. So no hash that splits values into
        /// buckets could agree with it.
        /// </summary>
        public int GetHashCode(float3 v)
        {
            return 0;
        }
    }

    public struct PositionComparer2 : IEqualityComparer<float2>
    {
        private readonly float positionToleranceSquared;

        public PositionComparer2(float positionTolerance)
        {
            this.positionToleranceSquared = positionTolerance * positionTolerance;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(float2 a, float2 b)
        {
            return math.lengthsq(a - b) <= positionToleranceSquared;
        }

        public int GetHashCode(float2 v)
        {
            return 0;
        }
    }

    public struct DistanceComparer : IEqualityComparer<float>
    {
        private readonly float positionTolerance;

        public DistanceComparer(float positionTolerance)
        {
            this.positionTolerance = positionTolerance;
        }

        public bool Equals(float a, float b)
        {
            return math.abs(a - b) <= positionTolerance;
        }

        public int GetHashCode(float f)
        {
            return 0;
        }
    }

    public struct SqrDistanceComparer : IEqualityComparer<float>
    {
        private readonly float sqrPositionTolerance;

        public SqrDistanceComparer(float positionTolerance)
        {
            // Only the tolerance is squared and the inputs are compared as given, so callers pass
            // squared lengths, as Circle2.Contains does with dist² and radius².
            this.sqrPositionTolerance = positionTolerance * positionTolerance;
        }

        public bool Equals(float a, float b)
        {
            return math.abs(a - b) <= sqrPositionTolerance;
        }

        public int GetHashCode(float f)
        {
            return 0;
        }
    }

    public struct AngleComparer : IEqualityComparer<float>
    {
        private readonly float angleTolerance;

        public AngleComparer(float angleTolerance)
        {
            this.angleTolerance = angleTolerance;
        }

        public bool Equals(float a, float b)
        {
            // The plain difference is used, with no wrap-around, so 359.9999 and 0 count as
            // different angles.
            return math.abs(a - b) <= angleTolerance;
        }

        public int GetHashCode(float f)
        {
            return 0;
        }
    }

    public struct DirectionComparer : IEqualityComparer<float3>
    {
        private readonly float angleTolerance;

        public DirectionComparer(float angleTolerance)
        {
            this.angleTolerance = angleTolerance;
        }

        public bool Equals(float3 a, float3 b)
        {
            // GetAngle180 returns 0 when either vector has near-zero length, so a zero vector
            // equals any direction.
            return Geometry.GetAngle180(a, b) <= angleTolerance;
        }

        public int GetHashCode(float3 v)
        {
            return 0;
        }
    }

    public struct DirectionComparer2 : IEqualityComparer<float2>
    {
        private readonly float angleTolerance;

        public DirectionComparer2(float angleTolerance)
        {
            this.angleTolerance = angleTolerance;
        }

        public bool Equals(float2 a, float2 b)
        {
            return Geometry.GetAngle180(a, b) <= angleTolerance;
        }

        public int GetHashCode(float2 v)
        {
            return 0;
        }
    }

    public struct AxisComparer : IEqualityComparer<float3>
    {
        private readonly float angleTolerance;

        public AxisComparer(float angleTolerance)
        {
            this.angleTolerance = angleTolerance;
        }

        public bool Equals(float3 a, float3 b)
        {
            float angle = Geometry.GetAngle180(a, b);
            // Opposite directions also match. For example, an angle of 179.9999 gives 180 − angle
            // = 0.0001, which is under the 1/3600-degree tolerance Geometry passes.
            return angle <= angleTolerance || 180.0f - angle <= angleTolerance;
        }

        public int GetHashCode(float3 axis)
        {
            return 0;
        }
    }

    public struct RayComparer : IEqualityComparer<Ray>
    {
        public bool Equals(Ray a, Ray b)
        {
            // Direction is checked first and origin only if direction passes, each with Geometry's
            // shared tolerances rather than any field of this struct.
            if (Geometry.DirectionComparer.Equals(a.direction, b.direction))
            {
                return Geometry.PositionComparer.Equals(a.origin, b.origin);
            }

            return false;
        }

        public int GetHashCode(Ray r)
        {
            return 0;
        }
    }

    public struct SegmentComparer : IEqualityComparer<Segment>
    {
        public bool Equals(Segment a, Segment b)
        {
            return a.Equals(b, true);
        }

        public int GetHashCode(Segment s)
        {
            return 0;
        }
    }
}
