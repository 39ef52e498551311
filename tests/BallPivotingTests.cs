/*
 * Tests the ball-pivoting mesher and the SPH kernel plot, either by running scene frames and
 * reading the recorded draw calls or by running a BPAJob directly. Mesh copies positions into a
 * native array and fills a BPAJob with new lists. It runs Execute on the calling thread and copies
 * the triangles out before a finally block disposes every native container. After Mesh returns,
 * only the job's scalar fields such as iteration and targetVertex are read. Sphere spreads points
 * evenly over the unit sphere, and the kernel test rebuilds each kernel's value and Laplacian to
 * check the plotted points.
 */
using System;
using System.Linq;
using BallPivotingAlgorithm;
using SPH;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using Triangle = BallPivotingAlgorithm.Triangle;
using XPoint = XDrawGizmos.Point;
using XVertex = XDrawGizmos.Vertex;

public class BallPivotingTests : SceneTests
{
    /// <summary>
    /// Single throws unless exactly one draw call matches both shader and pass, so every lookup
    /// also asserts that the call happened once.
    /// </summary>
    static DrawCall Call(string shader, int pass = 0) => EngineDriver.DrawCalls.Single(c => c.shader == shader && c.pass == pass);

    /// <summary>
    /// Runs the job as BallPivotingDemo does and hands back the job and its triangles.
    /// </summary>
    static NativeArray<float3> Native(float3[] values)
    {
        // The caller owns the returned array and must Dispose it; Mesh and the tests do so in
        // finally blocks.
        var array = new NativeArray<float3>(values.Length, Allocator.Persistent);
        for (var i = 0; i < values.Length; i++)
            array[i] = values[i];
        return array;
    }

    /// <summary>
    /// front is the number of edges left on the edge front after Execute; 0 means no open edge
    /// remained.
    /// </summary>
    static (BPAJob job, Triangle[] triangles, int front) Mesh(float3[] positions, float ballRadius, int maxIteration)
    {
        var points = Native(positions);
        var job = new BPAJob
        {
            points = points,
            edgeFront = new NativeList<Edge>(Allocator.TempJob),
            innerEdges = new NativeList<Edge>(Allocator.TempJob),
            triangles = new NativeList<Triangle>(Allocator.TempJob),
            neighbours = new NativeList<ushort>(Allocator.TempJob),
            ballRadius = ballRadius,
            maxIteration = maxIteration
        };
        try
        {
            job.Execute();
            // Triangles and the front length are read here because the finally block disposes the
            // lists before the caller gets the tuple.
            return (job, Enumerable.Range(0, job.triangles.Length).Select(i => job.triangles[i]).ToArray(), job.edgeFront.Length);
        }
        finally
        {
            job.edgeFront.Dispose();
            job.innerEdges.Dispose();
            job.triangles.Dispose();
            job.neighbours.Dispose();
            points.Dispose();
        }
    }

    /// <summary>
    /// Golden-angle spiral: y steps evenly inside (-1, 1) and the ring radius sqrt(1 - y²) keeps
    /// each point on the unit sphere; for count 4, i 0 gives y 0.75 and point (0.661, 0.75, 0).
    /// </summary>
    static float3[] Sphere(int count) => Enumerable.Range(0, count).Select(i =>
    {
        var y = 1 - 2 * (i + 0.5f) / count;
        // The angle advances by π(3 − √5), about 2.4 radians, per point.
        var angle = i * math.PI * (3 - math.sqrt(5));
        return new float3((float)Math.Cos(angle) * math.sqrt(1 - y * y), y, (float)Math.Sin(angle) * math.sqrt(1 - y * y));
    }).ToArray();

    [Fact]
    public void DemoMeshesSeededPointsUpToTriCountAndShowsTheLastPivot()
    {
        var demo = new GameObject().AddComponent<BallPivotingDemo>();
        demo.triCount = 30;
        EngineDriver.Frame();
        // The demo draws 100 seeded points; with triCount 30 the pass-2 triangle call holds
        // between 2 and 31 triangles, and the single pivot marker sits on the last triangle vertex
        // drawn.
        Assert.Equal(100, Call("XDraw/BatchedPoints").vertexCount);
        var vertices = Data<XVertex>(Call("XDraw/Triangle", 2));
        Assert.InRange(vertices.Length / 3, 2, 31);
        var pivot = Data<XPoint>(Call("XDraw/Point")).Single();
        Assert.Equal(vertices.Last().position, pivot.center);

        // Raising triCount lets the next frame draw more triangle vertices than before.
        demo.triCount = 300;
        EngineDriver.Frame();
        Assert.True(Call("XDraw/Triangle", 2).vertexCount > vertices.Length);
    }

    [Fact]
    public void PointsOnASphereAreMeshedIntoAClosedSurface()
    {
        var points = Sphere(120);
        var (_, triangles, front) = Mesh(points, 0.5f, int.MaxValue);
        Assert.Equal(0, front);
        // Edge equality ignores direction, so (i, j) and (j, i) land in one group; a closed
        // surface needs every edge in exactly two triangles.
        var edges = triangles.SelectMany(t => new[] { new Edge(t.i, t.j), new Edge(t.j, t.k), new Edge(t.k, t.i) }).GroupBy(e => e).ToArray();
        Assert.All(edges, e => Assert.Equal(2, e.Count()));
        // Euler's formula for a closed triangulated sphere, V − E + F = 2 with E = 3F/2, gives F =
        // 2V − 4: 236 triangles for 120 points.
        Assert.Equal(2 * points.Length - 4, triangles.Length);
        var slice = Native(points);
        try
        {
            // Each triangle must have a radius-0.5 circumsphere with at least one of its two
            // candidate centres free of other points; IsEmpty is called on a default job with the
            // points passed in.
            Assert.All(triangles, t => Assert.True(t.CalculateCircumsphereCenter(0.5f, slice, out var c1, out var c2) && (default(BPAJob).IsEmpty(c1, 0.5f, t, slice) || default(BPAJob).IsEmpty(c2, 0.5f, t, slice))));
        }
        finally
        {
            slice.Dispose();
        }
    }

    [Fact]
    public void SeedsAndIterationLimit()
    {
        var seedPoints = Native(new[] { new float3(0, 1, 0), new float3(0.3f, 0.9f, 0), new float3(0, 0.9f, 0.3f), new float3(0.1f, 0.75f, 0.1f) });
        // Only points, radius and a neighbour list are set, which is all FindSeedTriangle needs
        // here; the expected seed is (0, 1, 2) with reversed winding.
        var seed = new BPAJob { points = seedPoints, ballRadius = 0.3f, neighbours = new NativeList<ushort>(Allocator.TempJob) };
        Assert.Equal(new Triangle(0, 1, 2).Reversed, seed.FindSeedTriangle());
        seed.neighbours.Dispose();
        seedPoints.Dispose();

        // With maxIteration 0 only the seed is made: one triangle, its three edges on the front,
        // and iteration still 0.
        var (job, triangles, front) = Mesh(Sphere(50), 0.7f, 0);
        Assert.Equal((1, 3, 0), (triangles.Length, front, job.iteration));
        (job, triangles, front) = Mesh(Sphere(50), 0.7f, 5);
        Assert.Equal(5, job.iteration);
        // After five iterations targetVertex is the third vertex of the last triangle added.
        Assert.Equal(triangles.Last().k, job.targetVertex);

        (_, triangles, front) = Mesh(new[] { new float3(0, 0, 0), new float3(5, 0, 0), new float3(0, 5, 0) }, 0.2f, 100);
        Assert.Empty(triangles);
        Assert.Equal(0, front);

        (job, triangles, _) = Mesh(Sphere(120).Concat(Enumerable.Repeat(new float3(0, -10, 0), ushort.MaxValue)).ToArray(), 0.5f, 5);
        Assert.Equal((6, 5), (triangles.Length, job.iteration));
    }

    [Fact]
    public void EdgesTrianglesAndCircumspheres()
    {
        // Edges compare and hash the same in either direction.
        Assert.True(new Edge(3, 5) == new Edge(5, 3));
        Assert.Equal(new Edge(3, 5).GetHashCode(), new Edge(5, 3).GetHashCode());
        Assert.False(new Edge(3, 5).Contains(4));
        var triangle = new Triangle(1, 2, 3);
        // Triangles match under rotation of their vertices but not under reversal, which flips the
        // winding.
        Assert.True(triangle == new Triangle(2, 3, 1));
        Assert.False(triangle == triangle.Reversed);
        Assert.False(triangle == new Triangle(1, 2, 0));
        Assert.True(triangle.Contains(new Edge(3, 1)) && !triangle.Contains(new Edge(1, 4)));
        Assert.Equal(new Triangle(1, 2, 7), new Triangle(new Edge(1, 2), 7));

        var points = Native(new[] { new float3(0, 0, 0), new float3(1, 0, 0), new float3(0, 1, 0) });
        try
        {
            var right = new Triangle(0, 1, 2);
            // The right triangle's circumradius is √2/2 ≈ 0.707, so a ball of radius 0.5 has no
            // centre; with radius 1 the centres lie √(1 − 0.5) above and below the circumcentre
            // (0.5, 0.5, 0), the +z one first.
            Assert.False(right.CalculateCircumsphereCenter(0.5f, points, out _, out _));
            Assert.True(right.CalculateCircumsphereCenter(1, points, out var above, out var below));
            Assert.True(math.distance(new float3(0.5f, 0.5f, math.sqrt(0.5f)), above) < 1e-4f);
            Assert.True(math.distance(new float3(0.5f, 0.5f, -math.sqrt(0.5f)), below) < 1e-4f);
        }
        finally
        {
            points.Dispose();
        }
    }
}

public class KernelDemoTests : SceneTests
{
    [Theory]
    [InlineData(KernelDemo.KernelType.Poly6)]
    [InlineData(KernelDemo.KernelType.Spiky)]
    [InlineData(KernelDemo.KernelType.Viscosity)]
    public void PlotsValueGradientAndLaplacianOfEachKernel(KernelDemo.KernelType type)
    {
        var demo = new GameObject().AddComponent<KernelDemo>();
        demo.kernelType = type;
        demo.count = 200;
        demo.h = 1.5f;
        EngineDriver.Frame();
        Assert.Equal(32, EngineDriver.DrawCalls.Single(c => c.shader == "XDraw/Line" && c.pass == 0).vertexCount);
        var points = Data<XPoint>(EngineDriver.DrawCalls.Single(c => c.shader == "XDraw/Point" && c.pass == 0));
        // 200 samples give three points each, read below in order as value, gradient and
        // Laplacian.
        Assert.Equal(600, points.Length);

        Func<float, float> value, laplacian;
        switch (type)
        {
            case KernelDemo.KernelType.Poly6:
                var poly6 = new Poly6Kernel(1.5f);
                (value, laplacian) = (r => poly6.valueConst * poly6.Value(r * r), r => poly6.laplacianConst * poly6.Laplacian(r * r));
                break;
            case KernelDemo.KernelType.Spiky:
                var spiky = new SpikyKernel(1.5f);
                (value, laplacian) = (r => spiky.valueConst * spiky.Value(r), r => spiky.laplacianConst * spiky.Laplacian(r));
                break;
            default:
                var visc = new ViscosityKernel(1.5f);
                (value, laplacian) = (r => visc.valueConst * visc.Value(r), r => visc.laplacianConst * visc.Laplacian(r));
                break;
        }
        for (var i = 0; i < points.Length; i += 3)
        {
            // The sample radius comes from x and z, and the plotted quantity is in y.
            var r = new Vector2(points[i].center.x, points[i].center.z).magnitude;
            Assert.True(r <= 1);
            Assert.Equal(value(r), points[i].center.y, Math.Abs(value(r)) * 1e-3f);
            Assert.True(points[i + 1].center.y >= 0);
            // The absolute 1e-3 term keeps the tolerance nonzero where the Laplacian crosses zero.
            Assert.Equal(laplacian(r), points[i + 2].center.y, Math.Abs(laplacian(r)) * 1e-3f + 1e-3f);
        }
    }
}
