/*
 * Exposes the snapshot-reading aggregate queries on the engine state. Every member forwards its
 * arguments unchanged to the LorrovexAggregateService that the constructor creates with this state
 * as its owner, and returns that service's result as is. Sums and counts come back as
 * Result<long>, while the eager-index and cell helpers use the bool Try pattern with out values.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ValmeDor;
using Robotico.Result;

namespace TalreVio;

internal sealed partial class LorrovexLiveEngineState
{
    /// <summary>
    /// Assigned once in the constructor, after Visibility and before Indexes, Mutations and
    /// Hydration; it is get-only, so it is never replaced afterwards.
    /// </summary>
    internal LorrovexAggregateService Aggregates { get; }

    internal Result<long> TrySumVisibleInt32ColumnProduct(string logicalTypeName, LorrovexTypeDescriptor table, ushort leftFieldOrdinal, ushort rightFieldOrdinal, ulong readSnapshotTxnId)
        => Aggregates.TrySumVisibleInt32ColumnProduct(logicalTypeName, table, leftFieldOrdinal, rightFieldOrdinal, readSnapshotTxnId);

    /// <summary>
    /// The two part-key parameters default to null and are passed along as given, so omitting them
    /// hands the service null rather than an empty set.
    /// </summary>
    internal Result<long> TrySumVisibleInt32ColumnWhereInt32InRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort valueFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong readSnapshotTxnId,
        ushort? restrictPartKeyFieldOrdinal = null,
        IReadOnlySet<int>? allowedPartKeys = null)
        => Aggregates.TrySumVisibleInt32ColumnWhereInt32InRange(logicalTypeName, table, valueFieldOrdinal, filterFieldOrdinal, filterMinInclusive, filterMaxInclusive, readSnapshotTxnId, restrictPartKeyFieldOrdinal, allowedPartKeys);

    internal Result<long> TrySumVisibleInt32DiscountedPriceWhereInt32InRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort priceFieldOrdinal,
        ushort discountFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong readSnapshotTxnId)
        => Aggregates.TrySumVisibleInt32DiscountedPriceWhereInt32InRange(logicalTypeName, table, priceFieldOrdinal, discountFieldOrdinal, filterFieldOrdinal, filterMinInclusive, filterMaxInclusive, readSnapshotTxnId);

    internal Result<long> TryCountVisibleInt32WhereEqualsAndLessThan(string logicalTypeName, LorrovexTypeDescriptor table, ushort equalsFieldOrdinal, int equalsValue, ushort lessThanFieldOrdinal, int lessThanExclusive, ulong readSnapshotTxnId)
        => Aggregates.TryCountVisibleInt32WhereEqualsAndLessThan(logicalTypeName, table, equalsFieldOrdinal, equalsValue, lessThanFieldOrdinal, lessThanExclusive, readSnapshotTxnId);

    internal Result TryVisitVisibleRowCells(string logicalTypeName, ulong readSnapshotTxnId, LorrovexVisibleRowCellsVisitor visit)
        => Aggregates.TryVisitVisibleRowCells(logicalTypeName, readSnapshotTxnId, visit);

    /// <summary>
    /// The out list comes straight from the service; this wrapper neither copies nor checks it.
    /// </summary>
    internal bool TryGetAuthoritativeEagerTypeIndices(string logicalTypeName, out List<int> typeIndices)
        => Aggregates.TryGetAuthoritativeEagerTypeIndices(logicalTypeName, out typeIndices);

    /// <summary>
    /// The accumulate callback type is nested in LorrovexAggregateService, so callers name it
    /// through that class.
    /// </summary>
    internal bool TryAccumulateEagerTypeIndicesParallel(
        List<int> typeIndices,
        ulong readSnapshotTxnId,
        LorrovexAggregateService.EagerVisibleRowAccumulate accumulate,
        out long sum)
        => Aggregates.TryAccumulateEagerTypeIndicesParallel(typeIndices, readSnapshotTxnId, accumulate, out sum);

    /// <summary>
    /// Static pass-through; the row travels by in reference through both layers, so the versioned
    /// row struct is not copied at this hop.
    /// </summary>
    internal static bool TryReadVisibleInt32Cell(in LorrovexVersionedRow row, int cellIndex, out int value)
        => LorrovexAggregateService.TryReadVisibleInt32Cell(in row, cellIndex, out value);
}
