namespace BriveRel;

/// <summary>
/// Records that a pending user task came into existence, suspending the
/// workflow instance until a typed completion is submitted through the client
/// surface.
/// </summary>
public sealed record HumanTaskCreatedEvent : HistoryEvent
{
    /// <summary>
    /// Identifier correlating this event back to its originating
    /// <see cref="HumanTaskNode"/>.
    /// </summary>
    public required string TaskId { get; init; }

    /// <summary>
    /// Task name carried from the <see cref="HumanTaskNode"/>.
    /// </summary>
    public required string TaskName { get; init; }
}
