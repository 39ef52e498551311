/*
 * Drives an SPH.Fluid built in OnEnable from particleCount and settings, and steps it each Update
 * with a capped delta time and timeScale. It draws particles, neighbour lines, the container and
 * its grid through XDraw in the container transform's local space. OnGUI and key presses edit the
 * settings and toggles. The container's rotation can be animated by lerping between random
 * rotations, with gravity kept pointing world-down in local space. Changing the particle count
 * rebuilds the fluid through OnDisable followed by OnEnable. Once per second the UI Text shows the
 * last step's simulation time, the frame count, the active particle count and the pair count.
 */
using System;
using System.Diagnostics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.UI;
using XDrawGizmos;
using static Unity.Mathematics.math;
using Text = UnityEngine.UI.Text;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public unsafe class FluidDemo : MonoBehaviour {
    [Range(0.05f, 5f)]
    public float timeScale = 1;

    public int particleCount = 1_000;
    
    [Header("Fluid Settings")] 
    public SPH.Settings settings;

    [Header("Visual Settings")]
    public float pointSize = .01f;
    public Color32 particle = Color.white;
    public Color32 neighbour = Color.white;
    public Color32 containerColor = Color.white;
    public Color32 gridColor = Color.white * .1f;
    
    public bool showParticles = true;
    public bool showLines = true;
    public bool showContainer = true;
    public bool showGrid = true;
    public bool showControls = true;
    public bool rotateContainer = false;
    public float vectorLimit;

    public Color32 minColor;
    public Color32 maxColor;

    [Header("Mesh")] 
    public bool generateMesh;

    [Header("Debug")] 
    public float f = 1;
    public float ball = .2f;
    
    private SPH.Fluid fluid;

    /// <summary>
    /// Lerp factor between fromRotation and toRotation. It starts at 1 so the first Update takes
    /// the t &gt;= 1 branch, which resets it to 0 and lerps from the current rotation; that first
    /// frame keeps the rotation unchanged.
    /// </summary>
    private float t = 1;

    private Text text;

    private Quaternion fromRotation;
    private Quaternion toRotation;

    /// <summary>
    /// frames counts Update calls; once time has accumulated past one second, that count becomes
    /// lastFps.
    /// </summary>
    private int frames;
    private float time;
    private float lastFps;

    void OnEnable() {
        fluid = new SPH.Fluid(particleCount, settings);
        text = FindObjectOfType<Text>();
    }

    void OnGUI() {
        var x = 10;
        var y = 10;

        const int width = 300;
        const int height = 20;
        
        showControls = GUI.Toggle(new Rect(x, y, width, height), showControls, "Show Controls (Tab)");

        // With controls hidden, only the toggle itself is drawn and none of the sliders below
        // change settings.
        if (!showControls) {
            return;
        }
        
        y += 25;
        
        GUI.Label(new Rect(x, y, width, height), new GUIContent("R - random rotation; UP/DOWN - closer/farther"));

        y += 20;
        
        GUI.Label(new Rect(x, y, width, height), new GUIContent("1 - remove 1000 particles; 2 - add 1000 particles"));

        y += 30;
        
        GUI.Label(new Rect(x, y, width, height), new GUIContent($"Time Scale: {timeScale:F2}"));
        y += 20;
        timeScale = GUI.HorizontalSlider(new Rect(x, y, width, height), timeScale, .05f, 3f);

        y += 15;
        
        GUI.Label(new Rect(x, y, width, height), new GUIContent($"Accuracy/Performance: {settings.accuracy:F2}"));
        y += 20;
        settings.accuracy = GUI.HorizontalSlider(new Rect(x, y, width, height), settings.accuracy, .5f, 1f);
        
        y += 15;

        GUI.Label(new Rect(x, y, width, height), new GUIContent($"Viscosity: {settings.viscosity:N0}"));
        y += 20;
        settings.viscosity = GUI.HorizontalSlider(new Rect(x, y, width, height), settings.viscosity, 0f, 150);

        y += 15;

        GUI.Label(new Rect(x, y, width, height), new GUIContent($"Surface Tension: {settings.surfaceTension:N0}"));
        y += 20;
        settings.surfaceTension = GUI.HorizontalSlider(new Rect(x, y, width, height), settings.surfaceTension, 0, 2000f);

        y += 15;
        
        GUI.Label(new Rect(x, y, width, height), new GUIContent($"Resting Density: {settings.restingDensity:N0}"));
        y += 20;
        settings.restingDensity = GUI.HorizontalSlider(new Rect(x, y, width, height), settings.restingDensity, 500f, 3000f);
        
        y += 15;
        
        GUI.Label(new Rect(x, y, width, height), new GUIContent($"Particle Mass {settings.particleMass:F1}"));
        y += 20;
        settings.particleMass = GUI.HorizontalSlider(new Rect(x, y, width, height), settings.particleMass, .5f, 2f);
        
        y += 15;
        
        GUI.Label(new Rect(x, y, width, height), new GUIContent($"Pressure Force {settings.k:F1}"));
        y += 20;
        settings.k = GUI.HorizontalSlider(new Rect(x, y, width, height), settings.k, 0.1f, 10f);
        
        y += 15;
        
        GUI.Label(new Rect(x, y, width, height), new GUIContent($"Gravity {settings.gravity:N0}"));
        y += 20;
        settings.gravity = GUI.HorizontalSlider(new Rect(x, y, width, height), settings.gravity, 0, 500f);

        y += 25;

        showParticles = GUI.Toggle(new Rect(x, y, width, height), showParticles, "Render Points");
        y += 20;
        showLines = GUI.Toggle(new Rect(x, y, width, height), showLines, "Render Lines");
        y += 20;
        rotateContainer = GUI.Toggle(new Rect(x, y, width, height), rotateContainer, "Container Rotation");
        
        y += 25;

        const int narrowWidth = 150;
        
        showContainer = GUI.Toggle(new Rect(x, y, narrowWidth, height), showContainer, "Render Container");
        y += 20;
        showGrid = GUI.Toggle(new Rect(x, y, narrowWidth, height), showGrid, "Render Grid");

        y += 20;

        // The checked state is stored as enum value 1 and unchecked as 0; the toggle shows as
        // checked when the shape is Sphere.
        settings.shape = (SPH.Settings.ContainerShape)(
            GUI.Toggle(new Rect(x, y, narrowWidth, height), settings.shape == SPH.Settings.ContainerShape.Sphere, "Sphere/Box") 
                ? 1 : 0);
        y += 20;

        GUI.Label(new Rect(x, y, narrowWidth, height), new GUIContent($"Sphere Radius: {settings.sphereRadius:F2}"));
        y += 20;
        settings.sphereRadius = GUI.HorizontalSlider(new Rect(x, y, narrowWidth, height), settings.sphereRadius, .5f, 10);
        
        y += 20;
        
        GUI.Label(new Rect(x, y, narrowWidth, height), new GUIContent($"Box Width: {settings.box.size.x:F2}"));
        y += 20;
        // The three box sliders are read first and combined afterwards, because Bounds is rebuilt
        // whole at the origin; any other center in settings.box is replaced while the controls are
        // shown.
        var boxX = GUI.HorizontalSlider(new Rect(x, y, narrowWidth, height), settings.box.size.x, .5f, 10);
        
        y += 15;
        
        GUI.Label(new Rect(x, y, narrowWidth, height), new GUIContent($"Box Height: {settings.box.size.y:F2}"));
        y += 20;
        var boxY = GUI.HorizontalSlider(new Rect(x, y, narrowWidth, height), settings.box.size.y, .5f, 10);
        
        y += 15;
        
        GUI.Label(new Rect(x, y, narrowWidth, height), new GUIContent($"Box Depth: {settings.box.size.z:F2}"));
        y += 20;
        var boxZ = GUI.HorizontalSlider(new Rect(x, y, narrowWidth, height), settings.box.size.z, .5f, 10);

        settings.box = new Bounds(Vector3.zero, new Vector3(boxX, boxY, boxZ));
    }
    
    void Update() {
        // Transforming world down by the inverse of the container's rotation gives gravity in the
        // container's local frame, so gravity stays world-down as the container turns.
        fluid.gravityDirection = transform.InverseTransformDirection(Vector3.down);
        fluid.generatePairs = showLines;
        
        // Only fluid.Update is timed; the shown value is the elapsed time of whichever frame ends
        // the one-second window, not an average.
        timer.Restart();
        // Delta time is capped at 1/60 s, so a 0.1 s frame still advances the simulation by about
        // 0.0167 s, then scaled by timeScale.
        fluid.Update(min(1 / 60f, Time.deltaTime), timeScale);
        timer.Stop();
        
        Render();

        if (Input.GetKeyDown(KeyCode.Tab)) {
            showControls = !showControls;
        }

        // Shift+R is tested first because GetKeyDown(R) is also true then; plain R starts a new
        // blend between two random rotations from t = 0.
        if (Input.GetKeyDown(KeyCode.R) && Input.GetKey(KeyCode.LeftShift)) {
            rotateContainer = !rotateContainer;
        } else if (Input.GetKeyDown(KeyCode.R)) {
            t = 0;
            
            fromRotation = Random.rotationUniform;
            toRotation = Random.rotationUniform;
        } else if (t >= 1) {
            t -= 1;
            
            fromRotation = transform.rotation;
            toRotation = Random.rotationUniform;
        }

        transform.rotation = Quaternion.Lerp(fromRotation, toRotation, t);
        
        if (rotateContainer) {
            // At 0.1 per second one blend takes ten seconds; with rotation off, t stays put and
            // the container holds its pose.
            t += Time.deltaTime * .1f;
        }

        // The cap keeps the count within the range of ushort, the type the pair buffer is read as
        // in Render.
        if (Input.GetKeyDown(KeyCode.Alpha2) && particleCount < 65_000) { 
            particleCount += 1_000;

            t = 0;
            transform.rotation = Quaternion.identity;
            fromRotation = quaternion.identity;

            // Disposing and re-creating rebuilds the fluid with the new particleCount; the
            // rotation is first reset to identity so the new fluid starts unrotated.
            OnDisable();
            OnEnable();
        } else if (Input.GetKeyDown(KeyCode.Alpha1) && particleCount > 1000) {
            particleCount -= 1_000;
            
            t = 0;
            transform.rotation = Quaternion.identity;
            fromRotation = quaternion.identity;
            
            OnDisable();
            OnEnable();
        }

        time += Time.deltaTime;

        if (time > 1) {
            time -= 1;
            lastFps = frames;

            // Converts ticks to milliseconds: with a Frequency of 10,000,000, 25,000 ticks gives
            // 2.5 ms.
            var elapsed = ((timer.ElapsedTicks * 1_000f) / Stopwatch.Frequency);

            text.text = $"Simulation time: {elapsed:F1} ms\n" +
                        $"FPS: {lastFps:F1}\n" +
                        $"Points: {fluid.activeParticles:N0}\n" +
                        $"Lines: {fluid.pairs.Length:N0}";

            frames = 0;
        }

        frames++;
    }

    void OnDisable() {
        fluid.Dispose();
    }

    void Render() {
        // Push and Pop bracket this method so the matrix and thickness set here do not carry over
        // to other XDraw users.
        XDraw.Push();
        XDraw.Matrix = transform.localToWorldMatrix;
        
        if (Input.GetKeyDown(KeyCode.P)) {
            showParticles = !showParticles;
        }

        if (Input.GetKeyDown(KeyCode.L)) {
            showLines = !showLines;
            
            // The pair list is cleared on toggling, so no earlier pair list is drawn or counted
            // after line generation is switched.
            fluid.pairs.Clear();
        }

        if (Input.GetKeyDown(KeyCode.UpArrow)) {
            Camera.main.transform.Translate(0, 0, .25f);
        }
        
        if (Input.GetKeyDown(KeyCode.DownArrow)) {
            Camera.main.transform.Translate(0, 0, -.25f);
        }

        if (showParticles) {
            // Particle positions are four floats each, so they are passed as Vector4 pointers.
            XDraw.Points3D((Vector4*)fluid.positions.GetUnsafePtr(), fluid.positions.Length, pointSize, particle);
        }

        // Meshing runs every frame while enabled, over only the first surfaceParticleCount surface
        // positions, with temporary lists disposed at the end of the block.
        if (generateMesh) {
            var edgeFront = new NativeList<BallPivotingAlgorithm.Edge>(Allocator.TempJob);
            var innerEdges = new NativeList<BallPivotingAlgorithm.Edge>(Allocator.TempJob);
			
            var tris = new NativeList<BallPivotingAlgorithm.Triangle>(Allocator.TempJob);
            var neighbours = new NativeList<ushort>(Allocator.TempJob);

            var surfaceCount = fluid.surfaceParticleCount;
            var positions = fluid.surfacePositions;
            var normals = fluid.surfaceNormals;

            XDraw.Points3D((Vector3*)positions.GetUnsafePtr(), surfaceCount, pointSize, particle);
			
            // Run executes the job synchronously on the main thread; the triangles are read from
            // the shared tris list afterwards.
            new BallPivotingAlgorithm.BPAJob {
                points = positions.Slice(0, surfaceCount),
			
                edgeFront = edgeFront,
                innerEdges = innerEdges,
			
                triangles = tris,
                ballRadius = ball,
                neighbours = neighbours,
                maxIteration = 10000000
            }.Run();

            for (var i = 0; i < tris.Length; i++) {
                var triangle = tris[i];
                var p1 = positions[triangle.i];
                var p2 = positions[triangle.j];
                var p3 = positions[triangle.k];

                XDraw.Triangle(p1, p2, p3);
            }
			
            edgeFront.Dispose();
            innerEdges.Dispose();
            tris.Dispose();
            neighbours.Dispose();
        }

        if (showLines) {
            // Each pair contributes two ushort indices into positions, so 300 pairs give 600
            // indices.
            XDraw.Lines((Vector4*)fluid.positions.GetUnsafePtr(), fluid.positions.Length, (ushort*)fluid.pairs.GetUnsafePtr(), fluid.pairs.Length * 2, 1, neighbour);
        }
        
        if (showContainer) {
            XDraw.Thickness = 2;

            // Thickness 2 stays set after this block and so also applies to the sphere grid below;
            // the box grid sets its own value of 1.
            if (settings.shape == SPH.Settings.ContainerShape.Sphere) {
                XDraw.Sphere(Vector3.zero, settings.sphereRadius);
            } else {
                XDraw.Bounds(settings.box, containerColor);
            }
        }
        
        if (showGrid) { 
            if (settings.shape == SPH.Settings.ContainerShape.Sphere) { 
                // Cells per axis cover the cube around the sphere: radius 1 with cellSize 0.3
                // gives ceil(2 / 0.3) = 7 lines of cells.
                var size = (int3)ceil(float3(settings.sphereRadius * 2) / fluid.cellSize);
                var grids = new Vector3Int(size.x, size.y, size.z);
                var min = float3(-settings.sphereRadius);
                var dimensions = float3(settings.sphereRadius * 2);
            
                // Zeroing the X count draws a plane facing X at min; shifting min by the full
                // width draws the opposite face. The Y and Z passes repeat this, giving six faces.
                var gridsX = grids;
                gridsX.x = 0;

                XDraw.Grid(
                    min, dimensions,
                    gridsX, gridColor
                );
            
                min.x += dimensions.x;
            
                XDraw.Grid(
                    min, dimensions,
                    gridsX, gridColor
                );

                var gridsY = grids;
                // min is reset because the X pass moved it to the far face.
                min = float3(-settings.sphereRadius);
                gridsY.y = 0;

                XDraw.Grid(
                    min, dimensions,
                    gridsY, gridColor
                );
            
                min.y += dimensions.y;
            
                XDraw.Grid(
                    min, dimensions,
                    gridsY, gridColor
                );

                var gridsZ = grids;
                min = float3(-settings.sphereRadius);
                gridsZ.z = 0;

                XDraw.Grid(
                    min, dimensions,
                    gridsZ, gridColor
                );
            
                min.z += dimensions.z;
            
                XDraw.Grid(
                    min, dimensions,
                    gridsZ, gridColor
                );
            } else {
                XDraw.Thickness = 1;

                // Same six-face scheme as the sphere case, but sized to the box, so a 2-unit width
                // with cellSize 0.5 gives 4 cells.
                var size = (int3)ceil((float3)settings.box.size / fluid.cellSize);
                var grids = new Vector3Int(size.x, size.y, size.z);
                var dimensions = settings.box.size;
                var min = settings.box.min;

                var gridsX = grids;
                gridsX.x = 0;

                XDraw.Grid(
                    min, dimensions,
                    gridsX, gridColor
                );

                min.x += dimensions.x;

                XDraw.Grid(
                    min, dimensions,
                    gridsX, gridColor
                );

                // min is reset before each axis pass, since the previous pass shifted it to the
                // far face.
                min = settings.box.min;

                var gridsY = grids;
                gridsY.y = 0;

                XDraw.Grid(
                    min, dimensions,
                    gridsY, gridColor
                );

                min.y += dimensions.y;

                XDraw.Grid(
                    min, dimensions,
                    gridsY, gridColor
                );

                min = settings.box.min;

                var gridsZ = grids;
                gridsZ.z = 0;

                XDraw.Grid(
                    min, dimensions,
                    gridsZ, gridColor
                );

                min.z += dimensions.z;

                XDraw.Grid(
                    min, dimensions,
                    gridsZ, gridColor
                );
            }
        }

        XDraw.Pop();
    }

    /// <summary>
    /// Shared by Update, which restarts it around each fluid step and reads it for the stats text.
    /// </summary>
    private Stopwatch timer = new Stopwatch();
}
