/*
 * Presents one global row index space in which committed rows from a mapped database come first,
 * as a contiguous segment per logical type, and live mutation rows follow as a tail. Committed
 * rows start as deferred slab shells that carry only a slab reference. They are decoded into cells
 * on demand and cached in the shared decoded-row map, marked clean or dirty. Registration builds
 * the segments and turns virtual addressing on; after that, each read or write is routed by index
 * to the vacuumed set, the decoded cache, a fresh shell or the tail. While virtual addressing is
 * inactive, indices address live storage directly.
 */
using System.Runtime.CompilerServices;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;
using SystemCollectionsImmutable = System.Collections.Immutable;

namespace TalreVio;

/// <summary>Virtual deferred hydration addressing, slab decode rehydration, and virtual-vs-tail row view resolution.</summary>
internal sealed class LorrovexHydrationService
{
    /// <summary>
    /// Shared engine state: every segment, cache, flag and store this service reads or writes lives
    /// here, so the service keeps no state of its own.
    /// </summary>
    private readonly LorrovexLiveEngineState _s;

    internal LorrovexHydrationService(LorrovexLiveEngineState store) => _s = store;

    /// <summary>
    /// Resets the segments, the decoded cache and the vacuumed set, then gives each type with
    /// committed rows a contiguous global range in schema order. For example, A=3, B=0 and C=2 give
    /// A [0,3), C [3,5) and a count of 5. On a count error it returns at once, keeping the segments
    /// already added and leaving the row count and active flag as they were.
    /// </summary>
    internal Result TryRegisterDeferredSlabShells(LorrovexMappedDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _s.BindMappedDatabaseForDeferredDecode(database);
        _s.BeginDeferSecondaryIndexMaintenanceDuringHydration();
        _s._virtualDeferredTypeSegments.Clear();
        _s._decodedVirtualRows.Clear();
        _s._vacuumedVirtualRows = null;
        var globalStart = 0;
        foreach (var type in database.Schema.Types)
        {
            var countResult = database.TryGetCommittedRowCountQuick(type.LogicalTypeName);
            if (!countResult.IsSuccess(out var rowCount, out var countError))
            {
                return Result.Error(countError!);
            }

            // Types with no rows get no segment, so they use up no global indices.
            if (rowCount <= 0)
            {
                continue;
            }

            _s._virtualDeferredTypeSegments.Add(new LorrovexLiveEngineState.DeferredTypeSegment(
                type.LogicalTypeName, globalStart, rowCount));
            globalStart += rowCount;
        }

        // Virtual addressing turns on only if at least one committed row exists; otherwise every
        // index goes straight to live storage.
        _s._virtualDeferredRowCount = globalStart;
        _s._virtualDeferredRowsActive = globalStart > 0;
        return Result.Success();
    }

    /// <summary>
    /// With 5 virtual rows and 2 tail rows the next index is 7; while inactive it is just the live
    /// count.
    /// </summary>
    internal int NextGlobalRowIndex()
        => (_s._virtualDeferredRowsActive ? _s._virtualDeferredRowCount : 0) + _s.LiveMutationCount;

    /// <summary>
    /// Checks run in a fixed order: a vacuumed index throws, a decoded or written cache entry wins
    /// over the shell, an index in the virtual range yields a shell, and a larger index is shifted
    /// into the tail.
    /// </summary>
    internal LorrovexVersionedRow GetVersionedRow(int rowIndex)
    {
        if (IsVacuumedVirtualRow(rowIndex))
            throw new InvalidOperationException($"Virtual row index {rowIndex} was vacuumed.");

        if (_s._virtualDeferredRowsActive && _s._decodedVirtualRows.TryGet(rowIndex, out var decoded))
        {
            return decoded;
        }

        if (_s._virtualDeferredRowsActive && rowIndex < _s._virtualDeferredRowCount)
        {
            if (!TryResolveVirtualDeferredRef(rowIndex, out var typeName, out var slabOrdinal))
                throw new InvalidOperationException($"Virtual deferred row index {rowIndex} is out of range.");

            // The shell is built anew on each call and never stored, with empty cells and zero
            // stamps; the cells appear only after EnsureRowCellsMaterialized caches a decoded
            // copy.
            return new LorrovexVersionedRow(
                typeName,
                LorrovexLiveEngineState.EmptyDeferredRowCells,
                0,
                0,
                new LorrovexDeferredSlabRowRef(typeName, slabOrdinal),
                int.MinValue,
                null);
        }

        if (_s._virtualDeferredRowsActive)
        {
            // With 5 virtual rows, global index 6 maps to tail slot 1.
            var tailIndex = rowIndex - _s._virtualDeferredRowCount;
            if (tailIndex >= 0 && tailIndex < _s.LiveMutationCount)
                return _s.LiveMutationStore[tailIndex];
        }
        else if (rowIndex >= 0 && rowIndex < _s.LiveMutationCount)
            return _s.LiveMutationStore[rowIndex];

        throw new InvalidOperationException($"Row index {rowIndex} is not materialized.");
    }

    /// <summary>
    /// While inactive this reads _s._rows directly, with no range check beyond the array's own.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal LorrovexVersionedRow LoadAddressableRow(int rowIndex)
        => _s._virtualDeferredRowsActive ? GetVersionedRow(rowIndex) : _s._rows[rowIndex];

    /// <summary>
    /// While inactive this writes the live store directly and does not note a mutation or mark the
    /// type dirty, unlike SetVersionedRow.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void StoreAddressableRow(int rowIndex, LorrovexVersionedRow row)
    {
        if (_s._virtualDeferredRowsActive)
        {
            SetVersionedRow(rowIndex, row);
            return;
        }

        _s.LiveMutationStore[rowIndex] = row;
    }

    /// <summary>
    /// A virtual index is stored as dirty in the decoded cache, so later reads return it instead of
    /// a shell. A tail index is shifted by the virtual count. Every path notes a primary mutation
    /// and marks the row's type dirty.
    /// </summary>
    internal void SetVersionedRow(int rowIndex, LorrovexVersionedRow row)
    {
        if (_s._virtualDeferredRowsActive && rowIndex < _s._virtualDeferredRowCount)
        {
            _s._decodedVirtualRows.SetDirty(rowIndex, row);
            _s.NotePrimaryMutation();
            _s.MarkLogicalTypeDirty(row.LogicalTypeName);
            return;
        }

        if (_s._virtualDeferredRowsActive)
        {
            var tailIndex = rowIndex - _s._virtualDeferredRowCount;
            if (tailIndex < 0 || tailIndex >= _s.LiveMutationCount)
                throw new InvalidOperationException($"Tail row index {rowIndex} is out of range.");
            _s.LiveMutationStore[tailIndex] = row;
            _s.NotePrimaryMutation();
            _s.MarkLogicalTypeDirty(row.LogicalTypeName);
            return;
        }

        if (rowIndex < 0 || rowIndex >= _s.LiveMutationCount)
            throw new InvalidOperationException($"Row index {rowIndex} is out of range.");
        _s.LiveMutationStore[rowIndex] = row;
        _s.NotePrimaryMutation();
        _s.MarkLogicalTypeDirty(row.LogicalTypeName);
    }

    /// <summary>
    /// The vacuumed set is allocated lazily; null means that no row has been vacuumed.
    /// </summary>
    internal bool IsVacuumedVirtualRow(int rowIndex)
        => _s._vacuumedVirtualRows != null && _s._vacuumedVirtualRows.Contains(rowIndex);

    internal int VacuumedVirtualRowCount => _s._vacuumedVirtualRows?.Count ?? 0;

    /// <summary>
    /// Only indices inside an active virtual range can be vacuumed; repeats return false. The
    /// cached decoded copy is dropped, and from then on GetVersionedRow throws for this index.
    /// </summary>
    internal bool TryMarkVirtualRowVacuumed(int rowIndex)
    {
        if (!_s._virtualDeferredRowsActive || rowIndex < 0 || rowIndex >= _s._virtualDeferredRowCount ||
            IsVacuumedVirtualRow(rowIndex))
            return false;

        _s._vacuumedVirtualRows ??= new HashSet<int>();
        _s._vacuumedVirtualRows.Add(rowIndex);
        _s._decodedVirtualRows.Remove(rowIndex);
        return true;
    }

    /// <summary>
    /// The fast path checks stamps without loading the row. With xmin 3 and xmax 7, snapshot 5 is
    /// visible but 7 is not; an xmax of 0 means the row has no upper bound.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool IsVisibleAddressableAtSnapshot(int rowIndex, ulong snapshotTxnId)
    {
        if (TryGetAddressableMvccStamp(rowIndex, out _, out var xmin, out var xmax))
        {
            return xmin <= snapshotTxnId && (xmax == 0 || snapshotTxnId < xmax);
        }

        // Reached for virtual rows, since they report no stamp; a vacuumed index throws here.
        var row = GetVersionedRow(rowIndex);
        return LorrovexLiveEngineState.IsVisibleAtSnapshot(in row, snapshotTxnId);
    }

    /// <summary>
    /// Stamps come only from live storage; every virtual index returns false, even one that has
    /// been decoded or written.
    /// </summary>
    internal bool TryGetAddressableMvccStamp(int rowIndex, out string typeName, out ulong xmin, out ulong xmax)
    {
        if (IsVacuumedVirtualRow(rowIndex))
        {
            typeName = string.Empty;
            xmin = 0;
            xmax = 0;
            return false;
        }

        if (_s._virtualDeferredRowsActive)
        {
            if (rowIndex >= _s._virtualDeferredRowCount)
            {
                var tailIndex = rowIndex - _s._virtualDeferredRowCount;
                if (tailIndex >= 0 && tailIndex < _s.LiveMutationCount)
                    return _s.LiveMutationStore.TryGetMvccStamp(tailIndex, out typeName, out xmin, out xmax);
            }

            typeName = string.Empty;
            xmin = 0;
            xmax = 0;
            return false;
        }

        if (rowIndex >= 0 && rowIndex < _s.LiveMutationCount)
            return _s.LiveMutationStore.TryGetMvccStamp(rowIndex, out typeName, out xmin, out xmax);

        typeName = string.Empty;
        xmin = 0;
        xmax = 0;
        return false;
    }

    /// <summary>
    /// Unlike GetVersionedRow, this returns false instead of throwing for vacuumed or out-of-range
    /// indices, including negative ones.
    /// </summary>
    internal bool TryGetVersionedRowIfAddressable(int rowIndex, out LorrovexVersionedRow row)
    {
        if (IsVacuumedVirtualRow(rowIndex))
        {
            row = null!;
            return false;
        }

        if (_s._virtualDeferredRowsActive)
        {
            if (rowIndex >= 0 && rowIndex < _s._virtualDeferredRowCount)
            {
                row = GetVersionedRow(rowIndex);
                return true;
            }

            var tailIndex = rowIndex - _s._virtualDeferredRowCount;
            if (tailIndex >= 0 && tailIndex < _s.LiveMutationCount)
            {
                row = GetVersionedRow(rowIndex);
                return true;
            }

            row = null!;
            return false;
        }

        if (rowIndex >= 0 && rowIndex < _s.LiveMutationCount)
        {
            row = GetVersionedRow(rowIndex);
            return true;
        }

        row = null!;
        return false;
    }

    /// <summary>
    /// Scans the segments in order. With A [0,3) and C [3,5), index 4 resolves to C with slab
    /// ordinal 1.
    /// </summary>
    internal bool TryResolveVirtualDeferredRef(int globalRowIndex, out string typeName, out int slabOrdinal)
    {
        if (IsVacuumedVirtualRow(globalRowIndex))
        {
            typeName = string.Empty;
            slabOrdinal = 0;
            return false;
        }

        foreach (var segment in _s._virtualDeferredTypeSegments)
        {
            if (globalRowIndex < segment.GlobalStartIndex ||
                globalRowIndex >= segment.GlobalStartIndex + segment.RowCount)
                continue;

            typeName = segment.LogicalTypeName;
            slabOrdinal = globalRowIndex - segment.GlobalStartIndex;
            return true;
        }

        typeName = string.Empty;
        slabOrdinal = 0;
        return false;
    }

    /// <summary>
    /// Decodes through the mapped database bound at registration and caches the result as clean
    /// with its slab reference cleared. A decode failure throws with the error message. Rows that
    /// are not shells return unchanged.
    /// </summary>
    internal void EnsureRowCellsMaterialized(int rowIndex)
    {
        var row = GetVersionedRow(rowIndex);
        if (!row.IsDeferredSlabShell)
        {
            return;
        }

        if (_s._mappedForDeferredDecode == null)
        {
            throw new InvalidOperationException("Deferred slab row requires bound mapped database.");
        }

        var slab = row.DeferredSlab!.Value;
        var decoded = _s._mappedForDeferredDecode.TryDecodeDeferredSlabRow(slab);
        if (!decoded.IsSuccess(out var cells, out var decodeError))
        {
            throw new InvalidOperationException(decodeError?.Message ?? "Deferred slab decode failed.");
        }

        // The with-copy keeps the type, stamps and other fields of the shell.
        var materialized = row with { Cells = cells, DeferredSlab = null };
        _s._decodedVirtualRows.SetClean(rowIndex, materialized);
        // While secondary index maintenance is deferred, each decoded row is appended to its
        // type's ordered index unsorted.
        if (_s._deferSecondaryIndexMaintenanceDuringHydration)
        {
            _s.AppendSecondaryOrderedRowIndexUnsorted(row.LogicalTypeName, rowIndex, cells);
        }
    }

    internal SystemCollectionsImmutable.ImmutableArray<LorrovexCellValue> GetRowCells(int rowIndex)
    {
        EnsureRowCellsMaterialized(rowIndex);
        // Re-reads the row so that the cached decoded copy is used, not the earlier shell.
        return MaterializeRowCellsAndCache(rowIndex, GetVersionedRow(rowIndex));
    }

    internal SystemCollectionsImmutable.ImmutableArray<LorrovexCellValue> GetRowCellsForIndexCompare(int rowIndex)
    {
        var row = GetVersionedRow(rowIndex);
        if (row.IsDeferredSlabShell)
        {
            // Decoding runs only for shells, so rows already decoded skip the extra lookup.
            EnsureRowCellsMaterialized(rowIndex);
            row = GetVersionedRow(rowIndex);
        }

        return MaterializeRowCellsAndCache(rowIndex, row);
    }

    internal SystemCollectionsImmutable.ImmutableArray<LorrovexCellValue> MaterializeRowCellsAndCache(int rowIndex, LorrovexVersionedRow row)
    {
        var cells = row.EffectiveCells();
        // Cells are returned as they are unless the row has dense int32 cells that Cells does not
        // yet mirror at the same length.
        if (!row.HasInt32DenseCells || (!row.Cells.IsDefaultOrEmpty && row.Cells.Length == row.Int32DenseCells!.Length))
        {
            return cells;
        }

        // Only virtual rows cache the filled Cells; rows with a nonzero xmax are stored as dirty,
        // the others as clean. Tail rows are not cached.
        if (_s._virtualDeferredRowsActive && rowIndex < _s._virtualDeferredRowCount)
        {
            var materialized = row with { Cells = cells };
            if (row.Xmax == 0)
            {
                _s._decodedVirtualRows.SetClean(rowIndex, materialized);
            }
            else
            {
                _s._decodedVirtualRows.SetDirty(rowIndex, materialized);
            }

            return cells;
        }

        return cells;
    }

    /// <summary>
    /// Uses the first segment with the name; a type without a segment returns false with zeros.
    /// </summary>
    internal bool TryGetVirtualCommittedRange(string logicalTypeName, out int startInclusive, out int count)
    {
        foreach (var segment in _s._virtualDeferredTypeSegments)
        {
            if (segment.LogicalTypeName != logicalTypeName)
                continue;
            startInclusive = segment.GlobalStartIndex;
            count = segment.RowCount;
            return count > 0;
        }

        startInclusive = 0;
        count = 0;
        return false;
    }

    internal List<int> CollectVirtualThenTailRowIndices(string logicalTypeName)
    {
        var indices = new List<int>();
        ForEachVirtualThenTailRowIndex(logicalTypeName, indices.Add);
        return indices;
    }

    /// <summary>
    /// Visits the type's non-vacuumed virtual indices in ascending order, then its tail rows as
    /// global indices. While virtual addressing is inactive, no live rows are visited.
    /// </summary>
    internal void ForEachVirtualThenTailRowIndex(string logicalTypeName, Action<int> visit)
    {
        ArgumentNullException.ThrowIfNull(visit);

        if (TryGetVirtualCommittedRange(logicalTypeName, out var virtualStart, out var virtualCount))
        {
            for (var virtualOffset = 0; virtualOffset < virtualCount; virtualOffset++)
            {
                var globalRowIndex = virtualStart + virtualOffset;
                if (IsVacuumedVirtualRow(globalRowIndex))
                {
                    continue;
                }

                visit(globalRowIndex);
            }
        }

        if (!_s._virtualDeferredRowsActive || _s.LiveMutationCount == 0)
        {
            return;
        }

        var tailBase = _s._virtualDeferredRowCount;
        var tail = _s.LiveMutationStore;
        for (var tailIndex = 0; tailIndex < tail.Count; tailIndex++)
        {
            if (tail[tailIndex].LogicalTypeName == logicalTypeName)
                visit(tailBase + tailIndex);
        }
    }

    internal void EnsureCommittedRowIndicesList(string logicalTypeName)
    {
        // An existing list is kept if it is non-empty or if the type has no virtual rows; an empty
        // list for a type that does have virtual rows is rebuilt.
        if (_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var existing) &&
            (existing.Count > 0 || !TryGetVirtualCommittedRange(logicalTypeName, out _, out var prior) || prior == 0))
        {
            return;
        }

        if (!TryGetVirtualCommittedRange(logicalTypeName, out var start, out var count))
        {
            _s._logicalTypeToCommittedRowIndices[logicalTypeName] = [];
            return;
        }

        // The list holds only non-vacuumed virtual indices; tail rows are not added here.
        var materialized = new List<int>(count);
        for (var offset = 0; offset < count; offset++)
        {
            var globalIndex = start + offset;
            if (!IsVacuumedVirtualRow(globalIndex))
            {
                materialized.Add(globalIndex);
            }
        }

        _s._logicalTypeToCommittedRowIndices[logicalTypeName] = materialized;
    }
}
