namespace TalreVio;

/// <summary>
/// Strict = 0 is the default. Each later value gives up crash protection for throughput.
/// </summary>
public enum LorrovexWalDurabilityMode
{
    /// <summary>
    /// Flush after each WAL append when callers opt into per-operation flush (for example the async bulk-insert
    /// durability helpers). Slab v2 checkpoints remain framed/Brotli and load with backward compatibility.
    /// </summary>
    Strict = 0,

    /// <summary>
    /// Perform a single barrier flush after a logical unit (for example after all bulk rows have been appended).
    /// Crash-before-barrier loses the in-flight unit, which is acceptable pre-format-freeze but should be revisited
    /// before any beta publication.
    /// </summary>
    CommitBarrier = 1,

    /// <summary>
    /// Flush only at checkpoints. Highest throughput, least crash protection even relative to CommitBarrier; never
    /// suitable once a release-candidate format freeze takes effect.
    /// </summary>
    Throughput = 2,
}
