/*
 * Reads and writes Color32 values as XML elements with decimal r, g, b and a attributes, and lets
 * a Color32 be deconstructed into its four bytes. Save writes exactly the attribute names that
 * LoadColor32 reads back, so the two must stay in step. The attribute layout also matches
 * ColorExtensions, so elements written here can be loaded there.
 */
using System.Xml;
using UnityEngine;

namespace privivio
{
    public static class Color32Extensions
    {
        public static void Deconstruct(this Color32 color, out byte r, out byte g, out byte b, out byte a)
        {
            r = color.r;
            g = color.g;
            b = color.b;
            a = color.a;
        }

        public static void Save(this Color32 color, XmlWriter writer, string elementName)
        {
            writer.WriteStartElement(elementName);
            writer.WriteAttributeString("r", color.r.ToString());
            writer.WriteAttributeString("g", color.g.ToString());
            writer.WriteAttributeString("b", color.b.ToString());
            writer.WriteAttributeString("a", color.a.ToString());
            writer.WriteEndElement();
        }
        
        public static Color32 LoadColor32(this XmlReader reader, string elementName)
        {
            // If the reader is not already on the named element, it is advanced to the next one.
            // If no such element follows, the reader ends at the end of the input, GetAttribute
            // returns null, and byte.Parse throws.
            if (reader.Name != elementName)
            {
                reader.ReadToFollowing(elementName);
            }

            var rString = reader.GetAttribute("r");
            var gString = reader.GetAttribute("g");
            var bString = reader.GetAttribute("b");
            var aString = reader.GetAttribute("a");
            // Each attribute must be a whole number from 0 to 255. A value such as 256 makes
            // byte.Parse throw an OverflowException.
            var r = byte.Parse(rString);
            var g = byte.Parse(gString);
            var b = byte.Parse(bString);
            var a = byte.Parse(aString);
            return new Color32(r, g, b, a);
        }
    }
}
