namespace TalreVio;

/// <summary>
/// Stable addressing into a deferred TXN materialized slab: <see cref="LogicalTypeName"/> selects the same
/// glossary you pass to <see cref="TalreVio.Wal.LorrovexDeferredMaterializedTypedRows{TRow}.RowSpanFor(System.ReadOnlySpan{char})"/>;
/// <see cref="RowOrdinalInSegment"/> is the zero-based dense row index within that type’s segment (after deleted rows have been
/// compacted away). Use with <see cref="LorrovexEngine.TryGetDeferredRowForTxn{TRow}(ulong, in LorrovexDeferredSlabRowRef)"/> for O(1) access.
/// </summary>
public readonly record struct LorrovexDeferredSlabRowRef(string LogicalTypeName, int RowOrdinalInSegment);
