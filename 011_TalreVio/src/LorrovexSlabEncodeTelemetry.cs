/*
 * Keeps a process-wide count of row body encodes, which callers in the assembly bump, and which
 * anyone can read or reset to zero from any thread.
 */
namespace TalreVio;

public static class LorrovexSlabEncodeTelemetry
{
    private static long _rowBodyEncodeCount;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit platforms, where a plain read
    /// could tear.
    /// </summary>
    public static long RowBodyEncodeCount =>
        System.Threading.Interlocked.Read(ref _rowBodyEncodeCount);

    internal static void RecordRowBodyEncode() =>
        System.Threading.Interlocked.Increment(ref _rowBodyEncodeCount);

    public static void Reset() =>
        System.Threading.Interlocked.Exchange(ref _rowBodyEncodeCount, 0L);
}
