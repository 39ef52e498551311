/*
 * Drives the XDraw drawing API inside engine frames and inspects what each frame records. Frame
 * runs drawing code from a script's update and returns the draw calls, with shader, pass, topology
 * and vertex count; Data then reads a call's named buffer back as structs. The facts cover how
 * many lines, points, icons and triangles each shape produces, how matrix, colour and thickness
 * are stored per primitive, how pointer-based batches are grouped, and that large counts still
 * arrive whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using XDrawGizmos;
using Xunit;
using XLine = XDrawGizmos.Line;
using XPoint = XDrawGizmos.Point;
using XVertex = XDrawGizmos.Vertex;

/// <summary>
/// Unsafe because one fact passes pinned arrays to the pointer overloads.
/// </summary>
public unsafe class XDrawTests : SceneTests
{
    /// <summary>
    /// Places a script that draws in its Update, whose first call autocreates XDraw as in every
    /// example scene; returns the recorded draw calls of the frame that follows.
    /// </summary>
    static DrawCall[] Frame(Action draw)
    {
        new GameObject().AddComponent<Script>().update = draw;
        EngineDriver.Frame();
        return EngineDriver.DrawCalls.ToArray();
    }

    /// <summary>
    /// Two triangles over four vertices; as a wireframe it counts 3 lines per triangle, 6 in all.
    /// </summary>
    static readonly Mesh Quad = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.one, Vector3.up }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };

    /// <summary>
    /// A point-topology mesh that uses only vertices 2 and 0, in that order.
    /// </summary>
    static readonly Mesh Cloud = PointCloud();

    static Mesh PointCloud()
    {
        var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.one } };
        mesh.SetIndices(new[] { 2, 0 }, MeshTopology.Points, 0);
        return mesh;
    }

    /// <summary>
    /// Each case is a name, a drawing action and its expected line count: Poly gives 3 for the
    /// closed triangle, 2 for the open three-point strip and 0 for the closed single point; Bounds
    /// gives 12 edges for each of two boxes; Mesh gives 6 for the wire quad, 2 for a three-vertex
    /// line strip and 4 for the quad topology.
    /// </summary>
    public static IEnumerable<object[]> Shapes() => new (string, Action, int)[]
    {
        ("Line", () => XDraw.Line(Vector3.zero, Vector3.one), 1),
        ("Triangle", () => XDraw.Triangle(Vector3.zero, Vector3.one, Vector3.up), 3),
        ("Quad", () => XDraw.Quad(Vector3.zero, Vector3.right, Vector3.one, Vector3.up), 4),
        ("Poly", () => { XDraw.Poly(true, Vector3.zero, Vector3.right, Vector3.up); XDraw.Poly(false, new List<Vector3> { Vector3.zero, Vector3.right, Vector3.up }); XDraw.Poly(true, Vector3.zero); }, 5),
        ("Circle", () => XDraw.Circle(Vector3.zero, Vector3.up, 1), 32),
        ("Arc", () => XDraw.Arc(Vector3.zero, Vector3.up, Vector3.right, 1, Mathf.PI / 2), 8),
        ("Sphere", () => XDraw.Sphere(Vector3.zero, 1), 96),
        ("Hemisphere", () => XDraw.Hemisphere(Vector3.zero, Vector3.up, 1), 64),
        ("Cylinder", () => XDraw.Cylinder(Vector3.zero, Vector3.up, 1), 68),
        ("Capsule", () => XDraw.Capsule(Vector3.zero, Vector3.up * 3, 1), 132),
        ("Cone", () => XDraw.Cone(Vector3.zero, Vector3.up, 1), 36),
        ("Pyramid", () => XDraw.Pyramid(Vector3.zero, Vector3.up, 5, 1), 10),
        ("Arrow", () => XDraw.Arrow(Vector3.zero, Vector3.up * 10), 1),
        ("Tripod", () => XDraw.Tripod(Vector3.zero, Vector3.forward, Vector3.up, 1), 3),
        ("Grid", () => { XDraw.Grid(Vector3.zero, Vector3.one, new Vector3Int(2, 2, 2)); XDraw.Grid(Vector3.zero, Vector3.one, new Vector3Int(0, 2, 3)); XDraw.Grid(Vector3.zero, Vector3.one, new Vector3Int(2, 0, 3)); XDraw.Grid(Vector3.zero, Vector3.one, new Vector3Int(2, 3, 0)); }, 27 + 3 * 7),
        ("Bounds", () => { XDraw.Bounds(new Bounds(Vector3.zero, Vector3.one)); XDraw.Box(Vector3.zero, Vector3.one, Color.red); }, 24),
        ("Mesh", () => { XDraw.Mesh(Quad, true); XDraw.Mesh(new[] { Vector3.zero, Vector3.up, Vector3.one }, new[] { 0, 1, 2 }, MeshTopology.LineStrip); XDraw.Mesh(new[] { Vector3.zero, Vector3.up, Vector3.one, Vector3.right }, new[] { 0, 1, 2, 3 }, MeshTopology.Quads); }, 6 + 2 + 4),
    }.Select(s => new object[] { s.Item1, s.Item2, s.Item3 });

    [Theory]
    [MemberData(nameof(Shapes))]
    public void WireShapesAreBatchedIntoOneLineDraw(string shape, Action draw, int lines)
    {
        // Each shape must land in exactly two line draws, passes 0 and 1, each with point topology
        // and one vertex per line, matching the length of the _Points buffer.
        var calls = Frame(draw).Where(c => c.shader == "XDraw/Line").ToArray();
        Assert.True(calls.Length == 2, shape);
        Assert.Equal(new[] { (0, MeshTopology.Points, lines), (1, MeshTopology.Points, lines) }, calls.Select(c => (c.pass, c.topology, c.vertexCount)));
        Assert.Equal(lines, Data<XLine>(calls[0], "_Points").Length);
    }

    [Fact]
    public void ShapesLieWhereTheyAreAsked()
    {
        var lines = Data<XLine>(Frame(() =>
        {
            XDraw.Pyramid(Vector3.up, new Vector3(0, 3, 0), 4, 2, Color.red);
            XDraw.Circle(Vector3.zero, Vector3.forward, 2);
        })[0], "_Points");
        // The first 8 lines are the four-sided pyramid, alternating a base edge that starts on the
        // radius-2 ring at y = 1 and a side edge ending at the apex; the base closes where the
        // fourth base edge ends.
        var pyramid = lines.Take(8).ToArray();
        Assert.All(pyramid.Where((_, i) => i % 2 == 0), l => Assert.Equal(2f, (l.start - Vector3.up).magnitude, 4));
        Assert.All(pyramid.Where((_, i) => i % 2 == 0), l => Assert.Equal(1f, l.start.y, 4));
        Assert.All(pyramid.Where((_, i) => i % 2 == 1), l => Assert.Equal(new Vector3(0, 3, 0), l.end));
        Assert.True((pyramid[0].start - pyramid[6].end).magnitude < 1e-4f);
        Assert.Equal(new Color32(255, 0, 0, 255), pyramid[0].color);
        // The circle about +z with radius 2 keeps every start point 2 from the origin in z = 0.
        Assert.All(lines.Skip(8), l => Assert.Equal((2f, 0f), ((l.start).magnitude, l.start.z), new Near2()));
    }

    [Fact]
    public void PointsAndIcons()
    {
        var xdraw = XDraw.Instance;
        var textures = new[] { new Texture2D(2, 2), new Texture2D(2, 2) };
        textures[1].SetPixels32(Enumerable.Repeat(new Color32(9, 8, 7, 255), 4).ToArray());
        // The texture list is assigned while disabled; after re-enabling, the icon array has one
        // layer per texture, and layer 1 holds the colour written to it.
        xdraw.enabled = false;
        xdraw.iconTextures = textures;
        xdraw.enabled = true;
        Assert.Equal(2, xdraw.iconArray.depth);
        Assert.Equal(new Color32(9, 8, 7, 255), xdraw.iconArray.GetPixels32(1)[3]);

        var calls = Frame(() =>
        {
            XDraw.Point(Vector3.zero);
            XDraw.Point3D(Vector3.one, 0.5f);
            XDraw.Icon(Vector3.zero, 1, 16);
            XDraw.Icon3D(Vector3.one, 0, 2.5f);
            XDraw.Mesh(Quad, true);
            XDraw.Mesh(Cloud);
        });
        // The point buffer holds the two single points first, then the quad's four vertices, then
        // the cloud's indexed vertices 2 and 0.
        var points = Data<XPoint>(calls.Single(c => c.shader == "XDraw/Point" && c.pass == 0), "_Points");
        Assert.Equal(new[] { -256, 64 }, points.Take(2).Select(p => (int)(short)(p.radiusAndMatrixIndex >> 16)));
        Assert.Equal(Quad.vertices.Concat(new[] { Vector3.one, Vector3.zero }), points.Skip(2).Select(p => p.center));
        var icons = Data<Icon>(calls.Single(c => c.shader == "XDraw/Icon" && c.pass == 0), "_Points");
        Assert.Equal(new[] { (-2, 256u), (0, 40u) }, icons.Select(i => (i.iconIndex, i.sizeAndMatrixIndex >> 16)));
    }

    [Fact]
    public void SolidGeometryIsSingleOrDoubleSided()
    {
        void Solids()
        {
            XDraw.SolidTriangle(Vector3.zero, Vector3.right, Vector3.up);
            XDraw.SolidCircle(Vector3.zero, Vector3.up, 1);
            XDraw.SolidArc(Vector3.zero, Vector3.up, Vector3.right, 1, Mathf.PI);
            XDraw.ArrowHead(Vector3.up, Vector3.up, 1, 0.5f, Color.red);
        }

        // One triangle, then 32, 16 and 6 for the circle, the half arc and the arrow head, three
        // vertices each.
        const int vertices = 3 * (1 + 32 + 16 + 6);
        var calls = Frame(Solids);
        Assert.Equal(new[] { (0, vertices), (1, vertices) }, calls.Select(c => (c.pass, c.vertexCount)));
        Assert.All(calls, c => Assert.Equal(MeshTopology.Triangles, c.topology));

        // Both settings persist into the next frame, which must draw with pass 2 alone instead of
        // passes 0 and 1; the last triangle's third vertex lies at Vector3.up, the position passed
        // to ArrowHead.
        XDraw.DoubleSidedGeometry = false;
        XDraw.VisibleThroughObstacles = false;
        EngineDriver.Frame();
        calls = EngineDriver.DrawCalls.ToArray();
        Assert.Equal(new[] { (2, vertices) }, calls.Select(c => (c.pass, c.vertexCount)));
        var tip = Data<XVertex>(calls[0], "_Points").Skip(vertices - 3).ToArray();
        Assert.Equal(Vector3.up, tip[2].position);
    }

    [Fact]
    public void BatchesComeStraightFromBuffers()
    {
        var v3 = new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.one };
        var v4 = new[] { new Vector4(0, 0, 0, 0), new Vector4(1, 1, 1, 1), new Vector4(1, 0, 0, 0) };
        var i32 = new uint[] { 0, 1, 1, 2, 2 };
        var i16 = new ushort[] { 0, 1, 1, 2, 2, 0 };
        // Batches group by position type and index width: Vector3 with 32-bit indices takes 2
        // lines from five indices plus 1 from the offset call, 3 in all; Vector3 with 16-bit takes
        // 3 plus 1; Vector4 with 32-bit takes 2; calls with a count of 0 add nothing.
        var calls = Frame(() =>
        {
            fixed (Vector3* p3 = v3)
            fixed (Vector4* p4 = v4)
            fixed (uint* n32 = i32)
            fixed (ushort* n16 = i16)
            {
                XDraw.Points(p3, 4, 2, Color.red);
                XDraw.Points3D(p3, 2, 0.5f, Color.red);
                XDraw.Points(p4, 3, 2, Color.red);
                XDraw.Points3D(p4, 0, 2, Color.red);
                XDraw.Lines(p3, 4, n32, 5, 1, Color.red);
                XDraw.Lines(p3, 4, n16, 6, 1, Color.red);
                XDraw.Lines(p4, 3, n32, 4, 1, Color.red);
                XDraw.Lines(p4, 3, n16, 0, 1, Color.red);
                XDraw.Lines(p3 + 2, 2, n32, 2, 1, Color.red);
                XDraw.Lines(p3 + 2, 2, n16, 2, 1, Color.red);
            }
        }).Where(c => c.pass == 0).ToArray();
        Assert.Equal(new[] { ("XDraw/BatchedLines", 3), ("XDraw/BatchedLines", 4), ("XDraw/BatchedLines", 2), ("XDraw/BatchedPoints", 6), ("XDraw/BatchedPoints", 3) },
            calls.Select(c => (c.shader, c.vertexCount)));
        // Indices of later calls are rebased past earlier positions: the offset call's pair (0, 1)
        // becomes (4, 5) after the first four positions.
        Assert.Equal(new[] { 1u, 2u, 5u }, Data<Line32>(calls[0], "_Indices").Select(l => l.end));
        Assert.Equal(4u | 5u << 16, Data<Line16>(calls[1], "_Indices").Last().startAndEnd);
        Assert.Equal(v3.Concat(v3.Skip(2)), Data<Vector3>(calls[1], "_Positions"));
        Assert.Equal(v4, Data<Vector4>(calls[4], "_Positions"));
        var radii = Data<PointExtra>(calls[3], "_Extras").Select(e => (short)(e.radiusAndMatrixIndex >> 16)).Distinct();
        Assert.Equal(new short[] { -256, 64 }, radii);
    }

    [Fact]
    public void StateIsPushedPoppedAndKeptPerPrimitive()
    {
        var moved = Matrix4x4.TRS(Vector3.one, Quaternion.identity, Vector3.one);
        var call = Frame(() =>
        {
            XDraw.Line(Vector3.zero, Vector3.up);
            XDraw.Push();
            XDraw.Matrix = moved;
            XDraw.Color = Color.red;
            XDraw.Thickness = 3;
            XDraw.Line(Vector3.zero, Vector3.up);
            XDraw.Pop();
            XDraw.Line(Vector3.zero, Vector3.up);
            XDraw.Matrix = moved;
            XDraw.Line(Vector3.zero, Vector3.up);
        }).First(c => c.shader == "XDraw/Line");
        // Every line gets its own matrix entry, even an equal one, so indices run from 0 to 3; Pop
        // restores identity, colour and thickness, and the matrix set after Pop reaches only the
        // last line.
        var matrices = new[] { Matrix4x4.identity, moved, Matrix4x4.identity, moved };
        var lines = new[] { (0u, 16u, 255), (1u, 48u, 0), (2u, 16u, 255), (3u, 16u, 255) };
        Assert.Equal(matrices, Data<Matrix4x4>(call, "_Matrices"));
        // The low 16 bits hold the matrix index, the high 16 bits change only for the thick line,
        // and green is 0 only for the red line.
        Assert.Equal(lines, Data<XLine>(call, "_Points").Select(l => (l.thicknessAndMatrixIndex & 0xffff, l.thicknessAndMatrixIndex >> 16, (int)l.color.g)));

        // A second frame must record identical buffers; a Pop with no matching Push throws.
        EngineDriver.Frame();
        call = EngineDriver.DrawCalls.First(c => c.shader == "XDraw/Line");
        Assert.Equal(matrices, Data<Matrix4x4>(call, "_Matrices"));
        Assert.Equal(lines, Data<XLine>(call, "_Points").Select(l => (l.thicknessAndMatrixIndex & 0xffff, l.thicknessAndMatrixIndex >> 16, (int)l.color.g)));
        Assert.Throws<InvalidOperationException>(() => XDraw.Pop());
    }

    [Fact]
    public void BuffersGrowPastTheirFirstCapacity()
    {
        var positions = new Vector3[20000];
        var indices = Enumerable.Range(0, 20000).Select(i => (ushort)i).ToArray();
        var calls = Frame(() =>
        {
            // 40000 lines, each with its own matrix even though only ten translations repeat, must
            // all arrive in one draw.
            for (var i = 0; i < 40000; i++)
            {
                XDraw.Matrix = Matrix4x4.TRS(new Vector3(i % 10, 0, 0), Quaternion.identity, Vector3.one);
                XDraw.Line(Vector3.zero, Vector3.up);
            }
            fixed (Vector3* p = positions)
            fixed (ushort* n = indices)
            {
                XDraw.Lines(p, 20000, n, 20000, 1, Color.red);
                XDraw.Points(p, 20000, 1, Color.red);
            }
        }).Where(c => c.pass == 0).ToArray();
        Assert.Equal(40000, calls[0].vertexCount);
        Assert.Equal(40000, Data<Matrix4x4>(calls[0], "_Matrices").Length);
        Assert.Equal(40000, Data<XLine>(calls[0]).Length);
        // 20000 16-bit indices pair into 10000 lines over 20000 positions.
        Assert.Equal((10000, 20000), (Data<Line16>(calls[1], "_Indices").Length, Data<Vector3>(calls[1], "_Positions").Length));
        Assert.Equal(20000, Data<PointExtra>(calls[2], "_Extras").Length);

        // After a reset with no drawing script, recreating the instance and running frames must
        // record no draw calls.
        EngineDriver.Reset();
        _ = XDraw.Instance;
        EngineDriver.Frame();
        EngineDriver.Frame();
        Assert.Empty(EngineDriver.DrawCalls);
    }

    class Near2 : IEqualityComparer<(float, float)>
    {
        /// <summary>
        /// Compares both items within 1e-4; the constant hash sends every pair on to Equals.
        /// </summary>
        public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) < 1e-4f && Math.Abs(a.Item2 - b.Item2) < 1e-4f;
        public int GetHashCode((float, float) obj) => 0;
    }
}
