/*
 * Tracks appended and flushed journal lines as two generation counters, so that many appends share
 * fewer durable flushes. An append raises the appended count and then either flushes at once or
 * arms a one-shot timer. The timer callback flushes up to the current count and re-arms itself
 * while a flush is still owed. All flushes pass through one semaphore, and a flush whose target is
 * already covered returns without touching the file. Removing the journal resets both counters to
 * zero, and disposal stops the timer before a last best-effort flush.
 */
using DallaBex.IO;

namespace DallaBex;

/// <summary>
/// Timer-driven background flush for Fast mode journal appends (a flush is scheduled one interval after an append).
/// </summary>
internal sealed class LorrovexFastJournalGroupCommitCoordinator : IDisposable
{
    private readonly IJournalGroupCommitFileAccess _journalFiles;
    private readonly string _journalPath;
    private readonly TimeSpan _interval;
    private readonly Timer _timer;
    /// <summary>
    /// Counts lines appended since construction or the last NotifyJournalRemoved; while it is above
    /// _flushedGeneration, a flush is still owed.
    /// </summary>
    private long _appendedGeneration;
    private long _flushedGeneration;
    /// <summary>
    /// Holds 1 while a timer run is armed or running, so at most one timer arming is pending at a
    /// time.
    /// </summary>
    private int _flushScheduled;
    private bool _stopping;
    private bool _disposed;
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    internal LorrovexFastJournalGroupCommitCoordinator(
        string databaseFilePath,
        IJournalGroupCommitFileAccess journalFiles,
        TimeSpan interval,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(databaseFilePath);
        ArgumentNullException.ThrowIfNull(journalFiles);

        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval), "FastGroupCommitInterval must be positive.");
        }

        _interval = interval;
        _journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);
        _journalFiles = journalFiles;
        // Created with an infinite due time, so it stays idle until ScheduleFlush arms it for a
        // single run.
        _timer = new Timer(OnFlushTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    internal bool IsEnabled => !_disposed;

    internal void AppendJournalLineSync(ReadOnlyMemory<byte> line, bool forceDurableFlush)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The final argument is false; durability for this line comes from the forced flush below
        // or from a later timer flush.
        _journalFiles.AppendJournalWithDurability(_journalPath, line, false);
        // The line is counted only after the append returns, so a failed append leaves the
        // generation unchanged.
        Interlocked.Increment(ref _appendedGeneration);
        if (forceDurableFlush)
        {
            FlushDurableBeforeCheckpointOrDispose();
            return;
        }

        ScheduleFlush();
    }

    internal async Task AppendJournalLineAsync(
        ReadOnlyMemory<byte> line,
        bool forceDurableFlush,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _journalFiles.AppendJournalWithDurabilityAsync(_journalPath, line, false, cancellationToken).ConfigureAwait(false);
        Interlocked.Increment(ref _appendedGeneration);
        if (forceDurableFlush)
        {
            await FlushDurableBeforeCheckpointOrDisposeAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        ScheduleFlush();
    }

    internal void FlushDurableBeforeCheckpointOrDispose()
    {
        if (_disposed)
        {
            return;
        }

        var myGen = Volatile.Read(ref _appendedGeneration);
        // Zero means nothing was appended since construction or the last reset, so no flush is
        // owed.
        if (myGen == 0)
        {
            return;
        }

        FlushUntil(myGen);
    }

    internal async Task FlushDurableBeforeCheckpointOrDisposeAsync(CancellationToken cancellationToken)
    {
        if (_disposed)
        {
            return;
        }

        var myGen = Volatile.Read(ref _appendedGeneration);
        if (myGen == 0)
        {
            return;
        }

        await FlushUntilAsync(myGen, cancellationToken).ConfigureAwait(false);
    }

    internal void NotifyJournalRemoved()
    {
        if (_disposed)
        {
            return;
        }

        _journalFiles.OnJournalRemoved(_journalPath);
        // Both counters restart at zero together, so no flush stays owed for the removed journal.
        Volatile.Write(ref _appendedGeneration, 0);
        Volatile.Write(ref _flushedGeneration, 0);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before the timer is disposed, so ScheduleFlush and any callback already running stop
        // re-arming.
        _stopping = true;
        _timer.Dispose();
        try
        {
            FlushDurableBeforeCheckpointOrDispose();
        }
        catch (Exception) // justified: shutdown must be best-effort; timer thread already handles errors per iteration
        {
        }

        _disposed = true;
        _flushGate.Dispose();
    }

    private void ScheduleFlush()
    {
        if (_stopping || _disposed)
        {
            return;
        }

        // Only the caller that moves the flag from 0 to 1 arms the timer. The others rely on that
        // pending run, which reads the generation when it fires and so covers their lines too.
        if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) != 0)
        {
            return;
        }

        try
        {
            _timer.Change(_interval, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException) // justified: dispose may race with scheduled flush timer
        {
            // Clears the flag because this arming did not happen.
            Interlocked.Exchange(ref _flushScheduled, 0);
        }
    }

    private void OnFlushTimer(object? state)
    {
        try
        {
            if (_stopping || _disposed)
            {
                return;
            }

            var myGen = Volatile.Read(ref _appendedGeneration);
            FlushUntil(myGen);
        }
        catch (Exception) // justified: timer thread must not crash process
        {
        }
        finally
        {
            // Cleared in finally so that a failed flush cannot leave scheduling blocked; lines
            // appended during the flush then get a fresh timer run.
            Interlocked.Exchange(ref _flushScheduled, 0);
            if (!_stopping && !_disposed &&
                Volatile.Read(ref _flushedGeneration) < Volatile.Read(ref _appendedGeneration))
            {
                ScheduleFlush();
            }
        }
    }

    private void FlushUntil(long myGen)
    {
        _flushGate.Wait();
        try
        {
            // Another caller already flushed past this target while this one waited on the gate
            // (e.g. target 5 with 7 flushed), so no file flush is done.
            if (Volatile.Read(ref _flushedGeneration) >= myGen)
            {
                return;
            }

            // Read before flushing: lines counted by now were already appended, so this flush
            // covers them. Lines counted later stay above _flushedGeneration and keep a flush
            // owed. For example, with target 3 and a count of 5 here, _flushedGeneration becomes
            // 5.
            var toFlush = Volatile.Read(ref _appendedGeneration);
            _journalFiles.FlushJournalDurable(_journalPath);

            _flushedGeneration = toFlush;
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private async Task FlushUntilAsync(long myGen, CancellationToken cancellationToken)
    {
        // A cancelled wait throws before the try block, so it never releases a gate it did not
        // take.
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _flushedGeneration) >= myGen)
            {
                return;
            }

            var toFlush = Volatile.Read(ref _appendedGeneration);
            await _journalFiles.FlushJournalDurableAsync(_journalPath, cancellationToken).ConfigureAwait(false);

            _flushedGeneration = toFlush;
        }
        finally
        {
            _flushGate.Release();
        }
    }
}
