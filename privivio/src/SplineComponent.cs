using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Catmull-Rom spline over its control points; t runs from 0 to 1 without regard to distance,
/// which SplineIndex corrects for.
/// </summary>
public class SplineComponent : MonoBehaviour
{
    public List<Vector3> points = new List<Vector3>();
    public bool closed;

    public int ControlPointCount => points.Count;

    /// <summary>
    /// Same segment rule as SplineIndex.GetPoint: an open spline reads points i to i + 3, so its
    /// last 3 points start no segment. Past t = 1 the last segment is extrapolated.
    /// </summary>
    public Vector3 GetNonUniformPoint(float t)
    {
        var count = points.Count;
        var segments = closed ? count : count - 3;
        var i = Mathf.Min(Mathf.FloorToInt(t * segments), segments - 1);
        if (i < 0) i += count;

        Vector3 Point(int offset) => points[(i + offset) % count];
        return Interpolate(Point(0), Point(1), Point(2), Point(3), t * segments - i);
    }

    /// <summary>
    /// Length of the polyline through the points sampled every step of t.
    /// </summary>
    public float GetLength(float step)
    {
        var length = 0f;
        var previous = GetNonUniformPoint(0);
        for (var i = 1; i * step <= 1; i++)
        {
            var current = GetNonUniformPoint(i * step);
            length += Vector3.Distance(previous, current);
            previous = current;
        }

        return length;
    }

    /// <summary>
    /// Catmull-Rom point between b (t = 0) and c (t = 1); a and d shape the tangents.
    /// </summary>
    public static Vector3 Interpolate(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        return 0.5f * (2f * b + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t2 + (3f * b - a - 3f * c + d) * t3);
    }
}
