namespace BriveRel;

/// <summary>Request to run a named activity.</summary>
public sealed record ScheduleActivityCommand : WorkflowCommand
{
    public required string ActivityName { get; init; }
    /// <summary>
    /// Kept apart from ActivityName so that two runs of the same activity stay distinguishable.
    /// </summary>
    public required string InvocationId { get; init; }
    public required string InputJson { get; init; }
}
