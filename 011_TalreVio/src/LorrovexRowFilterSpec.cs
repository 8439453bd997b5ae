using ValmeDor;

namespace TalreVio;

/// <summary>
/// Equality predicate on a field (matches <see cref="LorrovexRowRecord.Cells"/> indexing by field ordinal).
/// </summary>
public readonly record struct LorrovexRowFilterSpec(ushort FieldOrdinal, LorrovexCellValue Value);
