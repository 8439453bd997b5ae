/*
 * Guards one in-memory database state with a reader-writer lock and hands out read views that hold
 * pins on its storage. PublishReadSnapshot captures every non-empty collection bucket, the
 * directory, pager, root page id, generation, index definitions and pinned RAM pages. It swaps
 * this snapshot in and releases the pins of the one it replaced. BeginSnapshotIsolation captures a
 * similar private epoch that also pins the directory root, and gives it a callback that undoes
 * exactly those pins. Each pin has to be matched by one unpin, through ReleasePublishedPins or
 * that callback.
 */
namespace DallaBex;

internal sealed class LorrovexLiveStore : IDisposable
{
    private readonly LorrovexInMemoryDatabaseState _state;
    /// <summary>
    /// With NoRecursion, a thread that enters a lock mode it already holds gets a
    /// LockRecursionException. PublishReadSnapshot therefore checks which locks the thread holds
    /// before it enters.
    /// </summary>
    private readonly ReaderWriterLockSlim _rw = new(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Read through Interlocked so the 64-bit value is never torn on 32-bit platforms.
    /// </summary>
    private ulong _generation;
    /// <summary>
    /// Read with Volatile.Read and replaced with Interlocked.Exchange, so a reader sees either the
    /// whole old snapshot or the whole new one.
    /// </summary>
    private LorrovexPublishedReadSnapshot? _published;

    internal LorrovexLiveStore(LorrovexInMemoryDatabaseState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        _state = state;
    }

    internal LorrovexInMemoryDatabaseState State => _state;

    internal ulong Generation => Interlocked.Read(in _generation);

    internal ulong LastCommittedSequence =>
        Read(static s => s.LastCommittedSequence);

    internal uint SchemaVersion =>
        Read(static s => s.SchemaVersion);

    internal LorrovexPublishedReadSnapshot? Published => Volatile.Read(in _published);

    internal bool IsWriteLockHeldByCurrentThread => _rw.IsWriteLockHeld;

    /// <summary>
    /// Runs the body under a read lock and releases it even if the body throws. The body must not
    /// try to take the write lock, which throws under NoRecursion.
    /// </summary>
    internal T Read<T>(Func<LorrovexInMemoryDatabaseState, T> body)
    {
        _rw.EnterReadLock();

        try
        {
            return body(_state);
        }
        finally
        {
            _rw.ExitReadLock();
        }
    }

    /// <summary>
    /// Callers must pair each Enter with the matching Exit on the same thread.
    /// </summary>
    internal void EnterRead() => _rw.EnterReadLock();

    internal void ExitRead() => _rw.ExitReadLock();

    internal void EnterWrite() => _rw.EnterWriteLock();

    internal void ExitWrite() => _rw.ExitWriteLock();

    internal void BumpGenerationAndPublish()
    {
        // The counter is bumped before publishing, so the new snapshot carries the new generation.
        Interlocked.Increment(ref _generation);
        PublishReadSnapshot();
    }

    internal void PublishReadSnapshot()
    {
        var ownedRead = false;

        // Reuses whichever lock the thread already holds. Otherwise it takes a read lock of its
        // own and releases only that one in the finally block.
        if (!_rw.IsWriteLockHeld && !_rw.IsReadLockHeld)
        {
            _rw.EnterReadLock();
            ownedRead = true;
        }

        try
        {
            var frozen = new Dictionary<string, Dictionary<string, LorrovexStoredDocument>>(StringComparer.Ordinal);
            var pinned = new List<Dictionary<string, LorrovexStoredDocument>>();

            foreach (var (name, bucket) in _state.Collections)
            {
                // Empty buckets are skipped, so they are neither pinned nor present in the
                // snapshot.
                if (bucket.Count == 0)
                {
                    continue;
                }

                _state.PinOverlayBucket(bucket);
                pinned.Add(bucket);
                frozen[name] = bucket;
            }

            var ramPages = _state.Pages.Allocator.PinLive();
            // The root page id is 0 when there is no directory.
            var next = new LorrovexPublishedReadSnapshot(
                frozen,
                pinned,
                _state.Directory,
                _state.Pager,
                _state.Directory?.RootPageId ?? 0,
                Interlocked.Read(in _generation),
                _state.SecondaryIndexDefinitions.ToArray(),
                ramPages);

            // The new snapshot is installed before the old one's pins are dropped, and the old one
            // is released exactly once because Exchange hands it to only this caller.
            var previous = Interlocked.Exchange(ref _published, next);

            ReleasePublishedPins(previous);
        }
        finally
        {
            if (ownedRead)
            {
                _rw.ExitReadLock();
            }
        }
    }

    internal void ReleasePublishedSnapshot()
    {
        // Clearing to null makes a second call find nothing to release.
        var previous = Interlocked.Exchange(ref _published, null);

        ReleasePublishedPins(previous);
    }

    internal ILorrovexReadEpoch BeginSnapshotIsolation()
    {
        // The read lock covers only the capture of buckets, root, pages and generation, and it is
        // released before the epoch is returned.
        _rw.EnterReadLock();

        try
        {
            var frozen = new Dictionary<string, Dictionary<string, LorrovexStoredDocument>>(StringComparer.Ordinal);
            var pinned = new List<Dictionary<string, LorrovexStoredDocument>>();

            foreach (var (name, bucket) in _state.Collections)
            {
                if (bucket.Count == 0)
                {
                    continue;
                }

                _state.PinOverlayBucket(bucket);
                pinned.Add(bucket);
                frozen[name] = bucket;
            }

            var rootPageId = _state.Directory?.RootPageId ?? 0;
            var directory = _state.Directory;
            // With no directory, rootPin is null and the callback skips the root unpin.
            var rootPin = directory?.PinRoot(rootPageId);
            var ramPages = _state.Pages.Allocator.PinLive();
            var gen = Generation;

            return new LorrovexMvccReadEpoch(
                directory,
                _state.Pager,
                frozen,
                rootPageId,
                rootPin,
                gen,
                () =>
                {
                    if (rootPin is not null)
                    {
                        directory?.UnpinRoot(rootPin);
                    }

                    _state.Pages.Allocator.Unpin(ramPages);

                    foreach (var bucket in pinned)
                    {
                        _state.UnpinOverlayBucket(bucket);
                    }
                },
                ramPages);
        }
        finally
        {
            _rw.ExitReadLock();
        }
    }

    public void Dispose() => _rw.Dispose();

    /// <summary>
    /// Undoes one snapshot's pins: the root if it was pinned, the RAM pages if any, then every
    /// pinned bucket. A null snapshot does nothing.
    /// </summary>
    private void ReleasePublishedPins(LorrovexPublishedReadSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        var rootPin = snapshot.RootPin;

        if (rootPin is not null)
        {
            snapshot.Directory?.UnpinRoot(rootPin);
        }

        var ramPages = snapshot.RamPages;

        if (ramPages is not null)
        {
            _state.Pages.Allocator.Unpin(ramPages);
        }

        foreach (var bucket in snapshot.Pinned)
        {
            _state.UnpinOverlayBucket(bucket);
        }
    }
}
