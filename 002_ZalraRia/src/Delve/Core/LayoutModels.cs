namespace Delve.Core;

public readonly record struct Box(double X, double Y, double Width, double Height)
{
    public double Area => Width * Height;

    /// <summary>Edges count as inside, so a point on a shared edge is in both boxes.</summary>
    public bool Contains(double x, double y) => x >= X && x <= X + Width && y >= Y && y <= Y + Height;
}

/// <summary>One treemap rectangle. An aggregate tile stands for the grouped small entries of its folder.</summary>
public sealed class Tile(Entry entry, Box bounds, int depth, bool header, IReadOnlyList<Entry>? aggregatedEntries = null)
{
    public Entry Entry { get; } = entry;
    public Box Bounds { get; } = bounds;
    public int Depth { get; } = depth;
    public bool Header { get; } = header;
    public IReadOnlyList<Entry>? AggregatedEntries { get; } = aggregatedEntries;
    public bool IsAggregate => AggregatedEntries is not null;
}

/// <summary>A colour with channels from 0 to 1.</summary>
public readonly record struct Rgb(float R, float G, float B);
