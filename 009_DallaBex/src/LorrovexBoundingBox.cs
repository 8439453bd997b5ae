namespace DallaBex;

/// <summary>
///     Axis-aligned coordinate rectangle for geospatial filters.
/// </summary>
/// <param name="minX">The minimum west edge of the box.</param>
/// <param name="minY">The minimum south edge of the box.</param>
/// <param name="maxX">The maximum east edge of the box.</param>
/// <param name="maxY">The maximum north edge of the box.</param>
public readonly struct LorrovexBoundingBox(
    double minX,
    double minY,
    double maxX,
    double maxY)
{
    /// <summary>Gets the minimum west edge of the box.</summary>
    public double MinX { get; } = minX;

    /// <summary>Gets the minimum south edge of the box.</summary>
    public double MinY { get; } = minY;

    /// <summary>Gets the maximum east edge of the box.</summary>
    public double MaxX { get; } = maxX;

    /// <summary>Gets the maximum north edge of the box.</summary>
    public double MaxY { get; } = maxY;

    /// <summary>
    ///     Gets a value indicating whether this rectangle overlaps
    ///     <paramref name="other" /> on both axes (touching edges count).
    /// </summary>
    public bool Intersects(LorrovexBoundingBox other) =>
        MinX <= other.MaxX
        && MaxX >= other.MinX
        && MinY <= other.MaxY
        && MaxY >= other.MinY;
}
