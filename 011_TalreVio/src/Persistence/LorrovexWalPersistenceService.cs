/*
 * Routes the engine's WAL frames to one of three paths: a commit-barrier buffer that is written as
 * one batch when a frame needs flushing, a deferred RAM pipeline queue, or a direct synchronous
 * append. Before frames enter the RAM pipeline, it checks a RAM volatile budget that adds the
 * on-disk WAL, the queued bytes and an auxiliary MVCC-plus-staging estimate. It waits for
 * durability either by draining the pipeline or by spinning until the appender's next frame
 * sequence passes a barrier. It also builds storage health snapshots and publishes persistence
 * state to observers through a coalescing thread-pool worker. Most state lives on the host
 * database; this class keeps only an amortized MVCC estimate and its call counter.
 */
using System.Threading;
using TalreVio.Host;
using TalreVio.Internal;
using TalreVio.Ram;
using TalreVio.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Persistence;

using ResultUnit = Result;

/// <summary>
/// WAL persistence: WAL append routing, persistence barrier waits, RAM volatile budget checks
/// and <see cref="LorrovexPersistenceState"/> publication.
/// </summary>
internal sealed class LorrovexWalPersistenceService
{
    /// <summary>
    /// Owning database whose locks, options, WAL appender, pipeline, staging buffers and observable
    /// hub every method here reads or mutates.
    /// </summary>
    private readonly LorrovexLiveDatabase _host;

    /// <summary>
    /// Counts calls to EstimateMvccRetainedPayloadBytesAmortizedUnderEngineLock since the last
    /// refresh; the low six bits pick each 64th call for a recompute. It is not atomic, so it
    /// relies on the caller holding the engine lock.
    /// </summary>
    internal int _amortizedMvccEstimateTxnCounter;

    /// <summary>
    /// Cached MVCC retained-bytes estimate; a negative value means "not computed" and forces the
    /// next amortized call to recompute.
    /// </summary>
    internal long _amortizedMvccRetainedBytesEstimate = -1;

    /// <summary>
    /// Holds only the host reference; all other state is read from the host on each call, so a
    /// pipeline rebound on the host is seen without rewiring this service.
    /// </summary>
    internal LorrovexWalPersistenceService(LorrovexLiveDatabase host)
    {
        _host = host;
    }

    /// <summary>Waits until all WAL frames are written and ordered <c>FlushToStorage</c> fsyncs have completed (or returns immediately if there is no pipeline backlog).</summary>
    /// <param name="timeout">Maximum wall time to wait.</param>
    /// <param name="flushToStorage">When <c>true</c>, after the queue is drained the database calls <see cref="LorrovexLiveDatabase.TryRamPersistenceOsFlush"/> (OS fsync). When <c>false</c>, returns as soon as the queue is drained (frames may still be only partially write-ordered with respect to OS durability).</param>
    /// <param name="cancellationToken">Optional token to abort this wait without tearing down the RAM WAL pipeline.</param>
    public ResultUnit TryAwaitWalPersistenceCatchup(TimeSpan timeout, bool flushToStorage = false, CancellationToken cancellationToken = default)
    {
        // Disposal throws instead of returning an error result, unlike the negative-timeout case
        // below.
        ObjectDisposedException.ThrowIf(_host._disposed, _host);
        if (timeout < TimeSpan.Zero)
        {
            return ResultUnit.Error(new SimpleError("Timeout must be non-negative.", "MDB_ARG"));
        }

        // With no RAM pipeline there is no queue to drain, so the only remaining work is the
        // optional OS flush.
        if (_host._ramWalPipeline is null)
        {
            // Ramsync=0: synchronous WAL + store paths already imply persistence catch-up.
            if (!flushToStorage)
            {
                return ResultUnit.Success();
            }

            return _host.TryRamPersistenceOsFlush();
        }

        // Defensive: double-buffered WAL batching always implies a deferred ramsync worker; if that ever drifted,
        // a queue-only drain would be a no-op while callers assumed frames were on disk.
        if (!_host._ramWalPipeline.SupportsDeferredWalFrames)
        {
            if (!flushToStorage)
            {
                return ResultUnit.Success();
            }

            return _host.TryRamPersistenceOsFlush();
        }

        // A timeout, cancellation or writer failure inside the drain is passed back unchanged, and
        // the OS flush is then skipped.
        ResultUnit wait = _host._ramWalPipeline.TryWaitUntilDrained(timeout, cancellationToken);
        if (wait.IsError(out IError? werr))
        {
            return ResultUnit.Error(werr);
        }

        if (!flushToStorage)
        {
            return ResultUnit.Success();
        }

        return _host.TryRamPersistenceOsFlush();
    }

    /// <summary>
    /// Synchronous operator-driven flush: increments flush counters, then calls
    /// <see cref="TryAwaitWalPersistenceCatchup"/> with <c>flushToStorage: true</c> (OS fsync via <see cref="LorrovexLiveDatabase.TryRamPersistenceOsFlush"/>).
    /// </summary>
    /// <param name="walAsyncDrainTimeout">Non-negative maximum wait for the WAL async queue to drain when deferred WAL frames exist.</param>
    /// <param name="cancellationToken">Optional token to abort the WAL drain wait.</param>
    public ResultUnit TryFlushPersistence(TimeSpan walAsyncDrainTimeout, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_host._disposed, _host);
        if (walAsyncDrainTimeout < TimeSpan.Zero)
        {
            return ResultUnit.Error(new SimpleError("Timeout must be non-negative.", "MDB_ARG"));
        }

        // The call is counted before any work, so the call count also includes attempts that later
        // fail.
        _host._operatorFlush.RecordCall();

        // The coordinator learns of the request before the wait. If the flush succeeds, the same
        // request is acknowledged below; on failure it is left unacknowledged.
        _host._ramPersistenceHost?.Coordinator.NotifyExplicitFlushRequested();

        // Always forces flushToStorage so an operator flush ends with the OS flush, whether or not
        // a pipeline exists.
        ResultUnit inner = TryAwaitWalPersistenceCatchup(walAsyncDrainTimeout, flushToStorage: true, cancellationToken);
        if (inner.IsSuccess())
        {
            _host._operatorFlush.RecordSuccess();
            _host._ramPersistenceHost?.Coordinator.RecordSuccessfulOperatorExplicitFlush(DateTimeOffset.UtcNow);

            // Clear stale explicit flush wakeups once the operator flush succeeded.
            _host._ramPersistenceHost?.Coordinator.AcknowledgeExplicitFlushHandled();
        }
        else
        {
            // The failure counter receives the error code when one can be read, and null
            // otherwise.
            string? code = null;
            if (inner.IsError(out IError? e))
            {
                code = e.Code;
            }

            _host._operatorFlush.RecordFailure(code);
        }

        return inner;
    }

    /// <summary>
    /// Same completion semantics as <see cref="TryFlushPersistence"/>, run synchronously. When <paramref name="cancellationToken"/> is already cancelled,
    /// completes with an error without draining WAL, without an OS flush and without touching the flush counters.
    /// </summary>
    /// <param name="walAsyncDrainTimeout">Non-negative maximum wait for the WAL async queue to drain when deferred WAL frames exist.</param>
    /// <param name="cancellationToken">Optional cancellation.</param>
    public Task<Result> TryFlushPersistenceAsync(
        TimeSpan walAsyncDrainTimeout,
        CancellationToken cancellationToken = default)
    {
        // Only a token that is already cancelled short-circuits; later cancellation is seen inside
        // the synchronous drain wait.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(ResultUnit.Error(
                new SimpleError(
                    "Flush persistence was cancelled.",
                    "MDB_CANCELLED")));
        }

        // The whole flush runs on the calling thread and the returned task is already complete, so
        // awaiting it never frees the caller during the drain.
        return Task.FromResult(TryFlushPersistence(walAsyncDrainTimeout, cancellationToken));
    }

    /// <summary>
    /// Waits until the next WAL frame sequence advances past <paramref name="barrier"/> (i.e. every RAM WAL write with
    /// <c>nextFrameSequence &lt;= barrier</c> has reached the underlying stream after the background writer drains the
    /// ramsync queue). When <paramref name="flushToStorage"/> is <c>true</c>, runs the same <c>FlushToStorage</c> fsync as
    /// <see cref="LorrovexLiveDatabase.TryRamPersistenceOsFlush"/> after the barrier.
    /// </summary>
    /// <param name="barrier">WAL frame sequence to wait past; <c>0</c> means no wait.</param>
    /// <param name="timeout">Maximum time to wait for the barrier.</param>
    /// <param name="flushToStorage">When <c>true</c>, fsyncs after the barrier.</param>
    /// <param name="cancellationToken">When cancelled, the call completes promptly with an error (ramsync queue left intact).</param>
    public Result TryAwaitWalPersistenceThroughCommitBarrier(
        ulong barrier,
        TimeSpan timeout,
        bool flushToStorage = false,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_host._disposed, _host);
        if (timeout < TimeSpan.Zero)
        {
            return ResultUnit.Error(new SimpleError("Timeout must be non-negative.", "MDB_ARG"));
        }

        // Barrier 0 means nothing to wait for. It is checked before cancellation, so a cancelled
        // token with barrier 0 still succeeds.
        if (barrier == 0UL)
        {
            if (!flushToStorage)
            {
                return ResultUnit.Success();
            }

            return _host.TryRamPersistenceOsFlush();
        }

        // A token that is already cancelled fails the call even when the appender has passed the
        // barrier.
        if (cancellationToken.IsCancellationRequested)
        {
            return ResultUnit.Error(
                new SimpleError(
                    "Wait for WAL persistence barrier was cancelled.",
                    "MDB_CANCELLED"));
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var spin = default(SpinWait);
        // Loops while the next exclusive sequence is at most the barrier. With barrier 13, the
        // loop ends once the next sequence reaches 14, which means frame 13 has been appended to
        // the stream.
        while (_host._walAppender.PeekNextWalFrameSequenceExclusive() <= barrier)
        {
            // Re-read the pipeline each iteration; it may be rebound while waiting.
            LorrovexRamWalPersistencePipeline? pipeline = _host._ramWalPipeline;
            // A faulted writer will never advance the sequence, so the wait stops at once instead
            // of running until the timeout.
            if (pipeline is not null && pipeline.IsWriterFaulted)
            {
                return ResultUnit.Error(
                    new SimpleError(
                        "WAL async writer failed.",
                        "MDB_WAL_ASYNC_FATAL"));
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return ResultUnit.Error(
                    new SimpleError(
                        "Wait for WAL persistence barrier was cancelled.",
                        "MDB_CANCELLED"));
            }

            // Timeout is measured from the start of the loop, so a zero timeout fails on the first
            // iteration if the barrier has not been passed.
            if (sw.Elapsed >= timeout)
            {
                return ResultUnit.Error(
                    new SimpleError(
                        "Timed out waiting for WAL persistence barrier.",
                        "MDB_WAL_BARRIER_TIMEOUT"));
            }

            // Busy spins first for short waits; once SpinWait would start yielding, Sleep(0) gives
            // the rest of the time slice to other ready threads.
            spin.SpinOnce();
            if (spin.NextSpinWillYield)
            {
                Thread.Sleep(0);
            }
        }

        if (!flushToStorage)
        {
            return ResultUnit.Success();
        }

        return _host.TryRamPersistenceOsFlush();
    }

    /// <summary>
    /// Checks that <paramref name="walCommitPersistenceBarrier"/> is the recorded WAL commit barrier for <paramref name="volatileIngestSequence"/>,
    /// then waits as <see cref="TryAwaitWalPersistenceThroughCommitBarrier"/> does (with the same optional OS flush).
    /// </summary>
    public Result TryAwaitVolatileIngestDurablePersistence(
        ulong volatileIngestSequence,
        ulong walCommitPersistenceBarrier,
        TimeSpan timeout,
        bool flushToStorage = false,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_host._disposed, _host);
        // A missing sequence and a barrier that does not match the recorded one both give the same
        // lookup error, and no wait is attempted in either case.
        if (!_host._volatileIngest.WalBarrierByVolatileSequence.TryGetValue(volatileIngestSequence, out ulong recorded)
            || recorded != walCommitPersistenceBarrier)
        {
            return ResultUnit.Error(
                new SimpleError(
                    "Unknown volatile ingest sequence or WAL barrier does not match the recorded commit.",
                    "MDB_VOLATILE_COMMIT_LOOKUP"));
        }

        return TryAwaitWalPersistenceThroughCommitBarrier(walCommitPersistenceBarrier, timeout, flushToStorage, cancellationToken);
    }

    /// <summary>
    /// Read-only snapshot for health displays and smoke tests: coordinator policy sample + WAL frame ceilings + optional ramsync queue stats.
    /// </summary>
    /// <remarks>
    /// Uses <c>TryEnterReadLock</c> with the engine read timeout unless the read lock is already held.
    /// </remarks>
    public Result<LorrovexStorageHealthSnapshot> TryGetStorageHealth()
    {
        ObjectDisposedException.ThrowIf(_host._disposed, _host);
        // A caller that already holds the read lock builds the snapshot directly, without a second
        // enter or a matching exit.
        if (_host._locks.IsReadLockHeld)
        {
            return Result.Success(BuildStorageHealthSnapshotUnderReadLock());
        }

        // On lock timeout, an engine notice is published to observers and the same code is
        // returned as an error.
        if (!_host._locks.TryEnterReadLock(_host._lockTimeouts.ReadLockMilliseconds))
        {
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_READ_LOCK_TIMEOUT",
                "Timed out waiting for read lock (storage health)."));
            return Result.Error<LorrovexStorageHealthSnapshot>(
                new SimpleError(
                    "Timed out waiting for read lock (storage health).",
                    "MDB_READ_LOCK_TIMEOUT"));
        }

        try
        {
            return Result.Success(BuildStorageHealthSnapshotUnderReadLock());
        }
        finally
        {
            // The read lock is released even if building the snapshot throws.
            _host._locks.ExitReadLock();
        }
    }

    /// <summary>
    /// Notifies the RAM persistence coordinator of the commit, invalidates the amortized MVCC estimate and publishes a commit notice.
    /// </summary>
    internal void NotifyAfterSuccessfulCommit(ulong txnId)
    {
        // After disposal the commit is not reported to the coordinator or to observers.
        if (_host._disposed)
        {
            return;
        }

        LorrovexRamPersistenceCoordinator? coordinator = _host._ramPersistenceHost?.Coordinator;
        if (coordinator is not null)
        {
            coordinator.NotifyVolatileCommitted();
            coordinator.NotifyWriterActivityUtc(DateTimeOffset.UtcNow);
        }

        // A commit changes retained MVCC versions, so the cached estimate is dropped and the next
        // amortized call recomputes it.
        _host.InvalidateAmortizedMvccRetainedBytesEstimate();

        // The notice pairs the given transaction id with the engine's current last committed id,
        // which may differ if later commits have landed.
        _host._observableHub.PublishCommitted(new LorrovexCommitNotice(txnId, _host._engineCore.LastCommittedTxnId));
    }

    /// <summary>Builds the storage health snapshot; the caller holds an engine lock.</summary>
    internal LorrovexStorageHealthSnapshot BuildStorageHealthSnapshotUnderReadLock()
    {
        // All values are sampled one after another under the caller's lock, but the pipeline
        // counters can still move between reads.
        long walLen = _host.WalEffectiveLengthBytesForRamPolicy;
        ulong nextSeq = _host.WalNextFrameSequenceExclusive;
        ulong os = _host.WalLastOsFlushedWalFrameSequenceInclusive;
        // Greatest WAL frame sequence assigned so far (inclusive): each append advertises seq == next_exclusive at entry, then next_exclusive increments.
        ulong walLastAssigned = nextSeq > 0UL ? nextSeq - 1UL : 0UL;
        ulong unpersistFrames = LorrovexWalPersistenceFrameSequenceSnapshot.UnpersistedWalFrameCountFromAppenderState(nextSeq, os);
        long unpersistBytes = LorrovexWalPersistenceFrameSequenceSnapshot.UnpersistedWalFrameHeaderByteFloorFromAppenderState(nextSeq, os);

        // Also refreshes the cached auxiliary estimate that the lock-free pressure path reads
        // later.
        long poolCommit = RamPersistenceCoordinatorPolicyPressureBytesUnderCurrentEngineLock(walLen);
        // RAM WAL bytes not yet handed to the underlying WAL stream (unprocessed queue); zero when sync WAL / no deferred tier.
        long ramDeferredQueue = _host._ramWalPipeline?.QueuedAccountedBytes ?? 0L;
        int inflight = _host._ramWalPipeline?.PendingWorkItemCount ?? 0;

        LorrovexRamPersistenceCoordinator? coord = _host._ramPersistenceHost?.Coordinator;
        long volumes = coord?.VolatileCommits ?? 0L;
        long evalOrdinal = coord?.EvaluationTicks ?? 0L;
        long coordOkFlushes = coord?.SuccessfulCoordinatorOsFlushCompletions ?? 0L;
        long coordErrFlushes = coord?.FailedCoordinatorOsFlushCompletions ?? 0L;
        long osDone = _host._ramWalPipeline?.OsFlushToStorageSuccessCount ?? 0L;
        long osErrFn = _host._ramWalPipeline?.OsFlushToStorageErrorCount ?? 0L;

        // Volatile reads give current values of these sequence fields without taking the ingest
        // state's own synchronization.
        ulong commitSeqHi = Volatile.Read(in _host._volatileIngest.CommitSequenceHighWater);
        ulong enqueueThrough = Volatile.Read(in _host._volatileIngest.WalBatchEnqueueThroughSequence);

        TalreVio.Buffers.LorrovexBufferPoolStats bufWal = _host._bufferPool.GetStats();
        TalreVio.Buffers.LorrovexBufferPoolStats bufRow = _host._mapped.GetRowPageCacheStats();

        // Counters from the WAL buffer pool and the row page cache are summed into single totals;
        // the per-pool split is not kept in the snapshot.
        long pinnedCombined = bufWal.PinnedBytesApprox + bufRow.PinnedBytesApprox;
        int activePinCombined = bufWal.ActivePins + bufRow.ActivePins;
        long hitCombined = bufWal.HitCount + bufRow.HitCount;
        long missCombined = bufWal.MissCount + bufRow.MissCount;
        long evCombined = bufWal.EvictionCount + bufRow.EvictionCount;

        return new LorrovexStorageHealthSnapshot(
            _host._engineCore.LastCommittedTxnId,
            _host._engineCore.LiveRowCount,
            walLen,
            _host._engineCore.PendingTxnCount,
            _host._checkpointsCompleted,
            _host.EstimateMvccRetainedPayloadBytesAmortizedUnderEngineLock(),
            _host._engineCore.EstimatePendingTxnStagingPayloadBytes(),
            walLastAssigned,
            os,
            unpersistFrames,
            unpersistBytes,
            poolCommit,
            ramDeferredQueue,
            inflight,
            volumes,
            evalOrdinal,
            coordOkFlushes,
            coordErrFlushes,
            osDone,
            osErrFn,
            commitSeqHi,
            enqueueThrough,
            pinnedCombined,
            activePinCombined,
            hitCombined,
            missCombined,
            evCombined);
    }

    /// <summary>
    /// Coordinator policy pressure for the background tick: WAL effective length plus the auxiliary RAM estimate when RAM persistence is configured.
    /// Without an engine lock held, the last cached auxiliary estimate is used.
    /// </summary>
    internal long RamPersistenceCoordinatorPolicyPressureBytesForBackgroundTick()
    {
        long walLen = _host.WalEffectiveLengthBytesForRamPolicy;
        // Without RAM persistence options, the pressure is just the WAL length, and no auxiliary
        // estimate is computed.
        if (_host._options.RamPersistence is null)
        {
            return walLen;
        }

        // Holding either engine lock is enough to compute a fresh estimate; otherwise the last
        // stored one is used.
        if (_host._locks.IsWriteLockHeld || _host._locks.IsReadLockHeld)
        {
            return RamPersistenceCoordinatorPolicyPressureBytesUnderCurrentEngineLock(walLen);
        }

        return RamPersistenceCoordinatorPolicyPressureBytesLockFree(walLen);
    }

    internal long RamPersistenceCoordinatorPolicyPressureBytesLockFree(long walEffectiveLengthBytes)
    {
        // Reads the value last stored by the under-lock path. Zero or negative, including before
        // any store, adds nothing.
        long aux = Volatile.Read(in _host._writeAdmission.LastAuxiliaryPayloadBytes);
        if (aux <= 0L)
        {
            return walEffectiveLengthBytes;
        }

        try
        {
            // Saturates at long.MaxValue on overflow so the policy sees maximum pressure instead
            // of a wrapped negative number.
            return checked(walEffectiveLengthBytes + aux);
        }
        catch (OverflowException)
        {
            return long.MaxValue;
        }
    }

    internal long RamPersistenceCoordinatorPolicyPressureBytesUnderCurrentEngineLock(long walEffectiveLengthBytes)
    {
        if (_host._options.RamPersistence is null)
        {
            return walEffectiveLengthBytes;
        }

        // Storing the fresh estimate here is what keeps the lock-free path up to date; it only
        // changes when some caller holds a lock.
        long aux = _host.EstimateRamAuxiliaryPayloadBytesUnderCurrentLock();
        Volatile.Write(ref _host._writeAdmission.LastAuxiliaryPayloadBytes, aux);

        try
        {
            return checked(walEffectiveLengthBytes + aux);
        }
        catch (OverflowException)
        {
            return long.MaxValue;
        }
    }

    /// <summary>
    /// Clamps the configured interval: null gives 1 second, zero or negative gives zero, 50 ms
    /// becomes 100 ms, 2 minutes becomes 60 seconds, and 5 seconds stays as it is.
    /// </summary>
    internal static TimeSpan NormalizeEngineStateSampleInterval(TimeSpan? configured)
    {
        if (configured is null)
        {
            return TimeSpan.FromSeconds(1);
        }

        TimeSpan t = configured.Value;
        if (t <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        if (t < TimeSpan.FromMilliseconds(100))
        {
            return TimeSpan.FromMilliseconds(100);
        }

        if (t > TimeSpan.FromSeconds(60))
        {
            return TimeSpan.FromSeconds(60);
        }

        return t;
    }

    internal void EngineStateSampleTimerCallback(object? state)
    {
        // The compare-exchange admits one callback at a time; a timer tick that fires while a
        // sample is running is dropped, not queued.
        if (Interlocked.CompareExchange(ref _host._engineStateSampleBusy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            if (_host._disposed)
            {
                return;
            }

            Result<LorrovexStorageHealthSnapshot> healthResult = TryGetStorageHealth();
            // Lock timeouts and other errors skip this tick without publishing; the next tick
            // tries again.
            if (!healthResult.IsSuccess(out LorrovexStorageHealthSnapshot health, out _))
            {
                return;
            }

            _host._observableHub.PublishHealth(in health);
            var tick = LorrovexEngineStateTick.FromStorageHealth(DateTimeOffset.UtcNow, health);
            _host._observableHub.PublishEngineStateTick(in tick);
        }
        finally
        {
            // The busy flag is cleared in finally so that an exception does not block all later
            // samples.
            Volatile.Write(ref _host._engineStateSampleBusy, 0);
        }
    }

    internal void ScheduleTryFlushDeferredMemoryFirstFromThreadPool()
    {
        // The lambda is static and receives the host as state, so it captures nothing from this
        // service.
        ThreadPool.QueueUserWorkItem(
            static o =>
            {
                var db = (LorrovexLiveDatabase)o!;
                // Disposal is checked before taking the lock and again after it, since the
                // database may be disposed while this thread waits.
                if (db._disposed)
                {
                    return;
                }

                // If the write lock is not free within the background timeout, the drain is
                // skipped silently and the backlog stays queued.
                if (!db._locks.TryEnterWriteLock(LorrovexLockTimeoutConversion.BackgroundLockTimeoutMilliseconds))
                {
                    return;
                }

                db.NoteWriteLockEnter("flush");
                try
                {
                    if (db._disposed)
                    {
                        return;
                    }

                    // The drain result is discarded; a failed item stays at the head of the
                    // backlog, and failures inside the enqueue step are published as async
                    // persistence failures.
                    _ = db.ProcessDeferredMemoryFirstWalBacklog();
                }
                finally
                {
                    db.NoteWriteLockExit();
                    db._locks.ExitWriteLock();
                }
            },
            _host);
    }

    internal static LorrovexWalAsyncQueuedFrame CreateVolatilePipelineQueuedFrame(
        LorrovexWalPayloadKind kind,
        byte[] payload,
        bool flush,
        ulong walCommitPersistenceBarrier = 0UL,
        bool advanceOsFlushedSequenceOnFlush = false)
    {
        // Frame size is the payload length plus a fixed 24 bytes; a 100-byte payload gives 124.
        // The checked add throws OverflowException for payloads near int.MaxValue.
        int frameBytes = checked(24 + payload.Length);
        return new LorrovexWalAsyncQueuedFrame(kind, payload, flush, frameBytes, walCommitPersistenceBarrier, advanceOsFlushedSequenceOnFlush);
    }

    internal bool WalShouldFlush(LorrovexWalPayloadKind kind)
    {
        return LorrovexEngineWalDataPlaneOrdering.WalShouldFlush(_host._options.WalDurability, kind);
    }

    // ------------------------------------------------------------------
    // WAL append routing helpers (group commit / async / sync)
    // ------------------------------------------------------------------

    /// <summary>
    /// Data-plane WAL via <see cref="LorrovexEngineCore.TryAppendDataPlaneWalFrame"/> with deferred budget-drain sink wiring.
    /// </summary>
    internal ResultUnit AppendWalFrame(
        LorrovexWalPayloadKind kind,
        ReadOnlySpan<byte> payload,
        ulong walCommitPersistenceBarrier = 0,
        bool diskAcknowledgedCommit = false)
    {
        // CommitBarrier mode buffers frames locally and never goes through the engine core sink.
        if (_host._options.WalDurability == LorrovexWalDurabilityMode.CommitBarrier)
        {
            // A frame ends the buffered batch if durability rules flush its kind, or if it is a
            // commit that the caller wants disk-acknowledged.
            bool commit = WalShouldFlush(kind) || (diskAcknowledgedCommit && kind == LorrovexWalPayloadKind.CommitTxn);
            // The span may not outlive this call, but the buffer keeps the payload until a later
            // flush, so it is copied into an owned array.
            byte[] owned = CopyPayload(payload);
            return AppendCommitBarrierBuffered(kind, owned, commit);
        }

        return _host._engineCore.TryAppendDataPlaneWalFrame(
            new PersistenceWalAppendSink(this),
            _host._options.WalDurability,
            kind,
            payload,
            walCommitPersistenceBarrier,
            diskAcknowledgedCommit);
    }

    /// <summary>
    /// Data-plane WAL where the caller already owns a payload buffer (coordinator <c>Rent</c>/capacity-presize paths).
    /// Avoids an extra full-payload copy before <see cref="LorrovexEngineCore.TryAppendDataPlaneWalFrame"/> (which may copy
    /// for deferred ramsync). CommitBarrier buffers the caller's array as is.
    /// </summary>
    internal ResultUnit AppendWalFrame(
        LorrovexWalPayloadKind kind,
        byte[] payload,
        ulong walCommitPersistenceBarrier = 0,
        bool diskAcknowledgedCommit = false)
    {
        // Same flush rule as the span overload, but the caller's array itself is buffered, so the
        // caller must not reuse or return it until the batch has been written.
        if (_host._options.WalDurability == LorrovexWalDurabilityMode.CommitBarrier)
        {
            bool commit = WalShouldFlush(kind) || (diskAcknowledgedCommit && kind == LorrovexWalPayloadKind.CommitTxn);
            return AppendCommitBarrierBuffered(kind, payload, commit);
        }

        return _host._engineCore.TryAppendDataPlaneWalFrame(
            new PersistenceWalAppendSink(this),
            _host._options.WalDurability,
            kind,
            payload,
            walCommitPersistenceBarrier,
            diskAcknowledgedCommit);
    }

    /// <summary>Sink physical append after budget assert and optional deferred backlog drain (see <see cref="LorrovexEngineCore.TryAppendDataPlaneWalFrame"/>).</summary>
    internal ResultUnit PhysicalAppendWalFrame(
        LorrovexWalPayloadKind kind,
        ReadOnlySpan<byte> payload,
        bool flush,
        ulong walCommitPersistenceBarrier,
        bool diskAcknowledgedCommit)
    {
        // A disk-acknowledged commit asks for a stream flush no matter which durability mode is
        // set.
        bool doSyncFlushWalStream = diskAcknowledgedCommit && kind == LorrovexWalPayloadKind.CommitTxn;
        LorrovexRamWalPersistencePipeline? pipeline = _host._ramWalPipeline;
        // When the pipeline accepts deferred frames, the frame is queued instead of written, and
        // the flush flags travel with it to the background writer.
        if (pipeline is not null && pipeline.SupportsDeferredWalFrames)
        {
            ResultUnit enq = pipeline.TryEnqueue(
                kind,
                payload,
                flush,
                walCommitPersistenceBarrier,
                doSyncFlushWalStream);
            // Persistence state is only updated when the frame was accepted; a rejected frame
            // leaves the awaiting-flush flag as it was.
            if (enq.IsSuccess())
            {
                RecordPostWalAppend(flush);
            }

            return enq;
        }

        // Only Strict and Throughput modes turn a requested flush into a stream flush; in other
        // modes the flush flag goes to the appender without flushToStream, unless this is a
        // disk-acknowledged commit.
        bool flushToStream = (flush && _host._options.WalDurability == LorrovexWalDurabilityMode.Strict)
                             || doSyncFlushWalStream
                             || (flush && _host._options.WalDurability == LorrovexWalDurabilityMode.Throughput);
        ResultUnit sync = _host._walAppender.AppendFrame(kind, payload, flush, flushToStream);
        if (sync.IsSuccess())
        {
            RecordPostWalAppend(flush);
        }

        return sync;
    }

    internal ResultUnit AppendCommitBarrierBuffered(LorrovexWalPayloadKind kind, byte[] ownedPayload, bool flush)
    {
        // The buffer is created lazily on first use, with room for eight frames, and reused across
        // transactions.
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> buf = _host._walStaging.CommitBarrierBuffer ??= new List<(LorrovexWalPayloadKind Kind, byte[] Payload)>(8);
        buf.Add((kind, ownedPayload));
        // Frames that do not need flushing just accumulate, and the call reports success without
        // touching the appender.
        if (!flush)
        {
            return ResultUnit.Success();
        }

        // All buffered frames, including this one, are written in order, with one flush after the
        // last.
        ResultUnit batch = _host._walAppender.AppendFramesBatch(buf, flushAfterLast: true);
        // The buffer is cleared whether or not the batch succeeded, so frames from a failed batch
        // are not retried from here.
        buf.Clear();
        if (batch.IsSuccess())
        {
            RecordPostWalAppend(flushed: true);
        }

        return batch;
    }

    internal static byte[] CopyPayload(ReadOnlySpan<byte> payload)
    {
        // Empty payloads share the static empty array instead of allocating.
        if (payload.Length == 0)
        {
            return Array.Empty<byte>();
        }

        // An uninitialized array is enough because CopyTo overwrites every byte.
        byte[] copy = GC.AllocateUninitializedArray<byte>(payload.Length);
        payload.CopyTo(copy);
        return copy;
    }

    internal void DiscardCommitBarrierWalBuffer()
    {
        // Drops buffered frames without writing them; a null buffer means nothing was ever
        // buffered.
        _host._walStaging.CommitBarrierBuffer?.Clear();
    }

    internal ulong PeekNextWalFrameSequenceExclusiveIncludingCommitBarrierBuffer()
    {
        // Buffered frames have no sequence yet, so their count is added. With the appender at 20
        // and 3 frames buffered, the result is 23.
        ulong appender = _host._walAppender.PeekNextWalFrameSequenceExclusive();
        int buffered = _host._walStaging.CommitBarrierBuffer?.Count ?? 0;
        return appender + (ulong)buffered;
    }

    internal ResultUnit ProcessDeferredMemoryFirstWalBacklog()
    {
        // The common empty case returns before any pipeline check, so an empty backlog never
        // reports a missing pipeline.
        if (_host._volatileIngest.DeferredMemoryFirstWal.Count == 0)
        {
            return ResultUnit.Success();
        }

        LorrovexRamWalPersistencePipeline? pipeline = _host._ramWalPipeline;
        // A backlog with no deferred pipeline cannot be drained here, and this is reported as an
        // error instead of dropping the items.
        if (pipeline is null || !pipeline.SupportsDeferredWalFrames)
        {
            return _host._volatileIngest.DeferredMemoryFirstWal.Count == 0
                ? ResultUnit.Success()
                : ResultUnit.Error(new SimpleError(
                    "Memory-first WAL backlog is present but the RAM deferred WAL pipeline is not available; cannot drain.",
                    "MDB_DEFER_WAL_LEAK"));
        }

        while (_host._volatileIngest.DeferredMemoryFirstWal.Count > 0)
        {
            // The item is peeked rather than dequeued, so a failed enqueue leaves it at the head
            // for the next drain, in its original order.
            LorrovexDeferredMemoryFirstWalTransaction w = _host._volatileIngest.DeferredMemoryFirstWal.Peek();
            ResultUnit one = TryRamPipelineEnqueueMemoryFirstTransaction(w, pipeline);
            if (one.IsError(out IError? oneError))
            {
                // Draining stops at the first failure; later items stay queued behind it.
                return ResultUnit.Error(oneError);
            }

            _ = _host._volatileIngest.DeferredMemoryFirstWal.Dequeue();
        }

        return ResultUnit.Success();
    }

    internal ResultUnit TryRamPipelineEnqueueMemoryFirstTransaction(
        LorrovexDeferredMemoryFirstWalTransaction w,
        LorrovexRamWalPersistencePipeline pipeline)
    {
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> inserts = w.Inserts;
        ulong txnId = w.TxnId;
        Guid correlationId = w.CorrelationId;
        // An item with no inserts is rejected and also published as an async failure, so observers
        // tied to its correlation id learn of it.
        if (inserts.Count == 0)
        {
            PublishAsyncPersistenceFailure(
                txnId,
                correlationId,
                new SimpleError(
                    "Memory-first WAL item has no insert frames.",
                    "MDB_INTERNAL"));
            return ResultUnit.Error(new SimpleError("Memory-first WAL item has no insert frames.", "MDB_INTERNAL"));
        }

        // Expected sequence of the commit frame, counted from the appender's current next
        // sequence. With next 10 and two inserts, begin takes 10, inserts 11 and 12, and commit
        // 13, so the barrier is 13.
        ulong commitDurable = _host._walAppender.PeekNextWalFrameSequenceExclusive() + (ulong)inserts.Count + 1UL;
        byte[] begin = LorrovexWalFrameMarshaller.BuildBeginTxnPayload(txnId);
        // Every frame is checked against the budget before any is enqueued, so a failure leaves
        // nothing of this transaction in the pipeline.
        ResultUnit prefixBegin = TryAssertRamVolatileBudgetBeforeWalFrame(begin);
        if (prefixBegin.IsError(out IError? eb))
        {
            PublishAsyncPersistenceFailure(txnId, correlationId, eb);
            return ResultUnit.Error(eb);
        }

        for (int i = 0; i < inserts.Count; i++)
        {
            byte[] insPld = inserts[i].Item2;
            ResultUnit prefixIns = TryAssertRamVolatileBudgetBeforeWalFrame(insPld);
            if (prefixIns.IsError(out IError? ei))
            {
                PublishAsyncPersistenceFailure(txnId, correlationId, ei);
                return ResultUnit.Error(ei);
            }
        }

        byte[] commit = LorrovexWalFrameMarshaller.BuildTxnIdPayload(txnId);
        ResultUnit prefixCommit = TryAssertRamVolatileBudgetBeforeWalFrame(commit);
        if (prefixCommit.IsError(out IError? ec))
        {
            PublishAsyncPersistenceFailure(txnId, correlationId, ec);
            return ResultUnit.Error(ec);
        }

        // Batch layout is begin, then the inserts in order, then commit, which is two more slots
        // than there are inserts.
        LorrovexWalAsyncQueuedFrame[] batch = new LorrovexWalAsyncQueuedFrame[inserts.Count + 2];
        batch[0] = CreateVolatilePipelineQueuedFrame(
            LorrovexWalPayloadKind.BeginTxn,
            begin,
            flush: WalShouldFlush(LorrovexWalPayloadKind.BeginTxn),
            walCommitPersistenceBarrier: 0UL);
        for (int i = 0; i < inserts.Count; i++)
        {
            (LorrovexWalPayloadKind kind, byte[] payload) = inserts[i];
            batch[1 + i] = CreateVolatilePipelineQueuedFrame(
                kind,
                payload,
                flush: WalShouldFlush(kind),
                walCommitPersistenceBarrier: 0UL);
        }

        // Only the commit frame carries the barrier, so waiting on it covers the whole
        // transaction; OS-flushed sequence advancement is turned off for this frame.
        batch[^1] = CreateVolatilePipelineQueuedFrame(
            LorrovexWalPayloadKind.CommitTxn,
            commit,
            flush: WalShouldFlush(LorrovexWalPayloadKind.CommitTxn),
            walCommitPersistenceBarrier: commitDurable,
            advanceOsFlushedSequenceOnFlush: false);
        // The batch is handed over as one call; on error the failure is published and the caller
        // keeps the backlog item for retry.
        ResultUnit enq = pipeline.TryEnqueueVolatileBatch(batch);
        if (enq.IsError(out IError? err))
        {
            PublishAsyncPersistenceFailure(txnId, correlationId, err);
            return ResultUnit.Error(err);
        }

        return ResultUnit.Success();
    }

    internal void PublishAsyncPersistenceFailure(ulong txnId, Guid correlationId, IError e)
    {
        // Only the error's code and message reach observers, not the error object itself.
        _host._observableHub.PublishAsyncPersistenceFailure(new LorrovexAsyncPersistenceFailure(
            txnId,
            correlationId,
            e.Code,
            e.Message));
    }

    /// <summary>
    /// Auxiliary RAM (not counting raw WAL file length ceiling): MVCC retained payload estimate (the per-write-transaction cached value
    /// when present and the write lock is held) plus the sum of volatile staging buffers on active write transactions.
    /// </summary>
    internal long EstimateRamAuxiliaryPayloadBytesUnderCurrentLock()
    {
        // The per-transaction cached MVCC value is used only when set (non-negative) and the write
        // lock is held; otherwise a full estimate is computed.
        long mvcc = _host._writeAdmission.MvccRetainedBytes >= 0L && _host._locks.IsWriteLockHeld
            ? _host._writeAdmission.MvccRetainedBytes
            : _host._engineCore.EstimateMvccRetainedPayloadBytes();
        long staging = _host._engineCore.EstimatePendingTxnStagingPayloadBytes();
        // long.MaxValue from either part is treated as saturated and passed on as is, before the
        // checked add.
        if (mvcc == long.MaxValue || staging == long.MaxValue)
        {
            return long.MaxValue;
        }

        try
        {
            return checked(mvcc + staging);
        }
        catch (OverflowException)
        {
            return long.MaxValue;
        }
    }

    internal void BeginWriteTxnRamVolatileBudgetCache(bool needsBudgetAssert = true)
    {
        // Setting -1 turns off the cached value, so later auxiliary estimates in this transaction
        // compute MVCC bytes directly.
        if (!needsBudgetAssert || _host._options.RamPersistence is null)
        {
            _host._writeAdmission.MvccRetainedBytes = -1L;
            return;
        }

        _host._writeAdmission.MvccRetainedBytes = EstimateMvccRetainedPayloadBytesAmortizedUnderEngineLock();
    }

    /// <summary>Refreshes the MVCC retained-bytes estimate on every 64th call, or when it was invalidated; otherwise returns the cached value.</summary>
    /// <remarks>
    /// <b>Locking:</b> caller is already under the engine lock; <see cref="_amortizedMvccEstimateTxnCounter"/> relies on that exclusion.
    /// </remarks>
    internal long EstimateMvccRetainedPayloadBytesAmortizedUnderEngineLock()
    {
        // When a cached estimate exists, the counter is incremented and the cached value returned
        // unless the low six bits are zero. After a refresh the counter is 0, so calls 1 to 63 hit
        // the cache and call 64 recomputes. When nothing is cached, the short-circuit skips the
        // increment and recomputes at once.
        if (_amortizedMvccRetainedBytesEstimate >= 0L && (++_amortizedMvccEstimateTxnCounter & 63) != 0)
        {
            return _amortizedMvccRetainedBytesEstimate;
        }

        _amortizedMvccRetainedBytesEstimate = _host._engineCore.EstimateMvccRetainedPayloadBytes();
        return _amortizedMvccRetainedBytesEstimate;
    }

    internal void InvalidateAmortizedMvccRetainedBytesEstimate()
    {
        // Resetting both fields makes the next amortized call recompute, and restarts the 64-call
        // cycle from that point.
        _amortizedMvccRetainedBytesEstimate = -1L;
        _amortizedMvccEstimateTxnCounter = 0;
    }

    internal void ClearWriteTxnRamVolatileBudgetCache()
    {
        // Sentinel uses negative ("not computed") rather than reusing zero for both empty-state and admission-failure cache.
        _host._writeAdmission.MvccRetainedBytes = -1L;
    }

    internal ResultUnit TryAssertRamVolatileBudgetBeforeWalFrame(ReadOnlySpan<byte> payload)
    {
        return TryAssertRamVolatileBudgetBeforeWalFrame(payload.Length);
    }

    internal ResultUnit TryAssertRamVolatileBudgetBeforeWalFrame(int payloadBytes)
    {
        if (_host._options.RamPersistence is null)
        {
            return ResultUnit.Success();
        }

        // Adds the same fixed 24 bytes as the queued frame size to the payload length, for the
        // frame's WAL footprint.
        long onDiskWal = 24L + payloadBytes;
        long ramQueued = _host._ramWalPipeline?.QueuedAccountedBytes ?? 0L;
        long walLen = _host._walAppender.FileLengthBytes;
        long physicalCeiling;
        try
        {
            // Physical part: WAL file length plus bytes already queued in the RAM pipeline plus
            // this frame. Overflow is reported as a budget error instead of saturating.
            physicalCeiling = checked(walLen + ramQueued + onDiskWal);
        }
        catch (OverflowException)
        {
            return ResultUnit.Error(
                new SimpleError(
                    "RAM volatile budget arithmetic overflow.",
                    "MDB_RAM_VOLATILE_BUDGET"));
        }

        long auxBytes = EstimateRamAuxiliaryPayloadBytesUnderCurrentLock();
        long projectedPhysical;
        try
        {
            // A saturated auxiliary estimate of long.MaxValue overflows here, so it fails the
            // budget check.
            projectedPhysical = checked(physicalCeiling + auxBytes);
        }
        catch (OverflowException)
        {
            return ResultUnit.Error(
                new SimpleError(
                    "RAM volatile budget arithmetic overflow.",
                    "MDB_RAM_VOLATILE_BUDGET"));
        }

        // Example: WAL 1000, queued 200, payload 76 (100 on disk) and auxiliary 300 give 1600,
        // which fails against a budget of 1500. A total equal to the budget passes.
        if (projectedPhysical > _host._options.RamPersistence.RamVolatileBudgetBytes)
        {
            return ResultUnit.Error(
                new SimpleError(
                    "RAM volatile budget exceeded (Model B: on-disk WAL + deferred WAL reservation + MVCC retained estimate + pending write staging).",
                    "MDB_RAM_VOLATILE_BUDGET"));
        }

        return ResultUnit.Success();
    }

    internal void RecordPostWalAppend(bool flushed)
    {
        // A flushed append clears the awaiting-OS-flush flag; an unflushed one sets it. Each
        // append overwrites the flag, so it reflects only the latest append.
        if (flushed)
        {
            Interlocked.Exchange(ref _host._persistencePublish.WalAwaitingOsFlush, 0);
        }
        else
        {
            Interlocked.Exchange(ref _host._persistencePublish.WalAwaitingOsFlush, 1);
        }

        // Observers are notified from the thread pool, not on the appending thread.
        SchedulePublishPersistenceSnapshot();
    }

    internal void NotifyWalStreamFullyFlushed()
    {
        Interlocked.Exchange(ref _host._persistencePublish.WalAwaitingOsFlush, 0);
        SchedulePublishPersistenceSnapshot();
    }

    internal LorrovexPersistenceState CapturePersistenceState()
    {
        // A transaction depth above zero counts as an active write transaction; both values are
        // read separately, not as one atomic pair.
        bool writeTransactionActive = Volatile.Read(in _host._activeWriteTxnDepth) > 0;
        bool walAwaitingOsFlush = Volatile.Read(in _host._persistencePublish.WalAwaitingOsFlush) != 0;
        return new LorrovexPersistenceState(writeTransactionActive, walAwaitingOsFlush);
    }

    internal void SchedulePublishPersistenceSnapshot()
    {
        if (_host._disposed)
        {
            return;
        }

        // Skip work when nothing observes write persistence.
        if (!_host._observableHub.WritePersistenceHasObservers)
        {
            return;
        }

        bool scheduleDrain = false;
        using (_host._persistenceNotifyLock.EnterScope())
        {
            if (_host._disposed)
            {
                return;
            }

            // Dirty records that a newer state exists; PublisherQueued lets only the first caller
            // queue a worker, and later callers rely on that worker seeing Dirty.
            _host._persistencePublish.Dirty = true;
            if (!_host._persistencePublish.PublisherQueued)
            {
                _host._persistencePublish.PublisherQueued = true;
                scheduleDrain = true;
            }
        }

        // The worker is queued after leaving the lock, so the lock is never held across the
        // thread-pool call.
        if (scheduleDrain)
        {
            ThreadPool.QueueUserWorkItem(PublishPersistenceWorkItem, _host);
        }
    }

    internal static readonly WaitCallback PublishPersistenceWorkItem = static state =>
    {
        var db = (LorrovexLiveDatabase)state!;
        // The worker loops until a pass finds Dirty cleared, so changes made while it was
        // publishing are picked up by the same worker.
        while (true)
        {
            using (db._persistenceNotifyLock.EnterScope())
            {
                if (db._disposed)
                {
                    db._persistencePublish.PublisherQueued = false;
                    return;
                }

                // PublisherQueued is cleared under the same lock that set it, so a caller arriving
                // after this point queues a fresh worker.
                if (!db._persistencePublish.Dirty)
                {
                    db._persistencePublish.PublisherQueued = false;
                    return;
                }

                // Dirty is cleared before capturing, so a change that lands during capture or
                // publish sets it again and causes one more pass.
                db._persistencePublish.Dirty = false;
            }

            // Capture and publish run outside the lock, so a slow observer does not block
            // appenders that are marking state dirty.
            LorrovexPersistenceState snapshot = db.CapturePersistenceState();
            db._observableHub.PublishWritePersistence(in snapshot);
        }
    };

    /// <summary>Engine WAL append sink: routes backlog drain, budget checks and physical appends to <see cref="LorrovexWalPersistenceService"/>.</summary>
    internal sealed class PersistenceWalAppendSink : ILorrovexEngineWalAppendSink
    {
        /// <summary>
        /// A new sink is created for each AppendWalFrame call; it only forwards to this service and
        /// holds no state of its own.
        /// </summary>
        private readonly LorrovexWalPersistenceService _persist;

        internal PersistenceWalAppendSink(LorrovexWalPersistenceService persist) => _persist = persist;

        /// <summary>
        /// Called by the engine core before appending, so older memory-first transactions reach the
        /// pipeline ahead of the new frame.
        /// </summary>
        public ResultUnit DrainDeferredBacklog() => _persist.ProcessDeferredMemoryFirstWalBacklog();

        public ResultUnit TryAssertVolatileBudget(ReadOnlySpan<byte> payload) =>
            _persist.TryAssertRamVolatileBudgetBeforeWalFrame(payload);

        public ResultUnit PhysicalAppend(
            LorrovexWalPayloadKind kind,
            ReadOnlySpan<byte> payload,
            bool flush,
            ulong walCommitPersistenceBarrier,
            bool diskAcknowledgedCommit) =>
            _persist.PhysicalAppendWalFrame(kind, payload, flush, walCommitPersistenceBarrier, diskAcknowledgedCommit);
    }
}
