using UnityEngine;
using System.Runtime.CompilerServices;

namespace XDrawGizmos {
	/// <summary>Representation of an Icon as sent to the GPU as structured data</summary>
	internal readonly struct Icon {
		public readonly Vector3 center;
		public readonly Color32 color;
		public readonly uint sizeAndMatrixIndex;
		public readonly int iconIndex;

		public Icon (in Vector3 center, Color32 color, float size, int iconIndex, int matrixIndex) {
			this.center = center;
			this.color = color;
			// The size is stored as fixed point with 4 fractional bits in the high 16 bits. For
			// example, a size of 2.5 becomes 40. The matrix index sits in the low 16 bits and is
			// added, not masked, so it must be below 65536.
			this.sizeAndMatrixIndex = ((uint)(ushort)(size*16) << 16) + (uint)matrixIndex;
			this.iconIndex = iconIndex;
		}
	}

	/// <summary>
	/// All icons in a scene are rendered using a single draw call.
	/// Supports per-gizmos transformation matrices.
	/// See: BaseRenderer
	/// </summary>
	internal sealed class IconRenderer : BaseRenderer<Icon> {
		private readonly Texture2DArray icons;

		public IconRenderer (string shaderName, Texture2DArray icons) : base(shaderName) {
			this.icons = icons;
			this.computeBuffer.name = "Icons";
		}

		/// <summary>
		/// Renders the primitives.
		/// After a call to this method <see cref="Size"/> will still be the same as previously
		/// unless <see cref="Clear"/> is called in between.
		/// </summary>
		public override void Render (bool visibleThroughObstacles, bool doubleSided) {
			// Render binds a texture, so the material has to exist even if SetBuffers was not
			// called after it was destroyed.
			if (material == null) RecreateMaterial();
			material.SetTexture("_Icons", icons);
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
