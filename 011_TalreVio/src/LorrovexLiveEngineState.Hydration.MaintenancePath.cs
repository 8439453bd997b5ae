/*
 * Row addressing, vacuum marks for virtual rows, cell materialization and per-type row-range
 * queries, all forwarded to the Hydration service built in the constructor; nothing here adds
 * logic of its own.
 */
using System.Collections.Immutable;
using ValmeDor;
using Robotico.Result;

namespace TalreVio;

internal sealed partial class LorrovexLiveEngineState
{
    internal Result TryRegisterDeferredSlabShells(LorrovexMappedDatabase database)
        => Hydration.TryRegisterDeferredSlabShells(database);

    /// <summary>
    /// LiveRowCount and ApplySecondaryIndexesForUncheckpointedTail both read this as the exclusive
    /// end of global row indices.
    /// </summary>
    internal int NextGlobalRowIndex() => Hydration.NextGlobalRowIndex();

    /// <summary>
    /// GetVersionedRow, LoadAddressableRow and TryGetVersionedRowIfAddressable are separate entry
    /// points; only the Try form reports absence through a bool instead of always returning a row.
    /// </summary>
    internal LorrovexVersionedRow GetVersionedRow(int rowIndex) => Hydration.GetVersionedRow(rowIndex);

    internal LorrovexVersionedRow LoadAddressableRow(int rowIndex) => Hydration.LoadAddressableRow(rowIndex);

    internal void StoreAddressableRow(int rowIndex, LorrovexVersionedRow row) => Hydration.StoreAddressableRow(rowIndex, row);

    internal void SetVersionedRow(int rowIndex, LorrovexVersionedRow row) => Hydration.SetVersionedRow(rowIndex, row);

    internal int VacuumedVirtualRowCount => Hydration.VacuumedVirtualRowCount;

    /// <summary>
    /// The bool result is the service's own; LiveRowCount and EstimateMvccRetainedPayloadBytes both
    /// read the vacuumed count exposed above.
    /// </summary>
    internal bool TryMarkVirtualRowVacuumed(int rowIndex) => Hydration.TryMarkVirtualRowVacuumed(rowIndex);

    internal bool IsVacuumedVirtualRow(int rowIndex) => Hydration.IsVacuumedVirtualRow(rowIndex);

    internal bool IsVisibleAddressableAtSnapshot(int rowIndex, ulong snapshotTxnId) => Hydration.IsVisibleAddressableAtSnapshot(rowIndex, snapshotTxnId);

    internal bool TryGetVersionedRowIfAddressable(int rowIndex, out LorrovexVersionedRow row) => Hydration.TryGetVersionedRowIfAddressable(rowIndex, out row);

    internal void EnsureRowCellsMaterialized(int rowIndex) => Hydration.EnsureRowCellsMaterialized(rowIndex);

    internal ImmutableArray<LorrovexCellValue> GetRowCells(int rowIndex) => Hydration.GetRowCells(rowIndex);

    /// <summary>
    /// Cell materialization without portable-type projection. Use only for secondary B-Tree key encoding,
    /// which already normalizes comparison bounds / values (GEO, GUID, bool).
    /// </summary>
    internal ImmutableArray<LorrovexCellValue> GetRowCellsForIndexCompare(int rowIndex) => Hydration.GetRowCellsForIndexCompare(rowIndex);

    internal bool TryGetVirtualCommittedRange(string logicalTypeName, out int startInclusive, out int count) => Hydration.TryGetVirtualCommittedRange(logicalTypeName, out startInclusive, out count);

    /// <summary>
    /// The list form and the callback form take the same type name; the callback form returns
    /// nothing and hands each index to visit.
    /// </summary>
    internal List<int> CollectVirtualThenTailRowIndices(string logicalTypeName) => Hydration.CollectVirtualThenTailRowIndices(logicalTypeName);

    internal void ForEachVirtualThenTailRowIndex(string logicalTypeName, Action<int> visit) => Hydration.ForEachVirtualThenTailRowIndex(logicalTypeName, visit);

    internal void EnsureCommittedRowIndicesList(string logicalTypeName) => Hydration.EnsureCommittedRowIndicesList(logicalTypeName);
}
