using System.Collections.Immutable;

namespace TalreVio;

/// <summary>
/// Describes a secondary index in catalog/DDL planning. Stream C1 seek/range APIs consume this shape without forcing immediate b-tree persistence.
/// </summary>
public sealed record LorrovexIndexDescriptor(
    bool IsUnique,
    ImmutableArray<LorrovexIndexSortField> Fields);
