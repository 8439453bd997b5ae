/*
 * Handles the write side of the live database host: it opens write transactions and volatile
 * ingest sessions, upserts single rows, commits a deferred-persistence Int32 insert, runs
 * incremental vacuum and replaces a telemetry session through one WAL batch frame. Most methods
 * work through the shared host object: they read its options and lock manager and set its
 * active-transaction fields (_activeWriteTxnId, _activeWriteTxnDepth,
 * _activeWriteTxnHoldsWriteLock) and its WAL staging state. Methods named UnderWriteLock expect
 * the caller to hold the write lock already. The public Try methods take the lock themselves,
 * using the configured timeout. Failures come back as Result errors with MDB_ codes, and lock
 * timeouts also publish an engine notice.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using TalreVio.Internal;
using TalreVio.Ram;
using TalreVio.Wal;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Host;

/// <summary>
/// Row-write helpers for <see cref="LorrovexLiveDatabase"/>: write transaction and ingest session setup,
/// upserts, deferred-persistence inserts, telemetry session replace with WAL payload assembly,
/// snapshot scheduling, auto-vacuum, and clean-page eviction.
/// </summary>
internal sealed partial class LorrovexWriteMutationService
{
    /// <summary>
    /// Upserts by trying an in-place update first and inserting only when that update reports
    /// MDB_UPDATE_NOT_FOUND. The outcome is built with false after an update and true after an
    /// insert, and both paths run under the caller's txnId.
    /// </summary>
    internal Result<LorrovexUpsertOutcome> TryUpsertRowByPrimaryKeyUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells)
    {
        // The lock is only checked here, not taken, because the caller owns both the write lock
        // and the transaction.
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<LorrovexUpsertOutcome>(
                new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        var upd = TryUpdateRowInPlaceUnderWriteLock(txnId, logicalTypeName, cells);
        if (upd.IsSuccess())
        {
            return Result.Success(new LorrovexUpsertOutcome(false));
        }

        // Any other error code ends the upsert without trying the insert. A failure with no error
        // object also ends it, and then ue is null, so the MDB_UPSERT fallback error is returned
        // instead.
        if (!upd.IsError(out var ue) || ue.Code != "MDB_UPDATE_NOT_FOUND")
        {
            return Result.Error<LorrovexUpsertOutcome>(
                ue ?? new SimpleError("Upsert update path failed.", "MDB_UPSERT"));
        }

        var ins = TryInsertRowUnderWriteLock(txnId, logicalTypeName, cells);
        if (ins.IsError(out var ie))
        {
            return Result.Error<LorrovexUpsertOutcome>(ie);
        }

        return Result.Success(new LorrovexUpsertOutcome(true));
    }

    /// <summary>
    /// Reuses one buffer and replaces it only when it is missing or too short, so it never shrinks.
    /// For example, after a 4096-byte request, a later 100-byte request returns the first 100 bytes
    /// of the same array. The contents are not cleared, and the next call aliases the same memory,
    /// so a caller must be done with the span before asking again.
    /// </summary>
    internal Span<byte> EnsureWalValColumnBatchPayloadScratch(int byteLength)
    {
        if (_walValColumnBatchPayloadScratch is null || _walValColumnBatchPayloadScratch.Length < byteLength)
        {
            _walValColumnBatchPayloadScratch = new byte[byteLength];
        }

        return _walValColumnBatchPayloadScratch.AsSpan(0, byteLength);
    }

    /// <summary>
    /// Runs one bounded vacuum pass when deferred tombstone overlays or live materialized rows
    /// reach the configured threshold. A threshold of zero or less turns the feature off. The
    /// method returns quietly, without an error, when the write lock is not held.
    /// </summary>
    internal void TryAutoVacuumUnderWriteLockIfNeeded()
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return;
        }

        var threshold = _host._options.AutoIncrementalVacuumWhenTombstonesExceed;
        if (threshold <= 0)
        {
            return;
        }

        var deferred = _host._engineCore.DeferredTombstoneOverlayCount;
        var live = _host._engineCore.LiveMaterializedRowCount;
        // Either count alone triggers a pass. For example, with a threshold of 1000, 200 deferred
        // overlays and 1500 live rows still vacuum, because the live count reached 1000.
        if (deferred < threshold && live < threshold)
        {
            return;
        }

        // The oldest active snapshot is passed to the engine as the vacuum horizon. The per-pass
        // cap is clamped to at least 1, so an option of 0 or less still allows one row.
        var minSnapshot = _host._registry.TryGetMinimumActiveSnapshot();
        var cap = Math.Max(1, _host._options.AutoIncrementalVacuumMaxRowsPerPass);
        var removed = _host._engineCore.TryVacuumRows(minSnapshot, cap);
        // The notice carries the removed count as invariant-culture text. It is skipped when
        // nothing was removed or when the host has been disposed.
        if (removed > 0 && !_host._disposed)
        {
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_VACUUM_CHUNK",
                removed.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Eviction runs only under the TieredDiskFallback read retention policy. When RamPersistence
    /// is null the profile is null, the comparison fails, and the method does nothing.
    /// </summary>
    internal void TryEvictCleanDecodedWorkingSetUnderTieredDiskFallback()
    {
        var profile = _host._options.RamPersistence?.ReadRetentionPolicy;
        if (profile != LorrovexRamReadRetentionPolicy.TieredDiskFallback)
        {
            return;
        }

        _host._engineCore.EvictCleanDecodedWorkingSet();
    }

    /// <summary>
    /// Overload that passes default options.
    /// </summary>
    public Result<LorrovexWriteTransaction> TryBeginWriteTransaction() =>
        TryBeginWriteTransaction(default);

    /// <summary>
    /// Opens a write transaction in this order: quiesce check, deferred-WAL configuration check,
    /// commit barrier slot (CommitBarrier mode only), write lock, quiesce re-check, txn id
    /// allocation, then either deferred frame staging or an immediate BeginTxn WAL frame. On
    /// success the write lock stays held after return, and _activeWriteTxnHoldsWriteLock records
    /// that.
    /// </summary>
    public Result<LorrovexWriteTransaction> TryBeginWriteTransaction(LorrovexWriteTransactionOptions options)
    {
        System.ObjectDisposedException.ThrowIf(_host._disposed, _host);
        if (_host.IsBackupQuiesced)
        {
            return Result.Error<LorrovexWriteTransaction>(new SimpleError(
                "Writes blocked while database is quiesced for backup.",
                "MDB_BACKUP_QUIESCED"));
        }

        // CommitBarrier durability always defers data-plane WAL, even when the caller did not ask
        // for deferral.
        var deferDataPlaneWal = options.DeferDataPlaneWalUntilCommit
                                || _host._options.WalDurability == LorrovexWalDurabilityMode.CommitBarrier;
        // Outside CommitBarrier, an explicit deferral request needs RAM persistence plus a WAL
        // pipeline that supports deferred frames. Otherwise it fails here, before any slot or lock
        // has been taken.
        if (options.DeferDataPlaneWalUntilCommit
            && _host._options.WalDurability != LorrovexWalDurabilityMode.CommitBarrier
            && (_host._options.RamPersistence is null
                || _host._ramWalPipeline is not { SupportsDeferredWalFrames: true }))
        {
            return Result.Error<LorrovexWriteTransaction>(
                new SimpleError(
                    "DeferDataPlaneWalUntilCommit requires RAM persistence and Throughput WAL (deferred frames), or CommitBarrier durability.",
                    "MDB_DEFER_WAL_CONFIG"));
        }

        // The barrier slot is taken before the write lock, so a failed lock wait below has a slot
        // to give back.
        if (_host._options.WalDurability == LorrovexWalDurabilityMode.CommitBarrier)
        {
            if (!_host._locks.TryWaitCommitBarrier(_host._lockTimeouts.WriteLockMilliseconds))
            {
                _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                    "MDB_WRITE_LOCK_TIMEOUT",
                    "Timed out waiting for CommitBarrier writer slot (begin transaction)."));
                return Result.Error<LorrovexWriteTransaction>(new SimpleError(
                    "Timed out waiting for write lock.",
                    "MDB_WRITE_LOCK_TIMEOUT"));
            }

            _host._locks.MarkCommitBarrierHeld();
        }

        // On a lock timeout, any barrier slot taken above is released before the error is
        // returned.
        if (!_host._locks.TryEnterWriteLock(_host._lockTimeouts.WriteLockMilliseconds))
        {
            _host.ReleaseCommitBarrierWriterSlot();
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_WRITE_LOCK_TIMEOUT",
                "Timed out waiting for write lock (begin transaction)."));
            return Result.Error<LorrovexWriteTransaction>(new SimpleError(
                "Timed out waiting for write lock.",
                "MDB_WRITE_LOCK_TIMEOUT"));
        }

        _host.NoteWriteLockEnter("begin");
        try
        {
            // Quiesce is checked again because the first check ran before the lock wait. The
            // unwind exits the lock first and then releases the barrier slot.
            if (_host.IsBackupQuiesced)
            {
                _host.NoteWriteLockExit();
                _host._locks.ExitWriteLock();
                _host.ReleaseCommitBarrierWriterSlot();
                return Result.Error<LorrovexWriteTransaction>(new SimpleError(
                    "Writes blocked while database is quiesced for backup.",
                    "MDB_BACKUP_QUIESCED"));
            }

            // The barrier owner is recorded only when the slot is held, which ties it to this txn
            // id for the release-by-txn calls on the failure paths.
            var txnId = _host._engineCore.AllocateTxnId();
            if (_host._locks.CommitBarrierHeld)
                _host._locks.SetCommitBarrierOwner(txnId);
            _host._activeWriteTxnId = txnId;
            if (deferDataPlaneWal)
            {
                _host._walStaging.ActiveWriteTxnDefersDataPlaneWal = true;
                // Deferred frames are collected in a list that starts empty when durability is
                // CommitBarrier or the default persistence mode is DiskAcknowledged or DiskQueued.
                // In every other deferred case the list is null.
                var chainEagerForDurability = _host._options.WalDurability == LorrovexWalDurabilityMode.CommitBarrier
                    || options.DefaultCommitPersistenceMode == LorrovexCommitPersistenceMode.DiskAcknowledged
                    || options.DefaultCommitPersistenceMode == LorrovexCommitPersistenceMode.DiskQueued;
                _host._walStaging.DeferredDataPlaneFrames = chainEagerForDurability ? [] : null;
                _host.BeginWriteTxnRamVolatileBudgetCache();
            }
            else
            {
                _host._walStaging.ActiveWriteTxnDefersDataPlaneWal = false;
                _host._walStaging.DeferredDataPlaneFrames = null;
                _host.BeginWriteTxnRamVolatileBudgetCache();
                // Without deferral, the BeginTxn frame is written right away. If that append
                // fails, the lock, the barrier slot and the active txn id are all rolled back
                // before the WAL error is returned.
                var begin = LorrovexWalFrameMarshaller.BuildBeginTxnPayload(txnId);
                var beginAppended = _host.AppendWalFrame(
                    LorrovexWalPayloadKind.BeginTxn,
                    begin);
                if (beginAppended.IsError(out var walErr))
                {
                    _host.NoteWriteLockExit();
                    _host._locks.ExitWriteLock();
                    _host.ReleaseCommitBarrierWriterSlotForTxn(txnId);
                    _host._activeWriteTxnId = 0ul;
                    return Result.Error<LorrovexWriteTransaction>(walErr);
                }
            }

            // The engine transaction begins only after the BeginTxn frame succeeded or deferral
            // was chosen. The depth counter is raised atomically.
            _host._engineCore.BeginWriteTxn(txnId);
            Interlocked.Increment(ref _host._activeWriteTxnDepth);
            _host._activeWriteTxnHoldsWriteLock = true;
            _host.SchedulePublishPersistenceSnapshot();
            return Result.Success(new LorrovexWriteTransaction(_host, txnId, options));
        }
        catch
        {
            // On an unexpected exception the write lock is exited. The barrier slot is released by
            // txn id when one was already allocated, or plainly otherwise, and then the exception
            // is rethrown.
            _host.ExitWriteLockAfterBeginTxnFailure();
            if (_host._activeWriteTxnId != 0)
            {
                _host.ReleaseCommitBarrierWriterSlotForTxn(_host._activeWriteTxnId);
                _host._activeWriteTxnId = 0ul;
            }
            else
            {
                _host.ReleaseCommitBarrierWriterSlot();
            }

            throw;
        }
    }

    /// <summary>
    /// Opens a volatile ingest session for one logical type. It needs RAM persistence, a pipeline
    /// that supports deferred frames and a known type, and all three are checked before the lock
    /// wait. Unlike TryBeginWriteTransaction, it takes no commit barrier slot and writes no
    /// BeginTxn frame. The write lock stays held on success.
    /// </summary>
    public Result<LorrovexVolatileIngestSession> TryBeginVolatileIngestSession(string logicalTypeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        System.ObjectDisposedException.ThrowIf(_host._disposed, _host);
        if (_host.IsBackupQuiesced)
        {
            return Result.Error<LorrovexVolatileIngestSession>(new SimpleError(
                "Writes blocked while database is quiesced for backup.",
                "MDB_BACKUP_QUIESCED"));
        }

        if (_host._options.RamPersistence is null
            || _host._ramWalPipeline is not { SupportsDeferredWalFrames: true })
        {
            return Result.Error<LorrovexVolatileIngestSession>(new SimpleError(
                "Volatile ingest requires Direct + RAM with WAL throughput (deferred RAM WAL frames).",
                "MDB_VOLATILE_INGEST_UNAVAILABLE"));
        }

        if (_host.FindTypeDescriptor(logicalTypeName) is null)
        {
            return Result.Error<LorrovexVolatileIngestSession>(new SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        if (!_host._locks.TryEnterWriteLock(_host._lockTimeouts.WriteLockMilliseconds))
        {
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_WRITE_LOCK_TIMEOUT",
                "Timed out waiting for write lock (volatile ingest session)."));
            return Result.Error<LorrovexVolatileIngestSession>(new SimpleError(
                "Timed out waiting for write lock.",
                "MDB_WRITE_LOCK_TIMEOUT"));
        }

        _host.NoteWriteLockEnter("volatile-ingest");
        // Re-checks quiesce after the wait and releases the lock before returning the error.
        if (_host.IsBackupQuiesced)
        {
            _host.NoteWriteLockExit();
            _host._locks.ExitWriteLock();
            return Result.Error<LorrovexVolatileIngestSession>(new SimpleError(
                "Writes blocked while database is quiesced for backup.",
                "MDB_BACKUP_QUIESCED"));
        }

        // Sets up the same active-transaction state as a write transaction: volatile budget cache,
        // engine transaction, depth counter, active id and the lock-held flag.
        var txnId = _host._engineCore.AllocateTxnId();
        _host.BeginWriteTxnRamVolatileBudgetCache();
        _host._engineCore.BeginWriteTxn(txnId);
        Interlocked.Increment(ref _host._activeWriteTxnDepth);
        _host._activeWriteTxnId = txnId;
        _host._activeWriteTxnHoldsWriteLock = true;
        _host.SchedulePublishPersistenceSnapshot();
        return Result.Success(new LorrovexVolatileIngestSession(_host, txnId, logicalTypeName));
    }

    /// <summary>
    /// Inserts one all-Int32 row under its own transaction and commits it in memory at once. The
    /// InsertInt32Row WAL frame is queued for a later flush. The receipt pairs a fresh Guid token
    /// with the txn id.
    /// </summary>
    public Result<LorrovexDeferredInsertReceipt> TryInsertInt32RowWithDeferredPersistence(
        string logicalTypeName,
        ImmutableArray<int> cells)
    {
        System.ObjectDisposedException.ThrowIf(_host._disposed, _host);
        if (_host.IsBackupQuiesced)
        {
            return Result.Error<LorrovexDeferredInsertReceipt>(new SimpleError(
                "Writes blocked while database is quiesced for backup.",
                "MDB_BACKUP_QUIESCED"));
        }

        if (_host._ramWalPipeline is not { SupportsDeferredWalFrames: true })
        {
            return Result.Error<LorrovexDeferredInsertReceipt>(new SimpleError(
                "Deferred-persistence Int32 insert requires a RAM plan and WAL throughput (deferred frames).",
                "MDB_DEFER_PERSIST_CONFIG"));
        }

        if (!_host._locks.TryEnterWriteLock(_host._lockTimeouts.WriteLockMilliseconds))
        {
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_WRITE_LOCK_TIMEOUT",
                "Timed out waiting for write lock (deferred Int32 insert)."));
            return Result.Error<LorrovexDeferredInsertReceipt>(new SimpleError(
                "Timed out waiting for write lock.",
                "MDB_WRITE_LOCK_TIMEOUT"));
        }

        _host.NoteWriteLockEnter("deferred-int32-insert");
        LorrovexDeferredInsertReceipt? committedReceipt = null;
        // Every return inside this try, including the error returns, runs the finally block, which
        // releases the write lock. When committedReceipt is null, no commit notification is sent.
        try
        {
            if (_host.IsBackupQuiesced)
            {
                return Result.Error<LorrovexDeferredInsertReceipt>(new SimpleError(
                    "Writes blocked while database is quiesced for backup.",
                    "MDB_BACKUP_QUIESCED"));
            }

            // The earlier deferred backlog is processed first, while the lock is held. A failure
            // there aborts before any txn id is allocated.
            var drain = _host.ProcessDeferredMemoryFirstWalBacklog();
            if (drain.IsError(out var derr))
            {
                return Result.Error<LorrovexDeferredInsertReceipt>(derr);
            }

            var td = _host.FindTypeDescriptor(logicalTypeName);
            if (td is null)
            {
                return Result.Error<LorrovexDeferredInsertReceipt>(new SimpleError(
                    "Unknown logical type.",
                    "MDB_UNKNOWN_TYPE"));
            }

            // The row must match the type's field count; for example, 2 cells for a 3-field type
            // returns MDB_ROW_SHAPE.
            if (cells.Length != td.Fields.Length)
            {
                return Result.Error<LorrovexDeferredInsertReceipt>(new SimpleError(
                    "Cell count mismatch.",
                    "MDB_ROW_SHAPE"));
            }

            if (!td.IsAllInt32WireColumns())
            {
                return Result.Error<LorrovexDeferredInsertReceipt>(new SimpleError(
                    "TryInsertInt32Row requires Int32 columns only.",
                    "MDB_WIRE_UNSUPPORTED"));
            }

            var typeUtf8 = _host._walLogicalTypeNameUtf8[td.LogicalTypeName];
            var deferredLogicalWriteToken = Guid.NewGuid();
            var txnId = _host._engineCore.AllocateTxnId();

            _host._engineCore.BeginWriteTxn(txnId);
            // The WAL payload is built from the raw ints, while the engine stages immutable cells
            // converted from the same span.
            var insertPayload = LorrovexWalFrameMarshaller.BuildInsertInt32RowPayload(txnId, typeUtf8, cells.AsSpan());
            var immutableCells = LorrovexInt32RowCellMaterializer.ToImmutableCells(cells.AsSpan());
            var staged = _host._engineCore.StageInsert(txnId, logicalTypeName, immutableCells);
            if (staged.IsError(out var stageErr))
            {
                return Result.Error<LorrovexDeferredInsertReceipt>(stageErr);
            }

            // The commit snapshot horizon is set to the oldest active snapshot immediately before
            // the commit.
            _host._engineCore.SetCommitSnapshotHorizon(_host._registry.TryGetMinimumActiveSnapshot());
            var committed = _host.CommitWriteTxnPublishingSnapshot(txnId);
            if (committed.IsError(out var commitErr))
            {
                return Result.Error<LorrovexDeferredInsertReceipt>(commitErr);
            }

            // The queue entry holds a single frame, and it is enqueued only after the in-memory
            // commit succeeded, so the WAL record follows memory.
            List<(LorrovexWalPayloadKind Kind, byte[] Payload)> frames =
            [
                (LorrovexWalPayloadKind.InsertInt32Row, insertPayload),
            ];

            _host._volatileIngest.DeferredMemoryFirstWal.Enqueue(
                new LorrovexDeferredMemoryFirstWalTransaction(deferredLogicalWriteToken, txnId, frames));

            var receipt = new LorrovexDeferredInsertReceipt(deferredLogicalWriteToken, txnId);
            committedReceipt = receipt;
            _host.SchedulePublishPersistenceSnapshot();
            return Result.Success(receipt);
        }
        finally
        {
            // The lock is released on every path. The post-commit notification and the thread-pool
            // flush are scheduled only after release, and only when a receipt was produced.
            _host.NoteWriteLockExit();
            _host._locks.ExitWriteLock();
            if (committedReceipt is not null)
            {
                _host.NotifyAfterSuccessfulCommit(committedReceipt.Value.TxnId);
                _host.ScheduleTryFlushDeferredMemoryFirstFromThreadPool();
            }
        }
    }

    /// <summary>
    /// Runs an explicit vacuum. MaxRowsPerCall is passed through unclamped, unlike the automatic
    /// pass, and the notice is published only after the lock is released.
    /// </summary>
    public Result<LorrovexVacuumReport> TryRunIncrementalVacuum(LorrovexIncrementalVacuumOptions options)
    {
        System.ObjectDisposedException.ThrowIf(_host._disposed, _host);
        ArgumentNullException.ThrowIfNull(options);
        if (!_host._locks.TryEnterWriteLock(_host._lockTimeouts.WriteLockMilliseconds))
        {
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_WRITE_LOCK_TIMEOUT",
                "Timed out waiting for write lock (vacuum)."));
            return Result.Error<LorrovexVacuumReport>(new SimpleError(
                "Timed out waiting for write lock (vacuum).",
                "MDB_WRITE_LOCK_TIMEOUT"));
        }

        _host.NoteWriteLockEnter("vacuum");
        // Declared outside the try so the finally block can read the count.
        var removed = 0;
        try
        {
            var minSnapshot = _host._registry.TryGetMinimumActiveSnapshot();
            removed = _host._engineCore.TryVacuumRows(minSnapshot, options.MaxRowsPerCall);
            return Result.Success(new LorrovexVacuumReport(removed));
        }
        finally
        {
            _host.NoteWriteLockExit();
            _host._locks.ExitWriteLock();
            if (!_host._disposed && removed > 0)
            {
                _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                    "MDB_VACUUM_CHUNK",
                    removed.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
        }
    }

    /// <summary>
    /// Replaces a telemetry session's rows. It validates the arguments, prepares the payload cache
    /// for this session and row count, and tries the in-place replacement first. It falls back to
    /// purge-and-insert when the in-place path returns any error.
    /// </summary>
    internal Result<(int DeletedRows, int InsertedRows)> TryReplaceTelemetrySessionUnderWriteLock(
        ulong txnId,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        LorrovexBulkInsertOptions insertOptions = default)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<(int, int)>(
                new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        // A row count of zero or less is rejected before any lookup.
        if (rowsPerSession <= 0)
        {
            return Result.Error<(int, int)>(
                new SimpleError("Session replace requires at least one row.", "MDB_ARG"));
        }

        var table = _host.FindTypeDescriptor(TelemetryLogicalTypeName);
        if (table is null)
        {
            return Result.Error<(int, int)>(
                new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        // Once the cache result succeeds, _telemetrySessionReplaceCache is read with a
        // null-forgiving operator by both replacement paths.
        var cacheResult = EnsureTelemetrySessionReplaceCache(table, targetSessionId, rowsPerSession);
        if (cacheResult.IsError(out var cacheError))
        {
            return Result.Error<(int, int)>(cacheError);
        }

        var inPlaceResult = TryReplaceTelemetrySessionInPlaceUnderWriteLock(
            txnId,
            table,
            targetSessionId,
            firstReplacementId,
            rowsPerSession,
            _telemetrySessionReplaceCache!);
        // Any in-place failure, including a failed WAL append, routes to purge-and-insert with the
        // same arguments.
        if (inPlaceResult.IsSuccess(out var replacedCounts, out _))
        {
            return Result.Success(replacedCounts);
        }

        return TryReplaceTelemetrySessionPurgeInsertUnderWriteLock(
            txnId,
            table,
            targetSessionId,
            firstReplacementId,
            rowsPerSession,
            insertOptions,
            _telemetrySessionReplaceCache!);
    }

    /// <summary>
    /// Replaces the session in place. The engine first confirms the session's primary keys match
    /// and supplies the starting slot. The cached payloads are then staged from that slot, and one
    /// UpdateTelemetryPayloadBatch WAL frame records the whole batch.
    /// </summary>
    internal Result<(int DeletedRows, int InsertedRows)> TryReplaceTelemetrySessionInPlaceUnderWriteLock(
        ulong txnId,
        LorrovexTypeDescriptor table,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        TelemetrySessionReplaceCache cache)
    {
        if (!_host._engineCore.TryMatchTelemetrySessionInPlacePrimaryKeys(
                TelemetryLogicalTypeName,
                table,
                targetSessionId,
                firstReplacementId,
                rowsPerSession,
                out var slotStart))
        {
            return Result.Error<(int, int)>(
                new SimpleError("Session in-place replace preconditions failed.", "MDB_SESSION_REPLACE"));
        }

        var stageResult = _host._engineCore.TryStageTelemetryPayloadBatchForTxn(
            txnId,
            TelemetryLogicalTypeName,
            table,
            slotStart,
            cache.Payloads);
        // The staged count must equal rowsPerSession exactly. For example, 60 staged out of 64
        // fails, and because success with a short count carries no error object, the generic
        // MDB_SESSION_REPLACE error is used.
        if (!stageResult.IsSuccess(out var staged, out var stageError) || staged != rowsPerSession)
        {
            return Result.Error<(int, int)>(stageError
                ?? new SimpleError("Telemetry payload batch staging failed.", "MDB_SESSION_REPLACE"));
        }

        var typeUtf8 = _host._walLogicalTypeNameUtf8[TelemetryLogicalTypeName];
        // The byte length is computed before writing so the reused scratch buffer can be sized to
        // fit the payload.
        var payloadLength = LorrovexWalUpdateTelemetryPayloadBatchPayloadCodec.GetPayloadByteLength(
            typeUtf8.Length,
            cache.Payloads);
        var payloadScratch = EnsureWalTelemetryPayloadBatchScratch(payloadLength);
        LorrovexWalUpdateTelemetryPayloadBatchPayloadCodec.WritePayload(
            payloadScratch,
            txnId,
            typeUtf8,
            slotStart,
            cache.Payloads);
        var appended = _host.AppendWalFrame(
            LorrovexWalPayloadKind.UpdateTelemetryPayloadBatch,
            payloadScratch);
        if (appended.IsError(out var walError))
        {
            return Result.Error<(int, int)>(walError);
        }

        // Each row is replaced in place, so the deleted and inserted counts are equal: (n, n).
        return Result.Success((rowsPerSession, rowsPerSession));
    }
}
