using ValmeDor;

namespace TalreVio;

/// <summary>
/// Equality predicate on a declared index leading prefix (Stream C1). Optional <paramref name="JsonPath"/> supports non-indexed field paths resolved at seek time.
/// </summary>
public readonly record struct LorrovexIndexEqualityBinding(
    ushort FieldOrdinal,
    LorrovexCellValue Value,
    string? JsonPath = null);
