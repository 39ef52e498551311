using System.Xml.Linq;
using Unity.Mathematics;
using UnityEngine;

namespace privivio
{
    /// <summary>
    /// A polygon corner; Transform changes it in place.
    /// </summary>
    public struct Vertex
    {
        public float3 Point { get; private set; }
        public float3 Normal { get; private set; }
        public float2 Uv { get; private set; }
        public Color Color { get; private set; }

        public Vertex(float3 point, float3 normal, float2 uv, Color color)
        {
            Point = point;
            Normal = normal;
            Uv = uv;
            Color = color;
        }

        /// <summary>
        /// Reads the element written by Save.
        /// </summary>
        public Vertex(XElement element)
        {
            Point = element.Element("Point").LoadVector3();
            Normal = element.Element("Normal").LoadVector3();
            Uv = element.Element("Uv").LoadVector2();
            Color = element.Element("Color").LoadColor();
        }

        public void Save(XElement parent, int index)
        {
            var element = parent.AppendElement("Vertex", null, "index", index.ToString());
            element.AppendElement("Point", (Vector3)Point);
            element.AppendElement("Normal", (Vector3)Normal);
            element.AppendElement("Uv", Uv);
            element.AppendElement("Color", Color);
        }

        /// <summary>
        /// t = 0 gives a and t = 1 gives b; the normal is renormalized.
        /// </summary>
        public static Vertex Lerp(ref Vertex a, ref Vertex b, float t)
        {
            return new Vertex(math.lerp(a.Point, b.Point, t), math.normalizesafe(math.lerp(a.Normal, b.Normal, t)),
                math.lerp(a.Uv, b.Uv, t), UnityEngine.Color.Lerp(a.Color, b.Color, t));
        }

        /// <summary>
        /// The point is scaled, rotated, then translated; the normal is only rotated.
        /// </summary>
        public void Transform(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Point = position + rotation * Vector3.Scale(Point, scale);
            Normal = rotation * Normal;
        }
    }
}
