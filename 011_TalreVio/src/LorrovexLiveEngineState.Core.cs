/*
 * Builds the engine state with its five cooperating services and keeps the MVCC bookkeeping they
 * share: txn id allocation, the committed-txn watermark seeded from a checkpoint, admission
 * against the materialized row cap, and the snapshot visibility rule. Secondary index upkeep is
 * switched off by BeginDeferSecondaryIndexMaintenanceDuringHydration and back on by one of the
 * finishing calls.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using TalreVio.Index;
using TalreVio.Wal;
using ValmeDor;
using Robotico.Result;

namespace TalreVio;

internal sealed partial class LorrovexLiveEngineState
{
    /// <summary>
    /// Each service is handed this state before any of them is used, and descriptor building runs
    /// last because it goes through Indexes, which must already exist.
    /// </summary>
    internal LorrovexLiveEngineState(LorrovexSchemaRegistry schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        _schema = schema;
        // The scratch builder's capacity is the widest type's field count: types with 3 and 7
        // fields give 7, and an empty schema gives 0.
        int walRowBodyMaxFieldCount = 0;
        foreach (var type in _schema.Types)
        {
            walRowBodyMaxFieldCount = Math.Max(walRowBodyMaxFieldCount, type.Fields.Length);
        }

        _walRowBodyDecodeCellsBuilder = ImmutableArray.CreateBuilder<LorrovexCellValue>(walRowBodyMaxFieldCount);
        Visibility = new LorrovexVisibilityService(this);
        Aggregates = new LorrovexAggregateService(this);
        Indexes = new LorrovexIndexService(this);
        Mutations = new LorrovexMutationService(this);
        Hydration = new LorrovexHydrationService(this);
        Indexes.BuildSecondaryFirstFieldLookupDescriptors();
    }

    /// <summary>
    /// The posting overlay gets the same cap plus a fixed second limit of 4096; a cap of zero or
    /// less turns off the check in TryAdmitLiveMaterializedGrowth.
    /// </summary>
    internal void ConfigureLiveMaterializedRowCap(int maxLiveMaterializedRowVersions)
    {
        _maxLiveMaterializedRowVersions = maxLiveMaterializedRowVersions;
        _postingOverlay.ConfigureCaps(maxLiveMaterializedRowVersions, 4096);
    }

    internal global::Robotico.Result.Result TryAdmitLiveMaterializedGrowth(int additionalRows)
    {
        // No counting happens for non-positive growth, while WAL replay is in progress (depth
        // above zero), or when the cap is disabled.
        if (additionalRows <= 0 || _walReplayDepth > 0 || _maxLiveMaterializedRowVersions <= 0)
        {
            return global::Robotico.Result.Result.Success();
        }

        long staged = CountPendingInsertRows();
        // Staged inserts from every pending txn, both row stores and the new rows must fit: with
        // cap 1000, 600 rows, 200 tail versions and 150 staged, adding 50 passes and adding 51
        // fails.
        if (staged + _rows.Count + _dirtyTail.Count + additionalRows <= _maxLiveMaterializedRowVersions)
        {
            return global::Robotico.Result.Result.Success();
        }

        return global::Robotico.Result.Result.Error(
            new global::Robotico.Result.Errors.SimpleError(
                "Live materialized row versions exceed MaxLiveMaterializedRowVersions. Checkpoint or raise the cap.",
                "MDB_RAM_MATERIALIZED",
                global::Robotico.Result.Errors.ErrorSeverity.Error,
                null,
                null));
    }

    /// <summary>
    /// Counts rows across the insert lists of all pending txns: a single-cell insert counts 1, a
    /// cell batch its Rows length, dense and template batches their RowCount, any other entry 0; so
    /// one single, a 5-row batch and a 10-row dense block give 16.
    /// </summary>
    private long CountPendingInsertRows()
    {
        long total = 0;
        foreach (var buffer in _pending.Values)
        {
            foreach (var entry in buffer.Inserts)
            {
                total += entry switch
                {
                    PendingInsertCells => 1,
                    PendingInsertCellsBatch { Rows: var rows } => rows.Length,
                    PendingInsertInt32Dense { RowCount: var rowCount } => rowCount,
                    PendingInsertRowBatchFromPkTemplates { RowCount: var rowCount } => rowCount,
                    _ => 0,
                };
            }
        }

        return total;
    }

    internal ulong LastCommittedTxnId => _lastCommittedTxnId;

    /// <summary>
    /// Ordinals need not match positions, so this scans Fields for the first match: ordinals 1, 2,
    /// 5 map ordinal 5 to cell index 2, and an unknown ordinal yields -1.
    /// </summary>
    internal static int FindCellIndexForFieldOrdinal(LorrovexTypeDescriptor type, ushort fieldOrdinal)
    {
        for (int index = 0; index < type.Fields.Length; index++)
        {
            if (type.Fields[index].Ordinal == fieldOrdinal)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// After recovering from a <c>.mdat</c> / slab that already included this WAL prefix, stale MDB3 frames with
    /// <see cref="LorrovexWalDecodeResult.TxnId"/> values at or below <paramref name="lastCheckpointedTxnId"/> must not
    /// overwrite newer checkpoint-backed row versions.
    /// </summary>
    internal void SeedCommittedTxnWatermarkFromPrimary(ulong lastCheckpointedTxnId)
    {
        if (lastCheckpointedTxnId == 0)
        {
            return;
        }

        _walReplaySkipThroughTxnId = lastCheckpointedTxnId;
        if (lastCheckpointedTxnId > _lastCommittedTxnId)
        {
            _lastCommittedTxnId = lastCheckpointedTxnId;
        }

        // Also advances the txn allocator past the checkpoint id, so newly allocated ids come
        // after it.
        TrackTxnIdSeen(lastCheckpointedTxnId);
    }

    internal void BeginDeferSecondaryIndexMaintenanceDuringHydration() => _deferSecondaryIndexMaintenanceDuringHydration = true;

    internal void FinishDeferredSecondaryIndexHydrationAndRebuild() => Indexes.FinishDeferredSecondaryIndexHydrationAndRebuild();

    /// <summary>
    /// Imports the persisted secondary posting catalog at open so every committed B-Tree posting is paged in
    /// and <see cref="SortAllSecondaryOrderedBuckets"/> never runs at root-open hydration. Full-heap replay
    /// when the catalog is missing or invalid remains in <see cref="FinishDeferredSecondaryIndexHydrationAndRebuild"/>.
    /// </summary>
    internal Result FinishHydrationFromDurableIndexPostings(ReadOnlyMemory<byte> postingsPayload, ReadOnlyMemory<byte> persistedBTreePages = default)
        => TryImportIndexPostingsV1Payload(postingsPayload, sortBuckets: false, persistedBTreePages);

    internal void EndDeferredSecondaryIndexMaintenanceWithoutRebuild() => _deferSecondaryIndexMaintenanceDuringHydration = false;

    /// <summary>
    /// After committed heap rows are imported with secondary index maintenance deferred, index only the
    /// authoritative uncheckpointed WAL tail (<see cref="VirtualDeferredRowCount"/> .. <see cref="NextGlobalRowIndex"/>).
    /// </summary>
    internal void ApplySecondaryIndexesForUncheckpointedTail()
    {
        // Cleared before the early returns, so deferral ends even when nothing is indexed.
        _deferSecondaryIndexMaintenanceDuringHydration = false;

        if (!_virtualDeferredRowsActive || !HasAnySecondaryIndexes())
        {
            return;
        }

        // Rows below the deferred count are the bound base; only indices from it up to the next
        // global index are indexed, so 100 and 130 give rows 100 through 129.
        int physicalCount = _virtualDeferredRowCount;
        int nextGlobalRowIndex = NextGlobalRowIndex();
        if (physicalCount >= nextGlobalRowIndex)
        {
            return;
        }

        for (int rowIndex = physicalCount; rowIndex < nextGlobalRowIndex; rowIndex++)
        {
            if (!TryGetVersionedRowIfAddressable(rowIndex, out var version))
            {
                continue;
            }

            var type = FindType(version.LogicalTypeName);
            if (type is null || type.Indexes.IsDefaultOrEmpty)
            {
                continue;
            }

            // Rows are appended unsorted and every bucket is sorted once after the loop rather
            // than per row.
            AppendSecondaryOrderedRowIndexUnsorted(version.LogicalTypeName, rowIndex, GetRowCells(rowIndex));
        }

        SortAllSecondaryOrderedBuckets();
    }

    internal ulong AllocateTxnId()
    {
        return _nextTxnId++;
    }

    internal void TrackTxnIdSeen(ulong txn)
    {
        // Only ever raises the next id: seeing 41 while next is 10 sets it to 42, while seeing 5
        // changes nothing.
        if (txn + 1 > _nextTxnId)
        {
            _nextTxnId = txn + 1;
        }
    }

    internal Result ApplyWalFrame(LorrovexWalDecodedFrame frame) => Mutations.ApplyWalFrame(frame);

    internal void StageDelete(ulong txn, string logicalTypeName, byte[] primaryKeyBytes)
    {
        // The indexer throws KeyNotFoundException when the txn has no pending buffer; pending
        // updates to the key are dropped before the delete is recorded.
        var buffer = _pending[txn];
        LorrovexMutationService.DropPendingUpdatesOfDeletedKey(buffer, logicalTypeName, primaryKeyBytes);
        buffer.Deletes.Add((logicalTypeName, primaryKeyBytes));
    }

    /// <summary>
    /// Visible when created at or before the snapshot and not superseded at it; Xmax 0 means no
    /// upper bound. With Xmin 5 and Xmax 9, snapshots 5 to 8 see the row, 4 and 9 do not.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsVisibleAtSnapshot(in LorrovexVersionedRow row, ulong readSnapshotTxnId)
        => row.Xmin <= readSnapshotTxnId && (row.Xmax == 0 || readSnapshotTxnId < row.Xmax);

    internal int LiveRowCount => NextGlobalRowIndex() - VacuumedVirtualRowCount;

    internal int PendingTxnCount => _pending.Count;

    /// <summary>
    /// Approximates MVCC payload bytes retained in committed row version arrays and tail stores.
    /// Primary execution uses this with <see cref="EstimatePendingTxnStagingPayloadBytes"/> when
    /// post-commit materialized admission detects cap regressions without automatic checkpoint.
    /// </summary>
    internal long EstimateMvccRetainedPayloadBytes()
    {
        // Each unvacuumed virtual row is charged a flat 32 bytes, so 1000 bound rows with 10
        // vacuumed add 31,680 on top of what the two stores report.
        long bytes = 0;
        if (_virtualDeferredRowsActive)
        {
            int virtualCount = _virtualDeferredRowCount - VacuumedVirtualRowCount;
            if (virtualCount > 0)
            {
                bytes += virtualCount * 32L;
            }
        }

        bytes += _rows.EstimateRetainedPayloadBytes();
        bytes += _dirtyTail.EstimateRetainedPayloadBytes();
        return bytes;
    }

    internal long EstimatePendingTxnStagingPayloadBytes() => LorrovexPendingTxnPayloadEstimator.Estimate(_pending);

    internal LorrovexTypeDescriptor? FindType(string logicalTypeName)
    {
        foreach (var type in _schema.Types)
        {
            if (type.LogicalTypeName == logicalTypeName)
            {
                return type;
            }
        }

        return null;
    }

    internal void EnsureSecondaryOrderedBucketsSorted()
    {
        Indexes.SortAllSecondaryOrderedBuckets();
    }
}
