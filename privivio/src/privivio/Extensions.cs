/*
 * Extension methods that let Vector3, float3 and float2 values ask whether they are parallel or
 * perpendicular to another vector. Each one forwards to the matching Geometry check and its angle
 * tolerance.
 */
using UnityEngine;
using UnityEngine.UI;
using Unity.Mathematics;

namespace privivio
{
    public static class Extensions
    {
        public static bool IsParallel(this Vector3 a, Vector3 b)
        {
            // Vector3 converts implicitly to float3, so Unity vectors get the same float3 tests.
            float3 c = a;
            float3 d = b;
            return Geometry.AreParallel(c, d);
        }

        public static bool IsPerpendicular(this Vector3 a, Vector3 b)
        {
            float3 c = a;
            float3 d = b;
            return Geometry.ArePerpendicular(c, d);
        }

        public static bool IsParallel(this float3 a, float3 b)
        {
            return Geometry.AreParallel(a, b);
        }

        public static bool IsPerpendicular(this float3 a, float3 b)
        {
            return Geometry.ArePerpendicular(a, b);
        }

        public static bool IsParallel(this float2 a, float2 b)
        {
            return Geometry.AreParallel(a, b);
        }

        public static bool IsPerpendicular(this float2 a, float2 b)
        {
            return Geometry.ArePerpendicular(a, b);
        }
    }
}
