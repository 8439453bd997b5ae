/*
 * Commits write transactions under the host's write lock and sends their WAL frames to disk in one
 * of several ways. The two volatile ingest overloads check the RAM budget, hand the whole
 * transaction to the RAM WAL pipeline, and commit in memory. They then record begin, data and
 * commit sizes in the volatile RAM log and map the new volatile sequence to its commit barrier.
 * The general commit path either appends a commit frame directly, or sends deferred data-plane
 * transactions to a CommitBarrier path or a queued path. The CommitBarrier path releases the lock
 * around a synchronous append and flush, and the queued path can wait for disk acknowledgement.
 * Every public entry returns an error unless the write lock is already held.
 */
using System.Diagnostics;
using TalreVio;
using TalreVio.Index;
using TalreVio.Internal;
using TalreVio.Ram;
using TalreVio.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Host;

internal sealed partial class LorrovexWriteMutationService
{
    /// <summary>
    /// Owning database whose locks, engine core, WAL appender, RAM pipeline, registry and
    /// volatile-ingest state all of these methods read and change.
    /// </summary>
    private readonly LorrovexLiveDatabase _host;

    internal byte[] _walInt32InsertBatchPayloadScratch;

    internal byte[] _walValColumnBatchPayloadScratch;

    internal const string TelemetryLogicalTypeName = "Telemetry";

    /// <summary>
    /// Queue accounting for one begin or commit control frame: the 24-byte frame header plus the 8-byte txn id
    /// payload, counted the same way as data frames in <see cref="LorrovexLiveDatabase.CreateVolatilePipelineQueuedFrame"/>.
    /// </summary>
    internal const int ControlFrameAccountedBytes = 24 + sizeof(ulong);

    internal TelemetrySessionReplaceCache _telemetrySessionReplaceCache;

    internal byte[] _walInsertRowBatchPayloadScratch;

    internal byte[] _walTelemetryPayloadBatchScratch;

    /// <summary>
    /// Million-scale QDT ingest: one RAM commit batch, one in-memory commit, WAL frames queued in order, no per-row
    /// durable wait. Caller must hold the write lock. On failure after txn begin, the transaction is aborted.
    /// </summary>
    internal Result<LorrovexVolatileCommitResult> TryCommitVolatileIngestUnderWriteLock(
        ulong txnId,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> queuedInserts)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<LorrovexVolatileCommitResult>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        if (queuedInserts.Count == 0)
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error<LorrovexVolatileCommitResult>(new SimpleError(
                "Volatile ingest commit requires at least one staged row.",
                "MDB_VOLATILE_EMPTY"));
        }

        // Counts the begin frame, one frame per insert and the commit frame after the next free
        // WAL sequence. With next 100 and three inserts the barrier is 104, the commit frame's
        // sequence if the five frames take 100 through 104 in order.
        var commitBarrier = _host._walAppender.PeekNextWalFrameSequenceExclusive()
            + (ulong)queuedInserts.Count
            + 1UL;

        // Every frame's budget is checked before any frame is built or enqueued, so a budget
        // failure aborts the transaction with nothing queued. The begin and commit checks use 8
        // bytes, the size of a txn id payload.
        var budgetBegin = _host.TryAssertRamVolatileBudgetBeforeWalFrame(8);
        if (budgetBegin.IsError(out var budgetBeginError))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error<LorrovexVolatileCommitResult>(budgetBeginError);
        }

        for (var i = 0; i < queuedInserts.Count; i++)
        {
            var item = queuedInserts[i].Item2;
            var budgetInsert = _host.TryAssertRamVolatileBudgetBeforeWalFrame(item.Length);
            if (budgetInsert.IsError(out var budgetInsertError))
            {
                _host._engineCore.AbortWriteTxn(txnId);
                return Result.Error<LorrovexVolatileCommitResult>(budgetInsertError);
            }
        }

        var budgetCommit = _host.TryAssertRamVolatileBudgetBeforeWalFrame(8);
        if (budgetCommit.IsError(out var budgetCommitError))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error<LorrovexVolatileCommitResult>(budgetCommitError);
        }

        // Data frames get a zero barrier and no fence; only the batch as a whole carries the
        // commit barrier.
        var dataFrames = new LorrovexWalAsyncQueuedFrame[queuedInserts.Count];
        for (var i = 0; i < queuedInserts.Count; i++)
        {
            var (kind, payload) = queuedInserts[i];
            dataFrames[i] = LorrovexLiveDatabase.CreateVolatilePipelineQueuedFrame(
                kind,
                payload,
                _host.WalShouldFlush(kind),
                0UL,
                false);
        }

        var controlFrameBytes = ControlFrameAccountedBytes;
        // Each control frame counts 32 bytes, so begin plus commit start the total at 64. With
        // three data frames of 100 accounted bytes the total is 364. The checked arithmetic throws
        // rather than wrapping on a huge batch.
        var total = checked(controlFrameBytes * 2);
        for (var i = 0; i < dataFrames.Length; i++)
        {
            total = checked(total + dataFrames[i].AccountedBytes);
        }

        var batch = new LorrovexVolatileTxnPipelineBatch
        {
            TxnId = txnId,
            DataFrames = dataFrames,
            BeginFlush = _host.WalShouldFlush(LorrovexWalPayloadKind.BeginTxn),
            CommitFlush = _host.WalShouldFlush(LorrovexWalPayloadKind.CommitTxn),
            CommitBarrier = commitBarrier,
            BeginAccountedBytes = controlFrameBytes,
            CommitAccountedBytes = controlFrameBytes,
            TotalAccountedBytes = total,
        };

        // The transaction is queued to the pipeline before it is committed in memory. A rejected
        // enqueue can therefore still abort it without any reader having seen its rows.
        var enq = _host._ramWalPipeline.TryEnqueueVolatileTxn(batch);
        if (enq.IsError(out var enqErr))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error<LorrovexVolatileCommitResult>(enqErr);
        }

        // The commit horizon is set from the oldest snapshot still open in the registry, right
        // before the snapshot is published. Once the enqueue has succeeded, a failure here is
        // returned as is, without calling AbortWriteTxn.
        _host._engineCore.SetCommitSnapshotHorizon(_host._registry.TryGetMinimumActiveSnapshot());
        var fin = _host.CommitWriteTxnPublishingSnapshot(txnId);
        if (fin.IsError(out var finErr))
        {
            return Result.Error<LorrovexVolatileCommitResult>(finErr);
        }

        // Post-increment hands this commit the current sequence value and moves the counter on for
        // the next one.
        var volSeq = _host._volatileIngest.NextSequence++;
        // The RAM log mirrors the WAL frame layout by size only: 8 bytes for begin, each payload
        // length, then 8 for commit. Acknowledging through the commit entry marks the whole
        // transaction as taken.
        _host._volatileIngest.RamLog.Append(LorrovexWalPayloadKind.BeginTxn, 8);
        for (var i = 0; i < queuedInserts.Count; i++)
        {
            _host._volatileIngest.RamLog.Append(queuedInserts[i].Kind, queuedInserts[i].Payload.Length);
        }

        var commitLogSeq = _host._volatileIngest.RamLog.Append(LorrovexWalPayloadKind.CommitTxn, 8);
        _host._volatileIngest.RamLog.AcknowledgeThrough(commitLogSeq);

        // Readers can later look up the WAL commit barrier for this volatile sequence.
        _host._volatileIngest.WalBarrierByVolatileSequence[volSeq] = commitBarrier;
        // Volatile writes publish the new high-water marks so that threads reading them without
        // the lock see the updated sequence.
        Volatile.Write(ref _host._volatileIngest.CommitSequenceHighWater, volSeq);
        Volatile.Write(ref _host._volatileIngest.WalBatchEnqueueThroughSequence, volSeq);
        return Result.Success(new LorrovexVolatileCommitResult(volSeq, commitBarrier, txnId));
    }

    /// <summary>
    /// Columnar QDT volatile batch: begin + CQ frames per column + commit + CommitBarrier — not proportional to row count on WAL.
    /// </summary>
    internal Result<LorrovexVolatileCommitResult> TryCommitVolatileIngestUnderWriteLock(
        ulong txnId,
        List<LorrovexVolatileStagedFrame> staged,
        string logicalTypeName)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<LorrovexVolatileCommitResult>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        if (staged.Count == 0)
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error<LorrovexVolatileCommitResult>(new SimpleError(
                "Volatile ingest commit requires at least one staged row.",
                "MDB_VOLATILE_EMPTY"));
        }

        // Same barrier arithmetic as the row overload, but one frame per staged column frame
        // instead of per row. Three staged frames after next 100 give a barrier of 104.
        var commitBarrier = _host._walAppender.PeekNextWalFrameSequenceExclusive()
            + (ulong)staged.Count
            + 1UL;

        var budgetBegin = _host.TryAssertRamVolatileBudgetBeforeWalFrame(8);
        if (budgetBegin.IsError(out var budgetBeginError))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error<LorrovexVolatileCommitResult>(budgetBeginError);
        }

        for (var i = 0; i < staged.Count; i++)
        {
            // Column frames report their own PayloadBytes, so the budget is checked against that
            // size rather than against a byte array.
            var budgetCol = _host.TryAssertRamVolatileBudgetBeforeWalFrame(staged[i].PayloadBytes);
            if (budgetCol.IsError(out var budgetColError))
            {
                _host._engineCore.AbortWriteTxn(txnId);
                return Result.Error<LorrovexVolatileCommitResult>(budgetColError);
            }
        }

        var budgetCommit = _host.TryAssertRamVolatileBudgetBeforeWalFrame(8);
        if (budgetCommit.IsError(out var budgetCommitError))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error<LorrovexVolatileCommitResult>(budgetCommitError);
        }

        // Copies the staged list, so later changes to the caller's list do not alter the queued
        // batch.
        var frames = staged.ToArray();
        var controlFrameBytes = ControlFrameAccountedBytes;
        var total = checked(controlFrameBytes * 2);
        for (var i = 0; i < frames.Length; i++)
        {
            total = checked(total + frames[i].AccountedBytes);
        }

        // Reuses the cached UTF-8 bytes of the logical type name when present. Otherwise it
        // encodes the name afresh on each call and does not add it to the cache.
        var logicalUtf8 = _host._walLogicalTypeNameUtf8.TryGetValue(logicalTypeName, out var cachedLogicalUtf8)
            ? cachedLogicalUtf8
            : System.Text.Encoding.UTF8.GetBytes(logicalTypeName);
        var batch = new LorrovexVolatileTxnPipelineBatch
        {
            TxnId = txnId,
            StagedFrames = frames,
            LogicalTypeNameUtf8 = logicalUtf8,
            BeginFlush = _host.WalShouldFlush(LorrovexWalPayloadKind.BeginTxn),
            CommitFlush = _host.WalShouldFlush(LorrovexWalPayloadKind.CommitTxn),
            CommitBarrier = commitBarrier,
            BeginAccountedBytes = controlFrameBytes,
            CommitAccountedBytes = controlFrameBytes,
            TotalAccountedBytes = total,
        };

        var enq = _host._ramWalPipeline.TryEnqueueVolatileTxn(batch);
        if (enq.IsError(out var enqErr))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error<LorrovexVolatileCommitResult>(enqErr);
        }

        _host._engineCore.SetCommitSnapshotHorizon(_host._registry.TryGetMinimumActiveSnapshot());
        var fin = _host.CommitWriteTxnPublishingSnapshot(txnId);
        if (fin.IsError(out var finErr))
        {
            return Result.Error<LorrovexVolatileCommitResult>(finErr);
        }

        // Same RAM-log bookkeeping as the row overload, driven by the staged frames' kinds and
        // payload sizes.
        var volSeq = _host._volatileIngest.NextSequence++;
        _host._volatileIngest.RamLog.Append(LorrovexWalPayloadKind.BeginTxn, 8);
        for (var i = 0; i < frames.Length; i++)
        {
            _host._volatileIngest.RamLog.Append(frames[i].Kind, frames[i].PayloadBytes);
        }

        var commitLogSeq = _host._volatileIngest.RamLog.Append(LorrovexWalPayloadKind.CommitTxn, 8);
        _host._volatileIngest.RamLog.AcknowledgeThrough(commitLogSeq);

        _host._volatileIngest.WalBarrierByVolatileSequence[volSeq] = commitBarrier;
        Volatile.Write(ref _host._volatileIngest.CommitSequenceHighWater, volSeq);
        Volatile.Write(ref _host._volatileIngest.WalBatchEnqueueThroughSequence, volSeq);
        return Result.Success(new LorrovexVolatileCommitResult(volSeq, commitBarrier, txnId));
    }

    internal Result TryCommitWriteTransactionUnderWriteLock(
        ulong txnId,
        out ulong walCommitPersistenceBarrier,
        LorrovexCommitPersistenceMode persistenceMode = LorrovexCommitPersistenceMode.RamDefault,
        TimeSpan diskAcknowledgedWaitTimeout = default)
    {
        // The out value is zero on every early error return.
        walCommitPersistenceBarrier = 0UL;

        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        // Transactions that staged their data-plane frames instead of writing them go through the
        // deferred path, which builds and writes their frames itself.
        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            return this.TryCommitDeferredDataPlaneWriteTransactionUnderWriteLock(
                txnId,
                out walCommitPersistenceBarrier,
                persistenceMode,
                diskAcknowledgedWaitTimeout);
        }

        // Captured before the commit frame is appended. It is the sequence the commit frame is
        // expected to take, and it is passed both to the append and to the finishing step.
        var preCommitNextWalSeq = _host.PeekNextWalFrameSequenceExclusiveIncludingCommitBarrierBuffer();
        var commitPayload = LorrovexWalFrameMarshaller.BuildTxnIdPayload(txnId);
        // In DiskAcknowledged mode the commit frame's flush is deferred. The deferral counts as
        // active only when a RAM pipeline exists and supports deferred frames. A missing pipeline
        // makes the null-conditional comparison false.
        var deferCommitWalFlush = persistenceMode == LorrovexCommitPersistenceMode.DiskAcknowledged;
        _host._engineCore.SetCommitSnapshotHorizon(_host._registry.TryGetMinimumActiveSnapshot());
        var commitWalResult = _host.AppendWalFrame(
            LorrovexWalPayloadKind.CommitTxn,
            commitPayload,
            preCommitNextWalSeq,
            deferCommitWalFlush);
        var diskAckDeferredCommit = deferCommitWalFlush
                                    && _host._ramWalPipeline?.SupportsDeferredWalFrames == true;
        // The ordering helper receives the commit-publishing and disk-ack wait methods as
        // delegates. It decides from the append result and the deferral flag whether to publish,
        // wait or fail, and sets the barrier.
        var commitResult = LorrovexEngineWalTxnControlOrdering.TryFinishCommitAfterCommitWalAppended(
            _host.CommitWriteTxnPublishingSnapshot,
            txnId,
            preCommitNextWalSeq,
            commitWalResult,
            diskAckDeferredCommit,
            WaitDiskAckForCommitFrameUnderWriteLock,
            diskAcknowledgedWaitTimeout,
            out walCommitPersistenceBarrier);

        if (commitResult.IsSuccess())
        {
            // The per-transaction primary-key suffix counter is dropped once the transaction has
            // committed.
            _host._volatileIngest.NextEngineAssignedPkSuffixByTxn.Remove(txnId);
            // Index posting changes and type cardinality changes from this commit are written as
            // separate frames after the commit frame. They are written with a zero barrier and no
            // disk acknowledgement, so they do not hold up the commit wait.
            var postingWalOps = _host._engineCore.ConsumeLastCommitIndexPostingWalOps();
            if (postingWalOps.Count > 0)
            {
                var postingDeltaPayload = LorrovexWalIndexPostingDeltaPayloadCodec.Build(txnId, postingWalOps);
                var postingWalResult = _host.AppendWalFrame(
                    LorrovexWalPayloadKind.IndexPostingDeltaBatch,
                    postingDeltaPayload,
                    walCommitPersistenceBarrier: 0UL,
                    diskAcknowledgedCommit: false);
                if (postingWalResult.IsError(out var error))
                {
                    return Result.Error(error);
                }
            }

            var cardinalityWalDeltas = _host._engineCore.ConsumeLastCommitTypeCardinalityWalDeltas();
            if (cardinalityWalDeltas.Count > 0)
            {
                var cardinalityPayload = LorrovexWalTypeCardinalityDeltaPayloadCodec.Build(
                    txnId,
                    cardinalityWalDeltas);
                var cardinalityWalResult = _host.AppendWalFrame(
                    LorrovexWalPayloadKind.TypeCardinalityDeltaBatch,
                    cardinalityPayload,
                    walCommitPersistenceBarrier: 0UL,
                    diskAcknowledgedCommit: false);
                if (cardinalityWalResult.IsError(out var cardinalityError))
                {
                    return Result.Error(cardinalityError);
                }
            }

            // Raises the barrier to cover the extra frames. If the commit barrier was 50 and two
            // delta frames followed, the next free sequence is 53 and the barrier becomes 52. With
            // no extra frames it stays the same or rises to the last written frame.
            var lastWalSeqInc = _host.PeekNextWalFrameSequenceExclusiveIncludingCommitBarrierBuffer() - 1UL;
            if (lastWalSeqInc >= walCommitPersistenceBarrier)
            {
                walCommitPersistenceBarrier = lastWalSeqInc;
            }

            // Snapshot maintenance runs only after a successful commit on this path.
            _host.RunCommittedSnapshotMaintenanceUnderWriteLock();
        }

        return commitResult;
    }

    internal Result TryCommitCommitBarrierDeferredUnderWriteLock(
        ulong txnId,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> dataFrames,
        out ulong walCommitPersistenceBarrier)
    {
        walCommitPersistenceBarrier = 0UL;

        // Capacity covers begin, commit and every data frame, and the list keeps them in that
        // order.
        var batch = new List<(LorrovexWalPayloadKind Kind, byte[] Payload)>(2 + dataFrames.Count)
        {
            (LorrovexWalPayloadKind.BeginTxn, LorrovexWalFrameMarshaller.BuildBeginTxnPayload(txnId)),
        };
        batch.AddRange(dataFrames);
        batch.Add((
            LorrovexWalPayloadKind.CommitTxn,
            LorrovexWalFrameMarshaller.BuildTxnIdPayload(txnId)));

        // The write lock is released for the blocking append and flush, and the host's
        // lock-tracking flag and notes are updated first so that they match the release.
        _host._activeWriteTxnHoldsWriteLock = false;
        _host.NoteWriteLockExit();
        _host._locks.ExitWriteLock();
        // All frames go out as one batch with a flush after the last. The barrier is then the
        // sequence of the last frame written, which is the commit frame.
        var appendResult = _host._walAppender.AppendFramesBatch(batch, flushAfterLast: true);
        if (appendResult.IsSuccess())
        {
            walCommitPersistenceBarrier = _host._walAppender.PeekNextWalFrameSequenceExclusive() - 1UL;
        }

        // The durable flush runs only when the append succeeded. Otherwise a success placeholder
        // lets the error handling below report the append error.
        var flushResult = appendResult.IsSuccess()
            ? _host._walAppender.FlushDurableThrough(walCommitPersistenceBarrier)
            : Result.Success();

        // The lock is retaken before the transaction is finished either way, retrying after each
        // timeout, because the abort or commit below must run under the write lock and frames
        // already on disk must not be left behind by an aborted transaction.
        while (!_host._locks.TryEnterWriteLock(_host._lockTimeouts.WriteLockMilliseconds))
        {
        }

        _host.NoteWriteLockEnter("commit-barrier-reenter");
        _host._activeWriteTxnHoldsWriteLock = true;
        // Errors are checked only after the lock is held again, so the abort and its engine
        // changes always run under the write lock.
        if (appendResult.IsError(out var appendError))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error(appendError);
        }

        if (flushResult.IsError(out var flushError))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error(flushError);
        }

        // Notes the WAL append with the host before the in-memory commit.
        _host.RecordPostWalAppend(true);

        _host._engineCore.SetCommitSnapshotHorizon(_host._registry.TryGetMinimumActiveSnapshot());
        var finalizeResult = _host.CommitWriteTxnPublishingSnapshot(txnId);
        if (finalizeResult.IsError(out var finalizeError))
        {
            return Result.Error(finalizeError);
        }

        _host._volatileIngest.NextEngineAssignedPkSuffixByTxn.Remove(txnId);
        // The posting and cardinality deltas are consumed, and their results are not written as
        // WAL frames on this path.
        _host._engineCore.ConsumeLastCommitIndexPostingWalOps();
        _host._engineCore.ConsumeLastCommitTypeCardinalityWalDeltas();

        return Result.Success();
    }

    internal Result TryCommitDeferredDataPlaneWriteTransactionUnderWriteLock(
        ulong txnId,
        out ulong walCommitPersistenceBarrier,
        LorrovexCommitPersistenceMode persistenceMode,
        TimeSpan diskAcknowledgedWaitTimeout)
    {
        walCommitPersistenceBarrier = 0UL;
        // Takes the staged frames and clears the staging state first, so that every exit from this
        // method leaves the next transaction with clean staging. A null list counts as no data
        // frames.
        var dataFrames = _host._walStaging.DeferredDataPlaneFrames ?? [];
        _host._walStaging.ActiveWriteTxnDefersDataPlaneWal = false;
        _host._walStaging.DeferredDataPlaneFrames = null;

        if (_host._options.WalDurability == LorrovexWalDurabilityMode.CommitBarrier)
        {
            return this.TryCommitCommitBarrierDeferredUnderWriteLock(
                txnId,
                dataFrames,
                out walCommitPersistenceBarrier);
        }

        // Unless durability is CommitBarrier, the queued path below is needed, so a missing
        // pipeline or one without deferred-frame support aborts before any commit.
        var pipeline = _host._ramWalPipeline;
        if (pipeline is null || !pipeline.SupportsDeferredWalFrames)
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error(new SimpleError(
                "Deferred data-plane commit requires RAM deferred WAL pipeline or CommitBarrier.",
                "MDB_DEFER_WAL_CONFIG"));
        }

        // The in-memory commit happens before any WAL frame is queued. This differs from the
        // volatile ingest paths, which enqueue first. A failure here still aborts.
        _host._engineCore.SetCommitSnapshotHorizon(_host._registry.TryGetMinimumActiveSnapshot());
        var commitFinish = _host.CommitWriteTxnPublishingSnapshot(txnId);
        if (commitFinish.IsError(out var commitFinishError))
        {
            _host._engineCore.AbortWriteTxn(txnId);
            return Result.Error(commitFinishError);
        }

        _host._volatileIngest.NextEngineAssignedPkSuffixByTxn.Remove(txnId);
        _host._engineCore.ConsumeLastCommitIndexPostingWalOps();
        _host._engineCore.ConsumeLastCommitTypeCardinalityWalDeltas();

        // RamDefault and any other mode outside the two disk modes return at once with a zero
        // barrier and write no WAL frames for the transaction.
        var queueWal = persistenceMode == LorrovexCommitPersistenceMode.DiskQueued
                       || persistenceMode == LorrovexCommitPersistenceMode.DiskAcknowledged;
        if (!queueWal)
        {
            walCommitPersistenceBarrier = 0UL;
            _host.RunCommittedSnapshotMaintenanceUnderWriteLock();
            return Result.Success();
        }

        // Barrier for begin, n data frames and commit after the next free sequence. With next 200
        // and two data frames it is 203, the commit frame's expected sequence.
        var commitBarrier = _host._walAppender.PeekNextWalFrameSequenceExclusive()
                            + (ulong)dataFrames.Count
                            + 1UL;

        var beginPayload = LorrovexWalFrameMarshaller.BuildBeginTxnPayload(txnId);
        // The transaction is already committed, so budget failures from here on return the error
        // without aborting.
        var budgetBegin = _host.TryAssertRamVolatileBudgetBeforeWalFrame(beginPayload);
        if (budgetBegin.IsError(out var budgetBeginError))
        {
            return Result.Error(budgetBeginError);
        }

        for (var i = 0; i < dataFrames.Count; i++)
        {
            var budgetData = _host.TryAssertRamVolatileBudgetBeforeWalFrame(dataFrames[i].Payload);
            if (budgetData.IsError(out var budgetDataError))
            {
                return Result.Error(budgetDataError);
            }
        }

        var commitPayload = LorrovexWalFrameMarshaller.BuildTxnIdPayload(txnId);
        var budgetCommit = _host.TryAssertRamVolatileBudgetBeforeWalFrame(commitPayload);
        if (budgetCommit.IsError(out var budgetCommitError))
        {
            return Result.Error(budgetCommitError);
        }

        // Layout is begin at index 0, data frames at 1 through n, and commit in the last slot,
        // which is the only frame given the barrier.
        var walBatch = new LorrovexWalAsyncQueuedFrame[dataFrames.Count + 2];
        walBatch[0] = LorrovexLiveDatabase.CreateVolatilePipelineQueuedFrame(
            LorrovexWalPayloadKind.BeginTxn,
            beginPayload,
            _host.WalShouldFlush(LorrovexWalPayloadKind.BeginTxn),
            0UL,
            false);
        for (var i = 0; i < dataFrames.Count; i++)
        {
            var (kind, payload) = dataFrames[i];
            walBatch[1 + i] = LorrovexLiveDatabase.CreateVolatilePipelineQueuedFrame(
                kind,
                payload,
                _host.WalShouldFlush(kind),
                0UL,
                false);
        }

        // DiskAcknowledged forces the commit frame to flush and marks it as a fence, whatever the
        // per-kind flush setting says.
        var fenceCommit = persistenceMode == LorrovexCommitPersistenceMode.DiskAcknowledged;
        walBatch[^1] = LorrovexLiveDatabase.CreateVolatilePipelineQueuedFrame(
            LorrovexWalPayloadKind.CommitTxn,
            commitPayload,
            _host.WalShouldFlush(LorrovexWalPayloadKind.CommitTxn) || fenceCommit,
            commitBarrier,
            fenceCommit);

        // An enqueue failure here comes after the in-memory commit, so it is also published as an
        // engine notice with the fatal WAL code.
        var enqueueResult = _host._ramWalPipeline.TryEnqueueVolatileBatch(walBatch);
        if (enqueueResult.IsError(out var enqueueError))
        {
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_WAL_ASYNC_FATAL",
                enqueueError.Message));
            return Result.Error(enqueueError);
        }

        walCommitPersistenceBarrier = commitBarrier;

        if (persistenceMode == LorrovexCommitPersistenceMode.DiskAcknowledged)
        {
            // A zero or negative timeout falls back to two minutes.
            var waitTimeout = diskAcknowledgedWaitTimeout > TimeSpan.Zero
                ? diskAcknowledgedWaitTimeout
                : TimeSpan.FromMinutes(2);
            var waitResult = WaitDiskAckForCommitFrameUnderWriteLock(
                commitBarrier,
                waitTimeout,
                CancellationToken.None);
            if (waitResult.IsError(out var waitError))
            {
                return Result.Error(waitError);
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Polls the appender until the given commit frame is both written to the file and reported as
    /// OS-flushed. Both the finishing helper and the deferred path call it with the write lock
    /// still held.
    /// </summary>
    internal Result WaitDiskAckForCommitFrameUnderWriteLock(
        ulong commitWalFrameSequenceInclusive,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var spinWait = new SpinWait();
        while (true)
        {
            // The writer-fault check comes first on each pass. A faulted async writer reports an
            // error even if the frame already looks flushed.
            if (_host._ramWalPipeline is { IsWriterFaulted: true })
            {
                return Result.Error(new SimpleError(
                    "WAL async writer failed.",
                    "MDB_WAL_ASYNC_FATAL"));
            }

            // The frame is in the file once the next free sequence is past it, and flushed once
            // the last flushed sequence reaches it. For frame 104, next 105 and flushed 104
            // succeed, while flushed 103 keeps waiting.
            var inFile = _host._walAppender.PeekNextWalFrameSequenceExclusive() > commitWalFrameSequenceInclusive;
            var osFlushed = _host._walAppender.PeekLastWalFrameSequenceOsFlushedInclusive() >= commitWalFrameSequenceInclusive;
            if (inFile && osFlushed)
            {
                return Result.Success();
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Error(new SimpleError(
                    "Disk-acknowledged commit wait was cancelled.",
                    "MDB_CANCELLED"));
            }

            // The timeout is checked against a stopwatch started at entry, so the whole wait,
            // spins included, counts toward it.
            if (sw.Elapsed >= timeout)
            {
                return Result.Error(new SimpleError(
                    "Timed out waiting for disk-acknowledged commit WAL frame.",
                    "MDB_WAL_DISK_ACK_TIMEOUT"));
            }

            // Spins briefly at first. Once the next spin would yield, Sleep(0) gives up the time
            // slice so that the writer thread can make progress.
            spinWait.SpinOnce();
            if (spinWait.NextSpinWillYield)
            {
                Thread.Sleep(0);
            }
        }
    }

}
