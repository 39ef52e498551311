/*
 * Tunable parameters read by Fluid: the container shape and size, the smoothing radius h with grid
 * accuracy, and the physical constants passed to the jobs. The Range limits apply only in the
 * Unity inspector.
 */
using System;
using UnityEngine;

namespace SPH
{
    [Serializable]
    public class Settings
    {
        public enum ContainerShape {Box, Sphere}

        public ContainerShape shape;
        public Bounds box;
        public float surfaceTension;
        public float surfaceVectorThreshold;
        
        public float sphereRadius = 1;
        [Range(0.1f, 0.3f)] public float h = 0.15f;
        /// <summary>
        /// The grid cell size is h × accuracy; the defaults give 0.15.
        /// </summary>
        [Range(0.5f, 1)] public float accuracy = 1;
        
        public float viscosity = 10;
        public float particleMass = 1;
        public float frictionForce = 0.1f;
        public float restingDensity = 1000f;
        public float gravity = 9.81f;
        public float k = 0.2f;
        
        public Settings()
        {
            // The default box is centered on the origin with size 2×1×1, so its min is (−1, −0.5,
            // −0.5).
            box = new Bounds(Vector3.zero, new Vector3(2, 1, 1));
        }
    }
}
