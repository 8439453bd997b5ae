namespace TalreVio.Ram;

/// <summary>
/// When non-zero barriers are used, the commit may return before checkpoint/fsync acknowledgment.
/// Use <see cref="LorrovexCommitPersistenceMode.DiskAcknowledged"/> for synchronous OS flush of WAL through the commit barrier
/// before waiting for default flushable-RAM coordinates; when the committing transaction is an internal RAM overflow spill,
/// disk acknowledgment is skipped so physical flush does not run while the engine write lock is held.
/// </summary>
public enum LorrovexCommitPersistenceMode
{
    /// <summary>Base behavior: commit publishes WAL metadata; coordinator may capture RAM checkpoint coordinates when configured.</summary>
    RamDefault = 0,

    /// <summary>
    /// RamDefault is the default for a commit's persistenceMode, so DiskQueued must be passed
    /// explicitly.
    /// </summary>
    DiskQueued = 1,

    /// <summary>Commit blocks until WAL is OS-flushed through the commit barrier and until default flushable-RAM coordinates, where configured, are satisfied (or wall-clock wait elapses after OS flush).</summary>
    DiskAcknowledged = 2,
}
