using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using TalreVio.Binary;
using TalreVio.Buffers;
using TalreVio.Index;
using TalreVio.Security;
using TalreVio.Persistence;
using TalreVio.Ram;
using TalreVio.Wal;
using ValmeDor;
using Robotico.Result;

namespace TalreVio;

/// <summary>
/// Every member assumes the caller holds the engine's single-writer lock. A txnId of 0 has a
/// defined meaning only where a member says so, as in TryReadRowByPrimaryKeyUnderWriteLock.
/// </summary>
public interface ILorrovexEngineWriteSession
{
    Result TryDeleteRowUnderWriteLock(ulong txnId, string logicalTypeName, LorrovexCellValue primaryKey);

    Result TryInsertRowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells);

    Result TryDeleteInt32RowByFirstCellUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int keyFirstCell);

    Result TryInsertInt32RowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<int> cells);

    /// <summary>
    /// Same rules as <see cref="TryInsertInt32RowUnderWriteLock"/> for each row tuple, with a single merged WAL
    /// <see cref="LorrovexWalPayloadKind.InsertInt32RowBatch"/> append when the type uses fixed-width slab v2 and every row shares the same column count.
    /// </summary>
    Result<int> TryInsertRowsUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows,
        LorrovexBulkInsertOptions options = default);

    /// <inheritdoc cref="TryInsertRowsUnderWriteLock"/>
    Result<int> TryInsertInt32RowsUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options = default);

    /// <summary>
    /// Same contract as <see cref="TryInsertInt32RowsUnderWriteLock"/> but reads from a row-major flat int array with a
    /// constant column count, avoiding per-row <c>ImmutableArray&lt;int&gt;</c> allocations on the producer.
    /// Fixed-width slab v2 + <see cref="LorrovexBulkInsertOptions.Chunking"/> <see langword="null"/> produces the same
    /// merged WAL payload as the immutable-array overload for byte-identical replays.
    /// </summary>
    Result<int> TryInsertInt32RowsFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount,
        LorrovexBulkInsertOptions options = default);

    /// <summary>
    /// The out barrier is the WAL position that OS flushes are measured against. DiskAcknowledged
    /// waits for the flush through it, while RamDefault may return first.
    /// diskAcknowledgedWaitTimeout defaults to TimeSpan.Zero.
    /// </summary>
    Result TryCommitWriteTransactionUnderWriteLock(
        ulong txnId,
        out ulong walCommitPersistenceBarrier,
        LorrovexCommitPersistenceMode persistenceMode = LorrovexCommitPersistenceMode.RamDefault,
        TimeSpan diskAcknowledgedWaitTimeout = default);

    Result TryAbortWriteTransactionUnderWriteLock(ulong txnId);

    Result<int> TryBulkDeleteRowsWhereUnderWriteLock(
        ulong txnId,
        LorrovexBulkDeletePredicate predicate,
        LorrovexBulkDeleteOptions options = default);

    /// <summary>
    /// Snapshot read while the single-writer lock is held. When <paramref name="txnId"/> is non-zero, overlays that transaction's uncommitted rows on top of the
    /// committed checkpoint image (writer write-set wins on primary key). When zero, same scope as a read-committed
    /// <see cref="ILorrovexEngine.TryReadRowByPrimaryKey"/>.
    /// </summary>
    Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        LorrovexCellValue primaryKey);

    /// <summary>
    /// Reads the current row for <c>Id</c> encoded as slab <c>[Int32]</c>, merges deltas from the transaction's in-place
    /// queue in order, and stages the resulting physical frame. Requires a prior read-only operation building
    /// <c>_writeTxnDecodedInt32PkRowCacheByTxn</c>, or an uncommitted pending row for <paramref name="txnId"/>.
    /// </summary>
    /// <param name="cells">Full logical row in column order; <c>cells[0]</c> must equal the PK witness.</param>
    Result TryUpdateInt32RowInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<int> cells);

    /// <summary>
    /// Same delta chain as <see cref="TryUpdateInt32RowInPlaceUnderWriteLock"/>, but each logical update row is a flat
    /// <c>[pk, v1, …, vN]</c> tuple with the same <c>N</c> as the type. The untouched PK witness may be read from the
    /// committed row or from the transaction's uncommitted pending row for <paramref name="txnId"/>. The merged payload
    /// for a chunk is persisted atomically with one <see cref="LorrovexWalPayloadKind.UpdateInt32RowBatch"/> frame before
    /// the decoded in-place queue is updated (no separate logical WAL per row and no corpus-wide table-row-cache wipe).
    /// </summary>
    Result<int> TryUpdateInt32RowsInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options = default);

    /// <summary>
    /// Same queueing, decoded-cache merge, <see cref="LorrovexWalPayloadKind.UpdateInt32RowBatch"/>, and optional
    /// <see cref="LorrovexBulkInsertOptions.Chunking"/> as <see cref="TryUpdateInt32RowsInPlaceUnderWriteLock"/>, but
    /// each logical update row is packed in <paramref name="flat"/> (row-major), avoiding per-row
    /// <c>ImmutableArray&lt;int&gt;</c> allocation when the caller already owns a flat buffer.
    /// </summary>
    Result<int> TryUpdateInt32RowsInPlaceFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        LorrovexBulkInsertOptions options = default);

    Result<int> TryUpdateInt32ValColumnInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] vals,
        LorrovexBulkInsertOptions options = default);

    /// <inheritdoc cref="ILorrovexWriteTransactionPrecisionSupport.TryAddInt32ValColumnDeltaInPlaceUnderWriteLock"/>
    Result<int> TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int delta,
        LorrovexBulkInsertOptions options = default);

    Result<int> TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<int> keys);

    /// <summary>
    /// The range is half-open. With loInclusive 10 and hiExclusive 13, keys 10, 11 and 12 are
    /// covered. When loInclusive &gt;= hiExclusive, the range holds no key.
    /// </summary>
    Result<int> TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int loInclusive,
        int hiExclusive);

    /// <summary>
    /// Updates the non-PK cells of an existing PRIMARY KEY row through a logical WAL frame but
    /// touches neither slab v2 nor slab v1 bytes. Every changed row stays read-only in committed
    /// checkpoints, is exported before the next checkpoint, and replays deterministically beside
    /// inserts and deletes.
    /// </summary>
    Result TryUpdateRowInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells);

    Result<LorrovexUpsertOutcome> TryUpsertRowByPrimaryKeyUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells);

    /// <summary>
    /// Deletes the target session row and stages replacement rows under the single-writer lock.
    /// </summary>
    /// <param name="targetSessionId">Target session key (e.g. <c>[Int32]</c> return-control witness).</param>
    /// <param name="firstReplacementId">First <c>[Int32]</c> primary key to stage after deleting the target.</param>
    /// <param name="rowsPerSession">Number of replacement rows to insert (<c>insertOptions.FlushEachChunk</c> gates durability flushes).</param>
    /// <returns><c>(RowsDeleted = 1, RowsInserted = rowsPerSession)</c>.</returns>
    Result<(int RowsDeleted, int RowsInserted)> TryReplaceTelemetrySessionUnderWriteLock(
        ulong txnId,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        LorrovexBulkInsertOptions insertOptions = default);

    /// <summary>
    /// NotifyAfterSuccessfulCommit needs the write lock still held, so after a commit call it
    /// before this release.
    /// </summary>
    void ReleaseWriteTransaction(ulong txnId = 0UL);

    /// <summary>
    /// Clears any decoded pending row stamps for <paramref name="txnId"/> after the commit barrier is indexed.
    /// Must be called while this engine instance still holds the write lock.
    /// </summary>
    void NotifyAfterSuccessfulCommit(ulong txnId);
}
