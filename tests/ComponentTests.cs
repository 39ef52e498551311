/*
 * Provides the scaffolding for frame-driven tests, plus tests of debug drawing, next-frame
 * scheduling and spline components. Script runs a delegate supplied by the test on every Update,
 * and EarlyScript does the same at execution order -200 so it updates before default-order
 * scripts. SceneTests calls EngineDriver.Reset in its constructor, and xUnit builds a new instance
 * per test, so each test starts from an empty scene. Tests then run frames and read the debug
 * lines, gizmos and draw calls the driver recorded. Parallel runs are disabled for the whole
 * assembly, since every test shares the static EngineDriver.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using privivio;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A scene's own script: runs what the test gives it in Update.
/// </summary>
public class Script : MonoBehaviour
{
    public Action update;
    /// <summary>
    /// With no delegate set nothing runs, and a delegate may clear itself to run just once.
    /// </summary>
    void Update() => update?.Invoke();
}

[DefaultExecutionOrder(-200)]
public class EarlyScript : Script
{
}

/// <summary>
/// Tests that run frames start from an empty scene.
/// </summary>
public abstract class SceneTests
{
    protected SceneTests() => EngineDriver.Reset();

    /// <summary>
    /// The cast throws if the named buffer holds a different element type; "_Points" is the default
    /// buffer.
    /// </summary>
    protected static T[] Data<T>(DrawCall call, string buffer = "_Points") => (T[])call.buffers[buffer];

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
}

public class ComponentTests : SceneTests
{
    [Fact]
    public void DebugDrawing()
    {
        EditorUtilities.DebugDrawPoint(new Vector3(1, 2, 3), Color.red, 1);
        // A point of size 1 is drawn as three axis segments of half-length 0.5, the x one running
        // from 0.5 to 1.5.
        Assert.Equal((new Vector3(0.5f, 2, 3), new Vector3(1.5f, 2, 3), Color.red), EngineDriver.DebugLines[0]);
        EditorUtilities.DebugDrawDirections(Vector3.zero, Color.red, Direction.Right | Direction.Down | Direction.Up, 2);
        // Skip(3) passes over the point's three lines, so only the directions call's lines are
        // compared.
        Assert.Equal(new[] { new Vector3(2, 0, 0), Vector3.zero, Vector3.zero }, EngineDriver.DebugLines.Skip(3).Select(l => l.to));
        EditorUtilities.DebugDrawDirections(Vector3.zero, Color.red, Direction.Left | Direction.Down | Direction.Back, 2);
        Assert.Equal(new[] { new Vector3(-2, 0, 0), new Vector3(0, -2, 0), new Vector3(0, 0, -2) }, EngineDriver.DebugLines.Skip(6).Select(l => l.to));
        // A box of size 2 at (1, 1, 1) gives 12 edges, each of length 2, meeting at 8 distinct
        // corners.
        EditorUtilities.DebugDrawBox(Vector3.one, 2, Color.red);
        var box = EngineDriver.DebugLines.Skip(9).ToArray();
        Assert.Equal(12, box.Length);
        Assert.All(box, l => Assert.Equal(2f, (l.to - l.from).magnitude, 4));
        Assert.Equal(8, box.SelectMany(l => new[] { l.from, l.to }).Distinct().Count());
    }

    [Fact]
    public void DebugDrawNormalDrawsEachVertexAndItsNormal()
    {
        var go = new GameObject();
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, normals = new[] { new Vector3(0, 0, -1), new Vector3(0, 0, -1), Vector3.up } };
        go.transform.position = new Vector3(0, 0, 2);
        var normals = go.AddComponent<DebugDrawNormal>();
        EngineDriver.Frame();

        Assert.Equal((3, 3), (normals.vertexCount, normals.normalCount));
        // Each gizmo line runs from a world-space vertex to half a normal beyond it: (0, 0, 2)
        // with normal (0, 0, −1) ends at (0, 0, 1.5).
        Assert.Equal(new[] { new Vector3(0, 0, 1.5f), new Vector3(1, 0, 1.5f), new Vector3(0, 1.5f, 2) }, EngineDriver.GizmoLines.Select(l => l.to));
        Assert.All(EngineDriver.GizmoLines, l => Assert.Equal(Color.cyan, l.color));
        // Each vertex is also drawn as a three-line debug point, so 3 vertices give 9 lines; the
        // second vertex's x segment ends at 1 + 0.05.
        Assert.Equal(9, EngineDriver.DebugLines.Count);
        Near(new Vector3(1.05f, 0, 2), EngineDriver.DebugLines[3].to);
        Assert.Equal(Matrix4x4.identity, Gizmos.matrix);

        var unreadable = new GameObject();
        var mesh = new Mesh { vertices = new[] { Vector3.zero }, normals = new[] { Vector3.up } };
        // Uploading with true makes the mesh unreadable, so the component reports −1 counts and
        // adds no gizmo lines; the three lines left come from the first object.
        mesh.UploadMeshData(true);
        unreadable.AddComponent<MeshFilter>().sharedMesh = mesh;
        normals = unreadable.AddComponent<DebugDrawNormal>();
        EngineDriver.Frame();
        Assert.Equal((-1, -1), (normals.vertexCount, normals.normalCount));
        Assert.Equal(3, EngineDriver.GizmoLines.Count);
    }

    [Fact]
    public void NextFrameHelperRunsQueuedWorkOnALaterFrame()
    {
        EngineDriver.Frame();
        var queued = Time.frameCount;
        int actionFrame = 0, taskFrame = 0, earlyFrame = 0;
        // Both the queued action and the task on the main-thread scheduler stay pending until the
        // next frame runs.
        NextFrameHelper.Enqueue(() => actionFrame = Time.frameCount);
        Task.Factory.StartNew(() => taskFrame = Time.frameCount, CancellationToken.None, TaskCreationOptions.None, AsyncTools.MainThreadScheduler);
        Assert.Equal((0, 0), (actionFrame, taskFrame));
        EngineDriver.Frame();
        Assert.Equal((queued + 1, queued + 1), (actionFrame, taskFrame));

        var early = new GameObject().AddComponent<EarlyScript>();
        early.update = () =>
        {
            // Clearing the delegate first makes the enqueue happen on one frame only.
            early.update = null;
            NextFrameHelper.Enqueue(() => earlyFrame = Time.frameCount);
        };
        EngineDriver.Frame();
        Assert.Equal(0, earlyFrame);
        EngineDriver.Frame();
        // Work queued from inside an early Update runs on the frame after, not the same one:
        // enqueued at queued + 2, run at queued + 3.
        Assert.Equal(queued + 3, earlyFrame);
    }

    [Fact]
    public void SplineWrapperDrawsItsSplineAndALoopingMarker()
    {
        var wrapper = new GameObject().AddComponent<SplineWrapper>();
        wrapper.spline.nodes[1] = new Vector3(1, 1, 0);
        wrapper.spline.nodes.Add(new Vector3(2, 0, 0));
        EngineDriver.Frame();

        // Green spheres mark the three spline nodes, and the single red sphere is the moving
        // marker.
        var nodes = EngineDriver.GizmoSpheres.Where(s => s.color.Equals(Color.green)).Select(s => s.center).ToArray();
        Assert.Equal(3, nodes.Length);
        Near(Vector3.zero, nodes[0]);
        Near(new Vector3(2, 0, 0), nodes[2]);
        var lines = EngineDriver.GizmoLines;
        Assert.Equal(48, lines.Count);
        Assert.Equal(new[] { Color.black, Color.white }, lines.Take(2).Select(l => l.color));
        // The 48 gizmo lines form one unbroken chain, each starting where the previous one ends;
        // the first is black and the rest white.
        Assert.All(lines.Skip(1).Zip(lines, (next, line) => (line.to, next.from)), pair => Assert.Equal(pair.to, pair.from));
        var length = lines.Sum(l => (l.to - l.from).magnitude);
        // The curve from (0, 0, 0) through (1, 1, 0) to (2, 0, 0) has straight legs totalling
        // about 2.83, so the sampled length falls between 2.5 and 3.5.
        Assert.True(length > 2.5f && length < 3.5f);

        var marker = EngineDriver.GizmoSpheres.Single(s => s.color.Equals(Color.red));
        // After one frame the marker's distance s equals a single deltaTime.
        Assert.Equal((Time.deltaTime, SplineWrapper.NODE_SIZE), (wrapper.s, marker.radius));
        var distances = Enumerable.Range(0, 240).Select(_ =>
        {
            EngineDriver.Frame();
            var center = EngineDriver.GizmoSpheres.Single(s => s.color.Equals(Color.red)).center;
            return (wrapper.s, center);
        }).ToArray();
        // Over 240 frames the marker passes the end and loops back to distance 0 at the first
        // node, and the sample nearest half the length sits near the middle node.
        Assert.Contains(distances, d => d.s == 0 && d.center == Vector3.zero);
        Assert.All(distances, d => Assert.True(d.s <= length + 0.05f));
        Near(new Vector3(1, 1, 0), distances.OrderBy(d => Math.Abs(d.s - length / 2)).First().center, 0.05f);
    }

    [Fact]
    public void SplineIndexWalksTheSplineByDistance()
    {
        var spline = new GameObject().AddComponent<SplineComponent>();
        spline.points.AddRange(new[] { new Vector3(-1, 0, 0), Vector3.zero, new Vector3(1, 1, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0) });
        var index = new SplineIndex(spline);
        // Five control points, but an open spline runs only from the second to the fourth, so the
        // end points shape the curve without being reached.
        Assert.Equal(5, index.ControlPointCount);

        var steps = index.linearPoints.Skip(1).Zip(index.linearPoints, (b, a) => (b - a).magnitude).ToArray();
        var step = steps.Average();
        Assert.InRange(index.linearPoints.Length, 1000, 1100);
        // The linear points are resampled by arc length: about 1000 to 1100 of them, each step
        // within 10% of the mean.
        Assert.All(steps, s => Assert.InRange(s, step * 0.9f, step * 1.1f));
        Near(Vector3.zero, index.GetPoint(0), 0.01f);
        Near(new Vector3(1, 1, 0), index.GetPoint(0.5f), 0.01f);
        Near(new Vector3(2, 0, 0), index.GetPoint(1), 0.01f);

        spline.closed = true;
        // ReIndex must run after setting closed, so the resampled curve also passes through (−1,
        // 0, 0) and returns to the start near t = 1.
        index.ReIndex();
        Near(Vector3.zero, index.GetPoint(0), 0.02f);
        Near(Vector3.zero, index.GetPoint(0.999f), 0.05f);
        Assert.Contains(index.linearPoints, p => (p - new Vector3(-1, 0, 0)).magnitude < 0.01f);
    }
}
