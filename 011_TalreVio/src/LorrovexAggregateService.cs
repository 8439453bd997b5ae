/*
 * Computes Int32 aggregates over the rows of one logical type that are visible at a read snapshot:
 * sums of two-column products, range-filtered sums, discounted-price sums and filtered counts. The
 * aggregate entry points first turn field ordinals into cell indices, then take rows from one of
 * three sources. When virtual deferred rows are active, the source is the virtual committed range
 * followed by the live tail. Otherwise it is the published per-type committed index, and failing
 * that, a scan of all rows matching the type name. Each row is checked for visibility, deferred
 * slab shells are materialized before their cells are read, and cell reads go through
 * TryReadVisibleInt32Cell. Index lists of 512 or more entries are summed in parallel on the
 * product path and on the published-index paths.
 */
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>
/// The class keeps no state beyond _s; rows, the virtual and tail layout, the per-type index and
/// materialization all come from it.
/// </summary>
internal sealed class LorrovexAggregateService
{
    readonly LorrovexLiveEngineState _s;

    internal LorrovexAggregateService(LorrovexLiveEngineState store)
    {
        _s = store;
    }

    /// <summary>
    /// Sums left*right over the type's visible rows, widening each product to long; a row whose
    /// cells can't both be read as non-null Int32 adds nothing. Returns MDB_WIRE_UNSUPPORTED unless
    /// the table is all-Int32, and MDB_FIELD_ORDINAL when either ordinal maps to no cell. Example:
    /// visible rows (3,4) and (5,6) give 12 + 30 = 42.
    /// </summary>
    internal Result<long> TrySumVisibleInt32ColumnProduct(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort leftFieldOrdinal,
        ushort rightFieldOrdinal,
        ulong readSnapshotTxnId)
    {
        if (!table.IsAllInt32WireColumns())
        {
            return Result.Error<long>(new SimpleError(
                "Sum requires Int32 columns only.",
                "MDB_WIRE_UNSUPPORTED"));
        }

        var leftCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, leftFieldOrdinal);
        var rightCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, rightFieldOrdinal);
        // A negative index means the ordinal is not in the table, so the call fails before any row
        // is touched.
        if (leftCell < 0 || rightCell < 0)
        {
            return Result.Error<long>(new SimpleError("Field ordinal not found.", "MDB_FIELD_ORDINAL"));
        }

        var sum = 0L;
        // In virtual mode the indices are the virtual committed range followed by matching tail
        // rows; they are collected into a list first so the parallel helper has something to
        // split.
        if (_s._virtualDeferredRowsActive)
        {
            var mergedIndices = _s.CollectVirtualThenTailRowIndices(logicalTypeName);
            if (TryAccumulateInt32ColumnProductParallel(
                    mergedIndices,
                    leftCell,
                    rightCell,
                    readSnapshotTxnId,
                    out var parallelMergedSum))
            {
                return Result.Success(parallelMergedSum);
            }

            // The parallel helper declined because there are fewer than 512 merged indices, so the
            // same virtual-then-tail order is walked again sequentially.
            _s.ForEachVirtualThenTailRowIndex(logicalTypeName, rowIndex =>
            {
                var row = _s.GetVersionedRow(rowIndex);
                if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
                {
                    return;
                }

                // A deferred slab shell has no readable cells until it is materialized, so the row
                // is fetched again afterwards to read the materialized cells.
                if (row.IsDeferredSlabShell)
                {
                    _s.EnsureRowCellsMaterialized(rowIndex);
                    row = _s.GetVersionedRow(rowIndex);
                }

                AccumulateVisibleInt32ColumnProduct(in row, leftCell, rightCell, ref sum);
            });
            return Result.Success(sum);
        }

        if (TryGetAuthoritativeEagerTypeIndices(logicalTypeName, out var typeIndices))
        {
            // The published index lists no rows for this type, so the sum is 0 without touching
            // any row.
            if (typeIndices.Count == 0)
            {
                return Result.Success(0L);
            }

            if (TryAccumulateInt32ColumnProductParallel(
                    typeIndices,
                    leftCell,
                    rightCell,
                    readSnapshotTxnId,
                    out var parallelSum))
            {
                return Result.Success(parallelSum);
            }

            // Sequential path for index lists under 512 entries, visited in index-list order.
            foreach (var rowIndex in typeIndices)
            {
                var row = _s.GetVersionedRow(rowIndex);
                if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
                {
                    continue;
                }

                if (row.IsDeferredSlabShell)
                {
                    _s.EnsureRowCellsMaterialized(rowIndex);
                    row = _s.GetVersionedRow(rowIndex);
                }

                AccumulateVisibleInt32ColumnProduct(in row, leftCell, rightCell, ref sum);
            }

            return Result.Success(sum);
        }

        // Unpublished committed type set (rare): preserve full row-order semantics.
        for (var i = 0; i < _s._rows.Count; i++)
        {
            var row = _s.GetVersionedRow(i);
            // No index narrows the rows here, so type membership is decided by an ordinal,
            // case-sensitive name match on every row.
            if (!string.Equals(row.LogicalTypeName, logicalTypeName, StringComparison.Ordinal))
            {
                continue;
            }

            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
            {
                continue;
            }

            if (row.IsDeferredSlabShell)
            {
                _s.EnsureRowCellsMaterialized(i);
                row = _s.GetVersionedRow(i);
            }

            AccumulateVisibleInt32ColumnProduct(in row, leftCell, rightCell, ref sum);
        }

        return Result.Success(sum);
    }

    /// <summary>
    /// Sums the value column over visible rows whose filter cell lies in [filterMinInclusive,
    /// filterMaxInclusive]; with min 10 and max 20, filter values 10 and 20 pass and 21 does not.
    /// With a part-key ordinal, a row must also have its part-key cell in allowedPartKeys, and a
    /// null or empty set then returns 0 at once. Rows with an unreadable filter or value cell are
    /// skipped.
    /// </summary>
    internal Result<long> TrySumVisibleInt32ColumnWhereInt32InRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort valueFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong readSnapshotTxnId,
        ushort? restrictPartKeyFieldOrdinal = null,
        IReadOnlySet<int>? allowedPartKeys = null)
    {
        var valueCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, valueFieldOrdinal);
        var filterCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, filterFieldOrdinal);
        if (valueCell < 0 || filterCell < 0)
        {
            return Result.Error<long>(new SimpleError("Field ordinal not found.", "MDB_FIELD_ORDINAL"));
        }

        // -1 means no part-key cell. If allowedPartKeys is non-null while no ordinal is given, the
        // index stays -1 and AccumulateFilteredInt32Sum rejects every row, giving 0.
        var partKeyCell = -1;
        if (restrictPartKeyFieldOrdinal is not null)
        {
            if (allowedPartKeys is null || allowedPartKeys.Count == 0)
            {
                return Result.Success(0L);
            }

            partKeyCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, restrictPartKeyFieldOrdinal.Value);
            if (partKeyCell < 0)
            {
                return Result.Error<long>(new SimpleError(
                    "Part-key field ordinal not found.",
                    "MDB_FIELD_ORDINAL"));
            }
        }

        var sum = 0L;
        AccumulateFilteredInt32SumForVisibleRows(
            logicalTypeName,
            readSnapshotTxnId,
            valueCell,
            filterCell,
            filterMinInclusive,
            filterMaxInclusive,
            partKeyCell,
            allowedPartKeys,
            ref sum);
        return Result.Success(sum);
    }

    /// <summary>
    /// Range-filtered sum of price reduced by an integer discount percent; the per-row formula
    /// lives in AccumulateFilteredDiscountedPrice. No all-Int32 table check is made here: a cell
    /// that isn't a non-null Int32 simply excludes its row.
    /// </summary>
    internal Result<long> TrySumVisibleInt32DiscountedPriceWhereInt32InRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort priceFieldOrdinal,
        ushort discountFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong readSnapshotTxnId)
    {
        var priceCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, priceFieldOrdinal);
        var discountCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, discountFieldOrdinal);
        var filterCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, filterFieldOrdinal);
        if (priceCell < 0 || discountCell < 0 || filterCell < 0)
        {
            return Result.Error<long>(new SimpleError("Field ordinal not found.", "MDB_FIELD_ORDINAL"));
        }

        var sum = 0L;
        AccumulateFilteredDiscountedPriceForVisibleRows(
            logicalTypeName,
            readSnapshotTxnId,
            priceCell,
            discountCell,
            filterCell,
            filterMinInclusive,
            filterMaxInclusive,
            ref sum);
        return Result.Success(sum);
    }

    /// <summary>
    /// Adds into sum on the sequential paths but assigns the parallel total on the parallel path.
    /// This agrees only because the single caller passes sum starting at 0. Rows come from the same
    /// three sources as in the other aggregates.
    /// </summary>
    void AccumulateFilteredDiscountedPriceForVisibleRows(
        string logicalTypeName,
        ulong readSnapshotTxnId,
        int priceCell,
        int discountCell,
        int filterCell,
        int filterMinInclusive,
        int filterMaxInclusive,
        ref long sum)
    {
        if (_s._virtualDeferredRowsActive)
        {
            // A false result means the type has no virtual committed rows, but tail rows may still
            // match, so the tail loop runs regardless.
            if (_s.TryGetVirtualCommittedRange(logicalTypeName, out var virtualStart, out var virtualCount))
            {
                for (var i = 0; i < virtualCount; i++)
                {
                    AccumulateFilteredDiscountedPriceAtRowIndex(
                        virtualStart + i,
                        readSnapshotTxnId,
                        priceCell,
                        discountCell,
                        filterCell,
                        filterMinInclusive,
                        filterMaxInclusive,
                        ref sum);
                }
            }

            // Tail rows follow the virtual rows in row-index space, so tail entry i is row
            // _virtualDeferredRowCount + i; with 1000 virtual rows, tail entry 3 is row 1003.
            var tailBase = _s._virtualDeferredRowCount;
            var tailStore = _s.LiveMutationStore;
            for (var i = 0; i < tailStore.Count; i++)
            {
                // The tail store mixes rows of all types, so each entry is matched to the type by
                // an ordinal name comparison.
                if (!string.Equals(tailStore[i].LogicalTypeName, logicalTypeName, StringComparison.Ordinal))
                {
                    continue;
                }

                AccumulateFilteredDiscountedPriceAtRowIndex(
                    tailBase + i,
                    readSnapshotTxnId,
                    priceCell,
                    discountCell,
                    filterCell,
                    filterMinInclusive,
                    filterMaxInclusive,
                    ref sum);
            }
            return;
        }

        if (TryGetAuthoritativeEagerTypeIndices(logicalTypeName, out var typeIndices))
        {
            if (typeIndices.Count == 0)
            {
                return;
            }

            // The lambda captures the cell indices and filter bounds, so the parallel helper only
            // supplies each row and the worker's running subtotal.
            if (TryAccumulateEagerTypeIndicesParallel(
                    typeIndices,
                    readSnapshotTxnId,
                    (in LorrovexVersionedRow row, ref long local) =>
                        AccumulateFilteredDiscountedPrice(
                            in row,
                            priceCell,
                            discountCell,
                            filterCell,
                            filterMinInclusive,
                            filterMaxInclusive,
                            ref local),
                    out var parallelSum))
            {
                sum = parallelSum;
                return;
            }

            foreach (var rowIndex in typeIndices)
            {
                AccumulateFilteredDiscountedPriceAtRowIndex(
                    rowIndex,
                    readSnapshotTxnId,
                    priceCell,
                    discountCell,
                    filterCell,
                    filterMinInclusive,
                    filterMaxInclusive,
                    ref sum);
            }

            return;
        }

        // Fallback scan: the same per-row steps as AccumulateFilteredDiscountedPriceAtRowIndex,
        // preceded by a type-name match.
        for (var i = 0; i < _s._rows.Count; i++)
        {
            var row = _s.GetVersionedRow(i);
            if (!string.Equals(row.LogicalTypeName, logicalTypeName, StringComparison.Ordinal))
            {
                continue;
            }

            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
            {
                continue;
            }

            if (row.IsDeferredSlabShell)
            {
                _s.EnsureRowCellsMaterialized(i);
                row = _s.GetVersionedRow(i);
            }

            AccumulateFilteredDiscountedPrice(
                in row,
                priceCell,
                discountCell,
                filterCell,
                filterMinInclusive,
                filterMaxInclusive,
                ref sum);
        }
    }

    /// <summary>
    /// Per-row step shared by the virtual, tail and sequential-index paths: skip invisible rows,
    /// materialize shells, then apply the filter and the discount formula.
    /// </summary>
    void AccumulateFilteredDiscountedPriceAtRowIndex(
        int rowIndex,
        ulong readSnapshotTxnId,
        int priceCell,
        int discountCell,
        int filterCell,
        int filterMinInclusive,
        int filterMaxInclusive,
        ref long sum)
    {
        var row = _s.GetVersionedRow(rowIndex);
        if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
        {
            return;
        }

        if (row.IsDeferredSlabShell)
        {
            _s.EnsureRowCellsMaterialized(rowIndex);
            row = _s.GetVersionedRow(rowIndex);
        }

        AccumulateFilteredDiscountedPrice(
            in row,
            priceCell,
            discountCell,
            filterCell,
            filterMinInclusive,
            filterMaxInclusive,
            ref sum);
    }

    /// <summary>Sums <c>price * (100 - discount) / 100</c> per row; discount is an integer percent in a cell.</summary>
    static void AccumulateFilteredDiscountedPrice(
        in LorrovexVersionedRow row,
        int priceCell,
        int discountCell,
        int filterCell,
        int filterMinInclusive,
        int filterMaxInclusive,
        ref long sum)
    {
        // Both bounds are inclusive; a row whose filter cell is unreadable is excluded rather than
        // treated as 0.
        if (!TryReadVisibleInt32Cell(in row, filterCell, out var filterValue)
            || filterValue < filterMinInclusive
            || filterValue > filterMaxInclusive)
        {
            return;
        }

        if (!TryReadVisibleInt32Cell(in row, priceCell, out var priceValue)
            || !TryReadVisibleInt32Cell(in row, discountCell, out var discountValue))
        {
            return;
        }

        // Price is widened to long before multiplying, and integer division truncates toward zero:
        // price 99 with discount 5 gives 99*95 = 9405, and 9405/100 = 94.
        sum += (long)priceValue * (100 - discountValue) / 100;
    }

    /// <summary>
    /// Same three-source traversal as the discounted-price variant, passing the part-key cell and
    /// allowed set through to each row.
    /// </summary>
    void AccumulateFilteredInt32SumForVisibleRows(
        string logicalTypeName,
        ulong readSnapshotTxnId,
        int valueCell,
        int filterCell,
        int filterMinInclusive,
        int filterMaxInclusive,
        int partKeyCell,
        IReadOnlySet<int>? allowedPartKeys,
        ref long sum)
    {
        if (_s._virtualDeferredRowsActive)
        {
            if (_s.TryGetVirtualCommittedRange(logicalTypeName, out var virtualStart, out var virtualCount))
            {
                for (var i = 0; i < virtualCount; i++)
                {
                    AccumulateFilteredInt32SumAtRowIndex(
                        virtualStart + i,
                        readSnapshotTxnId,
                        valueCell,
                        filterCell,
                        filterMinInclusive,
                        filterMaxInclusive,
                        partKeyCell,
                        allowedPartKeys,
                        ref sum);
                }
            }

            var tailBase = _s._virtualDeferredRowCount;
            var tailStore = _s.LiveMutationStore;
            for (var i = 0; i < tailStore.Count; i++)
            {
                if (!string.Equals(tailStore[i].LogicalTypeName, logicalTypeName, StringComparison.Ordinal))
                {
                    continue;
                }

                AccumulateFilteredInt32SumAtRowIndex(
                    tailBase + i,
                    readSnapshotTxnId,
                    valueCell,
                    filterCell,
                    filterMinInclusive,
                    filterMaxInclusive,
                    partKeyCell,
                    allowedPartKeys,
                    ref sum);
            }
            return;
        }

        if (TryGetAuthoritativeEagerTypeIndices(logicalTypeName, out var typeIndices))
        {
            if (typeIndices.Count == 0)
            {
                return;
            }

            if (TryAccumulateEagerTypeIndicesParallel(
                    typeIndices,
                    readSnapshotTxnId,
                    (in LorrovexVersionedRow row, ref long local) =>
                        AccumulateFilteredInt32Sum(
                            in row,
                            valueCell,
                            filterCell,
                            filterMinInclusive,
                            filterMaxInclusive,
                            partKeyCell,
                            allowedPartKeys,
                            ref local),
                    out var parallelSum))
            {
                sum = parallelSum;
                return;
            }

            foreach (var rowIndex in typeIndices)
            {
                AccumulateFilteredInt32SumAtRowIndex(
                    rowIndex,
                    readSnapshotTxnId,
                    valueCell,
                    filterCell,
                    filterMinInclusive,
                    filterMaxInclusive,
                    partKeyCell,
                    allowedPartKeys,
                    ref sum);
            }

            return;
        }

        for (var i = 0; i < _s._rows.Count; i++)
        {
            var row = _s.GetVersionedRow(i);
            if (!string.Equals(row.LogicalTypeName, logicalTypeName, StringComparison.Ordinal))
            {
                continue;
            }

            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
            {
                continue;
            }

            if (row.IsDeferredSlabShell)
            {
                _s.EnsureRowCellsMaterialized(i);
                row = _s.GetVersionedRow(i);
            }

            AccumulateFilteredInt32Sum(
                in row,
                valueCell,
                filterCell,
                filterMinInclusive,
                filterMaxInclusive,
                partKeyCell,
                allowedPartKeys,
                ref sum);
        }
    }

    void AccumulateFilteredInt32SumAtRowIndex(
        int rowIndex,
        ulong readSnapshotTxnId,
        int valueCell,
        int filterCell,
        int filterMinInclusive,
        int filterMaxInclusive,
        int partKeyCell,
        IReadOnlySet<int>? allowedPartKeys,
        ref long sum)
    {
        var row = _s.GetVersionedRow(rowIndex);
        if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
        {
            return;
        }

        if (row.IsDeferredSlabShell)
        {
            _s.EnsureRowCellsMaterialized(rowIndex);
            row = _s.GetVersionedRow(rowIndex);
        }

        AccumulateFilteredInt32Sum(
            in row,
            valueCell,
            filterCell,
            filterMinInclusive,
            filterMaxInclusive,
            partKeyCell,
            allowedPartKeys,
            ref sum);
    }

    /// <summary>
    /// Checks run in order: filter range, then part-key membership, then the value read. The value
    /// is added into a long, so the running total can exceed the int range.
    /// </summary>
    static void AccumulateFilteredInt32Sum(
        in LorrovexVersionedRow row,
        int valueCell,
        int filterCell,
        int filterMinInclusive,
        int filterMaxInclusive,
        int partKeyCell,
        IReadOnlySet<int>? allowedPartKeys,
        ref long sum)
    {
        if (!TryReadVisibleInt32Cell(in row, filterCell, out var filterValue)
            || filterValue < filterMinInclusive
            || filterValue > filterMaxInclusive)
        {
            return;
        }

        // The part-key test applies only when a set is given; a missing part-key cell index or an
        // unreadable part-key cell then excludes the row instead of passing it.
        if (allowedPartKeys is not null
            && (partKeyCell < 0
                || !TryReadVisibleInt32Cell(in row, partKeyCell, out var partKeyValue)
                || !allowedPartKeys.Contains(partKeyValue)))
        {
            return;
        }

        if (TryReadVisibleInt32Cell(in row, valueCell, out var value))
        {
            sum += value;
        }
    }

    /// <summary>
    /// Counts visible rows whose equals cell equals equalsValue and whose less-than cell is
    /// strictly below lessThanExclusive; with lessThanExclusive 10, a value of 9 counts and 10 does
    /// not. ForEachVisibleCandidateRowIndex does no visibility check, so the callback does it.
    /// </summary>
    internal Result<long> TryCountVisibleInt32WhereEqualsAndLessThan(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort equalsFieldOrdinal,
        int equalsValue,
        ushort lessThanFieldOrdinal,
        int lessThanExclusive,
        ulong readSnapshotTxnId)
    {
        var equalsCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, equalsFieldOrdinal);
        var lessThanCell = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(table, lessThanFieldOrdinal);
        if (equalsCell < 0 || lessThanCell < 0)
        {
            return Result.Error<long>(new SimpleError("Field ordinal not found.", "MDB_FIELD_ORDINAL"));
        }

        var count = 0L;
        ForEachVisibleCandidateRowIndex(logicalTypeName, rowIndex =>
        {
            // Outside virtual mode, rows below LiveMutationCount that the live mutation store
            // holds as packed Int32 values are tested straight from the packed array and its txn
            // ids, with no versioned-row fetch or materialization.
            if (!_s._virtualDeferredRowsActive
                && (uint)rowIndex < (uint)_s.LiveMutationCount
                && _s.LiveMutationStore.TryGetPackedInt32(rowIndex, out var packedValues, out var createdTxnId, out var deletedTxnId))
            {
                // A row is hidden if it was created after the snapshot, or was deleted (nonzero
                // id) at or before it. A row created at 5 and deleted at 9 is visible at snapshot
                // 8 and hidden at 9.
                if (createdTxnId > readSnapshotTxnId || deletedTxnId != 0 && readSnapshotTxnId >= deletedTxnId)
                {
                    return;
                }

                // The unsigned casts make negative cell indices fail the bounds test too; an
                // out-of-range cell leaves the row uncounted.
                if ((uint)equalsCell < (uint)packedValues.Length
                    && (uint)lessThanCell < (uint)packedValues.Length
                    && packedValues[equalsCell] == equalsValue
                    && packedValues[lessThanCell] < lessThanExclusive)
                {
                    count++;
                }

                return;
            }

            // Rows the packed path doesn't serve take the general route: visibility, then
            // materialization, then typed cell reads.
            var row = _s.GetVersionedRow(rowIndex);
            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
            {
                return;
            }

            if (row.IsDeferredSlabShell)
            {
                _s.EnsureRowCellsMaterialized(rowIndex);
                row = _s.GetVersionedRow(rowIndex);
            }

            if (TryReadVisibleInt32Cell(in row, equalsCell, out var eqValue)
                && eqValue == equalsValue
                && TryReadVisibleInt32Cell(in row, lessThanCell, out var ltValue)
                && ltValue < lessThanExclusive)
            {
                count++;
            }
        });

        return Result.Success(count);
    }

    /// <summary>
    /// Calls visit once for each visible row of the type, in candidate order, materializing shells
    /// first. Throws ArgumentNullException for a null visitor and otherwise returns success.
    /// </summary>
    internal Result TryVisitVisibleRowCells(string logicalTypeName, ulong readSnapshotTxnId, LorrovexVisibleRowCellsVisitor visit)
    {
        ArgumentNullException.ThrowIfNull(visit);
        ForEachVisibleCandidateRowIndex(logicalTypeName, rowIndex =>
        {
            var row = _s.GetVersionedRow(rowIndex);
            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
            {
                return;
            }

            if (row.IsDeferredSlabShell)
            {
                _s.EnsureRowCellsMaterialized(rowIndex);
                row = _s.GetVersionedRow(rowIndex);
            }

            // Dense Int32 rows are passed as their dense array with default effective cells; other
            // rows get null dense cells and EffectiveCells().
            if (row.HasInt32DenseCells)
            {
                visit(new LorrovexVisibleRowCells(row.Int32DenseCells, default));
            }
            else
            {
                visit(new LorrovexVisibleRowCells(null, row.EffectiveCells()));
            }
        });

        return Result.Success();
    }

    /// <summary>
    /// False means no published per-type index can be used (virtual mode, or an empty map), and the
    /// caller must scan all rows by name. True with an empty list means the type has no committed
    /// rows. On success the published list itself is handed out, so callers only read it.
    /// </summary>
    internal bool TryGetAuthoritativeEagerTypeIndices(string logicalTypeName, out List<int> typeIndices)
    {
        if (_s._virtualDeferredRowsActive || _s._logicalTypeToCommittedRowIndices.Count == 0)
        {
            typeIndices = [];
            return false;
        }

        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var published) || published.Count == 0)
        {
            typeIndices = [];
            return true;
        }

        typeIndices = published;
        return true;
    }

    /// <summary>
    /// Yields candidate row indices for the type in the same three-source order as the aggregates;
    /// it does not check visibility, so visit must do so.
    /// </summary>
    void ForEachVisibleCandidateRowIndex(string logicalTypeName, Action<int> visit)
    {
        if (_s._virtualDeferredRowsActive)
        {
            _s.ForEachVirtualThenTailRowIndex(logicalTypeName, visit);
            return;
        }

        if (TryGetAuthoritativeEagerTypeIndices(logicalTypeName, out var typeIndices))
        {
            foreach (var rowIndex in typeIndices)
            {
                visit(rowIndex);
            }

            return;
        }

        for (var i = 0; i < _s._rows.Count; i++)
        {
            if (string.Equals(_s.GetVersionedRow(i).LogicalTypeName, logicalTypeName, StringComparison.Ordinal))
            {
                visit(i);
            }
        }
    }

    /// <summary>
    /// Per-row callback for the parallel helper; local is the running subtotal of the worker thread
    /// making the call.
    /// </summary>
    internal delegate void EagerVisibleRowAccumulate(in LorrovexVersionedRow row, ref long local);

    /// <summary>
    /// Each product is widened to long: 50000*50000 = 2,500,000,000 exceeds int.MaxValue but fits
    /// in a long. A row missing either cell contributes nothing.
    /// </summary>
    static void AccumulateVisibleInt32ColumnProduct(
        in LorrovexVersionedRow row,
        int leftCell,
        int rightCell,
        ref long sum)
    {
        if (TryReadVisibleInt32Cell(in row, leftCell, out var left)
            && TryReadVisibleInt32Cell(in row, rightCell, out var right))
        {
            sum += (long)left * right;
        }
    }

    /// <summary>
    /// Returns false with sum 0 for lists under 512 indices, so the caller runs its sequential loop
    /// instead. Otherwise each worker keeps a subtotal starting at 0 and merges it into total with
    /// Interlocked.Add when it finishes. Because integer addition doesn't depend on order, the
    /// total matches a sequential pass.
    /// </summary>
    internal bool TryAccumulateEagerTypeIndicesParallel(
        List<int> typeIndices,
        ulong readSnapshotTxnId,
        EagerVisibleRowAccumulate accumulate,
        out long sum)
    {
        sum = 0;
        if (typeIndices.Count < 512)
        {
            return false;
        }

        var total = 0L;
        Parallel.For(
            0,
            typeIndices.Count,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) },
            () => 0L,
            (i, _, local) =>
            {
                var rowIndex = typeIndices[i];
                // Virtual rows must use GetVersionedRow.
                var row = _s._virtualDeferredRowsActive
                    ? _s.GetVersionedRow(rowIndex)
                    : _s._rows[rowIndex];
                // In this path, shells are materialized before the visibility check, and the
                // materialization runs from the worker threads.
                if (row.IsDeferredSlabShell)
                {
                    _s.EnsureRowCellsMaterialized(rowIndex);
                    row = _s.GetVersionedRow(rowIndex);
                }

                if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, readSnapshotTxnId))
                {
                    return local;
                }

                accumulate(in row, ref local);
                return local;
            },
            local => Interlocked.Add(ref total, local));
        // Parallel.For returns only after every iteration and every local-finally merge has
        // completed, so total is final here.
        sum = total;
        return true;
    }

    bool TryAccumulateInt32ColumnProductParallel(
        List<int> typeIndices,
        int leftCell,
        int rightCell,
        ulong readSnapshotTxnId,
        out long sum) =>
        TryAccumulateEagerTypeIndicesParallel(
            typeIndices,
            readSnapshotTxnId,
            (in LorrovexVersionedRow row, ref long local) =>
                AccumulateVisibleInt32ColumnProduct(in row, leftCell, rightCell, ref local),
            out sum);

    /// <summary>
    /// Reads one Int32 cell from whichever form the row has, tried in order: the dense Int32 array,
    /// the inline overlay for two-cell rows, then typed cells. Returns false with value 0 when the
    /// index is out of range, the cells are absent, or the cell is null or not Int32.
    /// </summary>
    internal static bool TryReadVisibleInt32Cell(in LorrovexVersionedRow row, int cellIndex, out int value)
    {
        if (row.HasInt32DenseCells)
        {
            var dense = row.Int32DenseCells;
            // The uint cast turns a negative index into a large value, so one comparison rejects
            // both negative and too-large indices.
            if ((uint)cellIndex >= (uint)dense.Length)
            {
                value = 0;
                return false;
            }

            value = dense[cellIndex];
            return true;
        }

        if (row.HasInlineInt32ValOverlay)
        {
            var cells = row.Cells;
            // The overlay stands only for cell 1 of a two-cell row; any other shape or index falls
            // through to the Cells array.
            if (!cells.IsDefault && cells.Length == 2 && cellIndex == 1)
            {
                value = row.InlineInt32ValOverlay;
                return true;
            }
        }

        if (row.Cells.IsDefaultOrEmpty || (uint)cellIndex >= (uint)row.Cells.Length)
        {
            value = 0;
            return false;
        }

        var cell = row.Cells[cellIndex];
        // Null Int32 cells count as unreadable, so the aggregates skip them instead of treating
        // them as 0.
        if (cell.WireType != ValmeDorType.Int32 || cell.IsNull)
        {
            value = 0;
            return false;
        }

        value = cell.GetInt32();
        return true;
    }

}
