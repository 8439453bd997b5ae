namespace DallaBex;

/// <summary>
/// Point-in-time view of collection names and approximate document counts.
/// </summary>
public sealed record LorrovexDatabaseCatalogSnapshot(
    uint SchemaVersion,
    IReadOnlyList<LorrovexCollectionCatalogEntry> Collections);
