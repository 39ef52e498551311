/*
 * Draws debug shapes with Debug.DrawLine: a three-axis cross at a point, per-axis direction lines,
 * and axis-aligned boxes. Each line is drawn only for the frame in which it is issued, so callers
 * must redraw every frame to keep a shape visible. The cube overload of DebugDrawBox builds a
 * Bounds object and passes it to the Bounds overload, which draws the edges.
 */
using UnityEngine;

namespace privivio
{
    public static class EditorUtilities
    {
        /// <summary>
        /// Each line is centred on the point along one axis. With the default size of 0.1, each
        /// line runs from -0.05 to +0.05 around the point.
        /// </summary>
        public static void DebugDrawPoint(Vector3 point, Color color, float size = 0.1f)
        {
            Debug.DrawLine(point - new Vector3(size / 2f, 0, 0), point + new Vector3(size / 2f, 0, 0), color);
            Debug.DrawLine(point - new Vector3(0, size / 2f, 0), point + new Vector3(0, size / 2f, 0), color);
            Debug.DrawLine(point - new Vector3(0, 0, size / 2f), point + new Vector3(0, 0, size / 2f), color);
        }
        
        /// <summary>
        /// Each axis line starts a fixed 0.05 behind the point and ends at that axis component of
        /// the direction vector times size. A zero component leaves only the 0.05 stub on the
        /// negative side.
        /// </summary>
        public static void DebugDrawDirections(Vector3 point, Color color, Direction directions, float size = 0.1f)
        {
            var dir = directions.ToIntVector3();
            Debug.DrawLine(point - new Vector3(0.05f, 0, 0), point + new Vector3(dir.X * size, 0, 0), color);
            Debug.DrawLine(point - new Vector3(0, 0.05f, 0), point + new Vector3(0, dir.Y * size, 0), color);
            Debug.DrawLine(point - new Vector3(0, 0, 0.05f), point + new Vector3(0, 0, dir.Z * size), color);
        }
        
        public static void DebugDrawBox(Vector3 position, float size, Color color)
        {
            // Bounds takes a centre and a full size, so this draws a cube of edge length size
            // centred on position.
            DebugDrawBox(new Bounds(position, new Vector3(size, size, size)), color);
        }

        public static void DebugDrawBox(Bounds bounds, Color color)
        {
            var min = bounds.min;
            var size = bounds.size;
            var xAxis = new Vector3(size.x, 0, 0); // Calculate the X axis vector based on the size
            var yAxis = new Vector3(0, size.y, 0); // Calculate the Y axis vector based on the size
            var zAxis = new Vector3(0, 0, size.z); // Calculate the Z axis vector based on the size

            // The twelve edges are drawn as four lines along y, then four along x, then four along
            // z. Each line starts at a corner built from min plus a combination of the other two
            // axis vectors.
            Debug.DrawLine(min, min + yAxis, color);
            Debug.DrawLine(min + xAxis, min + xAxis + yAxis, color);
            Debug.DrawLine(min + zAxis, min + zAxis + yAxis, color);
            Debug.DrawLine(min + xAxis + zAxis, min + xAxis + zAxis + yAxis, color);
            Debug.DrawLine(min, min + xAxis, color);
            Debug.DrawLine(min + yAxis, min + yAxis + xAxis, color);
            Debug.DrawLine(min + zAxis, min + zAxis + xAxis, color);
            Debug.DrawLine(min + yAxis + zAxis, min + yAxis + zAxis + xAxis, color);
            Debug.DrawLine(min, min + zAxis, color);
            Debug.DrawLine(min + yAxis, min + yAxis + zAxis, color);
            Debug.DrawLine(min + xAxis, min + xAxis + zAxis, color);
            Debug.DrawLine(min + yAxis + xAxis, min + yAxis + xAxis + zAxis, color);
        }
    }
}
