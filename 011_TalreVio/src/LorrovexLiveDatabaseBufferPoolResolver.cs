using TalreVio.Buffers;

namespace TalreVio;

/// <summary>
/// Resolves the effective buffer pool for live open options. Centralized so open policy remains unit-testable without parsing I/O paths.
/// </summary>
internal static class LorrovexLiveDatabaseBufferPoolResolver
{
    /// <summary>
    /// An explicit pool always wins. A missing budget defaults to 16 MiB, and a budget of zero or
    /// less turns pinning off.
    /// </summary>
    internal static ILorrovexBufferPool Resolve(LorrovexLiveOpenOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (options.BufferPool is not null)
        {
            return options.BufferPool;
        }

        var budget = options.MaxPinnedBytes ?? 16 * 1024 * 1024;
        if (budget <= 0)
        {
            return LorrovexNullBufferPool.Instance;
        }

        // The page size is a quarter of the budget, clamped to between 4 KiB and 1 MiB. For
        // example, 16 MiB gives 1 MiB pages and 16 pages, and 8 KiB gives 4 KiB pages and 2 pages.
        var pageSize = Math.Clamp((int)Math.Min(budget / 4, 1024 * 1024), 4 * 1024, 1024 * 1024);
        // At least two pages are kept, even when the budget is smaller than two pages.
        var maxPages = Math.Max(2, (int)(budget / pageSize));
        return new LorrovexBoundedClockBufferPool(new LorrovexBoundedClockBufferPoolOptions(maxPages, pageSize));
    }
}
