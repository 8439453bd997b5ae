/*
 * Serves as the live engine facade. It owns the mapped file, engine core, WAL appender, lock
 * service and snapshot registry, and builds four services (writes, reads, WAL persistence,
 * checkpoint) that each receive this instance and work through its internal fields. Most public
 * and interface members forward straight to one of those services. This class itself handles
 * read-snapshot begin, statement read-lock helpers, optimistic latest-committed reads, backup
 * quiesce and replication watermarks. Dispose follows a fixed order: sampling timer, deferred WAL
 * backlog drain, RAM WAL pipeline, pending persistence publish, then appender, mapped file, locks
 * and observable hub.
 */
using TalreVio.Wal;
using ValmeDor;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>Live engine facade over the mapped database file and its WAL.</summary>
public sealed class LorrovexLiveDatabase : IDisposable, ILorrovexEngineWriteSession, ILorrovexEngineReadSession,
    ILorrovexEngineAnalyticalScan, ILorrovexEngineVolatileIngest, ILorrovexVolatileIngestHost,
    ILorrovexReplicationLog
{
    /// <summary>
    /// Soft guardrail for batched materializers: the largest page of rows that may be requested
    /// in one call.
    /// </summary>
    internal const int DefaultMaxMaterializeRows = 65536;

    /// <summary>
    /// The mapped database file. The constructor enables its row page cursor, and the schema it
    /// exposes feeds the WAL type-name table and FindTypeDescriptor. Dispose releases it after the
    /// WAL appender and before the lock service.
    /// </summary>
    internal LorrovexMappedDatabase _mapped;
    /// <summary>
    /// Registry of snapshot watermarks. TryBeginReadSnapshot registers the last committed txn id,
    /// and ReleaseReadSnapshot or UnregisterReadSnapshotWatermark removes it, so each begin needs
    /// exactly one matching release with the same id.
    /// </summary>
    internal readonly LorrovexActiveSnapshotRegistry _registry = new();
    /// <summary>
    /// Lock service behind every locking path here: the shared read lock, the exclusive write lock,
    /// the commit barrier, the committed-snapshot mutation section and the read/write epoch used by
    /// the optimistic path. Dispose releases it after the appender and the mapped file.
    /// </summary>
    internal readonly TalreVio.Host.LorrovexLockService _locks = new();
    internal readonly LorrovexLiveEngineCore _engineCore;
    internal readonly TalreVio.Wal.LorrovexWalAppender _walAppender;
    /// <summary>
    /// Id of the write transaction currently tied to the writer lock. Dispose resets it to 0 when
    /// it finds the write lock still held at shutdown.
    /// </summary>
    internal ulong _activeWriteTxnId;
    /// <summary>
    /// Paired with _activeWriteTxnId. Dispose clears it together with the id before releasing a
    /// write lock that is still held at shutdown.
    /// </summary>
    internal bool _activeWriteTxnHoldsWriteLock;
    /// <summary>
    /// Guards the persistence-publish queue state. Dispose takes it on each spin while checking
    /// whether a persistence snapshot publish is still queued.
    /// </summary>
    internal readonly Lock _persistenceNotifyLock = new();
    /// <summary>
    /// Row page buffer pool. Its MaxPinnedBytes also sizes the mapped file's row page cursor in the
    /// constructor.
    /// </summary>
    internal readonly TalreVio.Buffers.ILorrovexBufferPool _bufferPool;
    /// <summary>
    /// Millisecond timeouts for read- and write-lock entry. Every blocking lock acquisition in this
    /// class uses these, except the 50 ms probes in the RAM pressure getters.
    /// </summary>
    internal readonly LorrovexReaderWriterLockTimeouts _lockTimeouts;
    internal readonly LorrovexLiveOpenOptions _options;
    /// <summary>
    /// Observable hub behind every public stream. Lock timeouts, backup and RAM diagnostics are
    /// published here as engine notices. It is disposed last, so the final persistence state
    /// published in Dispose still reaches subscribers.
    /// </summary>
    internal readonly TalreVio.Internal.LorrovexObservableHub _observableHub;
    /// <summary>Fixed-rate engine state samples (<see cref="LorrovexLiveOpenOptions.EngineStateSampleInterval"/>).</summary>
    private readonly Timer? _engineStateSampleTimer;
    /// <summary>
    /// Dispose reads this with Volatile.Read and keeps spinning while it is nonzero, treating that
    /// as a sample tick still running on the thread pool.
    /// </summary>
    internal int _engineStateSampleBusy;
    /// <summary>Ram+ host: optional timer tick + coordinator policy.</summary>
    internal readonly TalreVio.Ram.LorrovexRamPersistenceHost? _ramPersistenceHost;
    /// <summary>
    /// Serial RAM WAL pipeline. It is built only when RamPersistence is configured; when it is
    /// null, OS flushes go straight to the WAL appender, and the pipeline metrics below report 0 or
    /// TimeSpan.Zero.
    /// </summary>
    internal readonly TalreVio.Wal.LorrovexRamWalPersistencePipeline? _ramWalPipeline;
    /// <summary>
    /// Counters for operator TryFlushPersistence calls, exposed through the RamTryFlushPersistence*
    /// properties.
    /// </summary>
    internal readonly TalreVio.Host.LorrovexOperatorFlushMetrics _operatorFlush = new();
    /// <summary>
    /// Tracks whether a persistence snapshot publish is queued. Dispose polls its PublisherQueued
    /// under _persistenceNotifyLock.
    /// </summary>
    internal readonly TalreVio.Host.LorrovexPersistencePublishGate _persistencePublish = new();
    /// <summary>
    /// Volatile ingest ledger; its RAM log supplies VolatileRamLogAccountedBytes.
    /// </summary>
    internal readonly TalreVio.Host.LorrovexVolatileIngestLedger _volatileIngest = new();
    /// <summary>
    /// Write-transaction admission state. ExitWriteLockAfterBeginTxnFailure releases it when
    /// starting an explicit write transaction fails.
    /// </summary>
    internal readonly TalreVio.Host.LorrovexWriteTxnAdmission _writeAdmission = new();
    internal readonly TalreVio.Host.LorrovexWriteWalStaging _walStaging = new();
    internal ulong _checkpointsCompleted;
    /// <summary>
    /// Set once by the first Dispose call, which makes later Dispose calls no-ops. Entry points
    /// check it and either throw ObjectDisposedException or return an MDB_DISPOSED error.
    /// </summary>
    internal bool _disposed;
    /// <summary>Nested snapshot write transactions: commit only when depth drains to 0.</summary>
    internal int _activeWriteTxnDepth;
    /// <summary>
    /// UTF-8 encoded logical type names for WAL frames, built once in the constructor from the
    /// mapped schema's types.
    /// </summary>
    internal Dictionary<string, byte[]>? _walLogicalTypeNameUtf8;

    /// <summary>
    /// Write, read, persistence and checkpoint services. Each is constructed with this facade and
    /// reached through the forwarding members below, so they share its locks, engine core and WAL
    /// state.
    /// </summary>
    internal readonly TalreVio.Host.LorrovexWriteMutationService _writes;
    internal readonly TalreVio.Host.LorrovexReadQueryService _reads;
    internal readonly TalreVio.Persistence.LorrovexWalPersistenceService _persist;
    internal readonly TalreVio.Persistence.LorrovexCheckpointService _checkpoint;

    /// <summary>Manual checkpoint (<see cref="LorrovexCheckpointKind.Full"/>). Thin delegate to <see cref="TalreVio.Persistence.LorrovexCheckpointService"/>.</summary>
    public Robotico.Result.Result<LorrovexCheckpointReport> TryCheckpoint(LorrovexCheckpointOptions checkpointOptions)
        => _checkpoint.TryCheckpoint(checkpointOptions);

    /// <summary>
    /// Releases <see cref="_writeAdmission"/> without <see cref="ReleaseWriteTransaction"/> when
    /// <see cref="LorrovexLiveEngineCore.TryBeginExplicitWriteTxn()"/> fails immediately after <see cref="NoteWriteLockEnter"/>.
    /// </summary>
    internal void ExitWriteLockAfterBeginTxnFailure() => _checkpoint.ExitWriteLockAfterBeginTxnFailure();

    /// <summary>Engine kernel for integration tests (same instance used by the live facade).</summary>
    internal LorrovexLiveEngineCore EngineCore => _engineCore;

    /// <summary>
    /// Diagnostic views of the lock service and engine core. Each reads the current value and takes
    /// no lock, so the value may already be stale when it is used.
    /// </summary>
    internal bool DebugIsWriteLockHeld => _locks.IsWriteLockHeld;
    internal ulong DebugActiveWriteTxnId => _activeWriteTxnId;
    internal bool DebugActiveWriteTxnHoldsWriteLock => _activeWriteTxnHoldsWriteLock;
    internal int DebugCurrentReadCount => _locks.CurrentReadCount;
    internal int DebugWaitingWriteCount => _locks.WaitingWriteCount;
    internal int DebugWaitingReadCount => _locks.WaitingReadCount;
    internal int DebugWriteLockOwnerThreadId => _locks.WriteLockOwnerThreadId;
    internal string DebugWriteLockReason => _locks.WriteLockReason;
    internal int DebugInt32PrimaryKeyMapCount(string logicalTypeName) => _engineCore.DebugInt32PrimaryKeyMapCount(logicalTypeName);
    internal bool DebugDeferredPrimaryKeyMapsReady => _engineCore.DebugDeferredPrimaryKeyMapsReady;
    internal bool DebugVirtualDeferredRowsActive => _engineCore.DebugVirtualDeferredRowsActive;

    /// <summary>
    /// Probes the writer lock with a zero timeout and releases it at once if it was acquired. True
    /// means it was free at that instant, and another thread may take it immediately afterwards.
    /// </summary>
    internal bool DebugWriteLockIsFree()
    {
        if (!_locks.TryEnterWriteLock(0)) return false;
        _locks.ExitWriteLock();
        return true;
    }

    /// <summary>
    /// Records the reason string given, for example "quiesce" or "dispose-drain" in this class,
    /// alongside a write-lock entry in the lock service; each enter here is paired with
    /// NoteWriteLockExit before the lock is released.
    /// </summary>
    internal void NoteWriteLockEnter(string reason) => _locks.NoteWriteLockEnter(reason);

    internal void NoteWriteLockExit() => _locks.NoteWriteLockExit();

    /// <summary>
    /// Enter and exit of the committed-snapshot mutation section. Callers here always pair them in
    /// try/finally.
    /// </summary>
    internal void EnterCommittedSnapshotMutation() => _locks.EnterCommittedSnapshotMutation();

    internal void ExitCommittedSnapshotMutation() => _locks.ExitCommittedSnapshotMutation();

    /// <summary>
    /// Engine commit that swaps <see cref="LorrovexLiveEngineCore.PublishedCommittedSnapshot"/> while holding
    /// <see cref="TalreVio.Host.LorrovexLockService.TokenLock"/> only — avoids promoting to the process
    /// writer lock (reader-held vs same-thread upgrade would block).
    /// </summary>
    internal Result CommitWriteTxnPublishingSnapshot(ulong txnId)
    {
        // The mutation section is taken instead of the writer lock, as the summary explains. The
        // finally block guarantees it is left even if CommitWriteTxn throws, and the commit Result
        // is returned unchanged.
        EnterCommittedSnapshotMutation();
        try
        {
            return _engineCore.CommitWriteTxn(txnId);
        }
        finally
        {
            ExitCommittedSnapshotMutation();
        }
    }

    /// <summary>
    /// Post-commit housekeeping that can swap the published committed table image: run under
    /// <see cref="TalreVio.Host.LorrovexLockService.TokenLock"/> without promoting to the process writer lock (reader-held vs same-thread
    /// upgrade would block behind our own read).
    /// </summary>
    internal void RunCommittedSnapshotMaintenanceUnderWriteLock()
    {
        EnterCommittedSnapshotMutation();
        try
        {
            // Auto-vacuum runs before eviction of the clean decoded working set, both inside one
            // mutation section, so the two steps are not interleaved with another snapshot swap
            // made through this section.
            TryAutoVacuumUnderWriteLockIfNeeded();
            TryEvictCleanDecodedWorkingSetUnderTieredDiskFallback();
        }
        finally
        {
            ExitCommittedSnapshotMutation();
        }
    }

    /// <summary>
    /// Wires the facade together. The services are created only after every field they can read is
    /// assigned. The RAM host and the sample timer come last, because both can call back into the
    /// services from background threads.
    /// </summary>
    internal LorrovexLiveDatabase(
        LorrovexMappedDatabase mapped,
        LorrovexLiveEngineCore engineCore,
        TalreVio.Wal.LorrovexWalAppender walAppender,
        TalreVio.Buffers.ILorrovexBufferPool bufferPool,
        LorrovexReaderWriterLockTimeouts lockTimeouts,
        LorrovexLiveOpenOptions options,
        TalreVio.Internal.LorrovexObservableHub observableHub)
    {
        _mapped = mapped;
        // Page cache sized to the same pinned-byte cap that governs materialized-row pinning.
        mapped.EnableRowPageCursor(bufferPool.MaxPinnedBytes);
        // Hands the engine its cap on materialized row versions from the open options before any
        // service can use it.
        _engineCore = engineCore;
        _engineCore.ConfigureLiveMaterializedRowCap(options.MaxLiveMaterializedRowVersions);
        _walAppender = walAppender;
        _bufferPool = bufferPool;
        _lockTimeouts = lockTimeouts;
        _options = options;
        _observableHub = observableHub;
        // The type-name table is derived once from the schema at open; nothing else in this class
        // rebuilds it.
        _walLogicalTypeNameUtf8 = TalreVio.Internal.LorrovexWalTypeNameUtf8Table.FromSchema(mapped.Schema.Types);
        // Pipeline arguments, in order: the appender, a Throughput-mode flag, the volatile budget,
        // a diagnostic callback used only in Throughput mode, and a slow-drain notice time with
        // its callback, used only in Throughput mode with a positive time. Then come a hard
        // shutdown timeout with its callback when that timeout is positive, and an
        // abandon-after-timeout flag with its fatal callback, which needs both a positive hard
        // timeout and the abandon option. A zero or negative TimeSpan turns each timed feature
        // off.
        _ramWalPipeline = options.RamPersistence is null
            ? null
            : new TalreVio.Wal.LorrovexRamWalPersistencePipeline(
                _walAppender,
                options.WalDurability == LorrovexWalDurabilityMode.Throughput,
                options.RamPersistence.RamVolatileBudgetBytes,
                options.WalDurability == LorrovexWalDurabilityMode.Throughput
                    ? (code, message) => PublishRamPersistenceDiagnostic(code, message)
                    : null,
                options.WalDurability == LorrovexWalDurabilityMode.Throughput
                    && options.RamAsyncWalShutdownSlowDrainNoticeAfter is { TotalMilliseconds: > 0 } ramSlowDrainNotice
                        ? ramSlowDrainNotice
                        : null,
                options.WalDurability == LorrovexWalDurabilityMode.Throughput
                    && options.RamAsyncWalShutdownSlowDrainNoticeAfter is { TotalMilliseconds: > 0 }
                    ? () => PublishRamPersistenceDiagnostic(
                        "MDB_RAM_SHUTDOWN_DRAIN_SLOW",
                        "Async WAL shutdown drain exceeded RamAsyncWalShutdownSlowDrainNoticeAfter; still blocking until the queue is empty.")
                    : null,
                options.RamPersistence is not null
                    && options.RamWalPipelineShutdownHardTimeoutAfter is { TotalMilliseconds: > 0 } ramWalShutdownHardTimeout
                    ? ramWalShutdownHardTimeout
                    : null,
                options.RamPersistence is not null
                    && options.RamWalPipelineShutdownHardTimeoutAfter is { TotalMilliseconds: > 0 }
                    ? () => PublishRamPersistenceDiagnostic(
                        "MDB_RAM_SHUTDOWN_TIMEOUT",
                        "RAM WAL pipeline shutdown exceeded RamWalPipelineShutdownHardTimeoutAfter while work was still pending; still blocking until drained.")
                    : null,
                options.RamPersistence is not null
                    && options.RamWalPipelineShutdownHardTimeoutAfter is { TotalMilliseconds: > 0 }
                    && options.RamWalPipelineShutdownAbandonPendingAfterHardTimeout,
                options.RamPersistence is not null
                    && options.RamWalPipelineShutdownHardTimeoutAfter is { TotalMilliseconds: > 0 }
                    && options.RamWalPipelineShutdownAbandonPendingAfterHardTimeout
                    ? () => PublishRamPersistenceDiagnostic(
                        "MDB_RAM_SHUTDOWN_FATAL",
                        "RamWalPipelineShutdownAbandonPendingAfterHardTimeout: pending RAM WAL pipeline work was abandoned after "
                        + "RamWalPipelineShutdownHardTimeoutAfter; treat store as reopen-only / externally recovered.")
                    : null,
                null,
                null);
        // The services receive this half-built instance. They must be created before the RAM host
        // and the timer below, which call into _persist.
        _writes = new TalreVio.Host.LorrovexWriteMutationService(this);
        _reads = new TalreVio.Host.LorrovexReadQueryService(this);
        _persist = new TalreVio.Persistence.LorrovexWalPersistenceService(this);
        _checkpoint = new TalreVio.Persistence.LorrovexCheckpointService(this);
        // The host exists only with RamPersistence, and it is started right away, so coordinator
        // ticks can begin before the constructor returns.
        _ramPersistenceHost = options.RamPersistence is null ? null : new TalreVio.Ram.LorrovexRamPersistenceHost(this, options.RamPersistence);
        _ramPersistenceHost?.Start();
        // The sample interval is normalized first. A result of zero or less starts no timer.
        // Otherwise the first tick comes after one interval and repeats at that period.
        var engineSampleEvery = TalreVio.Persistence.LorrovexWalPersistenceService.NormalizeEngineStateSampleInterval(_options.EngineStateSampleInterval);
        if (engineSampleEvery > TimeSpan.Zero)
            _engineStateSampleTimer = new Timer(_persist.EngineStateSampleTimerCallback, null, engineSampleEvery, engineSampleEvery);
    }

    /// <summary>Observable stream of successful write commits.</summary>
    public IObservable<LorrovexCommitNotice> CommittedWrites => _observableHub.CommittedWrites;

    /// <summary>Observable stream of successful checkpoints (manual + auto).</summary>
    public IObservable<LorrovexCheckpointNotice> CheckpointsCompleted => _observableHub.CheckpointsCompleted;

    /// <summary>Observable stream of storage-health samples (when scheduled).</summary>
    public IObservable<LorrovexStorageHealthSnapshot> StorageHealthSampled => _observableHub.StorageHealthSampled;

    /// <summary>Observable stream of operational notices (slow readers/writers, lock timeouts, etc.).</summary>
    public IObservable<LorrovexEngineNotice> EngineNotices => _observableHub.EngineNotices;

    /// <summary>Observable stream of write/WAL persistence snapshots.</summary>
    public IObservable<LorrovexPersistenceState> WritePersistenceActivity => _observableHub.WritePersistenceActivity;

    /// <summary>Observable stream of fixed-rate engine state samples.</summary>
    public IObservable<LorrovexEngineStateTick> EngineStateSampled => _observableHub.EngineStateSampled;

    /// <summary>Async WAL pipeline failures; see <see cref="LorrovexAsyncPersistenceFailure.IsCatastrophic"/>.</summary>
    public IObservable<LorrovexAsyncPersistenceFailure> AsyncPersistenceFailures => _observableHub.AsyncPersistenceFailures;

    /// <summary>Snapshot of WAL/checkpoint pipeline counters. Same shape as the push stream so polling consumers interleave cleanly with observers.</summary>
    public LorrovexPersistenceState WritePersistenceState => CapturePersistenceState();

    /// <summary>Mapped file handle; callers must not assume thread-safe overlapping use.</summary>
    public LorrovexMappedDatabase Mapped => _mapped;

    /// <summary>Row page cache (pinned eviction).</summary>
    public TalreVio.Buffers.ILorrovexBufferPool BufferPool => _bufferPool;

    /// <summary>
    /// Bytes accounted in the RAM pipeline queue; 0 when the pipeline is off.
    /// </summary>
    public long WalAsyncPersistencePendingBytes => _ramWalPipeline?.QueuedAccountedBytes ?? 0L;

    /// <summary>Jobs on the serial RAM WAL pipeline that are queued or still running (0 when the pipeline is off).</summary>
    public int RamWalPipelinePendingWorkItemCount => _ramWalPipeline?.PendingWorkItemCount ?? 0;

    /// <summary>
    /// Sequence the next appended WAL frame will get, read from the appender; the last appended
    /// frame is this value minus one.
    /// </summary>
    public ulong WalNextFrameSequenceExclusive => _walAppender.PeekNextWalFrameSequenceExclusive();

    /// <summary>
    /// Highest WAL frame sequence whose OS flush is recorded by the appender.
    /// </summary>
    public ulong WalLastOsFlushedWalFrameSequenceInclusive => _walAppender.PeekLastWalFrameSequenceOsFlushedInclusive();

    /// <summary>
    /// Falls back to RetainUntilDurable when RAM persistence is off.
    /// </summary>
    public TalreVio.Ram.LorrovexRamReadRetentionPolicy RamReadRetentionPolicy =>
        _options.RamPersistence?.ReadRetentionPolicy ?? TalreVio.Ram.LorrovexRamReadRetentionPolicy.RetainUntilDurable;

    /// <summary>
    /// Budget settings from the RAM persistence options; null when RAM persistence is off.
    /// </summary>
    public long? RamVolatileBudgetBytes => _options.RamPersistence?.RamVolatileBudgetBytes;

    public long? RamVolatileBudgetSoftBytes => _options.RamPersistence?.RamVolatileBudgetSoftBytes;

    public int? RamPersistenceQuartzThreadPoolSize => _options.RamPersistence?.RamPersistenceQuartzThreadPoolSize;

    /// <summary>
    /// Database file path exactly as given in the open options.
    /// </summary>
    internal string DatabaseFilePathInternal => _options.DatabaseFilePath;

    public long VolatileRamLogAccountedBytes => _volatileIngest.RamLog.AccountedBytes;

    /// <summary>
    /// Same value as WalEffectiveLengthBytesForRamPolicy: WAL file length plus bytes queued in the
    /// RAM pipeline.
    /// </summary>
    public long RamPersistenceVolatileBytesObserved => WalEffectiveLengthBytesForRamPolicy;

    /// <summary>Best-effort coordinator budget hint; uses a short read lock, or the lock-free estimate when that lock is not available.</summary>
    public long RamPersistenceCoordinatorPolicyPressureBytes
    {
        get
        {
            // The WAL-side bytes are computed without any lock, and when RAM persistence is off
            // they are the whole answer.
            long walBytes = WalEffectiveLengthBytesForRamPolicy;
            if (_options.RamPersistence is null) return walBytes;
            // If this code path already holds the read or write lock, the estimate runs under that
            // lock instead of entering the read lock a second time.
            if (_locks.IsWriteLockHeld || _locks.IsReadLockHeld)
                return _persist.RamPersistenceCoordinatorPolicyPressureBytesUnderCurrentEngineLock(walBytes);
            // Waits at most 50 ms for the read lock; on timeout it returns the lock-free estimate
            // instead of blocking the caller.
            if (!_locks.TryEnterReadLock(millisecondsTimeout: 50))
                return _persist.RamPersistenceCoordinatorPolicyPressureBytesLockFree(walBytes);
            try
            {
                // The finally block releases the read lock taken just above, even if the estimate
                // throws.
                return _persist.RamPersistenceCoordinatorPolicyPressureBytesUnderCurrentEngineLock(walBytes);
            }
            finally
            {
                _locks.ExitReadLock();
            }
        }
    }

    public long? RamPersistencePendingStagingBytesObserved
    {
        get
        {
            // Null has two meanings here: RAM persistence is off, or the read lock could not be
            // had within 50 ms.
            if (_options.RamPersistence is null) return null;
            // When the write lock is already held, the estimate runs directly without taking the
            // read lock.
            if (_locks.IsWriteLockHeld)
                return _engineCore.EstimatePendingTxnStagingPayloadBytes();
            if (!_locks.TryEnterReadLock(millisecondsTimeout: 50))
                return null;
            try
            {
                // Runs under the read lock acquired just above, which the finally block releases.
                return _engineCore.EstimatePendingTxnStagingPayloadBytes();
            }
            finally
            {
                _locks.ExitReadLock();
            }
        }
    }

    public long? RamPersistenceMvccRetainedBytesObserved
    {
        get
        {
            // Follows the same pattern as the staging-bytes getter: null when RAM is off or on a
            // 50 ms read-lock timeout, and a direct estimate when the write lock is held.
            if (_options.RamPersistence is null) return null;
            if (_locks.IsWriteLockHeld)
                return _engineCore.EstimateMvccRetainedPayloadBytes();
            if (!_locks.TryEnterReadLock(millisecondsTimeout: 50))
                return null;
            try
            {
                return _engineCore.EstimateMvccRetainedPayloadBytes();
            }
            finally
            {
                _locks.ExitReadLock();
            }
        }
    }

    /// <summary>
    /// Coordinator flush-reason masks; 0 when the RAM host is off.
    /// </summary>
    public ulong RamLastCoordinatorEvaluationReasonMask => _ramPersistenceHost?.Coordinator.LastEvaluationFlushReasonMask ?? 0UL;

    public ulong RamLastSuccessfulCoordinatorFlushReasonMask => _ramPersistenceHost?.Coordinator.LastSuccessfulFlushReasonMask ?? 0UL;

    /// <summary>
    /// Coordinator flush plans; LorrovexRamPersistenceFlushPlan.Empty when the RAM host is off.
    /// </summary>
    public TalreVio.Ram.LorrovexRamPersistenceFlushPlan RamLastCoordinatorEvaluationFlushPlan =>
        _ramPersistenceHost?.Coordinator.LastEvaluationFlushPlan ?? TalreVio.Ram.LorrovexRamPersistenceFlushPlan.Empty;

    public TalreVio.Ram.LorrovexRamPersistenceFlushPlan RamLastSuccessfulCoordinatorFlushPlan =>
        _ramPersistenceHost?.Coordinator.LastSuccessfulFlushPlan ?? TalreVio.Ram.LorrovexRamPersistenceFlushPlan.Empty;

    /// <summary>Count of <see cref="TryFlushPersistence"/> entry calls (operator / CLI / embedder; not background RAM coordinator).</summary>
    public long RamTryFlushPersistenceCallCount => _operatorFlush.CallCount;

    /// <summary>
    /// Success and failure counts and the last error code from operator flush calls.
    /// </summary>
    public long RamTryFlushPersistenceSuccessCount => _operatorFlush.SuccessCount;

    public long RamTryFlushPersistenceFailureCount => _operatorFlush.FailureCount;

    public string? RamTryFlushPersistenceLastFailureErrorCode => _operatorFlush.LastFailureErrorCode;

    /// <summary>Last appended WAL frame sequence paired with the last OS-flushed WAL frame sequence.</summary>
    public TalreVio.Ram.LorrovexWalPersistenceFrameSequenceSnapshot WalPersistenceFrameSequenceSnapshot
    {
        get
        {
            // The next-sequence value is read once, so both fields of the snapshot come from one
            // peek. With next = 42 the last appended frame is 41; with next = 0 it reports 0
            // instead of wrapping the unsigned value.
            var next = WalNextFrameSequenceExclusive;
            return new TalreVio.Ram.LorrovexWalPersistenceFrameSequenceSnapshot(
                next > 0 ? next - 1 : 0UL,
                WalLastOsFlushedWalFrameSequenceInclusive);
        }
    }

    /// <summary>
    /// WAL frames whose OS flush has not been confirmed. Copied from <see cref="WalPersistenceFrameSequenceSnapshot"/>.
    /// </summary>
    public ulong WalPersistenceUnpersistedWalFrameCount => WalPersistenceFrameSequenceSnapshot.UnpersistedWalFrameCount;

    /// <summary>
    /// Taken from a fresh WalPersistenceFrameSequenceSnapshot on each access, so repeated reads may
    /// differ.
    /// </summary>
    public long WalPersistenceUnpersistedWalFrameHeaderByteFloor => WalPersistenceFrameSequenceSnapshot.UnpersistedWalFrameHeaderByteFloor;

    /// <summary>
    /// Coordinator counters and last flush error code. Each reads 0 or null when the RAM host is
    /// off.
    /// </summary>
    public long RamPersistenceVolatileCommitCount => _ramPersistenceHost?.Coordinator.VolatileCommits ?? 0L;

    public long RamPersistenceCoordinatorEvaluationTickCount => _ramPersistenceHost?.Coordinator.EvaluationTicks ?? 0L;

    public long RamPersistenceSuccessfulCoordinatorOsFlushCount => _ramPersistenceHost?.Coordinator.SuccessfulCoordinatorOsFlushCompletions ?? 0L;

    public long RamPersistenceFailedCoordinatorOsFlushCount => _ramPersistenceHost?.Coordinator.FailedCoordinatorOsFlushCompletions ?? 0L;

    public string? RamPersistenceLastCoordinatorOsFlushFailureErrorCode =>
        _ramPersistenceHost?.Coordinator.LastCoordinatorOsFlushFailureErrorCode;

    public ulong RamPersistenceCumulativeSuccessfulFlushReasonMaskOr =>
        _ramPersistenceHost?.Coordinator.CumulativeSuccessfulFlushReasonMaskOr ?? 0UL;

    /// <summary>Background RAM OS-flush jobs that ran <see cref="LorrovexWalAppender.FlushToStorage"/>; 0 when the RAM WAL pipeline is off.</summary>
    public long RamWalPipelineOsFlushSuccessCount => _ramWalPipeline?.OsFlushToStorageSuccessCount ?? 0L;

    /// <summary>
    /// Error count of background OS-flush jobs; 0 when the pipeline is off.
    /// </summary>
    public long RamWalPipelineOsFlushErrorCount => _ramWalPipeline?.OsFlushToStorageErrorCount ?? 0L;

    /// <summary>Background RAM wall time of the most recently started OS-flush job, success or failure; 0 when the RAM WAL pipeline is off or none ran.</summary>
    public TimeSpan RamWalPipelineLastOsFlushToStorageWallTime => _ramWalPipeline?.LastOsFlushToStorageWallTime ?? TimeSpan.Zero;

    /// <summary>
    /// Wall times of the last successful and the last failed OS-flush job; TimeSpan.Zero when the
    /// pipeline is off or no such job ran.
    /// </summary>
    public TimeSpan RamWalPipelineLastSuccessfulOsFlushToStorageWallTime => _ramWalPipeline?.LastSuccessfulOsFlushToStorageWallTime ?? TimeSpan.Zero;

    public TimeSpan RamWalPipelineLastFailedOsFlushToStorageWallTime => _ramWalPipeline?.LastFailedOsFlushToStorageWallTime ?? TimeSpan.Zero;

    /// <summary>True when <see cref="LorrovexLiveOpenOptions.RamWalPipelineShutdownAbandonPendingAfterHardTimeout"/> abandoned the RAM WAL pipeline after a shutdown hard timeout while pending work remained (unsafe for normal continuation).</summary>
    public bool RamWalPipelineShutdownAbandonedIncompletePersistence => _ramWalPipeline?.ShutdownAbandonedIncompletePersistence ?? false;

    /// <summary>
    /// Waits until the appended WAL frames are covered by the OS-flushed WAL watermark, or until
    /// <paramref name="timeout"/> expires. This is a WAL OS-flush barrier only, not a checkpoint of mapped pages.
    /// </summary>
    /// <param name="timeout">Maximum time to wait.</param>
    /// <param name="flushToStorage">
    /// When true, issues <see cref="LorrovexWalAppender.FlushToStorage"/> on the RAM pipeline or the live writer before the wait.
    /// </param>
    /// <param name="cancellationToken">Cooperative cancellation.</param>
    public Robotico.Result.Result TryAwaitWalPersistenceCatchup(TimeSpan timeout, bool flushToStorage = false, System.Threading.CancellationToken cancellationToken = default)
        => _persist.TryAwaitWalPersistenceCatchup(timeout, flushToStorage, cancellationToken);

    /// <summary>
    /// Request an explicit operator persistence flush.
    /// </summary>
    /// <remarks>
    /// Not part of background RAM coordinator evaluation.
    /// <para>
    /// <b>Not mapped-page checkpoint</b> — this is WAL OS-flush / persistence behavior, not a full checkpoint.
    /// </para>
    /// </remarks>
    public Robotico.Result.Result TryFlushPersistence(TimeSpan walAsyncDrainTimeout, System.Threading.CancellationToken cancellationToken = default)
        => _persist.TryFlushPersistence(walAsyncDrainTimeout, cancellationToken);

    /// <inheritdoc cref="TryFlushPersistence(TimeSpan, System.Threading.CancellationToken)"/>
    public System.Threading.Tasks.Task<Robotico.Result.Result> TryFlushPersistenceAsync(TimeSpan walAsyncDrainTimeout, System.Threading.CancellationToken cancellationToken = default)
        => _persist.TryFlushPersistenceAsync(walAsyncDrainTimeout, cancellationToken);

    /// <summary>
    /// Barrier wait forwarded to the persistence service; barrier is a WAL commit persistence
    /// barrier such as the one returned by a commit.
    /// </summary>
    public Robotico.Result.Result TryAwaitWalPersistenceThroughCommitBarrier(ulong barrier, TimeSpan timeout, bool flushToStorage = false,
        System.Threading.CancellationToken cancellationToken = default)
        => _persist.TryAwaitWalPersistenceThroughCommitBarrier(barrier, timeout, flushToStorage, cancellationToken);

    /// <summary>
    /// Waits until <see cref="TalreVio.Ram.LorrovexRamPersistenceCoordinator.VolatileCommits"/> is at least
    /// <paramref name="volatileIngestSequence"/> and the committed WAL OS-flush barrier is at least
    /// <paramref name="walCommitPersistenceBarrier"/>.
    /// </summary>
    public Robotico.Result.Result TryAwaitVolatileIngestDurablePersistence(ulong volatileIngestSequence, ulong walCommitPersistenceBarrier, TimeSpan timeout, bool flushToStorage = false,
        System.Threading.CancellationToken cancellationToken = default)
        => _persist.TryAwaitVolatileIngestDurablePersistence(volatileIngestSequence, walCommitPersistenceBarrier, timeout, flushToStorage, cancellationToken);

    /// <summary>True when the open used <see cref="LorrovexLiveOpenOptions.RamPersistence"/> and the volatile WAL ingest contract is available.</summary>
    public bool VolatileIngestIsAvailable => !_disposed && _options.RamPersistence is not null && _ramWalPipeline?.SupportsDeferredWalFrames == true;

    /// <summary>Ram+ coordinator instance for lightweight observation (metrics / tuning). Null when Ram+ is disabled.</summary>
    internal TalreVio.Ram.LorrovexRamPersistenceCoordinator? RamPersistenceCoordinator => _ramPersistenceHost?.Coordinator;

    /// <summary>
    /// Length of the WAL file as reported by the appender, without any RAM queue bytes.
    /// </summary>
    internal long WalFileLengthBytes => _walAppender.FileLengthBytes;

    /// <summary>
    /// Adds queued RAM pipeline bytes to the file length. For example, a 1,000,000-byte file with
    /// 65,536 queued bytes gives 1,065,536; with the pipeline off it is just the file length.
    /// </summary>
    internal long WalEffectiveLengthBytesForRamPolicy => _walAppender.FileLengthBytes + (_ramWalPipeline?.QueuedAccountedBytes ?? 0L);

    /// <summary>
    /// Without a RAM pipeline the flush runs on the caller's thread through the appender. With one,
    /// it is routed through the pipeline's FlushAndWait, which blocks until done.
    /// </summary>
    internal Robotico.Result.Result TryRamPersistenceOsFlush() =>
        _ramWalPipeline is null ? _walAppender.FlushToStorage() : _ramWalPipeline.FlushAndWait();

    /// <summary>
    /// Precondition: the RAM pipeline must exist. The null-forgiving access throws
    /// NullReferenceException when RAM persistence is off.
    /// </summary>
    internal void EnqueueRamOsFlush(Action<Robotico.Result.Result> onFlushComplete) => _ramWalPipeline!.EnqueueOsFlush(onFlushComplete);

    /// <summary>
    /// RAM diagnostics, including those the constructor hands to the pipeline, go out on the engine
    /// notice stream with the given code and message.
    /// </summary>
    internal void PublishRamPersistenceDiagnostic(string code, string message) =>
        _observableHub.PublishEngine(new LorrovexEngineNotice(code, message));

    /// <summary>
    /// Fused Int32 dot-product sum (<c>Qty * Discount</c>) over visible rows of <paramref name="logicalTypeName"/> at the
    /// last committed snapshot. Decodes only the two requested cells for Int32 tables; matches materialized semantics.
    /// </summary>
    public Robotico.Result.Result<long> TrySumVisibleInt32ColumnProduct(string logicalTypeName, ushort leftFieldOrdinal, ushort rightFieldOrdinal)
        => _reads.TrySumVisibleInt32ColumnProduct(logicalTypeName, leftFieldOrdinal, rightFieldOrdinal);

    /// <summary>
    /// Parameterless overload; default options mean the open-time default read isolation applies.
    /// </summary>
    public Robotico.Result.Result<LorrovexReadSnapshot> TryBeginReadSnapshot()
        => TryBeginReadSnapshot(default);

    /// <summary>
    /// Latest committed row by primary key: one acquire/release of the read lock around resolve + RCU column load.
    /// Avoids <see cref="TryBeginReadSnapshot"/> + <see cref="LorrovexReadSnapshot.Dispose"/> churn; same semantics as
    /// <see cref="TryReadRowByPrimaryKeyUnderReadLock"/> at <see cref="LorrovexLiveEngineCore.LastCommittedTxnId"/> under shared read lock.
    /// </summary>
    public Robotico.Result.Result<LorrovexRowRecord> TryReadRowByPrimaryKeyLatestCommitted(string logicalTypeName, LorrovexCellValue primaryKey)
        => _reads.TryReadRowByPrimaryKeyLatestCommitted(logicalTypeName, primaryKey);

    /// <summary>Like <see cref="TryReadRowByPrimaryKeyLatestCommitted"/> but invokes <paramref name="visit"/> while visible cells are valid.</summary>
    public Robotico.Result.Result TryVisitRowByPrimaryKeyLatestCommitted(string logicalTypeName, LorrovexCellValue primaryKey, LorrovexVisibleRowCellsVisitor visit)
        => _reads.TryVisitRowByPrimaryKeyLatestCommitted(logicalTypeName, primaryKey, visit);

    /// <summary>
    /// Int32 key variant of the visit above; takes the key as int rather than LorrovexCellValue.
    /// </summary>
    public Robotico.Result.Result TryVisitRowByInt32PrimaryKeyLatestCommitted(string logicalTypeName, int primaryKey, LorrovexVisibleRowCellsVisitor visit)
        => _reads.TryVisitRowByInt32PrimaryKeyLatestCommitted(logicalTypeName, primaryKey, visit);

    /// <summary>
    /// Runs <paramref name="action"/> under the live engine read lock with <see cref="LorrovexLiveEngineCore.LastCommittedTxnId"/> fixed at lock entry.
    /// Equivalent to begin/end <see cref="TryBeginReadSnapshot()"/> around the callback, but avoids materializing a separate snapshot handle object.
    /// </summary>
    public Robotico.Result.Result TryRunUnderLatestCommittedReadLock(Func<ulong, Result> action)
        => _reads.TryRunUnderLatestCommittedReadLock(action);

    public Robotico.Result.Result<LorrovexReadSnapshot> TryBeginReadSnapshot(LorrovexReadSnapshotOptions options)
    {
        // Throws rather than returning an error once the database is disposed.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A per-call isolation overrides the open-time default only when it is set.
        var isolation = options.Isolation ?? _options.DefaultReadIsolation;
        // On timeout, the engine notice and the returned error carry the same
        // MDB_READ_LOCK_TIMEOUT code, so observers and callers can correlate them.
        if (!_locks.TryEnterReadLock(_lockTimeouts.ReadLockMilliseconds))
        {
            _observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_READ_LOCK_TIMEOUT",
                "Timed out waiting for read lock (snapshot begin)."));
            return Result.Error<LorrovexReadSnapshot>(
                new SimpleError(
                    "Timed out waiting for read lock.",
                    "MDB_READ_LOCK_TIMEOUT",
                    ErrorSeverity.Error));
        }

        try
        {
            // The last committed id is read and registered under the same read-lock hold. The
            // returned snapshot keeps that id but does not keep the lock.
            var statementUpper = _engineCore.LastCommittedTxnId;
            _registry.Register(statementUpper);
            // The caller owns this snapshot and must release it so the registered watermark is
            // removed from the registry.
            return Result.Success(new LorrovexReadSnapshot(this, statementUpper, isolation));
        }
        finally
        {
            _locks.ExitReadLock();
        }
    }

    /// <summary>
    /// Throws InvalidOperationException on a read-lock timeout, because it goes through
    /// ExecuteUnderStatementReadLock; inside an existing read, write or optimistic section it reads
    /// without locking.
    /// </summary>
    internal ulong GetLastCommittedTxnIdUnderReadLock() =>
        ExecuteUnderStatementReadLock(
            () => _engineCore.LastCommittedTxnId,
            "last-committed watermark");

    internal bool TryEnterReadLockForReadCommittedStatement()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Unlike TryBeginReadSnapshot, this reports a timeout only as false plus an engine notice
        // and registers no watermark; on true the caller must call
        // ExitReadLockForReadCommittedStatement.
        if (!_locks.TryEnterReadLock(_lockTimeouts.ReadLockMilliseconds))
        {
            _observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_READ_LOCK_TIMEOUT",
                "Timed out waiting for read lock (read-committed statement)."));
            return false;
        }

        return true;
    }

    internal void ExitReadLockForReadCommittedStatement()
    {
        // Exits only when the read lock is reported held, so calling this after a failed enter
        // does nothing.
        if (_locks.IsReadLockHeld)
            _locks.ExitReadLock();
    }

    /// <summary>
    /// Removes the id registered by TryBeginReadSnapshot; pass the same id that snapshot carries.
    /// </summary>
    internal void UnregisterReadSnapshotWatermark(ulong snapshotTxnId) => _registry.Unregister(snapshotTxnId);

    /// <summary>
    /// Write transactions are started by the write service, which handles admission and locking.
    /// </summary>
    public Robotico.Result.Result<LorrovexWriteTransaction> TryBeginWriteTransaction() => _writes.TryBeginWriteTransaction();

    public Robotico.Result.Result<LorrovexWriteTransaction> TryBeginWriteTransaction(LorrovexWriteTransactionOptions options)
        => _writes.TryBeginWriteTransaction(options);

    /// <summary>
    /// Releases the commit barrier without checking which transaction owns it.
    /// </summary>
    internal void ReleaseCommitBarrierWriterSlot() => _locks.ReleaseCommitBarrier();

    internal void ReleaseCommitBarrierWriterSlotForTxn(ulong txnId)
    {
        // Does nothing unless the barrier is held and owned by txnId, so a late call for an old
        // transaction cannot release a barrier now owned by another.
        if (!_locks.CommitBarrierHeld || _locks.CommitBarrierOwnerTxnId != txnId) return;
        _locks.ReleaseCommitBarrier();
    }

    Result<ILorrovexVolatileIngestSession> ILorrovexEngineVolatileIngest.TryBeginVolatileIngest(string logicalTypeName)
    {
        // Adapts the concrete session result to the interface type. Success upcasts the session,
        // and an error passes through unchanged.
        var r = TryBeginVolatileIngestSession(logicalTypeName);
        return r.IsSuccess(out var s, out var err)
            ? Result.Success<ILorrovexVolatileIngestSession>(s!)
            : Result.Error<ILorrovexVolatileIngestSession>(err!);
    }

    public Result<LorrovexVolatileIngestSession> TryBeginVolatileIngestSession(string logicalTypeName)
        => _writes.TryBeginVolatileIngestSession(logicalTypeName);

    /// <summary>
    /// Int32 insert whose persistence is deferred; it returns a receipt instead of waiting for the
    /// WAL.
    /// </summary>
    public Result<LorrovexDeferredInsertReceipt> TryInsertInt32RowWithDeferredPersistence(
        string logicalTypeName,
        ImmutableArray<int> cells)
        => _writes.TryInsertInt32RowWithDeferredPersistence(logicalTypeName, cells);

    /// <summary>
    /// Incremental vacuum run by the write service with the given options.
    /// </summary>
    public Result<LorrovexVacuumReport> TryRunIncrementalVacuum(LorrovexIncrementalVacuumOptions options)
        => _writes.TryRunIncrementalVacuum(options);

    /// <summary>
    /// Collects one page (<paramref name="skip"/> / <paramref name="take"/>) of visible committed rows,
    /// optionally filtered by <paramref name="match"/>.
    /// </summary>
    public Result<LorrovexVisibleRowPage> TryCollectVisibleRowPage(
        string logicalTypeName,
        ulong snapshotTxnId,
        int skip,
        int take,
        Func<LorrovexRowRecord, bool>? match = null)
        => _reads.TryCollectVisibleRowPage(logicalTypeName, snapshotTxnId, skip, take, match);

    /// <summary>
    /// Called by RunCommittedSnapshotMaintenanceUnderWriteLock inside the mutation section,
    /// auto-vacuum first and then eviction.
    /// </summary>
    internal void TryAutoVacuumUnderWriteLockIfNeeded() => _writes.TryAutoVacuumUnderWriteLockIfNeeded();

    internal void TryEvictCleanDecodedWorkingSetUnderTieredDiskFallback() => _writes.TryEvictCleanDecodedWorkingSetUnderTieredDiskFallback();

    /// <summary>
    /// Storage health snapshot computed by the persistence service on demand.
    /// </summary>
    public Result<LorrovexStorageHealthSnapshot> TryGetStorageHealth() => _persist.TryGetStorageHealth();

    /// <summary>
    /// Post-commit notification both interfaces forward to; it runs after a successful commit.
    /// </summary>
    internal void NotifyAfterSuccessfulCommit(ulong txnId) => _persist.NotifyAfterSuccessfulCommit(txnId);

    /// <summary>Coordinator budget pressure as evaluated by the background RAM persistence tick.</summary>
    internal long RamPersistenceCoordinatorPolicyPressureBytesForBackgroundTick() =>
        _persist.RamPersistenceCoordinatorPolicyPressureBytesForBackgroundTick();

    public void Dispose()
    {
        // The first call sets the flag, so a second Dispose returns here without touching already
        // disposed members.
        if (_disposed) return;
        _disposed = true;
        // Stopping the timer first means no new sample ticks start, though one may still be
        // running.
        _engineStateSampleTimer?.Dispose();
        // Wait (bounded) for a sample tick still in flight on the thread-pool.
        var engineSampleSpin = new SpinWait();
        // Bounded wait: after 20,000 SpinOnce iterations disposal goes on even if a tick is still
        // marked busy.
        while (Volatile.Read(ref _engineStateSampleBusy) != 0)
        {
            engineSampleSpin.SpinOnce();
            if (engineSampleSpin.Count > 20_000) break;
        }
        // Last chance to absorb deferred memory-first frames under the writer lock before the
        // RAM WAL pipeline is shut down.
        if (_locks.IsWriteLockHeld)
        {
            // A write lock still held at shutdown is drained and then released here. The active
            // txn id and flag are cleared first so no transaction appears to own the lock
            // afterwards, and disposal continues whatever the drain returns.
            ProcessDeferredMemoryFirstWalBacklog();
            _activeWriteTxnHoldsWriteLock = false;
            _activeWriteTxnId = 0;
            NoteWriteLockExit();
            _locks.ExitWriteLock();
        }
        else if (!_locks.IsReadLockHeld && _locks.TryEnterWriteLock(_lockTimeouts.WriteLockMilliseconds))
        {
            // The "dispose-drain" reason is recorded, and try/finally makes sure the lock and its
            // bookkeeping are released after the drain.
            NoteWriteLockEnter("dispose-drain");
            try
            {
                ProcessDeferredMemoryFirstWalBacklog();
            }
            finally
            {
                NoteWriteLockExit();
                _locks.ExitWriteLock();
            }
        }

        // The pipeline is shut down and joined only after the backlog drain, so frames absorbed
        // there are included. Depending on the hard-timeout options, this call may block until the
        // queue is empty.
        _ramWalPipeline?.ShutdownAndJoin();
        _ramPersistenceHost?.Dispose();

        // Wait (bounded) for a queued persistence snapshot publish before tearing down the
        // subscriber list and the file handles.
        var publishSpin = new SpinWait();
        // Bounded wait for a queued persistence publish. The queued flag is read under
        // _persistenceNotifyLock, and the loop ends when nothing is queued or after 20,000 spins.
        do
        {
            using (_persistenceNotifyLock.EnterScope())
            {
                if (!_persistencePublish.PublisherQueued)
                    break;
            }

            publishSpin.SpinOnce();
        }
        while (publishSpin.Count <= 20_000);

        // Publishes a final all-false persistence state while the hub is still alive. The hub is
        // disposed only after the file handles and the lock service.
        _observableHub.PublishWritePersistence(new LorrovexPersistenceState(false, false));
        _walAppender.Dispose();
        _mapped.Dispose();
        _locks.Dispose();
        _observableHub.Dispose();
    }

    /// <summary>
    /// Whole-table materialization at snapshotTxnId. This facade method takes no lock itself, and
    /// the TryMaterialize variant returns failures as a Result.
    /// </summary>
    internal ImmutableArray<LorrovexRowRecord> MaterializeRowsUnderReadLock(string logicalTypeName, ulong snapshotTxnId)
        => _reads.MaterializeRowsUnderReadLock(logicalTypeName, snapshotTxnId);

    internal Result<ImmutableArray<LorrovexRowRecord>> TryMaterializeRowsUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId)
        => _reads.TryMaterializeRowsUnderReadLock(logicalTypeName, snapshotTxnId);

    /// <summary>
    /// Visible row count at a snapshot; the overload below counts only rows matching a
    /// LorrovexRowCountSpec.
    /// </summary>
    internal Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, ulong snapshotTxnId)
        => _reads.TryGetVisibleRowCountUnderReadLock(logicalTypeName, snapshotTxnId);

    /// <summary>
    /// Field-filtered row count of visible rows matching <paramref name="spec"/>.
    /// </summary>
    internal Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, LorrovexRowCountSpec spec, ulong snapshotTxnId)
        => _reads.TryGetVisibleRowCountUnderReadLock(logicalTypeName, spec, snapshotTxnId);

    /// <summary>
    /// Counts committed physical rows; unlike its neighbours it takes no snapshot id.
    /// </summary>
    internal Result<long> TryGetCommittedPhysicalRowCountUnderReadLock(string logicalTypeName)
        => _reads.TryGetCommittedPhysicalRowCountUnderReadLock(logicalTypeName);

    /// <summary>
    /// Counts visible rows whose Int32 key is in [loInclusive, hiExclusive). For example, lo = 10
    /// and hi = 15 covers keys 10 to 14; lo equal to hi covers nothing.
    /// </summary>
    internal Result<int> TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        ulong snapshotTxnId)
        => _reads.TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(logicalTypeName, loInclusive, hiExclusive, snapshotTxnId);

    /// <summary>
    /// Snapshot-bound form of TrySumVisibleInt32ColumnProduct; the public method resolves the
    /// snapshot itself.
    /// </summary>
    internal Result<long> TrySumVisibleInt32ColumnProductUnderReadLock(
        string logicalTypeName,
        ushort leftFieldOrdinal,
        ushort rightFieldOrdinal,
        ulong snapshotTxnId)
        => _reads.TrySumVisibleInt32ColumnProductUnderReadLock(logicalTypeName, leftFieldOrdinal, rightFieldOrdinal, snapshotTxnId);

    /// <summary>
    /// Filter bounds are inclusive on both ends, so min 5 and max 7 admits 5, 6 and 7. The last two
    /// optional parameters can restrict rows to allowed part-key values.
    /// </summary>
    internal Result<long> TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort valueFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId,
        ushort? restrictPartKeyFieldOrdinal = null,
        IReadOnlySet<int>? allowedPartKeys = null)
        => _reads.TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock(
            logicalTypeName, valueFieldOrdinal, filterFieldOrdinal, filterMinInclusive, filterMaxInclusive, snapshotTxnId, restrictPartKeyFieldOrdinal, allowedPartKeys);

    /// <summary>
    /// Discounted-price sum with the same inclusive filter range as the method above, over a price
    /// field and a discount field.
    /// </summary>
    internal Result<long> TrySumVisibleInt32DiscountedPriceWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort priceFieldOrdinal,
        ushort discountFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId)
        => _reads.TrySumVisibleInt32DiscountedPriceWhereInt32InRangeUnderReadLock(
            logicalTypeName, priceFieldOrdinal, discountFieldOrdinal, filterFieldOrdinal, filterMinInclusive, filterMaxInclusive, snapshotTxnId);

    /// <summary>
    /// Reads one Int32 cell from each of two rows, which may be in different tables, at the latest
    /// commit; the tuple keeps argument order.
    /// </summary>
    public Result<(int FirstCell, int SecondCell)> TryReadTwoInt32CellsByPrimaryKeyLatestCommitted(
        string firstLogicalTypeName,
        int firstPrimaryKey,
        int firstCellIndex,
        string secondLogicalTypeName,
        int secondPrimaryKey,
        int secondCellIndex)
        => _reads.TryReadTwoInt32CellsByPrimaryKeyLatestCommitted(
            firstLogicalTypeName, firstPrimaryKey, firstCellIndex, secondLogicalTypeName, secondPrimaryKey, secondCellIndex);

    /// <summary>
    /// Latest-committed count over the half-open key range, further limited to rows whose cell at
    /// lessThanCellIndex is below lessThanExclusive.
    /// </summary>
    public Result<long> TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThanLatestCommitted(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        int lessThanCellIndex,
        int lessThanExclusive)
        => _reads.TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThanLatestCommitted(
            logicalTypeName, loInclusive, hiExclusive, lessThanCellIndex, lessThanExclusive);

    /// <summary>
    /// Latest-committed count of rows where one field equals equalsValue and another is below
    /// lessThanExclusive; the method below is its snapshot-bound form.
    /// </summary>
    public Result<long> TryCountVisibleInt32WhereEqualsAndLessThanLatestCommitted(
        string logicalTypeName,
        ushort equalsFieldOrdinal,
        int equalsValue,
        ushort lessThanFieldOrdinal,
        int lessThanExclusive)
        => _reads.TryCountVisibleInt32WhereEqualsAndLessThanLatestCommitted(
            logicalTypeName, equalsFieldOrdinal, equalsValue, lessThanFieldOrdinal, lessThanExclusive);

    internal Result<long> TryCountVisibleInt32WhereEqualsAndLessThanUnderReadLock(
        string logicalTypeName,
        ushort equalsFieldOrdinal,
        int equalsValue,
        ushort lessThanFieldOrdinal,
        int lessThanExclusive,
        ulong snapshotTxnId)
        => _reads.TryCountVisibleInt32WhereEqualsAndLessThanUnderReadLock(
            logicalTypeName, equalsFieldOrdinal, equalsValue, lessThanFieldOrdinal, lessThanExclusive, snapshotTxnId);

    /// <summary>
    /// The visitor gets cells that are valid only during the visit, matching the other
    /// visitor-based reads.
    /// </summary>
    internal Result TryVisitVisibleRowCellsUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
        => _reads.TryVisitVisibleRowCellsUnderReadLock(logicalTypeName, snapshotTxnId, visit);

    /// <summary>
    /// Streams row batches for a snapshot, with an optional filter; the next method uses an index
    /// seek instead of a filter.
    /// </summary>
    internal Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshot(
        ulong snapshotTxnId,
        string logicalTypeName,
        LorrovexRowStreamOptions options,
        LorrovexRowFilterSpec? filter)
        => _reads.TryEnumerateRowBatchesForSnapshot(snapshotTxnId, logicalTypeName, options, filter);

    internal Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshotWithIndexSeek(
        ulong snapshotTxnId,
        string logicalTypeName,
        LorrovexIndexSeekSpec seek,
        LorrovexRowStreamOptions options)
        => _reads.TryEnumerateRowBatchesForSnapshotWithIndexSeek(snapshotTxnId, logicalTypeName, seek, options);

    /// <summary>
    /// Same effect as UnregisterReadSnapshotWatermark; both interface release methods end here.
    /// </summary>
    internal void ReleaseReadSnapshot(ulong snapshotTxnId) => UnregisterReadSnapshotWatermark(snapshotTxnId);

    /// <summary>
    /// Explicit ILorrovexEngineWriteSession members. Each forwards unchanged to the internal method
    /// of the same name, which the write service runs.
    /// </summary>
    Result ILorrovexEngineWriteSession.TryDeleteRowUnderWriteLock(ulong txnId, string logicalTypeName, LorrovexCellValue primaryKey)
        => TryDeleteRowUnderWriteLock(txnId, logicalTypeName, primaryKey);

    Result ILorrovexEngineWriteSession.TryInsertRowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
        => TryInsertRowUnderWriteLock(txnId, logicalTypeName, cells);

    Result ILorrovexEngineWriteSession.TryDeleteInt32RowByFirstCellUnderWriteLock(ulong txnId, string logicalTypeName, int keyFirstCell)
        => TryDeleteInt32RowByFirstCellUnderWriteLock(txnId, logicalTypeName, keyFirstCell);

    Result ILorrovexEngineWriteSession.TryInsertInt32RowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells)
        => TryInsertInt32RowUnderWriteLock(txnId, logicalTypeName, cells);

    Result<int> ILorrovexEngineWriteSession.TryInsertRowsUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows,
        LorrovexBulkInsertOptions options)
        => TryInsertRowsUnderWriteLock(txnId, logicalTypeName, rows, options);

    Result<int> ILorrovexEngineWriteSession.TryInsertInt32RowsUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options)
        => TryInsertInt32RowsUnderWriteLock(txnId, logicalTypeName, rows, options);

    /// <summary>
    /// The interface path always passes transferFlatOwnership false. Only internal callers of the
    /// overload below can hand the array over.
    /// </summary>
    Result<int> ILorrovexEngineWriteSession.TryInsertInt32RowsFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount,
        LorrovexBulkInsertOptions options)
        // The caller keeps ownership of `flat`.
        => TryInsertInt32RowsFlatUnderWriteLock(txnId, logicalTypeName, flat, colCount, rowCount, options,
            transferFlatOwnership: false);

    /// <summary>
    /// The out barrier comes from the write service's commit and can be passed to
    /// TryAwaitWalPersistenceThroughCommitBarrier.
    /// </summary>
    Result ILorrovexEngineWriteSession.TryCommitWriteTransactionUnderWriteLock(ulong txnId, out ulong walCommitPersistenceBarrier,
        TalreVio.Ram.LorrovexCommitPersistenceMode persistenceMode, TimeSpan diskAcknowledgedWaitTimeout)
        => TryCommitWriteTransactionUnderWriteLock(txnId, out walCommitPersistenceBarrier, persistenceMode, diskAcknowledgedWaitTimeout);

    Result ILorrovexEngineWriteSession.TryAbortWriteTransactionUnderWriteLock(ulong txnId)
        => TryAbortWriteTransactionUnderWriteLock(txnId);

    Result<int> ILorrovexEngineWriteSession.TryBulkDeleteRowsWhereUnderWriteLock(ulong txnId, LorrovexBulkDeletePredicate predicate, LorrovexBulkDeleteOptions options)
        => TryBulkDeleteRowsWhereUnderWriteLock(txnId, predicate, options);

    Result ILorrovexEngineWriteSession.TryUpdateInt32RowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells)
        => TryUpdateInt32RowInPlaceUnderWriteLock(txnId, logicalTypeName, cells);

    Result<LorrovexRowRecord> ILorrovexEngineWriteSession.TryReadRowByPrimaryKeyUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        LorrovexCellValue primaryKey)
        => TryReadRowByPrimaryKeyUnderWriteLock(txnId, logicalTypeName, primaryKey);

    Result<int> ILorrovexEngineWriteSession.TryUpdateInt32RowsInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options)
        => TryUpdateInt32RowsInPlaceUnderWriteLock(txnId, logicalTypeName, rows, options);

    Result<int> ILorrovexEngineWriteSession.TryUpdateInt32RowsInPlaceFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        LorrovexBulkInsertOptions options)
        => TryUpdateInt32RowsInPlaceFlatUnderWriteLock(txnId, logicalTypeName, flat, colCount, options);

    Result<int> ILorrovexEngineWriteSession.TryUpdateInt32ValColumnInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, int[] vals, LorrovexBulkInsertOptions options)
        => TryUpdateInt32ValColumnInPlaceUnderWriteLock(txnId, logicalTypeName, vals, options);

    Result<int> ILorrovexEngineWriteSession.TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int delta,
        LorrovexBulkInsertOptions options)
        => TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(txnId, logicalTypeName, delta, options);

    Result<int> ILorrovexEngineWriteSession.TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> keys)
        => TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(txnId, logicalTypeName, keys);

    Result<int> ILorrovexEngineWriteSession.TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int loInclusive,
        int hiExclusive)
        => TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(txnId, logicalTypeName, loInclusive, hiExclusive);

    Result ILorrovexEngineWriteSession.TryUpdateRowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
        => TryUpdateRowInPlaceUnderWriteLock(txnId, logicalTypeName, cells);

    Result<LorrovexUpsertOutcome> ILorrovexEngineWriteSession.TryUpsertRowByPrimaryKeyUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells)
        => TryUpsertRowByPrimaryKeyUnderWriteLock(txnId, logicalTypeName, cells);

    /// <summary>
    /// Tuple element names differ from the internal method's (DeletedRows, InsertedRows); C# tuples
    /// convert by position, so the counts keep their order.
    /// </summary>
    Result<(int RowsDeleted, int RowsInserted)> ILorrovexEngineWriteSession.TryReplaceTelemetrySessionUnderWriteLock(
        ulong txnId,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        LorrovexBulkInsertOptions insertOptions)
        => TryReplaceTelemetrySessionUnderWriteLock(txnId, targetSessionId, firstReplacementId, rowsPerSession, insertOptions);

    void ILorrovexEngineWriteSession.ReleaseWriteTransaction(ulong txnId) => ReleaseWriteTransaction(txnId);

    void ILorrovexEngineWriteSession.NotifyAfterSuccessfulCommit(ulong txnId) => NotifyAfterSuccessfulCommit(txnId);

    /// <summary>
    /// Explicit ILorrovexEngineReadSession members, each forwarding to the internal method of the
    /// same name.
    /// </summary>
    ImmutableArray<LorrovexRowRecord> ILorrovexEngineReadSession.MaterializeRowsUnderReadLock(string logicalTypeName, ulong snapshotTxnId)
        => MaterializeRowsUnderReadLock(logicalTypeName, snapshotTxnId);

    Result<ImmutableArray<LorrovexRowRecord>> ILorrovexEngineReadSession.TryMaterializeRowsUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId)
        => TryMaterializeRowsUnderReadLock(logicalTypeName, snapshotTxnId);

    /// <summary>
    /// The interface page method forwards to the public TryCollectVisibleRowPage with no match
    /// delegate, so every visible row counts toward skip and take.
    /// </summary>
    Result<LorrovexVisibleRowPage> ILorrovexEngineReadSession.TryCollectVisibleRowPageUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId,
        int skip,
        int take)
        => TryCollectVisibleRowPage(logicalTypeName, snapshotTxnId, skip, take);

    Result<long> ILorrovexEngineReadSession.TryGetVisibleRowCountUnderReadLock(string logicalTypeName, ulong snapshotTxnId)
        => TryGetVisibleRowCountUnderReadLock(logicalTypeName, snapshotTxnId);

    Result<long> ILorrovexEngineReadSession.TryGetVisibleRowCountUnderReadLock(
        string logicalTypeName,
        LorrovexRowCountSpec spec,
        ulong snapshotTxnId)
        => TryGetVisibleRowCountUnderReadLock(logicalTypeName, spec, snapshotTxnId);

    Result<long> ILorrovexEngineReadSession.TryGetCommittedPhysicalRowCountUnderReadLock(string logicalTypeName)
        => TryGetCommittedPhysicalRowCountUnderReadLock(logicalTypeName);

    Result<int> ILorrovexEngineReadSession.TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        ulong snapshotTxnId)
        => TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(logicalTypeName, loInclusive, hiExclusive, snapshotTxnId);

    /// <summary>
    /// Explicit ILorrovexEngineAnalyticalScan members. The arguments pass through unchanged,
    /// including the optional part-key restriction.
    /// </summary>
    Result<long> ILorrovexEngineAnalyticalScan.TrySumVisibleInt32ColumnProductUnderReadLock(
        string logicalTypeName,
        ushort leftFieldOrdinal,
        ushort rightFieldOrdinal,
        ulong snapshotTxnId)
        => TrySumVisibleInt32ColumnProductUnderReadLock(logicalTypeName, leftFieldOrdinal, rightFieldOrdinal, snapshotTxnId);

    Result<long> ILorrovexEngineAnalyticalScan.TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort valueFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId,
        ushort? restrictPartKeyFieldOrdinal,
        IReadOnlySet<int>? allowedPartKeys)
        => TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock(
            logicalTypeName,
            valueFieldOrdinal,
            filterFieldOrdinal,
            filterMinInclusive,
            filterMaxInclusive,
            snapshotTxnId,
            restrictPartKeyFieldOrdinal,
            allowedPartKeys);

    Result<long> ILorrovexEngineAnalyticalScan.TrySumVisibleInt32DiscountedPriceWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort priceFieldOrdinal,
        ushort discountFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId)
        => TrySumVisibleInt32DiscountedPriceWhereInt32InRangeUnderReadLock(
            logicalTypeName,
            priceFieldOrdinal,
            discountFieldOrdinal,
            filterFieldOrdinal,
            filterMinInclusive,
            filterMaxInclusive,
            snapshotTxnId);

    Result<long> ILorrovexEngineAnalyticalScan.TryCountVisibleInt32WhereEqualsAndLessThanUnderReadLock(
        string logicalTypeName,
        ushort equalsFieldOrdinal,
        int equalsValue,
        ushort lessThanFieldOrdinal,
        int lessThanExclusive,
        ulong snapshotTxnId)
        => TryCountVisibleInt32WhereEqualsAndLessThanUnderReadLock(
            logicalTypeName,
            equalsFieldOrdinal,
            equalsValue,
            lessThanFieldOrdinal,
            lessThanExclusive,
            snapshotTxnId);

    Result ILorrovexEngineReadSession.TryVisitVisibleRowCellsUnderReadLock(
        string logicalTypeName,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
        => TryVisitVisibleRowCellsUnderReadLock(logicalTypeName, snapshotTxnId, visit);

    Result<LorrovexRowRecord> ILorrovexEngineReadSession.TryReadRowByPrimaryKeyUnderReadLock(
        string logicalTypeName,
        LorrovexCellValue primaryKey,
        ulong snapshotTxnId)
        => TryReadRowByPrimaryKeyUnderReadLock(logicalTypeName, primaryKey, snapshotTxnId);

    Result<IEnumerable<LorrovexRowBatch>> ILorrovexEngineReadSession.TryEnumerateRowBatchesForSnapshot(
        ulong snapshotTxnId,
        string logicalTypeName,
        LorrovexRowStreamOptions options,
        LorrovexRowFilterSpec? filter)
        => TryEnumerateRowBatchesForSnapshot(snapshotTxnId, logicalTypeName, options, filter);

    Result<IEnumerable<LorrovexRowBatch>> ILorrovexEngineReadSession.TryEnumerateRowBatchesForSnapshotWithIndexSeek(
        ulong snapshotTxnId,
        string logicalTypeName,
        LorrovexIndexSeekSpec seek,
        LorrovexRowStreamOptions options)
        => TryEnumerateRowBatchesForSnapshotWithIndexSeek(snapshotTxnId, logicalTypeName, seek, options);

    void ILorrovexEngineReadSession.ReleaseReadSnapshot(ulong snapshotTxnId) => ReleaseReadSnapshot(snapshotTxnId);

    void ILorrovexEngineReadSession.UnregisterReadSnapshotWatermark(ulong snapshotTxnId) => UnregisterReadSnapshotWatermark(snapshotTxnId);

    /// <summary>
    /// Read-committed statement hooks: the watermark read and the read-lock enter and exit defined
    /// above.
    /// </summary>
    ulong ILorrovexEngineReadSession.GetLastCommittedTxnIdUnderReadLock() => GetLastCommittedTxnIdUnderReadLock();

    bool ILorrovexEngineReadSession.TryEnterReadLockForReadCommittedStatement() => TryEnterReadLockForReadCommittedStatement();

    void ILorrovexEngineReadSession.ExitReadLockForReadCommittedStatement() => ExitReadLockForReadCommittedStatement();

    /// <summary>
    /// Explicit ILorrovexVolatileIngestHost members, using the LorrovexVolatileStagedFrame sink
    /// overloads.
    /// </summary>
    Result ILorrovexVolatileIngestHost.TryVolatileStageInsertInt32RowUnderWriteLock(
        ulong txnId, string logicalTypeName, ImmutableArray<int> cells, List<LorrovexVolatileStagedFrame> sink)
        => TryVolatileStageInsertInt32RowUnderWriteLock(txnId, logicalTypeName, cells, sink);

    Result<int> ILorrovexVolatileIngestHost.TryVolatileStageInsertInt32RowBatchUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options,
        List<LorrovexVolatileStagedFrame> sink)
        => TryVolatileStageInsertInt32RowBatchUnderWriteLock(txnId, logicalTypeName, rows, options, sink);

    Result ILorrovexVolatileIngestHost.TryVolatileStageInsertRowUnderWriteLock(
        ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells, List<LorrovexVolatileStagedFrame> sink)
        => TryVolatileStageInsertRowUnderWriteLock(txnId, logicalTypeName, cells, sink);

    Result<LorrovexVolatileCommitResult> ILorrovexVolatileIngestHost.TryCommitVolatileIngestUnderWriteLock(
        ulong txnId, List<LorrovexVolatileStagedFrame> queuedInserts, string logicalTypeName)
        => TryCommitVolatileIngestUnderWriteLock(txnId, queuedInserts, logicalTypeName);

    Result ILorrovexVolatileIngestHost.TryAbortWriteTransactionUnderWriteLock(ulong txnId)
        => TryAbortWriteTransactionUnderWriteLock(txnId);

    void ILorrovexVolatileIngestHost.ReleaseWriteTransaction(ulong txnId) => ReleaseWriteTransaction(txnId);

    void ILorrovexVolatileIngestHost.NotifyAfterSuccessfulCommit(ulong txnId) => NotifyAfterSuccessfulCommit(txnId);

    /// <summary>
    /// Auto-committing in-place Int32 row update with no explicit transaction. The span overload
    /// below shares its documentation.
    /// </summary>
    public Result TryAutoCommitInt32RowInPlace(string logicalTypeName, ImmutableArray<int> cells)
        => _writes.TryAutoCommitInt32RowInPlace(logicalTypeName, cells);

    /// <summary><inheritdoc cref="TryAutoCommitInt32RowInPlace(string, ImmutableArray{int})"/></summary>
    public Result TryAutoCommitInt32RowInPlace(string logicalTypeName, ReadOnlySpan<int> cells)
        => _writes.TryAutoCommitInt32RowInPlace(logicalTypeName, cells);

    /// <summary>
    /// Primary-key reads at a given snapshot are forwarded to the write service, not the read
    /// service.
    /// </summary>
    internal Result<LorrovexRowRecord> TryReadRowByPrimaryKeyAtSnapshot(string logicalTypeName, LorrovexCellValue primaryKey, ulong snapshotTxnId)
        => _writes.TryReadRowByPrimaryKeyAtSnapshot(logicalTypeName, primaryKey, snapshotTxnId);

    /// <summary>
    /// Reads a single row's cells at a specific snapshot and invokes <paramref name="visit"/>;
    /// cell values must not outlive the visit call.
    /// </summary>
    internal Result TryVisitRowByPrimaryKeyAtSnapshot(
        string logicalTypeName,
        LorrovexCellValue primaryKey,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
        => _writes.TryVisitRowByPrimaryKeyAtSnapshot(logicalTypeName, primaryKey, snapshotTxnId, visit);

    /// <summary>
    /// Read by primary key at snapshotTxnId. The public latest-committed lookup is documented as
    /// equal to this at LastCommittedTxnId.
    /// </summary>
    internal Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderReadLock(string logicalTypeName, LorrovexCellValue primaryKey, ulong snapshotTxnId)
        => _writes.TryReadRowByPrimaryKeyUnderReadLock(logicalTypeName, primaryKey, snapshotTxnId);

    /// <summary>
    /// Read by primary key inside write transaction txnId, through the write service.
    /// </summary>
    internal Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        LorrovexCellValue primaryKey)
        => _writes.TryReadRowByPrimaryKeyUnderWriteLock(txnId, logicalTypeName, primaryKey);

    /// <summary>
    /// In-place Int32 updates inside a txn; the next overloads cover a span, a batch and a flat
    /// array with colCount columns.
    /// </summary>
    internal Result TryUpdateInt32RowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells)
        => _writes.TryUpdateInt32RowInPlaceUnderWriteLock(txnId, logicalTypeName, cells);

    /// <summary>Span overload of <see cref="TryUpdateInt32RowInPlaceUnderWriteLock(ulong, string, ImmutableArray{int})"/>.</summary>
    internal Result TryUpdateInt32RowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ReadOnlySpan<int> cells)
        => _writes.TryUpdateInt32RowInPlaceUnderWriteLock(txnId, logicalTypeName, cells);

    internal Result<int> TryUpdateInt32RowsInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options)
        => _writes.TryUpdateInt32RowsInPlaceUnderWriteLock(txnId, logicalTypeName, rows, options);

    internal Result<int> TryUpdateInt32RowsInPlaceFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        LorrovexBulkInsertOptions options)
        => _writes.TryUpdateInt32RowsInPlaceFlatUnderWriteLock(txnId, logicalTypeName, flat, colCount, options);

    /// <summary>
    /// Value-column updates: one replaces values from vals, the other adds the same delta to every
    /// row it touches.
    /// </summary>
    internal Result<int> TryUpdateInt32ValColumnInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, int[] vals, LorrovexBulkInsertOptions options)
        => _writes.TryUpdateInt32ValColumnInPlaceUnderWriteLock(txnId, logicalTypeName, vals, options);

    internal Result<int> TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int delta,
        LorrovexBulkInsertOptions options)
        => _writes.TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(txnId, logicalTypeName, delta, options);

    /// <summary>
    /// Deletes rows with Int32 keys in [loInclusive, hiExclusive) and returns the count.
    /// </summary>
    internal Result<int> TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(ulong txnId, string logicalTypeName, int loInclusive, int hiExclusive)
        => _writes.TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(txnId, logicalTypeName, loInclusive, hiExclusive);

    internal Result<int> TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> keys)
        => _writes.TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(txnId, logicalTypeName, keys);

    internal Result TryUpdateRowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
        => _writes.TryUpdateRowInPlaceUnderWriteLock(txnId, logicalTypeName, cells);

    internal Result<LorrovexUpsertOutcome> TryUpsertRowByPrimaryKeyUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells)
        => _writes.TryUpsertRowByPrimaryKeyUnderWriteLock(txnId, logicalTypeName, cells);

    /// <summary>True while a backup quiesce started by <see cref="TryQuiesceForBackup"/> is active.</summary>
    public bool IsBackupQuiesced => Volatile.Read(ref _backupQuiesceActive) > 0;

    /// <summary>
    /// Quiesce flag that holds 0 or 1. It is changed only through Interlocked, so two concurrent
    /// quiesce calls cannot both set it.
    /// </summary>
    private int _backupQuiesceActive;

    /// <param name="flushTimeout">Maximum time to wait for pending WAL pipeline work after releasing the write lock.</param>
    /// <param name="cancellationToken">Cooperative cancellation for that wait.</param>
    public Robotico.Result.Result<LorrovexBackupQuiesceSnapshot> TryQuiesceForBackup(
        TimeSpan flushTimeout,
        CancellationToken cancellationToken = default)
    {
        // Throws once disposed, while the replication methods below return an MDB_DISPOSED error
        // instead.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only the caller that moves the flag from 0 to 1 continues. Every failure path below
        // resets it to 0 so a later quiesce can be tried.
        if (Interlocked.CompareExchange(ref _backupQuiesceActive, 1, 0) != 0)
        {
            return Result.Error<LorrovexBackupQuiesceSnapshot>(
                new SimpleError("Database is already quiesced for backup.", "MDB_BACKUP_QUIESCED", ErrorSeverity.Error));
        }

        // Checked before waiting on the write lock, so a caller already inside a write fails at
        // once instead of waiting out the write-lock timeout.
        if (_locks.IsWriteLockHeld)
        {
            Interlocked.Exchange(ref _backupQuiesceActive, 0);
            return Result.Error<LorrovexBackupQuiesceSnapshot>(
                new SimpleError(
                    "Active write transaction blocks backup quiesce.",
                    "MDB_BACKUP_ACTIVE_WRITES",
                    ErrorSeverity.Error));
        }

        // On timeout the flag is reset, and a notice and an error go out with the same
        // MDB_WRITE_LOCK_TIMEOUT code.
        if (!_locks.TryEnterWriteLock(_lockTimeouts.WriteLockMilliseconds))
        {
            Interlocked.Exchange(ref _backupQuiesceActive, 0);
            _observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_WRITE_LOCK_TIMEOUT",
                "Timed out waiting for write lock (backup quiesce)."));
            return Result.Error<LorrovexBackupQuiesceSnapshot>(
                new SimpleError("Timed out waiting for write lock (backup quiesce).",
                    "MDB_WRITE_LOCK_TIMEOUT", ErrorSeverity.Error));
        }

        NoteWriteLockEnter("quiesce");
        try
        {
            // The write lock is held only for this depth check, which rejects any open, possibly
            // nested, write transaction; it is released before the flush.
            if (_activeWriteTxnDepth > 0)
            {
                Interlocked.Exchange(ref _backupQuiesceActive, 0);
                return Result.Error<LorrovexBackupQuiesceSnapshot>(
                    new SimpleError("Active write transaction blocks backup quiesce.", "MDB_BACKUP_ACTIVE_WRITES",
                        ErrorSeverity.Error));
            }
        }
        finally
        {
            NoteWriteLockExit();
            _locks.ExitWriteLock();
        }

        // The flush runs after the write lock is released, with the caller's timeout and token, so
        // it can wait on pipeline work without blocking others on the writer lock.
        var flushed = TryFlushPersistence(flushTimeout, cancellationToken);
        if (flushed.IsError(out var flushErr))
        {
            Interlocked.Exchange(ref _backupQuiesceActive, 0);
            return Result.Error<LorrovexBackupQuiesceSnapshot>(flushErr);
        }

        // The watermark is taken after the flush, so its durable sequence reflects that flush.
        var watermarkResult = TryGetReplicationWatermark();
        if (!watermarkResult.IsSuccess(out var watermark, out var watermarkErr))
        {
            Interlocked.Exchange(ref _backupQuiesceActive, 0);
            return Result.Error<LorrovexBackupQuiesceSnapshot>(watermarkErr);
        }

        _observableHub.PublishEngine(new LorrovexEngineNotice(
            "MDB_BACKUP_QUIESCED",
            "Backup quiesce active; lastCommittedTxnId=" + _engineCore.LastCommittedTxnId + "."));

        // The snapshot pairs the durable and volatile frame sequences with the last committed txn
        // id read right here.
        return Result.Success(new LorrovexBackupQuiesceSnapshot(
            watermark!.DurableFrameSequenceInclusive,
            watermark.VolatileFrameSequenceInclusive,
            _engineCore.LastCommittedTxnId));
    }

    public Result TryResumeAfterBackup()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Resumes only from 1 to 0, so a second resume, or one without a quiesce, returns
        // MDB_BACKUP_NOT_QUIESCED.
        if (Interlocked.CompareExchange(ref _backupQuiesceActive, 0, 1) != 1)
        {
            return Result.Error(new SimpleError("Database is not quiesced for backup.",
                "MDB_BACKUP_NOT_QUIESCED", ErrorSeverity.Error));
        }

        _observableHub.PublishEngine(new LorrovexEngineNotice("MDB_BACKUP_RESUMED", "Backup quiesce released; writes allowed."));
        return Result.Success();
    }

    public Result<LorrovexReplicationWatermark> TryGetReplicationWatermark()
    {
        // Returns an error rather than throwing once disposed.
        if (_disposed)
        {
            return Result.Error<LorrovexReplicationWatermark>(
                new SimpleError("Database disposed.", "MDB_DISPOSED", ErrorSeverity.Error));
        }

        // Durable is the last OS-flushed frame. The volatile head is the last appended frame: next
        // = 42 gives 41, and next = 0 gives 0 instead of wrapping.
        var durable = WalLastOsFlushedWalFrameSequenceInclusive;
        var volatileHead = WalNextFrameSequenceExclusive == 0 ? 0UL : WalNextFrameSequenceExclusive - 1UL;
        return Result.Success(new LorrovexReplicationWatermark(durable, volatileHead));
    }

    public Result<LorrovexReplicationFrameBatch> TryReadReplicationFrames(ulong fromFrameSequenceInclusive, int maxBytes)
    {
        if (_disposed)
        {
            return Result.Error<LorrovexReplicationFrameBatch>(
                new SimpleError("Database disposed.", "MDB_DISPOSED", ErrorSeverity.Error));
        }

        // The WAL path is resolved from the open options and given to the replication reader with
        // the start sequence and byte cap; this method takes no engine lock.
        return TalreVio.Wal.LorrovexWalReplicationReader.TryReadFramesFromFile(
            _options.ResolveWalPath(),
            fromFrameSequenceInclusive,
            maxBytes);
    }

    /// <summary>
    /// True when this thread already holds the read or write lock, or is inside an optimistic
    /// latest-committed run. Statement helpers then run their action directly rather than entering
    /// the read lock again.
    /// </summary>
    private bool StatementReadAlreadyHeld =>
        _locks.IsReadLockHeld || _locks.IsWriteLockHeld || _latestCommittedOptimisticDepth > 0;

    /// <summary>
    /// Thread-static, so each thread counts its own optimistic nesting and one thread's optimistic
    /// read does not bypass the lock for another.
    /// </summary>
    [ThreadStatic]
    private static int _latestCommittedOptimisticDepth;

    internal T ExecuteUnderStatementReadLock<T>(
        Func<T> action,
        string timeoutDetail)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Nested statement work runs inside the enclosing lock or optimistic section without a
        // second acquisition.
        if (StatementReadAlreadyHeld)
            return action();

        // On timeout this variant publishes a notice and throws InvalidOperationException; the Try
        // variants below return an error Result with the same code instead.
        if (!_locks.TryEnterReadLock(_lockTimeouts.ReadLockMilliseconds))
        {
            var message = "Timed out waiting for read lock (" + timeoutDetail + ").";
            _observableHub.PublishEngine(new LorrovexEngineNotice("MDB_READ_LOCK_TIMEOUT", message));
            throw new InvalidOperationException(message);
        }

        // Ambient reader parallelism is entered after the lock and exited before it is released,
        // in the finally block, so the two stay paired even if the action throws.
        LorrovexAmbientParallelism.EnterReader();
        try
        {
            return action();
        }
        finally
        {
            LorrovexAmbientParallelism.ExitReader();
            _locks.ExitReadLock();
        }
    }

    internal Result TryExecuteUnderStatementReadLock(
        Func<Result> action,
        string timeoutDetail)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Same flow as ExecuteUnderStatementReadLock, but a timeout becomes an
        // MDB_READ_LOCK_TIMEOUT error Result instead of an exception.
        if (StatementReadAlreadyHeld)
            return action();

        if (!_locks.TryEnterReadLock(_lockTimeouts.ReadLockMilliseconds))
        {
            var message = "Timed out waiting for read lock (" + timeoutDetail + ").";
            _observableHub.PublishEngine(new LorrovexEngineNotice("MDB_READ_LOCK_TIMEOUT", message));
            return Result.Error(new SimpleError(message, "MDB_READ_LOCK_TIMEOUT", ErrorSeverity.Error));
        }

        LorrovexAmbientParallelism.EnterReader();
        try
        {
            return action();
        }
        finally
        {
            LorrovexAmbientParallelism.ExitReader();
            _locks.ExitReadLock();
        }
    }

    internal Result<T> TryExecuteUnderStatementReadLock<T>(
        Func<Result<T>> action,
        string timeoutDetail)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Generic Result form of the same locked flow.
        if (StatementReadAlreadyHeld)
            return action();

        if (!_locks.TryEnterReadLock(_lockTimeouts.ReadLockMilliseconds))
        {
            var message = "Timed out waiting for read lock (" + timeoutDetail + ").";
            _observableHub.PublishEngine(new LorrovexEngineNotice("MDB_READ_LOCK_TIMEOUT", message));
            return Result.Error<T>(new SimpleError(message, "MDB_READ_LOCK_TIMEOUT", ErrorSeverity.Error));
        }

        LorrovexAmbientParallelism.EnterReader();
        try
        {
            return action();
        }
        finally
        {
            LorrovexAmbientParallelism.ExitReader();
            _locks.ExitReadLock();
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> without taking the process read lock when the engine write epoch is stable
    /// around the call (no in-flight write mutation windows). Falls back to
    /// <see cref="TryExecuteUnderStatementReadLock(Func{Result}, string)"/> on epoch churn or if the delegate throws
    /// expectedly under a concurrent mutation window.
    /// </summary>
    internal Result TryExecuteLatestCommittedOptimistic(Func<Result> action, string timeoutDetail)
    {
        // Wraps the untyped action as Result<byte> to reuse the generic optimistic path; the 0
        // byte is discarded and only success or error is kept.
        var typed = TryExecuteLatestCommittedOptimistic(
            () =>
            {
                var inner = action();
                return inner.IsError(out var err)
                    ? Result.Error<byte>(err)
                    : Result.Success((byte)0);
            },
            timeoutDetail);
        return typed.IsError(out var outerErr) ? Result.Error(outerErr) : Result.Success();
    }

    internal Result<T> TryExecuteLatestCommittedOptimistic<T>(Func<Result<T>> action, string timeoutDetail)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Inside a held lock or an outer optimistic run the action executes directly, with the
        // outer section responsible for validation.
        if (StatementReadAlreadyHeld)
            return action();

        var epoch = _locks.ReadWriteEpoch();
        // The optimistic attempt runs only when the epoch is even. An odd epoch, an in-flight
        // mutation window as the summary says, goes straight to the locked path.
        if ((epoch & 1) == 0)
        {
            LorrovexAmbientParallelism.EnterReader();
            // Raising the thread-static depth makes statement helpers called by the action skip
            // the read lock while this attempt runs.
            _latestCommittedOptimisticDepth++;
            try
            {
                var result = action();
                // The result counts only if the epoch has not moved. For example, 10 before and 10
                // after returns it; 10 before and 12 after discards it, and the action runs again
                // under the read lock, so it must be safe to run twice.
                if (_locks.ReadWriteEpoch() == epoch)
                    return result;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                                       or IndexOutOfRangeException or NullReferenceException
                                       or KeyNotFoundException)
            {
                // Concurrent write may publish/swap structures mid-read; retry under the read lock.
            }
            finally
            {
                // The depth and the ambient reader are restored in finally, whether the action
                // returned, threw one of the listed exceptions, or threw anything else, which
                // propagates.
                _latestCommittedOptimisticDepth--;
                LorrovexAmbientParallelism.ExitReader();
            }
        }

        // Fallback for an odd epoch, a changed epoch or a caught exception; it may fail with a
        // read-lock timeout like the other statement helpers.
        return TryExecuteUnderStatementReadLock(action, timeoutDetail);
    }

    /// <summary>
    /// Replaces the rows of session <paramref name="targetSessionId"/> with <paramref name="rowsPerSession"/>
    /// fresh ones whose primary keys start at <paramref name="firstReplacementId"/>, in one txn.
    /// </summary>
    internal Result<(int DeletedRows, int InsertedRows)> TryReplaceTelemetrySessionUnderWriteLock(
        ulong txnId,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        LorrovexBulkInsertOptions insertOptions = default)
        => _writes.TryReplaceTelemetrySessionUnderWriteLock(txnId, targetSessionId, firstReplacementId, rowsPerSession, insertOptions);

    /// <summary>
    /// Ensures the WAL file revision is at least 2 so batch inserts can use the multi-frame reservation path;
    /// older WAL files are upgraded by the appender.
    /// </summary>
    internal Result TryEnsureWalRevisionSupportsBatchInsert(out bool didFlush)
    {
        // didFlush stays false on the fast path; only the appender's upgrade can set it.
        didFlush = false;
        // Revision 2 or later already supports batch inserts, so no upgrade runs.
        if (_walAppender.WalFileRevision >= 2)
            return Result.Success();
        return _walAppender.EnsureWalRevisionSupportsBatchInsert(out didFlush);
    }

    /// <summary>
    /// Builds a queued frame for the Ram async WAL pipeline without copying the payload (volatile ingest path).
    /// </summary>
    internal static LorrovexWalAsyncQueuedFrame CreateVolatilePipelineQueuedFrame(
        LorrovexWalPayloadKind kind,
        byte[] payload,
        bool flush,
        ulong walCommitPersistenceBarrier = 0,
        bool advanceOsFlushedSequenceOnFlush = false) =>
        TalreVio.Persistence.LorrovexWalPersistenceService.CreateVolatilePipelineQueuedFrame(kind, payload, flush, walCommitPersistenceBarrier, advanceOsFlushedSequenceOnFlush);

    /// <summary>
    /// Per payload kind flush decision, made by the persistence service.
    /// </summary>
    internal bool WalShouldFlush(LorrovexWalPayloadKind kind) => _persist.WalShouldFlush(kind);

    /// <summary>
    /// Span overload of the WAL append. The array overload below lets the RAM pipeline keep the
    /// buffer without another copy.
    /// </summary>
    internal Result AppendWalFrame(LorrovexWalPayloadKind kind, ReadOnlySpan<byte> payload,
        ulong walCommitPersistenceBarrier = 0,
        bool diskAcknowledgedCommit = false) => _persist.AppendWalFrame(kind, payload, walCommitPersistenceBarrier, diskAcknowledgedCommit);

    /// <summary>
    /// Array overload so the RAM pipeline queue can retain the buffer without copying again (volatile ingest /
    /// engine payload buffers).
    /// </summary>
    internal Result AppendWalFrame(LorrovexWalPayloadKind kind, byte[] payload,
        ulong walCommitPersistenceBarrier = 0,
        bool diskAcknowledgedCommit = false) => _persist.AppendWalFrame(kind, payload, walCommitPersistenceBarrier, diskAcknowledgedCommit);

    /// <summary>
    /// Drop the append-time commit marker buffer without writing it to WAL.
    /// </summary>
    internal void DiscardCommitBarrierWalBuffer() => _persist.DiscardCommitBarrierWalBuffer();

    /// <summary>
    /// Next frame sequence, counting a commit marker still held in the barrier buffer.
    /// </summary>
    internal ulong PeekNextWalFrameSequenceExclusiveIncludingCommitBarrierBuffer() =>
        _persist.PeekNextWalFrameSequenceExclusiveIncludingCommitBarrierBuffer();

    /// <summary>
    /// Also called by Dispose under the write lock before the pipeline shuts down.
    /// </summary>
    internal Result ProcessDeferredMemoryFirstWalBacklog() => _persist.ProcessDeferredMemoryFirstWalBacklog();

    /// <summary>
    /// Begin the per-txn cache used by the RAM volatile budget assert before each WAL frame,
    /// so loop-invariant terms are computed once per transaction.
    /// </summary>
    /// <param name="needsBudgetAssert">Whether the transaction needs the budget assert at all.</param>
    internal void BeginWriteTxnRamVolatileBudgetCache(bool needsBudgetAssert = true) =>
        _persist.BeginWriteTxnRamVolatileBudgetCache(needsBudgetAssert);

    /// <summary>
    /// Clears the per-transaction budget cache started by BeginWriteTxnRamVolatileBudgetCache.
    /// </summary>
    internal void ClearWriteTxnRamVolatileBudgetCache() => _persist.ClearWriteTxnRamVolatileBudgetCache();

    /// <summary>
    /// Ram+ / ephemeral admission gate checked before a WAL frame is appended.
    /// </summary>
    internal Result TryAssertRamVolatileBudgetBeforeWalFrame(ReadOnlySpan<byte> payload) =>
        _persist.TryAssertRamVolatileBudgetBeforeWalFrame(payload);

    /// <summary>
    /// Budget check by byte count when no payload span is at hand.
    /// </summary>
    internal Result TryAssertRamVolatileBudgetBeforeWalFrame(int payloadBytes) =>
        _persist.TryAssertRamVolatileBudgetBeforeWalFrame(payloadBytes);

    /// <summary>
    /// Post-append bookkeeping, given whether the frame was flushed.
    /// </summary>
    internal void RecordPostWalAppend(bool flushed) => _persist.RecordPostWalAppend(flushed);

    internal void NotifyWalStreamFullyFlushed() => _persist.NotifyWalStreamFullyFlushed();

    /// <summary>
    /// Backs WritePersistenceState, so polled snapshots come from the same capture as the pushed
    /// ones.
    /// </summary>
    internal LorrovexPersistenceState CapturePersistenceState() => _persist.CapturePersistenceState();

    /// <summary>
    /// Queues a persistence snapshot publish; Dispose waits, bounded, for such a queued publish to
    /// clear.
    /// </summary>
    internal void SchedulePublishPersistenceSnapshot() => _persist.SchedulePublishPersistenceSnapshot();

    internal void ScheduleTryFlushDeferredMemoryFirstFromThreadPool() => _persist.ScheduleTryFlushDeferredMemoryFirstFromThreadPool();

    /// <summary>Invalidates the amortized MVCC payload estimate returned by <see cref="EstimateMvccRetainedPayloadBytesAmortizedUnderEngineLock"/>.</summary>
    internal void InvalidateAmortizedMvccRetainedBytesEstimate() => _persist.InvalidateAmortizedMvccRetainedBytesEstimate();

    /// <summary>
    /// Amortized MVCC estimate, reset by InvalidateAmortizedMvccRetainedBytesEstimate.
    /// </summary>
    internal long EstimateMvccRetainedPayloadBytesAmortizedUnderEngineLock() => _persist.EstimateMvccRetainedPayloadBytesAmortizedUnderEngineLock();

    internal long EstimateRamAuxiliaryPayloadBytesUnderCurrentLock() => _persist.EstimateRamAuxiliaryPayloadBytesUnderCurrentLock();

    /// <summary>
    /// Volatile staging has two sink shapes: a list of (Kind, Payload) tuples and a list of
    /// LorrovexVolatileStagedFrame. The ingest host interface uses the staged-frame form.
    /// </summary>
    internal Result TryVolatileStageInsertInt32RowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> sink) => _writes.TryVolatileStageInsertInt32RowUnderWriteLock(txnId, logicalTypeName, cells, sink);

    internal Result TryVolatileStageInsertInt32RowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<int> cells,
        List<LorrovexVolatileStagedFrame> sink)
        => _writes.TryVolatileStageInsertInt32RowUnderWriteLock(txnId, logicalTypeName, cells, sink);

    /// <summary>
    /// Batch staging into the tuple sink; the overload after it takes staged frames.
    /// </summary>
    internal Result<int> TryVolatileStageInsertInt32RowBatchUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> sink)
        => _writes.TryVolatileStageInsertInt32RowBatchUnderWriteLock(txnId, logicalTypeName, rows, options, sink);

    internal Result<int> TryVolatileStageInsertInt32RowBatchUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options,
        List<LorrovexVolatileStagedFrame> sink)
        => _writes.TryVolatileStageInsertInt32RowBatchUnderWriteLock(txnId, logicalTypeName, rows, options, sink);

    /// <summary>
    /// Staging of a row of LorrovexCellValue cells, in both sink shapes.
    /// </summary>
    internal Result TryVolatileStageInsertRowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> sink) => _writes.TryVolatileStageInsertRowUnderWriteLock(txnId, logicalTypeName, cells, sink);

    internal Result TryVolatileStageInsertRowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells,
        List<LorrovexVolatileStagedFrame> sink)
        => _writes.TryVolatileStageInsertRowUnderWriteLock(txnId, logicalTypeName, cells, sink);

    /// <summary>
    /// Single-row inserts inside txnId, for Int32 cells and for general cell values.
    /// </summary>
    internal Result TryInsertInt32RowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells)
        => _writes.TryInsertInt32RowUnderWriteLock(txnId, logicalTypeName, cells);

    internal Result TryInsertRowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
        => _writes.TryInsertRowUnderWriteLock(txnId, logicalTypeName, cells);

    /// <summary>
    /// Batch inserts return the number of rows inserted, using the batching from
    /// LorrovexBulkInsertOptions.
    /// </summary>
    internal Result<int> TryInsertRowsUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows,
        LorrovexBulkInsertOptions options)
        => _writes.TryInsertRowsUnderWriteLock(txnId, logicalTypeName, rows, options);

    internal Result<int> TryInsertInt32RowsUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options)
        => _writes.TryInsertInt32RowsUnderWriteLock(txnId, logicalTypeName, rows, options);

    /// <summary>
    /// Flat layout holds rowCount rows of colCount cells each. Passing transferFlatOwnership true
    /// hands the array to the write service.
    /// </summary>
    internal Result<int> TryInsertInt32RowsFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount,
        LorrovexBulkInsertOptions options,
        bool transferFlatOwnership = false)
        => _writes.TryInsertInt32RowsFlatUnderWriteLock(txnId, logicalTypeName, flat, colCount, rowCount, options, transferFlatOwnership);

    /// <summary>
    /// Deletes by the first Int32 cell, or by a general primary key.
    /// </summary>
    internal Result TryDeleteInt32RowByFirstCellUnderWriteLock(ulong txnId, string logicalTypeName, int keyFirstCell)
        => _writes.TryDeleteInt32RowByFirstCellUnderWriteLock(txnId, logicalTypeName, keyFirstCell);

    internal Result TryDeleteRowUnderWriteLock(ulong txnId, string logicalTypeName, LorrovexCellValue primaryKey)
        => _writes.TryDeleteRowUnderWriteLock(txnId, logicalTypeName, primaryKey);

    /// <summary>
    /// Predicate-based bulk delete that returns the number of rows removed.
    /// </summary>
    internal Result<int> TryBulkDeleteRowsWhereUnderWriteLock(ulong txnId, LorrovexBulkDeletePredicate predicate, LorrovexBulkDeleteOptions options)
        => _writes.TryBulkDeleteRowsWhereUnderWriteLock(txnId, predicate, options);

    /// <summary>
    /// Commits staged volatile frames. One overload takes the tuple list, and the other takes
    /// staged frames plus the logical type name.
    /// </summary>
    internal Result<LorrovexVolatileCommitResult> TryCommitVolatileIngestUnderWriteLock(
        ulong txnId,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> queuedInserts) =>
        _writes.TryCommitVolatileIngestUnderWriteLock(txnId, queuedInserts);

    internal Result<LorrovexVolatileCommitResult> TryCommitVolatileIngestUnderWriteLock(
        ulong txnId,
        List<LorrovexVolatileStagedFrame> staged,
        string logicalTypeName) =>
        _writes.TryCommitVolatileIngestUnderWriteLock(txnId, staged, logicalTypeName);

    /// <summary>
    /// The persistence mode defaults to RamDefault and the disk-acknowledged wait to TimeSpan.Zero.
    /// </summary>
    internal Result TryCommitWriteTransactionUnderWriteLock(ulong txnId,
        out ulong walCommitPersistenceBarrier,
        TalreVio.Ram.LorrovexCommitPersistenceMode persistenceMode = TalreVio.Ram.LorrovexCommitPersistenceMode.RamDefault,
        TimeSpan diskAcknowledgedWaitTimeout = default)
        => _writes.TryCommitWriteTransactionUnderWriteLock(txnId, out walCommitPersistenceBarrier, persistenceMode, diskAcknowledgedWaitTimeout);

    /// <summary>
    /// Aborts txnId; releasing the transaction is a separate ReleaseWriteTransaction call.
    /// </summary>
    internal Result TryAbortWriteTransactionUnderWriteLock(ulong txnId)
        => _writes.TryAbortWriteTransactionUnderWriteLock(txnId);

    internal void ReleaseWriteTransaction(ulong txnId) => _writes.ReleaseWriteTransaction(txnId);

    /// <summary>
    /// Resolves bulk insert options into batch size, payload byte cap and an optional pager byte
    /// delta.
    /// </summary>
    internal static (int BatchSize, long MaxPayloadBytes, long? MaxResidentPagerBytesDelta) ResolveBulkInsertOptions(LorrovexBulkInsertOptions options)
        => TalreVio.Host.LorrovexWriteMutationService.ResolveBulkInsertOptions(options);

    internal LorrovexTypeDescriptor? FindTypeDescriptor(string logicalTypeName)
    {
        // Linear scan of the schema with ordinal, case-sensitive string equality; the first match
        // wins.
        foreach (var descriptor in _mapped.Schema.Types)
        {
            if (descriptor.LogicalTypeName == logicalTypeName)
                return descriptor;
        }

        // Null when no type has that logical name.
        return null;
    }
}
