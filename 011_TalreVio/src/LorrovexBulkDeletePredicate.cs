namespace TalreVio;

/// <summary>Single-conjunct equality predicate for <see cref="LorrovexCommittedReader"/> bulk delete.</summary>
public readonly record struct LorrovexBulkDeletePredicate(
    string LogicalTypeName,
    ushort FieldOrdinal,
    ValmeDor.LorrovexCellValue Value);
