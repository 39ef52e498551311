namespace XDrawGizmos;

/// <summary>
/// Marks the index pair layouts that BatchedLineRenderer reads: Line16 and Line32.
/// </summary>
internal interface ILineIndexPair
{
}
