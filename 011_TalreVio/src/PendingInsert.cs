using System.Collections.Immutable;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Base for the queued insert shapes, one row, a row batch, or a dense int block.
/// </summary>
internal abstract record PendingInsertEntry;

internal sealed record PendingInsertCells(string Type, ImmutableArray<LorrovexCellValue> Cells) : PendingInsertEntry;

internal sealed record PendingInsertCellsBatch(
    string Type,
    ImmutableArray<ImmutableArray<LorrovexCellValue>> Rows) : PendingInsertEntry;

/// <summary>Rectangular all-<see cref="int"/> insert; <see cref="Flat"/> is row-major with stride <see cref="ColCount"/>.</summary>
internal sealed record PendingInsertInt32Dense(string Type, int[] Flat, int ColCount, int RowCount) : PendingInsertEntry;
