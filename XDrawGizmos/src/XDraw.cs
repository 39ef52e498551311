/*
 * Provides a static immediate-mode API for debug drawing that runs in both edit mode and play
 * mode. Each shape call breaks its shape into lines, points, icons or solid triangles and appends
 * them to renderers held by one XDraw component, found or created on first use, together with the
 * current color, thickness and matrix index. Update clears every renderer and resets the matrix
 * list to identity; OnRenderObject then uploads that list to a compute buffer and renders each
 * non-empty renderer. Push and Pop save and restore the static matrix, color, thickness and radii
 * on stacks that OnEnable recreates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace XDrawGizmos
{
    [ExecuteInEditMode]
    [DefaultExecutionOrder(-100)]
    public unsafe partial class XDraw : MonoBehaviour
    {
        /// <summary>
        /// Source images for the icon array. OnEnable copies them into iconArray, so changes here
        /// take effect only on the next enable.
        /// </summary>
        public Texture2D[] iconTextures;
        /// <summary>
        /// Per-frame list of transforms. Entry 0 is identity after OnEnable and after each Update.
        /// Every primitive stores the index of the entry that was current when it was appended, so
        /// one upload of this list serves all renderers.
        /// </summary>
        UnsafeBuffer<Matrix4x4> matrices = new();

        /// <summary>
        /// OnRenderObject walks this list in order, so solid triangles are drawn before lines,
        /// points, icons and the batched renderers.
        /// </summary>
        List<BaseRenderer> renderers = new();
        /// <summary>
        /// Save stacks for Push and Pop. They are static but are created in OnEnable, so each
        /// enable drops any state that was pushed and never popped.
        /// </summary>
        static Stack<Matrix4x4> matricesStack;
        static Stack<Color32> colors;
        static Stack<float> thicknesses;
        static Stack<float> radiuses, radiuses3d;

        /// <summary>
        /// Last value given to Matrix. The setter compares against it to skip appending duplicates,
        /// and it is reset to identity together with the list.
        /// </summary>
        static Matrix4x4 matrix;

        /// <summary>
        /// Holds the matrix list on the GPU. It starts with room for 4 entries and is grown in
        /// OnRenderObject to fit the frame's list.
        /// </summary>
        ComputeBuffer matrixBuffer;

        /// <summary>
        /// Each renderer collects one kind of primitive for the current frame. There is one batched
        /// renderer for each combination of index type (Line32 or Line16) and position type
        /// (Vector3 or Vector4) that the Points and Lines overloads accept.
        /// </summary>
        TriangleRenderer triangles;
        LineRenderer lines;
        PointRenderer points;
        IconRenderer icons;
        BatchedLineRenderer<Line32, Vector3> batchedLinesI32V3;
        BatchedLineRenderer<Line16, Vector3> batchedLinesI16V3;
        BatchedLineRenderer<Line32, Vector4> batchedLinesI32V4;
        BatchedLineRenderer<Line16, Vector4> batchedLinesI16V4;
        BatchedPointRenderer<Vector3> batchedPointsV3;
        BatchedPointRenderer<Vector4> batchedPointsV4;

        /// <summary>
        /// Built from iconTextures in OnEnable and passed to the icon renderer. It is null when
        /// there are no icons or the first texture is null.
        /// </summary>
        public Texture2DArray iconArray;
        /// <summary>
        /// Reading or writing this static wrapper goes through Instance, so it can create the
        /// component. The value is read in OnRenderObject, so it applies to everything drawn that
        /// frame, not to single primitives.
        /// </summary>
        public static bool DoubleSidedGeometry { get => Instance.doubleSidedGeometry; set => Instance.doubleSidedGeometry = value; }
        public bool doubleSidedGeometry = true;
        public static bool VisibleThroughObstacles { get => Instance.visibleThroughObstacles; set => Instance.visibleThroughObstacles = value; }
        public bool visibleThroughObstacles = true;
        /// <summary>
        /// Defaults used by the overloads that take no color, radius or thickness. They are static,
        /// so they outlive any instance, and OnEnable resets them.
        /// </summary>
        public static Color32 Color { get; set; }
        public static float Radius { get; set; }
        public static float Radius3D { get; set; }
        public static float Thickness { get; set; }
        /// <summary>
        /// Only a changed matrix is appended, so repeated assignments of the same value do not grow
        /// the buffer. Draw calls record matrices.Size - 1, meaning each primitive uses whichever
        /// matrix was set most recently. Instance is touched before the comparison, so the OnEnable
        /// of an autocreated component cannot reset the matrix after it.
        /// </summary>
        public static Matrix4x4 Matrix { get => matrix; set { var xdraw = Instance; if (!value.Equals(matrix)) { matrix = value; xdraw.matrices.Append(value); } } }

#pragma warning disable
        /// <summary>
        /// Scratch lists reused by Mesh(Mesh), so reading a mesh does not allocate new lists on
        /// every call.
        /// </summary>
        static readonly List<Vector3> vertices = new();
        static readonly List<int> indices = new();
#pragma warning restore

        /// <summary>
        /// Saves the current matrix, color, thickness and both radii as one set. Pair each call
        /// with Pop.
        /// </summary>
        public static void Push()
        {
            // Touching Instance first ensures OnEnable has created the stacks before the first
            // push.
            _ = Instance;
            matricesStack.Push(Matrix);
            colors.Push(Color);
            thicknesses.Push(Thickness);
            radiuses.Push(Radius);
            radiuses3d.Push(Radius3D);
        }

        /// <summary>
        /// Restores the set saved by the latest Push. Assigning Matrix appends a list entry only if
        /// the restored matrix differs, and primitives already drawn keep the index they recorded.
        /// Popping more often than pushing makes Stack.Pop throw InvalidOperationException.
        /// </summary>
        public static void Pop()
        {
            Matrix = matricesStack.Pop();
            Color = colors.Pop();
            Thickness = thicknesses.Pop();
            Radius = radiuses.Pop();
            Radius3D = radiuses3d.Pop();
        }

        /// <summary>
        /// Every icon goes into one array slice with the size and format of the first texture.
        /// Graphics.CopyTexture needs matching sizes and compatible formats, so all icons should
        /// match textures[0].
        /// Returns null if there are no icons or the first entry is null.
        /// </summary>
        static Texture2DArray CreateTextureArray(Texture2D[] textures)
        {
            if (textures == null || textures.Length == 0 || textures[0] == null) { return null; }
            var width = textures[0].width;
            var height = textures[0].height;

            // Reading each texture's size throws for a null entry after the first, before the
            // array is allocated.
            for (var i = 1; i < textures.Length; i++)
            {
                _ = textures[i].width;
                _ = textures[i].height;
            }

            // One mip level and clamped wrapping. There is one slice per texture in array order,
            // so slice i holds textures[i].
            var textureArray = new Texture2DArray(width, height, textures.Length, textures[0].format, false) { wrapMode = TextureWrapMode.Clamp };

            for (var i = 0; i < textures.Length; i++)
            {
                // GPU-side copy of mip 0 of texture i into slice i.
                Graphics.CopyTexture(textures[i], 0, 0, textureArray, i, 0);
            }

            // The name shows the slice count, for example "Icon Array (3)" for three textures.
            textureArray.name = $"Icon Array ({textures.Length})";

            return textureArray;
        }

        /// <summary>
        /// Cached singleton. It may hold a destroyed component, which Instance detects through
        /// Unity's overloaded ==.
        /// </summary>
        static XDraw instance;

        /// <summary>
        /// False from OnDisable until the end of the next OnEnable, so OnRenderObject never touches
        /// disposed buffers.
        /// </summary>
        bool isReadyToRender;

        /// <summary>
        /// Builds all GPU resources and renderers, then resets the static drawing state. It can run
        /// from inside Instance, in the middle of another script's draw call, because AddComponent
        /// enables the new component at once.
        /// </summary>
        void OnEnable()
        {
            // Rebuilt on each enable; OnDisable destroys the previous array.
            iconArray = CreateTextureArray(iconTextures);

            // The stride is the size of one Matrix4x4 (16 floats, 64 bytes). The count of 4 is
            // only a starting size, which EnsureCapacity grows when rendering.
            matrixBuffer = new ComputeBuffer(4, Marshal.SizeOf<Matrix4x4>()) { name = "Matrices" };

            // Each renderer is given a shader name. The four batched line renderers share one name
            // and differ only in their type arguments, as do the two batched point renderers.
            lines = new LineRenderer("XDraw/Line");
            points = new PointRenderer("XDraw/Point");
            icons = new IconRenderer("XDraw/Icon", iconArray);
            triangles = new TriangleRenderer("XDraw/Triangle");

            batchedLinesI32V3 = new BatchedLineRenderer<Line32, Vector3>("XDraw/BatchedLines");
            batchedLinesI16V3 = new BatchedLineRenderer<Line16, Vector3>("XDraw/BatchedLines");
            batchedLinesI32V4 = new BatchedLineRenderer<Line32, Vector4>("XDraw/BatchedLines");
            batchedLinesI16V4 = new BatchedLineRenderer<Line16, Vector4>("XDraw/BatchedLines");
            batchedPointsV3 = new BatchedPointRenderer<Vector3>("XDraw/BatchedPoints");
            batchedPointsV4 = new BatchedPointRenderer<Vector4>("XDraw/BatchedPoints");
            // This insertion order is the draw order in OnRenderObject. OnDisable clears the list,
            // so re-enabling adds no duplicates.
            renderers.Add(triangles);
            renderers.Add(lines);
            renderers.Add(points);
            renderers.Add(icons);
            renderers.Add(batchedLinesI32V3);
            renderers.Add(batchedLinesI16V3);
            renderers.Add(batchedLinesI32V4);
            renderers.Add(batchedLinesI16V4);
            renderers.Add(batchedPointsV3);
            renderers.Add(batchedPointsV4);

            // New stacks on each enable discard anything left over from an earlier Push without a
            // matching Pop.
            radiuses = new Stack<float>();
            radiuses3d = new Stack<float>();
            matricesStack = new Stack<Matrix4x4>();
            colors = new Stack<Color32>();
            thicknesses = new Stack<float>();
            // Defaults are white, thickness 1, point radius 2 and 3D point radius 0.05.
            Color = UnityEngine.Color.white;
            Thickness = 1;
            Radius = 2f;
            Radius3D = 0.05f;
            // The list starts with identity at index 0, as Update leaves it, so a component created
            // during another script's Update draws that frame like any later one.
            matrices.Clear();
            matrices.Append(Matrix4x4.identity);
            matrix = Matrix4x4.identity;

            // Set last, after every buffer and renderer exists.
            isReadyToRender = true;
        }

        /// <summary>
        /// Releases everything OnEnable created. Turning rendering off first keeps OnRenderObject
        /// from using the disposed buffers.
        /// </summary>
        void OnDisable()
        {
            isReadyToRender = false;
            if (iconArray != null)
            {
                // Object.Destroy is not allowed outside play mode, so edit-mode teardown under
                // ExecuteInEditMode uses DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(iconArray);
                }
                else
                {
                    DestroyImmediate(iconArray);
                }
            }

            iconArray = null;
            // Left disposed rather than nulled; OnEnable creates a new buffer before rendering is
            // turned back on.
            matrixBuffer.Dispose();
            foreach (var renderer in renderers)
            {
                renderer.Dispose();
            }
            // Emptied so the next OnEnable starts again with exactly the ten renderers it adds.
            renderers.Clear();
        }

        /// <summary>
        /// Starts a new frame of drawing. DefaultExecutionOrder(-100) runs this before scripts with
        /// the default order 0, so their draw calls in Update are kept and rendered. Calls from
        /// scripts ordered earlier than -100 are wiped here.
        /// </summary>
        void Update()
        {
            foreach (var renderer in renderers) { renderer.Clear(); }
            matrices.Clear();
            // Restores the rule that index 0 is identity, so Size - 1 is 0 until Matrix is
            // assigned.
            matrices.Append(Matrix4x4.identity);
            matrix = Matrix4x4.identity;
        }

        /// <summary>
        /// Unity calls this after a camera renders the scene, once per camera, so the same frame
        /// data can be drawn several times without being cleared in between.
        /// </summary>
        void OnRenderObject()
        {
            if (!isReadyToRender) { return; }
            // Skips the upload and all draws when no renderer holds anything this frame.
            var isEmpty = true;
            foreach (var renderer in renderers)
            {
                isEmpty &= renderer.Size == 0;
            }

            if (isEmpty) { return; }

            // Grows the GPU buffer to the matrix count, capped at 2048 * 32 = 65536 entries, then
            // uploads the whole list.
            BaseRenderer.EnsureCapacity(ref matrixBuffer, Mathf.Min(matrices.Size, 2048 * 32));
            matrixBuffer.SetData(matrices.AsNativeArray());

            foreach (var renderer in renderers)
            {
                // Empty renderers are skipped. All others bind the same matrix buffer, because
                // their primitives store indices into it.
                if (renderer.Size == 0) { continue; }
                renderer.SetBuffers(matrixBuffer);
                // Both flags are read from the instance fields at render time.
                renderer.Render(VisibleThroughObstacles, DoubleSidedGeometry);
            }
        }

        /// <summary>
        /// Returns a unit vector perpendicular to v, because (v.z, 0, -v.x) has a zero dot product
        /// with v. For v = (3, 5, 4) the candidate is (4, 0, -3), of length 5, so the result is
        /// (0.8, 0, -0.6).
        /// </summary>
        public static Vector3 GetArbitraryPerpendicular(in Vector3 v)
        {
            var normal = new Vector3(v.z, 0, -v.x);
            var magnitude = normal.magnitude;
            // 1.1754944e-38 is the smallest normal float. When v lies on the y axis or is zero,
            // the candidate collapses, and (1, 0, 0), which is perpendicular to y, is returned. A
            // NaN magnitude also fails the test and returns here.
            if (!(magnitude > 1.1754944e-38f))
            {
                return new Vector3(1, 0, 0);
            }

            return normal / magnitude;
        }

        /// <summary>
        /// Draws every submesh according to its own topology, with triangles and quads as outlines.
        /// Vertices are fetched for the whole mesh, so drawVertices draws every mesh vertex once
        /// per non-point submesh, not only the vertices that submesh uses.
        /// </summary>
        public static void Mesh(Mesh mesh, bool drawVertices = false)
        {
            var subMeshCount = mesh.subMeshCount;
            for (var sub = 0; sub < subMeshCount; sub++)
            {
                var meshTopology = mesh.GetTopology(sub);
                // Fills the shared static lists. The call below reads them before the next submesh
                // refills them.
                mesh.GetVertices(vertices);
                mesh.GetIndices(indices, sub);

                Mesh(vertices, indices, meshTopology);
                // Point topology is skipped because the call above already drew its indexed
                // vertices as points.
                if (drawVertices && meshTopology != MeshTopology.Points)
                {
                    for (var j = 0; j < vertices.Count; j++)
                    {
                        Point(vertices[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Reads indices in groups that match the topology and draws each group through the outline
        /// helpers, so triangles and quads come out as edges, not filled.
        /// </summary>
        public static void Mesh(IList<Vector3> vertices, IList<int> indices, MeshTopology topology)
        {
            switch (topology)
            {
                case MeshTopology.Triangles:
                    // Each triple becomes three lines, so an edge shared by neighbouring triangles
                    // is drawn twice.
                    for (var i = 0; i < indices.Count; i += 3)
                    {
                        var a = vertices[indices[i]];
                        var b = vertices[indices[i + 1]];
                        var c = vertices[indices[i + 2]];
                        Triangle(in a, in b, in c);
                    }
                    return;
                case MeshTopology.Quads:
                    for (var i = 0; i < indices.Count; i += 4)
                    {
                        var a = vertices[indices[i]];
                        var b = vertices[indices[i + 1]];
                        var c = vertices[indices[i + 2]];
                        var d = vertices[indices[i + 3]];
                        Quad(in a, in b, in c, in d);
                    }
                    return;
                case MeshTopology.Lines:
                    for (var i = 0; i < indices.Count; i += 2)
                    {
                        var a = vertices[indices[i]];
                        var b = vertices[indices[i + 1]];
                        Line(in a, in b);
                    }
                    return;
                // Consecutive indices are joined, so n indices give n - 1 lines. indices[0] is
                // read first, so this case needs at least one index.
                case MeshTopology.LineStrip:
                    var start = vertices[indices[0]];
                    for (var i = 1; i < indices.Count; i++)
                    {
                        var end = vertices[indices[i]];
                        Line(in start, in end);
                        start = end;
                    }
                    return;
                case MeshTopology.Points:
                    for (var i = 0; i < indices.Count; i++)
                    {
                        Point(vertices[indices[i]]);
                    }
                    return;
            }
        }

        /// <summary>
        /// Uses the static Color, with head length and head radius both at 0.2.
        /// </summary>
        public static void Arrow(in Vector3 start, in Vector3 end)
        {
            Arrow(in start, in end, Color);
        }

        public static void Arrow(in Vector3 start, in Vector3 end, Color32 color)
        {
            Arrow(in start, in end, 0.2f, 0.2f, color);
        }

        /// <summary>
        /// The head takes relativeHeadLength of the total length, and its radius is
        /// relativeHeadRadius of the head length. For start (0,0,0), end (10,0,0) and both set to
        /// 0.2: the length is 10, the head length is 2, the shaft ends at (8,0,0) and the head
        /// radius is 0.4.
        /// </summary>
        public static void Arrow(in Vector3 start, in Vector3 end, float relativeHeadLength, float relativeHeadRadius, Color32 color)
        {
            var magnitude = (end - start).magnitude;
            var unitDirection = (end - start) / magnitude;
            var headLength = magnitude * relativeHeadLength;
            var shaftEnd = end - unitDirection * headLength;
            Line(in start, in shaftEnd, color);
            ArrowHead(in end, in unitDirection, headLength, headLength * relativeHeadRadius, color);
        }

        /// <summary>
        /// Builds a solid square pyramid with its apex at end. The four base corners sit radius
        /// away from baseCenter along side and upside. direction must be unit length, because the
        /// base is placed length * direction behind end, and upside only has length radius when
        /// direction is a unit vector perpendicular to side.
        /// </summary>
        public static void ArrowHead(in Vector3 end, in Vector3 direction, float length, float radius, Color32 color)
        {
            var side = GetArbitraryPerpendicular(direction) * radius;
            var upside = Vector3.Cross(direction, side);

            var baseCenter = end - length * direction;
            var side1 = baseCenter + side;
            var side2 = baseCenter - side;
            var upper1 = baseCenter + upside;
            var upper2 = baseCenter - upside;

            // Two triangles close the square base; the four after them form the sides that meet at
            // end.
            SolidTriangle(in side1, in upper2, in upper1, color);
            SolidTriangle(in upper2, in side2, in upper1, color);
            SolidTriangle(in side2, in upper2, in end, color);
            SolidTriangle(in upper2, in side1, in end, color);
            SolidTriangle(in side1, in upper1, in end, color);
            SolidTriangle(in upper1, in side2, in end, color);
        }

        public static void Triangle(in Vector3 a, in Vector3 b, in Vector3 c)
        {
            Triangle(in a, in b, in c, Color);
        }

        /// <summary>
        /// Outline only, as three lines; SolidTriangle draws a filled triangle.
        /// </summary>
        public static void Triangle(in Vector3 a, in Vector3 b, in Vector3 c, Color32 color)
        {
            Line(in a, in b, color);
            Line(in b, in c, color);
            Line(in c, in a, color);
        }

        public static void Quad(in Vector3 a, in Vector3 b, in Vector3 c, in Vector3 d)
        {
            Quad(in a, in b, in c, in d, Color);
        }

        /// <summary>
        /// Edges follow argument order, so corners must be given around the perimeter. The order a,
        /// c, b, d gives two crossing edges.
        /// </summary>
        public static void Quad(in Vector3 a, in Vector3 b, in Vector3 c, in Vector3 d, Color32 color)
        {
            Line(in a, in b, color);
            Line(in b, in c, color);
            Line(in c, in d, color);
            Line(in d, in a, color);
        }

        public static void Poly(bool closed, params Vector3[] points)
        {
            Poly(closed, points, Color);
        }

        public static void Poly(bool closed, IList<Vector3> points)
        {
            Poly(closed, points, Color);
        }

        /// <summary>
        /// Fewer than two points draws nothing. With closed, one more line joins the last point
        /// back to the first; for three points this gives a triangle outline.
        /// </summary>
        public static void Poly(bool closed, IList<Vector3> points, Color32 color)
        {
            if (points.Count < 2) { return; }
            var previous = points[0];
            var vertex = Vector3.zero;
            for (var i = 1; i < points.Count; i++)
            {
                vertex = points[i];
                Line(in previous, in vertex, color);
                previous = vertex;
            }

            if (closed)
            {
                Line(in vertex, points[0], color);
            }
        }

        public static void Sphere(in Vector3 center, float radius)
        {
            Sphere(in center, radius, Color);
        }

        /// <summary>
        /// Three great circles in the xy, xz and yz planes. The arguments never rotate them; only
        /// Matrix does.
        /// </summary>
        public static void Sphere(in Vector3 center, float radius, Color32 color)
        {
            Circle(center, new Vector3(0, 0, 1), radius, color);
            Circle(center, new Vector3(0, 1, 0), radius, color);
            Circle(center, new Vector3(1, 0, 0), radius, color);
        }

        public static void Hemisphere(in Vector3 center, in Vector3 axis, float radius)
        {
            Hemisphere(in center, in axis, radius, Color);
        }

        /// <summary>
        /// Draws the rim circle around axis plus two half-circle arcs in perpendicular planes. Both
        /// arcs start on the rim and pass through center + radius * axis at their midpoint, so the
        /// dome points along axis. Capsule passes each end's outward direction as axis.
        /// </summary>
        public static void Hemisphere(in Vector3 center, in Vector3 axis, float radius, Color32 color)
        {
            var normal = axis.normalized;
            var from = GetArbitraryPerpendicular(in normal);
            var side = Vector3.Cross(from, normal);
            Circle(in center, in normal, radius, color);
            // Each half-turn arc uses ceil(16 * π / π) = 16 segments.
            Arc(in center, in from, -side, radius, Mathf.PI, color);
            Arc(in center, in side, from, radius, Mathf.PI, color);
        }

        public static void Cylinder(in Vector3 start, in Vector3 end, float radius)
        {
            Cylinder(in start, in end, radius, Color);
        }

        /// <summary>
        /// Circles at start and end, joined by four lines a quarter turn apart around the axis.
        /// </summary>
        public static void Cylinder(in Vector3 start, in Vector3 end, float radius, Color32 color)
        {
            var aimVector = end - start;
            Circle(in start, in aimVector, radius, color);
            Circle(in end, in aimVector, radius, color);

            var rotation = Quaternion.AngleAxis(90, aimVector.normalized);
            var direction = radius * GetArbitraryPerpendicular(in aimVector);
            // The first line is already rotated a quarter turn. After four steps all four
            // positions are covered, including the starting offset.
            for (var i = 0; i < 4; i++)
            {
                var offset = rotation * direction;
                var a = start + offset;
                var b = end + offset;
                Line(in a, in b, color);
                direction = offset;
            }
        }

        public static void Capsule(in Vector3 start, in Vector3 end, float radius)
        {
            Capsule(in start, in end, radius, Color);
        }

        public static void Capsule(in Vector3 start, in Vector3 end, float radius, Color32 color)
        {
            // start and end are the outer tips. The hemisphere centers are moved radius inward, so
            // the caps reach back out to the tips. For start (0,0,0), end (0,5,0) and radius 1,
            // the centers are (0,1,0) and (0,4,0), and the side lines have length 3.
            var aimVector = end - start;
            var magnitude = aimVector.magnitude;
            var unitDirection = aimVector / magnitude;

            var headCenter = start + unitDirection * radius;
            var tailCenter = end - unitDirection * radius;

            var rotation = Quaternion.AngleAxis(90, unitDirection);
            var direction = radius * GetArbitraryPerpendicular(in unitDirection);
            for (var i = 0; i < 4; i++)
            {
                var offset = rotation * direction;
                var a = headCenter + offset;
                var b = tailCenter + offset;
                Line(in a, in b, color);
                direction = offset;
            }

            Hemisphere(in tailCenter, unitDirection, radius, color);
            Hemisphere(headCenter, -unitDirection, radius, color);
        }

        public static void Pyramid(in Vector3 center, in Vector3 top, int sides, float size)
        {
            Pyramid(in center, in top, sides, size, Color);
        }

        public static void Pyramid(in Vector3 center, in Vector3 top, int sides, float size, Color32 color)
        {
            // The base corners lie size away from center, on the plane normal to top - center.
            var rotation = Quaternion.AngleAxis(360f / sides, (top - center).normalized);
            var from = size * GetArbitraryPerpendicular(top - center);
            // Each step draws one base edge and one edge from that corner to top, so sides steps
            // close a base polygon with sides corners. For sides = 4 each step turns 90 degrees.
            for (var i = 0; i < sides; i++)
            {
                var to = rotation * from;
                var a = center + from;
                var b = center + to;
                Line(in a, in b, color);
                Line(in a, in top, color);
                from = to;
            }
        }

        public static void Cone(in Vector3 center, in Vector3 top, float radius)
        {
            Cone(in center, in top, radius, Color);
        }

        /// <summary>
        /// A 32-segment base circle plus four slant lines from quarter points of the rim to top.
        /// side = normal × offset also has length radius, because offset is perpendicular to the
        /// unit normal.
        /// </summary>
        public static void Cone(in Vector3 center, in Vector3 top, float radius, Color32 color)
        {
            var normal = (top - center).normalized;
            var offset = GetArbitraryPerpendicular(in normal) * radius;
            var side = Vector3.Cross(normal, offset);
            Circle(in center, normal, radius, color);

            Line(center + offset, top, color);
            Line(center - offset, top, color);
            Line(center + side, top, color);
            Line(center - side, top, color);
        }

        public static void Circle(in Vector3 center, in Vector3 normal, float radius)
        {
            Circle(in center, in normal, radius, Color);
        }

        /// <summary>
        /// A 32-segment polygon. Each step rotates the offset 360 / 32 = 11.25 degrees about
        /// normal, starting from an arbitrary perpendicular of length radius. The offset is rotated
        /// step by step, so the last point returns to the first only up to float rounding.
        /// </summary>
        public static void Circle(in Vector3 center, in Vector3 normal, float radius, Color32 color)
        {
            const int segments = 32;
            var rotation = Quaternion.AngleAxis(360f / segments, normal.normalized);
            var from = radius * GetArbitraryPerpendicular(in normal);
            for (var i = 0; i < segments; i++)
            {
                var to = rotation * from;
                var a = center + from;
                var b = center + to;
                Line(in a, in b, color);
                from = to;
            }
        }

        public static void Arc(in Vector3 center, in Vector3 normal, in Vector3 from, float radius, float angle)
        {
            Arc(in center, in normal, in from, radius, angle, Color);
        }

        /// <summary>
        /// Draws a polyline starting at the direction from, turned by angle radians about normal,
        /// with 16 segments per half turn. For angle = π/2 that gives ceil(8) = 8 segments of 11.25
        /// degrees, and angle 0 draws nothing. Each point is rotated from startOffset, not from the
        /// previous point, so rounding does not build up. A negative angle turns the other way.
        /// </summary>
        public static void Arc(in Vector3 center, in Vector3 normal, in Vector3 from, float radius, float angle, Color32 color)
        {
            var arcSteps = Mathf.CeilToInt(16f * Mathf.Abs(angle) / Mathf.PI);

            var startOffset = from.normalized * radius;
            var previous = startOffset;
            for (var i = 1; i <= arcSteps; i++)
            {
                // angle * i / arcSteps is in radians, while AngleAxis takes degrees.
                var direction = Quaternion.AngleAxis(angle * i / arcSteps * Mathf.Rad2Deg, normal) * startOffset;
                var a = center + previous;
                var b = center + direction;
                Line(in a, in b, color);
                previous = direction;
            }
        }

        /// <summary>
        /// Draws a yellow point at center and three arrows of length size: blue along forward,
        /// green along up and red along up × forward. For forward (0,0,1) and up (0,1,0) the red
        /// arrow points along (1,0,0). The colors are fixed, the static Color is ignored, and the
        /// point uses the static Radius.
        /// </summary>
        public static void Tripod(in Vector3 center, in Vector3 forward, in Vector3 up, float size)
        {
            var forwardVector = forward.normalized;
            var upVector = up.normalized;
            var right = Vector3.Cross(upVector, forwardVector);
            Point(in center, radius: Radius, UnityEngine.Color.yellow);
            var target = center + forwardVector * size;
            Arrow(center, target, UnityEngine.Color.blue);
            target = center + upVector * size;
            Arrow(center, target, UnityEngine.Color.green);
            target = center + right * size;
            Arrow(center, target, UnityEngine.Color.red);
        }

        /// <summary>
        /// A (1,1,1) grid is exactly the twelve edges of the box from bounds.min to bounds.max.
        /// </summary>
        public static void Bounds(in Bounds bounds)
        {
            Grid(bounds.min, bounds.size, new(1, 1, 1), Color);
        }

        public static void Bounds(in Bounds bounds, Color32 color)
        {
            Grid(bounds.min, bounds.size, new(1, 1, 1), color);
        }

        public static void Box(in Vector3 center, in Vector3 size)
        {
            // center is the middle of the box, so the grid corner is half the size back from it.
            var origin = center - size * 0.5f;
            Grid(origin, in size, new(1, 1, 1), Color);
        }

        public static void Box(in Vector3 center, in Vector3 size, Color32 color)
        {
            var origin = center - size * 0.5f;
            Grid(origin, in size, new(1, 1, 1), color);
        }

        public static void Grid(in Vector3 corner, in Vector3 size, in Vector3Int subdivisions)
        {
            Grid(in corner, in size, in subdivisions, Color);
        }

        /// <summary>
        /// Subdivisions are clamped to at most 1 per axis to pick a case. An axis with 0
        /// subdivisions gives a flat sheet in the plane at that axis's corner coordinate, with
        /// lines at every division of the other two axes. For corner (0,0,0), size (4,0,6) and
        /// subdivisions (2,0,3), that is lines along z at x = 0, 2, 4 and along x at z = 0, 2, 4,
        /// 6: seven lines.
        /// </summary>
        public static void Grid(in Vector3 corner, in Vector3 size, in Vector3Int subdivisions, Color32 color)
        {
            var activeAxes = new Vector3Int(Mathf.Min(1, subdivisions.x), Mathf.Min(1, subdivisions.y), Mathf.Min(1, subdivisions.z));
            var farCorner = corner + size;
            // Flat in x: a sheet in the plane x = corner.x, so size.x is not used.
            if (activeAxes.Equals(new Vector3Int(0, 1, 1)))
            {
                for (var i = 0; i <= subdivisions.z; i++)
                {
                    var z = corner.z + (farCorner.z - corner.z) / subdivisions.z * i;
                    var a = new Vector3(corner.x, corner.y, z);
                    var b = new Vector3(corner.x, farCorner.y, z);
                    Line(in a, in b, color);
                }
                for (var j = 0; j <= subdivisions.y; j++)
                {
                    var y = corner.y + (farCorner.y - corner.y) / subdivisions.y * j;
                    var a = new Vector3(corner.x, y, corner.z);
                    var b = new Vector3(corner.x, y, farCorner.z);
                    Line(in a, in b, color);
                }
            }
            else if (activeAxes.Equals(new Vector3Int(1, 0, 1)))
            {
                // Flat in y: a sheet in the plane y = corner.y.
                for (var i = 0; i <= subdivisions.x; i++)
                {
                    var x = corner.x + (farCorner.x - corner.x) / subdivisions.x * i;
                    var a = new Vector3(x, corner.y, corner.z);
                    var b = new Vector3(x, corner.y, farCorner.z);
                    Line(in a, in b, color);
                }
                for (var j = 0; j <= subdivisions.z; j++)
                {
                    var z = corner.z + (farCorner.z - corner.z) / subdivisions.z * j;
                    var a = new Vector3(corner.x, corner.y, z);
                    var b = new Vector3(farCorner.x, corner.y, z);
                    Line(in a, in b, color);
                }
            }
            else if (activeAxes.Equals(new Vector3Int(1, 1, 0)))
            {
                // Flat in z: a sheet in the plane z = corner.z.
                for (var i = 0; i <= subdivisions.x; i++)
                {
                    var x = corner.x + (farCorner.x - corner.x) / subdivisions.x * i;
                    var a = new Vector3(x, corner.y, corner.z);
                    var b = new Vector3(x, farCorner.y, corner.z);
                    Line(in a, in b, color);
                }
                for (var j = 0; j <= subdivisions.y; j++)
                {
                    var y = corner.y + (farCorner.y - corner.y) / subdivisions.y * j;
                    var a = new Vector3(corner.x, y, corner.z);
                    var b = new Vector3(farCorner.x, y, corner.z);
                    Line(in a, in b, color);
                }
            }
            else
            {
                // Full lattice, also taken for any combination not matched above. Lines run along
                // each axis through every division point of the other two, giving (sx+1)(sz+1) +
                // (sy+1)(sz+1) + (sx+1)(sy+1) lines, which is 12 for (1,1,1).
                for (var i = 0; i <= subdivisions.x; i++)
                {
                    var x = corner.x + (farCorner.x - corner.x) / subdivisions.x * i;
                    for (var j = 0; j <= subdivisions.z; j++)
                    {
                        var z = corner.z + (farCorner.z - corner.z) / subdivisions.z * j;
                        var a = new Vector3(x, corner.y, z);
                        var b = new Vector3(x, farCorner.y, z);
                        Line(in a, in b, color);
                    }
                }
                for (var j = 0; j <= subdivisions.y; j++)
                {
                    var y = corner.y + (farCorner.y - corner.y) / subdivisions.y * j;
                    for (var k = 0; k <= subdivisions.z; k++)
                    {
                        var z = corner.z + (farCorner.z - corner.z) / subdivisions.z * k;
                        var a = new Vector3(corner.x, y, z);
                        var b = new Vector3(farCorner.x, y, z);
                        Line(in a, in b, color);
                    }
                }
                for (var i = 0; i <= subdivisions.x; i++)
                {
                    var x = corner.x + (farCorner.x - corner.x) / subdivisions.x * i;
                    for (var j = 0; j <= subdivisions.y; j++)
                    {
                        var y = corner.y + (farCorner.y - corner.y) / subdivisions.y * j;
                        var a = new Vector3(x, y, corner.z);
                        var b = new Vector3(x, y, farCorner.z);
                        Line(in a, in b, color);
                    }
                }
            }
        }

        public static void Point(in Vector3 center)
        {
            Point(in center, Radius, Color);
        }

        public static void Point(in Vector3 center, Color32 color)
        {
            Point(in center, Radius, color);
        }

        public static void Point(in Vector3 center, float radius)
        {
            Point(in center, radius, Color);
        }

        /// <summary>
        /// Point passes the radius negated and Point3D passes it unchanged. That sign is the only
        /// thing that separates the two in the shared point renderer. The matrix index is that of
        /// the current Matrix.
        /// </summary>
        public static void Point(in Vector3 center, float radius, Color32 color)
        {
            Instance.points.Append(new Point(in center, color, -radius, Instance.matrices.Size - 1));
        }

        /// <summary>
        /// Defaults to Radius3D (0.05 after OnEnable) rather than Radius.
        /// </summary>
        public static void Point3D(in Vector3 center)
        {
            Point3D(in center, Radius3D, Color);
        }

        public static void Point3D(in Vector3 center, Color32 color)
        {
            Point3D(in center, Radius3D, color);
        }

        public static void Point3D(in Vector3 center, float radius)
        {
            Point3D(in center, radius, Color);
        }

        public static void Point3D(in Vector3 center, float radius, Color32 color)
        {
            Instance.points.Append(new Point(in center, color, radius, Instance.matrices.Size - 1));
        }

        public static void Icon(in Vector3 center, int iconIndex, float sizeInPixels)
        {
            Icon(in center, iconIndex, sizeInPixels, Color);
        }

        /// <summary>
        /// The index is stored as -1 - iconIndex, so 0 becomes -1 and 3 becomes -4, negative for
        /// any non-negative index. Icon3D stores iconIndex unchanged.
        /// </summary>
        public static void Icon(in Vector3 center, int iconIndex, float sizeInPixels, Color32 color)
        {
            Instance.icons.Append(new Icon(in center, color, sizeInPixels, -1 - iconIndex, Instance.matrices.Size - 1));
        }

        /// <summary>
        /// Takes iconIndex before the size, but the full overload takes the size first, so the two
        /// arguments are swapped when forwarding.
        /// </summary>
        public static void Icon3D(in Vector3 center, int iconIndex, float sizeInWorldUnits)
        {
            Icon3D(in center, sizeInWorldUnits, iconIndex, Color);
        }

        public static void Icon3D(in Vector3 center, float sizeInWorldUnits, int iconIndex, Color32 color)
        {
            Instance.icons.Append(new Icon(in center, color, sizeInWorldUnits, iconIndex, Instance.matrices.Size - 1));
        }

        public static void Line(in Vector3 start, in Vector3 end)
        {
            Line(in start, in end, Color);
        }

        /// <summary>
        /// The width always comes from the static Thickness; no overload takes a thickness per
        /// line.
        /// </summary>
        public static void Line(in Vector3 start, in Vector3 end, Color32 color)
        {
            Instance.lines.Append(new Line(in start, in end, color, Thickness, Instance.matrices.Size - 1));
        }

        public static void SolidTriangle(in Vector3 a, in Vector3 b, in Vector3 c)
        {
            SolidTriangle(in a, in b, in c, Color);
        }

        /// <summary>
        /// Appends three vertices that share one matrix index, so the triangle renderer receives
        /// vertices in groups of three, and a matrix change can only fall between triangles.
        /// </summary>
        public static void SolidTriangle(in Vector3 a, in Vector3 b, in Vector3 c, Color32 color)
        {
            int matrixIndex = Instance.matrices.Size - 1;
            Instance.triangles.Append(new Vertex(a, color, matrixIndex));
            Instance.triangles.Append(new Vertex(b, color, matrixIndex));
            Instance.triangles.Append(new Vertex(c, color, matrixIndex));
        }

        public static void SolidCircle(in Vector3 center, in Vector3 normal, float radius)
        {
            SolidCircle(in center, in normal, radius, Color);
        }

        /// <summary>
        /// A fan of 32 triangles from center, each spanning 11.25 degrees, starting from an
        /// arbitrary perpendicular scaled to radius.
        /// </summary>
        public static void SolidCircle(in Vector3 center, in Vector3 normal, float radius, Color32 color)
        {
            var from = GetArbitraryPerpendicular(in normal);
            const int segments = 32;
            var rotation = Quaternion.AngleAxis(360f / segments, normal.normalized);
            var previous = radius * from;
            for (var i = 0; i < segments; i++)
            {
                var current = rotation * previous;
                SolidTriangle(center, center + previous, center + current, color);
                previous = current;
            }
        }

        public static void SolidArc(in Vector3 center, in Vector3 normal, Vector3 from, float radius, float angle)
        {
            SolidArc(in center, in normal, in from, radius, angle, Color);
        }

        /// <summary>
        /// Filled version of Arc with the same step count, 16 triangles per half turn. Each
        /// triangle joins center with two consecutive rim points.
        /// </summary>
        public static void SolidArc(in Vector3 center, in Vector3 normal, in Vector3 from, float radius, float angle, Color32 color)
        {
            var arcSteps = Mathf.CeilToInt(16f * Mathf.Abs(angle) / Mathf.PI);

            var startOffset = from.normalized * radius;
            var previous = startOffset;
            for (var i = 1; i <= arcSteps; i++)
            {
                var direction = Quaternion.AngleAxis(angle * i / arcSteps * Mathf.Rad2Deg, normal) * startOffset;
                SolidTriangle(center, center + previous, center + direction, color);
                previous = direction;
            }
        }

        /// <summary>
        /// Appends count positions read from the caller's memory to the batched renderer, with one
        /// color, radius and matrix index for the whole batch. As in Point, a negated radius marks
        /// the non-3D variant.
        /// </summary>
        public static void Points(Vector3* positions, int count, float radius, Color32 color)
        {
            if (count == 0) { return; }
            Instance.batchedPointsV3.AppendMany(positions, count, color, -radius, Instance.matrices.Size - 1);
        }

        public static void Points3D(Vector3* positions, int count, float radius, Color32 color)
        {
            if (count == 0) { return; }
            Instance.batchedPointsV3.AppendMany(positions, count, color, radius, Instance.matrices.Size - 1);
        }

        /// <summary>
        /// Same as the Vector3 version, but Vector4 positions go to their own renderer.
        /// </summary>
        public static void Points(Vector4* positions, int count, float radius, Color32 color)
        {
            if (count == 0) { return; }
            Instance.batchedPointsV4.AppendMany(positions, count, color, -radius, Instance.matrices.Size - 1);
        }

        public static void Points3D(Vector4* positions, int count, float radius, Color32 color)
        {
            if (count == 0) { return; }
            Instance.batchedPointsV4.AppendMany(positions, count, color, radius, Instance.matrices.Size - 1);
        }

        /// <summary>
        /// indices is read as pairs, one pair per line, by reinterpreting the pointer as Line32.
        /// indexCount / 2 rounds down, so 7 indices give 3 lines and an odd last index is ignored.
        /// Unlike Line, the thickness is given per call.
        /// </summary>
        public static void Lines(Vector3* positions, int positionCount, uint* indices, int indexCount, float thickness, Color32 color)
        {
            if (indexCount == 0) { return; }
            Instance.batchedLinesI32V3.AppendMany(positions, positionCount, (Line32*)indices, indexCount / 2, color, thickness, Instance.matrices.Size - 1);
        }

        /// <summary>
        /// 16-bit index variant, using Line16 pairs and its own renderer.
        /// </summary>
        public static void Lines(Vector3* positions, int positionCount, ushort* indices, int indexCount, float thickness, Color32 color)
        {
            if (indexCount == 0) { return; }
            Instance.batchedLinesI16V3.AppendMany(positions, positionCount, (Line16*)indices, indexCount / 2, color, thickness, Instance.matrices.Size - 1);
        }

        public static void Lines(Vector4* positions, int positionCount, uint* indices, int indexCount, float thickness, Color32 color)
        {
            if (indexCount == 0) { return; }
            Instance.batchedLinesI32V4.AppendMany(positions, positionCount, (Line32*)indices, indexCount / 2, color, thickness, Instance.matrices.Size - 1);
        }

        public static void Lines(Vector4* positions, int positionCount, ushort* indices, int indexCount, float thickness, Color32 color)
        {
            if (indexCount == 0) { return; }
            Instance.batchedLinesI16V4.AppendMany(positions, positionCount, (Line16*)indices, indexCount / 2, color, thickness, Instance.matrices.Size - 1);
        }

        /// <summary>
        /// Returns the cached component, otherwise an active one found in the loaded scenes,
        /// otherwise a new GameObject with the component added. AddComponent runs OnEnable before
        /// it returns, so a created instance is ready to draw when assigned.
        /// </summary>
        public static XDraw Instance
        {
            get
            {
                // ReferenceEquals catches a field that was never set. Unity's == also treats a
                // destroyed component as null, so a destroyed instance is replaced too.
                if (ReferenceEquals(instance, null) || instance == null)
                {
                    instance = FindObjectOfType<XDraw>();
                    if (instance == null)
                    {
                        instance = new GameObject("XDraw (autocreated)").AddComponent<XDraw>();
                    }
                }

                return instance;
            }
        }
    }
}
