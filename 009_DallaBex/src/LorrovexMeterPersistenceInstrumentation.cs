using System.Diagnostics.Metrics;

namespace DallaBex;

/// <summary>
/// Instrumentation installed when <see cref="LorrovexOpenOptions.EngineMetricsMeter"/> is set: it
/// forwards every event to the user's hook (when there is one) and records engine meters.
/// <c>lorrovex.fs.journal_chain_footprint_bytes</c> is always opened; it reports the journal bytes
/// appended since the last checkpoint. <c>lorrovex.fs.checkpoint_disk_footprint</c> records the
/// primary bytes written by each checkpoint and is opened only when the user also supplied
/// <see cref="LorrovexOpenOptions.Instrumentation"/>.
/// </summary>
internal sealed class LorrovexMeterPersistenceInstrumentation : ILorrovexPersistenceInstrumentation
{
    internal const string JournalChainFootprintName = "lorrovex.fs.journal_chain_footprint_bytes";
    internal const string CheckpointDiskFootprintName = "lorrovex.fs.checkpoint_disk_footprint";

    private readonly ILorrovexPersistenceInstrumentation? _user;
    private readonly Histogram<long>? _checkpointDiskFootprint;
    private long _journalChainBytes;

    internal LorrovexMeterPersistenceInstrumentation(Meter meter, ILorrovexPersistenceInstrumentation? user)
    {
        ArgumentNullException.ThrowIfNull(meter);
        _user = user;
        meter.CreateObservableGauge(
            JournalChainFootprintName,
            () => Interlocked.Read(ref _journalChainBytes),
            unit: "By",
            description: "Journal sidecar bytes appended since the last checkpoint.");
        if (user is not null)
        {
            _checkpointDiskFootprint = meter.CreateHistogram<long>(
                CheckpointDiskFootprintName,
                unit: "By",
                description: "Primary file bytes written by a checkpoint.");
        }
    }

    public void OnDatabaseOpened(in LorrovexOpenTelemetry telemetry) => _user?.OnDatabaseOpened(in telemetry);

    public void OnPersistenceNotice(in LorrovexPersistenceNotice notice) => _user?.OnPersistenceNotice(in notice);

    public void OnStorageCompactionCompleted(in LorrovexStorageCompactionNotice notice)
    {
        // A compaction rewrites the primary and drops the journal chain.
        Interlocked.Exchange(ref _journalChainBytes, 0);
        _checkpointDiskFootprint?.Record(notice.SnapshotLengthBytes);
        _user?.OnStorageCompactionCompleted(in notice);
    }

    public void OnCheckpointCompleted(in LorrovexCheckpointTelemetry telemetry)
    {
        Interlocked.Exchange(ref _journalChainBytes, 0);
        _user?.OnCheckpointCompleted(in telemetry);
    }

    public void OnCheckpointPhaseChanged(LorrovexCheckpointPhase phase) => _user?.OnCheckpointPhaseChanged(phase);

    public void OnQueryPlanChosen(LorrovexQueryPlanId planId, int matchCountEstimate) =>
        _user?.OnQueryPlanChosen(planId, matchCountEstimate);

    public void OnCommitCompleted(in LorrovexCommitTelemetry telemetry)
    {
        if (telemetry.SnapshotLengthBytes > 0)
        {
            // The commit wrote the primary (a Secure commit or a due Fast checkpoint), after which
            // the journal is removed.
            Interlocked.Exchange(ref _journalChainBytes, 0);
            _checkpointDiskFootprint?.Record(telemetry.SnapshotLengthBytes);
        }
        else
        {
            Interlocked.Add(ref _journalChainBytes, telemetry.JournalLineLengthBytes);
        }

        _user?.OnCommitCompleted(in telemetry);
    }
}
