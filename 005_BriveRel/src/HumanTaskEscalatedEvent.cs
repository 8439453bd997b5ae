namespace BriveRel;

/// <summary>
/// Records that a pending user task's SLA lapsed and an escalation was
/// triggered on the timer-sourced lane.
/// </summary>
public sealed record HumanTaskEscalatedEvent : HistoryEvent
{
    /// <summary>
    /// Identifier correlating this event back to its originating
    /// <see cref="HumanTaskNode"/>.
    /// </summary>
    public required string TaskId { get; init; }

    /// <summary>
    /// Reason code describing why escalation was triggered, e.g. SLA lapse.
    /// </summary>
    public required string ReasonCode { get; init; }
}
