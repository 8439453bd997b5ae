/*
 * Holds one event subject per engine notification stream and hands out each only through its
 * IObservable view. Engine code calls the matching Publish method to send a value to that stream's
 * current subscribers. Dispose calls OnCompleted on all seven subjects in declaration order.
 */
using ValmeDor.Reactive;

namespace TalreVio.Internal;

/// <summary>Typed subjects for Lorrovex-owned IObservable (no Rx.NET facade).</summary>
internal sealed class LorrovexObservableHub : IDisposable
{
    /// <summary>
    /// Each subject is created once with the hub and lives until Dispose; the properties below
    /// return these same instances.
    /// </summary>
    private readonly LorrovexEventSubject<LorrovexCommitNotice> _committed = new();
    private readonly LorrovexEventSubject<LorrovexCheckpointNotice> _checkpoints = new();
    private readonly LorrovexEventSubject<LorrovexStorageHealthSnapshot> _health = new();
    private readonly LorrovexEventSubject<LorrovexEngineNotice> _engine = new();
    private readonly LorrovexEventSubject<LorrovexPersistenceState> _writePersistence = new();
    private readonly LorrovexEventSubject<LorrovexEngineStateTick> _engineStateTick = new();
    private readonly LorrovexEventSubject<LorrovexAsyncPersistenceFailure> _asyncPersistenceFailures = new();

    public IObservable<LorrovexCommitNotice> CommittedWrites => _committed;

    public IObservable<LorrovexCheckpointNotice> CheckpointsCompleted => _checkpoints;

    public IObservable<LorrovexStorageHealthSnapshot> StorageHealthSampled => _health;

    public IObservable<LorrovexEngineNotice> EngineNotices => _engine;

    public IObservable<LorrovexPersistenceState> WritePersistenceActivity => _writePersistence;

    /// <summary>True when at least one <see cref="WritePersistenceActivity"/> subscriber is active.</summary>
    public bool WritePersistenceHasObservers => _writePersistence.HasObservers;

    public IObservable<LorrovexEngineStateTick> EngineStateSampled => _engineStateTick;

    public IObservable<LorrovexAsyncPersistenceFailure> AsyncPersistenceFailures => _asyncPersistenceFailures;

    /// <summary>
    /// Publishing hands the value straight to the subject; the hub adds no buffering or filtering
    /// of its own.
    /// </summary>
    public void PublishCommitted(in LorrovexCommitNotice notice) => _committed.OnNext(notice);

    public void PublishCheckpoint(in LorrovexCheckpointNotice notice) => _checkpoints.OnNext(notice);

    public void PublishHealth(in LorrovexStorageHealthSnapshot snapshot) => _health.OnNext(snapshot);

    public void PublishEngine(in LorrovexEngineNotice notice) => _engine.OnNext(notice);

    /// <summary>
    /// Callers can check WritePersistenceHasObservers first to skip building a state value that
    /// nobody would receive.
    /// </summary>
    public void PublishWritePersistence(in LorrovexPersistenceState state) => _writePersistence.OnNext(state);

    public void PublishEngineStateTick(in LorrovexEngineStateTick tick) => _engineStateTick.OnNext(tick);

    public void PublishAsyncPersistenceFailure(in LorrovexAsyncPersistenceFailure failure) =>
        _asyncPersistenceFailures.OnNext(failure);

    /// <summary>
    /// Only completes the subjects; no disposed flag is set, so Publish calls made after Dispose
    /// still reach the subjects.
    /// </summary>
    public void Dispose()
    {
        _committed.OnCompleted();
        _checkpoints.OnCompleted();
        _health.OnCompleted();
        _engine.OnCompleted();
        _writePersistence.OnCompleted();
        _engineStateTick.OnCompleted();
        _asyncPersistenceFailures.OnCompleted();
    }
}
