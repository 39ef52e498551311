/*
 * Runs one demo scene per process from the command line. Main reads the scene name, an optional
 * frame count and the trailing arguments, then builds the scene's objects. It applies FIELD=VALUE
 * through Inspect and Set, then advances frames with Run. Run and Print work through the static
 * EngineDriver, whose key presses, GUI labels, draw calls and gizmo lists are the state these
 * methods share, and Time.frameCount tells Main whether any frame ran. Inspect has to come after
 * AddComponent and before Run, and Print hashes each draw call's buffers through Fingerprint
 * before EngineDriver.Reset closes the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using privivio;
using Unity.Mathematics;
using UnityEngine;
using Plane = privivio.Plane;

/// <summary>
/// The start: does the host's part for one scene. It builds in code what the scene would hold,
/// sets the inspector values given as FIELD=VALUE on the scene's component, runs frames through the
/// engine stand-in's driver, presses keys given as KEY@FRAME (KEY may join keys with +, e.g.
/// LeftShift+R@10), destroys the objects and prints what came back.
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
            Console.WriteLine("usage: example fluid|kernel|ballpivoting|spline|splineindex|normals|nextframe|geometry [frames] [KEY@FRAME ...] [FIELD=VALUE ...]");
            return 1;
        }

        // The second argument is the frame count, 120 when absent; int.Parse throws on anything
        // else, so it must come before any KEY@FRAME or FIELD=VALUE, which are read only from the
        // third argument on.
        var frames = args.Length > 1 ? int.Parse(args[1]) : 120;
        var fields = args.Skip(2).Where(a => a.Contains('=')).ToArray();
        // A lookup from frame number to key groups: LeftShift+R@10 puts {LeftShift, R} under 10,
        // and two arguments for one frame give two groups there. A missing @ throws here, but the
        // inner Select is lazy, so a bad key name throws only when Run reaches its frame.
        var keys = args.Skip(2).Where(a => !a.Contains('=')).Select(a => a.Split('@'))
            .ToLookup(a => int.Parse(a[1]), a => a[0].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)));

        switch (args[0])
        {
            case "fluid":
                var camera = new GameObject("Main Camera") { tag = "MainCamera" };
                camera.AddComponent<Camera>();
                camera.transform.position = new Vector3(0, 0, -3);
                var text = new GameObject("Stats").AddComponent<UnityEngine.UI.Text>();
                // A false from Inspect means an unknown field name and ends the program with exit
                // code 1 before any frame runs.
                if (!Inspect(new GameObject("Fluid").AddComponent<FluidDemo>(), fields))
                    return 1;
                Run(frames, keys);
                Console.WriteLine($"Text:\n{text.text}");
                Console.WriteLine($"Camera z: {camera.transform.position.z:F2}");
                break;
            case "kernel":
                if (!Inspect(new GameObject("Kernel").AddComponent<KernelDemo>(), fields))
                    return 1;
                Run(frames, keys);
                break;
            case "ballpivoting":
                var pivoting = new GameObject("Ball Pivoting").AddComponent<BallPivotingDemo>();
                // Set before Inspect, so triCount given on the command line still overrides this
                // 200.
                pivoting.triCount = 200;
                if (!Inspect(pivoting, fields))
                    return 1;
                Run(frames, keys);
                break;
            case "spline":
                var wrapper = new GameObject("Spline").AddComponent<SplineWrapper>();
                wrapper.spline.nodes[1] = new Vector3(1, 1, 0);
                wrapper.spline.nodes.Add(new Vector3(2, 0, 0));
                if (!Inspect(wrapper, fields))
                    return 1;
                // Runs in blocks of ten, passing the block start so key frames stay absolute, and
                // prints the red gizmo sphere after each block. The count rounds up to whole
                // blocks: frames = 25 gives blocks from 0, 10 and 20, so 30 frames run.
                for (var i = 0; i < frames; i += 10)
                {
                    Run(10, keys, i);
                    var marker = EngineDriver.GizmoSpheres.Find(s => s.color.Equals(Color.red));
                    Console.WriteLine($"frame {Time.frameCount}: marker at {marker.center}, s = {wrapper.s:F2}");
                }
                break;
            case "splineindex":
                // Scenes without a component pass null, so any FIELD=VALUE fails in Set and is
                // reported as unknown.
                if (!Inspect(null, fields))
                    return 1;
                var spline = new GameObject("Spline").AddComponent<SplineComponent>();
                // Five points on an open spline give two segments under SplineComponent's count -
                // 3 rule.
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
                if (!Inspect(normals, fields))
                    return 1;
                Run(frames, keys);
                Console.WriteLine($"vertices: {normals.vertexCount}, normals: {normals.normalCount}");
                break;
            case "nextframe":
                if (!Inspect(null, fields))
                    return 1;
                // One frame runs first so the action and task are queued with Time.frameCount
                // above zero; the rest run with first = 1, keeping the total at frames and key
                // numbers unchanged. With frames = 1 nothing runs after queueing, so neither
                // message prints.
                Run(1, keys);
                var queued = Time.frameCount;
                NextFrameHelper.Enqueue(() => Console.WriteLine($"action queued on frame {queued} ran on frame {Time.frameCount}"));
                // The scheduler never runs a task inline, so this task waits in its queue for
                // ExecutePendingTasks.
                Task.Factory.StartNew(() => Console.WriteLine($"task queued on frame {queued} ran on frame {Time.frameCount}"),
                    CancellationToken.None, TaskCreationOptions.None, AsyncTools.MainThreadScheduler);
                Run(frames - 1, keys, 1);
                break;
            case "geometry":
                if (!Inspect(null, fields))
                    return 1;
                Geometry();
                break;
            default:
                Console.WriteLine($"unknown scene {args[0]}");
                return 1;
        }

        // Skipped when no frame was counted, as for splineindex and geometry, which never call
        // Run.
        if (Time.frameCount > 0)
            Print();
        EngineDriver.Reset();
        return 0;
    }

    /// <summary>
    /// Sets the inspector values FIELD=VALUE on the scene's component (null where the scene has
    /// none), a dotted name reaching into a field's own fields. The engine applies them before
    /// OnEnable, which AddComponent has already run, so the component is enabled again to read
    /// them. A name that no field has is reported, and false returned.
    /// </summary>
    static bool Inspect(MonoBehaviour component, string[] fields)
    {
        foreach (var field in fields)
        {
            // Splits at the first = only, so A.B=x=y gives name A.B and value x=y; the dotted name
            // becomes Set's path.
            var nameAndValue = field.Split(new[] { '=' }, 2);
            if (!Set(component, nameAndValue[0].Split('.'), nameAndValue[1]))
            {
                Console.WriteLine($"unknown field {nameAndValue[0]}");
                return false;
            }
        }
        // component is non-null here whenever fields is non-empty, since Set on a null target
        // fails first and Inspect has already returned.
        if (fields.Length > 0)
        {
            component.enabled = false;
            component.enabled = true;
        }
        return true;
    }

    // Sets the field that path names in target, read as the field's type; a struct on the way is
    // set back into its holder.
    static bool Set(object target, string[] path, string value)
    {
        // Type.GetField(string) finds public fields only; a null target, from a null component or
        // a null field on the path, gives false.
        var field = target?.GetType().GetField(path[0]);
        if (field == null)
            return false;
        if (path.Length == 1)
        {
            var type = field.FieldType;
            // Enums parse by name, case-sensitively; other types go through Convert.ChangeType in
            // the invariant culture, so 0.5 needs a dot on any locale. A type Convert cannot make
            // from a string, such as a struct, throws instead of returning false.
            field.SetValue(target, type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            return true;
        }
        // For a struct field GetValue returns a boxed copy; the recursive Set changes the box and
        // the SetValue below stores it back, so for speed.x the box of speed gets x and then
        // replaces speed. A class-typed field gets its own reference back.
        var inner = field.GetValue(target);
        if (!Set(inner, path.Skip(1).ToArray(), value))
            return false;
        field.SetValue(target, inner);
        return true;
    }

    static void Run(int frames, ILookup<int, IEnumerable<KeyCode>> keys, int first = 0)
    {
        // Frames run from first + 1 to first + frames, so Run(10, keys, 20) covers frames 21 to
        // 30; zero or fewer frames runs nothing.
        for (var frame = first + 1; frame <= first + frames; frame++)
        {
            // Keys are pressed before the frame is driven so that they count during it.
            foreach (var key in keys[frame].SelectMany(k => k))
                EngineDriver.Press(key);
            EngineDriver.Frame();
            // Only frame number 1 prints labels, so in block runs such as spline only the first
            // block does.
            if (frame == 1 && EngineDriver.Labels.Count > 0)
                Console.WriteLine("GUI labels of the first frame:\n  " + string.Join("\n  ", EngineDriver.Labels));
        }
    }

    static void Print()
    {
        Console.WriteLine($"Draw calls of frame {Time.frameCount}:");
        foreach (var call in EngineDriver.DrawCalls)
            Console.WriteLine($"  {call.shader} pass {call.pass}: {call.topology}, {call.vertexCount} vertices, data {Fingerprint(call)}");
        Console.WriteLine($"Gizmo lines: {EngineDriver.GizmoLines.Count}, spheres: {EngineDriver.GizmoSpheres.Count}, debug lines: {EngineDriver.DebugLines.Count}");
        foreach (var line in EngineDriver.GizmoLines.Take(2).Concat(EngineDriver.DebugLines.Take(2)))
            Console.WriteLine($"  {line.from} -> {line.to}");
    }

    // A short fingerprint of the buffer data a draw call read, so that two runs can be compared.
    static string Fingerprint(DrawCall call)
    {
        // The literal exceeds int, so hash is a uint; each byte is XORed in and the product wraps
        // modulo 2^32 under C#'s default unchecked arithmetic.
        var hash = 2166136261;
        // Ordering by key makes the hash independent of the order the buffers were stored in; null
        // buffers add nothing.
        foreach (var data in call.buffers.OrderBy(b => b.Key).Select(b => b.Value).Where(d => d != null))
        {
            // Bytes = Marshal.SizeOf of the element type times length; pinning needs blittable
            // elements, else GCHandle.Alloc throws.
            var bytes = new byte[Marshal.SizeOf(data.GetType().GetElementType()) * data.Length];
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
            handle.Free();
            foreach (var b in bytes)
                hash = (hash ^ b) * 16777619u;
        }
        return hash.ToString("x8");
    }

    static void Geometry()
    {
        // A 2 by 2 square in the z = 0 plane, area 4, with every normal along +Z.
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

        // .Value throws if GetIntersection returns no line; these planes have normals along Y and
        // X, so they are not parallel.
        var line = new Plane(new float3(0, 1, 0), 0).GetIntersection(new Plane(new float3(1, 0, 0), -1));
        Console.WriteLine($"planes y = 0 and x = 1 meet in the line through {line.Value.origin} along {line.Value.direction}");

        // Radius-2 circles with centres 2 apart cross at (1, √3) and (1, -√3), about ±1.73 in y.
        var count = new Circle2(new float2(0, 0), 2).GetIntersection(new Circle2(new float2(2, 0), 2), out var a, out var b);
        Console.WriteLine($"circles (0,0) r2 and (2,0) r2 meet in {count} points: {a} and {b}");
    }
}
