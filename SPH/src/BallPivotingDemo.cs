/*
 * Scatters count random points through bounds once on enable, seeded by seed so the same layout
 * comes back, and keeps them in a persistent native array that is freed on disable. Every frame it
 * draws the points, then CreateMesh runs the ball-pivoting job over them on the main thread with
 * fresh temporary lists. It draws the resulting triangles, the edge front and the last pivot's
 * target vertex and edges, then disposes the lists. triCount is passed to the job as maxIteration.
 */
using SPH;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using XDrawGizmos;
using Random = UnityEngine.Random;

public unsafe class BallPivotingDemo : MonoBehaviour {
	public int count = 100;
	public int seed = 0;

	[Range(.01f, .5f)]
	public float ballRadius = .2f;
	
	public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
	public float pointRadius = .01f;
	public Color32 pointColor = Color.white;
	public float lineThickness = .5f;
	public Color32 lineColor = Color.white;
	public Color32 solidColor = Color.white;
	public NativeArray<float3> points;
	public int triCount = 0;
	
	void OnEnable() {
		float3 CalculateRandomPosition(Bounds bounds) {
			var rx = Random.value;
			var ry = Random.value;
			var rz = Random.value;

			// Each Random.value in [0,1] scales one axis of the size and is offset from min; with
			// the default unit bounds (min -0.5), rx = 0.25 gives x = -0.25.
			var random = new float3(rx, ry, rz) * bounds.size;
			return bounds.min + (Vector3)random;
		}
		
		// Points are generated only here, so edits to count, seed or bounds show only after the
		// component is re-enabled.
		points = new NativeArray<float3>(count, Allocator.Persistent, NativeArrayOptions.ClearMemory);
		
		Random.InitState(seed);
		
		for (int i = 0; i < count; i++) {
			points[i] = CalculateRandomPosition(bounds);
		}
	}

	public void Update() {
		// Fewer than three points cannot form a triangle, so nothing is drawn or meshed.
		if (count < 3) {
			return;
		}

		XDraw.Radius = 3f;

		RenderPoints();
		CreateMesh();
	}

	void OnDisable() {
		points.Dispose();
	}
	
	void CreateMesh() {
		
		// These TempJob lists live only for this call; all four are disposed at the end of
		// CreateMesh.
		var edgeFront = new NativeList<BallPivotingAlgorithm.Edge>(Allocator.TempJob);
		var innerEdges = new NativeList<BallPivotingAlgorithm.Edge>(Allocator.TempJob);
		
		var tris = new NativeList<BallPivotingAlgorithm.Triangle>(Allocator.TempJob);
		var neighbours = new NativeList<ushort>(Allocator.TempJob);

		var job = new BallPivotingAlgorithm.BPAJob {
			points = points,
			
			edgeFront = edgeFront,
			innerEdges = innerEdges,
			
			triangles = tris,
			ballRadius = ballRadius,
			neighbours = neighbours,
			maxIteration = triCount
		};
		
		// Execute runs synchronously on this thread and, unlike Run, on this job rather than a
		// copy, so the lists and job fields below are filled once it returns.
		job.Execute();

		for (var i = 0; i < tris.Length; i++) {
			RenderTriangle(tris[i], true);
		}

		XDraw.Color = Color.yellow;
		XDraw.Thickness = 3;
		
		for (int i = 0; i < job.edgeFront.Length; i++) {
			var edge = job.edgeFront[i];
			var p1 = points[edge.i];
			var p2 = points[edge.j];
			
			XDraw.Line(p1, p2);
		}
		
		// targetVertex, baseEdge, edgeS and edgeT are read back from the job after Execute; they
		// index into points and show where the last pivot stopped.
		var targetPoint = points[job.targetVertex];
		XDraw.Point3D(targetPoint, pointRadius * 2, Color.red);

		var be1 = points[job.baseEdge.i];
		var be2 = points[job.baseEdge.j];
		XDraw.Line(be1, be2, Color.green);
		
		var se1 = points[job.edgeS.i];
		var se2 = points[job.edgeS.j];
		XDraw.Line(se1, se2, Color.cyan);
		
		var te1 = points[job.edgeT.i];
		var te2 = points[job.edgeT.j];
		XDraw.Line(te1, te2, Color.cyan);
		
		edgeFront.Dispose();
		innerEdges.Dispose();
		tris.Dispose();
		neighbours.Dispose();
	}
	
	void RenderTriangle(BallPivotingAlgorithm.Triangle t, bool b) {
		XDraw.DoubleSidedGeometry = false;
		XDraw.Thickness = lineThickness;

		var i1 = t.i;
		var i2 = t.j;
		var i3 = t.k;
		
		XDraw.SolidTriangle(points[i1], points[i2], points[i3], solidColor);
		
		XDraw.Triangle(points[i1], points[i2], points[i3], lineColor);
	}

	void RenderPoints() {
		if (!points.IsCreated) {
			return;
		}
		
		// float3 and Vector3 are both three packed floats, so the native buffer can be handed to
		// XDraw as Vector3 pointers without copying.
		XDraw.Points3D((Vector3*)points.GetUnsafePtr(), points.Length, pointRadius, pointColor);
	}
}
