/*
 * Keeps each particle inside the settings box. Any coordinate that crosses a face is reflected
 * back inside, and that velocity component is reversed and scaled by bounce. Each axis and each
 * face is checked on its own.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace SPH.Jobs
{
    [BurstCompile]
    internal struct BoxCollisionJob : IJobParallelFor
    {
        public NativeArray<float4> positions;
        public NativeArray<float4> velocities;
        public Bounds container;
        public float bounce;

        public void Execute(int index)
        {
            var min = container.min;
            var max = container.max;

            var position = positions[index];
            var velocity = velocities[index];

            if (position.y < min.y)
            {
                // With a bounce of 0.5, the speed along that axis is halved and its direction
                // reversed.
                velocity.y *= -bounce;
                // Mirrors the position across the plane: with min.y = −0.5, a y of −0.6 becomes
                // −0.4.
                position.y = min.y + min.y - position.y;
            }

            if (position.y > max.y)
            {
                velocity.y *= -bounce;
                position.y = max.y + max.y - position.y;
            }
            
            if (position.x < min.x)
            {
                velocity.x *= -bounce;
                position.x = min.x + min.x - position.x;
            }

            if (position.x > max.x)
            {
                velocity.x *= -bounce;
                position.x = max.x + max.x - position.x;
            }

            if (position.z < min.z)
            {
                velocity.z *= -bounce;
                position.z = min.z + min.z - position.z;
            }

            if (position.z > max.z)
            {
                velocity.z *= -bounce;
                position.z = max.z + max.z - position.z;
            }

            positions[index] = position;
            velocities[index] = velocity;
        }
    }
}
