using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using privivio;
using Unity.Mathematics;
using UnityEngine;
using Plane = privivio.Plane;

/// <summary>
/// The start: does the host's part for one scene. It builds in code what the scene would hold,
/// runs frames through the engine stand-in's driver, presses keys given as KEY@FRAME (KEY may join
/// keys with +, e.g. LeftShift+R@10), destroys the objects and prints what came back.
/// </summary>
public static class Program
{
    struct Surface : ISurface
    {
        public Surface(string name) => Name = name;
        public string Name { get; }
    }

    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: example fluid|kernel|ballpivoting|spline|splineindex|normals|nextframe|geometry [frames] [KEY@FRAME ...]");
            return 1;
        }

        var frames = args.Length > 1 ? int.Parse(args[1]) : 120;
        var keys = args.Skip(2).Select(a => a.Split('@'))
            .ToLookup(a => int.Parse(a[1]), a => a[0].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)));

        switch (args[0])
        {
            case "fluid":
                var camera = new GameObject("Main Camera") { tag = "MainCamera" };
                camera.AddComponent<Camera>();
                camera.transform.position = new Vector3(0, 0, -3);
                var text = new GameObject("Stats").AddComponent<UnityEngine.UI.Text>();
                new GameObject("Fluid").AddComponent<FluidDemo>();
                Run(frames, keys);
                Console.WriteLine($"Text:\n{text.text}");
                Console.WriteLine($"Camera z: {camera.transform.position.z:F2}");
                break;
            case "kernel":
                new GameObject("Kernel").AddComponent<KernelDemo>();
                Run(frames, keys);
                break;
            case "ballpivoting":
                new GameObject("Ball Pivoting").AddComponent<BallPivotingDemo>().triCount = 200;
                Run(frames, keys);
                break;
            case "spline":
                var wrapper = new GameObject("Spline").AddComponent<SplineWrapper>();
                wrapper.spline.nodes[1] = new Vector3(1, 1, 0);
                wrapper.spline.nodes.Add(new Vector3(2, 0, 0));
                for (var i = 0; i < frames; i += 10)
                {
                    Run(10, keys, i);
                    var marker = EngineDriver.GizmoSpheres.Find(s => s.color.Equals(Color.red));
                    Console.WriteLine($"frame {Time.frameCount}: marker at {marker.center}, s = {wrapper.s:F2}");
                }
                break;
            case "splineindex":
                var spline = new GameObject("Spline").AddComponent<SplineComponent>();
                spline.points.AddRange(new[] { new Vector3(-1, 0, 0), Vector3.zero, new Vector3(1, 1, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0) });
                var index = new SplineIndex(spline);
                Console.WriteLine($"control points: {index.ControlPointCount}, linear points: {index.linearPoints.Length}");
                foreach (var t in new[] { 0f, 0.25f, 0.5f, 0.75f, 1f })
                    Console.WriteLine($"GetPoint({t:F2}) = {index.GetPoint(t)}");
                break;
            case "normals":
                var go = new GameObject("Normals");
                var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, normals = new[] { new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1) }, triangles = new[] { 0, 1, 2 } };
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.transform.position = new Vector3(0, 0, 2);
                var normals = go.AddComponent<DebugDrawNormal>();
                Run(frames, keys);
                Console.WriteLine($"vertices: {normals.vertexCount}, normals: {normals.normalCount}");
                break;
            case "nextframe":
                Run(1, keys);
                var queued = Time.frameCount;
                NextFrameHelper.Enqueue(() => Console.WriteLine($"action queued on frame {queued} ran on frame {Time.frameCount}"));
                Task.Factory.StartNew(() => Console.WriteLine($"task queued on frame {queued} ran on frame {Time.frameCount}"),
                    CancellationToken.None, TaskCreationOptions.None, AsyncTools.MainThreadScheduler);
                Run(frames - 1, keys, 1);
                break;
            case "geometry":
                Geometry();
                break;
            default:
                Console.WriteLine($"unknown scene {args[0]}");
                return 1;
        }

        if (Time.frameCount > 0)
            Print();
        EngineDriver.Reset();
        return 0;
    }

    static void Run(int frames, ILookup<int, IEnumerable<KeyCode>> keys, int first = 0)
    {
        for (var frame = first + 1; frame <= first + frames; frame++)
        {
            foreach (var key in keys[frame].SelectMany(k => k))
                EngineDriver.Press(key);
            EngineDriver.Frame();
            if (frame == 1 && EngineDriver.Labels.Count > 0)
                Console.WriteLine("GUI labels of the first frame:\n  " + string.Join("\n  ", EngineDriver.Labels));
        }
    }

    static void Print()
    {
        Console.WriteLine($"Draw calls of frame {Time.frameCount}:");
        foreach (var call in EngineDriver.DrawCalls)
            Console.WriteLine($"  {call.shader} pass {call.pass}: {call.topology}, {call.vertexCount} vertices");
        Console.WriteLine($"Gizmo lines: {EngineDriver.GizmoLines.Count}, spheres: {EngineDriver.GizmoSpheres.Count}, debug lines: {EngineDriver.DebugLines.Count}");
        foreach (var line in EngineDriver.GizmoLines.Take(2).Concat(EngineDriver.DebugLines.Take(2)))
            Console.WriteLine($"  {line.from} -> {line.to}");
    }

    static void Geometry()
    {
        var square = new Polygon<Surface>(new[]
        {
            new Vertex(new float3(0, 0, 0), new float3(0, 0, 1), new float2(0, 0), Color.white),
            new Vertex(new float3(2, 0, 0), new float3(0, 0, 1), new float2(1, 0), Color.white),
            new Vertex(new float3(2, 2, 0), new float3(0, 0, 1), new float2(1, 1), Color.white),
            new Vertex(new float3(0, 2, 0), new float3(0, 0, 1), new float2(0, 1), Color.white),
        }, new Surface("stone"));
        square.Slice(new Plane(new float3(1, 0, 0), new float3(0.5f, 0, 0)), out var above, out var below);
        Console.WriteLine($"square of area {square.GetArea()} sliced at x = 0.5: above area {above.GetArea()}, below area {below.GetArea()}");
        Console.WriteLine($"  above: {string.Join(" ", above.Vertices.Select(v => v.Point))}");

        var line = new Plane(new float3(0, 1, 0), 0).GetIntersection(new Plane(new float3(1, 0, 0), -1));
        Console.WriteLine($"planes y = 0 and x = 1 meet in the line through {line.Value.origin} along {line.Value.direction}");

        var count = new Circle2(new float2(0, 0), 2).GetIntersection(new Circle2(new float2(2, 0), 2), out var a, out var b);
        Console.WriteLine($"circles (0,0) r2 and (2,0) r2 meet in {count} points: {a} and {b}");
    }
}
