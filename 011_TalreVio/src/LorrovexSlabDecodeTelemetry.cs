using System.Threading;

namespace TalreVio;

/// <summary>
/// Optional test-only counters for proving mmap row access does not materialize full-row buffers for Int32-only logical types.
/// </summary>
internal static class LorrovexSlabDecodeTelemetry
{
    /// <summary>
    /// Shared across all cursors and threads, so it is only touched through Interlocked.
    /// </summary>
    private static long _rowBodyDecodeCount;

    public static long RowBodyDecodeCount => Interlocked.Read(ref _rowBodyDecodeCount);

    internal static void RecordRowBodyDecode() => Interlocked.Increment(ref _rowBodyDecodeCount);

    /// <summary>
    /// Sets the counter to zero atomically, so a concurrent increment is not lost halfway through
    /// the write.
    /// </summary>
    public static void Reset() => Interlocked.Exchange(ref _rowBodyDecodeCount, 0);
}
