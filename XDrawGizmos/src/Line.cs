using UnityEngine;
using System.Runtime.CompilerServices;

namespace XDrawGizmos {
	/// <summary>
	/// Representation of a Line as sent to the GPU as structured data.
	/// For rendering lines see: <see cref="LineRenderer"/>
	/// </summary>
	internal readonly struct Line {
		public readonly Vector3 start;
		public readonly Color32 color;
		public readonly Vector3 end;
		/// <summary>
		/// The high 16 bits hold the thickness times 16 and the low 16 bits hold the matrix index.
		/// For example, a thickness of 1.5 becomes 24 &lt;&lt; 16.
		/// </summary>
		public readonly uint thicknessAndMatrixIndex;

		public Line (in Vector3 start, in Vector3 end, Color32 color, float thickness, int matrixIndex) {
			this.start = start;
			this.end = end;
			this.color = color;
			thicknessAndMatrixIndex = ((uint)(ushort)(thickness*16) << 16) + (uint)matrixIndex;
		}
	}

	internal readonly struct LineExtra {
		public readonly Color32 color;
		public readonly uint thicknessAndMatrixIndex;

		public LineExtra (Color32 color, float thickness, int matrixIndex) {
			this.color = color;
			thicknessAndMatrixIndex = ((uint)(ushort)(thickness*16) << 16) + (uint)matrixIndex;
		}
	}

	/// <summary>
	/// All lines in a scene are rendered using a single draw call.
	/// Supports per-gizmos transformation matrices.
	/// See: BaseRenderer
	/// </summary>
	internal sealed class LineRenderer : BaseRenderer<Line> {
		public LineRenderer (string shaderName) : base(shaderName) {
			this.computeBuffer.name = "Lines";
		}

		/// <summary>
		/// Renders the primitives.
		/// After a call to this method <see cref="Size"/> will still be the same as previously
		/// unless <see cref="Clear"/> is called in between.
		/// </summary>
		public override void Render (bool visibleThroughObstacles, bool doubleSided) {
			computeBuffer.SetData(primitives.AsNativeArray());
			material.SetPass(0);
			Graphics.DrawProceduralNow(MeshTopology.Points, primitives.Size, 1);
			if (visibleThroughObstacles) {
				material.SetPass(1);
				Graphics.DrawProceduralNow(MeshTopology.Points, primitives.Size, 1);
			}
		}
	}
}
