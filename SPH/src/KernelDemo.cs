/*
 * Plots one chosen SPH kernel as a height field so its value, gradient and Laplacian can be
 * compared, in edit mode as well as play mode. Each frame it samples count points in the unit disc
 * with a fixed seed, evaluates the three quantities at each point with their constants applied,
 * and draws each as a point whose height is scaled by its range slider. The circle marks radius h.
 * The whole plot is scaled 100 times and spins at 10 degrees per second about Y.
 */
using System;
using SPH;
using Unity.Mathematics;
using UnityEngine;
using XDrawGizmos;
using static Unity.Mathematics.math;
using Random = UnityEngine.Random;

[ExecuteInEditMode]
public class KernelDemo : MonoBehaviour {
	public enum KernelType { Poly6, Spiky, Viscosity }
	
	[Range(0,2)]
	public float h = 1;
	public KernelType kernelType;
	public int count = 1000;
	[Range(.01f, 1)]
	public float pointRadius = .5f;

	[Header("Value")]
	public Color32 valueColor = Color.green;
	[Range(0,1)]
	public float vRange = 1;
	[Header("Gradient")]
	public Color32 gradientColor = Color.red;
	[Range(0,1)]
	public float gRange = 1;
	[Header("Laplacian")]
	public Color32 laplacianColor = Color.cyan;
	[Range(0,1)]
	public float lRange = 1;

	void Update() {
		XDraw.Push();
		XDraw.Radius3D = pointRadius;
		XDraw.Matrix = transform.localToWorldMatrix * Matrix4x4.TRS(
			Vector3.zero, Quaternion.Euler(0, Time.time * 10, 0), new Vector3(100, 100, 100)
		);
		
		XDraw.Circle(Vector3.zero, Vector3.up, h);

		// Reseeding every frame gives the same sample points each frame, so the plot only changes
		// with the settings.
		Random.InitState(1);
		
		for (var i = 0; i < count; i++) {
			var insideCircle = (float2)Random.insideUnitCircle;
			var rsq = lengthsq(insideCircle);
			var r = sqrt(rsq);

			var rv4 = float4(insideCircle.x, insideCircle.y, 0, 0);

			float v, laplacian;
			float4 gradient;

			switch (kernelType) {
				case KernelType.Poly6:
					// Poly6 is evaluated on the squared distance, while Spiky and Viscosity take
					// the distance r itself.
					var poly6 = new Poly6Kernel(h);
					
					v = poly6.Value(rsq) * poly6.valueConst;
					gradient = poly6.Gradient(rsq) * rv4 * poly6.gradientConst;
					laplacian = poly6.Laplacian(rsq) * poly6.laplacianConst;
					break;
				case KernelType.Spiky:
					var spiky = new SpikyKernel(h);
					
					v = spiky.Value(r) * spiky.valueConst;
					gradient = spiky.Gradient(r) * rv4 * spiky.gradientConst;
					laplacian = spiky.Laplacian(r) * spiky.laplacianConst;
					break;
				case KernelType.Viscosity:
					var viscosity = new ViscosityKernel(h);
					
					v = viscosity.Value(r) * viscosity.valueConst;
					gradient = viscosity.Gradient(r) * rv4 * viscosity.gradientConst;
					laplacian = viscosity.Laplacian(r) * viscosity.laplacianConst;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			
			// The gradient's length is signed positive when it points back toward the center
			// (against the sample's direction) and negative when it points outward.
			var g = length(gradient) * sign(dot(-gradient, new float4(insideCircle.x, insideCircle.y, 0, 0)));
			
			var vec = new Vector3(insideCircle.x, v * vRange, insideCircle.y);
			XDraw.Point3D(vec, valueColor);
			
			vec = new Vector3(insideCircle.x, g * gRange, insideCircle.y);
			XDraw.Point3D(vec, gradientColor);

			vec = new Vector3(insideCircle.x, laplacian * lRange, insideCircle.y);
			XDraw.Point3D(vec, laplacianColor);
		}
		
		XDraw.Pop();
	}
}
