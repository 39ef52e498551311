/*
 * Covers the static Dependencies registry, DevStatistics counters, the collection, number, colour
 * and matrix extensions, camera clipping planes and vector comparers. The registry is static, so
 * the dependency fact removes its registration in a finally block.
 */
using System;
using System.Linq;
using privivio;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

public class UtilityTests
{
    [Fact]
    public void DependenciesAreKeyedByTheRegisteredType()
    {
        var item = new System.Text.StringBuilder("x");
        Dependencies.Register(item);
        try
        {
            Assert.Same(item, Dependencies.Get<System.Text.StringBuilder>());
            // A second registration of the same type throws ArgumentException, and an unregistered
            // type throws a plain Exception.
            Assert.Throws<ArgumentException>(() => Dependencies.Register(item));
            Assert.Throws<Exception>(() => Dependencies.Get<Uri>());
        }
        finally
        {
            // Unregistering in finally keeps a failed assertion from leaving the builder
            // registered for later tests.
            Dependencies.Unregister(item);
        }
        Assert.Throws<Exception>(() => Dependencies.Get<System.Text.StringBuilder>());
    }

    [Fact]
    public void DevStatisticsCountsAndReadsTheHeap()
    {
        DevStatistics.IncrementCounter("tests.frames");
        // Increments add, 1 + 4 = 5, under a key that no other test here uses.
        DevStatistics.IncrementCounter("tests.frames", 4);
        Assert.Contains(DevStatistics.GetCounters(), kv => kv.Key == "tests.frames" && kv.Value == 5);
        Assert.True(DevStatistics.GetHeapSize() > 0);
    }

    [Fact]
    public void EnumerableHelpers()
    {
        // The sized ToArray pads missing items with default, here 0, and throws when the source is
        // longer than the size.
        Assert.Equal(new[] { 1, 2, 0 }, Enumerable.Range(1, 2).ToArray(3));
        Assert.Throws<IndexOutOfRangeException>(() => Enumerable.Range(1, 3).ToArray(2));
        Assert.Throws<ArgumentNullException>(() => ((int[])null).ToArray(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new int[0].ToList(-1));
        Assert.Equal(new[] { 1, 2 }, Enumerable.Range(1, 2).ToList(1));
        // Ties go to the first element, and an empty source gives null.
        Assert.Equal("bb", new[] { "a", "bb", "cc" }.MaxBy(s => s.Length));
        Assert.Equal("a", new[] { "bb", "a", "c" }.MinBy(s => s.Length));
        Assert.Null(new string[0].MaxBy(s => s.Length));
        Assert.Null(new string[0].MinBy(s => s.Length));
    }

    [Fact]
    public void NumbersColoursMatricesCamerasAndVectors()
    {
        Assert.True((-4).IsEven());
        Assert.True((-3).IsOdd());
        // The range includes its lower bound 3.
        Assert.True(3.IsBetween(3, 5));
        Assert.False(((byte)6).IsBetween(3, 5));
        Assert.Equal(new Color(1, 0, 0, 0.5f), Color.red.WithAlpha(0.5f));
        var (r, g, b, a) = new Color32(1, 2, 3, 4);
        Assert.Equal((1, 2, 3, 4), (r, g, b, a));

        var rotation = Quaternion.Euler(30, 60, 0);
        var matrix = Matrix4x4.TRS(new Vector3(1, 2, 3), rotation, new Vector3(2, 3, 4));
        Assert.Equal(new Vector3(1, 2, 3), matrix.ExtractPosition());
        // Rotation is compared through its effect on a vector, so q and -q, which rotate alike,
        // both pass.
        Assert.True((matrix.ExtractScale() - new Vector3(2, 3, 4)).magnitude < 1e-4f);
        Assert.True((rotation * Vector3.one - matrix.ExtractRotation() * Vector3.one).magnitude < 1e-4f);

        var camera = new GameObject().AddComponent<Camera>();
        camera.transform.position = new Vector3(0, 0, -10);
        // A new camera at z = -10 looks along +z; its near plane passes through the point
        // nearClipPlane ahead, and the origin in front of it has negative distance to the far
        // plane.
        Assert.Equal(0, camera.GetNearPlane().GetDistanceToPoint(new float3(5, 5, -10 + camera.nearClipPlane)), 3);
        Assert.True(camera.GetFarPlane().GetDistanceToPoint(float3.zero) < 0);
        UnityEngine.Object.Destroy(camera.gameObject);

        Assert.True(new Vector3(1, 1, 0).IsParallel(new Vector3(-2, -2, 0)));
        Assert.False(new Vector3(1, 1, 0).IsPerpendicular(new Vector3(-2, -2, 0)));
        Assert.True(new float2(1, 1).IsPerpendicular(new float2(1, -1)));
        // AxisComparer treats opposite directions as equal; DirectionComparer does not.
        Assert.True(Geometry.AxisComparer.Equals(new float3(0, 1, 0), new float3(0, -1, 0)));
        Assert.False(Geometry.DirectionComparer.Equals(new float3(0, 1, 0), new float3(0, -1, 0)));
    }
}
