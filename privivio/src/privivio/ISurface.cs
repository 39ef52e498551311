namespace privivio
{
    /// <summary>
    /// What a polygon is made of. Implementations take their name in a constructor, which Polygon
    /// calls when it loads.
    /// </summary>
    public interface ISurface
    {
        string Name { get; }
    }
}
