using System;

namespace privivio
{
    [Flags]
    public enum Direction
    {
        None = 0,
        Left = 1,
        Right = 2,
        Down = 4,
        Up = 8,
        Back = 16,
        Forward = 32
    }

    public static class DirectionExtensions
    {
        /// <summary>
        /// Each axis is -1, 0 or 1; opposite flags cancel, so Left | Right gives 0 on X.
        /// </summary>
        public static (int X, int Y, int Z) ToIntVector3(this Direction direction)
        {
            int Axis(Direction negative, Direction positive) =>
                ((direction & positive) != 0 ? 1 : 0) - ((direction & negative) != 0 ? 1 : 0);

            return (Axis(Direction.Left, Direction.Right), Axis(Direction.Down, Direction.Up), Axis(Direction.Back, Direction.Forward));
        }
    }
}
