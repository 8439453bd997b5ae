/*
 * Lets many concurrent write callers share batch runs. Each caller queues a slot, and the caller
 * that finds no leader running becomes the leader. The leader hands queued slots, oldest first and
 * up to the batch limit per call, to the flush delegate until the queue is empty. Other callers
 * block on their slot's event or task until the slot is completed. An exclusive section waits for
 * the leader to step down and the queue to empty, and holds back new slots meanwhile. One monitor
 * guards all shared state, and every wait loop relies on PulseAll when that state changes.
 */
using System.Runtime.ExceptionServices;

namespace DallaBex;

/// <summary>
/// Leader-based coalescing for Fast unary writes (many callers, one RequestCommitLock hold per batch).
/// </summary>
internal sealed class LorrovexFastUnaryCommitCoalescer
{
    internal const int DefaultMaxBatch = 32;
    private readonly int _maxBatch;
    private bool _leaderRunning;
    /// <summary>
    /// Callers inside or waiting for the exclusive section. Several callers can hold it at once,
    /// because it only excludes batching.
    /// </summary>
    private int _exclusiveWaiters;
    private bool _disposed;
    private readonly object _gate = new();
    private readonly Queue<Slot> _waiters = new();

    internal LorrovexFastUnaryCommitCoalescer(int maxBatch = DefaultMaxBatch)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBatch, 1);
        _maxBatch = maxBatch;
    }

    internal void EnterExclusive()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Counted before waiting so new submitters stop queuing slots while the leader drains
            // the queue.
            _exclusiveWaiters++;
            // Any wake-up rechecks both conditions, since PulseAll wakes every waiter.
            while (_leaderRunning || _waiters.Count > 0)
            {
                System.Threading.Monitor.Wait(_gate);
            }
        }
    }

    internal void ExitExclusive()
    {
        lock (_gate)
        {
            _exclusiveWaiters--;
            // Wakes submitters parked in the wait loop of EnqueueAndMaybeBecomeLeader once the
            // count may have reached zero.
            Monitor.PulseAll(_gate);
        }
    }

    internal void SubmitSync(
        Action<LorrovexInMemoryDatabaseState> mutator,
        LorrovexWriteOperation journalOperation,
        Action<IReadOnlyList<Slot>> flushBatch)
    {
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(flushBatch);

        var slot = new Slot(mutator, journalOperation, sync: true);
        if (EnqueueAndMaybeBecomeLeader(slot))
        {
            RunLeader(flushBatch);
        }

        // Returns only after the slot is completed. On a normal return RunLeader does not complete
        // slots itself, so flushBatch must do it, for example through CompleteSlot.
        slot.SyncDone!.Wait();
        if (slot.Error is not null)
        {
            // Rethrows the slot's error with its original stack trace.
            ExceptionDispatchInfo.Capture(slot.Error).Throw();
        }
    }

    internal async Task SubmitAsync(
        Action<LorrovexInMemoryDatabaseState> mutator,
        LorrovexWriteOperation journalOperation,
        Action<IReadOnlyList<Slot>> flushBatch,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mutator);
        ArgumentNullException.ThrowIfNull(flushBatch);

        var slot = new Slot(mutator, journalOperation, sync: false);
        if (EnqueueAndMaybeBecomeLeader(slot))
        {
            // Yields first, so that SubmitAsync hands its caller an incomplete task before the
            // leader's synchronous batch loop runs.
            await Task.Yield();
            RunLeader(flushBatch);
        }

        // Cancellation only ends this wait; the slot stays queued or in its batch and may still be
        // committed.
        await slot.AsyncTcs!.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (slot.Error is not null)
        {
            ExceptionDispatchInfo.Capture(slot.Error).Throw();
        }
    }

    internal void DisposeFailPending(Exception error)
    {
        List<Slot> pending;
        lock (_gate)
        {
            _disposed = true;
            // Queued slots are failed outside the lock. A batch already handed to flushBatch is
            // not part of this list.
            pending = _waiters.ToList();
            _waiters.Clear();
            // A running leader sees _disposed on its next pass and returns.
            _leaderRunning = false;
            Monitor.PulseAll(_gate);
        }

        foreach (var slot in pending)
        {
            CompleteSlot(slot, error, default);
        }
    }

    private bool EnqueueAndMaybeBecomeLeader(Slot slot)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The slot is queued only once no exclusive caller remains, so an exclusive caller
            // waiting for an empty queue is not held up by it.
            while (_exclusiveWaiters > 0)
            {
                System.Threading.Monitor.Wait(_gate);
                // A submitter woken by DisposeFailPending throws here instead of queuing its slot.
                ObjectDisposedException.ThrowIf(_disposed, this);
            }

            _waiters.Enqueue(slot);

            // The running leader picks this slot up on a later pass, so this caller only waits.
            if (_leaderRunning)
            {
                return false;
            }

            _leaderRunning = true;
            return true;
        }
    }

    private void RunLeader(Action<IReadOnlyList<Slot>> flushBatch)
    {
        try
        {
            while (true)
            {
                List<Slot> batch;
                lock (_gate)
                {
                    // The leader steps down when the queue is empty, and wakes EnterExclusive
                    // waiters.
                    if (_disposed || _waiters.Count == 0)
                    {
                        _leaderRunning = false;
                        Monitor.PulseAll(_gate);
                        return;
                    }

                    batch = DrainBatch_NoLock();
                }

                try
                {
                    // An exception from flushBatch fails every slot of this batch, and the loop
                    // goes on with the next batch.
                    flushBatch(batch);
                }
                catch (Exception ex)
                {
                    foreach (var slot in batch)
                    {
                        CompleteSlot(slot, ex, default);
                    }
                }
            }
        }
        catch (Exception fatal)
        {
            // Reached only when something outside the per-batch handler throws. Every slot still
            // queued is then failed with that exception, and leadership is released.
            lock (_gate)
            {
                _leaderRunning = false;
                while (_waiters.Count > 0)
                {
                    CompleteSlot(_waiters.Dequeue(), fatal, default);
                }

                Monitor.PulseAll(_gate);
            }
        }
    }

    private List<Slot> DrainBatch_NoLock()
    {
        // Takes the oldest slots first; for example, with a limit of 32 and 70 slots queued, the
        // passes take 32, 32 and then 6.
        var take = Math.Min(_maxBatch, _waiters.Count);
        var batch = new List<Slot>(take);
        for (var i = 0; i < take; i++)
        {
            batch.Add(_waiters.Dequeue());
        }

        return batch;
    }

    internal static void CompleteSlot(Slot slot, Exception? error, LorrovexCommitTelemetry telemetry)
    {
        // Error and Telemetry are set before signaling, so a woken caller reads the final values.
        slot.Error = error;
        slot.Telemetry = telemetry;
        slot.SyncDone?.Set();
        if (slot.AsyncTcs is not null)
        {
            if (error is null)
            {
                // TrySet lets a slot be completed twice without throwing; only the first outcome
                // reaches the awaiting caller.
                slot.AsyncTcs.TrySetResult();
            }
            else
            {
                slot.AsyncTcs.TrySetException(error);
            }
        }
    }

    internal sealed class Slot
    {
        internal Slot(
            Action<LorrovexInMemoryDatabaseState> mutator,
            LorrovexWriteOperation journalOperation,
            bool sync)
        {
            Mutator = mutator;
            JournalOperation = journalOperation;
            if (sync)
            {
                SyncDone = new ManualResetEventSlim(false);
            }
            else
            {
                // Continuations run asynchronously, so completing a slot does not run the caller's
                // code on the leader's thread.
                AsyncTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        internal Action<LorrovexInMemoryDatabaseState> Mutator { get; }
        internal LorrovexWriteOperation JournalOperation { get; }
        internal ManualResetEventSlim? SyncDone { get; }
        internal TaskCompletionSource? AsyncTcs { get; }
        internal Exception? Error { get; set; }
        internal LorrovexCommitTelemetry Telemetry { get; set; }
    }
}
