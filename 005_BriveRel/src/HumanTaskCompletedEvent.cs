namespace BriveRel;

/// <summary>
/// Records that a pending user task produced its typed result and the workflow
/// instance resumed executing its continuation.
/// </summary>
public sealed record HumanTaskCompletedEvent : HistoryEvent
{
    /// <summary>
    /// Identifier correlating this event back to its originating
    /// <see cref="HumanTaskNode"/>.
    /// </summary>
    public required string TaskId { get; init; }

    /// <summary>
    /// JSON encoding of the submission matching the reserved completion result
    /// contract for the task. Carried as a
    /// string so the base set stays free of host-defined result types.
    /// </summary>
    public required string ResultJson { get; init; }
}
