/*
 * Checks the SPH Fluid simulation against brute-force recomputation, and drives FluidDemo through
 * key presses and settings. A Fluid owns native arrays of positions, velocities, neighbours,
 * densities, pressures and pairs that are read directly after Update and released by Dispose in a
 * finally block. Copy snapshots a native array so that state from before a step can be compared
 * with state after it. The kernel test integrates each kernel over its support ball and checks
 * gradients and Laplacians against finite differences. The demo tests count vertices across draw
 * calls and press keys between frames.
 */
using System;
using System.Linq;
using SPH;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FluidTests : SceneTests
{
    static float4[] Copy(NativeArray<float4> array) => Enumerable.Range(0, array.Length).Select(i => array[i]).ToArray();

    /// <summary>
    /// Bounds are inclusive: a particle resting exactly on a wall counts as inside.
    /// </summary>
    static void InsideBox(Fluid fluid, Bounds box)
    {
        foreach (var p in Copy(fluid.positions))
            Assert.True(p.x >= box.min.x && p.y >= box.min.y && p.z >= box.min.z && p.x <= box.max.x && p.y <= box.max.y && p.z <= box.max.z, $"{p} left the box");
    }

    [Fact]
    public void StepFindsNeighboursDensitiesAndPairsAndKeepsParticlesInTheBox()
    {
        var settings = new Settings();
        var fluid = new Fluid(600, settings) { gravityDirection = Vector3.down };
        try
        {
            // The snapshot is taken first because neighbours, densities and pressures are checked
            // against the positions the step started from.
            var start = Copy(fluid.positions);
            fluid.Update(1 / 60f, 1);

            var h2 = settings.h * settings.h;
            var poly6 = new Poly6Kernel(settings.h);
            var pairs = 0;
            for (var i = 0; i < start.Length; i++)
            {
                // Brute force over all pairs finds every other particle strictly within distance
                // h.
                var expected = Enumerable.Range(0, start.Length).Where(j => j != i && math.lengthsq(start[j] - start[i]) < h2).ToArray();
                // Each particle's row holds MAX_NEIGHBOURS + 1 entries: a count first, then that
                // many neighbour indices.
                var row = (Fluid.MAX_NEIGHBOURS + 1) * i;
                // The table's neighbour order is not fixed, so it is sorted before comparing.
                var listed = Enumerable.Range(row + 1, fluid.neighbourTable[row]).Select(k => (int)fluid.neighbourTable[k]).OrderBy(j => j);
                Assert.Equal(expected, listed);
                // Each unordered pair is counted once, from its lower index.
                pairs += expected.Count(j => j > i);

                // Density sums the Poly6 term over the neighbours plus the particle itself at
                // distance 0, times the mass and the kernel constant.
                var density = settings.particleMass * poly6.valueConst * expected.Append(i).Sum(j => poly6.Value(math.lengthsq(start[j] - start[i])));
                Assert.Equal(density, fluid.densities[i], density * 1e-4f);
                // Pressure is k(ρ − ρ0), checked with a tolerance relative to density.
                Assert.Equal(settings.k * (density - settings.restingDensity), fluid.pressures[i], density * 1e-4f);
            }
            Assert.Equal(pairs, fluid.pairs.Length);
            // Pairs are stored with the lower index first.
            Assert.All(Enumerable.Range(0, pairs), k => Assert.True(fluid.pairs[k].a < fluid.pairs[k].b));
            Assert.Equal(600, fluid.surfaceParticleCount);

            for (var step = 0; step < 30; step++)
                fluid.Update(1 / 60f, 1);
            InsideBox(fluid, settings.box);
            // Over 30 more steps under downward gravity the mean height falls while particles stay
            // within the box.
            Assert.True(Copy(fluid.positions).Average(p => p.y) < start.Average(p => p.y));
        }
        finally
        {
            fluid.Dispose();
        }
    }

    [Fact]
    public void ParticlesPastAWallArePutBackInside()
    {
        var settings = new Settings();
        var fluid = new Fluid(2, settings) { gravityDirection = Vector3.down, generatePairs = false };
        try
        {
            // Particle 0 starts near the +x wall moving outward fast, and particle 1 heads through
            // the −y and +z walls at once.
            fluid.positions[0] = new float4(0.95f, 0, 0, 0);
            fluid.velocities[0] = new float4(30, 0, 0, 0);
            fluid.positions[1] = new float4(0, -0.45f, 0.45f, 0);
            fluid.velocities[1] = new float4(0, -30, 30, 0);
            fluid.Update(1 / 60f, 1);
            InsideBox(fluid, settings.box);
            // Each velocity component that pointed through a wall comes back with its sign
            // flipped.
            Assert.True(fluid.velocities[0].x < 0 && fluid.velocities[1].y > 0 && fluid.velocities[1].z < 0);
            // generatePairs false leaves the pair list empty.
            Assert.Equal(0, fluid.pairs.Length);
        }
        finally
        {
            fluid.Dispose();
        }

        settings.shape = Settings.ContainerShape.Sphere;
        fluid = new Fluid(1, settings);
        try
        {
            fluid.positions[0] = new float4(0.9f, 0, 0, 0);
            fluid.velocities[0] = new float4(60, 0, 30, 0);
            fluid.Update(1 / 60f, 1);
            Assert.Equal(settings.sphereRadius, math.length(fluid.positions[0]), 4);
            // In the sphere container the particle is put back on the surface at sphereRadius, and
            // the radial part of its velocity is removed, leaving a dot product of 0.
            Assert.Equal(0, math.dot(fluid.velocities[0], fluid.positions[0]), 3);
        }
        finally
        {
            fluid.Dispose();
        }
    }

    [Fact]
    public void PairsComeFromTheActiveParticlesOnly()
    {
        var fluid = new Fluid(600, new Settings());
        try
        {
            fluid.Update(1 / 60f, 1);
            fluid.activeParticles = 300;
            fluid.Update(1 / 60f, 1);
            // With activeParticles cut to 300, every pair's higher index b stays below 300, and so
            // does a, since a < b.
            Assert.All(Enumerable.Range(0, fluid.pairs.Length), k => Assert.True(fluid.pairs[k].b < 300));
        }
        finally
        {
            fluid.Dispose();
        }

        fluid = new Fluid(65536, new Settings());
        try
        {
            for (var i = 0; i < 65536; i++)
                fluid.positions[i] = new float4(i % 64, i / 64 % 32, i / 2048, 0) * 0.1f;
            fluid.Update(1 / 60f, 1);
            var last = fluid.pairs[fluid.pairs.Length - 1];
            // The final pair is the two highest indices, including 65535, the top ushort value.
            Assert.Equal((65534, 65535), (last.a, last.b));
        }
        finally
        {
            fluid.Dispose();
        }
    }

    [Fact]
    public void NeighbourTableStopsAtItsLimit()
    {
        var fluid = new Fluid(200, new Settings());
        try
        {
            for (var i = 0; i < 200; i++)
                fluid.positions[i] = new float4(i % 6, i / 6 % 6, i / 36, 0) * 0.01f;
            fluid.Update(1 / 60f, 1);
            Assert.All(Enumerable.Range(0, 200), i => Assert.Equal(Fluid.MAX_NEIGHBOURS, fluid.neighbourTable[(Fluid.MAX_NEIGHBOURS + 1) * i]));
            Assert.All(Copy(fluid.positions), p => Assert.False(float.IsNaN(p.x)));
        }
        finally
        {
            fluid.Dispose();
        }
    }

    [Fact]
    public void KernelsAreNormalizedAndTheirDerivativesMatch()
    {
        const float h = 0.15f;
        var poly6 = new Poly6Kernel(h);
        var spiky = new SpikyKernel(h);
        var visc = new ViscosityKernel(h);
        var kernels = new (Func<float, float> value, Func<float, float> gradient, Func<float, float> laplacian)[]
        {
            (r => poly6.valueConst * poly6.Value(r * r), r => poly6.gradientConst * 1e6f * poly6.Gradient(r * r) * r, r => poly6.laplacianConst * poly6.Laplacian(r * r)),
            (r => spiky.valueConst * spiky.Value(r), r => spiky.gradientConst * spiky.Gradient(r) * r, r => spiky.laplacianConst * spiky.Laplacian(r)),
            (r => visc.valueConst * visc.Value(r), r => visc.gradientConst * visc.Gradient(r) * r, r => visc.laplacianConst * visc.Laplacian(r)),
        };
        foreach (var (value, gradient, laplacian) in kernels)
        {
            // A midpoint sum over 20000 shells of 4πr²W dr on [0, h] should give 1 to two decimal
            // places.
            double integral = 0;
            const int steps = 20000;
            for (var i = 0; i < steps; i++)
            {
                var r = (i + 0.5) * h / steps;
                integral += 4 * Math.PI * r * r * value((float)r) * h / steps;
            }
            Assert.Equal(1, integral, 2);

            foreach (var r in new[] { 0.3f * h, 0.7f * h })
            {
                // Central differences use a step of 1% of h, 0.0015 here.
                const float e = 1e-2f * h;
                var derivative = (value(r + e) - value(r - e)) / (2 * e);
                Assert.Equal(derivative, gradient(r), Math.Abs(derivative) * 0.01f);
                // For a radial function the Laplacian is f'' + (2/r) f', built here from the two
                // finite differences.
                var second = (value(r + e) - 2 * value(r) + value(r - e)) / (e * e) + 2 / r * derivative;
                Assert.Equal(second, laplacian(r), Math.Abs(second) * 0.02f);
            }
        }
    }
}

public class FluidDemoTests : SceneTests
{
    /// <summary>
    /// Sums vertices over every call with that shader and pass, since some shaders may be drawn in
    /// several calls.
    /// </summary>
    static int Vertices(string shader, int pass = 0) =>
        EngineDriver.DrawCalls.Where(c => c.shader == shader && c.pass == pass).Sum(c => c.vertexCount);

    static (Camera, Text, FluidDemo) Scene()
    {
        // The demo needs a camera tagged MainCamera and a Text component in the scene, which it
        // uses for its report.
        var camera = new GameObject { tag = "MainCamera" }.AddComponent<Camera>();
        var text = new GameObject().AddComponent<Text>();
        return (camera, text, new GameObject().AddComponent<FluidDemo>());
    }

    [Fact]
    public void DrawsTheFluidAndReportsOnceASecond()
    {
        var (_, text, _) = Scene();
        EngineDriver.Frame();
        Assert.Contains("Time Scale: 1.00", EngineDriver.Labels);
        Assert.Contains("Box Width: 2.00", EngineDriver.Labels);

        // 61 frames let the once-a-second report run; the line count is parsed with thousands
        // separators allowed.
        EngineDriver.Frames(61);
        var lines = int.Parse(System.Text.RegularExpressions.Regex.Match(text.text, @"Points: 1,000\nLines: ([\d,]+)$").Groups[1].Value, System.Globalization.NumberStyles.AllowThousands);
        Assert.True(lines > 0);
        Assert.Equal(1000, Vertices("XDraw/BatchedPoints"));
        Assert.Equal(1000, Vertices("XDraw/BatchedPoints", 1));
        Assert.True(Vertices("XDraw/BatchedLines") > 0);
        Assert.Equal(12 + 2 * (16 + 23 + 23), Vertices("XDraw/Line"));
    }

    [Fact]
    public void KeysAndControls()
    {
        var (camera, _, demo) = Scene();
        demo.timeScale = 5;
        demo.settings.shape = SPH.Settings.ContainerShape.Sphere;
        EngineDriver.Frame();
        // A timeScale of 5 is clamped to 3 on the first frame.
        Assert.Equal(3f, demo.timeScale);
        Assert.Equal(SPH.Settings.ContainerShape.Sphere, demo.settings.shape);
        // The sphere container is drawn with 96 + 6 × 30 = 276 line vertices.
        Assert.Equal(96 + 6 * 30, Vertices("XDraw/Line"));

        EngineDriver.Press(KeyCode.Tab);
        EngineDriver.Frame();
        Assert.False(demo.showControls);
        // Tab hides the controls, so the frame draws no labels.
        Assert.Empty(EngineDriver.Labels);

        EngineDriver.Press(KeyCode.UpArrow);
        EngineDriver.Frame();
        // Each arrow press moves the camera 0.25 along z, and DownArrow undoes UpArrow.
        Assert.Equal(0.25f, camera.transform.position.z);
        EngineDriver.Press(KeyCode.DownArrow);
        EngineDriver.Frame();
        Assert.Equal(0f, camera.transform.position.z);

        EngineDriver.Press(KeyCode.P);
        EngineDriver.Press(KeyCode.L);
        EngineDriver.Frame();
        // P and L pressed in one frame turn off both particle and line drawing.
        Assert.Equal(0, Vertices("XDraw/BatchedPoints") + Vertices("XDraw/BatchedLines"));
        Assert.False(demo.showParticles || demo.showLines);

        EngineDriver.Press(KeyCode.LeftShift);
        // Shift with R switches rotateContainer on, and a further R frame leaves the demo rotated.
        EngineDriver.Press(KeyCode.R);
        EngineDriver.Frame();
        Assert.True(demo.rotateContainer);
        EngineDriver.Press(KeyCode.R);
        EngineDriver.Frame();
        Assert.NotEqual(Quaternion.identity, demo.transform.rotation);

        EngineDriver.Press(KeyCode.Alpha2);
        EngineDriver.Frame();
        // Alpha2 selects 2000 particles and resets the rotation; P then brings particle drawing
        // back at the new count.
        Assert.Equal((2000, Quaternion.identity), (demo.particleCount, demo.transform.rotation));
        EngineDriver.Press(KeyCode.P);
        EngineDriver.Frame();
        Assert.Equal(2000, Vertices("XDraw/BatchedPoints"));
        EngineDriver.Press(KeyCode.Alpha1);
        EngineDriver.Frame();
        EngineDriver.Press(KeyCode.Alpha1);
        EngineDriver.Frame();
        Assert.Equal(1000, demo.particleCount);
    }

    [Fact]
    public void SurfaceMeshIsDrawnFromTheFluidsSurfacePoints()
    {
        var (_, _, demo) = Scene();
        demo.showGrid = demo.showContainer = demo.showLines = demo.showParticles = false;
        // With grid, container, lines and particles hidden, only the surface mesh can draw; it
        // adds nothing until generateMesh is set.
        demo.settings.surfaceVectorThreshold = 6;
        EngineDriver.Frame();
        Assert.Equal(0, Vertices("XDraw/Line"));

        demo.generateMesh = true;
        EngineDriver.Frame();
        var surface = Vertices("XDraw/BatchedPoints");
        Assert.InRange(surface, 10, 999);
        var lines = Vertices("XDraw/Line");
        Assert.True(lines > 3);
        // Once generateMesh is set, between 10 and 999 of the 1000 particles are drawn as surface
        // points, and the line vertex count is a multiple of 3.
        Assert.Equal(0, lines % 3);
    }
}
