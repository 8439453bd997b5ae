namespace BriveRel;

/// <summary>Wait until all parallel branch invocations for <see cref="ForkId"/> have completed or failed.</summary>
public sealed record JoinParallelCommand : WorkflowCommand
{
    /// <summary>
    /// Matched against the fork identity journaled while branches are outstanding.
    /// </summary>
    public required string ForkId { get; init; }
}
