/*
 * Stages, commits and aborts write transactions on a shared live engine state, and replays WAL
 * frames into the same per-transaction staging buffers. Staging calls check a key against the last
 * committed transaction and record inserts, deletes, keyed updates or one of several column
 * batches in a pending buffer taken from a pool at BeginWriteTxn. CommitWriteTxn and a replayed
 * CommitTxn frame both run ApplyCommittedTxnBuffer. It applies range and key deletes, appends
 * inserts, records row counts and posting WAL entries, and applies the staged updates last; the
 * buffer is then reset and pooled. When no reader snapshot horizon is set, updates overwrite the
 * live version slot; otherwise the old version is closed with Xmax and a new row is appended.
 * Reads by primary key, vacuum and pending-insert enumeration use the same Xmin and Xmax
 * bookkeeping.
 */
namespace TalreVio;

using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using TalreVio.Index;
using TalreVio.Internal;
using TalreVio.Wal;
using ValmeDor;

/// <summary>Staged mutations, commit/abort, WAL replay, vacuum (partial).</summary>
internal sealed class LorrovexMutationService
{
    /// <summary>
    /// The engine state every method reads and writes: the row store, pending buffers by
    /// transaction id, primary key maps, committed row index lists and the snapshot horizon. It is
    /// assigned once by the constructor and is the only field of the class.
    /// </summary>
    private readonly LorrovexLiveEngineState _s;

    /// <summary>
    /// Applies the staged updates of a committing transaction. Each specialised batch (the telemetry
    /// payload batch, the Int32 Val delta, the Int32 Val batch or the Int32 row batch) falls through
    /// to the generic per-row updates only when buffer.Updates is not empty.
    /// </summary>
    internal void ApplyPendingUpdatesOnCommit(ulong txn, LorrovexLivePendingTxnBuffer buffer)
    {
        // The telemetry payload batch is applied first, then the Int32 Val delta, the Int32 Val
        // batch, the Int32 row batch and finally the keyed updates. Live staging allows only one
        // of the three Int32 batches per buffer and sends rows staged after a keyed update to the
        // keyed list. Running the batches first therefore lets a keyed update staged after a batch
        // overwrite it.
        var telemetryPayloads = buffer.TelemetryPayloadBatch;
        if (telemetryPayloads is not null)
        {
            ApplyPendingTelemetryPayloadBatchInPlace(txn, telemetryPayloads);
            if (buffer.Updates.Count == 0)
            {
                return;
            }
        }

        var int32DeltaBatch = buffer.Int32ValColumnDelta;
        if (int32DeltaBatch is not null)
        {
            ApplyPendingInt32ValColumnDeltaInPlace(txn, int32DeltaBatch);
            if (buffer.Updates.Count == 0)
            {
                return;
            }
        }

        var int32ValBatch = buffer.Int32ValColumnBatch;
        if (int32ValBatch is not null)
        {
            ApplyPendingInt32ValColumnBatchInPlace(txn, int32ValBatch);
            if (buffer.Updates.Count == 0)
            {
                return;
            }
        }

        var int32Batch = buffer.Int32UpdateBatch;
        if (int32Batch is not null)
        {
            ApplyPendingInt32UpdateBatchOnCommit(txn, int32Batch);
            if (buffer.Updates.Count == 0)
            {
                return;
            }
        }

        // Read once for the whole loop. A null horizon means no reader snapshot was set through
        // SetCommitSnapshotHorizon, and only then may a row's version slot be overwritten instead
        // of versioned.
        var noConcurrentSnapshots = !_s._commitMinActiveSnapshot.HasValue;
        var additionalRows = buffer.Updates.Count;
        // Grows the row store once for the worst case, in which every update appends a superseding
        // row. For example, with 100 stored rows, capacity 100 and 3 updates, capacity becomes
        // 103; updates patched in place leave part of that reserve unused. A single update skips
        // the pre-size.
        if (additionalRows > 1 && _s.LiveMutationStore.Capacity < _s.LiveMutationCount + additionalRows)
        {
            _s.LiveMutationStore.Capacity = Math.Max(
                _s.LiveMutationStore.Capacity,
                _s.LiveMutationCount + additionalRows);
        }

        foreach (var update in buffer.Updates)
        {
            // For an unknown type isIndexed is false and the byte-key lookup runs.
            // TrySupersedeVisibleRow returns false for an unknown type, so only the in-place
            // branch can apply such an update.
            var type = _s.FindType(update.LogicalTypeName);
            var isIndexed = type is not null && !type.Indexes.IsDefaultOrEmpty;
            bool foundInPlace;
            int foundIndex;
            // When the update carries dense Int32 cells and the type leads with a non-nullable
            // Int32 key, the first dense value is the key itself. The direct Int32 map is then
            // consulted without using PrimaryKeyBytes.
            if (update.NewInt32Dense is { Length: > 0 } pkDense
                && type is not null
                && LorrovexTypeDescriptorExtensions.IsLeadingNonNullableInt32PrimaryKey(type))
            {
                foundInPlace = _s.TryGetPrimaryKeyRowIndexFromInt32(
                    update.LogicalTypeName,
                    update.NewInt32Dense[0],
                    out foundIndex);
            }
            else
            {
                foundInPlace = _s.TryGetPrimaryKeyRowIndex(
                    update.LogicalTypeName,
                    update.PrimaryKeyBytes,
                    out foundIndex);
            }
            // An in-place overwrite needs four things: no reader snapshot, a key hit, an
            // addressable slot, and a version that is still live (Xmax 0). Any other case goes to
            // the supersede path below.
            if (noConcurrentSnapshots
                && foundInPlace
                && _s.TryGetVersionedRowIfAddressable(foundIndex, out var existing)
                && existing.Xmax == 0)
            {
                // The in-place branch writes no posting WAL records, so for an indexed type it is
                // taken only when every indexed column keeps its value. A changed index column
                // falls through to the supersede path, which records posting removes for the old
                // row and an add for the new one.
                if (!isIndexed
                    || !TryIndexKeyColumnsChanged(type!, existing.EffectiveCells(), MaterializePendingUpdateCells(update)))
                {
                    // A dense update keeps the row in dense form; updates staged with NewCells
                    // take the cell-based write below.
                    if (update.NewInt32Dense is { } dense)
                    {
                        // Reuse the existing dense buffer in place when its
                        // width matches the update width; otherwise adopt the update's buffer.
                        int[] denseTarget;
                        // Copying into the row's own array keeps the same array reference, so no
                        // allocation happens when the widths match. A width mismatch adopts the
                        // update's array directly.
                        if (existing.Int32DenseCells is { Length: > 0 } reuseCand
                            && reuseCand.Length == dense.Length)
                        {
                            denseTarget = reuseCand;
                            dense.AsSpan().CopyTo(denseTarget);
                        }
                        else
                        {
                            denseTarget = dense;
                        }

                        // Xmin moves to the committing transaction and the cell array is dropped.
                        // The overlay is reset to the value every dense write in this class uses,
                        // so the dense buffer alone carries the image that
                        // ReadVisibleInt32ValColumn and VisitVisibleRowCells read first.
                        _s.SetVersionedRow(foundIndex, existing with
                        {
                            Xmin = txn,
                            Xmax = 0,
                            Int32DenseCells = denseTarget,
                            Cells = default,
                            InlineInt32ValOverlay = int.MinValue
                        });
                        continue;
                    }

                    // A cell-based update replaces the version with the new cells under Xmin txn
                    // and Xmax 0, keeping the row's DeferredSlab reference.
                    _s.SetVersionedRow(foundIndex, new LorrovexVersionedRow(
                        update.LogicalTypeName,
                        update.NewCells,
                        txn,
                        0,
                        existing.DeferredSlab));
                    continue;
                }
            }

            // Closes the visible version with Xmax txn and returns its slot and cells. When no
            // version is visible, nothing is written for this update and the loop moves on.
            if (_s.TrySupersedeVisibleRow(txn, update.LogicalTypeName, update.PrimaryKeyBytes, out var supersededIx, out var oldCells))
            {
                if (isIndexed)
                {
                    // The posting removes use the old cells captured by the supersede call, so
                    // they name the keys the closed version held.
                    _s.Indexes.RecordIndexPostingWalRemovesForSupersededRow(supersededIx, oldCells);
                }

                // The materialized cells feed RegisterCommittedRowIndex even when the stored row
                // stays dense.
                var cells = MaterializePendingUpdateCells(update);
                // Taken before the add. Like every commit path here, it treats the next global
                // index as the slot that the next appended row occupies.
                var newIx = _s.NextGlobalRowIndex();
                if (update.NewInt32Dense is { } denseUpdate)
                {
                    // The staged update's dense array is handed to FromOwnedInt32Dense, while the
                    // cell branch below passes the materialized cells to FromCells.
                    _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromOwnedInt32Dense(
                        update.LogicalTypeName,
                        txn,
                        denseUpdate));
                    _s.RegisterCommittedRowIndex(update.LogicalTypeName, newIx, cells);
                }
                else
                {
                    _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromCells(update.LogicalTypeName, txn, cells));
                    _s.RegisterCommittedRowIndex(update.LogicalTypeName, newIx, cells);
                }
                if (isIndexed)
                {
                    // The add is recorded once the new row exists at newIx and is registered in
                    // the index list.
                    _s.Indexes.RecordIndexPostingWalAddForRow(newIx);
                }
            }
        }
    }

    /// <summary>
    /// A dense update is materialized into a fresh cell array; a cell-based update returns NewCells
    /// unchanged.
    /// </summary>
    private static ImmutableArray<LorrovexCellValue> MaterializePendingUpdateCells(PendingUpdateEntry update)
    {
        return update.NewInt32Dense is { } dense
            ? LorrovexInt32RowCellMaterializer.ToImmutableCells(dense)
            : update.NewCells;
    }

    /// <summary>
    /// Compares only the columns named by the type's indexes and returns true at the first indexed
    /// field whose old and new cells differ. For example, an index on field ordinal 2 stored at
    /// cell 1 with old value 5 and new value 6 returns true, while changes in unindexed cells
    /// return false. Fields that map to no cell (index -1) are not compared.
    /// </summary>
    private static bool TryIndexKeyColumnsChanged(
        LorrovexTypeDescriptor type,
        ImmutableArray<LorrovexCellValue> oldCells,
        ImmutableArray<LorrovexCellValue> newCells)
    {
        if (type.Indexes.IsDefaultOrEmpty)
        {
            return false;
        }

        foreach (var index in type.Indexes)
        {
            foreach (var field in index.Fields)
            {
                var cellIx = LorrovexLiveEngineState.FindCellIndexForFieldOrdinal(type, field.FieldOrdinal);
                if (cellIx >= 0 && !oldCells[cellIx].Equals(newCells[cellIx]))
                {
                    return true;
                }
            }
        }

        return false;
    }


    /// <summary>
    /// Applies a staged Int32 row batch row by row. Each row is keyed, then either overwritten in
    /// its version slot or superseded by an appended row. Rows whose key cannot be encoded, and
    /// rows with no visible version, are dropped.
    /// </summary>
    private void ApplyPendingInt32UpdateBatchOnCommit(ulong txn, PendingInt32UpdateBatch batch)
    {
        // An unknown type leaves the whole batch unapplied.
        var type = _s.FindType(batch.LogicalTypeName);
        if (type is null)
        {
            return;
        }

        // Unlike the keyed update loop, the in-place overwrite here also requires an unindexed
        // type. This branch compares no index columns and writes no posting records.
        var noConcurrentSnapshots = !_s._commitMinActiveSnapshot.HasValue && type.Indexes.IsDefaultOrEmpty;
        var isIndexed = !type.Indexes.IsDefaultOrEmpty && type.Indexes.Length > 0;
        // With no indexes and no horizon, an all-Int32 table takes the dense in-place writer,
        // which never appends rows.
        if (noConcurrentSnapshots && LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type))
        {
            ApplyPendingInt32AllInt32RowBatchInPlace(txn, batch);
            return;
        }
        // Row r of the flat buffer occupies positions r*ColCount to r*ColCount+ColCount-1. With
        // ColCount 3, row 2 is positions 6, 7 and 8.
        var rowSpan = batch.Flat.AsSpan();
        for (var batchRowIndex = 0; batchRowIndex < batch.RowCount; batchRowIndex++)
        {
            var row = rowSpan.Slice(batchRowIndex * batch.ColCount, batch.ColCount);
            // The cells are materialized before the key check because both the in-place overwrite
            // and the appended row store cell arrays.
            var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(row);
            if (!TryEncodeInt32RowPrimaryKey(type, row, out var primaryKeyBytes))
            {
                continue;
            }

            // The overwrite keeps DeferredSlab and replaces the image, Xmin and Xmax of the live
            // version.
            if (noConcurrentSnapshots
                && _s.TryGetPrimaryKeyRowIndex(batch.LogicalTypeName, primaryKeyBytes, out var existingIndex)
                && _s.TryGetVersionedRowIfAddressable(existingIndex, out var existingRow)
                && existingRow.Xmax == 0)
            {
                _s.SetVersionedRow(existingIndex, new LorrovexVersionedRow(
                    batch.LogicalTypeName,
                    cells,
                    txn,
                    0,
                    existingRow.DeferredSlab));
                continue;
            }

            if (_s.TrySupersedeVisibleRow(txn, batch.LogicalTypeName, primaryKeyBytes, out var supersededRowIndex, out var oldCells))
            {
                // Supersede only marks the old row's Xmax; its index postings are
                // removed here so lookups don't walk stale entries for it.
                if (isIndexed)
                {
                    _s.Indexes.RecordIndexPostingWalRemovesForSupersededRow(supersededRowIndex, oldCells);
                }
                // The superseding row is appended after the old one is closed, so both versions
                // sit in the store side by side.
                var newIx = _s.NextGlobalRowIndex();
                _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromCells(batch.LogicalTypeName, txn, cells));
                _s.RegisterCommittedRowIndex(batch.LogicalTypeName, newIx, cells);
                if (isIndexed)
                {
                    _s.Indexes.RecordIndexPostingWalAddForRow(newIx);
                }
            }
        }
    }

    /// <summary>
    /// Overwrites the live versions of an all-Int32 batch in place, writing the values into dense
    /// buffers. It never appends or closes a row, so keys with no live version are skipped and no
    /// posting or index-list changes are made. Its only caller runs it when no horizon is set and
    /// the type has no indexes.
    /// </summary>
    private void ApplyPendingInt32AllInt32RowBatchInPlace(ulong txn, PendingInt32UpdateBatch batch)
    {
        var type = _s.FindType(batch.LogicalTypeName);
        if (type is null)
        {
            return;
        }

        // Decided once per batch. With a leading non-nullable Int32 key, row[0] is looked up
        // directly in the Int32 map; otherwise the key is encoded first.
        var int32Pk = LorrovexTypeDescriptorExtensions.IsLeadingNonNullableInt32PrimaryKey(type);
        var colCount = batch.ColCount;
        var rowSpan = batch.Flat.AsSpan();
        var key = batch.LogicalTypeName;
        for (var batchRowIndex = 0; batchRowIndex < batch.RowCount; batchRowIndex++)
        {
            var row = rowSpan.Slice(batchRowIndex * colCount, colCount);
            int existingIndexInt32;
            if (int32Pk)
            {
                if (!_s.TryGetPrimaryKeyRowIndexFromInt32(key, row[0], out existingIndexInt32))
                {
                    continue;
                }
            }
            else if (!TryEncodeInt32RowPrimaryKey(type, row, out var primaryKeyBytes)
                || !_s.TryGetPrimaryKeyRowIndex(key, primaryKeyBytes, out existingIndexInt32))
            {
                continue;
            }

            // Only live versions are rewritten; a closed or unaddressable slot leaves its key
            // unchanged.
            if (_s.TryGetVersionedRowIfAddressable(existingIndexInt32, out var existingRow)
                && existingRow.Xmax == 0
                    )
            {
                // Overwrite the existing dense buffer in place when its
                // width matches; otherwise allocate a fresh one.
                int[] denseTargetInt32;
                var existingDense = existingRow.Int32DenseCells;
                if (existingDense is { Length: > 0 } reuseCandInt32
                    && reuseCandInt32.Length == colCount)
                {
                    denseTargetInt32 = reuseCandInt32;
                }
                else
                {
                    // Uninitialized memory is acceptable here because row.CopyTo below fills all
                    // colCount slots.
                    denseTargetInt32 = GC.AllocateUninitializedArray<int>(colCount);
                }

                row.CopyTo(denseTargetInt32);
                // The same dense image rule as for keyed updates applies: the cells are dropped
                // and the overlay is reset, so only the dense buffer holds the row.
                _s.SetVersionedRow(existingIndexInt32, existingRow with
                {
                    Xmin = txn,
                    Xmax = 0,
                    Int32DenseCells = denseTargetInt32,
                    Cells = default,
                    InlineInt32ValOverlay = int.MinValue,
                });
            }
        }
    }


    /// <summary>
    /// Adds Delta to the Val column (cell 1) of every committed row of the type, taking the rows
    /// from the committed row index list. A missing or empty list leaves the delta unapplied.
    /// </summary>
    private void ApplyPendingInt32ValColumnDeltaInPlace(ulong txn, PendingInt32ValColumnDelta batch)
    {
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(batch.LogicalTypeName, out var indices) || indices.Count == 0)
        {
            return;
        }

        // An older reader snapshot still needs the current images, so each live row gets a new
        // version through the Int32 row batch instead of a patch in place.
        if (_s._commitMinActiveSnapshot.HasValue)
        {
            // Builds (Id, Val+Delta) pairs for live rows whose first cell reads as Int32. For
            // example, Delta 3 over rows (0, 10) and (1, 20) gives [0, 13, 1, 23]: two columns and
            // two rows.
            var idVals = new List<int>(indices.Count * 2);
            foreach (var loadIndex in indices)
            {
                _s.EnsureRowCellsMaterialized(loadIndex);
                var row = _s.LoadAddressableRow(loadIndex);
                if (row.Xmax == 0 && LorrovexLiveEngineState.TryReadVisibleInt32Cell(in row, 0, out var id))
                {
                    idVals.Add(id);
                    idVals.Add(ReadVisibleInt32ValColumn(in row) + batch.Delta);
                }
            }

            // The pairs go through the Int32 row batch path. With a horizon set, that path never
            // overwrites in place, so each row is superseded and a new version is appended.
            ApplyPendingInt32UpdateBatchOnCommit(txn, new PendingInt32UpdateBatch(batch.LogicalTypeName, idVals.ToArray(), 2, idVals.Count / 2));
            return;
        }

        // Hot path: a block whose index list starts at 0 and ends at N-1.
        // Skip the per-row PK lookup, load rows by list position directly, and
        // write Val via the flat-dense buffer or the inline overlay.
        var rows = indices.Count;
        if (rows > 0 && indices[0] == 0)
        {
            // Detect a 0..N-1 block by its first and last index.
            var allContiguous = indices[rows - 1] == rows - 1;
            if (allContiguous)
            {
                // Rows are loaded by list position, without a primary key lookup; closed versions
                // (Xmax not 0) are left alone.
                for (var position = 0; position < rows; position++)
                {
                    var loadIndex = indices[position];
                    _s.EnsureRowCellsMaterialized(loadIndex);
                    var row = _s.LoadAddressableRow(loadIndex);
                    if (row.Xmax != 0)
                    {
                        continue;
                    }
                    // The current Val is read with the precedence of ReadVisibleInt32ValColumn, so
                    // an earlier overlay or dense value is the base that the delta adds to.
                    var newValue = ReadVisibleInt32ValColumn(in row) + batch.Delta;
                    // Fast path: row already has a 2-cell dense (id, val) buffer.
                    // Mutate the val slot in place.
                    if (row.HasInt32DenseCells
                        && row.Int32DenseCells is { Length: 2 } denseArr)
                    {
                        // Writing into the row's own array changes the value seen through every
                        // reference to that array. The store call that follows only moves Xmin and
                        // clears the cells and the overlay.
                        denseArr[1] = newValue;
                        _s.StoreAddressableRow(loadIndex, row with
                        {
                            Xmin = txn,
                            Cells = default,
                            InlineInt32ValOverlay = int.MinValue,
                        });
                        continue;
                    }
                    // A row without a two-wide dense buffer keeps its cells and carries the new
                    // Val in the inline overlay, which ReadVisibleInt32ValColumn prefers over cell
                    // 1.
                    _s.StoreAddressableRow(loadIndex, row with
                    {
                        InlineInt32ValOverlay = newValue,
                        Xmin = txn,
                    });
                }
                return;
            }
        }

        // General path for lists that are not a 0..N-1 block. Each live row is patched through
        // TryPatchInt32IdValVisible; a row it cannot patch is rebuilt as two cells whose Id is the
        // row's position in the list.
        for (var position = 0; position < rows; position++)
        {
            var loadIndex = indices[position];
            _s.EnsureRowCellsMaterialized(loadIndex);
            if (!_s.TryGetVersionedRowIfAddressable(loadIndex, out var existingRow) || existingRow.Xmax != 0)
            {
                continue;
            }

            var nextVal = ReadVisibleInt32ValColumn(in existingRow) + batch.Delta;
            if (!TryPatchInt32IdValVisible(txn, batch.LogicalTypeName, position, nextVal, loadIndex, in existingRow))
            {
                _s.SetVersionedRow(loadIndex, new LorrovexVersionedRow(
                    batch.LogicalTypeName,
                    ImmutableCollectionsMarshal.AsImmutableArray<LorrovexCellValue>([LorrovexCellValue.Int32(position), LorrovexCellValue.Int32(nextVal)]),
                    txn,
                    0));
            }
        }
    }


    /// <summary>
    /// Val comes from the first source present: dense slot 1, then the inline overlay, then cell 1
    /// of a row with at least two materialized cells. A deferred slab shell or a row with fewer
    /// than two values reads as 0, so a delta on such a row starts from 0.
    /// </summary>
    private static int ReadVisibleInt32ValColumn(in LorrovexVersionedRow row)
    {
        if (row.HasInt32DenseCells && row.Int32DenseCells is { Length: >= 2 } dense)
        {
            return dense[1];
        }

        if (row.HasInlineInt32ValOverlay)
        {
            return row.InlineInt32ValOverlay;
        }

        if (!row.IsDeferredSlabShell && !row.Cells.IsDefault && row.Cells.Length >= 2)
        {
            return row.Cells[1].GetInt32();
        }

        return 0;
    }
    /// <summary>
    /// Patches Val on a live row without rebuilding it. Returns false when the row has neither a
    /// two-wide dense buffer nor exactly two materialized cells; callers then write a new two-cell
    /// version.
    /// </summary>
    private bool TryPatchInt32IdValVisible(ulong txn, string logicalTypeName, int id, int val, int rowIndex, in LorrovexVersionedRow existing)
    {
        if (existing.HasInt32DenseCells)
        {
            // Mutate the existing 2-cell dense buffer in place (zero-allocation
            // update).
            if (existing.Int32DenseCells is { Length: 2 } dense)
            {
                dense[1] = val;
                _s.SetVersionedRow(rowIndex, existing with
                {
                    Xmin = txn,
                    Cells = default,
                    InlineInt32ValOverlay = int.MinValue,
                });
                return true;
            }
        }

        // Zero-alloc path. Store the new val in the row's inline
        // overlay instead of rebuilding its cells.
        if (!existing.IsDeferredSlabShell
            && !existing.Cells.IsDefault
            && existing.Cells.Length == 2)
        {
            // The cells stay as they were and only the overlay and Xmin change; readers going
            // through ReadVisibleInt32ValColumn see the overlay first.
            _s.SetVersionedRow(rowIndex, existing with
            {
                InlineInt32ValOverlay = val,
                Xmin = txn,
            });
            return true;
        }

        // Dense buffers of another width, deferred shells and rows with a different cell count are
        // left for the caller to rebuild.
        return false;
    }

    /// <summary>
    /// Applies a staged whole Val column. A missing type, or a shape that is not a contiguous
    /// zero-based Id+Val table of Vals.Length rows, leaves the batch unapplied without an error.
    /// </summary>
    private void ApplyPendingInt32ValColumnBatchInPlace(ulong txn, PendingInt32ValColumnBatch batch)
    {
        var type = _s.FindType(batch.LogicalTypeName);
        if (type is null || !LorrovexTypeDescriptorExtensions.IsContiguousZeroBasedInt32IdValShape(type, batch.Vals.Length))
        {
            return;
        }

        ApplyContiguousZeroBasedInt32ValColumnBatchInPlace(txn, batch);
    }

    /// <summary>
    /// Vals[k] is the new Val of the row whose Id is k, so Vals.Length is the row count.
    /// </summary>
    private void ApplyContiguousZeroBasedInt32ValColumnBatchInPlace(ulong txn, PendingInt32ValColumnBatch batch)
    {
        var rowCount = batch.Vals.Length;
        // An older reader snapshot still needs the current images, so each row gets a new version
        // through the Int32 row batch instead of a patch in place.
        if (_s._commitMinActiveSnapshot.HasValue)
        {
            // Interleaves Id and Val: Vals [5, 7] becomes [0, 5, 1, 7], a two-column, two-row
            // Int32 batch.
            var idVals = new int[rowCount * 2];
            for (var id = 0; id < rowCount; id++)
            {
                idVals[id * 2] = id;
                idVals[id * 2 + 1] = batch.Vals[id];
            }

            ApplyPendingInt32UpdateBatchOnCommit(txn, new PendingInt32UpdateBatch(batch.LogicalTypeName, idVals, 2, rowCount));
            return;
        }

        // hasIndexList is false when the type has no committed index list; the per-Id loop below
        // then resolves each row.
        var hasIndexList = _s._logicalTypeToCommittedRowIndices.TryGetValue(batch.LogicalTypeName, out var indices);
        // When the committed index list has exactly one entry per value and holds the rows of Ids
        // 0..N-1 in order, the position in the list stands for the Id. Any other list falls back to
        // a per-Id primary key lookup.
        if (hasIndexList && indices!.Count == rowCount && IsPkIndexedContiguousRowBlock(batch.LogicalTypeName, indices, rowCount))
        {
            // Here positions stand for Ids, as IsPkIndexedContiguousRowBlock confirmed, so
            // Vals[position] goes to the row at list[position].
            var valSpan = batch.Vals.AsSpan();
            for (var position = 0; position < rowCount; position++)
            {
                var loadIndex = indices[position];
                if (!_s.TryGetVersionedRowIfAddressable(loadIndex, out var existingRow) || existingRow.Xmax != 0)
                {
                    continue;
                }

                var valueToWrite = valSpan[position];
                if (!TryPatchInt32IdValVisible(txn, batch.LogicalTypeName, position, valueToWrite, loadIndex, in existingRow))
                {
                    // A row that cannot be patched is rewritten as a fresh two-cell version
                    // (position, value).
                    _s.SetVersionedRow(loadIndex, new LorrovexVersionedRow(
                        batch.LogicalTypeName,
                        ImmutableCollectionsMarshal.AsImmutableArray<LorrovexCellValue>([LorrovexCellValue.Int32(position), LorrovexCellValue.Int32(valueToWrite)]),
                        txn,
                        0));
                }
            }

            return;
        }

        // Per-Id fallback: an Id with no entry in the Int32 map, or with no live version, is
        // skipped.
        for (var position = 0; position < rowCount; position++)
        {
            if (!_s.TryGetPrimaryKeyRowIndexFromInt32(batch.LogicalTypeName, position, out var loadIndex))
            {
                continue;
            }

            if (!_s.TryGetVersionedRowIfAddressable(loadIndex, out var existingRow) || existingRow.Xmax != 0)
            {
                continue;
            }

            var valueToWrite = batch.Vals[position];
            if (!TryPatchInt32IdValVisible(txn, batch.LogicalTypeName, position, valueToWrite, loadIndex, in existingRow))
            {
                _s.SetVersionedRow(loadIndex, new LorrovexVersionedRow(
                    batch.LogicalTypeName,
                    ImmutableCollectionsMarshal.AsImmutableArray<LorrovexCellValue>([LorrovexCellValue.Int32(position), LorrovexCellValue.Int32(valueToWrite)]),
                    txn,
                    0));
            }
        }
    }

    /// <summary>
    /// Commits a dense Int32 insert whose first column holds 0, 1, ..., rowCount-1 in order, and
    /// returns false without writing for any other shape. For example, with colCount 3 and rowCount
    /// 2, flat[0] must be 0 and flat[3] must be 1. On success the rows are appended, registered in
    /// the committed index list, mapped as one key block starting at key 0, and added to the
    /// secondary indexes as a range.
    /// </summary>
    internal bool TryCommitInsertInt32DenseContiguousZeroBased(ulong txn, string logicalTypeName, int[] flat, int colCount, int rowCount)
    {
        if (rowCount <= 0)
        {
            return false;
        }

        var flatSpan = flat.AsSpan();
        // The three loops test the same rule; the one- and two-column cases use a fixed stride.
        switch (colCount)
        {
            case 1:
                for (var i = 0; i < rowCount; i++)
                {
                    if (flatSpan[i] != i)
                    {
                        return false;
                    }
                }

                break;
            case 2:
                for (var i = 0; i < rowCount; i++)
                {
                    if (flatSpan[i * 2] != i)
                    {
                        return false;
                    }
                }

                break;
            default:
                for (var i = 0; i < rowCount; i++)
                {
                    if (flatSpan[i * colCount] != i)
                    {
                        return false;
                    }
                }

                break;
        }

        var type = _s.FindType(logicalTypeName);
        // The type must exist, have only Int32 wire columns and match colCount exactly, so each
        // flat row maps onto the fields one to one.
        if (type is null || !LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type) || colCount != type.Fields.Length)
        {
            return false;
        }

        // One column must be a single Int32 primary key, and two columns must form the Id+Val
        // patch shape. Wider tables pass on the all-Int32 check alone.
        var int32ShapeOk = colCount switch
        {
            1 => LorrovexTypeDescriptorExtensions.IsSingleInt32PrimaryKeyColumn(type),
            2 => LorrovexTypeDescriptorExtensions.IsInt32IdValBatchPatchShape(type, 2),
            _ => true,
        };
        if (!int32ShapeOk)
        {
            return false;
        }

        // Captured before any row is added, so key k lands at firstIndex + k.
        var firstIndex = _s.NextGlobalRowIndex();
        // Grows the store once for all the rows.
        _s.LiveMutationStore.EnsureCapacity(_s.LiveMutationCount + rowCount);
        if (colCount == 1)
        {
            for (var i = 0; i < rowCount; i++)
            {
                // With one column the value equals i, as checked above, so the key is built from
                // i.
                var inline32Pk = i;
                _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromInt32Span(
                    logicalTypeName,
                    txn,
                    new ReadOnlySpan<int>(in inline32Pk)));
            }
        }
        else if (colCount == 2)
        {
            // (Id, Val) fast path: the Val column also seeds the row's inline overlay.
            Span<int> idVal = stackalloc int[2];
            for (var i = 0; i < rowCount; i++)
            {
                // The Val value goes both into the dense row and into the extra FromInt32Span
                // argument; idVal is rewritten for each row.
                int overVal = flatSpan[i * 2 + 1];
                idVal[0] = i;
                idVal[1] = overVal;
                _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromInt32Span(
                    logicalTypeName,
                    txn,
                    idVal,
                    overVal));
            }
        }
        else
        {
            for (var i = 0; i < rowCount; i++)
            {
                _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromInt32Span(
                    logicalTypeName,
                    txn,
                    flatSpan.Slice(i * colCount, colCount)));
            }
        }

        // The list is created if missing and grown once, then the new indices are appended in
        // order after any entries already present.
        _s.EnsureCommittedRowIndicesList(logicalTypeName);
        {
            var indices = _s._logicalTypeToCommittedRowIndices[logicalTypeName];
            var newCount = indices.Count + rowCount;
            if (indices.Capacity < newCount)
            {
                indices.Capacity = newCount;
            }

            for (var batchRowIndex = 0; batchRowIndex < rowCount; batchRowIndex++)
            {
                indices.Add(firstIndex + batchRowIndex);
            }
        }

        // Maps keys 0..rowCount-1 to slots firstIndex..firstIndex+rowCount-1 in one registration
        // instead of one entry per key.
        _s.RegisterContiguousInt32PrimaryKeyBlock(logicalTypeName, 0, firstIndex, rowCount);
        _s.RegisterSecondaryIndexesForDenseRange(logicalTypeName, firstIndex, flatSpan, colCount, rowCount);
        return true;
    }

    /// <summary>
    /// Commits rows built from caller templates. Key firstPk + i is written into cell 0 of template
    /// i, then the array is copied into an ImmutableArray, so the caller's arrays keep the written
    /// keys afterwards. For example, firstPk 100 and rowCount 3 give keys 100, 101 and 102 at slots
    /// firstIndex to firstIndex+2.
    /// </summary>
    internal void CommitInsertRowBatchFromPkTemplates(
        ulong txn,
        string logicalTypeName,
        LorrovexCellValue[][] cellRows,
        int firstPk,
        int rowCount)
    {
        var firstIndex = _s.NextGlobalRowIndex();
        // The first row's cells stand for the whole batch in the secondary range registration
        // below.
        var cellsTemplate = default(ImmutableArray<LorrovexCellValue>);
        for (var i = 0; i < rowCount; i++)
        {
            cellRows[i][0] = LorrovexCellValue.Int32(firstPk + i);
            var cells = ImmutableArray.Create(cellRows[i]);
            if (i == 0)
            {
                cellsTemplate = cells;
            }

            _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromCells(logicalTypeName, txn, cells));
        }

        _s.EnsureCommittedRowIndicesList(logicalTypeName);
        var indices = _s._logicalTypeToCommittedRowIndices[logicalTypeName];
        var newCount = indices.Count + rowCount;
        if (indices.Capacity < newCount)
        {
            indices.Capacity = newCount;
        }

        for (var i = 0; i < rowCount; i++)
        {
            indices.Add(firstIndex + i);
        }

        var type = _s.FindType(logicalTypeName);
        // The key block is registered only when the type has an Int32 primary key field; otherwise
        // the rows are reachable through the index list alone.
        if (type is not null && LorrovexTypeDescriptorExtensions.TryGetInt32PrimaryKeyFieldOrdinal(type, out var pkOrdinal))
        {
            _s.RegisterContiguousInt32PrimaryKeyBlock(logicalTypeName, firstPk, firstIndex, rowCount);
        }

        // Extends the secondary ordered indexes with a range built from the first row. The step is
        // skipped while hydration defers index maintenance, or when no row was built.
        if (!_s._deferSecondaryIndexMaintenanceDuringHydration && !cellsTemplate.IsDefaultOrEmpty)
        {
            _s.AppendSecondaryOrderedRowIndexRange(logicalTypeName, firstIndex, cellsTemplate, rowCount);
        }
    }

    /// <summary>
    /// Applies a committed buffer in a fixed order. First comes the fused table replace, or else
    /// the purge and the delete passes. Then every insert, the last committed id, row count deltas,
    /// posting WAL adds, the staged updates and finally the dirty posting buckets. The count and
    /// posting steps cover the rows appended between startNextRowIndex and endNextRowIndex.
    /// </summary>
    internal void ApplyCommittedTxnBuffer(ulong txn, LorrovexLivePendingTxnBuffer buffer)
    {
        // Fresh lists for each commit, so the posting and cardinality WAL entries gathered below
        // describe only this transaction.
        _s._lastCommitIndexPostingWalOps = [];
        _s._lastCommitTypeCardinalityWalDeltas = [];
        var startNextRowIndex = _s.NextGlobalRowIndex();
        // On success the range delete and the dense insert were applied together. The delete
        // passes are skipped, and both insert loops skip the dense insert.
        var allInt32DeleteUpdateFused = TryApplyFusedContiguousInt32TableReplaceOnCommit(txn, buffer);
        if (!allInt32DeleteUpdateFused)
        {
            if (buffer.BulkIndexPrefixPurge is { } purge)
            {
                // A staged bulk index-prefix purge runs before the key deletes. Live staging
                // refuses a half-open delete while a purge is staged.
                _s.ApplyBulkIndexPrefixPurgeOnCommit(txn, purge);
            }

            if (buffer.Int32PrimaryKeyHalfOpenDeletes is { Count: > 0 })
            {
                ApplyAllPendingInt32PrimaryKeyHalfOpenDeletesOnCommit(txn, buffer);
            }

            if (buffer.Deletes.Count > 0)
            {
                // A key that is both deleted and updated in this transaction was updated after its
                // delete (a later delete drops the key's staged updates), so it is left to the update
                // path. Tombstoning it first would make the update find no visible row.
                HashSet<(string LogicalTypeName, byte[] PrimaryKeyBytes)>? collisionUpdateKeys = null;
                if (buffer.Updates.Count > 0)
                {
                    // Collision keys are built only when both deletes and updates are staged,
                    // sized to the update count.
                    collisionUpdateKeys = LorrovexMutationCollisionKeys.Create(buffer.Updates.Count);
                    foreach (var pending in buffer.Updates)
                    {
                        LorrovexMutationCollisionKeys.Add(collisionUpdateKeys, pending.LogicalTypeName, pending.PrimaryKeyBytes);
                    }
                }

                foreach (var (logicalType, pk) in buffer.Deletes)
                {
                    if (collisionUpdateKeys is not null && LorrovexMutationCollisionKeys.Contains(collisionUpdateKeys, logicalType, pk))
                    {
                        continue;
                    }

                    // Deleted keys use this class's supersede, which closes the visible version
                    // with Xmax txn. The posting removes, a -1 count delta and removal of the key
                    // mapping follow only when a version was closed.
                    if (TrySupersedeVisibleRow(txn, logicalType, pk, out var removedIndex, out var removedCells))
                    {
                        _s.RecordIndexPostingWalRemovesForSupersededRow(removedIndex, removedCells);
                        _s.RecordCommittedPhysicalCountDelta(logicalType, -1);
                        _s.RemovePrimaryKeyRowIndex(logicalType, pk);
                    }
                }
            }
        }

        // Count the rows this commit inserts so the store grows once.
        var insertedRowCount = 0;
        // Counts rows, not entries: a single-row insert counts 1 and each batch counts its rows.
        // Unknown insert kinds count 0.
        foreach (var insertEntry in buffer.Inserts)
        {
            if (allInt32DeleteUpdateFused && insertEntry is PendingInsertInt32Dense)
            {
                continue;
            }

            insertedRowCount += insertEntry switch
            {
                PendingInsertCells => 1,
                PendingInsertCellsBatch c => c.Rows.Length,
                PendingInsertInt32Dense d => d.RowCount,
                PendingInsertRowBatchFromPkTemplates t => t.RowCount,
                _ => 0,
            };
        }

        if (insertedRowCount > 0)
        {
            // The store grows once, and not at all when nothing is inserted.
            _s.LiveMutationStore.EnsureCapacity(_s.LiveMutationCount + insertedRowCount);
        }

        foreach (var insertEntry in buffer.Inserts)
        {
            if (allInt32DeleteUpdateFused && insertEntry is PendingInsertInt32Dense)
            {
                continue;
            }

            switch (insertEntry)
            {
                // A single-row insert: the index is taken before the add so that it names the
                // appended slot, then the row is registered in the index list.
                case PendingInsertCells(var logicalTypeName, var cells):
                {
                    var row = LorrovexCommittedInsertRow.FromCells(logicalTypeName, txn, cells);
                    var rowIndex = _s.NextGlobalRowIndex();
                    _s.LiveMutationStore.Add(row);
                    _s.RegisterCommittedRowIndex(logicalTypeName, rowIndex, cells);
                    break;
                }

                case PendingInsertCellsBatch(var logicalTypeName, var rows):
                {
                    // The batch start index is read once, and RegisterCommittedRowIndexBatch
                    // registers all rows from it.
                    var startIndex = _s.NextGlobalRowIndex();
                    for (var i = 0; i < rows.Length; i++)
                    {
                        _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromCells(logicalTypeName, txn, rows[i]));
                    }

                    _s.RegisterCommittedRowIndexBatch(logicalTypeName, startIndex, rows);

                    break;
                }

                case PendingInsertInt32Dense(var logicalTypeName, var flat, var colCount, var rowCount):
                {
                    // Two fast paths are tried in order: keys 0..N-1 first, then any run of
                    // consecutive keys. Each returns false before writing anything when its shape
                    // test fails, so the generic loop never adds rows twice.
                    if (!TryCommitInsertInt32DenseContiguousZeroBased(txn, logicalTypeName, flat, colCount, rowCount)
                        && !TryCommitInsertInt32DenseWithContiguousPrimaryKeys(txn, logicalTypeName, flat, colCount, rowCount))
                    {
                        // Generic dense path: each row is stored from its Int32 span and
                        // registered with materialized cells.
                        var rowSpan = flat.AsSpan();
                        for (var batchRowIndex = 0; batchRowIndex < rowCount; batchRowIndex++)
                        {
                            var row = rowSpan.Slice(batchRowIndex * colCount, colCount);
                            var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(row);
                            var rowIndex = _s.NextGlobalRowIndex();
                            _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromInt32Span(
                                logicalTypeName,
                                txn,
                                row));
                            _s.RegisterCommittedRowIndex(logicalTypeName, rowIndex, cells);
                        }
                    }

                    break;
                }

                case PendingInsertRowBatchFromPkTemplates(var logicalTypeName, var cellRows2, var firstPk, var rowCount2):
                {
                    // Template batches go through CommitInsertRowBatchFromPkTemplates, which
                    // writes the keys into the caller's arrays.
                    CommitInsertRowBatchFromPkTemplates(txn, logicalTypeName, cellRows2, firstPk, rowCount2);
                    break;
                }
            }
        }

        // The last committed id only moves forward, so replaying an older transaction leaves it
        // unchanged.
        if (txn > _s._lastCommittedTxnId)
        {
            _s._lastCommittedTxnId = txn;
        }

        // The rows appended by this commit are exactly those with indices from startNextRowIndex
        // up to this value.
        var endNextRowIndex = _s.NextGlobalRowIndex();

        // Single-block batch inserts are counted in one step; everything else
        // is counted per row below.
        if (TryRecordCommittedPhysicalCountForBatchInserts(buffer, out var singleLogicalType, out var singleBatchCount))
        {
            _s.RecordCommittedPhysicalCountDelta(singleLogicalType!, singleBatchCount);
        }
        else if (startNextRowIndex < endNextRowIndex)
        {
            // Per-type slow path: each new row increments its own logical-type counter.
            var typeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Reads each appended row's type and tallies it: rows A, A, B give A +2 and B +1.
            for (var r = startNextRowIndex; r < endNextRowIndex; r++)
            {
                var key = _s.GetVersionedRow(r).LogicalTypeName;
                typeCounts.TryGetValue(key, out var c);
                typeCounts[key] = c + 1;
            }

            foreach (var (key, count) in typeCounts)
            {
                _s.RecordCommittedPhysicalCountDelta(key, count);
            }
        }

        // Batch inserts record their posting adds from the buffer; otherwise adds are recorded for
        // every row from startNextRowIndex on.
        if (!_s.TryRecordIndexPostingWalAddsForBatchInserts(buffer, startNextRowIndex, endNextRowIndex))
        {
            _s.RecordIndexPostingWalAddsForCommittedTxn(startNextRowIndex);
        }

        // Updates run after deletes and inserts. An update staged for a key inserted earlier in
        // the same transaction therefore finds the newly appended row, and the delete pass has
        // already skipped keys that still carry an update.
        _s.ApplyPendingUpdatesOnCommit(txn, buffer);
        // Runs last, so buckets touched by inserts, deletes and updates are settled once.
        _s.FinalizeDirtyOrderedPostingBuckets();
    }

    /// <summary>
    /// O(1) accounting for buffers whose inserts form a single block of one
    /// logical type (<see cref="PendingInsertCellsBatch"/>,
    /// <see cref="PendingInsertRowBatchFromPkTemplates"/> or
    /// <see cref="PendingInsertInt32Dense"/>). Returns false when the buffer
    /// holds more than one block or any single-row insert.
    /// </summary>
    internal static bool TryRecordCommittedPhysicalCountForBatchInserts(
        LorrovexLivePendingTxnBuffer buffer, out string? logicalTypeName, out int insertedCount)
    {
        // Starts empty, so a buffer with no inserts returns false. Insert kinds the switch does
        // not list are ignored.
        logicalTypeName = null;
        insertedCount = 0;
        foreach (var insert in buffer.Inserts)
        {
            switch (insert)
            {
                case PendingInsertCellsBatch(var lt, var rows):
                    if (logicalTypeName is not null)
                    {
                        return false;
                    }

                    logicalTypeName = lt;
                    insertedCount = rows.Length;
                    break;
                case PendingInsertRowBatchFromPkTemplates(var lt, _, _, var rowCount):
                    if (logicalTypeName is not null)
                    {
                        return false;
                    }

                    logicalTypeName = lt;
                    insertedCount = rowCount;
                    break;
                case PendingInsertCells:
                    return false;
                case PendingInsertInt32Dense(var lt, _, _, var rowCount):
                    if (logicalTypeName is not null)
                    {
                        return false;
                    }

                    logicalTypeName = lt;
                    insertedCount = rowCount;
                    break;
            }
        }

        // One CellsBatch of 5 rows of type A gives (A, 5). Two batches, any single-row insert, or
        // a batch of 0 rows gives false, and the caller counts per row.
        return logicalTypeName is not null && insertedCount > 0;
    }

    /// <summary>
    /// Closes the version of the key that is visible at xmaxTxn by setting its Xmax to xmaxTxn, and
    /// returns the slot and the cells it held. A version is visible at t when Xmin &lt;= t and Xmax
    /// is 0 or greater than t. A version with Xmin 5 and Xmax 0 is visible at t 9; one already
    /// closed with Xmax 9 is not visible at 9.
    /// </summary>
    internal bool TrySupersedeVisibleRow(
        ulong xmaxTxn,
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        out int supersededRowIndex,
        out ImmutableArray<LorrovexCellValue> supersededCells)
    {
        supersededRowIndex = -1;
        supersededCells = default;
        var type = _s.FindType(logicalTypeName);
        if (type is null)
        {
            return false;
        }

        // PK-direct shortcut before falling back to the linear index-list scan.
        if (_s.TryGetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, out var directRowIdx))
        {
            // The cells are read before the write, so the returned cells are the closed version's
            // image.
            var directVersioned = _s.GetVersionedRow(directRowIdx);
            var directCells = _s.GetRowCells(directRowIdx);
            var visibleAtCommit = directVersioned.Xmin <= xmaxTxn
                && (directVersioned.Xmax == 0 || xmaxTxn < directVersioned.Xmax);
            if (visibleAtCommit)
            {
                // The closed version is rebuilt from its materialized cells, keeping Xmin and
                // DeferredSlab and setting only Xmax.
                _s.SetVersionedRow(
                    directRowIdx,
                    new LorrovexVersionedRow(
                        directVersioned.LogicalTypeName,
                        directCells,
                        directVersioned.Xmin,
                        xmaxTxn,
                        directVersioned.DeferredSlab));
                supersededRowIndex = directRowIdx;
                supersededCells = directCells;
                return true;
            }
        }

        // A type marked as not to be scanned linearly returns false once the direct map misses.
        if (_s.MustNotLinearScanDeferredInt32PrimaryKey(type))
        {
            return false;
        }

        _s.EnsureCommittedRowIndicesList(logicalTypeName);
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var indices) || indices.Count == 0)
        {
            return false;
        }

        // The list is walked from its end, so the most recently registered version of the key is
        // checked first.
        for (var i = indices.Count - 1; i >= 0; i--)
        {
            var rowIndex = indices[i];
            var versioned = _s.GetVersionedRow(rowIndex);
            var cells = _s.GetRowCells(rowIndex);
            // Each candidate's key is re-encoded from its cells; a row whose key fails to encode
            // is passed over.
            if (LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells).IsSuccess(out var candidatePk, out _)
                && primaryKeyBytes.SequenceEqual(candidatePk))
            {
                var visibleAtCommit =
                    versioned.Xmin <= xmaxTxn
                    && (versioned.Xmax == 0 || xmaxTxn < versioned.Xmax);
                if (!visibleAtCommit)
                {
                    continue;
                }

                var superseded = new LorrovexVersionedRow(
                    versioned.LogicalTypeName,
                    cells,
                    versioned.Xmin,
                    xmaxTxn,
                    versioned.DeferredSlab);
                _s.SetVersionedRow(rowIndex, superseded);
                supersededRowIndex = rowIndex;
                supersededCells = cells;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the slot of the key's version visible at snapshotTxnId, first through the direct map
    /// and then by scanning the committed index list from its end, encoding each row's key. Unknown
    /// types, types that forbid the scan and types with no committed rows return false with index
    /// -1.
    /// </summary>
    internal bool TryFindVisibleRowIndex(
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        ulong snapshotTxnId,
        out int index)
    {
        // PK direct lookup short-circuit; the index-list scan below encodes
        // every row's primary key and is only the fallback.
        if (_s.TryGetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, out var directIndex)
            && LorrovexLiveEngineState.IsVisibleAtSnapshot(_s.GetVersionedRow(directIndex), snapshotTxnId))
        {
            index = directIndex;
            return true;
        }

        var type = _s.FindType(logicalTypeName);
        if (type is null)
        {
            index = -1;
            return false;
        }

        if (_s.MustNotLinearScanDeferredInt32PrimaryKey(type))
        {
            index = -1;
            return false;
        }

        _s.EnsureCommittedRowIndicesList(logicalTypeName);
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var indices) || indices.Count == 0)
        {
            index = -1;
            return false;
        }

        for (var i = indices.Count - 1; i >= 0; i--)
        {
            var rowIndex = indices[i];
            var versioned = _s.GetVersionedRow(rowIndex);
            var cells = _s.GetRowCells(rowIndex);
            if (LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells).IsSuccess(out var candidatePk, out _)
                && primaryKeyBytes.SequenceEqual(candidatePk)
                && LorrovexLiveEngineState.IsVisibleAtSnapshot(versioned, snapshotTxnId))
            {
                index = rowIndex;
                // Cache the resolved PK now so the next caller
                // doesn't pay the list-scan + hash compare again.
                _s.SetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, rowIndex);
                return true;
            }
        }

        index = -1;
        return false;
    }

    /// <summary>
    /// Commits a dense Int32 insert whose first column is a run of consecutive keys from any start,
    /// and returns false without writing when it is not. For example, colCount 2 and flat [7, a, 8,
    /// b, 9, c] give firstPk 7, with keys 7, 8 and 9 mapped to slots firstIndex to firstIndex+2.
    /// </summary>
    internal bool TryCommitInsertInt32DenseWithContiguousPrimaryKeys(
        ulong txn,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount)
    {
        // The flat length must hold exactly rowCount rows of colCount values.
        if (rowCount <= 0 || flat.Length != rowCount * colCount)
        {
            return false;
        }

        var type = _s.FindType(logicalTypeName);
        if (type is null || !LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type) || colCount != type.Fields.Length)
        {
            return false;
        }

        var flatSpan = flat.AsSpan();
        var firstPk = flatSpan[0];
        for (var i = 1; i < rowCount; i++)
        {
            // Only the first value of each row is compared with firstPk + i; the other columns are
            // stored as given.
            if (flatSpan[i * colCount] != firstPk + i)
            {
                return false;
            }
        }

        var firstIndex = _s.NextGlobalRowIndex();
        _s.LiveMutationStore.EnsureCapacity(_s.LiveMutationCount + rowCount);
        for (var i = 0; i < rowCount; i++)
        {
            _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromInt32Span(
                logicalTypeName,
                txn,
                flatSpan.Slice(i * colCount, colCount)));
        }

        _s.EnsureCommittedRowIndicesList(logicalTypeName);
        var indices = _s._logicalTypeToCommittedRowIndices[logicalTypeName];
        var newCount = indices.Count + rowCount;
        if (indices.Capacity < newCount)
        {
            indices.Capacity = newCount;
        }

        for (var i = 0; i < rowCount; i++)
        {
            indices.Add(firstIndex + i);
        }

        // Maps keys firstPk..firstPk+rowCount-1 to consecutive slots in one registration.
        _s.RegisterContiguousInt32PrimaryKeyBlock(logicalTypeName, firstPk, firstIndex, rowCount);
        _s.RegisterSecondaryIndexesForDenseRange(logicalTypeName, firstIndex, flatSpan, colCount, rowCount);
        return true;
    }

    /// <summary>
    /// Null means no active reader snapshot, and the commit paths for staged work then overwrite
    /// live version slots. Any value makes them close the old versions and append new rows instead.
    /// </summary>
    internal void SetCommitSnapshotHorizon(ulong? minimumActiveSnapshot)
    {
        _s._commitMinActiveSnapshot = minimumActiveSnapshot;
    }

    /// <summary>
    /// Commits a live transaction. The buffer is applied and its types are marked dirty before it
    /// is removed and reset, since ReturnPendingTxnBuffer clears the buffer that the dirty marking
    /// reads. Every successful commit releases posting reservations and notes a primary mutation.
    /// An unknown txn returns MDB_TXN with nothing changed.
    /// </summary>
    internal Robotico.Result.Result CommitWriteTxn(ulong txn)
    {
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Commit for unknown txn.",
                "MDB_TXN"));
        }

        ApplyCommittedTxnBuffer(txn, buffer);
        MarkCommittedBufferTypesDirty(buffer);
        _s._pending.Remove(txn);
        ReturnPendingTxnBuffer(buffer);
        _s._postingOverlay.ReleaseReservations();
        _s.NotePrimaryMutation();
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Marks dirty every logical type named by a staged entry: inserts of all four kinds, key
    /// deletes, keyed updates, the purge, each Int32 batch, the telemetry batch and the half-open
    /// delete ranges.
    /// </summary>
    internal void MarkCommittedBufferTypesDirty(LorrovexLivePendingTxnBuffer buffer)
    {
        foreach (var insert in buffer.Inserts)
        {
            // Unrecognized insert kinds map to null and are skipped by the check below.
            var logicalTypeName = insert switch
            {
                PendingInsertCells(var lt, _) => lt,
                PendingInsertCellsBatch(var lt, _) => lt,
                PendingInsertInt32Dense(var lt, _, _, _) => lt,
                PendingInsertRowBatchFromPkTemplates(var lt, _, _, _) => lt,
                _ => null!,
            };
            if (logicalTypeName is not null)
            {
                _s.MarkLogicalTypeDirty(logicalTypeName);
            }
        }

        foreach (var (logicalType, _) in buffer.Deletes)
        {
            _s.MarkLogicalTypeDirty(logicalType);
        }

        foreach (var update in buffer.Updates)
        {
            _s.MarkLogicalTypeDirty(update.LogicalTypeName);
        }

        if (buffer.BulkIndexPrefixPurge is { } purge)
        {
            _s.MarkLogicalTypeDirty(purge.LogicalTypeName);
        }

        if (buffer.Int32UpdateBatch is { } int32Batch)
        {
            _s.MarkLogicalTypeDirty(int32Batch.LogicalTypeName);
        }

        if (buffer.Int32ValColumnBatch is { } valBatch)
        {
            _s.MarkLogicalTypeDirty(valBatch.LogicalTypeName);
        }

        if (buffer.Int32ValColumnDelta is { } valDelta)
        {
            _s.MarkLogicalTypeDirty(valDelta.LogicalTypeName);
        }

        if (buffer.TelemetryPayloadBatch is { } telemetryBatch)
        {
            _s.MarkLogicalTypeDirty(telemetryBatch.LogicalTypeName);
        }

        foreach (var range in buffer.Int32PrimaryKeyHalfOpenDeletes ?? [])
        {
            _s.MarkLogicalTypeDirty(range.LogicalTypeName);
        }
    }

    /// <summary>
    /// Aborting only discards staged work, since nothing reaches the row store before commit. The
    /// buffer is pooled, and posting reservations are released even when the txn was unknown.
    /// </summary>
    internal void AbortWriteTxn(ulong txn)
    {
        if (_s._pending.Remove(txn, out var buffer))
        {
            ReturnPendingTxnBuffer(buffer);
        }

        _s._postingOverlay.ReleaseReservations();
    }

    /// <summary>
    /// Yields the committed rows visible at committedSnapshotTxnId marked false, then this
    /// transaction's staged inserts of the type marked true. Staged deletes and updates are applied
    /// to neither set. Template batches get their keys written into the template arrays as they are
    /// yielded, as the commit does.
    /// </summary>
    internal IEnumerable<(LorrovexRowRecord Row, bool FromPending)> EnumerateRowsForBulkDeletePredicateScan(
        ulong txnId,
        string logicalTypeName,
        ulong committedSnapshotTxnId)
    {
        foreach (var row in _s.EnumerateVisibleRows(logicalTypeName, committedSnapshotTxnId))
        {
            yield return (row, false);
        }

        // Without a pending buffer, only committed rows are produced.
        if (!_s._pending.TryGetValue(txnId, out var buffer))
        {
            yield break;
        }

        foreach (var insert in buffer.Inserts)
        {
            switch (insert)
            {
                case PendingInsertCells(var lt, var cells) when lt == logicalTypeName:
                    yield return (new LorrovexRowRecord(lt, cells), true);
                    break;
                case PendingInsertCellsBatch(var lt, var rows) when lt == logicalTypeName:
                    foreach (var cells in rows)
                    {
                        yield return (new LorrovexRowRecord(lt, cells), true);
                    }

                    break;
                case PendingInsertRowBatchFromPkTemplates(var lt, var cellRows, var firstPk, var rowCount)
                    when lt == logicalTypeName:
                {
                    for (var i = 0; i < rowCount; i++)
                    {
                        cellRows[i][0] = LorrovexCellValue.Int32(firstPk + i);
                        yield return (new LorrovexRowRecord(lt, ImmutableArray.Create(cellRows[i])), true);
                    }

                    break;
                }

                case PendingInsertInt32Dense(var lt, var flat, var colCount, var rowCount) when lt == logicalTypeName:
                {
                    for (var i = 0; i < rowCount; i++)
                    {
                        var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(flat.AsSpan(i * colCount, colCount));
                        yield return (new LorrovexRowRecord(lt, cells), true);
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Yields the staged inserts of one type in staging order, expanding batches into rows. An
    /// unknown txn yields nothing.
    /// </summary>
    internal IEnumerable<LorrovexRowRecord> EnumeratePendingInsertRowsForTxn(ulong txnId, string logicalTypeName)
    {
        if (!_s._pending.TryGetValue(txnId, out var buffer))
        {
            yield break;
        }

        foreach (var insert in buffer.Inserts)
        {
            switch (insert)
            {
                case PendingInsertCells(var lt, var cells) when lt == logicalTypeName:
                    yield return new LorrovexRowRecord(lt, cells);
                    break;
                case PendingInsertCellsBatch(var lt, var rows) when lt == logicalTypeName:
                    foreach (var cells in rows)
                    {
                        yield return new LorrovexRowRecord(lt, cells);
                    }

                    break;
                case PendingInsertRowBatchFromPkTemplates(var lt, var cellRows, var firstPk, var rowCount) when lt == logicalTypeName:
                {
                    for (var i = 0; i < rowCount; i++)
                    {
                        // Writing firstPk + i into cell 0 before the copy gives each yielded row
                        // its own key. ImmutableArray.Create copies the array, so later writes do
                        // not change rows already yielded.
                        cellRows[i][0] = LorrovexCellValue.Int32(firstPk + i);
                        yield return new LorrovexRowRecord(lt, ImmutableArray.Create(cellRows[i]));
                    }

                    break;
                }

                case PendingInsertInt32Dense(var lt, var flat, var colCount, var rowCount) when lt == logicalTypeName:
                {
                    for (var i = 0; i < rowCount; i++)
                    {
                        var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(flat.AsSpan(i * colCount, colCount));
                        yield return new LorrovexRowRecord(lt, cells);
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Binds the service to one engine state for its whole lifetime.
    /// </summary>
    internal LorrovexMutationService(LorrovexLiveEngineState store)
    {
        _s = store;
    }

    /// <summary>
    /// Stages deletion of the Int32 keys in [loInclusive, hiExclusive). Only the two endpoint keys
    /// are checked for visible rows at the last committed transaction, not the keys between them.
    /// The returned count is the range width, so lo 10 and hi 15 report 5.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageInt32PrimaryKeyHalfOpenDeleteForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int loInclusive,
        int hiExclusive)
    {
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Unknown transaction.",
                "MDB_TXN"));
        }

        // An empty or reversed range, such as lo 5 and hi 5, is refused with MDB_ARG.
        if (loInclusive >= hiExclusive)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Half-open delete requires hiExclusive > loInclusive.",
                "MDB_ARG"));
        }

        if (!LorrovexTypeDescriptorExtensions.TryGetInt32PrimaryKeyFieldOrdinal(table, out _))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Half-open delete requires Int32 primary key.",
                "MDB_ROW_SHAPE"));
        }

        // A purge and half-open deletes may not share a buffer.
        if (buffer.BulkIndexPrefixPurge is not null)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Half-open delete conflicts with bulk index-prefix purge.",
                "MDB_BATCH_DELETE"));
        }

        var committedSnap = _s._lastCommittedTxnId;
        if (!TryResolveVisibleUpdateTargetByInt32Key(logicalTypeName, loInclusive, committedSnap, buffer, table, out _)
            || !TryResolveVisibleUpdateTargetByInt32Key(logicalTypeName, hiExclusive - 1, committedSnap, buffer, table, out _))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Half-open delete range has no visible rows.",
                "MDB_DELETE_NOT_FOUND"));
        }

        // Ranges accumulate in staging order; overlapping ranges are not merged here.
        buffer.Int32PrimaryKeyHalfOpenDeletes ??= new List<PendingInt32PrimaryKeyHalfOpenDelete>();
        buffer.Int32PrimaryKeyHalfOpenDeletes.Add(new PendingInt32PrimaryKeyHalfOpenDelete(
            logicalTypeName,
            loInclusive,
            hiExclusive));
        return Robotico.Result.Result.Success(hiExclusive - loInclusive);
    }

    /// <summary>
    /// Closes every staged key range at txn, updates the primary key maps and index lists, and
    /// records one negative count delta per type. Visibility is judged at txn-1, the state just
    /// before this commit: txn 12 uses 11, and txn 0 uses 0.
    /// </summary>
    internal void ApplyAllPendingInt32PrimaryKeyHalfOpenDeletesOnCommit(ulong txn, LorrovexLivePendingTxnBuffer buffer)
    {
        var deletes = buffer.Int32PrimaryKeyHalfOpenDeletes;
        if (deletes is null || deletes.Count <= 0)
        {
            return;
        }

        var snapshot = txn > 0 ? txn - 1 : 0UL;
        var removedByLogicalType = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var range in deletes)
        {
            // Index-list removal is deferred so that every range is judged against the list as it
            // stood before any removal. Removing one range's positions first would shift the
            // positions another range relies on.
            var removed = ApplyInt32PrimaryKeyHalfOpenDeleteRangeOnCommit(txn, snapshot, range, deferIndexListRemoval: true);
            if (removed > 0)
            {
                removedByLogicalType.TryGetValue(range.LogicalTypeName, out var prev);
                removedByLogicalType[range.LogicalTypeName] = prev + removed;
            }
        }

        // Ranges are removed from the highest LoInclusive down, so removing a later range never
        // moves an earlier one. With [0, 5) and [10, 15), positions 10 to 14 go before positions 0
        // to 4.
        deletes.Sort((a, b) => b.LoInclusive.CompareTo(a.LoInclusive));
        foreach (var range in deletes)
        {
            RemoveCommittedRowIndicesHalfOpen(range.LogicalTypeName, range.LoInclusive, range.HiExclusive);
        }

        // One delta per type, summed over its ranges.
        foreach (var (logicalTypeName, removedCount) in removedByLogicalType)
        {
            _s.RecordCommittedPhysicalCountDelta(logicalTypeName, -removedCount);
        }

        foreach (var (logicalTypeName, removedCount) in removedByLogicalType)
        {
            if (removedCount > 0
                && _s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var remaining)
                && remaining is { Count: 0 })
            {
                _ = buffer.HasPendingInsertsForType(logicalTypeName);
            }
        }
    }

    /// <summary>
    /// Applies a delete of keys [0, N) and a dense insert of keys 0..N-1 in one pass, and returns
    /// false without changing anything unless the buffer holds exactly that. It needs no purge and
    /// no key deletes, one half-open range [0, N), one dense insert of the same type with N rows, a
    /// committable dense shape, and a committed list whose first N entries form the key block. For
    /// example, a range [0, 3) with a three-row dense insert of the same type qualifies.
    /// </summary>
    internal bool TryApplyFusedContiguousInt32TableReplaceOnCommit(ulong txn, LorrovexLivePendingTxnBuffer buffer)
    {
        // Staged key deletes are applied only on the unfused path.
        if (buffer.BulkIndexPrefixPurge is not null || buffer.Deletes.Count > 0)
        {
            return false;
        }

        var deletes = buffer.Int32PrimaryKeyHalfOpenDeletes;
        if (deletes is not { Count: 1 })
        {
            return false;
        }

        if (buffer.Inserts is not { Count: 1 })
        {
            return false;
        }

        if (buffer.Inserts[0] is not PendingInsertInt32Dense dense)
        {
            return false;
        }

        var delete = deletes[0];
        var rowCount = dense.RowCount;
        // The range must start at key 0 and end at the dense row count.
        if (delete.LoInclusive != 0 || delete.HiExclusive != rowCount)
        {
            return false;
        }

        if (!string.Equals(delete.LogicalTypeName, dense.Type, StringComparison.Ordinal))
        {
            return false;
        }

        if (dense.ColCount < 1)
        {
            return false;
        }

        // The shape is checked without writing, so a false return leaves the buffer for the
        // unfused path.
        if (!CanCommitInsertInt32DenseContiguousZeroBased(dense.Type, dense.Flat, dense.ColCount, rowCount))
        {
            return false;
        }

        var logicalTypeName = dense.Type;
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var list)
            || list.Count < rowCount
            || !IsPkIndexedContiguousRowBlock(logicalTypeName, list, rowCount))
        {
            return false;
        }

        // With no active readers, the old row slots are overwritten in place and no new rows are
        // appended. The caller counts the N rows as inserted, so the live rows they overwrite are
        // counted out here.
        if (!_s._commitMinActiveSnapshot.HasValue)
        {
            // Counts only live versions; a slot already closed is overwritten without a count
            // change.
            var liveOverwritten = 0;
            for (var i = 0; i < rowCount; i++)
            {
                if (_s.LoadAddressableRow(list[i]).Xmax == 0)
                {
                    liveOverwritten++;
                }
            }

            _s.RecordCommittedPhysicalCountDelta(logicalTypeName, -liveOverwritten);
            // No index-list or primary key map change is needed: key i keeps slot list[i], as
            // IsPkIndexedContiguousRowBlock confirmed.
            return TryApplyFusedContiguousInt32TableReplaceInPlaceGenerationReuse(txn, dense, list, rowCount);
        }

        // With readers active, the old versions visible at txn-1 are closed with Xmax txn and kept
        // for those readers.
        var snapshot = txn > 0 ? txn - 1 : 0UL;
        var visibleRemoved = 0;
        for (var i = 0; i < rowCount; i++)
        {
            var globalIdx = list[i];
            var row = _s.LoadAddressableRow(globalIdx);
            if (row.Xmax == 0 && LorrovexLiveEngineState.IsVisibleAtSnapshot(row, snapshot))
            {
                _s.StoreAddressableRow(globalIdx, row with { Xmax = txn });
                visibleRemoved++;
            }
        }

        // The first N list positions and their key mappings are dropped, so the dense insert can
        // register keys 0..N-1 afresh at the appended slots.
        list.RemoveRange(0, rowCount);
        if (_s._primaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var map))
        {
            map.RemoveByContiguousRowIndexRange(0, rowCount);
        }

        if (visibleRemoved > 0)
        {
            _s.RecordCommittedPhysicalCountDelta(logicalTypeName, -visibleRemoved);
        }

        // Appends and registers the new rows through the state's zero-based dense commit; its
        // result becomes the fused path's result.
        return _s.TryCommitInsertInt32DenseContiguousZeroBased(txn, dense.Type, dense.Flat, dense.ColCount, rowCount);
    }

    /// <summary>
    /// Rewrites slots list[0..N) with the new rows under Xmin txn and Xmax 0, leaving the slots,
    /// the index list and the key map as they were. It always returns true.
    /// </summary>
    private bool TryApplyFusedContiguousInt32TableReplaceInPlaceGenerationReuse(
        ulong txn,
        PendingInsertInt32Dense dense,
        List<int> list,
        int rowCount)
    {
        var flatSpan = dense.Flat.AsSpan();
        var colCount = dense.ColCount;

        switch (colCount)
        {
            // One column: the row is its key, already checked to equal i.
            case 1:
            {
                for (var i = 0; i < rowCount; i++)
                {
                    var globalIdx = list[i];
                    var versioned = new LorrovexVersionedRow(
                        dense.Type,
                        ImmutableCollectionsMarshal.AsImmutableArray<LorrovexCellValue>([LorrovexCellValue.Int32(i)]),
                        txn,
                        0);
                    _s.StoreAddressableRow(globalIdx, versioned);
                }

                break;
            }

            // Two columns: the Val value is also passed as the last constructor argument, next to
            // the cells.
            case 2:
            {
                for (var i = 0; i < rowCount; i++)
                {
                    var overVal = flatSpan[i * 2 + 1];
                    var globalIdx = list[i];
                    _s.StoreAddressableRow(globalIdx, new LorrovexVersionedRow(
                        dense.Type,
                        ImmutableCollectionsMarshal.AsImmutableArray<LorrovexCellValue>([LorrovexCellValue.Int32(i), LorrovexCellValue.Int32(overVal)]),
                        txn,
                        0,
                        null,
                        overVal));
                }

                break;
            }

            default:
                // Four columns are built without a span slice; other widths are materialized
                // through LorrovexInt32RowCellMaterializer.
                if (dense.ColCount == 4)
                {
                    for (var i = 0; i < rowCount; i++)
                    {
                        var rowStart = i * 4;
                        var globalIdx = list[i];
                        _s.StoreAddressableRow(globalIdx, new LorrovexVersionedRow(
                            dense.Type,
                            ImmutableCollectionsMarshal.AsImmutableArray<LorrovexCellValue>([
                                LorrovexCellValue.Int32(flatSpan[rowStart]),
                                LorrovexCellValue.Int32(flatSpan[rowStart + 1]),
                                LorrovexCellValue.Int32(flatSpan[rowStart + 2]),
                                LorrovexCellValue.Int32(flatSpan[rowStart + 3])]),
                            txn,
                            0));
                    }
                }
                else
                {
                    for (var i = 0; i < rowCount; i++)
                    {
                        var globalIdx = list[i];
                        var rowSpan = flatSpan.Slice(i * dense.ColCount, dense.ColCount);
                        var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(rowSpan);
                        _s.StoreAddressableRow(globalIdx, new LorrovexVersionedRow(
                            dense.Type,
                            cells,
                            txn,
                            0));
                    }
                }

                break;
        }

        return true;
    }

    /// <summary>
    /// Tests the same shape rules as TryCommitInsertInt32DenseContiguousZeroBased, and also
    /// requires a flat length of exactly rowCount*colCount, without writing anything.
    /// </summary>
    private bool CanCommitInsertInt32DenseContiguousZeroBased(
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount)
    {
        if (rowCount <= 0 || flat.Length != rowCount * colCount)
        {
            return false;
        }

        var flatSpan = flat.AsSpan();
        switch (colCount)
        {
            case 1:
                for (var i = 0; i < rowCount; i++)
                {
                    if (flatSpan[i] != i)
                    {
                        return false;
                    }
                }

                break;
            case 2:
                for (var i = 0; i < rowCount; i++)
                {
                    if (flatSpan[i * 2] != i)
                    {
                        return false;
                    }
                }

                break;
            default:
                for (var i = 0; i < rowCount; i++)
                {
                    if (flatSpan[i * colCount] != i)
                    {
                        return false;
                    }
                }

                break;
        }

        var type = _s.FindType(logicalTypeName);
        return type is not null
            && LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type)
            && colCount == type.Fields.Length
            && colCount switch
            {
                1 => LorrovexTypeDescriptorExtensions.IsSingleInt32PrimaryKeyColumn(type),
                2 => LorrovexTypeDescriptorExtensions.IsInt32IdValBatchPatchShape(type, 2),
                _ => true,
            };
    }

    /// <summary>
    /// Reports whether list[lo..hi) is a run of consecutive row indices that holds the rows of keys
    /// lo..hi-1 in order, so key k sits at position k. For example, [10, 11, 12] is a run and
    /// [10, 12] is not. An empty range returns false.
    /// </summary>
    private bool IsPkIndexedContiguousRowBlock(string logicalTypeName, List<int> list, int hiExclusive, int loInclusive = 0)
    {
        if (hiExclusive - loInclusive <= 0 || list.Count < hiExclusive)
        {
            return false;
        }

        // First test: the list entries are consecutive row indices, so list[lo+k] equals
        // list[lo]+k.
        var first = list[loInclusive];
        for (var i = loInclusive + 1; i < hiExclusive; i++)
        {
            if (list[i] != first + (i - loInclusive))
            {
                return false;
            }
        }

        // Second test: each key k resolves through the Int32 map to list[k]. With lo 2, hi 5 and
        // entries 10, 11, 12 at positions 2 to 4, keys 2, 3 and 4 must map to 10, 11 and 12. A
        // missing key fails the block.
        for (var key = loInclusive; key < hiExclusive; key++)
        {
            if (!_s.TryGetPrimaryKeyRowIndexFromInt32(logicalTypeName, key, out var rowIndex) || rowIndex != list[key])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Closes the visible rows for keys in [lo, hi) and returns how many were closed. The
    /// contiguous path treats key k as list position k, which its check on the list confirms.
    /// </summary>
    private int ApplyInt32PrimaryKeyHalfOpenDeleteRangeOnCommit(
        ulong txn,
        ulong visibilitySnapshotTxnId,
        PendingInt32PrimaryKeyHalfOpenDelete range,
        bool deferIndexListRemoval = false)
    {
        // Contiguous path: list positions lo..hi-1 are closed directly.
        var rowCount = range.HiExclusive - range.LoInclusive;
        if (rowCount > 0
            && _s._logicalTypeToCommittedRowIndices.TryGetValue(range.LogicalTypeName, out var list)
            && list.Count >= range.HiExclusive
            && IsPkIndexedContiguousRowBlock(range.LogicalTypeName, list, range.HiExclusive, range.LoInclusive))
        {
            var firstRowIndex = list[range.LoInclusive];
            var removed = 0;
            for (var i = range.LoInclusive; i < range.HiExclusive; i++)
            {
                var globalIdx = list[i];
                var row = _s.LoadAddressableRow(globalIdx);
                // Only live versions visible at the snapshot are closed and counted.
                if (row.Xmax == 0 && LorrovexLiveEngineState.IsVisibleAtSnapshot(row, visibilitySnapshotTxnId))
                {
                    _s.StoreAddressableRow(globalIdx, row with { Xmax = txn });
                    removed++;
                }
            }

            // The index and key-map cleanup runs only when something was closed.
            if (removed > 0)
            {
                if (!deferIndexListRemoval)
                {
                    RemoveCommittedRowIndicesHalfOpen(range.LogicalTypeName, range.LoInclusive, range.HiExclusive);
                }

                if (_s._primaryKeyRowIndexByType.TryGetValue(range.LogicalTypeName, out var fastMap))
                {
                    // Key mappings are removed by slot range: firstRowIndex and the range width
                    // cover every slot of the block, including slots that were already closed.
                    fastMap.RemoveByContiguousRowIndexRange(firstRowIndex, rowCount);
                }
            }

            return removed;
        }

        // Scan path: each key is looked up in the Int32 map and its slot is closed through the
        // state's TrySupersedeRowByGlobalIndex. Keys with no mapping are skipped.
        var removedScan = 0;
        // The closed slots are gathered so their key mappings can be removed together.
        var closedRowIndices = new HashSet<int>();
        for (var pk = range.LoInclusive; pk < range.HiExclusive; pk++)
        {
            if (!_s.TryGetPrimaryKeyRowIndexFromInt32(range.LogicalTypeName, pk, out var globalIdx))
            {
                continue;
            }

            if (_s.TrySupersedeRowByGlobalIndex(txn, globalIdx, visibilitySnapshotTxnId))
            {
                removedScan++;
                closedRowIndices.Add(globalIdx);
            }
        }

        if (removedScan > 0)
        {
            if (!deferIndexListRemoval)
            {
                RemoveCommittedRowIndicesHalfOpen(range.LogicalTypeName, range.LoInclusive, range.HiExclusive);
            }

            if (_s._primaryKeyRowIndexByType.TryGetValue(range.LogicalTypeName, out var fastScan))
            {
                fastScan.RemoveByRowIndices(closedRowIndices);
            }
        }

        return removedScan;
    }

    /// <summary>
    /// Removes entries for keys [lo, hi). On a contiguous block the range is removed by position;
    /// otherwise the entries holding the rows that the keys look up to are removed.
    /// </summary>
    private void RemoveCommittedRowIndicesHalfOpen(string logicalTypeName, int loInclusive, int hiExclusive)
    {
        // An absent or empty list leaves nothing to remove.
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var list) || list.Count == 0)
        {
            return;
        }

        var rowCount = hiExclusive - loInclusive;
        if (rowCount > 0 && hiExclusive <= list.Count && IsPkIndexedContiguousRowBlock(logicalTypeName, list, hiExclusive, loInclusive))
        {
            // Removing by position is valid because the block check proved that position k holds
            // key k.
            list.RemoveRange(loInclusive, rowCount);
            return;
        }

        // Otherwise the slots the keys map to are collected, and every list entry equal to one of
        // them is removed. Keys with no mapping remove nothing.
        var rowIndicesOfKeys = new HashSet<int>();
        for (var key = loInclusive; key < hiExclusive; key++)
        {
            if (_s.TryGetPrimaryKeyRowIndexFromInt32(logicalTypeName, key, out var rowIndex))
            {
                rowIndicesOfKeys.Add(rowIndex);
            }
        }

        // Walked from the end, so RemoveAt does not shift entries not yet visited.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            var idx = list[i];
            if (rowIndicesOfKeys.Contains(idx))
            {
                list.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Replays a half-open delete by parsing the frame and staging it through
    /// TryStageInt32PrimaryKeyHalfOpenDeleteForTxn. The same argument, shape, purge and endpoint
    /// checks thus apply against the replayed state. The txn id is recorded as seen before the
    /// pending buffer check, so this happens even for a frame of an unknown transaction.
    /// </summary>
    internal Robotico.Result.Result ApplyWalDeleteInt32PrimaryKeyHalfOpenRange(ReadOnlySpan<byte> p)
    {
        var parsed = LorrovexWalDeleteInt32PrimaryKeyHalfOpenRangePayloadCodec.TryParse(p);
        if (!parsed.IsSuccess(out var header, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(header.TxnId);
        if (!_s._pending.TryGetValue(header.TxnId, out _))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Half-open delete for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var type = _s.FindType(header.LogicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type in WAL half-open delete.",
                "MDB_WAL_PAYLOAD"));
        }

        var staged = TryStageInt32PrimaryKeyHalfOpenDeleteForTxn(
            header.TxnId,
            header.LogicalTypeName,
            type,
            header.LoInclusive,
            header.HiExclusive);
        return staged.IsError(out var serr) ? Robotico.Result.Result.Error(serr) : Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Stages a full-row update. The cells must match the type's field count and encode to the same
    /// key bytes, since an update cannot move a row to another key. A key staged as an insert in
    /// this transaction is rewritten in the insert itself. Otherwise the key must resolve to a
    /// visible row, and the update is upserted into the keyed list.
    /// </summary>
    internal Robotico.Result.Result TryStageUpdateForTxn(
        ulong txn,
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        ImmutableArray<LorrovexCellValue> newCells)
    {
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown transaction.",
                "MDB_TXN"));
        }

        var type = _s.FindType(logicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        if (newCells.Length != type.Fields.Length)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Cell count mismatch.",
                "MDB_ROW_SHAPE"));
        }

        var encoded = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, newCells);
        if (!encoded.IsSuccess(out var expectedPk, out var encErr))
        {
            return Robotico.Result.Result.Error(encErr!);
        }

        if (!primaryKeyBytes.SequenceEqual(expectedPk))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "In-place update cannot change primary key.",
                "MDB_ROW_SHAPE"));
        }

        // Staged inserts are searched newest first, so the latest staged insert of the key is the
        // one rewritten.
        for (var i = buffer.Inserts.Count - 1; i >= 0; i--)
        {
            if (buffer.Inserts[i] is PendingInsertCells(var lt, var cells) && lt == logicalTypeName)
            {
                var encInsert = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells);
                if (encInsert.IsSuccess(out var pkIns, out _) && primaryKeyBytes.SequenceEqual(pkIns))
                {
                    // The staged insert is replaced with the new cells, so the commit inserts the
                    // updated image and no update entry is staged.
                    buffer.Inserts[i] = new PendingInsertCells(logicalTypeName, newCells);
                    return Robotico.Result.Result.Success();
                }
            }

            if (buffer.Inserts[i] is PendingInsertInt32Dense(var lt2, var flat, var colCount, var rowCount)
                && lt2 == logicalTypeName
                && colCount > 0
                && rowCount > 0)
            {
                // Each dense row is materialized and its key encoded until one matches.
                for (var batchRowIndex = 0; batchRowIndex < rowCount; batchRowIndex++)
                {
                    var rowCells = LorrovexInt32RowCellMaterializer.ToImmutableCells(
                        flat.AsSpan(batchRowIndex * colCount, colCount));
                    var encRow = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, rowCells);
                    if (!encRow.IsSuccess(out var pkRow, out _) || !primaryKeyBytes.SequenceEqual(pkRow))
                    {
                        continue;
                    }

                    // A one-row dense insert is replaced by a new one-row insert holding the new
                    // values.
                    if (rowCount == 1 && LorrovexInt32RowCellMaterializer.TryCopyInt32Values(newCells, out var singleRow))
                    {
                        buffer.Inserts[i] = new PendingInsertInt32Dense(logicalTypeName, singleRow, singleRow.Length, 1);
                    }
                    else if (LorrovexInt32RowCellMaterializer.TryCopyInt32Values(newCells, out var wideRow))
                    {
                        // In a wider batch, the matching row's values are overwritten inside its
                        // flat array, which the staged insert shares.
                        wideRow.AsSpan().CopyTo(flat.AsSpan(batchRowIndex * colCount, colCount));
                    }
                    else
                    {
                        // Values that cannot be copied as Int32 take the row out of the batch as a
                        // cells insert in its place; the other rows of the batch stay staged.
                        ReplaceDenseInsertWithSplit(buffer, i, logicalTypeName, flat, colCount, rowCount, batchRowIndex);
                        // Insertion point after the split: with rows 0, 1 and 2 and row 1 updated,
                        // the left part sits at i and the right part at i+1. The cells insert then
                        // goes to i+1, giving left, updated row, right. With row 0 updated, only
                        // the right part exists, at i, so the insert goes to i, ahead of it.
                        buffer.Inserts.Insert(batchRowIndex > 0 ? i + 1 : i, new PendingInsertCells(logicalTypeName, newCells));
                    }

                    return Robotico.Result.Result.Success();
                }
            }
        }

        // Visibility is checked at the last committed transaction: direct map, then list scan,
        // then staged inserts.
        var committedSnap = _s._lastCommittedTxnId;
        if (!TryResolveVisibleUpdateTarget(
                logicalTypeName,
                primaryKeyBytes,
                committedSnap,
                buffer,
                type,
                out _))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "No visible row matches update key.",
                "MDB_UPDATE_NOT_FOUND"));
        }

        // A span cannot be stored, so the key bytes are copied. A second update of the same key
        // replaces the first entry.
        UpsertPendingUpdate(buffer, new PendingUpdateEntry(logicalTypeName, primaryKeyBytes.ToArray(), newCells));
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Stages an update from a dense Int32 row. Tables with a leading non-nullable Int32 key
    /// resolve by the first value and may join the shared Int32 row batch. Other tables encode the
    /// key from materialized cells and go to the keyed list.
    /// </summary>
    internal Robotico.Result.Result TryStageInt32RowUpdateForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int[] denseCells)
    {
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown transaction.",
                "MDB_TXN"));
        }

        if (denseCells.Length != table.Fields.Length)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Cell count mismatch.",
                "MDB_ROW_SHAPE"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(table))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "TryStageInt32RowUpdate requires Int32 columns only.",
                "MDB_WIRE_UNSUPPORTED"));
        }

        // Non-key Int32 columns do not change the row primary key — skip materializing
        // ImmutableCells and full-row PK encode on every UPDATE.
        var committedSnapFast = _s._lastCommittedTxnId;
        if (LorrovexTypeDescriptorExtensions.IsLeadingNonNullableInt32PrimaryKey(table))
        {
            // n is the first dense value, used as the key.
            var n = denseCells[0];
            if (!TryResolveVisibleUpdateTargetByInt32Key(
                    logicalTypeName,
                    n,
                    committedSnapFast,
                    buffer,
                    table,
                    out _))
            {
                // With staged inserts present, the update is retried through TryStageUpdateForTxn
                // with a four-byte key, which can rewrite a staged insert of that key or report
                // its own error.
                if (buffer.Inserts.Count > 0)
                {
                    var cellsSafe = LorrovexInt32RowCellMaterializer.ToImmutableCells(denseCells);
                    Span<byte> pkSafe = stackalloc byte[4];
                    LorrovexInt32PrimaryKeyBytes.Write(n, pkSafe);
                    return TryStageUpdateForTxn(txn, logicalTypeName, pkSafe, cellsSafe);
                }

                return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                    "No visible row matches update key.",
                    "MDB_UPDATE_NOT_FOUND"));
            }

            // The shared batch commits before the keyed updates, so it takes rows only while no
            // keyed update is staged; a later row must not be overwritten by an earlier update. Nor
            // does it take rows after a delete, which only a keyed update of its key outlives.
            if (buffer.Int32ValColumnBatch is null
                && buffer.Int32ValColumnDelta is null
                && buffer.Int32UpdateBatch is null
                && buffer.Updates.Count == 0
                && buffer.Deletes.Count == 0)
            {
                // Starts a one-row shared batch with denseCells as its flat array.
                buffer.Int32UpdateBatch = new PendingInt32UpdateBatch(
                    logicalTypeName,
                    denseCells,
                    denseCells.Length,
                    rowCount: 1);
                return Robotico.Result.Result.Success();
            }

            if (buffer.Int32ValColumnBatch is null
                && buffer.Int32ValColumnDelta is null
                && buffer.Updates.Count == 0
                && buffer.Deletes.Count == 0
                && buffer.Int32UpdateBatch is { } int32BatchAppend
                && int32BatchAppend.LogicalTypeName == logicalTypeName
                && int32BatchAppend.ColCount == denseCells.Length)
            {
                // A later row of the same type and width is appended to the batch already started.
                int32BatchAppend.AppendRow(denseCells);
                return Robotico.Result.Result.Success();
            }

            // In any other state a keyed update is staged under the four-byte encoding of n,
            // replacing an earlier update of the same key.
            var pk4 = new byte[4];
            LorrovexInt32PrimaryKeyBytes.Write(n, pk4);
            UpsertPendingUpdate(buffer, new PendingUpdateEntry(logicalTypeName, pk4, denseCells));
            return Robotico.Result.Result.Success();
        }

        // Tables without a leading Int32 key need the full key encoding from the cells.
        var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(denseCells);
        if (!LorrovexSlabV2Codec.TryEncodePrimaryKey(table, cells).IsSuccess(out var pkBytes, out var pkErr))
        {
            return Robotico.Result.Result.Error(pkErr!);
        }

        var committedSnap = _s._lastCommittedTxnId;
        if (!TryResolveVisibleUpdateTarget(
                logicalTypeName,
                pkBytes,
                committedSnap,
                buffer,
                table,
                out _))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "No visible row matches update key.",
                "MDB_UPDATE_NOT_FOUND"));
        }

        UpsertPendingUpdate(buffer, new PendingUpdateEntry(logicalTypeName, pkBytes, denseCells));
        return Robotico.Result.Result.Success();
    }

    /// <summary>In-place single-row patcher that commits immediately.
    /// Writes the new cells straight onto the visible row with Xmin=txn and
    /// Xmax=0, bypassing pending-update staging and per-leaf posting-WAL ops.
    ///
    /// The row must resolve through the direct Int32 PK index and have Xmax=0.
    ///
    /// Does NOT update secondary index leaves.
    /// </summary>
    internal Robotico.Result.Result TryPatchPackedInt32RowAndCommit(
        ulong txn,
        string logicalTypeName,
        ReadOnlySpan<int> cells)
    {
        // cells must not be empty: reading the first element of an empty span throws.
        var pk = cells[0];
        if (!_s.TryGetPrimaryKeyRowIndexFromInt32(logicalTypeName, pk, out var existingIndex))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "No visible row matches update key.", "MDB_UPDATE_NOT_FOUND"));
        }

        // Only a live version (Xmax 0) can be patched; otherwise the same not-found error is
        // returned.
        if (!_s.TryGetVersionedRowIfAddressable(existingIndex, out var existingRow) || existingRow.Xmax != 0)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "No visible row matches update key.", "MDB_UPDATE_NOT_FOUND"));
        }

        // Reuse the row's existing Int32DenseCells buffer in place when its
        // width matches the packed payload width; otherwise allocate a
        // matching buffer.
        var width = cells.Length;
        int[] denseTarget =
            existingRow.Int32DenseCells is { Length: > 0 } reuseCand && reuseCand.Length == width
                ? reuseCand
                : GC.AllocateUninitializedArray<int>(width);
        // Copies every value, so the buffer width always equals the packed width.
        cells.CopyTo(denseTarget);

        _s.SetVersionedRow(existingIndex, existingRow with
        {
            Xmin = txn,
            Xmax = 0,
            Int32DenseCells = denseTarget,
            Cells = default,
            InlineInt32ValOverlay = int.MinValue,
        });

        // This path has no separate commit step, so the last committed id is advanced here, and
        // only forward.
        if (txn > _s._lastCommittedTxnId)
        {
            _s._lastCommittedTxnId = txn;
        }

        _s.NotePrimaryMutation();
        _s.MarkLogicalTypeDirty(logicalTypeName);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Stages N typed Int32 dense-row updates for an existing table as one shared batch buffer.
    /// Each row's key is checked against a visible row; the dense cells are kept without per-row byte-array cloning.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageInt32UpdateBatchForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int[] flat,
        int colCount,
        int rowCount)
    {
        // Every row is validated before anything is staged, so a single missing key rejects the
        // whole batch and leaves the buffer unchanged.
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Unknown transaction.",
                "MDB_TXN"));
        }

        if (rowCount <= 0)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Batch update requires at least one row.",
                "MDB_ARG"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(table))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "TryStageInt32UpdateBatch requires Int32 columns only.",
                "MDB_WIRE_UNSUPPORTED"));
        }

        // Only one Int32 batch, of any kind, is allowed per transaction.
        if (buffer.Int32UpdateBatch is not null
            || buffer.Int32ValColumnBatch is not null
            || buffer.Int32ValColumnDelta is not null)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Only one Int32 update batch allowed per transaction.",
                "MDB_BATCH_UPDATE"));
        }

        var committedSnap = _s._lastCommittedTxnId;
        var contiguousValPatch = LorrovexTypeDescriptorExtensions.IsInt32IdValBatchPatchShape(table, colCount);
        var int32LeadPkPrevalidate = LorrovexTypeDescriptorExtensions.IsLeadingNonNullableInt32PrimaryKey(table);
        for (var batchRowIndex = 0; batchRowIndex < rowCount; batchRowIndex++)
        {
            var rowSpan = flat.AsSpan(batchRowIndex * colCount, colCount);
            byte[]? pkBytes;
            // Id+Val shapes and leading Int32 keys resolve by the first value without byte
            // encoding.
            if (contiguousValPatch || int32LeadPkPrevalidate)
            {
                var pkKey = rowSpan[0];
                if (!TryResolveVisibleUpdateTargetByInt32Key(
                        logicalTypeName,
                        pkKey,
                        committedSnap,
                        buffer,
                        table,
                        out _))
                {
                    return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                        "No visible row matches update key.",
                        "MDB_UPDATE_NOT_FOUND"));
                }
            }
            else
            {
                if (!TryEncodeInt32RowPrimaryKey(table, rowSpan, out pkBytes))
                {
                    return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                        "Primary key encoding failed.",
                        "MDB_ROW_SHAPE"));
                }

                if (!TryResolveVisibleUpdateTarget(
                        logicalTypeName,
                        pkBytes,
                        committedSnap,
                        buffer,
                        table,
                        out _))
                {
                    return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                        "No visible row matches update key.",
                        "MDB_UPDATE_NOT_FOUND"));
                }
            }
        }

        // The shared batch commits before the keyed updates, so after a keyed update the rows join
        // the keyed updates instead; an earlier update must not overwrite them.
        if (buffer.Updates.Count > 0)
        {
            for (var batchRowIndex = 0; batchRowIndex < rowCount; batchRowIndex++)
            {
                var row = flat.AsSpan(batchRowIndex * colCount, colCount).ToArray();
                TryEncodeInt32RowPrimaryKey(table, row, out var rowPk);
                // Upserting means a key repeated in the batch keeps only its last row.
                UpsertPendingUpdate(buffer, new PendingUpdateEntry(logicalTypeName, rowPk, row));
            }

            return Robotico.Result.Result.Success(rowCount);
        }

        // The flat array is passed to the batch as given.
        buffer.Int32UpdateBatch = new PendingInt32UpdateBatch(logicalTypeName, flat, colCount, rowCount);
        return Robotico.Result.Result.Success(rowCount);
    }

    /// <summary>
    /// Stages a whole Val column: vals[k] becomes the Val of Id k, for k from 0 to vals.Length-1.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageInt32ValColumnBatchForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int[] vals)
    {
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Unknown transaction.",
                "MDB_TXN"));
        }

        if (vals.Length == 0)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Val-column batch requires at least one row.",
                "MDB_ARG"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsInt32IdValBatchPatchShape(table, 2))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "TryStageInt32ValColumnBatch requires contiguous Int32 Id+Val shape.",
                "MDB_ROW_SHAPE"));
        }

        if (buffer.Int32UpdateBatch is not null
            || buffer.Int32ValColumnBatch is not null
            || buffer.Int32ValColumnDelta is not null)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Only one Int32 update batch allowed per transaction.",
                "MDB_BATCH_UPDATE"));
        }

        var committedSnap = _s._lastCommittedTxnId;
        // For a contiguous zero-based table of vals.Length rows, only Ids 0 and N-1 are checked;
        // otherwise every Id is checked.
        if (LorrovexTypeDescriptorExtensions.IsContiguousZeroBasedInt32IdValShape(table, vals.Length))
        {
            if (!TryResolveVisibleUpdateTargetByInt32Key(logicalTypeName, 0, committedSnap, buffer, table, out _)
                || !TryResolveVisibleUpdateTargetByInt32Key(logicalTypeName, vals.Length - 1, committedSnap, buffer, table, out _))
            {
                return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                    "No visible row matches update key.",
                    "MDB_UPDATE_NOT_FOUND"));
            }
        }
        else
        {
            for (var i = 0; i < vals.Length; i++)
            {
                if (!TryResolveVisibleUpdateTargetByInt32Key(logicalTypeName, i, committedSnap, buffer, table, out _))
                {
                    return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                        "No visible row matches update key.",
                        "MDB_UPDATE_NOT_FOUND"));
                }
            }
        }

        // Keyed updates of Ids below vals.Length are dropped because the batch commits before
        // them. The Id is compared as unsigned: with 4 values, Id 3 is dropped and Id 4 is kept,
        // and a negative Id wraps high and is kept.
        DropPendingUpdatesOfValBatchRows(buffer, logicalTypeName, vals.Length);
        buffer.Int32ValColumnBatch = new PendingInt32ValColumnBatch(logicalTypeName, vals);
        return Robotico.Result.Result.Success(vals.Length);
    }

    /// <summary>
    /// Stages adding delta to the Val of every committed row of the type. The reported count is the
    /// length of the committed index list at staging time.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageAddInt32ValColumnDeltaForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int delta)
    {
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Unknown transaction.",
                "MDB_TXN"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsInt32IdValBatchPatchShape(table, 2))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "TryAddInt32ValColumnDelta requires contiguous Int32 Id+Val shape.",
                "MDB_ROW_SHAPE"));
        }

        if (buffer.Int32UpdateBatch is not null
            || buffer.Int32ValColumnBatch is not null
            || buffer.Int32ValColumnDelta is not null)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Only one Int32 update batch allowed per transaction.",
                "MDB_BATCH_UPDATE"));
        }

        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var committedIndices)
            || committedIndices.Count == 0)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "No visible row matches update key.",
                "MDB_UPDATE_NOT_FOUND"));
        }

        var committedSnap = _s._lastCommittedTxnId;
        // Ids 0 and count-1 stand for the whole list: with 5 committed entries, keys 0 and 4 must
        // resolve.
        if (!TryResolveVisibleUpdateTargetByInt32Key(logicalTypeName, 0, committedSnap, buffer, table, out _)
            || !TryResolveVisibleUpdateTargetByInt32Key(
                logicalTypeName,
                committedIndices.Count - 1,
                committedSnap,
                buffer,
                table,
                out _))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "No visible row matches update key.",
                "MDB_UPDATE_NOT_FOUND"));
        }

        buffer.Int32ValColumnDelta = new PendingInt32ValColumnDelta(logicalTypeName, delta);
        return Robotico.Result.Result.Success(committedIndices.Count);
    }

    /// <summary>
    /// Encodes the key of a dense Int32 row. A table whose first field is an Int32 primary key
    /// encodes only rowSpan[0]; any other table encodes from materialized cells. An empty field
    /// list or a failed encoding returns false with an empty array.
    /// </summary>
    private static bool TryEncodeInt32RowPrimaryKey(
        LorrovexTypeDescriptor table,
        ReadOnlySpan<int> rowSpan,
        out byte[] pkBytes)
    {
        pkBytes = [];
        if (table.Fields.Length == 0)
        {
            return false;
        }

        var firstField = table.Fields[0];
        if (firstField.Flags.HasFlag(LorrovexFieldFlags.PrimaryKey) && firstField.WireType == ValmeDorType.Int32)
        {
            var encoded = LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(
                table,
                LorrovexCellValue.Int32(rowSpan[0]));
            if (!encoded.IsSuccess(out var encodedPk, out _))
            {
                return false;
            }

            pkBytes = encodedPk;
            return true;
        }

        var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(rowSpan);
        if (!LorrovexSlabV2Codec.TryEncodePrimaryKey(table, cells).IsSuccess(out var pk, out _))
        {
            return false;
        }

        pkBytes = pk;
        return true;
    }

    /// <summary>
    /// Resolves whether an update key has a target: a direct-map hit visible at snap, then the list
    /// scan through the state, then staged cell or dense inserts, newest first. A staged-insert
    /// match returns true although the row has no slot yet.
    /// </summary>
    private bool TryResolveVisibleUpdateTarget(
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        ulong snap,
        LorrovexLivePendingTxnBuffer buffer,
        LorrovexTypeDescriptor type,
        out int rowIndex)
    {
        rowIndex = -1;
        if (_s.TryGetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, out var directRowIndex)
            && _s.TryGetVersionedRowIfAddressable(directRowIndex, out var directRow)
            && LorrovexLiveEngineState.IsVisibleAtSnapshot(directRow, snap))
        {
            rowIndex = directRowIndex;
            return true;
        }

        if (_s.TryFindVisibleRowIndex(logicalTypeName, primaryKeyBytes, snap, out rowIndex))
        {
            return true;
        }

        for (var i = buffer.Inserts.Count - 1; i >= 0; i--)
        {
            if (buffer.Inserts[i] is PendingInsertCells(var lt, var cells) && lt == logicalTypeName)
            {
                var enc = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells);
                if (enc.IsSuccess(out var pk, out _) && primaryKeyBytes.SequenceEqual(pk))
                {
                    return true;
                }
            }

            if (buffer.Inserts[i] is PendingInsertInt32Dense(var lt2, var flat, var colCount, var rowCount)
                && lt2 == logicalTypeName
                && colCount > 0
                && rowCount > 0)
            {
                for (var batchRowIndex = 0; batchRowIndex < rowCount; batchRowIndex++)
                {
                    var denseCells = LorrovexInt32RowCellMaterializer.ToImmutableCells(flat.AsSpan(batchRowIndex * colCount, colCount));
                    var enc = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, denseCells);
                    if (enc.IsSuccess(out var pk, out _) && primaryKeyBytes.SequenceEqual(pk))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The Int32-key form of TryResolveVisibleUpdateTarget, starting with the direct Int32 map.
    /// Without staged inserts a map miss returns false at once, with no list scan. With inserts,
    /// the key is written as four bytes and the byte-key search runs in full.
    /// </summary>
    private bool TryResolveVisibleUpdateTargetByInt32Key(
        string logicalTypeName,
        int primaryKey,
        ulong snap,
        LorrovexLivePendingTxnBuffer buffer,
        LorrovexTypeDescriptor type,
        out int rowIndex)
    {
        rowIndex = -1;
        if (_s.TryGetPrimaryKeyRowIndexFromInt32(logicalTypeName, primaryKey, out var directRowIndex)
            && _s.TryGetVersionedRowIfAddressable(directRowIndex, out var directRow)
            && LorrovexLiveEngineState.IsVisibleAtSnapshot(directRow, snap))
        {
            rowIndex = directRowIndex;
            return true;
        }

        if (buffer.Inserts.Count == 0)
        {
            return false;
        }

        Span<byte> pkBuf = stackalloc byte[4];
        LorrovexInt32PrimaryKeyBytes.Write(primaryKey, pkBuf);
        return TryResolveVisibleUpdateTarget(logicalTypeName, pkBuf, snap, buffer, type, out rowIndex);
    }

    /// <summary>
    /// Keeps one entry per type and key. A repeat overwrites the entry at the first entry's
    /// position, so the commit order follows first staging while the last values win. The lookup is
    /// created on first use.
    /// </summary>
    private static void UpsertPendingUpdate(LorrovexLivePendingTxnBuffer buffer, PendingUpdateEntry entry)
    {
        buffer.UpdateIndexByPrimaryKey ??= new Dictionary<string, Dictionary<byte[], int>>(StringComparer.Ordinal);
        if (!buffer.UpdateIndexByPrimaryKey.TryGetValue(entry.LogicalTypeName, out var pkMap))
        {
            pkMap = new Dictionary<byte[], int>(TalreVio.Internal.LorrovexByteArraySequenceComparer.Instance);
            buffer.UpdateIndexByPrimaryKey[entry.LogicalTypeName] = pkMap;
        }

        if (pkMap.TryGetValue(entry.PrimaryKeyBytes, out var existingIndex))
        {
            buffer.Updates[existingIndex] = entry;
            return;
        }

        pkMap[entry.PrimaryKeyBytes] = buffer.Updates.Count;
        buffer.Updates.Add(entry);
    }

    /// <summary>
    /// Drops the staged updates of a key whose delete is being staged, so that the commit, which
    /// skips the delete of a key that still has a staged update, skips it only when the update
    /// came after the delete.
    /// </summary>
    internal static void DropPendingUpdatesOfDeletedKey(LorrovexLivePendingTxnBuffer buffer, string logicalTypeName, byte[] primaryKeyBytes)
    {
        // Live updates are all in the key lookup, so a key it lacks has none to drop and the
        // scan is skipped; replayed updates have no lookup and are scanned.
        if (buffer.UpdateIndexByPrimaryKey is { } index
            && !(index.TryGetValue(logicalTypeName, out var pkMap) && pkMap.ContainsKey(primaryKeyBytes)))
        {
            return;
        }

        // Replayed updates are matched by type and key bytes.
        DropPendingUpdates(buffer, u => u.LogicalTypeName == logicalTypeName && u.PrimaryKeyBytes.AsSpan().SequenceEqual(primaryKeyBytes));
    }

    /// <summary>
    /// Drops the staged updates of the rows a Val batch staged after them sets whole: the batch
    /// commits before the keyed updates, which would otherwise overwrite it.
    /// </summary>
    private static void DropPendingUpdatesOfValBatchRows(LorrovexLivePendingTxnBuffer buffer, string logicalTypeName, int rowCount) =>
        DropPendingUpdates(buffer, u => u.LogicalTypeName == logicalTypeName
            && (uint)(u.NewInt32Dense is { } dense ? dense[0] : u.NewCells[0].GetInt32()) < (uint)rowCount);

    /// <summary>
    /// Nothing more is needed when no entry matched, or when there is no key lookup to keep in step
    /// with the list.
    /// </summary>
    private static void DropPendingUpdates(LorrovexLivePendingTxnBuffer buffer, Predicate<PendingUpdateEntry> match)
    {
        if (buffer.Updates.Count == 0
            || buffer.Updates.RemoveAll(match) == 0
            || buffer.UpdateIndexByPrimaryKey is null)
        {
            return;
        }

        // The entries after a dropped one have moved down, so the key lookup is built again.
        var kept = buffer.Updates.ToArray();
        buffer.Updates.Clear();
        buffer.UpdateIndexByPrimaryKey = null;
        // Re-upserting the kept entries in order restores each key's position in the new lookup.
        foreach (var update in kept)
        {
            UpsertPendingUpdate(buffer, update);
        }
    }

    /// <summary>
    /// Appends the base rows, then rebuilds the per-type index lists once from the store instead of
    /// registering each row.
    /// </summary>
    internal void LoadBaseRows(IEnumerable<LorrovexVersionedRow> baseRows)
    {
        foreach (var row in baseRows)
        {
            _s.LiveMutationStore.Add(row);
        }

        _s.RebuildLogicalTypeRowIndices();
    }

    /// <summary>
    /// A base row enters as a version with Xmin 0 and Xmax 0 and is registered in its type's index
    /// list.
    /// </summary>
    internal void AppendBaseRow(LorrovexRowRecord row)
    {
        var versioned = new LorrovexVersionedRow(row.LogicalTypeName, row.Cells, 0, 0);
        var index = _s.NextGlobalRowIndex();
        _s.LiveMutationStore.Add(versioned);
        _s.RegisterCommittedRowIndex(row.LogicalTypeName, index, row.Cells);
    }

    /// <summary>
    /// Takes a pooled buffer when one exists and resets it. An existing buffer for the same txn id
    /// is replaced in the dictionary without being pooled.
    /// </summary>
    internal void BeginWriteTxn(ulong txn)
    {
        var buffer = _s._pendingTxnBufferPool.Count > 0
            ? _s._pendingTxnBufferPool.Pop()
            : new LorrovexLivePendingTxnBuffer();
        buffer.ResetForReuse();
        _s._pending[txn] = buffer;
    }

    /// <summary>
    /// The buffer is reset before pooling; when 32 buffers are already pooled, it is dropped.
    /// </summary>
    internal void ReturnPendingTxnBuffer(LorrovexLivePendingTxnBuffer buffer)
    {
        buffer.ResetForReuse();
        if (_s._pendingTxnBufferPool.Count < 32)
        {
            _s._pendingTxnBufferPool.Push(buffer);
        }
    }

    /// <summary>
    /// The txn must already have a buffer from BeginWriteTxn; these staging helpers do not check.
    /// </summary>
    internal void StageInsert(ulong txn, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
    {
        _s._pending[txn].Inserts.Add(new PendingInsertCells(logicalTypeName, cells));
    }

    internal void StageInsertRowBatch(
        ulong txn,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows)
    {
        _s._pending[txn].Inserts.Add(new PendingInsertCellsBatch(logicalTypeName, rows));
    }

    /// <summary>
    /// The arrays are kept as given; keys are written into cell 0 at commit and during enumeration.
    /// </summary>
    internal void StageInsertRowBatchFromPkTemplates(
        ulong txn,
        string logicalTypeName,
        LorrovexCellValue[][] cellRows,
        int firstReplacementPk,
        int rowCount)
    {
        _s._pending[txn].Inserts.Add(new PendingInsertRowBatchFromPkTemplates(
            logicalTypeName,
            cellRows,
            firstReplacementPk,
            rowCount));
    }

    /// <summary>
    /// The flat array is staged as given and may later be changed in place by TryStageUpdateForTxn.
    /// </summary>
    internal void StageInt32DenseInsert(
        ulong txn,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount)
    {
        _s._pending[txn].Inserts.Add(new PendingInsertInt32Dense(logicalTypeName, flat, colCount, rowCount));
    }

    /// <summary>
    /// Pre-sizes the pending insert list for a batch insert (1 resize instead of N geometric doublings).
    /// </summary>
    internal void EnsurePendingInsertCapacity(ulong txn, int additionalRows)
    {
        // The list holds entries, and a batch of many rows is a single entry.
        if (additionalRows <= 0 || !_s._pending.TryGetValue(txn, out var buffer))
        {
            return;
        }

        buffer.Inserts.EnsureCapacity(buffer.Inserts.Count + additionalRows);
    }

    /// <summary>
    /// Decides how a delete of one key is staged. A key found in a staged cell, cell-batch or dense
    /// insert is removed from that insert, with AppendWalFrame false. Otherwise a version visible
    /// at the last committed transaction must exist, and AppendWalFrame is true. A blank type name
    /// throws.
    /// </summary>
    internal Robotico.Result.Result<LorrovexDeletePrepareOutcome> TryPrepareDeleteForTxn(
        ulong txn,
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error<LorrovexDeletePrepareOutcome>(new Robotico.Result.Errors.SimpleError(
                "Unknown transaction.",
                "MDB_TXN"));
        }

        var type = _s.FindType(logicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error<LorrovexDeletePrepareOutcome>(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        for (var i = buffer.Inserts.Count - 1; i >= 0; i--)
        {
            switch (buffer.Inserts[i])
            {
                // In-transaction inserts are not committed; a following delete removes the
                // staged insert instead of appending a second DeleteRowByPrimaryKey (phantom
                // "rows affected").
                case PendingInsertCells(var lt, var cells):
                {
                    if (lt != logicalTypeName)
                    {
                        break;
                    }

                    var enc = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells);
                    if (enc.IsSuccess(out var pk, out _) && primaryKeyBytes.SequenceEqual(pk))
                    {
                        buffer.Inserts.RemoveAt(i);
                        return Robotico.Result.Result.Success(new LorrovexDeletePrepareOutcome(AppendWalFrame: false));
                    }

                    break;
                }

                case PendingInsertCellsBatch(var lt, var rows):
                {
                    if (lt != logicalTypeName)
                    {
                        break;
                    }

                    for (var rowOffset = rows.Length - 1; rowOffset >= 0; rowOffset--)
                    {
                        var enc = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, rows[rowOffset]);
                        if (enc.IsSuccess(out var pk, out _) && primaryKeyBytes.SequenceEqual(pk))
                        {
                            // The batch is split around the deleted row.
                            ReplaceCellsBatchInsertWithSplit(buffer, i, lt, rows, rowOffset);
                            return Robotico.Result.Result.Success(new LorrovexDeletePrepareOutcome(AppendWalFrame: false));
                        }
                    }

                    break;
                }

                case PendingInsertInt32Dense(var lt, var flat, var colCount, var rowCount) when lt == logicalTypeName:
                {
                    for (var rowOffset = rowCount - 1; rowOffset >= 0; rowOffset--)
                    {
                        var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(flat.AsSpan(rowOffset * colCount, colCount));
                        var enc = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells);
                        if (enc.IsSuccess(out var pk, out _) && primaryKeyBytes.SequenceEqual(pk))
                        {
                            ReplaceDenseInsertWithSplit(buffer, i, lt, flat, colCount, rowCount, rowOffset);
                            return Robotico.Result.Result.Success(new LorrovexDeletePrepareOutcome(AppendWalFrame: false));
                        }
                    }

                    break;
                }
            }
        }

        // Committed rows are searched through this class's TryFindVisibleRowIndex, which also
        // caches a key that it finds by scanning.
        if (!TryFindVisibleRowIndex(
                logicalTypeName,
                primaryKeyBytes,
                _s._lastCommittedTxnId,
                out _))
        {
            return Robotico.Result.Result.Error<LorrovexDeletePrepareOutcome>(new Robotico.Result.Errors.SimpleError(
                "No visible row matches delete key.",
                "MDB_DELETE_NOT_FOUND"));
        }

        return Robotico.Result.Result.Success(new LorrovexDeletePrepareOutcome(AppendWalFrame: true));
    }

    /// <summary>
    /// Replaces the batch at index with up to two batches: the rows before the removed one and the
    /// rows after it. Rows 0..4 with row 2 removed give [0, 1] and [3, 4]; removing the only row
    /// leaves no entry.
    /// </summary>
    internal static void ReplaceCellsBatchInsertWithSplit(
        LorrovexLivePendingTxnBuffer buffer,
        int index,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows,
        int removeRowIndex)
    {
        buffer.Inserts.RemoveAt(index);
        var segments = new List<PendingInsertEntry>(2);
        if (removeRowIndex > 0)
        {
            var leftRows = ImmutableArray.CreateBuilder<ImmutableArray<LorrovexCellValue>>(removeRowIndex);
            for (var i = 0; i < removeRowIndex; i++)
            {
                leftRows.Add(rows[i]);
            }

            segments.Add(new PendingInsertCellsBatch(logicalTypeName, leftRows.ToImmutable()));
        }

        if (removeRowIndex + 1 < rows.Length)
        {
            var rightRows = ImmutableArray.CreateBuilder<ImmutableArray<LorrovexCellValue>>(rows.Length - removeRowIndex - 1);
            for (var i = removeRowIndex + 1; i < rows.Length; i++)
            {
                rightRows.Add(rows[i]);
            }

            segments.Add(new PendingInsertCellsBatch(logicalTypeName, rightRows.ToImmutable()));
        }

        if (segments.Count > 0)
        {
            buffer.Inserts.InsertRange(index, segments);
        }
    }

    /// <summary>
    /// The same split for a dense batch, copying each part into a new array. With colCount 2,
    /// rowCount 4 and row 1 removed, the left part is values 0 and 1 (one row), and the right part
    /// starts at value 4 and holds four values (two rows).
    /// </summary>
    internal static void ReplaceDenseInsertWithSplit(
        LorrovexLivePendingTxnBuffer buffer,
        int index,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount,
        int removeRowIndex)
    {
        buffer.Inserts.RemoveAt(index);
        var segments = new List<PendingInsertEntry>(2);
        var leftRows = removeRowIndex;
        if (leftRows > 0)
        {
            var leftCount = leftRows * colCount;
            var left = new int[leftCount];
            flat.AsSpan(0, leftCount).CopyTo(left);
            segments.Add(new PendingInsertInt32Dense(logicalTypeName, left, colCount, leftRows));
        }

        var rightRows = rowCount - removeRowIndex - 1;
        if (rightRows > 0)
        {
            var rightStart = (removeRowIndex + 1) * colCount;
            var rightCount = rightRows * colCount;
            var right = new int[rightCount];
            flat.AsSpan(rightStart, rightCount).CopyTo(right);
            segments.Add(new PendingInsertInt32Dense(logicalTypeName, right, colCount, rightRows));
        }

        if (segments.Count > 0)
        {
            buffer.Inserts.InsertRange(index, segments);
        }
    }

    /// <summary>
    /// Finds the slot range, in the ordered index whose first field is fieldOrdinal, of the rows
    /// equal to firstKey. It succeeds only if the matching posting bucket is non-empty and reports
    /// a contiguous range of at least one slot.
    /// </summary>
    internal bool TryGetContiguousIndexFirstKeyPostingRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort fieldOrdinal,
        LorrovexCellValue firstKey,
        out int rangeStart,
        out int rangeCount)
    {
        rangeStart = 0;
        rangeCount = 0;
        // A one-field equality seek with no row limit selects the matching ordered descriptor.
        var seek = new LorrovexIndexSeekSpec(
            ImmutableCollectionsMarshal.AsImmutableArray([new LorrovexIndexEqualityBinding(fieldOrdinal, firstKey)]), MaxRows: null);
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var lookups)
            || lookups.IsDefaultOrEmpty
            || !LorrovexLiveEngineState.TryResolveMatchingOrderedDescriptor(table, seek, lookups, out var matched))
        {
            return false;
        }

        if (!_s.TryResolveOrderedPostingBucket(logicalTypeName, matched.IndexSignature, firstKey, out var bucket)
            || bucket.Count == 0
            || !bucket.TryGetContiguousRange(out rangeStart, out rangeCount)
            || rangeCount <= 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stages a rewrite of the Payload column (the fourth field) for rows rangeStart ..
    /// rangeStart+N-1. It is refused if another batch, a bulk purge or an insert is already staged.
    /// </summary>
    internal Robotico.Result.Result<int> TryStageTelemetryPayloadBatchForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int rangeStart,
        string[] payloads)
    {
        // No other Int32 batch, purge or insert may be staged, and the table must have four fields
        // with a Utf8String fourth field.
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Unknown transaction.",
                "MDB_TXN"));
        }

        if (payloads.Length == 0)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Telemetry payload batch requires at least one row.",
                "MDB_ARG"));
        }

        if (buffer.BulkIndexPrefixPurge is not null
            || buffer.TelemetryPayloadBatch is not null
            || buffer.Int32UpdateBatch is not null
            || buffer.Int32ValColumnBatch is not null
            || buffer.Int32ValColumnDelta is not null
            || buffer.Inserts.Count > 0)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Telemetry payload batch conflicts with other staged mutations.",
                "MDB_BATCH_UPDATE"));
        }

        if (table.Fields.Length != 4 || table.Fields[3].WireType != ValmeDorType.Utf8String)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Telemetry payload batch requires Payload Utf8String column.",
                "MDB_ROW_SHAPE"));
        }

        var committedSnap = _s._lastCommittedTxnId;
        // The count of visible rows in the range must equal the payload count.
        if (!_s.TryCountVisibleRowsInContiguousPostingRange(
                rangeStart,
                payloads.Length,
                committedSnap,
                payloads.Length,
                out var visibleCount)
            || visibleCount != payloads.Length)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Telemetry payload batch range is not fully visible.",
                "MDB_UPDATE_NOT_FOUND"));
        }

        buffer.TelemetryPayloadBatch = new PendingTelemetryPayloadBatch(
            logicalTypeName,
            rangeStart,
            payloads);
        return Robotico.Result.Result.Success(payloads.Length);
    }

    /// <summary>
    /// Reports whether the index on field ordinal 1 has a contiguous bucket for targetSessionId of
    /// exactly rowsPerSession slots whose first row's key is firstReplacementId. The bucket start
    /// is returned in rangeStart.
    /// </summary>
    internal bool TryMatchTelemetrySessionInPlacePrimaryKeys(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        out int rangeStart)
    {
        rangeStart = 0;
        if (!TryGetContiguousIndexFirstKeyPostingRange(
                logicalTypeName,
                table,
                fieldOrdinal: 1,
                firstKey: LorrovexCellValue.Int32(targetSessionId),
                out rangeStart,
                out var visibleCount)
            || visibleCount != rowsPerSession)
        {
            return false;
        }

        if (!_s.TryGetVersionedRowIfAddressable(rangeStart, out _))
        {
            return false;
        }

        var firstPkCell = _s.GetRowCells(rangeStart);
        // A null or non-Int32 first cell fails the match.
        return firstPkCell[0].WireType == ValmeDorType.Int32
               && !firstPkCell[0].IsNull
               && firstPkCell[0].GetInt32() == firstReplacementId;
    }

    /// <summary>
    /// Writes payload k into cell 3 of slot rangeStart + k. Closed or unaddressable slots, and rows
    /// of three or fewer cells, are skipped. The row's other cells are copied from its current
    /// image.
    /// </summary>
    private void ApplyPendingTelemetryPayloadBatchInPlace(
        ulong txn,
        PendingTelemetryPayloadBatch batch)
    {
        var payloadCount = batch.Payloads.Length;
        for (var rowOffset = 0; rowOffset < payloadCount; rowOffset++)
        {
            var rowIndex = batch.RangeStart + rowOffset;
            if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var existingVersioned) || existingVersioned.Xmax != 0)
            {
                continue;
            }

            var oldCells = _s.GetRowCells(rowIndex);
            if (oldCells.Length <= 3)
            {
                continue;
            }

            var newPayloadCell = LorrovexCellValue.Utf8String(batch.Payloads[rowOffset]);
            ImmutableArray<LorrovexCellValue> newCells;
            // An unchanged payload keeps the existing array, so no copy is made while Xmin still
            // moves.
            if (LorrovexCellValueStructuralComparer.Instance.Equals(oldCells[3], newPayloadCell))
            {
                newCells = oldCells;
            }
            else if (oldCells.Length == 4)
            {
                // Four-cell rows are rebuilt directly; wider rows go through PatchSingleCell.
                newCells = ImmutableCollectionsMarshal.AsImmutableArray([
                    oldCells[0],
                    oldCells[1],
                    oldCells[2],
                    newPayloadCell,
                ]);
            }
            else
            {
                newCells = PatchSingleCell(oldCells, 3, newPayloadCell);
            }

            // An older reader snapshot still needs the current image, so the row is closed and its
            // new image is appended as a new version, as the per-row update path does.
            if (_s._commitMinActiveSnapshot.HasValue)
            {
                _s.SetVersionedRow(rowIndex, existingVersioned with { Xmax = txn });
                _s.Indexes.RecordIndexPostingWalRemovesForSupersededRow(rowIndex, oldCells);
                var newIx = _s.NextGlobalRowIndex();
                _s.LiveMutationStore.Add(LorrovexCommittedInsertRow.FromCells(batch.LogicalTypeName, txn, newCells));
                _s.RegisterCommittedRowIndex(batch.LogicalTypeName, newIx, newCells);
                _s.Indexes.RecordIndexPostingWalAddForRow(newIx);
                continue;
            }

            // Without readers, the slot is rewritten under Xmin txn and Xmax 0, keeping
            // DeferredSlab; no posting records are written on this path.
            _s.SetVersionedRow(rowIndex, new LorrovexVersionedRow(
                batch.LogicalTypeName,
                newCells,
                txn,
                0,
                existingVersioned.DeferredSlab));
        }
    }

    /// <summary>
    /// Copies oldCells into a new array with the cell at cellIndex replaced.
    /// </summary>
    private static ImmutableArray<LorrovexCellValue> PatchSingleCell(
        ImmutableArray<LorrovexCellValue> oldCells,
        int cellIndex,
        LorrovexCellValue newValue)
    {
        var scratch = new LorrovexCellValue[oldCells.Length];
        for (var i = 0; i < oldCells.Length; i++)
        {
            scratch[i] = i == cellIndex ? newValue : oldCells[i];
        }

        return ImmutableArray.Create(scratch);
    }

    /// <summary>Removes non-visible version rows whose Xmax is older than the oldest reader snapshot (simplified slot reuse / compaction).</summary>
    internal int TryVacuumRows(ulong? minimumActiveSnapshot, int maxRowsToRemove)
    {
        // A null horizon means no reader, so every closed version qualifies. A version qualifies
        // when its Xmax is set and is not above the horizon: with horizon 20, Xmax 15 qualifies
        // and Xmax 25 does not.
        var horizon = minimumActiveSnapshot ?? ulong.MaxValue;
        var removed = 0;
        var deletedByType = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var deletedShells = new List<(string LogicalTypeName, int Index, ImmutableArray<LorrovexCellValue> Cells)>();
        // Virtual deferred rows are vacuumed by marking them, within the row budget. Their
        // index-list, key-map and secondary entries are then removed in batches.
        if (_s._virtualDeferredRowsActive)
        {
            for (var i = 0; i < _s._virtualDeferredRowCount && removed < maxRowsToRemove; i++)
            {
                if (_s.IsVacuumedVirtualRow(i) || !_s.TryGetVersionedRowIfAddressable(i, out var version) || version.Xmax <= 0 || horizon < version.Xmax)
                {
                    continue;
                }

                // The cells are read before marking, since the secondary index removal needs the
                // keys the row held.
                var cells = _s.GetRowCells(i);
                if (!_s.TryMarkVirtualRowVacuumed(i))
                {
                    continue;
                }

                if (!deletedByType.TryGetValue(version.LogicalTypeName, out var list))
                {
                    list = [];
                    deletedByType[version.LogicalTypeName] = list;
                }

                list.Add(i);
                deletedShells.Add((version.LogicalTypeName, i, cells));
                removed++;
            }

            foreach (var (logicalTypeName, indices) in deletedByType)
            {
                _s.RemoveCommittedRowIndicesBatch(logicalTypeName, indices);
                _s.RemovePrimaryKeyRowIndicesBatch(logicalTypeName, indices);
            }

            foreach (var (logicalTypeName, i, cells) in deletedShells)
            {
                if (_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var lookups))
                {
                    _s.RemoveSecondaryOrderedRowIndexFromBuckets(logicalTypeName, i, cells, lookups);
                }
            }
        }

        // The row store is compacted next with the remaining budget, then the dirty tail if any
        // budget is left.
        var compacted = _s._rows.CompactInvisibleThrough(horizon, maxRowsToRemove - removed);
        if (removed + compacted < maxRowsToRemove)
        {
            compacted += _s._dirtyTail.CompactInvisibleThrough(horizon, maxRowsToRemove - removed - compacted);
        }

        removed += compacted;
        if (removed > 0)
        {
            if (compacted > 0)
            {
                // After compaction the per-type index lists are rebuilt from the store; marking
                // virtual rows alone does not trigger the rebuild.
                _s.RebuildLogicalTypeRowIndices();
            }

            _s.NotePrimaryMutation();
            _s.MarkAllLogicalTypesDirty();
        }

        // The returned count includes both the marked and the compacted versions.
        return removed;
    }

    /// <summary>
    /// Reads the version of a key that is visible at snapshotTxnId. A single-field table with a
    /// leading Int32 key is answered from the key bytes without reading the row. Only the fallback
    /// search counts a decoded row body.
    /// </summary>
    internal Robotico.Result.Result<LorrovexRowRecord> TryReadVisibleRowByPrimaryKey(
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        ulong snapshotTxnId)
    {
        var typeDescriptor = _s.FindType(logicalTypeName);
        if (typeDescriptor is not null
            && LorrovexTypeDescriptorExtensions.IsLeadingNonNullableInt32PrimaryKey(typeDescriptor)
            && primaryKeyBytes.Length == 4
            && _s.TryGetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, out var directInt32Row)
            && LorrovexLiveEngineState.IsVisibleAtSnapshot(_s.GetVersionedRow(directInt32Row), snapshotTxnId))
        {
            // The only field is the key, so the row image is rebuilt from the four key bytes.
            if (typeDescriptor.Fields.Length == 1)
            {
                var primaryKey = LorrovexInt32PrimaryKeyBytes.Read(primaryKeyBytes);
                var cells = ImmutableCollectionsMarshal.AsImmutableArray<LorrovexCellValue>([LorrovexCellValue.Int32(primaryKey)]);
                return Robotico.Result.Result.Success(new LorrovexRowRecord(logicalTypeName, cells));
            }

            return Robotico.Result.Result.Success(new LorrovexRowRecord(logicalTypeName, _s.GetRowCells(directInt32Row)));
        }

        if (!_s.TryFindVisibleRowIndex(logicalTypeName, primaryKeyBytes, snapshotTxnId, out var index))
        {
            return Robotico.Result.Result.Error<LorrovexRowRecord>(new Robotico.Result.Errors.SimpleError(
                "No visible row matches primary key.",
                "MDB_ROW_NOT_FOUND"));
        }

        LorrovexEngineTraceCounters.RecordRowBodyDecoded();
        return Robotico.Result.Result.Success(new LorrovexRowRecord(logicalTypeName, _s.GetRowCells(index)));
    }

    /// <summary>
    /// The same lookup as the read, but the cells are handed to visit without building a row
    /// record.
    /// </summary>
    internal Robotico.Result.Result TryVisitVisibleRowByPrimaryKey(
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
    {
        ArgumentNullException.ThrowIfNull(visit);
        var type = _s.FindType(logicalTypeName);

        if (type is not null
            && LorrovexTypeDescriptorExtensions.IsLeadingNonNullableInt32PrimaryKey(type)
            && primaryKeyBytes.Length == 4
            && _s.TryGetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, out var direct32Idx)
            && LorrovexLiveEngineState.IsVisibleAtSnapshot(_s.GetVersionedRow(direct32Idx), snapshotTxnId))
        {
            VisitVisibleRowCells(type, primaryKeyBytes, direct32Idx, _s.GetVersionedRow(direct32Idx), visit);
            return Robotico.Result.Result.Success();
        }

        if (!_s.TryFindVisibleRowIndex(logicalTypeName, primaryKeyBytes, snapshotTxnId, out var index))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "No visible row matches primary key.",
                "MDB_ROW_NOT_FOUND"));
        }

        VisitVisibleRowCells(type, primaryKeyBytes, index, _s.GetVersionedRow(index), visit);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Resolves the key only through the Int32 map, with no scan fallback, so a key without a
    /// mapping is not found.
    /// </summary>
    internal Robotico.Result.Result TryVisitVisibleRowByInt32PrimaryKey(
        string logicalTypeName,
        int primaryKey,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
    {
        ArgumentNullException.ThrowIfNull(visit);
        if (!_s.TryGetPrimaryKeyRowIndexFromInt32(logicalTypeName, primaryKey, out var index))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "No visible row matches primary key.",
                "MDB_ROW_NOT_FOUND"));
        }

        var versioned = _s.GetVersionedRow(index);
        if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(versioned, snapshotTxnId))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "No visible row matches primary key.",
                "MDB_ROW_NOT_FOUND"));
        }

        VisitVisibleRowCells(_s.FindType(logicalTypeName), default, index, versioned, visit);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Hands visit the cheapest image available: the dense buffer when present, a one-cell image
    /// built from a four-byte key for single-field tables, otherwise the row's cells.
    /// </summary>
    private void VisitVisibleRowCells(
        LorrovexTypeDescriptor? type,
        ReadOnlySpan<byte> primaryKeyBytes,
        int rowIndex,
        LorrovexVersionedRow row,
        LorrovexVisibleRowCellsVisitor visit)
    {
        if (row.HasInt32DenseCells && row.Int32DenseCells is { } denseCells)
        {
            visit(new LorrovexVisibleRowCells(denseCells, default));
            return;
        }

        if (type is not null
            && type.Fields.Length == 1
            && primaryKeyBytes.Length == 4)
        {
            var pk = LorrovexInt32PrimaryKeyBytes.Read(primaryKeyBytes);
            visit(new LorrovexVisibleRowCells(
                null,
                ImmutableCollectionsMarshal.AsImmutableArray([LorrovexCellValue.Int32(pk)])));
            return;
        }

        visit(new LorrovexVisibleRowCells(null, _s.GetRowCells(rowIndex)));
    }

    /// <summary>
    /// True when some declared index starts with the seek's equality fields in order. An index on
    /// ordinals (2, 5, 7) serves a prefix (2, 5), but not (5) or (2, 7).
    /// </summary>
    internal bool TryResolveDeclaredIndexForSeek(LorrovexTypeDescriptor table, LorrovexIndexSeekSpec seek)
    {
        if (seek.EqualityPrefix.IsDefaultOrEmpty || table.Indexes.IsDefaultOrEmpty)
        {
            return false;
        }

        var eq = seek.EqualityPrefix.Length;
        foreach (var idxDesc in table.Indexes)
        {
            if (idxDesc.Fields.IsDefaultOrEmpty || idxDesc.Fields.Length < eq)
            {
                continue;
            }

            var match = true;
            for (var eqIndex = 0; eqIndex < eq; eqIndex++)
            {
                if (idxDesc.Fields[eqIndex].FieldOrdinal != seek.EqualityPrefix[eqIndex].FieldOrdinal)
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The replay depth counter rises for the frame's duration, including skipped frames and
    /// exceptions. Frames of transactions at or below the skip-through id are only recorded as
    /// seen; a skip id of zero disables skipping.
    /// </summary>
    internal Robotico.Result.Result ApplyWalFrame(TalreVio.Wal.LorrovexWalDecodedFrame frame)
    {
        _s._walReplayDepth++;
        try
        {
            if (_s._walReplaySkipThroughTxnId > 0
                && LorrovexWalFrameTxn.TryReadTxnId(frame, out var skipTxnId)
                && skipTxnId <= _s._walReplaySkipThroughTxnId)
            {
                _s.TrackTxnIdSeen(skipTxnId);
                return Robotico.Result.Result.Success();
            }

            return ApplyWalFrameCore(frame);
        }
        finally
        {
            _s._walReplayDepth--;
        }
    }

    internal Robotico.Result.Result ApplyWalFrameCore(TalreVio.Wal.LorrovexWalDecodedFrame frame)
    {
        // Each frame kind goes to a staging replay here or to the state. None and unknown kinds
        // succeed without any effect.
        var p = frame.Payload.Span;
        return frame.Kind switch
        {
            TalreVio.Wal.LorrovexWalPayloadKind.None => Robotico.Result.Result.Success(),
            TalreVio.Wal.LorrovexWalPayloadKind.BeginTxn => ApplyWalBeginTxn(p),
            TalreVio.Wal.LorrovexWalPayloadKind.InsertInt32Row => ApplyWalInsertInt32Row(p),
            TalreVio.Wal.LorrovexWalPayloadKind.InsertRow => ApplyWalInsertRowBody(p),
            TalreVio.Wal.LorrovexWalPayloadKind.InsertRowBatch => ApplyWalInsertRowBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.InsertInt32RowBatch => ApplyWalInsertInt32RowBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.DeleteInt32RowByFirstCell => ApplyWalDeleteInt32RowByFirstCell(p),
            TalreVio.Wal.LorrovexWalPayloadKind.DeleteRowByPrimaryKey => ApplyWalDeleteRowByPrimaryKey(p),
            TalreVio.Wal.LorrovexWalPayloadKind.DeleteRowByPrimaryKeyBatch => ApplyWalDeleteRowByPrimaryKeyBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.CommitTxn => ApplyWalCommitTxn(p),
            TalreVio.Wal.LorrovexWalPayloadKind.AbortTxn => ApplyWalAbortTxn(p),
            TalreVio.Wal.LorrovexWalPayloadKind.IndexPostingDeltaBatch => _s.ApplyWalIndexPostingDeltaBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.TypeCardinalityDeltaBatch => _s.ApplyWalTypeCardinalityDeltaBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.BulkDeleteByIndexPrefix => _s.ApplyWalBulkDeleteByIndexPrefix(p),
            TalreVio.Wal.LorrovexWalPayloadKind.UpdateInt32RowInPlace => _s.ApplyWalUpdateInt32RowInPlace(p),
            TalreVio.Wal.LorrovexWalPayloadKind.UpdateInt32RowBatch => _s.ApplyWalUpdateInt32RowBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.DeleteInt32RowBatch => _s.ApplyWalDeleteInt32RowBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.UpdateRowInPlace => _s.ApplyWalUpdateRowInPlace(p),
            TalreVio.Wal.LorrovexWalPayloadKind.UpdateInt32ValColumnBatch => _s.ApplyWalUpdateInt32ValColumnBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.AddInt32ValColumnDelta => _s.ApplyWalAddInt32ValColumnDelta(p),
            TalreVio.Wal.LorrovexWalPayloadKind.UpdateTelemetryPayloadBatch => _s.ApplyWalUpdateTelemetryPayloadBatch(p),
            TalreVio.Wal.LorrovexWalPayloadKind.DeleteInt32PrimaryKeyHalfOpenRange => _s.ApplyWalDeleteInt32PrimaryKeyHalfOpenRange(p),
            _ => Robotico.Result.Result.Success(),
        };
    }

    /// <summary>
    /// A payload shorter than eight bytes fails; the first eight bytes are the little-endian txn
    /// id. A fresh buffer replaces any existing one for that id.
    /// </summary>
    internal Robotico.Result.Result ApplyWalBeginTxn(ReadOnlySpan<byte> p)
    {
        if (p.Length < 8)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "BeginTxn payload too small.",
                "MDB_WAL_PAYLOAD"));
        }

        var txn = BinaryPrimitives.ReadUInt64LittleEndian(p);
        _s.TrackTxnIdSeen(txn);
        _s._pending[txn] = new LorrovexLivePendingTxnBuffer();
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays an Int32 row insert as a cell insert. Every insert frame needs an earlier BeginTxn
    /// for its txn.
    /// </summary>
    internal Robotico.Result.Result ApplyWalInsertInt32Row(ReadOnlySpan<byte> p)
    {
        var parsed = TalreVio.Wal.LorrovexWalInsertPayloadParser.TryParse(p);
        if (!parsed.IsSuccess(out var model, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(model.TxnId);
        if (!_s._pending.TryGetValue(model.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Insert for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(model.Int32Cells.AsSpan());
        buffer.Inserts.Add(new PendingInsertCells(model.LogicalTypeName, cells));
        return Robotico.Result.Result.Success();
    }

    internal Robotico.Result.Result ApplyWalInsertRowBody(ReadOnlySpan<byte> p)
    {
        var parsed = TalreVio.Wal.LorrovexWalInsertBodyPayloadParser.TryParse(p);
        if (!parsed.IsSuccess(out var model, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(model.TxnId);
        if (!_s._pending.TryGetValue(model.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Insert for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var type = _s.FindType(model.LogicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type in WAL insert.",
                "MDB_WAL_PAYLOAD"));
        }

        // Row bodies are decoded against the current type through the state's shared cells
        // builder.
        var decodedCells = LorrovexSlabV2Codec.TryDecodeRowBody(type, model.RowBody.AsSpan(), _s._walRowBodyDecodeCellsBuilder);
        if (!decodedCells.IsSuccess(out var cells, out var cellsErr))
        {
            return Robotico.Result.Result.Error(cellsErr!);
        }

        buffer.Inserts.Add(new PendingInsertCells(model.LogicalTypeName, cells));
        return Robotico.Result.Result.Success();
    }

    internal Robotico.Result.Result ApplyWalInsertRowBatch(ReadOnlySpan<byte> p)
    {
        var parsed = TalreVio.Wal.LorrovexWalInsertRowBatchPayloadParser.TryParse(p);
        if (!parsed.IsSuccess(out var model, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(model.TxnId);
        if (!_s._pending.TryGetValue(model.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Insert for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var type = _s.FindType(model.LogicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type in WAL insert batch.",
                "MDB_WAL_PAYLOAD"));
        }

        // One entry per row body. A body that fails to decode ends the replay, with the frame's
        // earlier rows already staged.
        buffer.Inserts.EnsureCapacity(buffer.Inserts.Count + model.RowBodies.Length);
        foreach (var body in model.RowBodies)
        {
            var decodedBatch = LorrovexSlabV2Codec.TryDecodeRowBody(type, body.AsSpan(), _s._walRowBodyDecodeCellsBuilder);
            if (!decodedBatch.IsSuccess(out var cells, out var cellsErr))
            {
                return Robotico.Result.Result.Error(cellsErr!);
            }

            buffer.Inserts.Add(new PendingInsertCells(model.LogicalTypeName, cells));
        }

        return Robotico.Result.Result.Success();
    }

    internal Robotico.Result.Result ApplyWalInsertInt32RowBatch(ReadOnlySpan<byte> p)
    {
        var parsed = TalreVio.Wal.LorrovexWalInsertInt32RowBatchPayloadParser.TryParse(p);
        if (!parsed.IsSuccess(out var model, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(model.TxnId);
        if (!_s._pending.TryGetValue(model.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Insert for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var type = _s.FindType(model.LogicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type in WAL insert batch.",
                "MDB_WAL_PAYLOAD"));
        }

        // The column count must equal the type's field count, and all columns must be Int32, as in
        // live dense staging.
        if (type.Fields.Length != model.ColumnCount)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "InsertInt32RowBatch column count mismatch.",
                "MDB_WAL_PAYLOAD"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "InsertInt32RowBatch requires Int32 columns only.",
                "MDB_WAL_PAYLOAD"));
        }

        buffer.Inserts.EnsureCapacity(buffer.Inserts.Count + 1);
        buffer.Inserts.Add(new PendingInsertInt32Dense(
            model.LogicalTypeName,
            model.FlatCells,
            model.ColumnCount,
            model.RowCount));
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays a delete keyed by its first Int32 value, encoding that value as the type's key.
    /// </summary>
    internal Robotico.Result.Result ApplyWalDeleteInt32RowByFirstCell(ReadOnlySpan<byte> p)
    {
        var parsed = TalreVio.Wal.LorrovexWalDeleteByFirstCellRowPayloadParser.TryParse(p);
        if (!parsed.IsSuccess(out var model, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(model.TxnId);
        if (!_s._pending.TryGetValue(model.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Delete for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var type = _s.FindType(model.LogicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type in WAL delete.",
                "MDB_WAL_PAYLOAD"));
        }

        var encoded = LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(type, LorrovexCellValue.Int32(model.KeyFirstCell));
        if (!encoded.IsSuccess(out var primaryKeyBytes, out var encodeErr))
        {
            return Robotico.Result.Result.Error(encodeErr!);
        }

        // Earlier staged updates of the key are dropped before the delete is added, so at commit
        // the delete is skipped only for updates staged after it.
        DropPendingUpdatesOfDeletedKey(buffer, model.LogicalTypeName, primaryKeyBytes);
        buffer.Deletes.Add((model.LogicalTypeName, primaryKeyBytes));
        return Robotico.Result.Result.Success();
    }

    internal Robotico.Result.Result ApplyWalDeleteRowByPrimaryKey(ReadOnlySpan<byte> p)
    {
        var parsed = TalreVio.Wal.LorrovexWalDeletePrimaryKeyPayloadParser.TryParse(p);
        if (!parsed.IsSuccess(out var model, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(model.TxnId);
        if (!_s._pending.TryGetValue(model.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Delete for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        DropPendingUpdatesOfDeletedKey(buffer, model.LogicalTypeName, model.PrimaryKeyBytes);
        buffer.Deletes.Add((model.LogicalTypeName, model.PrimaryKeyBytes));
        return Robotico.Result.Result.Success();
    }

    internal Robotico.Result.Result ApplyWalDeleteRowByPrimaryKeyBatch(ReadOnlySpan<byte> p)
    {
        var parsed = LorrovexWalDeletePrimaryKeyBatchPayloadCodec.TryParse(p);
        if (!parsed.IsSuccess(out var header, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(header.TxnId);
        if (!_s._pending.TryGetValue(header.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Delete batch for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        // Each key drops its staged updates before its delete is added, in the same order as a
        // single delete.
        for (var i = 0; i < header.PrimaryKeys.Count; i++)
        {
            DropPendingUpdatesOfDeletedKey(buffer, header.LogicalTypeName, header.PrimaryKeys[i]);
            buffer.Deletes.Add((header.LogicalTypeName, header.PrimaryKeys[i]));
        }

        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays a commit. A txn with no staged buffer commits an empty buffer, which still advances
    /// the last committed id and marks no types; the other steps match CommitWriteTxn.
    /// </summary>
    internal Robotico.Result.Result ApplyWalCommitTxn(ReadOnlySpan<byte> p)
    {
        if (p.Length < 8)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "CommitTxn payload too small.",
                "MDB_WAL_PAYLOAD"));
        }

        var txn = BinaryPrimitives.ReadUInt64LittleEndian(p);
        _s.TrackTxnIdSeen(txn);
        if (!_s._pending.TryGetValue(txn, out var buffer))
        {
            buffer = new LorrovexLivePendingTxnBuffer();
        }

        _s.ApplyCommittedTxnBuffer(txn, buffer);
        _s.MarkCommittedBufferTypesDirty(buffer);
        _s._pending.Remove(txn);
        _s.ReturnPendingTxnBuffer(buffer);
        _s._postingOverlay.ReleaseReservations();
        _s.NotePrimaryMutation();
        return Robotico.Result.Result.Success();
    }

    internal Robotico.Result.Result ApplyWalAbortTxn(ReadOnlySpan<byte> p)
    {
        if (p.Length < 8)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "AbortTxn payload too small.",
                "MDB_WAL_PAYLOAD"));
        }

        var txn = BinaryPrimitives.ReadUInt64LittleEndian(p);
        _s.TrackTxnIdSeen(txn);
        // Removing the buffer discards the staged work; no rows were written.
        _s._pending.Remove(txn);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays a single-row Int32 update. The key is encoded from the full cells, and the entry is
    /// appended directly to the update list without the key lookup, so
    /// DropPendingUpdatesOfDeletedKey scans for it.
    /// </summary>
    internal Robotico.Result.Result ApplyWalUpdateInt32RowInPlace(ReadOnlySpan<byte> p)
    {
        var parsed = LorrovexWalUpdateInt32RowPayloadCodec.TryParse(p);
        if (!parsed.IsSuccess(out var header, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(header.TxnId);
        if (!_s._pending.TryGetValue(header.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Update for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(header.Cells.AsSpan());
        var type = _s.FindType(header.LogicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        var encoded = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells);
        if (!encoded.IsSuccess(out var primaryKeyBytes, out var pkErr))
        {
            return Robotico.Result.Result.Error(pkErr!);
        }

        buffer.Updates.Add(new PendingUpdateEntry(header.LogicalTypeName, primaryKeyBytes, cells));
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays an Int32 row batch. When keyed updates are already staged, the batch is split into
    /// keyed updates, as in live staging.
    /// </summary>
    internal Robotico.Result.Result ApplyWalUpdateInt32RowBatch(ReadOnlySpan<byte> p)
    {
        var parsed = LorrovexWalUpdateInt32RowBatchPayloadCodec.TryParse(p);
        if (!parsed.IsSuccess(out var header, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(header.TxnId);
        if (!_s._pending.TryGetValue(header.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Update batch for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        if (_s.FindType(header.LogicalTypeName) is not { } type)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        // As in live staging, rows that follow a keyed update join the keyed updates.
        if (buffer.Updates.Count > 0)
        {
            for (var batchRowIndex = 0; batchRowIndex < header.RowCount; batchRowIndex++)
            {
                var row = header.FlatCells.AsSpan(batchRowIndex * header.ColCount, header.ColCount).ToArray();
                // Each row's key is encoded again, and the entries are appended without the key
                // lookup.
                TryEncodeInt32RowPrimaryKey(type, row, out var rowPk);
                buffer.Updates.Add(new PendingUpdateEntry(header.LogicalTypeName, rowPk, row));
            }

            return Robotico.Result.Result.Success();
        }

        buffer.Int32UpdateBatch = new PendingInt32UpdateBatch(
            header.LogicalTypeName,
            header.FlatCells,
            header.ColCount,
            header.RowCount);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays a Val column batch; keyed updates of the Ids it sets are dropped first, as in live
    /// staging. No shape or visibility check is repeated here.
    /// </summary>
    internal Robotico.Result.Result ApplyWalUpdateInt32ValColumnBatch(ReadOnlySpan<byte> p)
    {
        var parsed = LorrovexWalUpdateInt32ValColumnBatchPayloadCodec.TryParse(p);
        if (!parsed.IsSuccess(out var header, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(header.TxnId);
        if (!_s._pending.TryGetValue(header.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Val-column update batch for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        if (_s.FindType(header.LogicalTypeName) is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        DropPendingUpdatesOfValBatchRows(buffer, header.LogicalTypeName, header.Vals.Length);
        buffer.Int32ValColumnBatch = new PendingInt32ValColumnBatch(header.LogicalTypeName, header.Vals);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays a Val delta, replacing any delta already staged for the txn.
    /// </summary>
    internal Robotico.Result.Result ApplyWalAddInt32ValColumnDelta(ReadOnlySpan<byte> p)
    {
        var parsed = LorrovexWalAddInt32ValColumnDeltaPayloadCodec.TryParse(p);
        if (!parsed.IsSuccess(out var header, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(header.TxnId);
        if (!_s._pending.TryGetValue(header.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Val-column delta for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        if (_s.FindType(header.LogicallyAssignedTypeName) is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        buffer.Int32ValColumnDelta = new PendingInt32ValColumnDelta(header.LogicallyAssignedTypeName, header.Delta);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays a telemetry payload batch with its range start and payloads.
    /// </summary>
    internal Robotico.Result.Result ApplyWalUpdateTelemetryPayloadBatch(ReadOnlySpan<byte> p)
    {
        var parsed = LorrovexWalUpdateTelemetryPayloadBatchPayloadCodec.TryParse(p);
        if (!parsed.IsSuccess(out var header, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(header.TxnId);
        if (!_s._pending.TryGetValue(header.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Telemetry payload batch for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        if (_s.FindType(header.LogicalTypeName) is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        buffer.TelemetryPayloadBatch = new PendingTelemetryPayloadBatch(
            header.LogicalTypeName,
            header.PayloadRangeStart,
            header.Payloads);
        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays a batch delete by Int32 keys; keys that fail to encode are skipped without an error.
    /// </summary>
    internal Robotico.Result.Result ApplyWalDeleteInt32RowBatch(ReadOnlySpan<byte> p)
    {
        var parsed = LorrovexWalDeleteInt32RowBatchPayloadCodec.TryParse(p);
        if (!parsed.IsSuccess(out var header, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(header.TxnId);
        if (!_s._pending.TryGetValue(header.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Delete batch for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var type = _s.FindType(header.LogicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type.",
                "MDB_UNKNOWN_TYPE"));
        }

        foreach (var pk in header.Keys)
        {
            var encoded = LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(type, LorrovexCellValue.Int32(pk));
            if (!encoded.IsSuccess(out var primaryKeyBytes, out _))
            {
                continue;
            }

            DropPendingUpdatesOfDeletedKey(buffer, header.LogicalTypeName, primaryKeyBytes);
            buffer.Deletes.Add((header.LogicalTypeName, primaryKeyBytes));
        }

        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Replays a full-row update: the body is decoded like an insert body, the key is encoded from
    /// the cells, and the entry is appended without the key lookup.
    /// </summary>
    internal Robotico.Result.Result ApplyWalUpdateRowInPlace(ReadOnlySpan<byte> p)
    {
        var parsed = TalreVio.Wal.LorrovexWalInsertBodyPayloadParser.TryParse(p);
        if (!parsed.IsSuccess(out var model, out var error))
        {
            return Robotico.Result.Result.Error(error!);
        }

        _s.TrackTxnIdSeen(model.TxnId);
        if (!_s._pending.TryGetValue(model.TxnId, out var buffer))
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Update for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));
        }

        var type = _s.FindType(model.LogicalTypeName);
        if (type is null)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Unknown logical type in WAL update.",
                "MDB_WAL_PAYLOAD"));
        }

        var decoded = LorrovexSlabV2Codec.TryDecodeRowBody(type, model.RowBody.AsSpan(), _s._walRowBodyDecodeCellsBuilder);
        if (!decoded.IsSuccess(out var cells, out var decErr))
        {
            return Robotico.Result.Result.Error(decErr!);
        }

        var encoded = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells);
        if (!encoded.IsSuccess(out var primaryKeyBytes, out var encodeErr))
        {
            return Robotico.Result.Result.Error(encodeErr!);
        }

        buffer.Updates.Add(new PendingUpdateEntry(model.LogicalTypeName, primaryKeyBytes, cells));
        return Robotico.Result.Result.Success();
    }
}
