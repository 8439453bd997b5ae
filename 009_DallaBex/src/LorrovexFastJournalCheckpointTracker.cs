/*
 * Counts journal bytes appended since the last checkpoint under Fast durability and decides when a
 * checkpoint snapshot should be planned. In any other durability mode the constructor clears the
 * thresholds and progress, and appends never trigger a checkpoint. Each append adds its length and
 * records when the journal first became dirty. The decision uses a policy taken from a bound
 * kernel or built from this tracker's own fields. PlanFastCheckpoint reports the Serializing and
 * then Swapping phases to the kernel and the sink, delegates serialization, and then resets
 * progress.
 */
using System.Threading;

namespace DallaBex;

/// <summary>
/// Tracks fast-write journal growth and decides when to prepare a checkpoint snapshot.
/// Runtime policy and phase reporting are delegated to <see cref="LorrovexPersistencePolicyKernel"/> once bound.
/// </summary>
internal sealed class LorrovexFastJournalCheckpointTracker
{
    private readonly LorrovexPrimaryCodecContext _codecContext;
    private readonly LorrovexWriteDurability _writeDurability;
    /// <summary>
    /// Null outside Fast durability.
    /// </summary>
    private long? _checkpointThresholdBytes;
    private TimeSpan? _checkpointMaxAge;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Bytes appended since the last ClearProgress.
    /// </summary>
    private long _uncheckpointedJournalBytes;
    /// <summary>
    /// Time of the first append after the last clear.
    /// </summary>
    private DateTime? _journalDirtySinceUtc;
    private Action<LorrovexCheckpointPhase>? _phaseSink;
    private LorrovexPersistencePolicyKernel? _policyKernel;

    internal LorrovexFastJournalCheckpointTracker(
        LorrovexWriteDurability writeDurability,
        long? fastJournalCheckpointThresholdBytes,
        TimeSpan? fastJournalCheckpointMaxAge,
        long fastJournalUncheckpointedInitialBytes,
        DateTime? fastJournalDirtySinceUtcInitial,
        TimeProvider timeProvider,
        LorrovexPrimaryCodecContext? codecContext = null)
    {
        _writeDurability = writeDurability;
        // Initial thresholds and progress are kept only for Fast. Other modes start empty.
        _checkpointThresholdBytes = writeDurability == LorrovexWriteDurability.Fast
            ? fastJournalCheckpointThresholdBytes
            : null;
        _checkpointMaxAge = writeDurability == LorrovexWriteDurability.Fast
            ? fastJournalCheckpointMaxAge
            : null;
        _uncheckpointedJournalBytes = writeDurability == LorrovexWriteDurability.Fast
            ? fastJournalUncheckpointedInitialBytes
            : 0;
        _journalDirtySinceUtc = writeDurability == LorrovexWriteDurability.Fast
            ? fastJournalDirtySinceUtcInitial
            : null;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _codecContext = codecContext ?? LorrovexPrimaryCodecContext.FromOptions(null);
    }

    internal bool TryAdvanceAfterAppend(int appendedJournalLineLengthBytes)
    {
        if (_writeDurability != LorrovexWriteDurability.Fast)
        {
            return false;
        }

        // A zero or negative length leaves the counters alone, but the policy is still evaluated,
        // so an age-based trigger can fire. The sum is checked and throws OverflowException if it
        // exceeds Int64.
        if (appendedJournalLineLengthBytes > 0)
        {
            _uncheckpointedJournalBytes = checked(_uncheckpointedJournalBytes + appendedJournalLineLengthBytes);
            if (!_journalDirtySinceUtc.HasValue)
            {
                // Only the first append after a clear sets this time, so age measures the oldest
                // write not yet checkpointed.
                _journalDirtySinceUtc = _timeProvider.GetUtcNow().UtcDateTime;
            }
        }

        // Once a kernel is bound, its policy is used and the fields set by ApplyPolicy are ignored
        // here.
        LorrovexJournalCheckpointPolicy policy = _policyKernel is null
            ? new LorrovexJournalCheckpointPolicy(_writeDurability, _checkpointThresholdBytes, _checkpointMaxAge, null)
            : _policyKernel.Policy;
        return LorrovexPersistencePolicyKernel.ShouldCheckpointAfterAppend(policy, _uncheckpointedJournalBytes, _journalDirtySinceUtc, _timeProvider);
    }

    internal void ApplyPolicy(LorrovexJournalCheckpointPolicy policy)
    {
        // A non-Fast policy is ignored, so this can change thresholds but not the durability mode.
        if (policy.WriteDurability != LorrovexWriteDurability.Fast)
        {
            return;
        }

        _checkpointThresholdBytes = policy.FastJournalCheckpointThresholdBytes;
        _checkpointMaxAge = policy.FastJournalCheckpointMaxAge;
    }

    internal void ClearProgress()
    {
        _uncheckpointedJournalBytes = 0;
        _journalDirtySinceUtc = null;
    }

    internal void SetPhaseSink(Action<LorrovexCheckpointPhase>? sink)
    {
        _phaseSink = sink;
    }

    internal void BindPolicyKernel(LorrovexPersistencePolicyKernel? kernel)
    {
        _policyKernel = kernel;
    }

    internal LorrovexPrimaryCommitResult? MaybePrepareCheckpointSnapshotBytes(
        LorrovexInMemoryDatabaseState state,
        int appendedJournalLineLengthBytes,
        CancellationToken cancellationToken = default)
    {
        if (!TryAdvanceAfterAppend(appendedJournalLineLengthBytes))
        {
            return null;
        }

        return PlanFastCheckpoint(state, cancellationToken);
    }

    /// <summary>
    /// A token already cancelled returns null with progress untouched. Cancellation after this
    /// point is not observed here.
    /// </summary>
    internal LorrovexPrimaryCommitResult? PlanFastCheckpoint(
        LorrovexInMemoryDatabaseState state,
        CancellationToken cancellationToken = default,
        DallaBex.IO.IFileAccessPort? files = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        // For each phase the kernel is notified first, then the sink. Swapping and Complete carry
        // the byte count of the planned snapshot.
        _policyKernel?.Enter(LorrovexCheckpointPhase.Serializing, 0);
        _phaseSink?.Invoke(LorrovexCheckpointPhase.Serializing);
        LorrovexPrimaryCommitResult result = LorrovexPrimaryPersistence.PlanFastCheckpoint(state, _codecContext, files);
        _policyKernel?.Enter(LorrovexCheckpointPhase.Swapping, result.BytesWritten);
        _phaseSink?.Invoke(LorrovexCheckpointPhase.Swapping);
        _policyKernel?.Complete(result.BytesWritten);
        // This runs only if planning returned, so if PlanFastCheckpoint throws, progress is kept
        // and a later append can trigger again.
        ClearProgress();
        return result;
    }
}
