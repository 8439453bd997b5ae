/*
 * Describes the rows one prefix-bucket purge supersedes, either as an explicit list of row indices
 * or as a contiguous range given by start and count, alongside process-wide counters for purge
 * telemetry. The list constructor zeroes the range fields and the range constructor leaves the
 * list null, so RowCount and GetRowIndex branch on whether the list is present.
 */
namespace TalreVio;

/// <summary>
/// Bucket-local second-WAL payload: rows superseded by a staged first-key SQL subquery delete from one index-prefix bucket.
/// Single-transaction only; never used for cross-bucket first-key purges.
/// </summary>
internal sealed class LorrovexBulkDeleteIndexPrefixPurge
{
    internal LorrovexBulkDeleteIndexPrefixPurge(
        string logicalTypeName,
        ushort fieldOrdinal,
        ValmeDor.LorrovexCellValue firstKeyValue,
        ulong stagingSnapshotTxnId,
        System.Collections.Generic.List<int> rowIndices)
    {
        LogicalTypeName = logicalTypeName;
        FieldOrdinal = fieldOrdinal;
        FirstKeyValue = firstKeyValue;
        StagingSnapshotTxnId = stagingSnapshotTxnId;
        RowIndices = rowIndices;
        ContiguousRangeStart = 0;
        ContiguousRangeCount = 0;
    }

    internal LorrovexBulkDeleteIndexPrefixPurge(
        string logicalTypeName,
        ushort fieldOrdinal,
        ValmeDor.LorrovexCellValue firstKeyValue,
        ulong stagingSnapshotTxnId,
        int contiguousRangeStart,
        int contiguousRangeCount)
    {
        LogicalTypeName = logicalTypeName;
        FieldOrdinal = fieldOrdinal;
        FirstKeyValue = firstKeyValue;
        StagingSnapshotTxnId = stagingSnapshotTxnId;
        RowIndices = null;
        ContiguousRangeStart = contiguousRangeStart;
        ContiguousRangeCount = contiguousRangeCount;
    }

    internal string LogicalTypeName { get; }

    internal ushort FieldOrdinal { get; }

    internal ValmeDor.LorrovexCellValue FirstKeyValue { get; }

    /// <summary>Uncommitted staging tip visible at prepare.</summary>
    internal ulong StagingSnapshotTxnId { get; }

    /// <summary>Materialized rows when a selective or global purge was prepared.</summary>
    internal System.Collections.Generic.List<int>? RowIndices { get; }

    internal int ContiguousRangeStart { get; }

    /// <summary>Non-zero when the purge stores a bounded row range instead of materializing positions.</summary>
    internal int ContiguousRangeCount { get; }

    /// <summary>
    /// A list wins even when empty; a range with start 100 and count 5 reports 5 rows with indices
    /// 100 through 104.
    /// </summary>
    internal int RowCount => RowIndices?.Count ?? ContiguousRangeCount;

    /// <summary>
    /// A null list with a zero count is neither list nor range and reports zero rows.
    /// </summary>
    internal bool IsContiguousRange => RowIndices is null && ContiguousRangeCount > 0;

    /// <summary>
    /// For a range, offset 3 with start 100 gives 103; for a list, offset 3 reads the fourth stored
    /// index.
    /// </summary>
    internal int GetRowIndex(int offset)
    {
        var materialized = RowIndices;
        if (materialized is null)
            return ContiguousRangeStart + offset;
        return materialized[offset];
    }
}

/// <summary>
/// Counters are process-wide and changed with Interlocked, so concurrent purges record without
/// locks; reads use Interlocked.Read to get whole 64-bit values.
/// </summary>
internal static class LorrovexBulkDeleteIndexPrefixTelemetry
{
    private static long _bucketRowsExamined;
    private static long _rowsSuperseded;
    private static long _firstKeyBucketsPurged;

    public static long BucketRowsExamined => System.Threading.Interlocked.Read(ref _bucketRowsExamined);

    public static long RowsSuperseded => System.Threading.Interlocked.Read(ref _rowsSuperseded);

    public static long FirstKeyBucketsPurged => System.Threading.Interlocked.Read(ref _firstKeyBucketsPurged);

    internal static void RecordBucketRowExamined() =>
        System.Threading.Interlocked.Increment(ref _bucketRowsExamined);

    /// <summary>
    /// Zero or negative counts are ignored, so a batch can never lower the counter.
    /// </summary>
    internal static void RecordBucketRowExamined(int count)
    {
        if (count > 0)
            System.Threading.Interlocked.Add(ref _bucketRowsExamined, count);
    }

    internal static void RecordRowSuperseded() =>
        System.Threading.Interlocked.Increment(ref _rowsSuperseded);

    internal static void RecordFirstKeyBucketPurged() =>
        System.Threading.Interlocked.Increment(ref _firstKeyBucketsPurged);

    /// <summary>
    /// Each counter is zeroed separately, so a concurrent reader may see some reset and others not
    /// yet.
    /// </summary>
    public static void Reset()
    {
        System.Threading.Interlocked.Exchange(ref _bucketRowsExamined, 0);
        System.Threading.Interlocked.Exchange(ref _rowsSuperseded, 0);
        System.Threading.Interlocked.Exchange(ref _firstKeyBucketsPurged, 0);
    }
}
