/*
 * Records the rows matched by an index-prefix delete, either as an explicit list of row indices or
 * as a contiguous range. ToPurge turns the capture into a purge record and picks the list or range
 * constructor according to which form is held.
 */
using System.Collections.Generic;

namespace TalreVio;

/// <summary>Durable index-prefix partial collection before purge and tombstone.</summary>
internal readonly struct LorrovexIndexPrefixDeleteCapture
{
    internal LorrovexIndexPrefixDeleteCapture(List<int> rowIndices)
    {
        RowIndices = rowIndices;
        ContiguousRangeStart = 0;
        ContiguousRangeCount = 0;
    }

    internal LorrovexIndexPrefixDeleteCapture(int contiguousRangeStart, int contiguousRangeCount)
    {
        RowIndices = null;
        ContiguousRangeStart = contiguousRangeStart;
        ContiguousRangeCount = contiguousRangeCount;
    }

    internal List<int>? RowIndices { get; }

    internal int ContiguousRangeStart { get; }

    internal int ContiguousRangeCount { get; }

    internal int Count => RowIndices?.Count ?? ContiguousRangeCount;

    /// <summary>
    /// A range with a count of zero is not reported as a range. This also applies to a
    /// default-constructed capture, which has no list and a zero count.
    /// </summary>
    internal bool IsContiguousRange => RowIndices == null && ContiguousRangeCount > 0;

    internal LorrovexBulkDeleteIndexPrefixPurge ToPurge(
        string logicalTypeName,
        ushort fieldOrdinal,
        ValmeDor.LorrovexCellValue firstKeyValue,
        ulong stagingSnapshotTxnId)
    {
        var indices = RowIndices;
        // A null list selects the range overload; otherwise the list itself is handed to the purge
        // record.
        return indices == null
            ? new LorrovexBulkDeleteIndexPrefixPurge(
                logicalTypeName,
                fieldOrdinal,
                firstKeyValue,
                stagingSnapshotTxnId,
                ContiguousRangeStart,
                ContiguousRangeCount)
            : new LorrovexBulkDeleteIndexPrefixPurge(
                logicalTypeName,
                fieldOrdinal,
                firstKeyValue,
                stagingSnapshotTxnId,
                indices);
    }
}
