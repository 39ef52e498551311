/*
 * Represents an undirected edge between two ushort vertex indices, so (a, b) and (b, a) compare
 * equal and hash alike.
 */
using System;
using System.Diagnostics;

namespace BallPivotingAlgorithm
{
    [DebuggerDisplay("{i}, {j}")]
    public readonly struct Edge : IEquatable<Edge>
    {
        public readonly ushort i, j;
        
        public Edge(ushort i, ushort j) => (this.i, this.j) = (i, j);

        public void Deconstruct(out ushort i, out ushort j)
        {
            i = this.i;
            j = this.j;
        }

        public bool Contains(int v) => i == v || j == v;
        
        public static bool operator ==(Edge a, Edge b) => a.Equals(b);
        public static bool operator !=(Edge a, Edge b) => !a.Equals(b);
        
        /// <summary>
        /// Matches either the same order or the swapped order.
        /// </summary>
        public bool Equals(Edge other) => i == other.i && j == other.j || i == other.j && j == other.i;
        
        /// <summary>
        /// Sorting with Min/Max first makes order irrelevant: (3, 5) and (5, 3) both give 3 * 397 ^
        /// 5.
        /// </summary>
        public override int GetHashCode() => Math.Min(i, j).GetHashCode() * 397 ^ Math.Max(i, j).GetHashCode();
    }
}
