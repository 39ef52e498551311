using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace XDrawGizmos {
	/// <summary>Common base class for renderers of different primitive types</summary>
	internal abstract class BaseRenderer : IDisposable {
		/// <summary>Number of primitives that this renderer is supposed to render</summary>
		public abstract int Size { get; }

		/// <summary>Assigns the shared matrix buffer to this renderer</summary>
		public abstract void SetBuffers (ComputeBuffer matrixBuffer);

		/// <summary>Draws all the contained primitives</summary>
		public abstract void Render (bool visibleThroughObstacles, bool doubleSided);

		/// <summary>Clears all primitives. After a call to this method Size will be zero</summary>
		public abstract void Clear ();

		public abstract void Dispose ();

		/// <summary>
		/// Ensures that the buffer has at least the specified capacity.
		/// If the buffer already has a large enough size, nothing is done.
		/// Otherwise the buffer is resized to fit this new size.
		///
		/// This method must be called <b>before</b> ComputeBuffer.SetData is called.
		/// If it is called between SetData and the call to Draw then the buffer will have been erased and the
		/// rendering will only show up the first frame.
		/// </summary>
		public static void EnsureCapacity (ref ComputeBuffer buffer, int capacity) {
			// ComputeBuffer.count is in elements, not bytes, so capacity must also be an element
			// count.
			int size = buffer.count;

			// Returning early keeps the existing buffer, so data already uploaded with SetData
			// this frame stays valid.
			if (size >= capacity) return;

			const int minLength = 1024;
			// Doubling keeps reallocations rare as the primitive count grows; an empty buffer
			// starts at 1024 elements. Example: count 1024 and capacity 1500 gives 2048.
			int newLength = size == 0 ? minLength : size * 2;
			// A single large jump can exceed double the old size. Example: count 1024 and capacity
			// 5000 gives 5000, not 2048.
			if (newLength < capacity) newLength = capacity;

			// The new buffer is created before the old one is disposed and keeps the same stride,
			// so the element layout the shader reads does not change. Any material binding still
			// points at the disposed buffer until the buffer is assigned again, so SetBuffers grows
			// the buffers before it binds them.
			var newBuffer = new ComputeBuffer(newLength, buffer.stride);
			buffer.Dispose();
			buffer = newBuffer;
		}
	}

	/// <summary>
	/// Base renderer for a single primitive type (sphere, cube, etc.).
	/// All primitives of the same type are rendered in a single draw call using compute buffers.
	/// </summary>
	/// <typeparam name="T">Data passed to the GPU for each primitive of this type</typeparam>
	internal abstract class BaseRenderer<T> : BaseRenderer where T : unmanaged {
		private readonly string shaderName;
		/// <summary>
		/// This holds the CPU-side copy of the primitives. It is uploaded to computeBuffer on every
		/// Render, so appends go here and never go straight to the GPU.
		/// </summary>
		protected readonly UnsafeBuffer<T> primitives;
		protected ComputeBuffer computeBuffer;
		protected Material material;

		protected BaseRenderer (string shaderName) {
			this.shaderName = shaderName;
			primitives = new UnsafeBuffer<T>();
			var size = Marshal.SizeOf<T>();
			// The count here is 1024 times the element size, so the initial buffer holds more
			// elements than the 1024 minimum used by EnsureCapacity.
			computeBuffer = new ComputeBuffer(1024 * size, size);
			RecreateMaterial();
		}

		protected virtual void RecreateMaterial () {
			material = new Material(Shader.Find(shaderName));
			// Grey at half alpha is the color the material gets for _ZTestFailColor; pass 1 draws
			// the primitives that are visible through obstacles.
			material.SetColor("_ZTestFailColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
		}

		/// <summary>Assigns the shared matrix buffer to this renderer</summary>
		public sealed override void SetBuffers (ComputeBuffer matrixBuffer) {
			// The material can be destroyed from outside, for example on a domain or scene reload,
			// so it is rebuilt before any buffers are bound to it.
			if (material == null) RecreateMaterial();
			EnsureCapacity(ref computeBuffer, primitives.Size);
			material.SetBuffer("_Points", computeBuffer);
			material.SetBuffer("_Matrices", matrixBuffer);
		}

		/// <summary>
		/// Adds a primitive of this type
		/// After all primitives have been added, call <see cref="Render"/> to draw all of them.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Append (in T primitive) {
			primitives.Append(in primitive);
		}

		/// <summary>Number of primitives that this renderer is supposed to render</summary>
		public sealed override int Size => primitives.Size;

		/// <summary>Clears all primitives. After a call to this method <see cref="Size"/> will be zero</summary>
		public sealed override void Clear () {
			primitives.Clear();
		}

		public sealed override void Dispose () {
			// Destroy is deferred and is only allowed in play mode. In edit mode, DestroyImmediate
			// is required so the material does not leak.
			if (Application.isPlaying) UnityEngine.Object.Destroy(material);
			else UnityEngine.Object.DestroyImmediate(material);
			computeBuffer.Dispose();
		}
	}

	/// <summary>
	/// Renders batches of lines given as vertex positions and index pairs.
	/// All lines appended in one batch share color, thickness and matrix index.
	/// </summary>
	internal sealed class BatchedLineRenderer<TIndex, TVertex> : BaseRenderer where TIndex : unmanaged, ILineIndexPair where TVertex : unmanaged {
		private readonly string shaderName;
		private readonly int bytesPerIndex;
		private readonly UnsafeBuffer<TVertex> positionBuffer;
		private readonly UnsafeBuffer<TIndex> indexBuffer;
		private readonly UnsafeBuffer<LineExtra> extraBuffer;
		private ComputeBuffer positionComputeBuffer;
		private ComputeBuffer indexComputeBuffer;
		private ComputeBuffer extraComputeBuffer;
		private Material material;

		public BatchedLineRenderer (string shaderName) {
			this.shaderName = shaderName;
			positionBuffer = new UnsafeBuffer<TVertex>();
			indexBuffer = new UnsafeBuffer<TIndex>();
			extraBuffer = new UnsafeBuffer<LineExtra>();
			var vertexSize = Marshal.SizeOf<TVertex>();
			var indexSize = Marshal.SizeOf<TIndex>();
			// Each pair holds two indices
			bytesPerIndex = indexSize / 2;
			var extraSize = Marshal.SizeOf<LineExtra>();
			positionComputeBuffer = new ComputeBuffer(1024*vertexSize, vertexSize);
			indexComputeBuffer = new ComputeBuffer(1024*indexSize, indexSize);
			extraComputeBuffer = new ComputeBuffer(1024*extraSize, extraSize);
			positionComputeBuffer.name = "Positions";
			indexComputeBuffer.name = "Indices";
			extraComputeBuffer.name = "Extra";
			RecreateMaterial();
		}

		/// <summary>
		/// Each call appends one batch of lines. The indices refer to this batch's positions, so
		/// they are offset by the count of positions appended earlier.
		/// </summary>
		public unsafe void AppendMany (TVertex* positions, int positionCount, TIndex* indices, int lineCount, Color32 color, float thickness, int matrixIndex) {
			var offset = (uint)positionBuffer.Size;
			// Allocate space for the new positions and indices
			positionBuffer.EnsureExtraSpace(positionCount);
			// EnsureExtraSpace may reallocate, so firstFree is only read after it returns. Reading
			// it earlier would write into the old array.
			UnsafeUtility.MemCpy(positionBuffer.firstFree, positions, sizeof(TVertex)*positionCount);
			positionBuffer.Size += positionCount;

			indexBuffer.EnsureExtraSpace(lineCount);
			UnsafeUtility.MemCpy(indexBuffer.firstFree, indices, sizeof(TIndex)*lineCount);
			// The pairs are offset as 32-bit words: a Line16 packs both 16-bit indices in one word,
			// a Line32 holds one index per word.
			var words = (uint*)indexBuffer.firstFree;
			var wordOffset = bytesPerIndex == 2 ? offset + (offset << 16) : offset;
			for (int i = 0; i < sizeof(TIndex)*lineCount/4; i++) words[i] += wordOffset;
			indexBuffer.Size += lineCount;

			extraBuffer.EnsureExtraSpace(lineCount);
			LineExtra extra = new LineExtra(color, thickness, matrixIndex);
			// The same LineExtra is repeated once per line, so extraBuffer stays exactly as long
			// as indexBuffer. Size and the shader both rely on that.
			UnsafeUtility.MemCpyReplicate(extraBuffer.firstFree, &extra, Marshal.SizeOf<LineExtra>(), lineCount);
			extraBuffer.Size += lineCount;
		}

		private void RecreateMaterial () {
			material = new Material(Shader.Find(shaderName));
			material.SetColor("_ZTestFailColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
			// The generic type names are turned into shader keywords, so the shader variant is
			// chosen to match the memory layout of TIndex and TVertex.
			material.EnableKeyword(typeof(TIndex).Name);
			material.EnableKeyword(typeof(TVertex).Name);
		}

		/// <summary>Number of primitives that this renderer is supposed to render</summary>
		public override int Size => extraBuffer.Size;

		/// <summary>Assigns the shared matrix buffer to this renderer</summary>
		public override void SetBuffers (ComputeBuffer matrixBuffer) {
			if (material == null) RecreateMaterial();
			// Capacity must be ensured before SetData. Growing the buffer after the upload would
			// discard the data.
			EnsureCapacity(ref positionComputeBuffer, positionBuffer.Size);
			EnsureCapacity(ref indexComputeBuffer, indexBuffer.Size);
			EnsureCapacity(ref extraComputeBuffer, extraBuffer.Size);
			material.SetBuffer("_Positions", positionComputeBuffer);
			material.SetBuffer("_Indices", indexComputeBuffer);
			material.SetBuffer("_Extras", extraComputeBuffer);
			material.SetBuffer("_Matrices", matrixBuffer);
		}

		/// <summary>
		/// Renders the primitives.
		/// After a call to this method <see cref="Size"/> will still be the same as previously
		/// unless <see cref="Clear"/> is called in between.
		/// </summary>
		public override void Render (bool visibleThroughObstacles, bool doubleSided) {
			positionComputeBuffer.SetData(positionBuffer.AsNativeArray());
			indexComputeBuffer.SetData(indexBuffer.AsNativeArray());
			extraComputeBuffer.SetData(extraBuffer.AsNativeArray());
			material.SetPass(0);
			// Pass 0 is the normal depth-tested draw. Pass 1 draws again only when
			// visibleThroughObstacles is set.
			Graphics.DrawProceduralNow(MeshTopology.Points, Size, 1);
			if (visibleThroughObstacles) {
				material.SetPass(1);
				Graphics.DrawProceduralNow(MeshTopology.Points, Size, 1);
			}
		}

		/// <summary>Clears all primitives. After a call to this method <see cref="Size"/> will be zero</summary>
		public override void Clear () {
			positionBuffer.Clear();
			indexBuffer.Clear();
			extraBuffer.Clear();
		}

		public override void Dispose () {
			if (Application.isPlaying) UnityEngine.Object.Destroy(material);
			else UnityEngine.Object.DestroyImmediate(material);
			positionComputeBuffer.Dispose();
			indexComputeBuffer.Dispose();
			extraComputeBuffer.Dispose();
		}
	}

	internal sealed class BatchedPointRenderer<TVertex> : BaseRenderer where TVertex : unmanaged {
		private readonly string shaderName;
		private readonly UnsafeBuffer<TVertex> positionBuffer;
		private readonly UnsafeBuffer<PointExtra> extraBuffer;
		private ComputeBuffer positionComputeBuffer;
		private ComputeBuffer extraComputeBuffer;
		private Material material;

		public BatchedPointRenderer (string shaderName) {
			this.shaderName = shaderName;
			positionBuffer = new UnsafeBuffer<TVertex>();
			extraBuffer = new UnsafeBuffer<PointExtra>();
			var vertexSize = Marshal.SizeOf<TVertex>();
			var extraSize = Marshal.SizeOf<PointExtra>();
			positionComputeBuffer = new ComputeBuffer(1024*vertexSize, vertexSize);
			extraComputeBuffer = new ComputeBuffer(1024*extraSize, extraSize);
			positionComputeBuffer.name = "Positions";
			extraComputeBuffer.name = "Extra";
			RecreateMaterial();
		}

		/// <summary>
		/// One PointExtra is written per position, so every point in this batch shares the same
		/// color, radius and matrix index.
		/// </summary>
		public unsafe void AppendMany (TVertex* positions, int positionCount, Color32 color, float radius, int matrixIndex) {
			// Allocate space for the new positions
			positionBuffer.EnsureExtraSpace(positionCount);
			UnsafeUtility.MemCpy(positionBuffer.firstFree, positions, sizeof(TVertex)*positionCount);
			positionBuffer.Size += positionCount;

			extraBuffer.EnsureExtraSpace(positionCount);
			PointExtra extra = new PointExtra(color, radius, matrixIndex);
			UnsafeUtility.MemCpyReplicate(extraBuffer.firstFree, &extra, Marshal.SizeOf<PointExtra>(), positionCount);
			extraBuffer.Size += positionCount;
		}

		private void RecreateMaterial () {
			material = new Material(Shader.Find(shaderName));
			material.SetColor("_ZTestFailColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
			material.EnableKeyword(typeof(TVertex).Name);
		}

		/// <summary>Number of primitives that this renderer is supposed to render</summary>
		public override int Size => extraBuffer.Size;

		/// <summary>Assigns the shared matrix buffer to this renderer</summary>
		public override void SetBuffers (ComputeBuffer matrixBuffer) {
			if (material == null) RecreateMaterial();
			// All buffers are grown first and then uploaded, the same order used by the line
			// renderer.
			EnsureCapacity(ref positionComputeBuffer, positionBuffer.Size);
			EnsureCapacity(ref extraComputeBuffer, extraBuffer.Size);
			material.SetBuffer("_Positions", positionComputeBuffer);
			material.SetBuffer("_Extras", extraComputeBuffer);
			material.SetBuffer("_Matrices", matrixBuffer);
		}

		/// <summary>
		/// Renders the primitives.
		/// After a call to this method <see cref="Size"/> will still be the same as previously
		/// unless <see cref="Clear"/> is called in between.
		/// </summary>
		public override void Render (bool visibleThroughObstacles, bool doubleSided) {
			positionComputeBuffer.SetData(positionBuffer.AsNativeArray());
			extraComputeBuffer.SetData(extraBuffer.AsNativeArray());
			material.SetPass(0);
			Graphics.DrawProceduralNow(MeshTopology.Points, Size, 1);
			if (visibleThroughObstacles) {
				material.SetPass(1);
				Graphics.DrawProceduralNow(MeshTopology.Points, Size, 1);
			}
		}

		/// <summary>Clears all primitives. After a call to this method <see cref="Size"/> will be zero</summary>
		public override void Clear () {
			positionBuffer.Clear();
			extraBuffer.Clear();
		}

		public override void Dispose () {
			if (Application.isPlaying) UnityEngine.Object.Destroy(material);
			else UnityEngine.Object.DestroyImmediate(material);
			positionComputeBuffer.Dispose();
			extraComputeBuffer.Dispose();
		}
	}
}
