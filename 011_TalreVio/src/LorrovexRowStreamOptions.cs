/*
 * Holds immutable batch limits for streaming logical rows. The constructor checks every argument
 * before any property is assigned, so a built instance always holds in-range values. Otherwise it
 * throws ArgumentOutOfRangeException naming the bad parameter. Rows per batch must be 1 to 65536
 * and bytes per batch 256 to 64 MiB. Buffered batches must be 0 to 10000, and the optional cost
 * and yield caps must be at least 1 when given.
 */
using System;

namespace TalreVio;

/// <summary>
/// Limits for streaming logical rows as serialized batches.
/// </summary>
public sealed class LorrovexRowStreamOptions
{
    /// <summary>
    /// The defaults are 1024 rows and 4 * 1024 * 1024 = 4,194,304 bytes, and both lie inside the
    /// ranges checked below.
    /// </summary>
    private const int DefaultMaxRows = 1024;
    private const int DefaultMaxBytes = 4 * 1024 * 1024;

    public LorrovexRowStreamOptions(
        int maxRowsPerBatch = DefaultMaxRows,
        int maxBytesPerBatch = DefaultMaxBytes,
        int maxBufferedBatches = 0,
        long? maxCostRows = null,
        int? maxYieldRows = null)
    {
        if (maxRowsPerBatch < 1 || maxRowsPerBatch > 65536)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRowsPerBatch), maxRowsPerBatch, "Must be between 1 and 65536.");
        }

        // 64 * 1024 * 1024 = 67,108,864, the upper bound quoted in the message, so 64 MiB itself
        // is allowed and one byte more throws.
        if (maxBytesPerBatch < 256 || maxBytesPerBatch > 64 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytesPerBatch), maxBytesPerBatch, "Must be between 256 and 67108864.");
        }

        // 0 is accepted here and, per the property's doc, selects an unbuffered handoff rather
        // than a zero-depth channel.
        if (maxBufferedBatches is < 0 or > 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBufferedBatches), maxBufferedBatches, "Must be between 0 and 10000.");
        }

        // Null means no budget. Only a supplied value below 1, such as 0 or -5, is rejected.
        if (maxCostRows.HasValue && maxCostRows.Value < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCostRows), maxCostRows, "When set, MaxCostRows must be at least 1.");
        }

        if (maxYieldRows.HasValue && maxYieldRows.Value < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxYieldRows), maxYieldRows, "When set, MaxYieldRows must be at least 1.");
        }

        // The properties are assigned only after every check has passed, so a throwing constructor
        // never yields a half-set object.
        MaxRowsPerBatch = maxRowsPerBatch;
        MaxBytesPerBatch = maxBytesPerBatch;
        MaxBufferedBatches = maxBufferedBatches;
        MaxCostRows = maxCostRows;
        MaxYieldRows = maxYieldRows;
    }

    public int MaxRowsPerBatch { get; }

    public int MaxBytesPerBatch { get; }

    /// <summary>
    /// Bounded channel depth for <see cref="LorrovexPreparedQuery.StreamRowsAsync"/> (0 = <c>AllBatches(FlattenOptions)</c> unbuffered handoff).
    /// </summary>
    public int MaxBufferedBatches { get; }

    /// <summary>Optional materialized-row budget forwarded to every read scope under <see cref="LorrovexPreparedQuery.StreamRowsAsync"/>.</summary>
    public long? MaxCostRows { get; }

    /// <summary>Optional yield cap forwarded to every read scope under <see cref="LorrovexPreparedQuery.StreamRowsAsync"/>.</summary>
    public int? MaxYieldRows { get; }
}
