namespace BriveRel;

/// <summary>Emitted when a parallel fork is opened.</summary>
public sealed record ParallelForkEvent : HistoryEvent
{
    /// <summary>
    /// Identifier that the matching ParallelJoinEvent repeats to close this fork.
    /// </summary>
    public required string ForkId { get; init; }
    public required int BranchCount { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so it may hold fewer entries than BranchCount.
    /// </summary>
    public IReadOnlyList<string> BranchNodeRefs { get; init; } = Array.Empty<string>();
}
