/*
 * Host side of a volatile ingest session. The staging methods take one Int32 row, a batch of Int32
 * rows, or a general-cell row for a transaction, and append the resulting frames to a list the
 * caller owns. The commit method then receives such a list as queuedInserts, together with the
 * type name. Abort, release and post-commit notification have the same names and the same default
 * txnId as in the engine write session.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Robotico.Result;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Stages volatile-ingest slab WAL frames and merges them into the committed decoded-int32 PK cache under the write
/// lock (implemented by <see cref="LorrovexEngine"/> only).
/// </summary>
internal interface ILorrovexVolatileIngestHost
{
    Result TryVolatileStageInsertInt32RowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<int> cells,
        List<TalreVio.Wal.LorrovexVolatileStagedFrame> sink);

    Result<int> TryVolatileStageInsertInt32RowBatchUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options,
        List<TalreVio.Wal.LorrovexVolatileStagedFrame> sink);

    Result TryVolatileStageInsertRowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells,
        List<TalreVio.Wal.LorrovexVolatileStagedFrame> sink);

    Result<LorrovexVolatileCommitResult> TryCommitVolatileIngestUnderWriteLock(
        ulong txnId,
        List<TalreVio.Wal.LorrovexVolatileStagedFrame> queuedInserts,
        string logicalTypeName);

    Result TryAbortWriteTransactionUnderWriteLock(ulong txnId);

    /// <summary>
    /// txnId defaults to 0UL, the same default as
    /// ILorrovexEngineWriteSession.ReleaseWriteTransaction.
    /// </summary>
    void ReleaseWriteTransaction(ulong txnId = 0UL);

    void NotifyAfterSuccessfulCommit(ulong txnId);
}
