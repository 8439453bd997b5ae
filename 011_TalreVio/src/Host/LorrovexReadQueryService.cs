/*
 * Serves read-side queries for a live database by checking arguments here and then passing a
 * callback to one of the host's executors, which returns the callback's result or its own
 * lock-timeout error. Most members first look up the logical type's descriptor, so an unknown type
 * fails with MDB_UNKNOWN_TYPE before any lock is taken or the engine is touched; where the engine
 * needs that descriptor, the same lookup result is passed to it. The snapshot is either the
 * caller's transaction id or the engine's last committed id, read inside the callback. The class
 * holds no state of its own beyond the host, and each call stands alone.
 */
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Host;

/// <summary>
/// Read-side query paths for <see cref="LorrovexLiveDatabase"/>. Members ending in UnderReadLock take a statement
/// read lock (or run inline when this thread already holds one) and read at the given snapshot; members ending in
/// LatestCommitted read at <see cref="LorrovexLiveEngineCore.LastCommittedTxnId"/>. A lock timeout publishes an
/// <c>MDB_READ_LOCK_TIMEOUT</c> notice and returns that error.
/// </summary>
internal sealed class LorrovexReadQueryService
{
    private readonly LorrovexLiveDatabase _host;

    internal LorrovexReadQueryService(LorrovexLiveDatabase host) => _host = host;

    /// <summary>
    /// Resolved through the host on every access rather than cached, so callbacks always use the
    /// host's current engine core.
    /// </summary>
    private LorrovexLiveEngineCore Engine => _host._engineCore;

    /// <summary>
    /// Unlike the Try members, this one does not check the type descriptor and does not return a
    /// Result; whatever the lock helper or the engine does on failure reaches the caller directly.
    /// </summary>
    internal ImmutableArray<LorrovexRowRecord> MaterializeRowsUnderReadLock(string logicalTypeName, ulong snapshotTxnId)
        => _host.ExecuteUnderStatementReadLock(
            () => Engine.EnumerateVisibleRows(logicalTypeName, snapshotTxnId).ToImmutableArray(),
            "materialize rows");

    internal Result<ImmutableArray<LorrovexRowRecord>> TryMaterializeRowsUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId)
    {
        // A missing descriptor is reported before the read lock is requested, so bad type names
        // never wait on the lock.
        if (_host.FindTypeDescriptor(logicalTypeName) is null)
            return Result.Error<ImmutableArray<LorrovexRowRecord>>(UnknownType());

        return _host.TryExecuteUnderStatementReadLock(
            () => Result.Success(Engine.EnumerateVisibleRows(logicalTypeName, snapshotTxnId).ToImmutableArray()),
            "materialize rows");
    }

    internal Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, ulong snapshotTxnId)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is null)
            return Result.Error<long>(UnknownType());

        // The engine count is cast to long so the success value matches the Result<long> that the
        // selective-count overload also returns.
        return _host.TryExecuteUnderStatementReadLock(
            () => Result.Success((long)Engine.CountVisibleRows(logicalTypeName, snapshotTxnId)),
            "visible row count");
    }

    internal Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, LorrovexRowCountSpec spec, ulong snapshotTxnId)
    {
        // The matched descriptor is kept as table because the index-seek count needs the schema,
        // not only the type name.
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<long>(UnknownType());

        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TryCountVisibleRowsForIndexSeek(logicalTypeName, table, spec, snapshotTxnId),
            "selective row count");
    }

    internal Result<long> TryGetCommittedPhysicalRowCountUnderReadLock(string logicalTypeName)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is null)
            return Result.Error<long>(UnknownType());

        return _host.TryExecuteUnderStatementReadLock(
            () => Result.Success(Engine.GetCommittedPhysicalRowCount(logicalTypeName)),
            "committed physical row count");
    }

    internal Result<int> TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        ulong snapshotTxnId)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<int>(UnknownType());

        // The engine returns its own Result here, so its errors, such as a type without an Int32
        // primary key, pass through unchanged rather than being wrapped.
        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TryCountVisibleInt32PrimaryKeyHalfOpenRange(logicalTypeName, table, loInclusive, hiExclusive, snapshotTxnId),
            "Int32 primary-key range count");
    }

    internal Result<long> TrySumVisibleInt32ColumnProduct(string logicalTypeName, ushort leftFieldOrdinal, ushort rightFieldOrdinal)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<long>(UnknownType());

        // The optimistic executor gets no snapshot argument; LastCommittedTxnId is read inside the
        // callback, so the sum uses whatever watermark is current when the callback runs.
        return _host.TryExecuteLatestCommittedOptimistic(
            () => Engine.TrySumVisibleInt32ColumnProduct(
                logicalTypeName, table, leftFieldOrdinal, rightFieldOrdinal, Engine.LastCommittedTxnId),
            "Int32 column product sum");
    }

    internal Result<long> TrySumVisibleInt32ColumnProductUnderReadLock(
        string logicalTypeName,
        ushort leftFieldOrdinal,
        ushort rightFieldOrdinal,
        ulong snapshotTxnId)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<long>(UnknownType());

        // Same engine sum as the optimistic variant, but pinned to the caller's snapshot and run
        // under the statement read lock.
        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TrySumVisibleInt32ColumnProduct(logicalTypeName, table, leftFieldOrdinal, rightFieldOrdinal, snapshotTxnId),
            "Int32 column product sum");
    }

    internal Result<long> TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort valueFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId,
        ushort? restrictPartKeyFieldOrdinal = null,
        IReadOnlySet<int>? allowedPartKeys = null)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<long>(UnknownType());

        // The filter bounds are passed as an inclusive min and max, unlike the half-open
        // primary-key range counts. The two optional part-key arguments default to null and are
        // forwarded as they are.
        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TrySumVisibleInt32ColumnWhereInt32InRange(
                logicalTypeName,
                table,
                valueFieldOrdinal,
                filterFieldOrdinal,
                filterMinInclusive,
                filterMaxInclusive,
                snapshotTxnId,
                restrictPartKeyFieldOrdinal,
                allowedPartKeys),
            "Int32 ranged column sum");
    }

    internal Result<long> TrySumVisibleInt32DiscountedPriceWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort priceFieldOrdinal,
        ushort discountFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<long>(UnknownType());

        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TrySumVisibleInt32DiscountedPriceWhereInt32InRange(
                logicalTypeName,
                table,
                priceFieldOrdinal,
                discountFieldOrdinal,
                filterFieldOrdinal,
                filterMinInclusive,
                filterMaxInclusive,
                snapshotTxnId),
            "Int32 discounted price sum");
    }

    internal Result<(int FirstCell, int SecondCell)> TryReadTwoInt32CellsByPrimaryKeyLatestCommitted(
        string firstLogicalTypeName,
        int firstPrimaryKey,
        int firstCellIndex,
        string secondLogicalTypeName,
        int secondPrimaryKey,
        int secondCellIndex)
    {
        // Both cells are read at one watermark, so the pair always comes from a single committed state.
        return _host.TryExecuteLatestCommittedOptimistic(
            () =>
            {
                // Captured once so both cell reads below use the same watermark even if a commit
                // lands between them.
                var snapshot = Engine.LastCommittedTxnId;
                // The logical type names are not checked against descriptors here. Because of the
                // short-circuit, a failed first read skips the second.
                if (!Engine.TryReadInt32CellByInt32PrimaryKey(firstLogicalTypeName, firstPrimaryKey, firstCellIndex, snapshot, out var first)
                    || !Engine.TryReadInt32CellByInt32PrimaryKey(secondLogicalTypeName, secondPrimaryKey, secondCellIndex, snapshot, out var second))
                {
                    // Either lookup failing gives this one error, so the caller cannot tell which
                    // of the two keys was missing.
                    return Result.Error<(int FirstCell, int SecondCell)>(new SimpleError(
                        "No visible row matches primary key.",
                        "MDB_ROW_NOT_FOUND"));
                }

                return Result.Success((first, second));
            },
            "two Int32 cells by primary key");
    }

    internal Result<long> TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThanLatestCommitted(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        int lessThanCellIndex,
        int lessThanExclusive)
    {
        // The descriptor is only used as an existence check; this engine count takes the type name
        // alone.
        if (_host.FindTypeDescriptor(logicalTypeName) is null)
            return Result.Error<long>(UnknownType());

        return _host.TryExecuteLatestCommittedOptimistic(
            () => Engine.TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThan(
                logicalTypeName, loInclusive, hiExclusive, lessThanCellIndex, lessThanExclusive, Engine.LastCommittedTxnId),
            "Int32 primary-key range count with less-than filter");
    }

    internal Result<long> TryCountVisibleInt32WhereEqualsAndLessThanLatestCommitted(
        string logicalTypeName,
        ushort equalsFieldOrdinal,
        int equalsValue,
        ushort lessThanFieldOrdinal,
        int lessThanExclusive)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<long>(UnknownType());

        // Reads at the current watermark through the optimistic executor; the UnderReadLock
        // overload below runs the same engine count at a caller-supplied snapshot.
        return _host.TryExecuteLatestCommittedOptimistic(
            () => Engine.TryCountVisibleInt32WhereEqualsAndLessThan(
                logicalTypeName, table, equalsFieldOrdinal, equalsValue, lessThanFieldOrdinal, lessThanExclusive, Engine.LastCommittedTxnId),
            "Int32 equals and less-than count");
    }

    internal Result<long> TryCountVisibleInt32WhereEqualsAndLessThanUnderReadLock(
        string logicalTypeName,
        ushort equalsFieldOrdinal,
        int equalsValue,
        ushort lessThanFieldOrdinal,
        int lessThanExclusive,
        ulong snapshotTxnId)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<long>(UnknownType());

        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TryCountVisibleInt32WhereEqualsAndLessThan(
                logicalTypeName, table, equalsFieldOrdinal, equalsValue, lessThanFieldOrdinal, lessThanExclusive, snapshotTxnId),
            "Int32 equals and less-than count");
    }

    internal Result TryVisitVisibleRowCellsUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
    {
        // The visitor is checked before the type so a null callback is reported even for an
        // unknown type.
        ArgumentNullException.ThrowIfNull(visit);
        if (_host.FindTypeDescriptor(logicalTypeName) is null)
            return Result.Error(UnknownType());

        // The visitor runs inside the locked region, so it sees each row's cells only while the
        // lock is held and must not expect to keep access to them afterwards.
        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TryVisitVisibleRowCells(logicalTypeName, snapshotTxnId, visit),
            "visit visible rows");
    }

    /// <summary>
    /// Rows are materialized under the statement read lock; the returned batches are cut from that list, so the
    /// caller may enumerate them after the lock is released.
    /// </summary>
    internal Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshot(
        ulong snapshotTxnId,
        string logicalTypeName,
        LorrovexRowStreamOptions options,
        LorrovexRowFilterSpec? filter)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<IEnumerable<LorrovexRowBatch>>(UnknownType());

        // The filter is checked against the table schema before locking; a schema mismatch returns
        // the validation error as is, and a null filter skips the check.
        if (filter is { } filterSpec
            && LorrovexRowFilterMatch.TryValidateFilterAgainstSchema(table, filterSpec).IsError(out var filterError))
        {
            return Result.Error<IEnumerable<LorrovexRowBatch>>(filterError);
        }

        return _host.TryExecuteUnderStatementReadLock(
            () =>
            {
                // ToArray forces the visible rows to be read now, inside the lock; a lazy sequence
                // would otherwise be enumerated later, after the lock is released.
                var rows = Engine.EnumerateVisibleRows(logicalTypeName, snapshotTxnId).ToArray();
                // Batching and filtering are applied to the materialized array, so this part costs
                // no further engine reads.
                return Result.Success(LorrovexRowBatching.FromMaterializedRows(table, rows, options, filter));
            },
            "row batches");
    }

    internal Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshotWithIndexSeek(
        ulong snapshotTxnId,
        string logicalTypeName,
        LorrovexIndexSeekSpec seek,
        LorrovexRowStreamOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (_host.FindTypeDescriptor(logicalTypeName) is not { } table)
            return Result.Error<IEnumerable<LorrovexRowBatch>>(UnknownType());

        // The engine builds the batches from the index seek itself. The seek spec is not validated
        // here, and the engine's Result is returned unchanged.
        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TryEnumerateRowBatchesForIndexSeek(logicalTypeName, table, seek, options, snapshotTxnId),
            "index seek row batches");
    }

    internal Result<LorrovexVisibleRowPage> TryCollectVisibleRowPage(
        string logicalTypeName,
        ulong snapshotTxnId,
        int skip,
        int take,
        Func<LorrovexRowRecord, bool>? match)
    {
        if (_host.FindTypeDescriptor(logicalTypeName) is null)
            return Result.Error<LorrovexVisibleRowPage>(UnknownType());

        // With take capped at DefaultMaxMaterializeRows, a request for exactly that many rows
        // passes, one more fails with MDB_ARG, and take 0 is allowed and asks for an empty page.
        // Skip has only a lower bound.
        if (skip < 0 || take < 0 || take > LorrovexLiveDatabase.DefaultMaxMaterializeRows)
        {
            return Result.Error<LorrovexVisibleRowPage>(new SimpleError(
                $"Page bounds must be non-negative and take at most {LorrovexLiveDatabase.DefaultMaxMaterializeRows} rows.",
                "MDB_ARG"));
        }

        // The match predicate is forwarded as given, together with the skip and take bounds
        // checked above.
        return _host.TryExecuteUnderStatementReadLock(
            () => Result.Success(Engine.CollectVisibleRowPage(logicalTypeName, snapshotTxnId, skip, take, match!)),
            "visible row page");
    }

    /// <summary>
    /// No descriptor check is made here; validation of the type and key is left to the host's
    /// snapshot read, which this method calls with the current watermark.
    /// </summary>
    internal Result<LorrovexRowRecord> TryReadRowByPrimaryKeyLatestCommitted(string logicalTypeName, ValmeDor.LorrovexCellValue primaryKey)
        => _host.TryExecuteLatestCommittedOptimistic(
            () => _host.TryReadRowByPrimaryKeyAtSnapshot(logicalTypeName, primaryKey, Engine.LastCommittedTxnId),
            "primary-key read");

    /// <summary>
    /// Visitors run under the read lock rather than optimistically, because an optimistic retry would call
    /// <paramref name="visit"/> a second time.
    /// </summary>
    internal Result TryVisitRowByPrimaryKeyLatestCommitted(
        string logicalTypeName,
        ValmeDor.LorrovexCellValue primaryKey,
        LorrovexVisibleRowCellsVisitor visit)
    {
        ArgumentNullException.ThrowIfNull(visit);
        // The watermark is read inside the callback, after the lock is held, so the visited row
        // comes from the latest commit at that moment.
        return _host.TryExecuteUnderStatementReadLock(
            () => _host.TryVisitRowByPrimaryKeyAtSnapshot(logicalTypeName, primaryKey, Engine.LastCommittedTxnId, visit),
            "primary-key visit");
    }

    internal Result TryVisitRowByInt32PrimaryKeyLatestCommitted(
        string logicalTypeName,
        int primaryKey,
        LorrovexVisibleRowCellsVisitor visit)
    {
        ArgumentNullException.ThrowIfNull(visit);
        if (_host.FindTypeDescriptor(logicalTypeName) is null)
            return Result.Error(UnknownType());

        // Goes straight to the engine's Int32 key path instead of the host's generic primary-key
        // visit, and checks the descriptor first because that path does not take it.
        return _host.TryExecuteUnderStatementReadLock(
            () => Engine.TryVisitVisibleRowByInt32PrimaryKey(logicalTypeName, primaryKey, Engine.LastCommittedTxnId, visit),
            "Int32 primary-key visit");
    }

    /// <summary>The watermark is read once after the lock is taken and stays fixed for the callback.</summary>
    internal Result TryRunUnderLatestCommittedReadLock(Func<ulong, Result> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The action receives the watermark as its only input and runs entirely under the lock;
        // its Result is returned as the method's result.
        return _host.TryExecuteUnderStatementReadLock(
            () => action(Engine.LastCommittedTxnId),
            "latest committed read");
    }

    /// <summary>
    /// A new error instance is built on each call, so no error object is shared between callers.
    /// </summary>
    private static SimpleError UnknownType() => new("Unknown logical type.", "MDB_UNKNOWN_TYPE");
}
