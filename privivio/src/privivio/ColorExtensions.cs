/*
 * Converts Color values to and from XElement nodes, using the same r, g, b, a byte attributes as
 * the Color32 XML helpers. It also supplies a deconstructor and a copy-with-new-alpha helper. A
 * save and load round trip goes through Color32, so each channel comes back clamped to 0..1 and
 * limited to 1/255 steps.
 */
using System;
using System.Xml.Linq;
using UnityEngine;

namespace privivio
{
    public static class ColorExtensions
    {
        public static void Deconstruct(this Color color, out float r, out float g, out float b, out float a)
        {
            r = color.r;
            g = color.g;
            b = color.b;
            a = color.a;
        }

        /// <summary>
        /// Color is a struct, so only this parameter copy is changed. The caller's variable keeps
        /// its alpha, and the returned copy carries the new one.
        /// </summary>
        public static Color WithAlpha(this Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        public static Color LoadColor(this XElement element)
        {
            // The explicit int conversion of an XAttribute throws if the attribute is missing or
            // is not an integer.
            byte r = (byte)(int)element.Attribute("r");
            byte g = (byte)(int)element.Attribute("g");
            byte b = (byte)(int)element.Attribute("b");
            byte a = (byte)(int)element.Attribute("a");

            // The implicit Color32-to-Color conversion divides each byte by 255, so for example
            // 255 becomes 1.0.
            return new Color32(r, g, b, a);
        }
        public static void AppendElement(this XElement parent, string name, Color color)
        {
            var node = new XElement(name);
            parent.Add(node);
            // Converting to Color32 clamps each channel to 0..1 and scales it to 0..255. An HDR
            // value such as 2.5 is therefore stored as 255.
            var (r, g, b, a) = (Color32)color;
            node.Add(new XAttribute("r", r.ToString()));
            node.Add(new XAttribute("g", g.ToString()));
            node.Add(new XAttribute("b", b.ToString()));
            node.Add(new XAttribute("a", a.ToString()));
        }
    }
}
