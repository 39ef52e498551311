using UnityEngine;
using System.Runtime.CompilerServices;

namespace XDrawGizmos {
	/// <summary>
	/// Representation of a point as sent to the GPU as structured data.
	/// For rendering points see: <see cref="PointRenderer"/>
	/// </summary>
	internal readonly struct Point {
		public readonly Vector3 center;
		public readonly Color32 color;
		public readonly uint radiusAndMatrixIndex;

		public Point (in Vector3 center, Color32 color, float radius, int matrixIndex) {
			this.center = center;
			this.color = color;
			// 128 is the same multiplication factor used when rendering.
			// In short, this quantizes the floating point radius to an integer,
			// thus sacrificing some precision for better performance and memory usage.
			radius *= 128;
			// Casting to short keeps only whole units of 1/128. For example, a radius of 0.5
			// becomes 64. A radius of 256 or more gives 32768 or more, which no longer fits in a
			// short.
			var iradius = (short)radius;
			// A negative short is sign-extended when cast to uint, so its upper bits would spill
			// above bit 31 and past the 16-bit field.
			this.radiusAndMatrixIndex = ((uint)iradius << 16) + (uint)matrixIndex;
		}
	}

	internal readonly struct PointExtra {
		public readonly Color32 color;
		public readonly uint radiusAndMatrixIndex;

		public PointExtra (Color32 color, float radius, int matrixIndex) {
			this.color = color;
			// 128 is the same multiplication factor used when rendering.
			// In short, this quantizes the floating point radius to an integer,
			// thus sacrificing some precision for better performance and memory usage.
			radius *= 128;
			var iradius = (short)radius;
			this.radiusAndMatrixIndex = ((uint)iradius << 16) + (uint)matrixIndex;
		}
	}

	/// <summary>
	/// All points in a scene are rendered using a single draw call.
	/// Supports per-gizmos transformation matrices.
	/// See: BaseRenderer
	/// </summary>
	internal sealed class PointRenderer : BaseRenderer<Point> {
		public PointRenderer (string shaderName) : base(shaderName) {
			this.computeBuffer.name = "Points";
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
