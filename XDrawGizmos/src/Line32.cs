/*
 * Stores a line's index pair as two sequential 32-bit fields, start first.
 */
using System.Runtime.InteropServices;

namespace XDrawGizmos;

[StructLayout(LayoutKind.Sequential)]
internal struct Line32 : ILineIndexPair
{
	public uint start;
	public uint end;
}
