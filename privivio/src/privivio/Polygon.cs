/*
 * Holds a polygon as an array of vertices plus a surface value of type T, loaded from and saved to
 * XML. Its supporting plane is rebuilt from the first three vertices each time Plane is read, and
 * IsValid, Contains and Slice all measure against that plane. Flip, Transform and SortVertices
 * change the vertex array in place. Slice splits the polygon by a plane into new polygons that
 * share the same surface, but returns the same instance when every vertex falls on one side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Unity.Mathematics;
using UnityEngine;
using Plane = privivio.Plane;

namespace privivio
{
    public class Polygon<T> where T : struct, ISurface
    {
        /// <summary>
        /// The constructor that takes an array stores it without copying, so the caller and the
        /// polygon share it. Use Clone to get an independent array.
        /// </summary>
        public Vertex[] Vertices { get; }
        public T Surface { get; }
        /// <summary>
        /// The winding of the first three vertices sets the normal's direction, and those three
        /// vertices must not be collinear.
        /// </summary>
        public Plane Plane => new Plane(Vertices[0].Point, Vertices[1].Point, Vertices[2].Point);
        public int VertexCount => Vertices.Length;

        public Polygon(Vertex[] vertices, T surface)
        {
            Vertices = vertices;
            Surface = surface;
        }

        /// <summary>
        /// The slots start as default vertices, so they must be filled before Plane or any geometry
        /// query is used.
        /// </summary>
        public Polygon(int capacity, T surface)
        {
            Vertices = new Vertex[capacity];
            Surface = surface;
        }

        public Polygon(XElement polygonElement)
        {
            var xSurface = polygonElement.Attribute("surface")?.Value;
            // T must have a constructor that accepts the surface attribute's string. When the
            // attribute is absent, null is passed to it.
            Surface = (T) Activator.CreateInstance(typeof(T), xSurface);

            // The vertex count comes from the number of child elements. The "vertices" attribute
            // written by Save is not read back here.
            var vertexCount = polygonElement.Elements().Count();
            Vertices = new Vertex[vertexCount];

            var index = 0;
            foreach (var xVertex in polygonElement.Elements())
            {
                var vertex = new Vertex(xVertex);

                Vertices[index] = vertex;
                index++;
            }
        }

        public XElement Save(XElement parent)
        {
            // Writes the surface name and vertex count as attributes. Each vertex is then saved as
            // a child element along with its index.
            var element = parent.AppendElement("Polygon", null,
                "surface", Surface.Name,
                "vertices", VertexCount.ToString());

            for (var index = 0; index < Vertices.Length; index++)
            {
                var vertex = Vertices[index];
                vertex.Save(element, index);
            }

            return element;
        }

        public void Flip()
        {
            // Reversing the order flips the winding and therefore the direction of the Plane
            // normal. The per-vertex normals are negated to match.
            Array.Reverse(Vertices);

            for (int i = 0; i < Vertices.Length; i++)
            {
                var v = Vertices[i];
                Vertices[i] = new Vertex(v.Point, -v.Normal, v.Uv, v.Color);
            }
        }

        public float GetArea()
        {
            // For a planar polygon, half the length of the summed cross products of consecutive
            // vertices is its area, whatever the origin. For the unit square (0,0,0), (1,0,0),
            // (1,1,0), (0,1,0), the sum is (0,0,2), which gives an area of 1.
            var sum = Vector3.zero;
            for (var index = 0; index < VertexCount; index++)
            {
                var nextIndex = (index + 1) % VertexCount;
                var cross = Vector3.Cross(Vertices[index].Point, Vertices[nextIndex].Point);
                sum += cross;
            }

            return sum.magnitude / 2;
        }

        /// <summary>
        /// Polygon must have at least 3 points, all of which are in the same plane
        /// Polygon cannot have a 180 degree angle
        /// Polygon must have points sorted in CCW sort (v1 is the point that is identical to v0 - 180 degree aside)
        /// </summary>
        public bool IsValid
        {
            get
            {
                var plane = Plane;

                // The first three vertices define the plane, so the check starts at the fourth.
                for (int i = 3; i < VertexCount; i++)
                {
                    if (!plane.Contains(Vertices[i].Point))
                        return false;
                }

                // Each edge direction is measured as an angle around the normal from the closing
                // edge (last → first). For a convex polygon, walking in order, these angles must
                // strictly increase. Because prevAngle starts at 0 and the test uses <=, a first
                // edge that continues straight on (angle 0) fails, which is how a 180-degree
                // corner is rejected.
                var v = Vertices[0].Point - Vertices[VertexCount - 1].Point;
                var prevAngle = 0f;
                for (var i = 0; i < VertexCount - 1; i++)
                {
                    var v1 = Vertices[i + 1].Point - Vertices[i].Point;
                    var a = Geometry.GetAngle360(v, v1, plane.normal);
                    if (a <= prevAngle)
                        return false;
                    prevAngle = a;
                }

                return true;
            }
        }

        public Polygon<T> Clone()
        {
            // The copy gets its own array, so reordering or replacing vertices in it leaves this
            // polygon's array unchanged.
            var newPolygon = new Polygon<T>(VertexCount, Surface);
            for (var i = 0; i < newPolygon.Vertices.Length; i++)
                newPolygon.Vertices[i] = Vertices[i];
            return newPolygon;
        }

        public bool Contains(float3 point)
        {
            // For each edge, the sign of (v0 × v1)·normal tells which side of that edge the point
            // is on. Any clearly negative sign means the point is outside, and the small tolerance
            // lets points on an edge pass. Offsets along the normal cancel out of this product, so
            // a point off the plane that lies over the polygon also counts as inside.
            var v0 = Vertices[Vertices.Length - 1].Point - point;
            for (int i = 0; i < Vertices.Length; i++)
            {
                var v1 = Vertices[i].Point - point;
                var result = Vector3.Cross(v0, v1);
                v0 = v1;
                var dot = Vector3.Dot(Plane.normal, result);
                if (dot < -1e-6f)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the same edge-side test on any vertex array and normal, without using this
        /// polygon's vertices.
        /// </summary>
        public bool PolygonContainsPoint(Vector3[] vertices, Vector3 normal, Vector3 point)
        {
            var v0 = vertices[vertices.Length - 1] - point;
            for (int i = 0; i < vertices.Length; i++)
            {
                var v1 = vertices[i] - point;
                var result = Vector3.Cross(v0, v1);
                if (Vector3.Dot(normal, result) < -1e-6f)
                    return false;
                v0 = v1;
            }

            return true;
        }

        public void Transform(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            for (int i = 0; i < Vertices.Length; i++)
                Vertices[i].Transform(position, rotation, scale);
        }

        public IEnumerable<Segment> Segments
        {
            get
            {
                // Produces the edges lazily and closes the loop with the edge from the last vertex
                // back to the first.
                for (var i = 0; i < Vertices.Length; i++)
                {
                    var a = Vertices[i];
                    var b = Vertices[(i + 1) % Vertices.Length];
                    yield return new Segment(a.Point, b.Point);
                }
            }
        }

        public void SortVertices(float3 normal)
        {
            // The center is the average of the vertices. Each vertex is keyed by its angle around
            // the normal measured from vertex 0, and Array.Sort reorders Vertices in place by
            // those keys.
            var sum = Vertices[0].Point;
            for (int vIndex = 1; vIndex < Vertices.Length; vIndex++)
                sum += Vertices[vIndex].Point;
            var center = sum / VertexCount;
            var angles = new float[VertexCount];

            for (int i = 0; i < angles.Length; i++)
                angles[i] = Geometry.GetAngle360(Vertices[0].Point - center,
                    Vertices[i].Point - center, normal);

            Array.Sort(angles, Vertices);
        }

        /// <summary>
        /// Convex polygon only
        /// Degenerate vertices are considered both above and below
        /// </summary>
        public void Slice(Plane plane,
            out Polygon<T> above,
            out Polygon<T> below)
        {
            var signs = new int[VertexCount];

            var aboveCount = 0;
            var belowCount = 0;
            var containsCount = 0;
            // Each vertex is classified as +1 (above), -1 (below) or 0 (within tolerance of the
            // plane). The counts decide whether a real split is needed at all.
            for (var index = 0; index < VertexCount; index++)
            {
                var vertex = Vertices[index].Point;
                var distance = plane.GetDistanceToPoint(vertex);
                if (Geometry.DistanceComparer.Equals(distance, 0f))
                {
                    signs[index] = 0;
                    containsCount++;
                }
                else
                {
                    var sign = Math.Sign(distance);
                    signs[index] = sign;
                    if (sign > 0)
                        aboveCount++;
                    else if (sign < 0)
                        belowCount++;
                }
            }

            // More than two vertices on the plane is rejected with an exception.
            if (containsCount > 2)
                throw new InvalidOperationException("Non-convex polygon");

            // With nothing strictly above, the whole polygon is returned as the below part. This
            // is the same instance, not a copy, and the reverse case is handled the same way.
            if (aboveCount == 0)
            {
                above = null;
                below = this;
                return;
            }

            if (belowCount == 0)
            {
                above = this;
                below = null;
                return;
            }

            var pointsAbove = new List<Vertex>();
            var pointsBelow = new List<Vertex>();
            var signPrev = signs[0];
            // Walks the edges starting with 0→1 and ending with the closing edge (n-1)→0, so
            // vertex 0 is added last. signs[0] acts as the sign of the previous vertex on the
            // first step.
            for (var i = 1; i <= VertexCount; i++)
            {
                var index = i % VertexCount;

                if (signs[index] == 0)
                {
                    pointsAbove.Add(Vertices[index]);
                    pointsBelow.Add(Vertices[index]);
                    signPrev = 0;
                    continue;
                }

                // A product of -1 is the only case where the edge crosses the plane. A previous
                // on-plane vertex (sign 0) never triggers a cut.
                if (signs[index] * signPrev != -1)
                {
                    if (signs[index] > 0)
                        pointsAbove.Add(Vertices[index]);
                    else
                        pointsBelow.Add(Vertices[index]);
                    signPrev = signs[index];
                    continue;
                }

                var p0 = Vertices[i - 1].Point;
                var p1 = Vertices[index].Point;

                var intersection = plane.GetIntersection(new Segment(p0, p1));

                if (!intersection.HasValue)
                    throw new InvalidOperationException("Plane must intersect the segment");

                // t is the fraction of the edge length from p0 to the hit point. When cutting the
                // unit square along x = 0.5, the edge (0,0)→(1,0) gives t = 0.5, and the above
                // polygon becomes (0.5,0), (1,0), (1,1), (0.5,1).
                var t = math.sqrt(math.lengthsq(intersection.Value - p0) / math.lengthsq(p1 - p0));
                var vertex = Vertex.Lerp(ref Vertices[i - 1], ref Vertices[index], t);
                // The interpolated vertex goes into both lists, so the two pieces share the cut
                // edge and each keeps the original winding.
                pointsAbove.Add(vertex);
                pointsBelow.Add(vertex);
                if (signs[index] > 0)
                    pointsAbove.Add(Vertices[index]);
                else
                    pointsBelow.Add(Vertices[index]);
                signPrev = signs[index];
            }

            above = new Polygon<T>(pointsAbove.ToArray(), Surface);
            below = new Polygon<T>(pointsBelow.ToArray(), Surface);
        }
    }
}
