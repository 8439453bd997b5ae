namespace BriveRel;

/// <summary>
/// Creates a human task wait command.
/// </summary>
public sealed record CreateHumanTaskCommand : WorkflowCommand
{
    /// <summary>
    /// Gets the task identifier.
    /// </summary>
    public required string TaskId { get; init; }

    /// <summary>
    /// Gets the task name.
    /// </summary>
    public required string TaskName { get; init; }
}

/// <summary>
/// Forks execution into multiple isolated branches.
/// </summary>
public sealed record ForkParallelCommand : WorkflowCommand
{
    /// <summary>
    /// Gets the fork instance identifier.
    /// </summary>
    public required string ForkId { get; init; }

    /// <summary>
    /// Gets the expected branch count.
    /// </summary>
    public required int BranchCount { get; init; }

    /// <summary>
    /// Gets the pinned branch node references.
    /// </summary>
    public IReadOnlyList<string> BranchNodeRefs { get; init; } = Array.Empty<string>();
}
