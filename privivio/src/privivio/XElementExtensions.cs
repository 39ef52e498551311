/*
 * Builds XML by appending child elements and returning each new child so callers can fill it
 * further, and reads back vectors stored as x, y and z attributes.
 */
using System.Xml.Linq;
using Unity.Mathematics;
using UnityEngine;

namespace privivio
{
    public static class XElementExtensions
    {
        public static XElement AppendElement(this XElement parent, string name)
        {
            var node = new XElement(name);
            parent.Add(node);
            return node;
        }

        /// <summary>
        /// attributes are name and value pairs; a null value leaves the element without text.
        /// </summary>
        public static XElement AppendElement(this XElement parent, string name, string value, params string[] attributes)
        {
            var node = parent.AppendElement(name);
            if (value != null)
            {
                node.Value = value;
            }

            // attributes is read as name, value pairs; an odd count throws
            // IndexOutOfRangeException at its last name.
            for (var i = 0; i < attributes.Length; i += 2)
            {
                node.Add(new XAttribute(attributes[i], attributes[i + 1]));
            }

            return node;
        }

        public static XElement AppendElement(this XElement parent, string name, Vector3 vector)
        {
            var node = parent.AppendElement(name);
            // XAttribute writes floats through XmlConvert, so the text does not depend on culture.
            node.Add(new XAttribute("x", vector.x), new XAttribute("y", vector.y), new XAttribute("z", vector.z));
            return node;
        }

        public static XElement AppendElement(this XElement parent, string name, float2 vector)
        {
            var node = parent.AppendElement(name);
            node.Add(new XAttribute("x", vector.x), new XAttribute("y", vector.y));
            return node;
        }

        public static Vector3 LoadVector3(this XElement element)
        {
            // A missing attribute makes the float cast throw ArgumentNullException; LoadVector2
            // does the same.
            return new Vector3((float)element.Attribute("x"), (float)element.Attribute("y"), (float)element.Attribute("z"));
        }

        public static float2 LoadVector2(this XElement element)
        {
            return new float2((float)element.Attribute("x"), (float)element.Attribute("y"));
        }
    }
}
