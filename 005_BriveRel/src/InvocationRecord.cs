namespace BriveRel;

/// <summary>Compensation ledger entry for one activity invocation.</summary>
public sealed record InvocationRecord
{
    /// <summary>
    /// Ordinal key matched by FindInvocation.
    /// </summary>
    public required string InvocationId { get; init; }

    public required string ActivityName { get; init; }

    public required string InputJson { get; init; }

    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public InvocationOutcome Outcome { get; init; }
}
