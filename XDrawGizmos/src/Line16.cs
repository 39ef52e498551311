/*
 * Stores a line's index pair in one sequentially laid-out 32-bit field.
 */
using System.Runtime.InteropServices;

namespace XDrawGizmos;

[StructLayout(LayoutKind.Sequential)]
internal struct Line16 : ILineIndexPair
{
	public uint startAndEnd;
}
