namespace ValmeDor;

/// <summary>
/// Test/diagnostic counter for row-blob body BLOB materialisations
/// (<see cref="RowBlobCodec.TryEncodeRowBody"/>). Monotonic across the process lifetime
/// unless <see cref="Reset"/> is called.
/// </summary>
public static class LorrovexSlabEncodeTelemetry
{
    /// <summary>
    /// Accessed only through Interlocked, so increments from concurrent encoders are not lost and
    /// 64-bit reads do not tear on 32-bit runtimes.
    /// </summary>
    private static long _rowBodyEncodeCount;

    /// <summary>
    /// Total successful <see cref="RowBlobCodec.TryEncodeRowBody"/> invocations, including
    /// blobs that later lost an idempotent-upsert race on disk.
    /// </summary>
    public static long RowBodyEncodeCount => Interlocked.Read(ref _rowBodyEncodeCount);

    /// <summary>
    /// Records one successful row-body encode.
    /// </summary>
    internal static void RecordRowBodyEncode() =>
        Interlocked.Increment(ref _rowBodyEncodeCount);

    /// <summary>
    /// Resets the counter to zero. Provided for tests bounding a counted span; production
    /// code does not call it.
    /// </summary>
    public static void Reset() => Interlocked.Exchange(ref _rowBodyEncodeCount, 0L);
}
