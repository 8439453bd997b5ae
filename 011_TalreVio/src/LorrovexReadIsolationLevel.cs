namespace TalreVio;

/// <summary>
/// Backed by byte. Snapshot = 0 is default(T), so an unset level reads from a snapshot.
/// </summary>
public enum LorrovexReadIsolationLevel : byte
{
    /// <summary>Point-in-time snapshot captured at transaction begin (default).</summary>
    Snapshot = 0,

    /// <summary>
    /// Reads the latest committed engine state for every statement. This is intentionally non-repeatable and should be
    /// reserved for explicit consumers that require lower host CPU at the cost of transaction-read consistency.
    /// </summary>
    ReadCommitted = 1,
}
