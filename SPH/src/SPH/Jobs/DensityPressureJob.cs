/*
 * Visits, for each particle, its own grid cell and the 26 around it. Particles within h add to a
 * poly6 density sum and are recorded, up to MAX_NEIGHBOURS, in the particle's neighbourTable row.
 * It then sets pressure to k times the density's excess over the resting density.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace SPH.Jobs
{
    [BurstCompile]
    internal struct DensityPressureJob : IJobParallelFor
    {
        [ReadOnly] public NativeMultiHashMap<int, ushort> map;
        [ReadOnly] public NativeArray<int4> cellOffsets;
        [ReadOnly] public NativeArray<float4> positions;
        [WriteOnly] public NativeArray<float> densities;
        [WriteOnly] public NativeArray<float> pressures;
        /// <summary>
        /// Safe to disable because each index writes only its own 128-slot row.
        /// </summary>
        [NativeDisableParallelForRestriction]
        [WriteOnly] public NativeArray<ushort> neighbourTable;

        public Poly6Kernel poly6Kernel;
        
        public float particleMass;
        public float restingDensity;
        public float k;
        public float invCellSize;

        private float h2;

        public DensityPressureJob(float h)
        {
            // A struct constructor must assign every field, and this does so before h2 is set.
            this = default;
            h2 = h * h;
        }

        public void Execute(int index)
        {
            var position = positions[index];
            var cell = HashHelper.GetCell(position, invCellSize);
            var neighbourCount = 0;
            // Starts with the particle's own contribution, Value(0) = h⁶.
            var sum = poly6Kernel.Value(0);
            for (var i = 0; i < cellOffsets.Length; i++)
            {
                var hash = HashHelper.GetHash(cell + cellOffsets[i]);
                if (!map.TryGetFirstValue(hash, out var nextParticleIndex, out var iterator)) continue;
                while (true)
                {
                    // The distance test discards particles from hash collisions and those in
                    // neighbour cells that are out of range.
                    var d2 = math.lengthsq(positions[nextParticleIndex] - position);
                    if (d2 < h2)
                    {
                        if (index != nextParticleIndex)
                        {
                            sum += poly6Kernel.Value(d2);
                            // The pre-increment puts the first neighbour in slot 1, leaving slot 0
                            // for the count written at the end.
                            neighbourTable[(Fluid.MAX_NEIGHBOURS + 1) * index + ++neighbourCount] = nextParticleIndex;
                            // At the cap both loops stop, and any further neighbours are left out
                            // of both the density and the table.
                            if (neighbourCount == Fluid.MAX_NEIGHBOURS) break;
                        }
                    }

                    if (!map.TryGetNextValue(out nextParticleIndex, ref iterator)) break;
                }

                if (neighbourCount == Fluid.MAX_NEIGHBOURS) break;
            } 
            
            // Mass and the kernel constant are applied once, after the loop, instead of once for
            // each neighbour.
            sum = particleMass * poly6Kernel.valueConst * sum;
            densities[index] = sum;
            // A density of 1100 with a resting density of 1000 and k = 0.2 gives a pressure of 20;
            // below the resting density the pressure is negative.
            pressures[index] = k * (sum - restingDensity);
            neighbourTable[(Fluid.MAX_NEIGHBOURS + 1) * index] = (ushort) neighbourCount;
        }
    }
}
