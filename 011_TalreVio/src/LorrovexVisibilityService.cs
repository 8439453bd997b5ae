/*
 * Answers per-type enumerations and counts of the rows visible at a read snapshot, reading
 * everything from a shared engine state object. Each public method picks one of three paths in a
 * fixed order. The first is the virtual deferred path: the type's virtual committed range, then
 * the live mutation tail. The second walks the type's authoritative eager index list. The last
 * scans the global _rows list and filters by type. The counting methods first try a fast path that
 * needs no visibility checks while deferred state is clean. They may also hand an index list to
 * parallel accumulation, and fall back to a sequential walk when that returns false.
 */
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

internal sealed class LorrovexVisibilityService
{
    /// <summary>
    /// Every method reads its rows, indices and mode flags from this state; this class keeps no
    /// state of its own.
    /// </summary>
    private readonly LorrovexLiveEngineState _s;

    internal LorrovexVisibilityService(LorrovexLiveEngineState store) => _s = store;

    /// <summary>
    /// Snapshot-filtered rows for correlated reads (raw type scan / PK when extra filters apply).
    /// When virtual deferred is active, scans virtual table rows first, then in-session tail mutations only.
    /// When <c>_virtualDeferredRowsActive</c> is false (authoritative eager setup after commit/open, etc.)
    /// and the per-type list is ready, uses <see cref="LorrovexLiveEngineState.TryGetAuthoritativeEagerTypeIndices"/>
    /// in registration ascending order (matches materialization / full scan-log order). Otherwise full global <c>_rows</c>
    /// filtered by type (incremental OPFS connect with no virtual base rows and no per-type authority).
    /// </summary>
    internal IEnumerable<LorrovexRowRecord> EnumerateVisibleRows(
        string logicalTypeName,
        ulong readSnapshotTxnId)
    {
        // This method is an iterator, so the mode flag and row stores are read when the caller
        // starts enumerating, not when it calls the method.
        if (_s._virtualDeferredRowsActive)
        {
            // Rows in the virtual range are yielded without a type-name check, so the range for a
            // type is expected to hold only that type's rows at consecutive physical indices.
            if (_s.TryGetVirtualCommittedRange(logicalTypeName, out int virtualStart, out int virtualCount))
            {
                for (int offset = 0; offset < virtualCount; offset++)
                {
                    int physIndex = virtualStart + offset;
                    LorrovexVersionedRow vr = _s.GetVersionedRow(physIndex);
                    if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in vr, readSnapshotTxnId))
                    {
                        continue;
                    }

                    yield return new LorrovexRowRecord(vr.LogicalTypeName, _s.GetRowCells(physIndex));
                }
            }

            // Tail rows sit after all virtual deferred rows in physical addressing: with 1000
            // deferred rows, tail offset 3 reads its cells from physical index 1003.
            int tailBase = _s._virtualDeferredRowCount;
            LorrovexLiveRowVersionStore tailStore = _s.LiveMutationStore;
            // The tail holds mutations of every type, so each entry is filtered by name before the
            // visibility check.
            for (int offset = 0; offset < tailStore.Count; offset++)
            {
                LorrovexVersionedRow vr = tailStore[offset];
                if (vr.LogicalTypeName != logicalTypeName)
                {
                    continue;
                }

                if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in vr, readSnapshotTxnId))
                {
                    continue;
                }

                yield return new LorrovexRowRecord(vr.LogicalTypeName, _s.GetRowCells(tailBase + offset));
            }

            // Stopping here keeps the eager and global paths below from yielding the same rows a
            // second time.
            yield break;
        }

        if (_s.TryGetAuthoritativeEagerTypeIndices(logicalTypeName, out List<int> indices))
        {
            foreach (int i in indices)
            {
                LorrovexVersionedRow vr = _s.GetVersionedRow(i);
                if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in vr, readSnapshotTxnId))
                {
                    continue;
                }

                yield return new LorrovexRowRecord(vr.LogicalTypeName, _s.GetRowCells(i));
            }

            yield break;
        }

        // This is the last fallback, which costs a pass over every row of every type.
        for (int i = 0; i < _s._rows.Count; i++)
        {
            LorrovexVersionedRow vr = _s.GetVersionedRow(i);
            if (vr.LogicalTypeName != logicalTypeName)
            {
                continue;
            }

            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in vr, readSnapshotTxnId))
            {
                continue;
            }

            yield return new LorrovexRowRecord(vr.LogicalTypeName, _s.GetRowCells(i));
        }
    }

    /// <summary>
    /// Counts snapshot-visible rows without staging <see cref="LorrovexRowRecord"/> columns. When <paramref name="maxCostRows"/> is set, the
    /// count fails once <c>examined &gt; maxCostRows</c>.
    /// </summary>
    internal Result<long> TryCountVisibleRowsWithOptionalScanCap(string logicalTypeName, ulong readSnapshotTxnId, long? maxCostRows)
    {
        // The fast count skips visibility checks, but it still has to respect the cap, which fails
        // only when the count is strictly greater than maxCostRows.
        if (TryCountVisibleDeferredCleanFast(logicalTypeName, out int fastCount))
        {
            if (maxCostRows is long fastCap && fastCount > fastCap)
            {
                return Result.Error<long>(new SimpleError(
                    $"Visible row scan exceeds MaxCostRows ({fastCap}).",
                    "MDB_SCAN_REQUIRED",
                    ErrorSeverity.Warning));
            }

            return Result.Success((long)fastCount);
        }

        // Despite its name, this counter goes up only for visible rows, so invisible rows that are
        // scanned never count toward maxCostRows.
        long examined = 0;

        if (_s._virtualDeferredRowsActive)
        {
            // The size that decides whether to go parallel is the type's virtual row count plus
            // the whole tail, counted across all types; 500 virtual rows plus 20 tail mutations
            // gives 520, so a parallel count is tried.
            int capCount = (_s.TryGetVirtualCommittedRange(logicalTypeName, out int _, out int virtCount) ? virtCount : 0) + _s.LiveMutationCount;
            if (capCount >= 512 && TryCountVisibleIndicesParallel(_s.CollectVirtualThenTailRowIndices(logicalTypeName), readSnapshotTxnId, out long parallel))
            {
                examined = parallel;
            }
            else
            {
                // This sequential fallback runs when the size is under 512 or when the parallel
                // accumulator declines; the lambda adds to the captured counter once per visible
                // row.
                _s.ForEachVirtualThenTailRowIndex(logicalTypeName, rowIndex =>
                {
                    if (_s.IsVisibleAddressableAtSnapshot(rowIndex, readSnapshotTxnId))
                    {
                        examined++;
                    }
                });
            }

            // On this path the cap is checked only after the full count, so an over-cap scan still
            // visits every row before it fails.
            if (maxCostRows is long cap && examined > cap)
            {
                return Result.Error<long>(new SimpleError(
                    $"Visible row scan exceeds MaxCostRows ({cap}).",
                    "MDB_SCAN_REQUIRED",
                    ErrorSeverity.Warning));
            }

            return Result.Success(examined);
        }

        if (_s.TryGetAuthoritativeEagerTypeIndices(logicalTypeName, out List<int> indices))
        {
            // Empty per-type rosters: avoid parallel partition overhead.
            if (indices.Count == 0)
            {
                return Result.Success(0L);
            }

            // If the parallel accumulator declines, control drops to the sequential loop below,
            // which can stop as soon as the cap is exceeded.
            if (TryCountVisibleIndicesParallel(indices, readSnapshotTxnId, out long eagerParallel))
            {
                if (maxCostRows is long cap && eagerParallel > cap)
                {
                    return Result.Error<long>(new SimpleError(
                        $"Visible row scan exceeds MaxCostRows ({cap}).",
                        "MDB_SCAN_REQUIRED",
                        ErrorSeverity.Warning));
                }

                return Result.Success(eagerParallel);
            }

            foreach (int i in indices)
            {
                LorrovexVersionedRow vr = _s.GetVersionedRow(i);
                if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in vr, readSnapshotTxnId))
                {
                    continue;
                }

                examined++;

                // The incremental check returns as soon as the visible count passes the cap, so
                // the rest of the list is never scanned.
                if (maxCostRows is long cap && examined > cap)
                {
                    return Result.Error<long>(new SimpleError(
                        $"Visible row scan exceeds MaxCostRows ({cap}).",
                        "MDB_SCAN_REQUIRED",
                        ErrorSeverity.Warning));
                }
            }

            return Result.Success(examined);
        }

        for (int i = 0; i < _s._rows.Count; i++)
        {
            LorrovexVersionedRow vr = _s.GetVersionedRow(i);
            if (vr.LogicalTypeName != logicalTypeName)
            {
                continue;
            }

            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in vr, readSnapshotTxnId))
            {
                continue;
            }

            examined++;

            // Same early exit as the eager loop: the scan ends once the visible count goes above
            // the cap.
            if (maxCostRows is long cap && examined > cap)
            {
                return Result.Error<long>(new SimpleError(
                    $"Visible row scan exceeds MaxCostRows ({cap}).",
                    "MDB_SCAN_REQUIRED",
                    ErrorSeverity.Warning));
            }
        }

        return Result.Success(examined);
    }

    /// <summary>
    /// Counts visible rows for correlated aggregates, scanning virtual deferred rows before tail mutations without
    /// materializing a <see cref="LorrovexRowRecord"/> per row.
    /// </summary>
    internal int CountVisibleRows(string logicalTypeName, ulong readSnapshotTxnId)
    {
        // This method takes the same path order as TryCountVisibleRowsWithOptionalScanCap but has
        // no cap. Parallel results are cast from long to int.
        if (TryCountVisibleDeferredCleanFast(logicalTypeName, out int fastCount))
        {
            return fastCount;
        }

        int count = 0;

        if (_s._virtualDeferredRowsActive)
        {
            // The 512 threshold is computed the same way as in the capped count; when it is below
            // 512 or the parallel accumulator declines, the sequential walk below counts the rows.
            int capCount = (_s.TryGetVirtualCommittedRange(logicalTypeName, out int _, out int virtCount) ? virtCount : 0) + _s.LiveMutationCount;
            if (capCount >= 512 && TryCountVisibleIndicesParallel(_s.CollectVirtualThenTailRowIndices(logicalTypeName), readSnapshotTxnId, out long parallel))
            {
                return (int)parallel;
            }

            _s.ForEachVirtualThenTailRowIndex(logicalTypeName, rowIndex =>
            {
                if (!_s.IsVisibleAddressableAtSnapshot(rowIndex, readSnapshotTxnId))
                {
                    return;
                }

                count++;
            });

            return count;
        }

        if (_s.TryGetAuthoritativeEagerTypeIndices(logicalTypeName, out List<int> indices))
        {
            if (indices.Count == 0)
            {
                return 0;
            }

            if (TryCountVisibleIndicesParallel(indices, readSnapshotTxnId, out long eagerParallel))
            {
                return (int)eagerParallel;
            }

            foreach (int i in indices)
            {
                LorrovexVersionedRow vr = _s.GetVersionedRow(i);
                if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in vr, readSnapshotTxnId))
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        for (int i = 0; i < _s._rows.Count; i++)
        {
            LorrovexVersionedRow vr = _s._rows[i];
            if (vr.LogicalTypeName != logicalTypeName)
            {
                continue;
            }

            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in vr, readSnapshotTxnId))
            {
                continue;
            }

            count++;
        }

        return count;
    }

    /// <summary>
    /// The virtual range length is used as the exact count only when deferred mode is active and
    /// nothing could hide or change a virtual row. That means no tail mutations, tombstone
    /// overlays, dirty decoded rows or vacuumed virtual rows, and this type is not marked dirty.
    /// The snapshot id is not consulted here, and a type with no virtual range counts as 0.
    /// </summary>
    private bool TryCountVisibleDeferredCleanFast(string logicalTypeName, out int count)
    {
        count = 0;
        if (!_s._virtualDeferredRowsActive
            || _s.LiveMutationCount != 0
            || _s.DeferredTombstoneOverlayCount != 0
            || _s.DeferredDirtyDecodedCount != 0
            || (_s._vacuumedVirtualRows is { Count: > 0 })
            || _s.IsLogicalTypeDirty(logicalTypeName))
        {
            return false;
        }

        count = _s.TryGetVirtualCommittedRange(logicalTypeName, out int _, out int virtCount) ? virtCount : 0;
        return true;
    }

    private bool TryCountVisibleIndicesParallel(List<int> indices, ulong readSnapshotTxnId, out long count)
    {
        // The delegate ignores the row and adds one, so the result is the number of rows the
        // accumulator passes to it for this snapshot. A false return tells callers to count
        // sequentially.
        return _s.TryAccumulateEagerTypeIndicesParallel(
            indices,
            readSnapshotTxnId,
            static (in LorrovexVersionedRow _, ref long local) => local++,
            out count);
    }
}
