/*
 * Checks Polygon<Surface> on a 2×2 square in the z = 0 plane: area, validity, containment, vertex
 * order, transformation, slicing and XML round trips, plus the XML helpers for segments, planes
 * and colours. Each fact builds fresh squares through Square, because Flip, SortVertices,
 * Transform and writes to Vertices change the polygon in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using privivio;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using Plane = privivio.Plane;

public struct Surface : ISurface
{
    public Surface(string name) => Name = name;
    public string Name { get; }
}

public class PolygonTests
{
    /// <summary>
    /// Corners run counterclockwise seen from +z, each with its own uv and colour, so cut vertices
    /// can be checked for interpolation.
    /// </summary>
    static Polygon<Surface> Square(float size = 2) => new Polygon<Surface>(new[]
    {
        new Vertex(new float3(0, 0, 0), new float3(0, 0, 1), new float2(0, 0), Color.red),
        new Vertex(new float3(size, 0, 0), new float3(0, 0, 1), new float2(1, 0), Color.green),
        new Vertex(new float3(size, size, 0), new float3(0, 0, 1), new float2(1, 1), Color.blue),
        new Vertex(new float3(0, size, 0), new float3(0, 0, 1), new float2(0, 1), Color.white),
    }, new Surface("stone"));

    static float3[] Points(Polygon<Surface> polygon) => polygon.Vertices.Select(v => v.Point).ToArray();

    [Fact]
    public void AreaValidityAndContains()
    {
        var square = Square();
        Assert.Equal(4f, square.GetArea(), 4);
        Assert.True(square.IsValid);
        Assert.True(square.Contains(new float3(1, 1, 0)));
        Assert.True(square.Contains(new float3(2, 1, 0)));
        Assert.False(square.Contains(new float3(3, 1, 0)));
        // (1, 1, 0) lies beyond the hypotenuse of the unit triangle.
        Assert.False(square.PolygonContainsPoint(new Vector3[] { Vector3.zero, Vector3.right, Vector3.up }, Vector3.forward, new Vector3(1, 1, 0)));

        // Inserting (1, 2, 0) between the top corners puts a vertex on a straight edge; raising
        // one corner of a clone to z = 1 makes it non-planar; both are invalid, and editing the
        // clone leaves the original untouched.
        var straight = new Polygon<Surface>(square.Vertices.Take(3).Append(new Vertex(new float3(1, 2, 0), default, default, default)).Append(square.Vertices[3]).ToArray(), default);
        Assert.False(straight.IsValid);
        var bent = square.Clone();
        bent.Vertices[3] = new Vertex(new float3(0, 2, 1), default, default, default);
        Assert.False(bent.IsValid);
        Assert.Equal(new float3(0, 2, 0), square.Vertices[3].Point);
        // Flipping reverses the normal and the vertex order, so the former last corner comes
        // first, with its normal flipped too.
        square.Flip();
        Assert.Equal(new float3(0, 0, -1), square.Plane.normal);
        Assert.Equal(new float3(0, 2, 0), square.Vertices[0].Point);
        Assert.Equal(new float3(0, 0, -1), square.Vertices[0].Normal);
    }

    [Fact]
    public void SortTransformAndSegments()
    {
        var square = Square();
        (square.Vertices[1], square.Vertices[2]) = (square.Vertices[2], square.Vertices[1]);
        square.SortVertices(new float3(0, 0, 1));
        Assert.Equal(Points(Square()), Points(square));

        // Scale, then rotate, then translate: (2, 0, 0) scales to (4, 0, 0), turns to (0, 4, 0)
        // and moves to (1, 4, 0). The normal stays (0, 0, 1), so the translation is not applied to
        // it.
        square.Transform(new Vector3(1, 0, 0), Quaternion.AngleAxis(90, Vector3.forward), new Vector3(2, 1, 1));
        var expected = new[] { new float3(1, 0, 0), new float3(1, 4, 0), new float3(-1, 4, 0), new float3(-1, 0, 0) };
        for (var i = 0; i < 4; i++)
            Assert.True(Geometry.PositionComparer.Equals(expected[i], square.Vertices[i].Point));
        Assert.True(Geometry.PositionComparer.Equals(new float3(0, 0, 1), square.Vertices[0].Normal));

        var segments = Square().Segments.ToArray();
        Assert.Equal(4, segments.Length);
        // The last segment closes the ring from the final corner back to the first.
        Assert.Equal(new Segment(new float3(0, 2, 0), float3.zero), segments[3]);
    }

    [Fact]
    public void Slice()
    {
        // The plane x = 0.5 with normal +x leaves 1.5 × 2 = 3 above and 0.5 × 2 = 1 below; the new
        // corner on the bottom edge is a quarter of the way from red to green, so its uv and
        // colour are interpolated at 0.25.
        Square().Slice(new Plane(new float3(1, 0, 0), new float3(0.5f, 0, 0)), out var above, out var below);
        Assert.Equal(3f, above.GetArea(), 3);
        Assert.Equal(1f, below.GetArea(), 3);
        Assert.Equal("stone", above.Surface.Name);
        var cut = below.Vertices.Single(v => v.Point.x == 0.5f && v.Point.y == 0);
        Assert.Equal(new float2(0.25f, 0), cut.Uv);
        Assert.Equal(Color.Lerp(Color.red, Color.green, 0.25f), cut.Color);

        // The plane runs along the diagonal through (0, 0) and (2, 2), giving two triangles of
        // area 2 without duplicated corners.
        Square().Slice(new Plane(new float3(1, -1, 0), 0), out above, out below);
        Assert.Equal(3, above.VertexCount);
        Assert.Equal(3, below.VertexCount);
        Assert.Equal(2f, above.GetArea(), 3);

        var square = Square();
        // With the whole square on the positive side, the same instance comes back as above and
        // below is null; a plane containing the polygon throws.
        square.Slice(new Plane(new float3(1, 0, 0), new float3(-1, 0, 0)), out above, out below);
        Assert.Same(square, above);
        Assert.Null(below);

        Assert.Throws<InvalidOperationException>(() => Square().Slice(new Plane(new float3(0, 0, 1), 0), out _, out _));
    }

    [Fact]
    public void XmlSaveAndLoad()
    {
        var root = new XElement("Root");
        var saved = Square().Save(root);
        // Reparsing the saved text checks the round trip through a string, not only through the
        // in-memory tree.
        var loaded = new Polygon<Surface>(XElement.Parse(root.ToString()).Element("Polygon"));
        Assert.Equal("stone", loaded.Surface.Name);
        Assert.Equal(Square().Vertices, loaded.Vertices);
        Assert.Equal("4", saved.Attribute("vertices").Value);

        var segment = new Segment(new float3(1, 2, 3), new float3(-4, 5.5f, 6));
        segment.Save(root, "Segment");
        Assert.Equal(segment, new Segment(root.Element("Segment")));
        var segment2 = new Segment2(new float2(1, 2), new float2(-3, 0.25f));
        segment2.Save(root, "Segment2");
        Assert.Equal(segment2, new Segment2(root.Element("Segment2")));

        // The loaded normal (0, 2, 0) is scaled to unit length, while the distance is kept as
        // read.
        var plane = default(Plane).LoadPlane(XElement.Parse("<Plane x='0' y='2' z='0' distance='-3' />"));
        Assert.Equal(new Plane(new float3(0, 1, 0), -3), plane);

        root.AppendElement("Color", new Color(1, 0.5f, 0, 1));
        // 0.5 becomes 128 as a byte; a colour with missing components throws.
        Assert.Equal(new Color32(255, 128, 0, 255), (Color32)root.Element("Color").LoadColor());
        Assert.Throws<ArgumentNullException>(() => XElement.Parse("<Color r='1' />").LoadColor());

        // The XmlWriter path writes the colour as an element named Tint, which the reader then
        // finds by that name.
        var text = new StringWriter();
        using (var writer = XmlWriter.Create(text))
        {
            writer.WriteStartElement("Root");
            new Color32(1, 2, 3, 4).Save(writer, "Tint");
            writer.WriteEndElement();
        }
        using var reader = XmlReader.Create(new StringReader(text.ToString()));
        Assert.Equal(new Color32(1, 2, 3, 4), reader.LoadColor32("Tint"));
    }
}
