namespace DallaBex;

/// <summary>Receives persistence observations.</summary>
public interface ILorrovexPersistenceInstrumentation
{
    /// <summary>Raised when a database has been opened.</summary>
    /// <param name="telemetry">The finalized timing.</param>
    void OnDatabaseOpened(in LorrovexOpenTelemetry telemetry) { }

    /// <summary>Raised for a persistence notice.</summary>
    /// <param name="notice">The typed notice payload.</param>
    void OnPersistenceNotice(in LorrovexPersistenceNotice notice) { }

    /// <summary>Raised after a storage compaction has completed.</summary>
    /// <param name="notice">The typed notice payload.</param>
    void OnStorageCompactionCompleted(in LorrovexStorageCompactionNotice notice) { }

    /// <summary>
    ///     Raised once per successful database checkpoint with the total
    ///     elapsed time.
    /// </summary>
    /// <param name="telemetry">The finalized elapsed duration.</param>
    void OnCheckpointCompleted(in LorrovexCheckpointTelemetry telemetry) { }

    /// <summary>Raised when a checkpoint phase has completed.</summary>
    /// <param name="phase">The phase just completed.</param>
    void OnCheckpointPhaseChanged(LorrovexCheckpointPhase phase) { }

    /// <summary>
    ///     Raised with the planner-chosen <see cref="LorrovexQueryPlanId" /> and the
    ///     estimated match count.
    /// </summary>
    /// <param name="planId">The chosen plan handle.</param>
    /// <param name="matchCountEstimate">
    ///     Planner estimate of the number of matching documents.
    /// </param>
    void OnQueryPlanChosen(LorrovexQueryPlanId planId, int matchCountEstimate) { }

    /// <summary>Raised once per commit attempted by the engine.</summary>
    /// <param name="telemetry">Finalized timing and authorization.</param>
    void OnCommitCompleted(in LorrovexCommitTelemetry telemetry);
}
