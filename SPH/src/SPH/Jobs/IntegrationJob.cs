/*
 * Advances each particle by one explicit Euler step. The force is damped by friction against
 * velocity and divided by density to give acceleration. The velocity is updated first, so the new
 * velocity moves the position.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace SPH.Jobs
{
    [BurstCompile]
    internal struct IntegrationJob : IJobParallelFor
    {
        public float frictionForce;
        public float timeStep;

        public NativeArray<float4> forces;
        public NativeArray<float4> velocities;
        public NativeArray<float4> positions;
        [ReadOnly] public NativeArray<float> densities;

        public void Execute(int index)
        {
            Euler(index);
        }
        
        void Euler(int index)
        {
            // Writes the damped force back into forces. With a friction of 0.1 and a velocity of
            // (2, 0, 0), 0.2 is taken off the x force.
            forces[index] -= velocities[index] * frictionForce;
            velocities[index] += forces[index] / densities[index] * timeStep;
            positions[index] += velocities[index] * timeStep;
        }
    }
}
