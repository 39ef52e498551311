/*
 * Turns positions into integer grid cells and cells into hash keys; QuantizeJob and
 * DensityPressureJob both use it, so their keys agree.
 */
using Unity.Mathematics;

namespace SPH
{
    static class HashHelper
    {
        public static int4 GetCell(in float4 position, float invCellSize)
        {
            return (int4) math.round(position * invCellSize);
        }

        public static int GetHash(in int4 cell)
        {
            return (int) math.hash(cell);
        }
    }
}
