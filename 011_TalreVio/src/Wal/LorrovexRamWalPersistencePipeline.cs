/*
 * Runs a single background thread that appends WAL frames through the appender and runs OS
 * flushes, so callers can hand off RAM-table WAL work without blocking on disk. Producers first
 * reserve "accounted bytes" against a fixed budget in a shared counter, then add a work item to a
 * FIFO queue. The worker appends each item's frames in queue order, releases their bytes, and
 * reports each flush through a callback while recording timing counters. An append failure or
 * exception sets a sticky fault flag, drops everything still queued and stops the worker. Shutdown
 * rejects new frames and waits for the counter and queue to empty, firing optional notices and
 * optionally forcing abandon mode, then completes the queue, joins the thread and disposes the
 * queue.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>
/// Async WAL append worker for RAM volatile tables.
/// </summary>
internal sealed class LorrovexRamWalPersistencePipeline : IDisposable
{
    /// <summary>
    /// Receives every frame the worker appends, and also performs the OS flush when no
    /// flushToStorage delegate is supplied.
    /// </summary>
    private readonly LorrovexWalAppender _appender;
    /// <summary>
    /// Gates the three frame-enqueue methods only; EnqueueOsFlush and FlushAndWait do not check it.
    /// </summary>
    private readonly bool _supportsDeferredWalFrames;
    /// <summary>
    /// Upper bound for _queuedAccountedBytes. An enqueue that would push the total above it is
    /// rolled back and rejected, while reaching exactly the budget is allowed.
    /// </summary>
    private readonly long _budgetBytes;
    /// <summary>
    /// Invoked on the worker thread for each flush item; ProcessOsFlush turns any exception it
    /// throws into an MDB_RAM_FLUSH error result.
    /// </summary>
    private readonly Func<Result> _flushToStorage;
    /// <summary>
    /// Called with "MDB_WAL_ASYNC" and the error message when the worker faults; every call site
    /// uses ?.Invoke, so a null callback is skipped.
    /// </summary>
    private readonly Action<string, string> _onWriterFault;
    /// <summary>
    /// Time since ShutdownAndJoin began after which the slow-drain notice fires; it fires only when
    /// both this and its callback are set.
    /// </summary>
    private readonly TimeSpan? _shutdownSlowDrainNoticeAfter;
    private readonly Action? _onShutdownSlowDrainNoticeOnce;
    /// <summary>
    /// Time since ShutdownAndJoin began after which the hard-timeout notice fires. It fires only
    /// when both this and its callback are set, so without the callback abandon can never be
    /// requested.
    /// </summary>
    private readonly TimeSpan? _shutdownHardTimeoutAfter;
    private readonly Action? _onShutdownHardTimeoutOnce;
    /// <summary>
    /// When true, the hard timeout also sets _shutdownAbandonRequested, so the worker drops
    /// remaining work instead of appending it.
    /// </summary>
    private readonly bool _abandonPendingAfterHardTimeout;
    private readonly Action? _onShutdownFatalAbandonOnce;
    /// <summary>
    /// Invoked on the worker thread just before each append.
    /// </summary>
    private readonly Action? _beforeAppendHookForTests;
    /// <summary>
    /// 0/1 latches flipped with CompareExchange so that each shutdown notice runs at most once.
    /// </summary>
    private int _shutdownSlowDrainNoticeFired;
    private int _shutdownHardTimeoutNoticeFired;
    private int _shutdownFatalAbandonNoticeFired;
    /// <summary>
    /// Set only by ShutdownAndJoin. The worker reads it before each item and between the frames of
    /// a transaction or batch.
    /// </summary>
    private int _shutdownAbandonRequested;

    /// <summary>
    /// Bytes reserved by producers and released by the worker as each frame is appended, dropped or
    /// discarded. Every path through the worker must release exactly what was reserved, or the
    /// drain waits never reach zero.
    /// </summary>
    private long _queuedAccountedBytes;
    /// <summary>
    /// Set at the start of shutdown so the frame-enqueue methods fail while the queue is still
    /// draining.
    /// </summary>
    private int _rejectEnqueues;
    /// <summary>
    /// Set once the worker fails. From then on nothing consumes the queue, so items queued
    /// afterwards must be retired by DiscardQueuedOrphans.
    /// </summary>
    private int _fatalWriter;
    /// <summary>
    /// Latch that makes ShutdownAndJoin run once and makes later enqueue and flush calls fail at
    /// once.
    /// </summary>
    private int _shutdownOnce;

    /// <summary>
    /// Unbounded FIFO with the worker as its only consumer, so items are appended in the order Add
    /// succeeded; back-pressure comes only from the byte budget.
    /// </summary>
    private readonly BlockingCollection<LorrovexRamWalPersistenceWork> _queue;
    private readonly Thread _thread;
    /// <summary>
    /// Counters and durations written only by the worker and read by the diagnostic properties.
    /// </summary>
    private long _osFlushToStorageSuccessCount;
    private long _osFlushToStorageErrorCount;
    private long _lastOsFlushToStorageWallTicks;
    private long _lastSuccessfulOsFlushToStorageWallTicks;
    private long _lastFailedOsFlushToStorageWallTicks;

    /// <summary>
    /// Starts the background writer at once. A null <paramref name="flushToStorage"/> flushes through the appender;
    /// a null fault or notice callback is simply not called.
    /// </summary>
    public LorrovexRamWalPersistencePipeline(
        LorrovexWalAppender appender,
        bool supportsDeferredWalFrames,
        long budgetBytes,
        Action<string, string>? onWriterFault,
        TimeSpan? shutdownSlowDrainNoticeAfter,
        Action? onShutdownSlowDrainNoticeOnce,
        TimeSpan? shutdownHardTimeoutAfter,
        Action? onShutdownHardTimeoutOnce,
        bool abandonPendingAfterHardTimeout,
        Action? onShutdownFatalAbandonOnce,
        Func<Result>? flushToStorage,
        Action? beforeAppendHookForTests)
    {
        ArgumentNullException.ThrowIfNull(appender);
        _appender = appender;
        _supportsDeferredWalFrames = supportsDeferredWalFrames;
        _budgetBytes = budgetBytes;
        // The null-forgiving operator only silences the compiler; a null callback stays null and
        // is skipped at every invocation.
        _onWriterFault = onWriterFault!;
        _shutdownSlowDrainNoticeAfter = shutdownSlowDrainNoticeAfter;
        _onShutdownSlowDrainNoticeOnce = onShutdownSlowDrainNoticeOnce;
        _shutdownHardTimeoutAfter = shutdownHardTimeoutAfter;
        _onShutdownHardTimeoutOnce = onShutdownHardTimeoutOnce;
        _abandonPendingAfterHardTimeout = abandonPendingAfterHardTimeout;
        _onShutdownFatalAbandonOnce = onShutdownFatalAbandonOnce;
        // Binds the appender's own FlushToStorage method, so the default flush goes through the
        // same appender that receives the frames.
        _flushToStorage = flushToStorage ?? appender.FlushToStorage;
        _beforeAppendHookForTests = beforeAppendHookForTests;
        _queue = new BlockingCollection<LorrovexRamWalPersistenceWork>(new ConcurrentQueue<LorrovexRamWalPersistenceWork>());
        // A background thread does not keep the process alive by itself; ShutdownAndJoin is what
        // waits for it.
        _thread = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "TalreVio RAM WAL writer",
        };
        // Started before the constructor returns, so the first item can be consumed as soon as its
        // enqueue call returns.
        _thread.Start();
    }

    /// <summary>Whether <see cref="TryEnqueue"/> may be used.</summary>
    public bool SupportsDeferredWalFrames => _supportsDeferredWalFrames;

    /// <summary>Sum of <see cref="LorrovexWalAsyncQueuedFrame.AccountedBytes"/> for frames still queued or being appended (not yet released to OS flush).</summary>
    public long QueuedAccountedBytes => Interlocked.Read(ref _queuedAccountedBytes);

    /// <summary>Diagnostic count of in-flight queue entries (append-only stream: may lag completed coarse work if items span multiple buffered frames).</summary>
    public int PendingWorkItemCount
    {
        get
        {
            try
            {
                // Count throws ObjectDisposedException after ShutdownAndJoin has disposed the
                // queue; that case is reported as zero.
                return _queue.Count;
            }
            catch (ObjectDisposedException)
            {
                return 0;
            }
        }
    }

    /// <summary>OS flush successes completed by the worker.</summary>
    public long OsFlushToStorageSuccessCount => Interlocked.Read(ref _osFlushToStorageSuccessCount);

    /// <summary>OS flush errors or abandoned flushes completed by the worker.</summary>
    public long OsFlushToStorageErrorCount => Interlocked.Read(ref _osFlushToStorageErrorCount);

    /// <summary>Wall time for the most recent OS flush attempt.</summary>
    public TimeSpan LastOsFlushToStorageWallTime
    {
        // Holds the duration of the flush call, not a point in time, and is zero until the first
        // flush has run.
        get => TimeSpan.FromTicks(Volatile.Read(ref _lastOsFlushToStorageWallTicks));
    }

    /// <summary>
    /// Duration of the most recent successful flush call.
    /// </summary>
    public TimeSpan LastSuccessfulOsFlushToStorageWallTime
    {
        get => TimeSpan.FromTicks(Volatile.Read(ref _lastSuccessfulOsFlushToStorageWallTicks));
    }

    /// <summary>
    /// Duration of the most recent failed flush call. Flushes dropped in abandon mode count as
    /// errors but leave this value unchanged.
    /// </summary>
    public TimeSpan LastFailedOsFlushToStorageWallTime
    {
        get => TimeSpan.FromTicks(Volatile.Read(ref _lastFailedOsFlushToStorageWallTicks));
    }

    /// <summary>Whether the worker faulted (durability contract failed).</summary>
    public bool IsWriterFaulted => Volatile.Read(ref _fatalWriter) != 0;

    /// <summary>True when shutdown hit the hard timeout while work remained and RAM WAL semantics forced abandoning pending appends + flush.</summary>
    public bool ShutdownAbandonedIncompletePersistence => Volatile.Read(ref _shutdownFatalAbandonNoticeFired) != 0;

    /// <summary>Bounded wait until all accounted WAL bytes have cleared the async queue.</summary>
    public Result TryWaitUntilDrained(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        if (timeout < TimeSpan.Zero)
        {
            return Result.Error(new SimpleError("Timeout must be non-negative.", "MDB_ARG"));
        }

        // The fault check comes before the cancellation check, so a faulted writer reports
        // MDB_WAL_ASYNC_FATAL even when the token is already cancelled.
        if (Volatile.Read(ref _fatalWriter) != 0)
        {
            return Result.Error(new SimpleError("WAL async writer failed.", "MDB_WAL_ASYNC_FATAL"));
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return Result.Error(new SimpleError("Wait for WAL async drain was cancelled.", "MDB_CANCELLED"));
        }

        // The worker gives no signal, so this loop polls the counter by spinning and then
        // yielding. Example: with a zero timeout and 50 bytes pending, the first pass returns
        // MDB_WAL_DRAIN_TIMEOUT; with nothing pending it returns success without looping.
        var sw = Stopwatch.StartNew();
        var spin = new SpinWait();
        while (Interlocked.Read(ref _queuedAccountedBytes) > 0)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Error(new SimpleError("Wait for WAL async drain was cancelled.", "MDB_CANCELLED"));
            }

            if (Volatile.Read(ref _fatalWriter) != 0)
            {
                return Result.Error(new SimpleError("WAL async writer failed.", "MDB_WAL_ASYNC_FATAL"));
            }

            // The timeout is tested after cancellation and fault, so those two results take
            // precedence once time is up.
            if (sw.Elapsed >= timeout)
            {
                return Result.Error(new SimpleError("Timed out waiting for WAL async queue to drain.", "MDB_WAL_DRAIN_TIMEOUT"));
            }

            spin.SpinOnce();
            if (spin.NextSpinWillYield)
            {
                Thread.Sleep(0);
            }
        }

        // Success means only that the counter read zero. Bytes are released after each append, not
        // after an OS flush, so this is not a durability barrier.
        return Result.Success();
    }

    public Result TryEnqueue(
        LorrovexWalPayloadKind kind,
        ReadOnlySpan<byte> payload,
        bool flush,
        ulong walCommitPersistenceBarrier = 0,
        bool advanceOsFlushedSequenceOnFlush = false)
    {
        if (!_supportsDeferredWalFrames)
        {
            return Result.Error(new SimpleError(
                "Deferred WAL frames are not enabled for this pipeline.",
                "MDB_INTERNAL"));
        }

        if (Volatile.Read(ref _shutdownOnce) != 0)
        {
            return Result.Error(new SimpleError("WAL async persistence is shut down.", "MDB_DISPOSED"));
        }

        if (Volatile.Read(ref _rejectEnqueues) != 0)
        {
            return Result.Error(new SimpleError("WAL async persistence is shutting down.", "MDB_DISPOSED"));
        }

        if (Volatile.Read(ref _fatalWriter) != 0)
        {
            return Result.Error(new SimpleError("WAL async writer failed.", "MDB_WAL_ASYNC_FATAL"));
        }

        // Each frame is charged a fixed 24 bytes on top of its payload, so a 100-byte payload
        // reserves 124. The checked add throws OverflowException rather than wrapping for a
        // payload near int.MaxValue.
        var n = checked(24 + payload.Length);
        // Reserves by adding first and then comparing, with no lock. Example: budget 1000, 900
        // already queued and n=124 gives 1024, which is undone back to 900 and rejected.
        if (Interlocked.Add(ref _queuedAccountedBytes, n) > _budgetBytes)
        {
            Interlocked.Add(ref _queuedAccountedBytes, -n);
            return Result.Error(new SimpleError("RAM volatile budget exceeded for pending WAL frames.", "MDB_RAM_VOLATILE_BUDGET"));
        }

        // The span cannot outlive this call, so the payload is copied into a pooled array that the
        // frame later returns through ReleasePayload.
        var arr = LorrovexWalPayloadPool.RentCopy(payload);
        var frame = new LorrovexWalAsyncQueuedFrame(
            kind,
            arr,
            flush,
            n,
            walCommitPersistenceBarrier,
            advanceOsFlushedSequenceOnFlush,
            payload.Length,
            returnPayloadToPool: payload.Length > 0);
        var item = LorrovexRamWalPersistenceWork.FromFrame(frame);

        try
        {
            _queue.Add(item);
        }
        catch (InvalidOperationException)
        {
            // Add throws InvalidOperationException once CompleteAdding has run. The pooled copy
            // and the reservation are both undone so neither leaks.
            frame.ReleasePayload();
            Interlocked.Add(ref _queuedAccountedBytes, -n);
            return Result.Error(new SimpleError("WAL async queue is completing.", "MDB_DISPOSED"));
        }

        return Result.Success();
    }

    /// <summary>
    /// Enqueue many WAL frames as one contiguous append batch.
    /// </summary>
    public Result TryEnqueueVolatileBatch(LorrovexWalAsyncQueuedFrame[] frames)
    {
        if (!_supportsDeferredWalFrames)
        {
            return Result.Error(new SimpleError(
                "Deferred WAL frames are not enabled for this pipeline.",
                "MDB_INTERNAL"));
        }

        // This runs after the support check, so an unsupported pipeline returns an error result
        // even when frames is null.
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Length == 0)
        {
            return Result.Error(new SimpleError("Volatile WAL batch requires at least one frame.", "MDB_INTERNAL"));
        }

        if (Volatile.Read(ref _shutdownOnce) != 0)
        {
            return Result.Error(new SimpleError("WAL async persistence is shut down.", "MDB_DISPOSED"));
        }

        if (Volatile.Read(ref _rejectEnqueues) != 0)
        {
            return Result.Error(new SimpleError("WAL async persistence is shutting down.", "MDB_DISPOSED"));
        }

        if (Volatile.Read(ref _fatalWriter) != 0)
        {
            return Result.Error(new SimpleError("WAL async writer failed.", "MDB_WAL_ASYNC_FATAL"));
        }

        // Uses each frame's own AccountedBytes as given and recomputes nothing from payload
        // lengths; the long sum is checked against overflow.
        long batchTotal = 0;
        foreach (var f in frames)
        {
            batchTotal = checked(batchTotal + f.AccountedBytes);
        }

        if (Interlocked.Add(ref _queuedAccountedBytes, batchTotal) > _budgetBytes)
        {
            Interlocked.Add(ref _queuedAccountedBytes, -batchTotal);
            return Result.Error(new SimpleError("RAM volatile budget exceeded for pending WAL frames.", "MDB_RAM_VOLATILE_BUDGET"));
        }

        LorrovexRamWalPersistenceWork item;
        // The whole batch is one work item, so the worker appends its frames back to back with no
        // other item in between.
        item = LorrovexRamWalPersistenceWork.FromVolatileFrameBatch(frames);

        try
        {
            _queue.Add(item);
        }
        catch (InvalidOperationException)
        {
            // Only the reservation is undone here.
            Interlocked.Add(ref _queuedAccountedBytes, -batchTotal);
            return Result.Error(new SimpleError("WAL async queue is completing.", "MDB_DISPOSED"));
        }

        return Result.Success();
    }

    /// <summary>Transactional WAL frames for one commit (single queue work item; marshals on worker).</summary>
    public Result TryEnqueueVolatileTxn(LorrovexVolatileTxnPipelineBatch batch)
    {
        // Unlike the other enqueue methods, the null check comes before the support check.
        ArgumentNullException.ThrowIfNull(batch);
        if (!_supportsDeferredWalFrames)
        {
            return Result.Error(new SimpleError(
                "Deferred WAL frames are not enabled for this pipeline.",
                "MDB_INTERNAL"));
        }

        // One of the two arrays must be non-empty. When StagedFrames has entries the worker uses
        // them and ignores DataFrames.
        if (batch.DataFrames.Length == 0 && batch.StagedFrames.Length == 0)
        {
            return Result.Error(new SimpleError("Volatile WAL txn requires at least one data frame.", "MDB_INTERNAL"));
        }

        if (Volatile.Read(ref _shutdownOnce) != 0)
        {
            return Result.Error(new SimpleError("WAL async persistence is shut down.", "MDB_DISPOSED"));
        }

        if (Volatile.Read(ref _rejectEnqueues) != 0)
        {
            return Result.Error(new SimpleError("WAL async persistence is shutting down.", "MDB_DISPOSED"));
        }

        if (Volatile.Read(ref _fatalWriter) != 0)
        {
            return Result.Error(new SimpleError("WAL async writer failed.", "MDB_WAL_ASYNC_FATAL"));
        }

        // The total covers the BeginTxn and CommitTxn frames as well as the data frames; the
        // worker then releases it piece by piece.
        if (Interlocked.Add(ref _queuedAccountedBytes, batch.TotalAccountedBytes) > _budgetBytes)
        {
            Interlocked.Add(ref _queuedAccountedBytes, -batch.TotalAccountedBytes);
            return Result.Error(new SimpleError("RAM volatile budget exceeded for pending WAL frames.", "MDB_RAM_VOLATILE_BUDGET"));
        }

        // Staged frames are only marshalled later, on the worker thread, inside
        // ProcessVolatileTxnBatch.
        var item = LorrovexRamWalPersistenceWork.FromVolatileTxn(batch);

        try
        {
            _queue.Add(item);
        }
        catch (InvalidOperationException)
        {
            Interlocked.Add(ref _queuedAccountedBytes, -batch.TotalAccountedBytes);
            return Result.Error(new SimpleError("WAL async queue is completing.", "MDB_DISPOSED"));
        }

        return Result.Success();
    }

    /// <summary>
    /// The callback always runs exactly once when the item is processed or abandoned, or it is
    /// rejected here with MDB_DISPOSED. A flush still queued when a writer fault discards the queue
    /// gets an error result through its callback.
    /// </summary>
    public void EnqueueOsFlush(Action<Result> onFlushComplete)
    {
        // Checks only the shutdown latch and not _rejectEnqueues, so flushes can still be queued
        // while ShutdownAndJoin is draining. On rejection the callback runs synchronously on the
        // caller's thread.
        if (Volatile.Read(ref _shutdownOnce) != 0)
        {
            onFlushComplete(Result.Error(new SimpleError("RAM WAL persistence pipeline is shut down.", "MDB_DISPOSED")));
            return;
        }

        var item = LorrovexRamWalPersistenceWork.FromOsFlush(onFlushComplete);

        try
        {
            _queue.Add(item);
        }
        catch (InvalidOperationException)
        {
            onFlushComplete(Result.Error(new SimpleError("RAM WAL persistence pipeline is shut down.", "MDB_DISPOSED")));
            return;
        }

        // A faulted worker no longer consumes the queue. Discarding here completes this callback,
        // and any other orphans, with MDB_WAL_ASYNC_FATAL on the caller's thread.
        if (Volatile.Read(ref _fatalWriter) != 0)
        {
            DiscardQueuedOrphans();
        }
    }

    /// <summary>Blocking barrier after all frames already enqueued: waits for the OS flush result.</summary>
    public Result FlushAndWait()
    {
        if (Volatile.Read(ref _shutdownOnce) != 0)
        {
            return Result.Error(new SimpleError("RAM WAL persistence pipeline is shut down.", "MDB_DISPOSED"));
        }

        // RunContinuationsAsynchronously keeps continuations off the worker thread when
        // TrySetResult is called there.
        var tcs = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);

        // TrySetResult does nothing on a second completion, so the callback can be called from
        // either the worker or a discard path.
        var item = LorrovexRamWalPersistenceWork.FromOsFlush(r => tcs.TrySetResult(r));

        try
        {
            _queue.Add(item);
        }
        catch (InvalidOperationException)
        {
            // The item was never added, so the task would never complete; the error is returned
            // directly instead.
            return Result.Error(new SimpleError("RAM WAL persistence pipeline is shut down.", "MDB_DISPOSED"));
        }

        // A writer that has failed no longer consumes the queue, so the item is completed here with
        // an error instead.
        if (Volatile.Read(ref _fatalWriter) != 0)
        {
            DiscardQueuedOrphans();
        }

        // Blocks until the worker completes this item. That happens after every item queued before
        // it, or with an error once abandon is requested or the writer has failed.
        return tcs.Task.GetAwaiter().GetResult();
    }

    /// <summary>Waits up to five seconds for the accounted queued bytes to reach zero.</summary>
    public void DrainUntilEmptyBlocking()
    {
        // The five-second limit is fixed. Unlike TryWaitUntilDrained there is no result and no
        // fault or cancellation check, so callers cannot tell a timeout from a completed drain.
        var sw = Stopwatch.StartNew();
        var spin = new SpinWait();
        while (Interlocked.Read(ref _queuedAccountedBytes) > 0)
        {
            if (sw.Elapsed >= TimeSpan.FromSeconds(5))
            {
                return;
            }

            spin.SpinOnce();
            if (spin.NextSpinWillYield)
            {
                Thread.Sleep(0);
            }
        }
    }

    public void ShutdownAndJoin()
    {
        // Only the first caller does the shutdown work; later calls return at once, even while
        // that first call is still running.
        if (Interlocked.Exchange(ref _shutdownOnce, 1) != 0)
        {
            return;
        }

        // From here on the frame-enqueue methods fail with MDB_DISPOSED; flush items are still
        // accepted until CompleteAdding.
        Interlocked.Exchange(ref _rejectEnqueues, 1);

        var sw = Stopwatch.StartNew();
        var spin = new SpinWait();
        // The queue count is also checked because flush items carry no accounted bytes, so a
        // pending flush would otherwise be skipped.
        while (Interlocked.Read(ref _queuedAccountedBytes) > 0 || _queue.Count > 0)
        {
            // A failed writer consumes nothing more, so anything queued after the fault is
            // discarded here.
            if (Volatile.Read(ref _fatalWriter) != 0)
            {
                DiscardQueuedOrphans();
            }

            // Both deadlines are measured from the start of shutdown, and the hard timeout is
            // checked first. Example: slow drain 2 s and hard 10 s gives the slow notice at 2 s,
            // then the hard notice and, if enabled, abandon at 10 s.
            if (_onShutdownHardTimeoutOnce is not null && _shutdownHardTimeoutAfter.HasValue &&
                sw.Elapsed >= _shutdownHardTimeoutAfter.Value &&
                Interlocked.CompareExchange(ref _shutdownHardTimeoutNoticeFired, 1, 0) == 0)
            {
                _onShutdownHardTimeoutOnce();
                if (_abandonPendingAfterHardTimeout)
                {
                    // The worker then drops the remaining items, releasing their bytes and failing
                    // their flushes with MDB_RAM_SHUTDOWN_FATAL, which lets this loop reach zero
                    // and exit.
                    Interlocked.Exchange(ref _shutdownAbandonRequested, 1);
                    if (Interlocked.CompareExchange(ref _shutdownFatalAbandonNoticeFired, 1, 0) == 0)
                    {
                        _onShutdownFatalAbandonOnce?.Invoke();
                    }
                }
            }

            if (_onShutdownSlowDrainNoticeOnce is not null && _shutdownSlowDrainNoticeAfter.HasValue &&
                sw.Elapsed >= _shutdownSlowDrainNoticeAfter.Value &&
                Interlocked.CompareExchange(ref _shutdownSlowDrainNoticeFired, 1, 0) == 0)
            {
                _onShutdownSlowDrainNoticeOnce();
            }

            spin.SpinOnce();
            if (spin.NextSpinWillYield)
            {
                // Sleeps for 1 ms here, where the other waits use Sleep(0), so a long shutdown
                // wait gives up the processor between checks.
                Thread.Sleep(1);
            }
        }

        // CompleteAdding ends the worker's consuming enumeration. The queue is disposed only after
        // Join returns, once the worker no longer uses it.
        _queue.CompleteAdding();
        _thread.Join();
        _queue.Dispose();
    }

    public void Dispose() => ShutdownAndJoin();

    /// <summary>
    /// May run on the worker or on a caller thread at the same time. TryTake hands each item to
    /// only one taker, so no item is retired twice.
    /// </summary>
    private void DiscardQueuedOrphans()
    {
        while (_queue.TryTake(out var it))
        {
            // A flush item left here gets an error result through its callback.
            if (it.IsOsFlush)
            {
                try
                {
                    // Callback exceptions are swallowed so that the remaining items still get
                    // drained and their bytes released.
                    it.FlushComplete!(Result.Error(new SimpleError("WAL async writer failed.", "MDB_WAL_ASYNC_FATAL")));
                }
                catch
                {
                    // Completion callback is fire-and-forget; keep discarding the remaining items.
                }

                continue;
            }

            if (it.VolatileTxn is { } txn)
            {
                // A transaction item releases its whole reservation at once, because none of its
                // frames were appended.
                Interlocked.Add(ref _queuedAccountedBytes, -txn.TotalAccountedBytes);
                continue;
            }

            if (it.VolatileBatch is { } frames)
            {
                // A batch item releases the bytes of each of its frames one by one.
                foreach (var f in frames)
                {
                    Interlocked.Add(ref _queuedAccountedBytes, -f.AccountedBytes);
                }

                continue;
            }

            if (it.Frame is { } fr)
            {
                // A single frame also returns its pooled payload copy.
                fr.ReleasePayload();
                Interlocked.Add(ref _queuedAccountedBytes, -fr.AccountedBytes);
            }
        }
    }

    /// <summary>
    /// Appends BeginTxn, the data frames and CommitTxn in order. It returns false after an append
    /// failure, which has already faulted the writer, and true on success or abandon. Every path
    /// releases exactly TotalAccountedBytes. Example: begin 40, three data frames of 100 and commit
    /// 30 give 370; if the second data frame fails, 40+100+100 are released by the appends and 130
    /// by RemainingDataAccounted.
    /// </summary>
    private bool ProcessVolatileTxnBatch(LorrovexVolatileTxnPipelineBatch batch)
    {
        var appendedBytes = 0;
        try
        {
            var beginPayload = LorrovexWalFrameMarshaller.BuildBeginTxnPayload(batch.TxnId);
            // On failure the append has already released the begin bytes, so only the rest of the
            // total is released here.
            if (!TryAppendPipelineFrame(LorrovexWalPayloadKind.BeginTxn, beginPayload, batch.BeginFlush, advanceOsFlushed: false, batch.BeginAccountedBytes))
            {
                Interlocked.Add(ref _queuedAccountedBytes, -(batch.TotalAccountedBytes - batch.BeginAccountedBytes));
                return false;
            }

            appendedBytes = batch.BeginAccountedBytes;
            var staged = batch.StagedFrames.Length > 0;
            var dataFrameCount = staged ? batch.StagedFrames.Length : batch.DataFrames.Length;
            for (var i = 0; i < dataFrameCount; i++)
            {
                // Abandon is checked before each data frame and releases this frame, the later
                // frames and the commit. No CommitTxn is written, and true lets the worker keep
                // dropping the remaining items.
                if (Volatile.Read(ref _shutdownAbandonRequested) != 0)
                {
                    Interlocked.Add(ref _queuedAccountedBytes, -RemainingDataAccounted(batch, i));
                    return true;
                }

                LorrovexWalPayloadKind kind;
                byte[] payload;
                bool flush;
                bool advanceOsFlushed;
                int accountedBytes;
                if (staged)
                {
                    var sf = batch.StagedFrames[i];
                    kind = sf.Kind;
                    // Staged frames are marshalled here with the transaction id and type name, and
                    // never advance the OS-flushed sequence.
                    payload = sf.Marshal(batch.TxnId, batch.LogicalTypeNameUtf8);
                    flush = sf.Flush;
                    advanceOsFlushed = false;
                    accountedBytes = sf.AccountedBytes;
                }
                else
                {
                    var df = batch.DataFrames[i];
                    kind = df.Kind;
                    payload = df.Payload;
                    flush = df.Flush;
                    advanceOsFlushed = df.AdvanceOsFlushedSequenceOnFlush;
                    accountedBytes = df.AccountedBytes;
                }

                if (!TryAppendPipelineFrame(kind, payload, flush, advanceOsFlushed, accountedBytes))
                {
                    // The failed frame's bytes were already released by the append, so the
                    // remainder starts at i + 1 and includes the commit.
                    Interlocked.Add(ref _queuedAccountedBytes, -RemainingDataAccounted(batch, i + 1));
                    return false;
                }

                appendedBytes += accountedBytes;
            }

            var commitPayload = LorrovexWalFrameMarshaller.BuildTxnIdPayload(batch.TxnId);
            // If the commit append fails it releases its own bytes, which leaves nothing
            // outstanding.
            var ok = TryAppendPipelineFrame(LorrovexWalPayloadKind.CommitTxn, commitPayload, batch.CommitFlush, advanceOsFlushed: false, batch.CommitAccountedBytes);
            if (ok)
            {
                appendedBytes += batch.CommitAccountedBytes;
            }

            return ok;
        }
        catch
        {
            // For exceptions from marshalling or an append, everything not yet appended is
            // released before rethrowing to WorkerLoop, which then marks the writer faulted.
            var remainder = batch.TotalAccountedBytes - appendedBytes;
            if (remainder > 0)
            {
                Interlocked.Add(ref _queuedAccountedBytes, -remainder);
            }

            throw;
        }
    }

    /// <summary>
    /// Sums the commit bytes plus the data frames from fromInclusive to the end, choosing the same
    /// array the loop uses. Example: commit 30, frames 100/100/100 and fromInclusive 2 give 130.
    /// </summary>
    private static int RemainingDataAccounted(LorrovexVolatileTxnPipelineBatch batch, int fromInclusive)
    {
        var sum = batch.CommitAccountedBytes;
        if (batch.StagedFrames.Length > 0)
        {
            for (var j = fromInclusive; j < batch.StagedFrames.Length; j++)
            {
                sum += batch.StagedFrames[j].AccountedBytes;
            }
        }
        else
        {
            for (var j = fromInclusive; j < batch.DataFrames.Length; j++)
            {
                sum += batch.DataFrames[j].AccountedBytes;
            }
        }

        return sum;
    }

    /// <summary>
    /// Appends one frame and releases its bytes whether the append succeeds or fails. On failure it
    /// also drops all queued items, sets the fault flag and reports the error.
    /// </summary>
    private bool TryAppendPipelineFrame(
        LorrovexWalPayloadKind kind,
        byte[] payload,
        bool flush,
        bool advanceOsFlushed,
        int accountedBytes)
    {
        _beforeAppendHookForTests?.Invoke();
        var res = _appender.AppendFrame(kind, payload, flush, advanceOsFlushed);
        if (res.IsError(out var err))
        {
            Interlocked.Add(ref _queuedAccountedBytes, -accountedBytes);
            // Draining happens before the flag is set; items added in that gap are caught by the
            // later checks on _fatalWriter.
            DiscardQueuedOrphans();
            Interlocked.Exchange(ref _fatalWriter, 1);
            _onWriterFault?.Invoke("MDB_WAL_ASYNC", err.Message);
            return false;
        }

        Interlocked.Add(ref _queuedAccountedBytes, -accountedBytes);
        return true;
    }

    private void WorkerLoop()
    {
        try
        {
            // Blocks until an item arrives, and ends only after CompleteAdding once the queue is
            // empty.
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                // In abandon mode each item is dropped without being appended. Its bytes are
                // released, and a flush item's callback is failed and counted as an error.
                if (Volatile.Read(ref _shutdownAbandonRequested) != 0)
                {
                    if (item.IsOsFlush)
                    {
                        CompleteOsFlushAbandoned(item.FlushComplete!);
                        Interlocked.Increment(ref _osFlushToStorageErrorCount);
                    }
                    else
                    {
                        if (item.VolatileTxn is { } txn)
                        {
                            Interlocked.Add(ref _queuedAccountedBytes, -txn.TotalAccountedBytes);
                        }
                        else if (item.VolatileBatch is { } abandonFrames)
                        {
                            foreach (var abandonF in abandonFrames)
                            {
                                Interlocked.Add(ref _queuedAccountedBytes, -abandonF.AccountedBytes);
                            }
                        }
                        else
                        {
                            // Any item that is neither a flush, a transaction nor a batch is a
                            // single frame.
                            var af = item.Frame!.Value;
                            af.ReleasePayload();
                            Interlocked.Add(ref _queuedAccountedBytes, -af.AccountedBytes);
                        }
                    }

                    continue;
                }

                if (item.IsOsFlush)
                {
                    ProcessOsFlush(item.FlushComplete!);
                    continue;
                }

                if (item.VolatileTxn is { } volTxn)
                {
                    if (!ProcessVolatileTxnBatch(volTxn))
                    {
                        // False means an append failed and the writer is already faulted. Breaking
                        // out lets the finally block discard anything queued since.
                        break;
                    }

                    continue;
                }

                // TryEnqueueVolatileBatch rejects empty arrays, so a batch item that reaches here
                // has at least one frame.
                if (item.VolatileBatch is { } volFrames && volFrames.Length > 0)
                {
                    for (var vi = 0; vi < volFrames.Length; vi++)
                    {
                        var vf = volFrames[vi];
                        // Abandon can be requested partway through a batch; the unappended frames'
                        // bytes are released and the rest of the batch is skipped.
                        if (Volatile.Read(ref _shutdownAbandonRequested) != 0)
                        {
                            for (var vj = vi; vj < volFrames.Length; vj++)
                            {
                                Interlocked.Add(ref _queuedAccountedBytes, -volFrames[vj].AccountedBytes);
                            }

                            break;
                        }

                        _beforeAppendHookForTests?.Invoke();
                        Result volRes;
                        try
                        {
                            volRes = _appender.AppendFrame(vf.Kind, vf.Payload, vf.Flush, vf.AdvanceOsFlushedSequenceOnFlush);
                        }
                        catch
                        {
                            // Frames from vi onward were never released, so their bytes are
                            // released before the exception is handled.
                            for (var vj = vi; vj < volFrames.Length; vj++)
                            {
                                Interlocked.Add(ref _queuedAccountedBytes, -volFrames[vj].AccountedBytes);
                            }

                            throw;
                        }

                        // On an append error this frame's bytes are released, then the queue is
                        // discarded, the fault flag is set and the fault is reported. Returning
                        // skips the rest of the batch.
                        if (volRes.IsError(out var volErr))
                        {
                            Interlocked.Add(ref _queuedAccountedBytes, -vf.AccountedBytes);
                            DiscardQueuedOrphans();
                            Interlocked.Exchange(ref _fatalWriter, 1);
                            _onWriterFault?.Invoke("MDB_WAL_ASYNC", volErr.Message);
                            return;
                        }

                        Interlocked.Add(ref _queuedAccountedBytes, -vf.AccountedBytes);
                    }

                    continue;
                }

                var v = item.Frame!.Value;
                _beforeAppendHookForTests?.Invoke();
                // Abandon may have been requested after the check at the top of the loop, so it is
                // checked again just before appending.
                if (Volatile.Read(ref _shutdownAbandonRequested) != 0)
                {
                    v.ReleasePayload();
                    Interlocked.Add(ref _queuedAccountedBytes, -v.AccountedBytes);
                    continue;
                }

                Result res;
                try
                {
                    res = _appender.AppendFrame(v.Kind, v.PayloadSpan, v.Flush, v.AdvanceOsFlushedSequenceOnFlush);
                }
                catch
                {
                    v.ReleasePayload();
                    Interlocked.Add(ref _queuedAccountedBytes, -v.AccountedBytes);
                    throw;
                }

                // The append has finished reading the span, so the pooled array is returned
                // whatever the result.
                v.ReleasePayload();

                if (res.IsError(out var appendErr))
                {
                    Interlocked.Add(ref _queuedAccountedBytes, -v.AccountedBytes);
                    DiscardQueuedOrphans();
                    Interlocked.Exchange(ref _fatalWriter, 1);
                    _onWriterFault?.Invoke("MDB_WAL_ASYNC", appendErr.Message);
                    return;
                }

                Interlocked.Add(ref _queuedAccountedBytes, -v.AccountedBytes);
            }
        }
        catch (Exception ex)
        {
            // Any exception reaching here marks the writer faulted; the inner catch blocks have
            // already released the failing item's bytes.
            DiscardQueuedOrphans();
            Interlocked.Exchange(ref _fatalWriter, 1);
            _onWriterFault?.Invoke("MDB_WAL_ASYNC", ex.Message);
        }
        finally
        {
            // Items added after the fault-time discard have no consumer, so they are retired once
            // more after the fatal flag is set.
            if (Volatile.Read(ref _fatalWriter) != 0)
            {
                DiscardQueuedOrphans();
            }
        }
    }

    /// <summary>
    /// Completes a dropped flush with MDB_RAM_SHUTDOWN_FATAL and swallows any exception from the
    /// callback.
    /// </summary>
    private static void CompleteOsFlushAbandoned(Action<Result> onFlushComplete)
    {
        try
        {
            onFlushComplete(Result.Error(new SimpleError(
                "RAM WAL pipeline shutdown abandoned pending OS flush after hard timeout (treat store as reopen-only).",
                "MDB_RAM_SHUTDOWN_FATAL")));
        }
        catch
        {
            // Completion callback is fire-and-forget; avoid killing pipeline worker thread.
        }
    }

    private void ProcessOsFlush(Action<Result> onFlushComplete)
    {
        // Abandon may be requested between dequeuing the item and this point, so it is checked
        // again before running the flush.
        if (Volatile.Read(ref _shutdownAbandonRequested) != 0)
        {
            CompleteOsFlushAbandoned(onFlushComplete);
            Interlocked.Increment(ref _osFlushToStorageErrorCount);
            return;
        }

        // The timing covers only the flush call, not the callback that follows.
        var flushWall = Stopwatch.StartNew();
        Result flushRes;
        try
        {
            flushRes = _flushToStorage();
        }
        catch (Exception ex)
        {
            // Converting the exception to an error result means the counters and the callback
            // still run as for any other failure.
            flushRes = Result.Error(new SimpleError("RAM WAL persistence pipeline flush faulted: " + ex.Message, "MDB_RAM_FLUSH"));
        }

        var flushWallTicks = flushWall.Elapsed.Ticks;
        // The last-attempt duration is written for both outcomes; the success or failure duration
        // is written after it.
        Volatile.Write(ref _lastOsFlushToStorageWallTicks, flushWallTicks);
        if (flushRes.IsError(out _))
        {
            Interlocked.Increment(ref _osFlushToStorageErrorCount);
            Volatile.Write(ref _lastFailedOsFlushToStorageWallTicks, flushWallTicks);
        }
        else
        {
            Interlocked.Increment(ref _osFlushToStorageSuccessCount);
            Volatile.Write(ref _lastSuccessfulOsFlushToStorageWallTicks, flushWallTicks);
        }

        try
        {
            // The callback runs after the counters are updated, so a FlushAndWait caller sees
            // counts that already include this flush.
            onFlushComplete(flushRes);
        }
        catch
        {
            // Completion callback is fire-and-forget; avoid killing pipeline worker thread.
        }
    }
}
