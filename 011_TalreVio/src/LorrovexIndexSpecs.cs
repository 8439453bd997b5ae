using System.Collections.Immutable;

namespace TalreVio;

/// <summary>Explicit seek request for mass index candidate discovery.</summary>
public readonly record struct LorrovexIndexSeekSpec(
    ImmutableArray<LorrovexIndexEqualityBinding> EqualityPrefix,
    int? MaxRows,
    LorrovexIndexRangeBound? TrailingRange = null,
    bool AllowFullTableScan = false);

/// <summary>Order-key field resolved from one immutable sort contract.</summary>
public readonly record struct LorrovexIndexSortField(
    ushort FieldOrdinal,
    LorrovexIndexSortDirection Direction,
    string? JsonPath = null);
