using System.Collections;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Read-side contract for read-committed snapshots. Members ending in UnderReadLock expect the
/// engine read lock to be held by the caller.
/// </summary>
public interface ILorrovexEngineReadSession
{
    /// <summary>
    /// Releases the principal read-committed snapshot for <paramref name="snapshotTxnId"/> (idempotent if already absent).
    /// </summary>
    void ReleaseReadSnapshot(ulong snapshotTxnId);

    /// <summary>Removes a transaction-rooted READ COMMITTED snapshot registration (idempotent if absent).</summary>
    void UnregisterReadSnapshotWatermark(ulong snapshotTxnId);

    /// <summary>
    /// Throwing form with no default body. The Try form below wraps it in a success, so exceptions
    /// it throws still propagate instead of becoming an error Result.
    /// </summary>
    ImmutableArray<LorrovexRowRecord> MaterializeRowsUnderReadLock(string logicalTypeName, ulong snapshotTxnId);

    /// <summary>
    /// The default never returns an error. An implementer that wants failures as Results must
    /// override this member too.
    /// </summary>
    Result<ImmutableArray<LorrovexRowRecord>> TryMaterializeRowsUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId) =>
        Result.Success(MaterializeRowsUnderReadLock(logicalTypeName, snapshotTxnId));

    /// <summary>
    /// Visits up to one materialization quantum of decoded rows,
    /// rebuilding resumable executor cursors when needed. Empty visit list means seek exhaustion or no rows under the filter.
    /// </summary>
    Result<LorrovexVisibleRowPage> TryCollectVisibleRowPageUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId,
        int skip,
        int take) =>
        Result.Error<LorrovexVisibleRowPage>(new SimpleError(
            "TryCollectVisibleRowPage is implemented by LorrovexLiveDatabase.",
            "MDB_NOT_IMPLEMENTED",
            ErrorSeverity.Error));

    /// <summary>
    /// Visits every decoded cell for every live row in the snapshot without materializing a <see cref="LorrovexRowRecord"/>
    /// per row and without a post-filter tuple buffer. <paramref name="visit"/> returns <c>false</c> to stop early (for
    /// example <c>COUNT(*)</c> semantics).
    /// </summary>
    Result TryVisitVisibleRowCellsUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
    {
        // The null check runs before the not-implemented error, so a null visitor throws even on
        // an engine without this path.
        ArgumentNullException.ThrowIfNull(visit);
        return Result.Error(new SimpleError(
            "TryVisitVisibleRowCells is implemented by LorrovexLiveDatabase.",
            "MDB_NOT_IMPLEMENTED",
            ErrorSeverity.Error));
    }

    /// <summary>
    /// Materializes rows for live versions whose relation snapshot is <paramref name="snapshotTxnId"/>.
    /// The caller must hold the engine read lock while the enumerator is advanced (for example via
    /// <see cref="LorrovexEngineVisibleRowSet"/>). Batch contents use immutable
    /// <see cref="LorrovexRowRecord"/> lists captured during materialization.
    /// </summary>
    Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshot(
        ulong snapshotTxnId,
        string logicalTypeName,
        LorrovexRowStreamOptions options,
        LorrovexRowFilterSpec? filter);

    /// <summary>
    /// Enumerates visible rows only for primary keys reached via secondary index <see cref="LorrovexIndexSeekSpec"/>,
    /// keyset-paginated across multiple bounded seek round-trips,
    /// plus primary-bounded residual tree scans for additional keyset fills.
    /// </summary>
    Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshotWithIndexSeek(
        ulong snapshotTxnId,
        string logicalTypeName,
        LorrovexIndexSeekSpec seek,
        LorrovexRowStreamOptions options);

    /// <summary>
    /// Counts rows visible to the snapshot. This differs from the committed physical count below,
    /// which takes no snapshot id.
    /// </summary>
    Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, ulong snapshotTxnId);

    Result<long> TryGetVisibleRowCountUnderReadLock(
        string logicalTypeName,
        LorrovexRowCountSpec spec,
        ulong snapshotTxnId);

    Result<long> TryGetCommittedPhysicalRowCountUnderReadLock(string logicalTypeName);

    /// <summary>
    /// Range is half-open: loInclusive 5 with hiExclusive 8 covers keys 5, 6 and 7. The result is
    /// an int, unlike the long-typed row counts above.
    /// </summary>
    Result<int> TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        ulong snapshotTxnId);

    Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderReadLock(
        string logicalTypeName,
        LorrovexCellValue primaryKey,
        ulong snapshotTxnId);

    ulong GetLastCommittedTxnIdUnderReadLock();

    /// <summary>
    /// Returns a bool instead of throwing, so the caller must check it and call
    /// ExitReadLockForReadCommittedStatement only after it returned true.
    /// </summary>
    bool TryEnterReadLockForReadCommittedStatement();

    void ExitReadLockForReadCommittedStatement();
}
