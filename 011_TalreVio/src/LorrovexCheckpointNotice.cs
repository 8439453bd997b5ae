namespace TalreVio;

/// <summary>
/// Emitted when a checkpoint completed and the requested WAL truncate succeeded (data file fsync + truncate back to
/// header). Implement on a background worker only; the engine does not invoke managed code from its internal lock.
/// </summary>
public readonly record struct LorrovexCheckpointNotice(
    ulong CheckpointsCompleted,
    long PrimaryFileLengthBytes,
    bool WalTruncatedToHeaderOnly);
