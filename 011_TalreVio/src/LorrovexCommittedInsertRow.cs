/*
 * Builds committed versioned rows for one logical type and transaction, holding cells either as a
 * dense int array with an empty cell list or as the original cell values. Each factory passes zero
 * and the given transaction to the same row constructor.
 */
using ValmeDor;

namespace TalreVio;

internal static class LorrovexCommittedInsertRow
{
    internal static LorrovexVersionedRow FromInt32Span(
        string logicalTypeName,
        ulong txn,
        ReadOnlySpan<int> cells,
        int inlineInt32ValOverlay = int.MinValue)
    {
        // ToArray copies, so the row never shares the caller's span memory.
        var dense = cells.ToArray();
        return new LorrovexVersionedRow(
            logicalTypeName,
            [],
            txn,
            0,
            null,
            inlineInt32ValOverlay,
            dense);
    }

    internal static LorrovexVersionedRow FromCells(
        string logicalTypeName,
        ulong txn,
        System.Collections.Immutable.ImmutableArray<LorrovexCellValue> cells)
    {
        // On success only the dense ints are kept, with the default int.MinValue overlay.
        if (LorrovexInt32RowCellMaterializer.TryCopyInt32Values(cells, out var dense))
        {
            return new LorrovexVersionedRow(
                logicalTypeName,
                [],
                txn,
                0,
                null,
                int.MinValue,
                dense);
        }

        // Copy failed, so the original cell values are kept and no dense array is set.
        return new LorrovexVersionedRow(logicalTypeName, cells, txn, 0);
    }

    internal static LorrovexVersionedRow FromOwnedInt32Dense(
        string logicalTypeName,
        ulong txn,
        int[] dense)
    {
        // Unlike FromInt32Span, the caller's array is passed as-is without copying.
        return new LorrovexVersionedRow(
            logicalTypeName,
            [],
            txn,
            0,
            null,
            int.MinValue,
            dense);
    }
}
