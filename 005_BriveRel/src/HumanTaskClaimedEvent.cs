namespace BriveRel;

/// <summary>
/// Records that an actor claimed a pending user task and the claiming identity.
/// </summary>
public sealed record HumanTaskClaimedEvent : HistoryEvent
{
    /// <summary>
    /// Identifier correlating this event back to its originating
    /// <see cref="HumanTaskNode"/>.
    /// </summary>
    public required string TaskId { get; init; }

    /// <summary>
    /// Identity that claimed the task. Recording or comparing this value is
    /// deliberately separate from authorization policy.
    /// </summary>
    public required string Assignee { get; init; }
}
