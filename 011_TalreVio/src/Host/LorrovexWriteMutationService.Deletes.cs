/*
 * Deletes rows by primary key inside a caller's write transaction, bulk-deletes rows matching a
 * single-field equality predicate, patches an all-Int32 row in place as its own committed
 * transaction, and reads or visits one row by primary key at a snapshot. Every delete path first
 * asks the engine core to prepare the delete, and only when the outcome asks for a WAL frame does
 * it log the delete and stage it. Keys from pending inserts in the same transaction need no WAL
 * frame. Bulk deletes either take an index-prefix path that writes one compact frame, or scan
 * matching rows and log them as one batched frame. The transactional methods expect the caller to
 * already hold the host's write lock. The autocommit patch takes and releases that lock itself.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Robotico.Result;
using Robotico.Result.Errors;
using TalreVio.Internal;
using TalreVio.Wal;

namespace TalreVio.Host;

/// <summary>
/// Write/delete mutation paths, autocommit int32 patch, and primary-key read helpers for
/// <see cref="LorrovexLiveDatabase"/>.
/// </summary>
internal sealed partial class LorrovexWriteMutationService
{
    /// <summary>
    /// Resolves the table, encodes the typed key value to the engine's primary-key byte form, and
    /// hands off to the byte-level delete. An unknown type or an encoding error returns before any
    /// lock check or engine call.
    /// </summary>
    internal Result TryDeleteRowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ValmeDor.LorrovexCellValue primaryKey)
    {
        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
        if (table is null)
        {
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        Result<byte[]> encoded = LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(table, primaryKey);
        if (!encoded.IsSuccess(out byte[]? primaryKeyBytes, out IError? encodeErr))
        {
            return Result.Error(encodeErr!);
        }

        return TryDeleteByPrimaryKeyBytesUnderWriteLock(txnId, logicalTypeName, primaryKeyBytes!);
    }

    /// <summary>
    /// Deletes one row by encoded key within transaction txnId. The write lock must already be
    /// held, and it is checked here rather than taken.
    /// </summary>
    internal Result TryDeleteByPrimaryKeyBytesUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        byte[] primaryKeyBytes)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        Result<LorrovexDeletePrepareOutcome> prep = _host._engineCore.TryPrepareDeleteForTxn(
            txnId,
            logicalTypeName,
            primaryKeyBytes);
        if (!prep.IsSuccess(out LorrovexDeletePrepareOutcome outcome, out IError? prepErr))
        {
            return Result.Error(prepErr!);
        }

        // When the prepare outcome does not request a WAL frame, nothing is logged or staged and
        // the call still succeeds.
        if (outcome!.AppendWalFrame)
        {
            // The indexer throws if the type has no cached UTF-8 name. The type was resolved above
            // only on the TryDeleteRowUnderWriteLock path.
            ReadOnlySpan<byte> nameUtf8 = _host._walLogicalTypeNameUtf8[logicalTypeName];
            byte[] payload = LorrovexWalDeletePrimaryKeyPayloadBuilder.Build(txnId, nameUtf8, primaryKeyBytes);
            // The WAL frame is appended before the delete is staged, so a failed append returns
            // with nothing staged for this key.
            Result wal = _host.AppendWalFrame(LorrovexWalPayloadKind.DeleteRowByPrimaryKey, payload);
            if (wal.IsError(out IError? walErr))
            {
                return Result.Error(walErr!);
            }

            _host._engineCore.StageDelete(txnId, logicalTypeName, primaryKeyBytes);
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns the number of rows deleted for an equality predicate on one field. It takes one of
    /// two paths. If an index leads with the predicate field, it stages an index-prefix purge and
    /// logs a single BulkDeleteByIndexPrefix frame. Otherwise it scans the visible rows, collects
    /// distinct primary keys, and deletes them through the batched int32 or generic key path.
    /// </summary>
    internal Result<int> TryBulkDeleteRowsWhereUnderWriteLock(
        ulong txnId,
        LorrovexBulkDeletePredicate predicate,
        LorrovexBulkDeleteOptions options)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(predicate.LogicalTypeName);
        if (table is null)
        {
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        // The filter is checked against the schema before any scan or staging, so a bad ordinal or
        // value type fails without side effects.
        LorrovexRowFilterSpec filter = new(predicate.FieldOrdinal, predicate.Value);
        Result validated = LorrovexRowFilterMatch.TryValidateFilterAgainstSchema(table, filter);
        if (validated.IsError(out IError? validateErr))
        {
            return Result.Error<int>(validateErr!);
        }

        // The last committed transaction id is read once and used for both the purge staging and
        // the row scan, so both work from the same committed baseline.
        ulong baseline = _host._engineCore.LastCommittedTxnId;
        List<(byte[] PrimaryKeyBytes, bool CountsTowardWalPreflight)> scanPrimaryKeys = [];
        // The set compares key arrays by content, not by reference, so two rows yielding equal key
        // bytes are kept once.
        HashSet<byte[]> seenScanPrimaryKeys = new(LorrovexByteArraySequenceComparer.Instance);
        if (TryCreateIndexPrefixSeek(table, predicate, out LorrovexIndexSeekSpec pushdownSeek))
        {
            // Counts this transaction's own pending inserts that match the filter. These are added
            // to the purged committed rows for the MaxMatchingRows check.
            int stagedGhostCount = 0;
            foreach (LorrovexRowRecord row in _host._engineCore.EnumeratePendingInsertRowsForTxn(txnId, predicate.LogicalTypeName))
            {
                if (LorrovexRowFilterMatch.MatchesFieldEquality(table, row.Cells, filter))
                {
                    stagedGhostCount++;
                }
            }

            if (options.MaxWalBytesPerBulkDelete is { } maxWalBytes)
            {
                if (maxWalBytes < 0)
                {
                    return Result.Error<int>(new SimpleError(
                        "MaxWalBytesPerBulkDelete cannot be negative.",
                        "MDB_ARG"));
                }

                // The prefix frame carries only the type name and predicate value, so its size
                // does not grow with the number of matching rows. This check runs before anything
                // is staged.
                int estimatedWalPayloadBytes = LorrovexWalBulkDeleteByIndexPrefixPayloadCodec.GetPayloadByteLength(
                    predicate.LogicalTypeName,
                    predicate.Value);
                if (estimatedWalPayloadBytes > maxWalBytes)
                {
                    return Result.Error<int>(new SimpleError(
                        "Estimated WAL bytes for bulk delete exceed MaxWalBytesPerBulkDelete.",
                        "MDB_BULK_DELETE_WAL"));
                }
            }

            Result<int> stagedPurge = _host._engineCore.TryStageBulkDeleteByIndexPrefix(
                txnId,
                table,
                predicate,
                baseline);
            if (!stagedPurge.IsSuccess(out int stagedPriorDeleted, out IError? stagedErr))
            {
                return Result.Error<int>(stagedErr!);
            }

            int projectedPreflightMatchCount = stagedPriorDeleted + stagedGhostCount;
            // Example: if the purge covers 3 committed rows and 2 pending inserts match, the
            // projected count is 5. With MaxMatchingRows set to 4, the staged purge is cleared and
            // the call fails with MDB_BULK_DELETE_LIMIT.
            if (options.MaxMatchingRows is { } prefixMaxRows && projectedPreflightMatchCount > prefixMaxRows)
            {
                _host._engineCore.ClearBulkIndexPrefixPurge(txnId);
                return Result.Error<int>(new SimpleError(
                    $"Matching rows ({projectedPreflightMatchCount}) exceed MaxMatchingRows ({prefixMaxRows}).",
                    "MDB_BULK_DELETE_LIMIT"));
            }

            // Collects the keys of matching pending inserts. Rows whose key fails to encode are
            // silently skipped here rather than failing the call.
            List<byte[]> stagedGhostKeys = [];
            foreach (LorrovexRowRecord row in _host._engineCore.EnumeratePendingInsertRowsForTxn(txnId, predicate.LogicalTypeName))
            {
                if (LorrovexRowFilterMatch.MatchesFieldEquality(table, row.Cells, filter)
                    && LorrovexSlabV2Codec.TryEncodePrimaryKey(table, row.Cells) is var ghostEncoded
                    && ghostEncoded.IsSuccess(out byte[]? ghostKey, out _))
                {
                    stagedGhostKeys.Add(ghostKey!);
                }
            }

            int ghostMatched = 0;
            foreach (byte[] ghostKey in stagedGhostKeys)
            {
                // Only successful prepares are counted as ghost deletions. A failed prepare is not
                // treated as an error.
                Result<LorrovexDeletePrepareOutcome> prep = _host._engineCore.TryPrepareDeleteForTxn(
                    txnId,
                    predicate.LogicalTypeName,
                    ghostKey);
                if (prep.IsSuccess())
                {
                    ghostMatched++;
                }
            }

            // When nothing matched, the staged purge is cleared and no WAL frame is written, so an
            // empty bulk delete leaves no trace.
            if (stagedPriorDeleted == 0 && ghostMatched == 0)
            {
                _host._engineCore.ClearBulkIndexPrefixPurge(txnId);
                return Result.Success(0);
            }

            byte[] bulkPayload = LorrovexWalBulkDeleteByIndexPrefixPayloadCodec.Build(
                txnId,
                predicate.LogicalTypeName,
                predicate.FieldOrdinal,
                predicate.Value);
            // If this append fails, the error is returned directly and the purge staged above is
            // not cleared on this path.
            Result walAppend = _host.AppendWalFrame(LorrovexWalPayloadKind.BulkDeleteByIndexPrefix, bulkPayload);
            if (walAppend.IsError(out IError? walErr))
            {
                return Result.Error<int>(walErr!);
            }

            // The returned count is the number of purged committed rows plus the number of
            // pending-insert keys prepared successfully.
            return Result.Success(stagedPriorDeleted + ghostMatched);
        }

        // Scan path, used when no index leads with the predicate field. fromPending marks rows
        // that come from this transaction's pending inserts rather than from committed data.
        foreach ((LorrovexRowRecord row, bool fromPending) in _host._engineCore.EnumerateRowsForBulkDeletePredicateScan(
            txnId,
            predicate.LogicalTypeName,
            baseline))
        {
            if (!LorrovexRowFilterMatch.MatchesFieldEquality(table, row.Cells, filter))
            {
                continue;
            }

            // Only committed rows count toward the preflight: deleting a row this transaction
            // staged itself drops the staged insert and writes no WAL frame.
            bool countsTowardWalPreflight = !fromPending;
            Result addErr = TryAddDeletePrimaryKeyCandidate(
                table,
                row,
                countsTowardWalPreflight,
                scanPrimaryKeys,
                seenScanPrimaryKeys);
            if (addErr.IsError(out IError? encErr))
            {
                return Result.Error<int>(encErr!);
            }
        }

        // The count covers distinct keys from both committed and pending rows, and it is checked
        // before any delete is prepared or staged.
        int matchCount = scanPrimaryKeys.Count;
        if (options.MaxMatchingRows is { } maxRows && matchCount > maxRows)
        {
            return Result.Error<int>(new SimpleError(
                $"Matching rows ({matchCount}) exceed MaxMatchingRows ({maxRows}).",
                "MDB_BULK_DELETE_LIMIT"));
        }

        ReadOnlySpan<byte> logicalTypeNameUtf8 = _host._walLogicalTypeNameUtf8[predicate.LogicalTypeName];
        // Chooses the compact int32 batch frame when the table has an Int32 primary key. Otherwise
        // it uses the generic key batch frame.
        bool int32PkBatch = table.TryGetInt32PrimaryKeyFieldOrdinal(out _) == true;

        Result batchPreflight = TryPreflightScanPathBulkDeleteWalBytes(
            options,
            int32PkBatch,
            logicalTypeNameUtf8,
            scanPrimaryKeys);
        if (batchPreflight.IsError(out IError? batchPreflightErr))
        {
            return Result.Error<int>(batchPreflightErr!);
        }

        if (int32PkBatch)
        {
            return TryBulkDeleteInt32PrimaryKeysBatchedUnderWriteLock(
                txnId,
                predicate.LogicalTypeName,
                logicalTypeNameUtf8,
                scanPrimaryKeys);
        }

        return TryBulkDeletePrimaryKeysBatchedUnderWriteLock(
            txnId,
            predicate.LogicalTypeName,
            logicalTypeNameUtf8,
            scanPrimaryKeys);
    }

    /// <summary>
    /// Estimates the size of the single batched delete frame from the keys flagged as counting, and
    /// rejects the call if that exceeds MaxWalBytesPerBulkDelete. With no limit set it always
    /// succeeds, and a negative limit is an argument error.
    /// </summary>
    internal static Result TryPreflightScanPathBulkDeleteWalBytes(
        LorrovexBulkDeleteOptions options,
        bool int32PkBatch,
        ReadOnlySpan<byte> logicalTypeNameUtf8,
        List<(byte[] PrimaryKeyBytes, bool CountsTowardWalPreflight)> primaryKeys)
    {
        if (options.MaxWalBytesPerBulkDelete is not { } maxWalBytes)
        {
            return Result.Success();
        }

        if (maxWalBytes < 0)
        {
            return Result.Error(new SimpleError(
                "MaxWalBytesPerBulkDelete cannot be negative.",
                "MDB_ARG"));
        }

        int preflightCount = 0;
        // The total is kept as a long so that summing many key lengths cannot overflow int.
        long preflightKeyBytes = 0;
        foreach ((byte[] pkBytes, bool counts) in primaryKeys)
        {
            if (!counts)
            {
                continue;
            }

            preflightCount++;
            preflightKeyBytes += pkBytes.Length;
        }

        // If every match is a pending insert, no frame will be written, so there is nothing to
        // measure against the limit.
        if (preflightCount == 0)
        {
            return Result.Success();
        }

        // The int32 frame size depends only on the name and the key count. The generic frame size
        // also depends on the summed key byte lengths.
        long estimatedWalPayloadBytes = int32PkBatch
            ? LorrovexWalFrameMarshaller.GetDeleteInt32RowBatchFrameByteLength(logicalTypeNameUtf8, preflightCount)
            : LorrovexWalFrameMarshaller.GetDeleteRowByPrimaryKeyBatchFrameByteLength(
                logicalTypeNameUtf8,
                preflightCount,
                preflightKeyBytes);
        if (estimatedWalPayloadBytes > maxWalBytes)
        {
            return Result.Error(new SimpleError(
                "Estimated WAL bytes for bulk delete exceed MaxWalBytesPerBulkDelete.",
                "MDB_BULK_DELETE_WAL"));
        }

        return Result.Success();
    }

    /// <summary>
    /// Prepares each key in order and stops at the first prepare error. Keys whose outcome requests
    /// a WAL frame are staged immediately and collected as int values. After the loop they are
    /// logged together as one DeleteInt32RowBatch frame. If a later key fails, earlier keys stay
    /// staged and no frame is written.
    /// </summary>
    internal Result<int> TryBulkDeleteInt32PrimaryKeysBatchedUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ReadOnlySpan<byte> logicalTypeNameUtf8,
        List<(byte[] PrimaryKeyBytes, bool CountsTowardWalPreflight)> primaryKeys)
    {
        List<int> walBatched = [];
        int totalDeleted = 0;
        foreach ((byte[] pkBytes, _) in primaryKeys)
        {
            // The first four bytes of the key are read as a little-endian int. Shorter keys are
            // rejected before any prepare for that key.
            if (pkBytes.Length < 4)
            {
                return Result.Error<int>(new SimpleError(
                    "Int32 primary key bytes truncated.",
                    "MDB_ROW_SHAPE"));
            }

            int pkValue = BinaryPrimitives.ReadInt32LittleEndian(pkBytes);
            Result<LorrovexDeletePrepareOutcome> prep = _host._engineCore.TryPrepareDeleteForTxn(
                txnId,
                logicalTypeName,
                pkBytes);
            if (!prep.IsSuccess(out LorrovexDeletePrepareOutcome outcome, out IError? prepErr))
            {
                return Result.Error<int>(prepErr!);
            }

            if (outcome!.AppendWalFrame)
            {
                _host._engineCore.StageDelete(txnId, logicalTypeName, pkBytes);
                walBatched.Add(pkValue);
            }

            // Every successfully prepared key is counted, including those that needed no WAL
            // frame.
            totalDeleted++;
        }

        // An empty batch writes no frame. This happens when all keys belonged to pending inserts.
        if (walBatched.Count > 0)
        {
            // The span views the list's backing array directly, so the list is not copied before
            // building the payload.
            Span<int> span = CollectionsMarshal.AsSpan(walBatched);
            byte[] batchPayload = LorrovexWalDeleteInt32RowBatchPayloadCodec.Build(
                txnId,
                logicalTypeNameUtf8,
                span);
            Result walBatchResult = _host.AppendWalFrame(LorrovexWalPayloadKind.DeleteInt32RowBatch, batchPayload);
            if (walBatchResult.IsError(out IError? walBatchErr))
            {
                return Result.Error<int>(walBatchErr!);
            }
        }

        return Result.Success(totalDeleted);
    }

    /// <summary>
    /// Same flow as the int32 variant, but it collects raw key byte arrays and logs them as one
    /// DeleteRowByPrimaryKeyBatch frame.
    /// </summary>
    internal Result<int> TryBulkDeletePrimaryKeysBatchedUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ReadOnlySpan<byte> logicalTypeNameUtf8,
        List<(byte[] PrimaryKeyBytes, bool CountsTowardWalPreflight)> primaryKeys)
    {
        List<byte[]> walBatched = [];
        int totalDeleted = 0;
        foreach ((byte[] pkBytes, _) in primaryKeys)
        {
            Result<LorrovexDeletePrepareOutcome> prep = _host._engineCore.TryPrepareDeleteForTxn(
                txnId,
                logicalTypeName,
                pkBytes);
            if (!prep.IsSuccess(out LorrovexDeletePrepareOutcome outcome, out IError? prepErr))
            {
                return Result.Error<int>(prepErr!);
            }

            if (outcome!.AppendWalFrame)
            {
                _host._engineCore.StageDelete(txnId, logicalTypeName, pkBytes);
                walBatched.Add(pkBytes);
            }

            totalDeleted++;
        }

        if (walBatched.Count > 0)
        {
            byte[] batchPayload = LorrovexWalDeletePrimaryKeyBatchPayloadCodec.Build(
                txnId,
                logicalTypeNameUtf8,
                walBatched);
            Result walBatchResult = _host.AppendWalFrame(LorrovexWalPayloadKind.DeleteRowByPrimaryKeyBatch, batchPayload);
            if (walBatchResult.IsError(out IError? walBatchErr))
            {
                return Result.Error<int>(walBatchErr!);
            }
        }

        return Result.Success(totalDeleted);
    }

    /// <summary>
    /// Encodes a matching row's primary key and records it once. An encoding error is returned to
    /// the caller. A duplicate key is ignored without error, and the first occurrence's preflight
    /// flag is kept.
    /// </summary>
    internal static Result TryAddDeletePrimaryKeyCandidate(
        LorrovexTypeDescriptor table,
        LorrovexRowRecord row,
        bool countsTowardWalPreflight,
        List<(byte[] PrimaryKeyBytes, bool CountsTowardWalPreflight)> primaryKeys,
        HashSet<byte[]> seenPrimaryKeys)
    {
        Result<byte[]> encoded = LorrovexSlabV2Codec.TryEncodePrimaryKey(table, row.Cells);
        if (!encoded.IsSuccess(out byte[]? pkBytes, out IError? encodeErr))
        {
            return Result.Error(encodeErr!);
        }

        if (!seenPrimaryKeys.Add(pkBytes!))
        {
            return Result.Success();
        }

        primaryKeys.Add((pkBytes!, countsTowardWalPreflight));
        return Result.Success();
    }

    /// <summary>
    /// Returns true when any index has the predicate's field as its first field. The first such
    /// index in declaration order wins. The seek is a single equality binding on that field.
    /// Indexes with no fields are skipped, and a default or empty index array yields false.
    /// </summary>
    internal static bool TryCreateIndexPrefixSeek(
        LorrovexTypeDescriptor table,
        LorrovexBulkDeletePredicate predicate,
        out LorrovexIndexSeekSpec seek)
    {
        seek = default;
        if (table.Indexes.IsDefaultOrEmpty)
        {
            return false;
        }

        foreach (LorrovexIndexDescriptor index in table.Indexes)
        {
            if (index.Fields.IsDefaultOrEmpty)
            {
                continue;
            }

            if (index.Fields[0].FieldOrdinal != predicate.FieldOrdinal)
            {
                continue;
            }

            seek = new LorrovexIndexSeekSpec(
                [new LorrovexIndexEqualityBinding(predicate.FieldOrdinal, predicate.Value)],
                null,
                null,
                false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Forwards to the span overload. cells.AsSpan() on a default ImmutableArray yields an empty
    /// span, so that case fails the cell-count check for a table that has fields.
    /// </summary>
    public Result TryAutoCommitInt32RowInPlace(string logicalTypeName, ImmutableArray<int> cells)
        => TryAutoCommitInt32RowInPlace(logicalTypeName, cells.AsSpan());

    /// <summary>
    /// Updates one all-Int32 row as its own committed transaction. It takes and releases the write
    /// lock itself, allocates a fresh transaction id, and patches the packed row directly. The
    /// preconditions are checked in order: not disposed, not quiesced, a deferred-frame WAL
    /// pipeline, the lock acquired, a known type, a matching cell count, all-Int32 columns, a
    /// leading non-nullable Int32 key, no secondary indexes, and no active read snapshot.
    /// </summary>
    public Result TryAutoCommitInt32RowInPlace(string logicalTypeName, ReadOnlySpan<int> cells)
    {
        ObjectDisposedException.ThrowIf(_host._disposed, _host);
        if (_host.IsBackupQuiesced)
        {
            return Result.Error(new SimpleError(
                "Writes blocked while database is quiesced for backup.",
                "MDB_BACKUP_QUIESCED"));
        }

        // A null pipeline also fails this property pattern, not only one whose
        // SupportsDeferredWalFrames is false.
        if (_host._ramWalPipeline is not { SupportsDeferredWalFrames: true })
        {
            return Result.Error(new SimpleError(
                "Autocommit Int32 update requires a RAM plan and WAL throughput (deferred frames).",
                "MDB_DEFER_PERSIST_CONFIG"));
        }

        if (!_host._locks.TryEnterWriteLock(_host._lockTimeouts.WriteLockMilliseconds))
        {
            // A lock timeout is published as an engine notice as well as returned as an error.
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_WRITE_LOCK_TIMEOUT",
                "Timed out waiting for write lock (autocommit Int32 update)."));
            return Result.Error(new SimpleError("Timed out waiting for write lock.", "MDB_WRITE_LOCK_TIMEOUT"));
        }

        _host.NoteWriteLockEnter("begin");

        // This is set only after the patch succeeds, so the commit notification fires only for a
        // real commit.
        ulong? committedTxnForNotify = null;
        try
        {
            LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
            if (table is null)
            {
                return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
            }

            if (cells.Length != table.Fields.Length)
            {
                return Result.Error(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));
            }

            if (!table.IsAllInt32WireColumns())
            {
                return Result.Error(new SimpleError(
                    "TryAutoCommitInt32RowInPlace requires Int32 columns only.",
                    "MDB_WIRE_UNSUPPORTED"));
            }

            if (!table.IsLeadingNonNullableInt32PrimaryKey())
            {
                return Result.Error(new SimpleError(
                    "Autocommit Int32 update requires a leading non-nullable Int32 primary key.",
                    "MDB_ROW_SHAPE"));
            }

            // The patch does not update secondary indexes, so tables with any index are refused
            // rather than left with stale indexes.
            if (!table.Indexes.IsDefaultOrEmpty)
            {
                return Result.Error(new SimpleError(
                    "Autocommit Int32 update does not maintain secondary indexes.",
                    "MDB_AUTOCOMMIT_INDEXED"));
            }

            // Any live read snapshot blocks the call, because an in-place patch would change data
            // a reader may still see.
            if (_host._registry.TryGetMinimumActiveSnapshot().HasValue)
            {
                return Result.Error(new SimpleError(
                    "Autocommit Int32 update requires no active read snapshot (use a write transaction).",
                    "MDB_AUTOCOMMIT_SNAPSHOT"));
            }

            ulong txnId = _host._engineCore.AllocateTxnId();
            // Enter and exit of the committed-snapshot mutation are paired through the inner
            // finally, even when the patch fails.
            _host.EnterCommittedSnapshotMutation();
            try
            {
                Result patch = _host._engineCore.TryPatchPackedInt32RowAndCommit(txnId, logicalTypeName, cells);
                if (patch.IsError(out IError? patchErr))
                {
                    return Result.Error(patchErr!);
                }

                committedTxnForNotify = txnId;
                // Publishing the persistence snapshot is scheduled only on success, while the
                // write lock is still held.
                _host.SchedulePublishPersistenceSnapshot();
                return Result.Success();
            }
            finally
            {
                _host.ExitCommittedSnapshotMutation();
            }
        }
        finally
        {
            // The lock is released before NotifyAfterSuccessfulCommit runs, so notification
            // handlers run without the write lock held.
            _host.NoteWriteLockExit();
            _host._locks.ExitWriteLock();
            if (committedTxnForNotify is { } notifyTxn)
            {
                _host.NotifyAfterSuccessfulCommit(notifyTxn);
            }
        }
    }

    /// <summary>
    /// Runs the snapshot read through the host's statement read-lock helper, labelled "primary-key
    /// read".
    /// </summary>
    internal Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderReadLock(
        string logicalTypeName,
        ValmeDor.LorrovexCellValue primaryKey,
        ulong snapshotTxnId)
    {
        return _host.TryExecuteUnderStatementReadLock(
            () => TryReadRowByPrimaryKeyAtSnapshot(logicalTypeName, primaryKey, snapshotTxnId),
            "primary-key read");
    }

    internal Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ValmeDor.LorrovexCellValue primaryKey)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<LorrovexRowRecord>(new SimpleError(
                "Write lock must be held.",
                "MDB_LOCK"));
        }

        // The write transaction reads at the snapshot just before its own id. For example, txnId
        // 10 reads at 9. A txnId of 0 reads at 0 instead of wrapping around to ulong.MaxValue.
        ulong snapshotTxnId = txnId > 0 ? txnId - 1 : 0;
        return TryReadRowByPrimaryKeyAtSnapshot(logicalTypeName, primaryKey, snapshotTxnId);
    }

    internal Result<LorrovexRowRecord> TryReadRowByPrimaryKeyAtSnapshot(
        string logicalTypeName,
        ValmeDor.LorrovexCellValue primaryKey,
        ulong snapshotTxnId)
    {
        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
        if (table is null)
        {
            return Result.Error<LorrovexRowRecord>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        // Fast path: a non-null Int32 key on an Int32-key table is written into a 4-byte stack
        // buffer, which avoids a heap array. A null key or another wire type falls through to the
        // general encoder.
        if (table.TryGetInt32PrimaryKeyFieldOrdinal(out _) && primaryKey.WireType == ValmeDor.ValmeDorType.Int32
            && !primaryKey.IsNull)
        {
            Span<byte> pkBytes = stackalloc byte[4];
            LorrovexInt32PrimaryKeyBytes.Write(primaryKey.GetInt32(), pkBytes);
            return _host._engineCore.TryReadVisibleRowByPrimaryKey(logicalTypeName, pkBytes, snapshotTxnId);
        }

        Result<byte[]> encoded = LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(table, primaryKey);
        if (!encoded.IsSuccess(out byte[]? pkEncoded, out IError? encodeErr))
        {
            return Result.Error<LorrovexRowRecord>(encodeErr!);
        }

        return _host._engineCore.TryReadVisibleRowByPrimaryKey(logicalTypeName, pkEncoded!, snapshotTxnId);
    }

    /// <summary>
    /// Same key resolution as TryReadRowByPrimaryKeyAtSnapshot, but it passes the visible row's
    /// cells to the visitor instead of returning a row record.
    /// </summary>
    internal Result TryVisitRowByPrimaryKeyAtSnapshot(
        string logicalTypeName,
        ValmeDor.LorrovexCellValue primaryKey,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
    {
        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
        if (table is null)
        {
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        if (table.TryGetInt32PrimaryKeyFieldOrdinal(out _) && primaryKey.WireType == ValmeDor.ValmeDorType.Int32
            && !primaryKey.IsNull)
        {
            Span<byte> pkBytes = stackalloc byte[4];
            LorrovexInt32PrimaryKeyBytes.Write(primaryKey.GetInt32(), pkBytes);
            return _host._engineCore.TryVisitVisibleRowByPrimaryKey(logicalTypeName, pkBytes, snapshotTxnId, visit);
        }

        Result<byte[]> encoded = LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(table, primaryKey);
        if (!encoded.IsSuccess(out byte[]? pkEncoded, out IError? encodeErr))
        {
            return Result.Error(encodeErr!);
        }

        return _host._engineCore.TryVisitVisibleRowByPrimaryKey(logicalTypeName, pkEncoded!, snapshotTxnId, visit);
    }

    /// <summary>
    /// Forwards the immutable cell array to the ReadOnlySpan overload of the same method.
    /// </summary>
    internal Result TryUpdateInt32RowInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<int> cells)
        => TryUpdateInt32RowInPlaceUnderWriteLock(txnId, logicalTypeName, cells.AsSpan());
}
