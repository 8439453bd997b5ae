namespace TalreVio;

/// <summary>
/// Eager = 0 is default(T), so an unset mode loads everything at open.
/// </summary>
public enum LorrovexPrimaryHydrationMode
{
    /// <summary>
    /// Load all slab/index artifacts and populate row caches at LIVE OPEN.
    /// This preserves pre-Phase-0 behavior and is the default.
    /// </summary>
    Eager = 0,

    /// <summary>
    /// Defer slab/index materialization to read-time against the checkpoint mapping.
    /// Catalog discovery still happens at LIVE OPEN; dirty pages and deferred segments
    /// are materialized lazily on first read touching a type.
    /// </summary>
    Deferred = 1,
}
