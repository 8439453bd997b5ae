/*
 * Manages three notice streams. The hub publishes commit, compaction and persistence notices into
 * subjects. Two adapters reshape these streams for subscribers: one turns commit notices into
 * replication notices, and the other puts buffered open-time notices ahead of the live persistence
 * stream. Disposing the hub signals completion on all three subjects.
 */
using System.Diagnostics.CodeAnalysis;
using ValmeDor.Reactive;

namespace DallaBex.Internal;

// Owns the three notice subjects and their lifecycle.
internal sealed class DallaBexObservableHub : IDisposable
{
    readonly LorrovexEventSubject<DallaBexCommitNotice> _committed = new();
    readonly LorrovexEventSubject<LorrovexStorageCompactionNotice> _compaction = new();
    readonly LorrovexEventSubject<LorrovexPersistenceNotice> _persistence = new();

    public IObservable<DallaBexCommitNotice> CommittedDurableWrites => _committed;
    public IObservable<LorrovexStorageCompactionNotice> StorageCompactionCompleted => _compaction;
    public IObservable<LorrovexPersistenceNotice> PersistenceNotices => _persistence;

    /// <summary>
    /// Reports whether the commit subject has any observers, so callers can check this before
    /// building a commit notice.
    /// </summary>
    public bool HasCommittedObservers => _committed.HasObservers;

    public void PublishCommitted(in DallaBexCommitNotice notice) => _committed.OnNext(notice);
    public void PublishCompaction(in LorrovexStorageCompactionNotice notice) => _compaction.OnNext(notice);
    public void PublishPersistence(in LorrovexPersistenceNotice notice) => _persistence.OnNext(notice);

    public void Dispose()
    {
        _committed.OnCompleted();
        _compaction.OnCompleted();
        _persistence.OnCompleted();
    }
}

// Forwards each DallaBexCommitNotice as a LorrovexJournalReplicationCommitNotice.
internal sealed class LorrovexJournalCommitObservationObservable(IObservable<DallaBexCommitNotice> source)
    : IObservable<LorrovexJournalReplicationCommitNotice>
{
    public IDisposable Subscribe(IObserver<LorrovexJournalReplicationCommitNotice> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        // The caller's observer is wrapped, and the disposable returned comes from the source
        // itself, so disposing it unsubscribes from the source.
        return source.Subscribe(new ForwardingObserver(observer));
    }

    sealed class ForwardingObserver(IObserver<LorrovexJournalReplicationCommitNotice> target) : IObserver<DallaBexCommitNotice>
    {
        /// <summary>
        /// Copies three fields from the commit notice into a new replication notice for each value.
        /// </summary>
        public void OnNext(DallaBexCommitNotice value) => target.OnNext(new LorrovexJournalReplicationCommitNotice(value.NewSequence, value.OperationCount, value.JournalLineLengthBytes));

        [ExcludeFromCodeCoverage]
        public void OnError(Exception error) => target.OnError(error);

        [ExcludeFromCodeCoverage]
        public void OnCompleted() => target.OnCompleted();
    }
}

// Replays the open notices to each new subscriber before forwarding the live persistence tail. The
// catch swallows failures of the subscriber during the replay.
internal sealed class LorrovexOpenPersistenceObservable(
    IReadOnlyList<LorrovexPersistenceNotice> openReplay,
    IObservable<LorrovexPersistenceNotice> tail) : IObservable<LorrovexPersistenceNotice>
{
    public IDisposable Subscribe(IObserver<LorrovexPersistenceNotice> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);

        // The replay runs synchronously on the subscribing thread and finishes before the tail
        // subscription is made.
        foreach (var notice in openReplay)
        {
            try { observer.OnNext(notice); } catch (Exception) { }
        }

        // The returned disposable covers only the tail subscription, because the replayed notices
        // have already been delivered by this point.
        return tail.Subscribe(observer);
    }
}
