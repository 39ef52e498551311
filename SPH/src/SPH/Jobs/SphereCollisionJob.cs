/*
 * Keeps particles inside a sphere of the given radius around the origin. A particle outside it is
 * moved onto the surface and loses the velocity component along the surface normal, so it slides
 * along the wall.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace SPH.Jobs
{
    [BurstCompile]
    internal struct SphereCollisionJob : IJobParallelFor
    {
        public NativeArray<float4> positions;
        public NativeArray<float4> velocities;
        
        float radius;
        float radiusSqr;
        
        public SphereCollisionJob(float radius)
        {
            this = default;
            this.radius = radius;
            radiusSqr = radius * radius;
        }
        
        public void Execute(int index)
        {
            var position = positions[index];
            var sqrMagnitude = math.lengthsq(position);
            // The test is strict, so a particle exactly on the surface is left alone.
            if (sqrMagnitude > radiusSqr)
            { 
                var normal = position / math.sqrt(sqrMagnitude);
                
                positions[index] = normal * radius;
                // Removes the whole normal component, inward or outward: with normal (1, 0, 0), a
                // velocity of (3, 1, 0) becomes (0, 1, 0).
                velocities[index] -= normal * math.dot(velocities[index], normal);
            }
        }
    }
}
