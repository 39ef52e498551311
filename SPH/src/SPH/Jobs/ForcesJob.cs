/*
 * Computes each particle's force from its neighbourTable row. Pressure comes from the spiky
 * gradient, viscosity from the viscosity Laplacian and a surface vector from the poly6 gradient,
 * each weighted by the neighbour's inverse density. The surface vector goes to vectors for
 * FilterSurfaceJob. The combined force, with gravity along down, goes to forces for
 * IntegrationJob.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace SPH.Jobs
{
    [BurstCompile]
    internal struct ForcesJob : IJobParallelFor
    {
        [ReadOnly] public NativeArray<ushort> neighbourTable;
        [ReadOnly] public NativeArray<float4> positions;
        [ReadOnly] public NativeArray<float4> velocities;
        [ReadOnly] public NativeArray<float> pressures;
        [ReadOnly] public NativeArray<float> densities;
        [WriteOnly] public NativeArray<float4> forces;
        [WriteOnly] public NativeArray<float4> vectors;
        
        public Poly6Kernel poly6Kernel;
        public SpikyKernel spikyKernel;
        public ViscosityKernel viscKernel;
        public float4 down;
        public float particleMass;
        public float viscosity;
        public float surfaceTension;
        public float gravity;

        private float poly6Const;

        public void Execute(int index)
        {
            var pressure = float4.zero;
            // This local hides the viscosity field, so the field is read as this.viscosity.
            var viscosity = float4.zero;
            var vector = float4.zero;

            var pI = pressures[index];
            var vI = velocities[index];

            var tableIndex = (Fluid.MAX_NEIGHBOURS + 1) * index;
            var count = neighbourTable[tableIndex++];

            // The post-decrement runs the body exactly count times; the table index has already
            // moved past the count slot.
            while (count-- > 0)
            {
                var j = neighbourTable[tableIndex++];
                var rX = positions[index] - positions[j];
                var r2 = math.lengthsq(rX);
                var r = math.sqrt(r2);

                var pJ = pressures[j];
                var invRhoJ = 1 / densities[j];

                // rX points from neighbour j to this particle, and the pressures of both are
                // added.
                pressure -= (pI + pJ) * invRhoJ * spikyKernel.Gradient(r) * rX;
                
                var vJ = velocities[j];
                viscosity += (vJ - vI) * (invRhoJ * this.viscosity * viscKernel.Laplacian(r));
                vector += poly6Kernel.Gradient(r2) * invRhoJ * rX;
            }
            // The 1e6 cancels the 1e-6 inside gradientConst, so the net factor is −945 / (32π h⁹).
            vector *= poly6Kernel.gradientConst * 1e6f;
            vectors[index] = vector;
            
            var grav = gravity * down;
            // Each kernel constant is applied once here. Halving the pressure term averages the
            // summed pI + pJ.
            forces[index] = particleMass * (grav + pressure * spikyKernel.gradientConst * 0.5f + 
                                            viscosity * viscKernel.laplacianConst + vector * surfaceTension);
        }
    }
}
