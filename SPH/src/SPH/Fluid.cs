/*
 * Holds an SPH fluid's particle state in persistent native arrays and advances it one step per
 * Update by chaining Burst jobs. QuantizeJob hashes particles into grid cells. DensityPressureJob
 * then fills neighbourTable and computes density and pressure, ForcesJob turns these into forces
 * and surface vectors, and FilterSurfaceJob packs out the surface particles. IntegrationJob then
 * moves the particles, and a box or sphere collision job holds them in the container. FillPairsJob
 * optionally lists unique neighbour pairs alongside the forces stage. Update blocks until every
 * job finishes, and Dispose must be called to free the native memory.
 */
using System;
using SPH.Jobs;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SPH
{
    [Serializable]
    public class Fluid : IDisposable
    {
        /// <summary>
        /// Each particle owns a row of MAX_NEIGHBOURS + 1 = 128 ushorts in neighbourTable. Slot 0
        /// holds the count and slots 1 to 127 hold neighbour indices.
        /// </summary>
        public const int MAX_NEIGHBOURS = 127;

        /// <summary>
        /// Number of particles the jobs process, starting at maxParticles. It must not exceed the
        /// array sizes, and because indices are stored as ushort only the first 65536 can be named.
        /// </summary>
        public int activeParticles;
        public Vector3 gravityDirection;
        /// <summary>
        /// Recomputed on every Update as h × accuracy.
        /// </summary>
        public float cellSize;
        public NativeArray<ushort> neighbourTable;
        /// <summary>
        /// When false, FillPairsJob is not scheduled and pairs keeps its previous contents.
        /// </summary>
        public bool generatePairs = true;

        Settings settings;

        /// <summary>
        /// Maps a cell hash to the particles in that cell. It is cleared and refilled on every
        /// Update.
        /// </summary>
        internal NativeMultiHashMap<int, ushort> map;
        /// <summary>
        /// The 27 offsets of a cell and its neighbours. w is 0, so adding an offset leaves a cell's
        /// w unchanged.
        /// </summary>
        internal NativeArray<int4> cellOffsets;

        internal NativeArray<float4> positions;
        internal NativeArray<float4> velocities;
        internal NativeArray<float4> forces;
        internal NativeArray<float> densities;
        internal NativeArray<float> pressures;
        internal NativeList<Pair> pairs;

        /// <summary>
        /// Per-particle surface vector written by ForcesJob and read by FilterSurfaceJob.
        /// </summary>
        internal NativeArray<float4> vectors;
        internal NativeArray<float3> surfacePositions;
        internal NativeArray<float3> surfaceNormals;
        /// <summary>
        /// Number of valid entries at the front of surfacePositions and surfaceNormals after the
        /// last Update.
        /// </summary>
        internal int surfaceParticleCount;

        public Fluid(int maxParticles, Settings settings)
        {
            activeParticles = maxParticles;
            this.settings = settings;

            map = new NativeMultiHashMap<int, ushort>(maxParticles, Allocator.Persistent);
            positions = new NativeArray<float4>(maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            velocities = new NativeArray<float4>(maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            forces = new NativeArray<float4>(maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            densities = new NativeArray<float>(maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            pressures = new NativeArray<float>(maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

            pairs = new NativeList<Pair>(Allocator.Persistent);

            // Row-major neighbour rows; for example, 1000 particles take 128000 ushorts.
            neighbourTable = new NativeArray<ushort>((MAX_NEIGHBOURS + 1) * maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            vectors = new NativeArray<float4>(maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            surfacePositions = new NativeArray<float3>(maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            surfaceNormals = new NativeArray<float3>(maxParticles, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            cellOffsets = new NativeArray<int4>(27, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

            // Filled with x outermost and z innermost, so (−1,−1,−1) is at index 0 and the cell
            // itself, (0,0,0), at index 13.
            var i = 0;
            for (var x = -1; x <= 1; x++)
            {
                for (var y = -1; y <= 1; y++)
                {
                    for (var z = -1; z <= 1; z++)
                    {
                        cellOffsets[i++] = new int4(x, y, z, 0);
                    }
                }
            }
            
            GenerateParticles(maxParticles);
        }

        /// <summary>
        /// Scatters count particles at random inside the container shape, at rest.
        /// </summary>
        void GenerateParticles(int count)
        {
            float3 GetRandomPosition()
            {
                if (settings.shape == Settings.ContainerShape.Box)
                {
                    var position = new float3(Random.value, Random.value, Random.value) * (float3) settings.box.size;
                    return (float3) settings.box.min + position;
                }
                return Random.insideUnitSphere * settings.sphereRadius;
            }

            for (var i = 0; i < count; i++)
            {
                // Halving scales the position toward the origin. The default box, min
                // (−1,−0.5,−0.5) and size (2,1,1), yields x in [−0.5, 0.5] and y and z in [−0.25,
                // 0.25].
                var pos = GetRandomPosition() * 0.5f;
                // w must be 0, because cells are hashed from all four components and sphere
                // collision measures the full float4 length.
                positions[i] = new float4(pos, 0);
                velocities[i] = default;
                forces[i] = default;
                densities[i] = 0;
                pressures[i] = 0;
            }
        }

        /// <summary>
        /// Marked unsafe because FilterSurfaceJob reports its count through a pointer to a local.
        /// </summary>
        public unsafe void Update(float elapsedTime, float timeScale)
        {
            var deltaTime = elapsedTime * timeScale;
            // A zero step, from a paused elapsed time or a zero timeScale, leaves everything
            // untouched.
            if(deltaTime == 0) return;
            cellSize = settings.h * settings.accuracy;
            
            // The multi hash map would otherwise keep the previous step's entries next to the new
            // ones.
            map.Clear();
            
            var quantizeJob = new QuantizeJob
            {
                map = map.ToConcurrent(),
                positions = positions,
                invCellSize = 1f / cellSize
            };
            // Each parallel job processes particles in batches of 100.
            var handle = quantizeJob.Schedule(activeParticles, 100);
            
            var densityPressureJob = new DensityPressureJob(settings.h)
            {
                poly6Kernel = new Poly6Kernel(settings.h),
                neighbourTable = neighbourTable,
                map = map,
                cellOffsets = cellOffsets,
                positions = positions,
                densities = densities,
                pressures = pressures,
                invCellSize = 1f / cellSize,
                particleMass = settings.particleMass,
                restingDensity = settings.restingDensity,
                k = settings.k
            };
            handle = densityPressureJob.Schedule(activeParticles, 100, handle);

            var fillPairsHandle = new JobHandle();
            // Depends only on the density stage, which writes neighbourTable, so it runs alongside
            // ForcesJob, which only reads it.
            if (generatePairs)
            {
                var fillPairsJob = new FillPairsJob
                {
                    table = neighbourTable,
                    pairs = pairs,
                    count = activeParticles
                };
                fillPairsHandle = fillPairsJob.Schedule(handle);
            }
            
            var forcesJob = new ForcesJob
            {
                poly6Kernel = new Poly6Kernel(settings.h),
                spikyKernel = new SpikyKernel(settings.h),
                viscKernel = new ViscosityKernel(settings.h),
                vectors = vectors,
                neighbourTable = neighbourTable,
                positions = positions,
                velocities = velocities,
                forces = forces,
                pressures = pressures,
                densities = densities,
                down = new float4((float3) gravityDirection, 0),
                gravity = settings.gravity,
                particleMass = settings.particleMass,
                surfaceTension = settings.surfaceTension,
                viscosity = settings.viscosity
            };
            handle = forcesJob.Schedule(activeParticles, 100, handle);

            // The pointer to this stack local stays valid because Complete is called before Update
            // returns.
            var count = 0;
            var countPtr = &count;
            var filterSurfaceJob = new FilterSurfaceJob
            {
                positions = positions,
                vectors = vectors,
                surfacePositions = surfacePositions,
                surfaceNormals = surfaceNormals,
                count = countPtr,
                threshold = settings.surfaceVectorThreshold
            };
            // Runs after ForcesJob because it reads vectors.
            var filterSurfaceHandle = filterSurfaceJob.Schedule(handle);

            var integrationJob = new IntegrationJob
            {
                positions = positions,
                velocities = velocities,
                forces = forces,
                densities = densities,
                frictionForce = settings.frictionForce,
                timeStep = deltaTime
            };
            // Also waits for FilterSurfaceJob, since integration rewrites the positions that job
            // copies.
            handle = integrationJob.Schedule(activeParticles, 100, JobHandle.CombineDependencies(handle, filterSurfaceHandle));

            // Collision runs after integration and corrects positions that moved outside the
            // container. The box bounce factor is fixed at 0.5.
            switch (settings.shape)
            {
                case Settings.ContainerShape.Box:
                    var boxCollisionJob = new BoxCollisionJob
                    {
                        positions = positions,
                        velocities = velocities,
                        bounce = 0.5f,
                        container = settings.box
                    };
                    handle = boxCollisionJob.Schedule(activeParticles, 100, handle);
                    break;
                case Settings.ContainerShape.Sphere:
                    var sphereCollisionJob = new SphereCollisionJob(settings.sphereRadius)
                    {
                        positions = positions,
                        velocities = velocities
                    };
                    handle = sphereCollisionJob.Schedule(activeParticles, 100, handle);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Joined so that Complete also waits for FillPairsJob.
            handle = JobHandle.CombineDependencies(handle, fillPairsHandle);
            handle.Complete();

            // Read only after Complete, once FilterSurfaceJob has written it.
            surfaceParticleCount = count;
        }

        /// <summary>
        /// Frees every native container; the instance cannot be updated afterwards.
        /// </summary>
        public void Dispose()
        {
            pairs.Clear();
            neighbourTable.Dispose();
            cellOffsets.Dispose();
            pairs.Dispose();
            map.Dispose();
            positions.Dispose();
            velocities.Dispose();
            forces.Dispose();
            densities.Dispose();
            pressures.Dispose();
            vectors.Dispose();
            surfacePositions.Dispose();
            surfaceNormals.Dispose();
        }
    }

    [BurstCompile]
    internal struct FillPairsJob : IJob
    {
        [ReadOnly] public NativeArray<ushort> table;
        public NativeList<Pair> pairs;
        /// <summary>
        /// The active particles; rows past them hold nothing written this step.
        /// </summary>
        public int count;

        /// <summary>
        /// Flattens neighbourTable rows into unique pairs by keeping only neighbours with a higher
        /// index. If row 3 lists 7 and row 7 lists 3, only (3, 7) is added, so a pair comes only
        /// from the row of its lower index.
        /// </summary>
        public void Execute()
        {
            pairs.Clear();
            
            for (var i = 0; i < count; i++)
            {
                var iIndex = i * (Fluid.MAX_NEIGHBOURS + 1);
                var iCount = table[iIndex];
                for (var j = 1; j <= iCount; j++)
                {
                    var neighbour = table[iIndex + j];
                    if (i < neighbour) pairs.Add(new Pair((ushort) i, neighbour));
                }
            }
        }
    }

    [BurstCompile]
    internal struct QuantizeJob : IJobParallelFor
    {
        [ReadOnly] public NativeArray<float4> positions;
        [WriteOnly] public NativeMultiHashMap<int, ushort>.Concurrent map;
        
        public float invCellSize;

        /// <summary>
        /// Several cells can share a hash, and readers remove the extra particles with a distance
        /// check.
        /// </summary>
        public void Execute(int index)
        {
            var position = positions[index];
            var cell = HashHelper.GetCell(position, invCellSize);
            var hash = HashHelper.GetHash(cell);

            map.Add(hash, (ushort) index);
        }
    }
}
