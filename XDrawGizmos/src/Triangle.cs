using UnityEngine;
using System.Runtime.CompilerServices;

namespace XDrawGizmos {
	/// <summary>
	/// Representation of a vertex as sent to the GPU as structured data.
	/// For rendering triangles see: <see cref="TriangleRenderer"/>
	/// </summary>
	internal readonly struct Vertex {
		public readonly Vector3 position;
		public readonly Color32 color;
		public readonly int matrixIndex;

		public Vertex (in Vector3 position, Color32 color, int matrixIndex) {
			this.position = position;
			this.color = color;
			this.matrixIndex = matrixIndex;
		}
	}

	/// <summary>
	/// All triangles in a scene are rendered using a single draw call.
	/// Supports per-gizmos transformation matrices.
	/// See: <see cref="BaseRenderer"/>
	/// </summary>
	internal sealed class TriangleRenderer : BaseRenderer<Vertex> {
		public TriangleRenderer (string shaderName) : base(shaderName) {
			this.computeBuffer.name = "Triangles";
		}

		/// <summary>
		/// Renders the primitives.
		/// After a call to this method <see cref="Size"/> will still be the same as previously
		/// unless <see cref="Clear"/> is called in between.
		/// </summary>
		public override void Render (bool visibleThroughObstacles, bool doubleSided) {
			computeBuffer.SetData(primitives.AsNativeArray());
			// Passes 0 and 1 are used for double-sided triangles and passes 2 and 3 for
			// single-sided ones. Within each pair, the second pass is the through-obstacles draw.
			if (doubleSided) {
				material.SetPass(0);
				// Each Vertex is one procedural vertex, so Size must be a multiple of 3 for the
				// triangles to form correctly.
				Graphics.DrawProceduralNow(MeshTopology.Triangles, primitives.Size, 1);
				if (visibleThroughObstacles) {
					material.SetPass(1);
					Graphics.DrawProceduralNow(MeshTopology.Triangles, primitives.Size, 1);
				}
			} else {
				material.SetPass(2);
				Graphics.DrawProceduralNow(MeshTopology.Triangles, primitives.Size, 1);
				if (visibleThroughObstacles) {
					material.SetPass(3);
					Graphics.DrawProceduralNow(MeshTopology.Triangles, primitives.Size, 1);
				}
			}
		}
	}
}
