/*
 * Adds parity and inclusive range checks for integers and bytes.
 */
namespace privivio
{
    public static class IntExtensions
    {
        public static bool IsEven(this int value)
        {
            // The low-bit test works for negative values in two's complement: -3 & 1 is 1, while
            // -3 % 2 would be -1.
            return (value & 1) == 0;
        }

        public static bool IsOdd(this int value)
        {
            return (value & 1) != 0;
        }

        public static bool IsBetween(this int value, int min, int max)
        {
            // Both ends are inclusive, so 5.IsBetween(1, 5) is true. If min is greater than max,
            // the result is always false.
            return value >= min && value <= max;
        }

        public static bool IsBetween(this byte value, int min, int max)
        {
            return value >= min && value <= max;
        }
    }
}
