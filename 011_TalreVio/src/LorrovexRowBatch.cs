using System.Collections.Immutable;

namespace TalreVio;

/// <summary>
/// A bounded group of rows for staged export, projection, or client serialization.
/// Published Int32 tables use a logical byte budget rather than sizing this class around slab page capacity.
/// </summary>
public readonly record struct LorrovexRowBatch(ImmutableArray<LorrovexRowRecord> Rows);
