/*
 * Single-threaded pass over vectors. For each particle whose surface vector length reaches
 * threshold, it writes the position to surfacePositions and the unit vector to surfaceNormals,
 * packed from index 0. The number written goes out through count.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

namespace SPH.Jobs
{
    [BurstCompile]
    internal struct FilterSurfaceJob : IJob
    {
        [ReadOnly] public NativeArray<float4> positions;
        [ReadOnly] public NativeArray<float4> vectors;
        [WriteOnly] public NativeArray<float3> surfacePositions;
        [WriteOnly] public NativeArray<float3> surfaceNormals;
        [NativeDisableUnsafePtrRestriction] public unsafe int* count;
        
        public float threshold;

        public unsafe void Execute()
        {
            var thresholdSqr = threshold * threshold;
            var index = 0;
            for (var i = 0; i < vectors.Length; i++)
            {
                var vector = vectors[i].xyz;
                var sqrMagnitude = math.lengthsq(vector);
                // Compares squared lengths to avoid a square root; a threshold of 2 is tested
                // against 4.
                if (sqrMagnitude >= thresholdSqr)
                {
                    surfacePositions[index] = positions[i].xyz;
                    surfaceNormals[index] = vector / math.sqrt(sqrMagnitude);
                    index++;
                }
            }
            *count = index;
        }
    }
}
