namespace TalreVio;

/// <summary>
/// Per-call options for <see cref="LorrovexLiveDatabase.TryBeginReadSnapshot(LorrovexReadSnapshotOptions)"/>.
/// A null Isolation falls back to the open-time default isolation.
/// </summary>
public readonly record struct LorrovexReadSnapshotOptions(LorrovexReadIsolationLevel? Isolation = null);
