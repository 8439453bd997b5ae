using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>
/// Analytical aggregates over snapshot-visible rows. Every member has a default body that returns
/// an MDB_NOT_IMPLEMENTED error, so an implementer that overrides none of them still compiles and
/// fails at runtime with a Result error, not an exception.
/// </summary>
public interface ILorrovexEngineAnalyticalScan
{
    /// <summary>
    /// Sums <c>left * right</c> over <see cref="Int32"/> columns for live, snapshot-visible heap rows (no CLR rows per row).
    /// </summary>
    Result<long> TrySumVisibleInt32ColumnProductUnderReadLock(
        string logicalTypeName,
        ushort leftFieldOrdinal,
        ushort rightFieldOrdinal,
        ulong snapshotTxnId) =>
        NotImplemented<long>();

    /// <summary>
    /// Sums <c>R_Value</c> for visible heap rows in the snapshot whose <c>R_Filter</c> lies in the inclusive index range <c>[filterMin, filterMax]</c>
    /// (one B+tree seek on a covering secondary index, no fact-row materialization per row).
    /// </summary>
    Result<long> TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort valueFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId,
        ushort? restrictPartKeyFieldOrdinal = null,
        IReadOnlySet<int>? allowedPartKeys = null) =>
        NotImplemented<long>();

    /// <summary>
    /// Sums <c>max(ext_net - discount, 0)</c> over <see cref="Int32"/> columns for live, snapshot-visible rows whose
    /// <paramref name="filterFieldOrdinal"/> lies in the inclusive seek range (one B+tree seek + columnar payload reads).
    /// </summary>
    Result<long> TrySumVisibleInt32DiscountedPriceWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort priceFieldOrdinal,
        ushort discountFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId) =>
        NotImplemented<long>();

    /// <summary>
    /// Counts live, snapshot-visible rows where <paramref name="equalsFieldOrdinal"/> equals <paramref name="equalsValue"/>
    /// and <paramref name="lessThanFieldOrdinal"/> is strictly less than <paramref name="lessThanExclusive"/> (full user-tree walk + columnar int reads).
    /// </summary>
    Result<long> TryCountVisibleInt32WhereEqualsAndLessThanUnderReadLock(
        string logicalTypeName,
        ushort equalsFieldOrdinal,
        int equalsValue,
        ushort lessThanFieldOrdinal,
        int lessThanExclusive,
        ulong snapshotTxnId) =>
        NotImplemented<long>();

    /// <summary>
    /// All defaults share this one error value and code, so callers can test for
    /// MDB_NOT_IMPLEMENTED to detect an engine that has no analytical scan path and then fall back.
    /// </summary>
    private static Result<T> NotImplemented<T>() =>
        Result.Error<T>(new SimpleError(
            "Analytical scan is implemented by LorrovexLiveDatabase.",
            "MDB_NOT_IMPLEMENTED",
            ErrorSeverity.Error));
}
