/*
 * Tracks one aggregate's checkpoint policy, current phase and last snapshot size, and forwards
 * each phase change to an optional progress sink. Run moves through Serializing, the body,
 * Swapping and Completed, and always ends in Idle. Reaching Idle also detaches the sink, so an
 * attached sink serves a single checkpoint. The static ShouldCheckpointAfterAppend decides by age
 * or byte count whether a fast journal is due.
 */
namespace DallaBex;

/// <summary>
/// Commit and checkpoint state owned by <see cref="LorrovexPersistenceAggregate"/> (not global).
/// </summary>
internal sealed class LorrovexPersistencePolicyKernel
{
    private LorrovexJournalCheckpointPolicy _policy;
    private LorrovexCheckpointPhase _phase;
    /// <summary>
    /// Only positive sizes overwrite this, so calls passing zero report the previous size again.
    /// </summary>
    private long _lastSnapshotBytes;
    private IProgress<LorrovexCheckpointProgress>? _progress;

    internal LorrovexPersistencePolicyKernel(LorrovexJournalCheckpointPolicy policy) =>
        _policy = policy;

    internal LorrovexJournalCheckpointPolicy Policy => _policy;
    internal LorrovexCheckpointPhase Phase => _phase;
    internal long LastSnapshotBytes => _lastSnapshotBytes;

    internal void AttachProgress(IProgress<LorrovexCheckpointProgress>? progress) =>
        _progress = progress;

    internal void Apply(LorrovexJournalCheckpointPolicy policy) =>
        _policy = policy;

    /// <summary>
    /// Durability other than Fast never triggers a checkpoint. The age test needs both a max age
    /// and a dirty-since time; the byte test needs a threshold. With threshold 1000, 1000
    /// uncheckpointed bytes returns true; with neither set it is false.
    /// </summary>
    internal static bool ShouldCheckpointAfterAppend(
        LorrovexJournalCheckpointPolicy policy,
        long uncheckpointedBytes,
        DateTime? dirtySinceUtc,
        TimeProvider clock)
    {
        if (policy.WriteDurability != LorrovexWriteDurability.Fast)
            return false;

        if (policy.FastJournalCheckpointMaxAge is { } maxAge && dirtySinceUtc is { } since)
        {
            var utcNow = clock.GetUtcNow().UtcDateTime;
            // The comparison is inclusive: with a max age of 5s, a journal dirty for exactly 5s is
            // due.
            if (utcNow - since >= maxAge)
                return true;
        }

        return policy.FastJournalCheckpointThresholdBytes is { } thresholdBytes
               && uncheckpointedBytes >= thresholdBytes;
    }

    internal bool ShouldCheckpointAfterAppend(
        long uncheckpointedBytes,
        DateTime? dirtySinceUtc,
        TimeProvider clock) =>
        ShouldCheckpointAfterAppend(_policy, uncheckpointedBytes, dirtySinceUtc, clock);

    internal void Enter(LorrovexCheckpointPhase phase, long snapshotBytes = 0)
    {
        _phase = phase;
        if (snapshotBytes > 0)
            _lastSnapshotBytes = snapshotBytes;
        Report(phase, _lastSnapshotBytes);
    }

    internal void Complete(long snapshotBytes = 0)
    {
        if (snapshotBytes > 0)
            _lastSnapshotBytes = snapshotBytes;
        _phase = LorrovexCheckpointPhase.Completed;
        Report(LorrovexCheckpointPhase.Completed, _lastSnapshotBytes);
    }

    internal void Idle()
    {
        _phase = LorrovexCheckpointPhase.Idle;
        Report(LorrovexCheckpointPhase.Idle, _lastSnapshotBytes);
        // Cleared after the Idle report, so that final report still reaches the sink.
        _progress = null;
    }

    /// <summary>
    /// Executes a checkpoint swap with phase reporting. Caller holds exclusive persistence gates.
    /// </summary>
    internal void Run(Action body, Action<LorrovexCheckpointPhase>? notify)
    {
        // If body throws, Swapping and Completed are skipped, but the finally block still reports
        // Idle and the exception propagates. No size is passed, so reports carry the last recorded
        // snapshot size.
        Enter(LorrovexCheckpointPhase.Serializing);
        notify?.Invoke(LorrovexCheckpointPhase.Serializing);
        try
        {
            body();
            Enter(LorrovexCheckpointPhase.Swapping);
            notify?.Invoke(LorrovexCheckpointPhase.Swapping);
            Complete();
            notify?.Invoke(LorrovexCheckpointPhase.Completed);
        }
        finally
        {
            Idle();
            notify?.Invoke(LorrovexCheckpointPhase.Idle);
        }
    }

    private void Report(LorrovexCheckpointPhase phase, long snapshotBytes)
    {
        if (_progress is not { } progress)
            return;
        try
        {
            // Sink exceptions are swallowed so a failing callback cannot abort the checkpoint.
            progress.Report(new LorrovexCheckpointProgress(phase, snapshotBytes));
        }
        catch
        {
            // callbacks must not break persistence
        }
    }
}
