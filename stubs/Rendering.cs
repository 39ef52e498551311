// Stand-in for the engine, written for this project: meshes, textures, shaders, materials,
// compute buffers, Graphics, Gizmos and Debug drawing. Nothing is rendered: procedural draws,
// gizmo lines and spheres and debug lines are recorded in EngineDriver's lists for the last
// frame, buffers keep the data given to them, and texture copies copy pixels.
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Unity.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Meshes, textures and compute buffers keep copies of the data given to them. Material.SetPass
    /// stores the material and pass in static fields that Graphics.DrawProceduralNow then reads, so
    /// SetPass must come first: a draw with no earlier successful SetPass records a null shader and
    /// pass -1. Each recorded draw holds the arrays last passed to SetData on every buffer bound
    /// through SetBuffer, and null for a buffer that was never filled or was disposed.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed class Mesh : Object
    {
        Vector3[] meshVertices = new Vector3[0];
        Vector3[] meshNormals = new Vector3[0];
        readonly List<(int[] indices, MeshTopology topology)> subMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };

        public bool isReadable { get; private set; } = true;

        // The engine hands out copies of the mesh arrays.
        public Vector3[] vertices
        {
            get => (Vector3[])meshVertices.Clone();
            set => meshVertices = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])meshNormals.Clone();
            set => meshNormals = (Vector3[])value.Clone();
        }

        // Setting triangles leaves one submesh with Triangles topology.
        public int[] triangles
        {
            get => (int[])subMeshes[0].indices.Clone();
            set
            {
                subMeshes.Clear();
                subMeshes.Add(((int[])value.Clone(), MeshTopology.Triangles));
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value)
                {
                    subMeshes.RemoveAt(subMeshes.Count - 1);
                }
                while (subMeshes.Count < value)
                {
                    subMeshes.Add((new int[0], MeshTopology.Triangles));
                }
            }
        }

        /// <summary>
        /// A submesh index past the end grows subMeshCount here. Unity instead reports an error,
        /// and subMeshCount must be raised first.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh >= subMeshCount)
            {
                subMeshCount = submesh + 1;
            }
            subMeshes[submesh] = ((int[])indices.Clone(), topology);
        }

        public MeshTopology GetTopology(int submesh) => subMeshes[submesh].topology;

        public void GetVertices(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(meshVertices);
        }

        public void GetIndices(List<int> result, int submesh)
        {
            result.Clear();
            result.AddRange(subMeshes[submesh].indices);
        }

        /// <summary>
        /// This only clears isReadable, and the getters still return the data afterwards. In Unity,
        /// reading the arrays of a mesh that is no longer readable gives an error.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                isReadable = false;
            }
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public abstract class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }

        internal abstract Color32[] Pixels(int element);
    }

    public sealed class Texture2D : Texture
    {
        readonly Color32[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // The stand-in keeps 32-bit pixels only.
        public TextureFormat format => TextureFormat.RGBA32;

        internal override Color32[] Pixels(int element) => pixels;
    }

    public sealed class Texture2DArray : Texture
    {
        readonly Color32[][] slices;

        public int depth => slices.Length;

        /// <summary>
        /// textureFormat and mipChain are ignored, so every slice is a single level of Color32
        /// pixels. Unity creates the array in the given format and with a mip chain when asked.
        /// </summary>
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            slices = new Color32[depth][];
            for (var i = 0; i < depth; i++)
            {
                slices[i] = new Color32[width * height];
            }
        }

        public Color32[] GetPixels32(int arrayElement) => (Color32[])slices[arrayElement].Clone();

        internal override Color32[] Pixels(int element) => slices[element];
    }

    public sealed class Shader : Object
    {
        static Dictionary<string, int> passCounts;

        internal int passCount;

        Shader()
        {
        }

        // As in the engine, only shaders shipped with the build are found: here a *.shader file in
        // the output folder declaring `Shader "name"`; its pass count is its number of Pass blocks.
        public static Shader Find(string name)
        {
            if (passCounts == null)
            {
                passCounts = new Dictionary<string, int>();
                var folders = new[]
                {
                    AppDomain.CurrentDomain.BaseDirectory,
                    Path.GetDirectoryName(new Uri(typeof(Shader).Assembly.CodeBase).LocalPath)
                };
                foreach (var folder in folders)
                {
                    foreach (var file in Directory.GetFiles(folder, "*.shader", SearchOption.AllDirectories))
                    {
                        var source = File.ReadAllText(file);
                        var declaration = Regex.Match(source, "\\bShader\\s+\"([^\"]+)\"");
                        if (declaration.Success && !passCounts.ContainsKey(declaration.Groups[1].Value))
                        {
                            passCounts[declaration.Groups[1].Value] = Regex.Matches(source, "\\bPass\\b").Count;
                        }
                    }
                }
            }
            return passCounts.TryGetValue(name, out var passes) ? new Shader { name = name, passCount = passes } : null;
        }
    }

    public class Material : Object
    {
        internal static Material currentPassMaterial;
        internal static int currentPass;

        public Shader shader { get; }

        public Material(Shader shader)
        {
            // The engine refuses a null (or destroyed) shader.
            if (shader == null)
            {
                throw new ArgumentNullException(nameof(shader));
            }
            this.shader = shader;
        }

        internal readonly Dictionary<string, ComputeBuffer> buffers = new Dictionary<string, ComputeBuffer>();

        // Colours, textures and keywords are not kept: nothing is rendered. Buffers are kept so a
        // draw call records the data it would read.
        public void SetColor(string name, Color value)
        {
        }

        public void SetBuffer(string name, ComputeBuffer value)
        {
            buffers[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
        }

        public void EnableKeyword(string keyword)
        {
        }

        // Selects the pass used by the following Graphics.DrawProceduralNow; false if the shader has no such pass.
        public bool SetPass(int pass)
        {
            if (pass >= shader.passCount)
            {
                return false;
            }
            currentPassMaterial = this;
            currentPass = pass;
            return true;
        }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        internal Array data;

        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            this.stride = stride;
        }

        public void SetData<T>(NativeArray<T> data) where T : unmanaged
        {
            if (data.Length > count)
            {
                throw new ArgumentException($"SetData: {data.Length} elements do not fit in a buffer of {count}");
            }
            var copy = new T[data.Length];
            for (var i = 0; i < copy.Length; i++)
            {
                copy[i] = data[i];
            }
            this.data = copy;
        }

        public void Dispose()
        {
            data = null;
        }
    }

    public static class Graphics
    {
        public static void DrawProceduralNow(MeshTopology topology, int vertexCount, int instanceCount = 1)
        {
            var material = Material.currentPassMaterial;
            EngineDriver.DrawCalls.Add(new DrawCall
            {
                shader = material?.shader.name,
                pass = material == null ? -1 : Material.currentPass,
                topology = topology,
                vertexCount = vertexCount,
                instanceCount = instanceCount,
                buffers = material?.buffers.ToDictionary(b => b.Key, b => b.Value.data)
            });
        }

        /// <summary>
        /// srcMip and dstMip are ignored and sizes are not compared: the copy fills the destination
        /// element from the start of the source pixels. Unity copies the named mip level and
        /// requires compatible sizes and formats.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            var target = dst.Pixels(dstElement);
            Array.Copy(src.Pixels(srcElement), target, target.Length);
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // Recorded in world space: Gizmos.matrix applied.
        public static void DrawLine(Vector3 from, Vector3 to)
        {
            EngineDriver.GizmoLines.Add((matrix.MultiplyPoint3x4(from), matrix.MultiplyPoint3x4(to), color));
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
            var worldCenter = matrix.MultiplyPoint3x4(center);
            var worldRadius = (matrix.MultiplyPoint3x4(center + new Vector3(radius, 0, 0)) - worldCenter).magnitude;
            EngineDriver.GizmoSpheres.Add((worldCenter, worldRadius, color));
        }
    }

    public static class Debug
    {
        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
            EngineDriver.DebugLines.Add((start, end, color));
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
    }
}

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
    }
}
