namespace BriveRel.Runtime;

/// <summary>Engine health snapshot with outbox and active instance metrics.</summary>
public sealed record EngineHealth(int PendingActivityCount, int ActiveInstanceCount, DateTimeOffset SampledAt);
