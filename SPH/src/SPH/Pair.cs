/*
 * A mutable, ordered pair of ushort values with public fields.
 */
namespace SPH
{
    public struct Pair
    {
        public ushort a;
        public ushort b;

        public Pair(ushort a, ushort b)
        {
            this.a = a;
            this.b = b;
        }
    }
}
