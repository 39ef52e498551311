using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISpline
{
    Vector3 Evaluate(float t);
}

/// <summary>
/// A curve through its nodes; t in [i, i + 1] lies between node i and node i + 1.
/// </summary>
[Serializable]
public class Spline
{
    public List<Vector3> nodes = new List<Vector3>();

    /// <summary>
    /// count nodes one unit apart along X.
    /// </summary>
    public Spline(int count)
    {
        for (var i = 0; i < count; i++)
            nodes.Add(new Vector3(i, 0, 0));
    }

    public Vector3 Evaluate(float t)
    {
        var last = nodes.Count - 1;
        var i = Mathf.Clamp(Mathf.FloorToInt(t), 0, last - 1);
        // The end nodes stand in for their missing outer neighbours.
        return SplineComponent.Interpolate(nodes[Mathf.Max(i - 1, 0)], nodes[i], nodes[i + 1], nodes[Mathf.Min(i + 2, last)], t - i);
    }

    public Vector3 EvaluateDerivative(float t)
    {
        const float dt = 1e-3f;
        return (Evaluate(t + dt) - Evaluate(t - dt)) / (2 * dt);
    }
}

/// <summary>
/// A Spline parameterized by distance along it, from SplineWrapper.SUBSEGMENTS samples a
/// segment.
/// </summary>
public class UniformSpline : ISpline
{
    private readonly Vector3[] samples;
    private readonly float[] distances;
    public readonly float totalLength;

    public float Length => totalLength;
    public int Count { get; }

    public UniformSpline(Spline spline)
    {
        Count = spline.nodes.Count;
        samples = new Vector3[(Count - 1) * SplineWrapper.SUBSEGMENTS + 1];
        distances = new float[samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = spline.Evaluate((float)i / SplineWrapper.SUBSEGMENTS);
            if (i > 0)
                distances[i] = distances[i - 1] + Vector3.Distance(samples[i - 1], samples[i]);
        }

        totalLength = distances[samples.Length - 1];
    }

    /// <summary>
    /// The point at distance along the spline, clamped to its ends.
    /// </summary>
    public Vector3 Evaluate(float distance)
    {
        var i = Array.BinarySearch(distances, distance);
        if (i >= 0) return samples[i];
        i = Mathf.Clamp(~i, 1, samples.Length - 1);
        var t = (distance - distances[i - 1]) / (distances[i] - distances[i - 1]);
        return Vector3.Lerp(samples[i - 1], samples[i], t);
    }
}
