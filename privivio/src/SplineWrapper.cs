/*
 * Shows a spline in the editor and animates a marker along it. Each gizmo pass rebuilds a
 * UniformSpline, which is evaluated by distance. It draws evenly spaced green nodes, alternating
 * black and white line segments, and a red sphere at distance s. In play mode, Update moves s
 * forward one unit per second and resets it to zero once it passes the total length.
 */
using JetBrains.Annotations;
using Unity.Mathematics;
using UnityEngine;
using privivio;

public class SplineWrapper : MonoBehaviour
{
    public Spline spline = new Spline(2);
    public const float NODE_SIZE = 0.1f;
    public const int SUBSEGMENTS = 8;
    public static Color segmentColor1 = Color.black, segmentColor2 = Color.white;
    UniformSpline uniform;
    public float s;

    private void OnDrawGizmos()
    {
        uniform = new UniformSpline(spline);

        DrawNodes(uniform, 0, uniform.Length, uniform.Count);
        // Sixteen lines per node, spread evenly over the length.
        DrawSegments(uniform, 0, uniform.Length, uniform.Count * 16);

        var marker = uniform.Evaluate(s);
        Gizmos.color = Color.red;
        Gizmos.DrawSphere(marker, NODE_SIZE);
    }

    void Reset()
    {
        spline = new Spline(2);
    }

    [UsedImplicitly]
    void OnValidate()
    {
        uniform = new UniformSpline(spline);
        // Both out-of-range cases reset to the start, so the marker restarts its loop rather than
        // clamping at the end.
        if (s < 0)
            s = 0;
        else if (s > uniform.totalLength)
            s = 0;
    }

    [UsedImplicitly]
    void Update()
    {
        s += Time.deltaTime;
        OnValidate();
    }

    void DrawNodes(ISpline spline, float min, float max, int count)
    {
        Gizmos.color = Color.green;
        for (var i = 0; i < count; i++)
        {
            // Dividing by count - 1 puts the first node at min and the last exactly at max.
            var distance = min + (max - min) * i / (count - 1);

            var position = spline.Evaluate(distance);

            Gizmos.DrawSphere(position, NODE_SIZE / 2);
        }
    }

    void DrawSegments(ISpline spline, float min, float max, int count)
    {
        var prev = spline.Evaluate(min);

        bool alternator = false;

        for (var i = 1; i <= count; i++)
        {
            alternator = !alternator;
            if (alternator)
                Gizmos.color = segmentColor1;
            else
                Gizmos.color = segmentColor2;

            var distance = min + (max - min) * i / count;

            var current = spline.Evaluate(distance);

            Gizmos.DrawLine(prev, current);

            prev = current;
        }
    }

    /// <summary>
    /// Draws spline segment i by evaluating its raw parameter from i to i + 1 in 1/subsegmentCount
    /// steps, alternating the two segment colors.
    /// </summary>
    void DrawSegment(int i, int subsegmentCount)
    {
        var dt = 1.0f / subsegmentCount;

        var prev = spline.Evaluate(i);
        var t = dt;
        var alternator = false;
        while (t <= 1)
        {
            alternator = !alternator;
            if (alternator)
                Gizmos.color = segmentColor1;
            else
                Gizmos.color = segmentColor2;

            var current = spline.Evaluate(i + t);
            Gizmos.DrawLine(prev, current);

            prev = current;
            t += dt;
        }
    }

    void DrawSegmentRails(int i, int subsegmentCount, float halfWidth)
    {
        var dt = 1.0f / subsegmentCount;

        // The rail is pushed sideways by halfWidth along the right vector, which is computed from
        // the object's up axis and the spline's tangent at that parameter.
        float3 prev = (float3)spline.Evaluate(i) + Geometry.CalculateRight(transform.up, spline.EvaluateDerivative(i)) * halfWidth;
        var t = dt;
        var alternator = false;
        while (t <= 1)
        {
            alternator = !alternator;
            if (alternator)
                Gizmos.color = segmentColor1;
            else
                Gizmos.color = segmentColor2;

            float3 current = (float3)spline.Evaluate(i + t) + Geometry.CalculateRight(transform.up, spline.EvaluateDerivative(i + t)) * halfWidth;
            Gizmos.DrawLine(prev, current);

            prev = current;
            t += dt;
        }
    }
}
