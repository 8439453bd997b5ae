namespace DallaBex;

/// <summary>Progress of a checkpoint at one phase.</summary>
/// <param name="Phase">Checkpoint pipeline phase.</param>
/// <param name="SnapshotBytes">Snapshot size in bytes at the event point.</param>
public readonly record struct LorrovexCheckpointProgress(
    LorrovexCheckpointPhase Phase,
    long SnapshotBytes);
