namespace TalreVio.Wal;

/// <summary>Counters from applying WAL frames during recovery.</summary>
public readonly record struct LorrovexWalReplayStats(
    int FramesApplied,
    int IndexPostingDeltaFramesApplied = 0,
    int FramesSkippedByCheckpointWatermark = 0);
