/*
 * Compacts storage under the exclusive persistence lock. Both variants run the compaction and
 * report its duration and notice. They then invalidate the primary cache and pack the volume when
 * single-file mode is on. The sync variant gets phase notifications from the checkpoint state
 * machine. The async variant drives the phases itself through the policy kernel, with an optional
 * progress observer, and always returns the kernel to Idle.
 */
using DallaBex.Internal;
using DallaBex.IO;
using Robotico.Result;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{

    public void CompactStorage()
    {
        ThrowIfDisposed();
        _engine.Persist.EnterExclusive();
        try
        {
            RunCheckpointStateMachine(() =>
            {
                var (notice, elapsed) = LorrovexStorageCompactionPersistence.RunCompactStorageSync(
                    _engine.Volume,
                    _engine.Live,
                    _engine.Persist.FastJournal,
                    _engine.Persist.GroupCommit,
                    _engine.Persist.CodecContext,
                    _engine.Live.PublishReadSnapshot);
                TryNotifyCheckpointCompleted(elapsed);
                RaiseStorageCompactionCompleted(in notice);
                _engine.Persist.V3PrimaryCache.Invalidate();
                PackLiveVolumeIfEnabled();
            });
        }
        finally
        {
            _engine.Persist.ExitExclusive();
        }
    }

    /// <summary>Async counterpart of <see cref="CompactStorage"/>.</summary>
    public Task CompactStorageAsync(CancellationToken cancellationToken = default)
        => CompactStorageAsync(progress: null, cancellationToken);

    /// <summary>Same as <see cref="CompactStorageAsync(CancellationToken)"/> plus a checkpoint progress observer.</summary>
    public async Task CompactStorageAsync(IProgress<LorrovexCheckpointProgress>? progress, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        _engine.Volume.RequireAsyncFiles();
        // Cancellation is checked before waiting for the lock and again after acquiring it, since
        // the wait can be long.
        cancellationToken.ThrowIfCancellationRequested();
        await _engine.Persist.EnterExclusiveAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var policy = _engine.Persist.EnsurePolicyKernel();
            policy.AttachProgress(progress);
            // Emit Serializing only after the lock is held and progress is attached.
            NotifyCheckpointPhase(LorrovexCheckpointPhase.Serializing);
            // Serializing reports 0 bytes; Swapping reports the new snapshot length.
            policy.Enter(LorrovexCheckpointPhase.Serializing, 0L);
            var (notice, elapsed) = await LorrovexStorageCompactionPersistence
                .RunCompactStorageAsync(
                    _engine.Volume,
                    _engine.Live,
                    _engine.Persist.FastJournal,
                    cancellationToken,
                    _engine.Persist.GroupCommit,
                    _engine.Persist.CodecContext,
                    _engine.Live.PublishReadSnapshot)
                .ConfigureAwait(false);
            NotifyCheckpointPhase(LorrovexCheckpointPhase.Swapping);
            policy.Enter(LorrovexCheckpointPhase.Swapping, notice.SnapshotLengthBytes);
            TryNotifyCheckpointCompleted(elapsed);
            RaiseStorageCompactionCompleted(in notice);
            // The primary file was rewritten, so the cached primary view is dropped.
            _engine.Persist.V3PrimaryCache.Invalidate();
            PackLiveVolumeIfEnabled();
            NotifyCheckpointPhase(LorrovexCheckpointPhase.Completed);
            policy.Complete(notice.SnapshotLengthBytes);
        }
        finally
        {
            // PolicyKernel is read with a null check because a cancellation right after taking the
            // lock exits before EnsurePolicyKernel runs.
            _engine.Persist.PolicyKernel?.Idle();
            NotifyCheckpointPhase(LorrovexCheckpointPhase.Idle);
            _engine.Persist.ExitExclusive();
        }
    }

    private void PackLiveVolumeIfEnabled()
    {
        // Set from the open options in AttachOpen.
        if (_singleFileVolume)
        {
            LorrovexVolumeLifecycle.PackLiveAfterCompact(_engine.Volume, _engine.Live.State);
        }
    }
}
