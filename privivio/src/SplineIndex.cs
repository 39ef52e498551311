/*
 * Resamples a spline into a dense polyline of roughly evenly spaced points, then interpolates
 * along that polyline so that t tracks distance rather than the spline's own parameter.
 */
using System.Collections.Generic;
using UnityEngine;

public class SplineIndex
{
    public Vector3[] linearPoints;
    private SplineComponent spline;
    public int ControlPointCount => spline.ControlPointCount;

    public SplineIndex(SplineComponent spline)
    {
        this.spline = spline;
        ReIndex();
    }

    public void ReIndex()
    {
        var epsilon = 1e-5f;
        var totalLength = spline.GetLength(epsilon);
        var points = new List<Vector3>(Mathf.FloorToInt(totalLength * 2));
        var t = 0f;
        // The squared threshold lets the loop compare sqrMagnitude without a square root. For a
        // length of 10, the threshold is (10/1024)² ≈ 9.5e-5, so points land about 0.0098 apart.
        var threshold = Mathf.Pow(totalLength / 1024, 2);

        var p1 = spline.GetNonUniformPoint(0);
        points.Add(p1);

        while (t <= 1)
        {
            var p2 = spline.GetNonUniformPoint(t);
            // Advances t in epsilon steps until the next point is farther than the threshold from
            // the previous one, which gives near-uniform spacing.
            while ((p2 - p1).sqrMagnitude <= threshold) // very long data sets of slowly changing points cause issues
            {
                t += epsilon;
                p2 = spline.GetNonUniformPoint(t);
            }

            p1 = p2;
            points.Add(p2);
        }

        linearPoints = points.ToArray();
    }

    public Vector3 GetPoint(float t)
    {
        // Each segment reads four consecutive points, so an open spline reserves the last three as
        // lookahead, while a closed one wraps with the modulo below.
        var reservedNodeCount = spline.closed ? 0 : 3; // reserve 3 nodes at the end
        var segmentsCount = linearPoints.Length - reservedNodeCount;
        var i = Mathf.Min(Mathf.FloorToInt(t * segmentsCount), segmentsCount - 1);
        var count = linearPoints.Length;
        if (i < 0) i += count;

        // This is the local parameter within segment i. For 100 points on an open spline there are
        // 97 segments; t = 0.5 gives i = 48 and t2 = 0.5, which reads points 48 to 51.
        var t2 = t * segmentsCount - i;
        var p1 = linearPoints[i % count];
        var p2 = linearPoints[(i + 1) % count];
        var p3 = linearPoints[(i + 2) % count];
        var p4 = linearPoints[(i + 3) % count];
        return SplineComponent.Interpolate(p1, p2, p3, p4, t2);
    }
}
