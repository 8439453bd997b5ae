namespace BriveRel;

/// <summary>Emitted when all branches of a fork have completed.</summary>
public sealed record ParallelJoinEvent : HistoryEvent
{
    /// <summary>
    /// Matches the ForkId of the ParallelForkEvent being closed.
    /// </summary>
    public required string ForkId { get; init; }
}
