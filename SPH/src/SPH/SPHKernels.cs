/*
 * The three SPH smoothing kernels for support radius h. Each splits into a constant factor
 * computed once in its constructor and a distance-dependent part, and callers multiply the two
 * themselves, usually once after summing over neighbours. Poly6 takes a squared distance, while
 * Spiky and Viscosity take a distance.
 */
using Unity.Mathematics;

namespace SPH
{
    public readonly struct Poly6Kernel
    {
        private readonly float h2;
        
        public readonly float valueConst;
        public readonly float gradientConst;
        public readonly float laplacianConst;

        public Poly6Kernel(float h)
        {
            h2 = h * h;

            valueConst = 315f / (64f * math.PI * math.pow(h, 9));
            // Scaled by 1e-6; ForcesJob multiplies by 1e6 to undo this.
            gradientConst = -945f / (32f * math.PI * math.pow(h, 9)) * 1e-6f;
            laplacianConst = -945f / (32f * math.PI * math.pow(h, 9));
        }

        /// <summary>
        /// Takes r² directly, so callers need no square root. Value(0) = h⁶; with h = 0.15 that is
        /// about 1.14e-5.
        /// </summary>
        public float Value(float r2)
        {
            var term = h2 - r2;
            return term * term * term;
        }

        public float Gradient(float r2)
        {
            var term = h2 - r2;
            return term * term;
        }

        public float Laplacian(float r2)
        {
            return (h2 - r2) * (3 * h2 - 7 * r2);
        }
    }

    public struct SpikyKernel
    {
        private readonly float h;
        
        public readonly float valueConst;
        public readonly float gradientConst;
        public readonly float laplacianConst;

        public SpikyKernel(float h)
        {
            this.h = h;

            valueConst = 15f / (math.PI * math.pow(h, 6));
            gradientConst = -45f / (math.PI * math.pow(h, 6)) ;
            laplacianConst = -90f / (math.PI * math.pow(h, 6));
        }

        public float Value(float r)
        {
            var term = h - r;
            return term * term * term;
        }

        /// <summary>
        /// Dividing by r lets the caller multiply by the unscaled offset vector rX, whose length is
        /// r, and still get a direction of unit length.
        /// </summary>
        public float Gradient(float r)
        {
            var term = h - r;
            return term * term / r;
        }

        public float Laplacian(float r)
        {
            var term = h - r;
            return term * term / r - term;
        }
    }

    public struct ViscosityKernel
    {
        private readonly float h;
        
        public readonly float valueConst;
        public readonly float gradientConst;
        public readonly float laplacianConst;

        public ViscosityKernel(float h)
        {
            this.h = h;

            valueConst = 15f / (2 * math.PI * math.pow(h, 3));
            gradientConst = 15f / (4 * math.PI * math.pow(h, 5)) ;
            laplacianConst = 45f / (math.PI * math.pow(h, 6));
        }

        public float Value(float r)
        {
            var q = r / h;
            return q * q * (1 - q * 0.5f) + 0.5f / q - 1f;
        }

        public float Gradient(float r)
        {
            var l = h / r;
            return 4 - 3 / l - l * l * l;
        }

        /// <summary>
        /// The distance-dependent part of the Laplacian, positive within the support radius and
        /// zero at r = h.
        /// </summary>
        public float Laplacian(float r)
        {
            return h - r;
        }
    }

}
