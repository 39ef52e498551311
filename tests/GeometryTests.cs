/*
 * Checks the static Geometry helpers and the Line, Ray, Line2, Segment, Segment2, Plane and
 * Circle2 value types against small cases whose answers can be worked out by hand. Vector results
 * go through the Near helpers, which accept any point within a distance tolerance, so rounding
 * from square roots and normalisation does not fail a comparison. Queries with no answer are
 * checked in one of three ways: a null result, a false return with NaN in the out value, or a zero
 * solution count. Each fact builds its own primitives, so none depends on another.
 */
using System;
using privivio;
using Unity.Mathematics;
using Xunit;
using Plane = privivio.Plane;
using Ray = privivio.Ray;

public class GeometryTests
{
    /// <summary>
    /// Passes when the straight-line distance between the two vectors is at most the tolerance,
    /// 1e-4 by default, and prints both vectors on failure.
    /// </summary>
    static void Near(float3 expected, float3 actual, float tolerance = 1e-4f) =>
        Assert.True(math.distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

    static void Near(float2 expected, float2 actual, float tolerance = 1e-4f) =>
        Assert.True(math.distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

    [Fact]
    public void Angles()
    {
        var x = new float3(1, 0, 0);
        // (-√3, 1, 0) has length 2 and dot product -√3 with +x, so its cosine is -√3/2 and the
        // angle is 150°; the 90° form folds that to 180 - 150 = 30.
        Assert.Equal(30f, Geometry.GetAngle90(x, new float3(-math.sqrt(3), 1, 0)), 3);
        Assert.Equal(150f, Geometry.GetAngle180(x, new float3(-math.sqrt(3), 1, 0)), 3);
        // A zero-length vector yields 0 rather than NaN.
        Assert.Equal(0f, Geometry.GetAngle180(float3.zero, x));
        // Measured counterclockwise about +z, -y lies 270° from +x; opposite vectors give 180.
        Assert.Equal(270f, Geometry.GetAngle360(x, new float3(0, -1, 0), new float3(0, 0, 1)), 3);
        Assert.Equal(180f, Geometry.GetAngle360(x, -x, new float3(0, 0, 1)), 3);
        Assert.Equal(270f, Geometry.GetAngle360(new float2(1, 0), new float2(0, -1)), 3);
        // The signed form reports the same turn as -90, and the one-argument form measures from
        // +x, so (1, 1) gives 45.
        Assert.Equal(-90f, Geometry.GetSignedAngle(new float2(1, 0), new float2(0, -1)), 3);
        Assert.Equal(45f, Geometry.GetSignedAngle(new float2(1, 1)), 3);
    }

    [Fact]
    public void TrianglesAndPerpendiculars()
    {
        // Right triangle with legs of 2 on the x and y axes; its circumcentre is the midpoint of
        // the hypotenuse b–c, (1, 1, 0), and its area is 2·2/2 = 2.
        float3 a = new float3(0, 0, 0), b = new float3(2, 0, 0), c = new float3(0, 2, 0);
        Near(new float3(1, 1, 0), Geometry.CalculateCircumcircleCenter(a, b, c));
        // Weights follow the a, b, c order: 0.5·a + 0.25·b + 0.25·c = (0.5, 0.5, 0).
        Near(new float3(0.5f, 0.25f, 0.25f), Geometry.CalculateBarycentric(new float3(0.5f, 0.5f, 0), a, b, c));
        Assert.Equal(2f, Geometry.CalculateTriangleArea(a, b, c), 4);
        // A point on edge a–b counts as inside, while a triangle with repeated corners rejects
        // even its own vertex.
        Assert.True(Geometry.IsPointInsideTriangle(new float3(1, 0, 0), a, b, c));
        Assert.False(Geometry.IsPointInsideTriangle(new float3(2, 2, 0), a, b, c));
        Assert.False(Geometry.IsPointInsideTriangle(a, a, b, b));

        var v = new float3(1, 2, 3);
        Assert.Equal(0f, math.dot(v, Geometry.GetArbitraryPerpendicular(v)), 4);
        Assert.Equal(new float2(0, -1), Geometry.Rotate90CW(new float2(1, 0)));
        Assert.Equal(new float2(0, 1), Geometry.Rotate90CCW(new float2(1, 0)));
        // With these argument orders each result is the cross product of the first vector with the
        // second: x × y = z and y × z = x.
        Near(new float3(0, 0, 1), Geometry.CalculateUp(new float3(1, 0, 0), new float3(0, 1, 0)));
        Near(new float3(0, 0, 1), Geometry.CalculateForward(new float3(1, 0, 0), new float3(0, 1, 0)));
        Near(new float3(1, 0, 0), Geometry.CalculateRight(new float3(0, 1, 0), new float3(0, 0, 1)));
        // Parallel holds for opposite directions and any scale; components such as 0.1 are not
        // exact in binary, so the check must tolerate rounding.
        Assert.True(Geometry.AreParallel(v, -2 * v));
        var odd = new float3(0.1f, 0.2f, 0.3f);
        Assert.True(Geometry.AreParallel(odd, 3 * odd) && Geometry.AreParallel(odd.xy, -3 * odd.xy));
        Assert.True(Geometry.ArePerpendicular(new float2(1, 1), new float2(1, -1)));
    }

    [Fact]
    public void IndicesIntersectionsProjectionsAndQuadratics()
    {
        // On ties the first index wins: the 5 at index 1 beats the 5 at index 2, and the 1 at
        // index 0 beats the one at index 2.
        Assert.Equal(1, Geometry.GetMaxValueIndex(1, 5, 5, 2));
        Assert.Equal(0, Geometry.GetMinValueIndex(1, 5, 1, 2));

        Near(new float2(1, 1), Geometry.GetIntersectionBetweenSegments(new float2(0, 0), new float2(2, 2), new float2(0, 2), new float2(2, 0)).Value);
        Assert.Null(Geometry.GetIntersectionBetweenSegments(new float2(0, 0), new float2(1, 0), new float2(0, 1), new float2(1, 1)));
        // The supporting lines meet at (1.5, 1.5), beyond the end of the first segment, so the
        // result is null: hits must lie on both segments.
        Assert.Null(Geometry.GetIntersectionBetweenSegments(new float2(0, 0), new float2(1, 1), new float2(3, 0), new float2(0, 3)));

        // Only the target's direction matters, so projecting onto (5, 0, 0) keeps the x of 2; a
        // zero target yields zero instead of NaN.
        Near(new float3(2, 0, 0), Geometry.ProjectOnVector(new float3(2, 3, 0), new float3(5, 0, 0)));
        Near(float3.zero, Geometry.ProjectOnVector(new float3(2, 3, 0), float3.zero));
        Near(new float3(0, 3, 0), Geometry.ProjectOnPlane(new float3(2, 3, 0), new float3(1, 0, 0)));

        // x² - 3x + 2 = (x - 1)(x - 2), and here the larger root comes back first.
        Assert.Equal(2, Geometry.SolveQuadratic(1, -3, 2, out var r1, out var r2));
        Assert.Equal((2f, 1f), (r1, r2));
        // A zero discriminant gives one root; x² + 1 has none, so the count is 0 and the first
        // root is NaN.
        Assert.Equal(1, Geometry.SolveQuadratic(1, -2, 1, out r1, out _));
        Assert.Equal(1f, r1);
        Assert.Equal(0, Geometry.SolveQuadratic(1, 0, 1, out r1, out _));
        Assert.True(float.IsNaN(r1));
        // With a = 0 the equation falls back to linear, 2x - 4 = 0 giving 2; with a and b both 0
        // there is no root.
        Assert.Equal(1, Geometry.SolveQuadratic(0, 2, -4, out r1, out _));
        Assert.Equal(2f, r1);
        Assert.Equal(0, Geometry.SolveQuadratic(0, 0, 1, out _, out _));
    }

    [Fact]
    public void ParallelAndSkewLines()
    {
        var line = new Line(float3.zero, new float3(2, 0, 0));
        var parallel = new Line(new float3(0, 3, 0), new float3(-1, 0, 0));
        var skew = new Line(new float3(1, 0, 2), new float3(0, 1, 0));
        var crossing = new Line(new float3(1, -1, 0), new float3(0, 1, 0));

        Assert.Equal(3f, line.GetDistance(parallel), 4);
        Assert.Equal(2f, line.GetDistance(skew), 4);
        // Parallel lines have no unique closest point, so null; for the skew line the nearest
        // point on this line is (1, 0, 0), yet there is still no intersection.
        Assert.Null(line.GetClosestPoint(parallel));
        Near(new float3(1, 0, 0), line.GetClosestPoint(skew).Value);
        Assert.Null(line.GetIntersection(parallel));
        Assert.Null(line.GetIntersection(skew));
        Near(new float3(1, 0, 0), line.GetIntersection(crossing).Value);
        Assert.False(line.GetIntersection(skew, out var nan));
        Assert.True(float.IsNaN(nan.x));

        Near(new float3(5, 0, 0), line.Project(new float3(5, 4, 0)));
        // Containment compares point sets: another origin on the axis and a shorter direction
        // still describe the same line.
        Assert.True(line.Contains(new Line(new float3(-3, 0, 0), new float3(1, 0, 0))));
        Assert.True(line.IsPerpendicular(crossing));
        Assert.True(line.IsParallel(new Segment(new float3(0, 1, 0), new float3(4, 1, 0))));
        // This segment at x = 3 spans y from -1 to -0.5 and never reaches the axis; the next spans
        // -1 to 1 and hits (3, 0, 0).
        Assert.Null(line.GetIntersection(new Segment(new float3(3, -1, 0), new float3(3, -0.5f, 0))));
        Near(new float3(3, 0, 0), line.GetIntersection(new Segment(new float3(3, -1, 0), new float3(3, 1, 0))).Value);
    }

    [Fact]
    public void RaysAndLine2()
    {
        var ray = new Ray(float3.zero, new float3(0, 0, 3));
        // Points behind the ray's origin project onto it, so (0, 3, -4) is √(9 + 16) = 5 away,
        // while (1, 0, 4) in front is 1 away.
        Near(float3.zero, ray.Project(new float3(1, 0, -5)));
        Near(new float3(0, 0, 4), ray.Project(new float3(1, 0, 4)));
        Assert.Equal(5f, ray.GetDistance(new float3(0, 3, -4)), 4);
        Assert.Equal(1f, ray.GetDistance(new float3(1, 0, 4)), 4);
        // A ray starting further along the same direction is contained; one pointing back is not.
        Assert.True(ray.Contains(new Ray(new float3(0, 0, 1), new float3(0, 0, 1))));
        Assert.False(ray.Contains(new Ray(new float3(0, 0, 1), new float3(0, 0, -1))));
        Near(new float3(0, 0, 2), ray.GetIntersection(new Ray(new float3(0, -1, 2), new float3(0, 1, 0))).Value);
        // This ray crosses the z axis at z = -2, behind the origin, so there is no hit.
        Assert.Null(ray.GetIntersection(new Ray(new float3(0, -1, -2), new float3(0, 1, 0))));
        UnityEngine.Ray engineRay = ray;
        Assert.True(Geometry.RayComparer.Equals(ray, engineRay));
        Assert.False(Geometry.RayComparer.Equals(ray, new Ray(new float3(0, 0, 1), new float3(0, 0, 1))));

        // The horizontal line y = 1; (5, 3) is 2 away, so snapping within 1 gives null, while (5,
        // 1.5) is 0.5 away and snaps to (5, 1).
        var line = new Line2(new float2(0, 1), new float2(2, 0));
        Assert.Equal(2f, line.GetDistance(new float2(5, 3)), 4);
        Near(new float2(5, 1), line.Project(new float2(5, 3)));
        Assert.Null(line.Snap(new float2(5, 3), 1));
        Near(new float2(5, 1), line.Snap(new float2(5, 1.5f), 1).Value);
        Near(new float2(3, 1), line.GetIntersection(new Line2(new float2(3, 0), new float2(0, 1))).Value);
        // A parallel line gives null, and so does a vertical segment from y = 2 to 4 that stops
        // short of y = 1.
        Assert.Null(line.GetIntersection(new Line2(new float2(3, 0), new float2(-1, 0))));
        Assert.Null(line.GetIntersection(new Segment2(new float2(3, 2), new float2(3, 4))));
        Assert.True(line.Contains(new Segment2(new float2(-1, 1), new float2(7, 1))));
    }

    [Fact]
    public void Segments()
    {
        // Projections clamp to the ends, and (7, 4, 0) measures to the end (4, 0, 0), giving √(9 +
        // 16) = 5.
        var s = new Segment(float3.zero, new float3(4, 0, 0));
        Near(float3.zero, s.Project(new float3(-2, 1, 0)));
        Near(new float3(4, 0, 0), s.Project(new float3(6, 1, 0)));
        Near(new float3(2, 0, 0), s.Project(new float3(2, 1, 0)));
        Assert.Equal(5f, s.GetDistance(new float3(7, 4, 0)), 4);
        Assert.Equal(1f, s.GetDistance(new float3(2, 0, 1)), 4);
        // A crossing segment 1 above, an end gap from x = 4 to x = 6, and, for the last, (6, 1) to
        // (4, 0), which is √(4 + 1) = √5.
        Assert.Equal(1f, s.GetDistance(new Segment(new float3(1, 1, -1), new float3(1, 1, 1))), 4);
        Assert.Equal(2f, s.GetDistance(new Segment(new float3(6, 0, -1), new float3(6, 0, 1))), 4);
        Assert.Equal(2f, s.GetDistance(new Segment(new float3(6, 0, 0), new float3(8, 0, 0))), 4);
        Assert.Equal(math.sqrt(5), s.GetDistance(new Segment(new float3(8, 1, 0), new float3(6, 1, 0))), 4);
        Near(new float3(1, 0, 0), s.GetIntersection(new Segment(new float3(1, -1, 0), new float3(1, 1, 0))).Value);
        Assert.Null(s.GetIntersection(new Segment(new float3(5, -1, 0), new float3(5, 1, 0))));
        // This segment crosses x = 1 at z = 1, so the two are skew and do not meet.
        Assert.Null(s.GetIntersection(new Segment(new float3(1, -1, 1), new float3(1, 1, 1))));
        Assert.Throws<ArgumentOutOfRangeException>(() => s[2]);

        // Overlap needs shared length, here from 3 to 4; meeting only at (4, 0, 0) does not count,
        // though that is the common endpoint.
        Assert.True(s.Overlap(new Segment(new float3(3, 0, 0), new float3(6, 0, 0))));
        Assert.False(s.Overlap(new Segment(new float3(4, 0, 0), new float3(6, 0, 0))));
        Assert.Equal(new float3(4, 0, 0), s.GetCommonEndPoint(new Segment(new float3(4, 0, 0), new float3(6, 0, 0))));
        // Equality tolerates the 0.0001 offset in the start point, but it depends on direction
        // unless true is passed; SegmentComparer ignores direction.
        Assert.True(s == new Segment(new float3(0.0001f, 0, 0), new float3(4, 0, 0)));
        Assert.False(s.Equals(s.Reverse()));
        Assert.True(s.Equals(s.Reverse(), true));
        Assert.True(Geometry.SegmentComparer.Equals(s, s.Reverse()));
        Assert.True(s.IsPerpendicular(new Plane(new float3(1, 0, 0), 0)));

        var s2 = new Segment2(float2.zero, new float2(4, 0));
        // The closest point also reports its parameter: x = 2 of 4 gives t = 0.5, and points past
        // the end clamp to t = 1.
        var (position, _, t) = s2.GetClosestPoint(new float2(2, 3));
        Assert.Equal((new float2(2, 0), 0.5f), (position, t));
        Assert.Equal(1f, s2.GetClosestPoint(new float2(9, 3)).t);
        Assert.Equal(5f, s2.GetDistance(new float2(7, 4)), 4);
        Assert.Equal(1f, s2.GetDistance(new Segment2(new float2(5, 0), new float2(5, 3))), 4);
        // Unlike Line2.Snap, a point beyond the limit comes back unchanged instead of null.
        Near(new float2(2, 0), s2.Snap(new float2(2, 0.5f), 1));
        Near(new float2(2, 3), s2.Snap(new float2(2, 3), 1));
        Near(new float2(1, 0), s2.GetIntersection(new Segment2(new float2(1, -1), new float2(1, 1))).Value);
        Assert.Null(s2.GetIntersection(new Segment2(new float2(0, 1), new float2(4, 1))));
        Assert.False(s2.Overlap(new Segment2(new float2(4, 0), new float2(6, 0))));
        Assert.True(s2.Equals(s2.Reverse(), true));
        Assert.False(s2 == s2.Reverse());
    }

    [Fact]
    public void Planes()
    {
        // As the expected distance of -1 shows, the first argument is scaled to a unit normal and
        // the second is a point on the plane, giving the plane y = 1.
        var plane = new Plane(new float3(0, 2, 0), new float3(0, 1, 0));
        Assert.Equal(-1f, plane.distance);
        Assert.Equal(2f, plane.GetDistanceToPoint(new float3(5, 3, 0)), 4);
        Near(new float3(5, 1, 0), plane.Project(new float3(5, 3, 0)));
        // A ray from the origin upward enters at distance 1; pointing down or sideways it never
        // meets the plane.
        Assert.True(plane.Raycast(new Ray(float3.zero, new float3(0, 1, 0)), out var enter));
        Assert.Equal(1f, enter, 4);
        Assert.False(plane.Raycast(new Ray(float3.zero, new float3(0, -1, 0)), out _));
        Assert.False(plane.Raycast(new Ray(float3.zero, new float3(1, 0, 0)), out _));

        var throughOrigin = new Ray(new float3(3, 1, 0), new float3(1, 0, 0));
        Assert.Equal(new float3(3, 1, 0), plane.GetIntersection(throughOrigin));
        Assert.True(plane.GetIntersection(throughOrigin, out var hit));
        Assert.Equal(new float3(3, 1, 0), hit);
        Assert.False(plane.GetIntersection(new Ray(float3.zero, new float3(0, -1, 0)), out hit));
        Assert.True(float.IsNaN(hit.x));
        // A segment from y = 0 to 3 crosses at y = 1; one ending at 0.5 stops short, and one
        // starting on the plane returns that start exactly.
        Near(new float3(0, 1, 0), plane.GetIntersection(new Segment(float3.zero, new float3(0, 3, 0))).Value);
        Assert.Null(plane.GetIntersection(new Segment(float3.zero, new float3(0, 0.5f, 0))));
        Assert.Equal(new float3(0, 1, 0), plane.GetIntersection(new Segment(new float3(0, 1, 0), new float3(0, 3, 0))));
        Near(new float3(2, 1, 2), plane.GetIntersection(new Line(new float3(2, 5, 2), new float3(0, 1, 0))).Value);
        Assert.Null(plane.GetIntersection(new Line(float3.zero, new float3(1, 0, 0))));

        // Normal +x with distance -2 is the plane x = 2, so the planes meet in the line x = 2, y =
        // 1, which holds (2, 1, 7); normal -y with distance 4 is y = 4, parallel, so null.
        var line = plane.GetIntersection(new Plane(new float3(1, 0, 0), -2)).Value;
        Assert.True(line.Contains(new float3(2, 1, 7)));
        Assert.Null(plane.GetIntersection(new Plane(new float3(0, -1, 0), 4)));

        Assert.True(plane.Contains(new Plane(new float3(0, -1, 0), 1)));
        Assert.True(plane.Contains(new Line(new float3(0, 1, 0), new float3(1, 0, 1))));
        Assert.False(plane.Contains(new Ray(new float3(0, 1, 0), new float3(0, 1, 1))));
        // The normals +y and (1, -1, 0)/√2 are 135° apart; the 90° form folds this to 45.
        Assert.Equal(45f, plane.GetAngle90(new Plane(new float3(1, -1, 0), 0)), 3);
        Assert.Equal(135f, plane.GetAngle180(new Plane(new float3(1, -1, 0), 0)), 3);
        Assert.True(plane.IsPerpendicular(new Plane(new float3(1, 0, 0), 0)));
        Assert.True(plane.IsParallel(new Segment(float3.zero, new float3(1, 0, 1))));

        UnityEngine.Plane enginePlane = plane;
        Assert.Equal((new UnityEngine.Vector3(0, 1, 0), -1f), (enginePlane.normal, enginePlane.distance));
        Assert.Equal(plane, (Plane)enginePlane);
    }

    [Fact]
    public void Circles()
    {
        // Contains tests the rim, not the disc: (3, 1) is on the rim and the centre is not, and
        // the centre's signed distance is -2.
        var circle = new Circle2(new float2(1, 1), 2);
        Assert.True(circle.Contains(new float2(3, 1)));
        Assert.False(circle.Contains(new float2(1, 1)));
        Assert.Equal(-2f, circle.GetSignedDistance(new float2(1, 1)), 4);
        Assert.Equal(1f, circle.GetDistance(new float2(1, 4)), 4);
        Near(new float2(1, 3), circle.Snap(new float2(1, 3.5f), 1));
        // (1, 5) is 2 from the rim, beyond the snap limit of 1, so it comes back unchanged;
        // projecting the centre, which has no direction, gives (3, 1).
        Near(new float2(1, 5), circle.Snap(new float2(1, 5), 1));
        Near(new float2(3, 1), circle.Project(new float2(1, 1)));

        // The line y = 1 through the centre meets the rim at x = 1 ± 2, and here the first out
        // point is the one further along +x; y = 3 is tangent and y = 4 misses with NaN.
        Assert.Equal(2, circle.GetIntersection(new Line2(new float2(-5, 1), new float2(1, 0)), out var a, out var b));
        Near(new float2(3, 1), a);
        Near(new float2(-1, 1), b);
        Assert.Equal(1, circle.GetIntersection(new Line2(new float2(0, 3), new float2(1, 0)), out a, out b));
        Near(new float2(1, 3), a);
        Assert.Equal(0, circle.GetIntersection(new Line2(new float2(0, 4), new float2(1, 0)), out a, out _));
        Assert.True(float.IsNaN(a.x));

        // Radius-2 circles with centres 2 apart meet at x = 1, y = ±√(4 - 1); radius-1 circles 2
        // apart touch at (1, 0); identical or distant circles report 0.
        Assert.Equal(2, new Circle2(float2.zero, 2).GetIntersection(new Circle2(new float2(2, 0), 2), out a, out b));
        Near(new float2(1, math.sqrt(3)), a);
        Near(new float2(1, -math.sqrt(3)), b);
        Assert.Equal(1, new Circle2(float2.zero, 1).GetIntersection(new Circle2(new float2(2, 0), 1), out a, out _));
        Near(new float2(1, 0), a);
        Assert.Equal(0, circle.GetIntersection(new Circle2(new float2(1, 1), 2), out _, out _));
        Assert.Equal(0, circle.GetIntersection(new Circle2(new float2(9, 1), 2), out _, out _));
    }
}
