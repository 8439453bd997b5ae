/*
 * Holds the Visibility, Mutations and Hydration service handles, each assigned once by the
 * constructor, and forwards the scan-style visible-row reads to Visibility.
 */
using System.Collections.Immutable;
using System.Text.Json;
using TalreVio.Index;
using TalreVio.Wal;
using Robotico.Result;
using Robotico.Result.Errors;
using ValmeDor;

namespace TalreVio;

internal sealed partial class LorrovexLiveEngineState
{
    internal LorrovexVisibilityService Visibility { get; }

    internal LorrovexMutationService Mutations { get; }

    internal LorrovexHydrationService Hydration { get; }

    internal IEnumerable<LorrovexRowRecord> EnumerateVisibleRows(string logicalTypeName, ulong readSnapshotTxnId)
        => Visibility.EnumerateVisibleRows(logicalTypeName, readSnapshotTxnId);

    /// <summary>
    /// A null maxCostRows is passed through, leaving the uncapped case to the service.
    /// </summary>
    internal Result<long> TryCountVisibleRowsWithOptionalScanCap(
        string logicalTypeName,
        ulong readSnapshotTxnId,
        long? maxCostRows)
        => Visibility.TryCountVisibleRowsWithOptionalScanCap(logicalTypeName, readSnapshotTxnId, maxCostRows);

    /// <summary>
    /// Returns a plain int, unlike the long Result variant above.
    /// </summary>
    internal int CountVisibleRows(string logicalTypeName, ulong readSnapshotTxnId)
        => Visibility.CountVisibleRows(logicalTypeName, readSnapshotTxnId);
}
