/*
 * Keeps the lookup structures held in a shared engine state: per-type committed row-index lists,
 * primary-key maps from encoded bytes and from Int32 keys to row indices, and ordered
 * secondary-index posting buckets keyed by type, index signature and first key. Bucket reads try
 * an in-memory overlay, then a paged catalog. Row adds and removes first copy the catalog bucket
 * into the overlay, and an empty overlay bucket hides catalog postings. Commits queue posting and
 * row-count operations that callers drain for the WAL, and replay parses and reapplies them.
 * Export merges overlay and catalog into one little-endian payload, and import installs a new
 * catalog.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using TalreVio.Binary;
using TalreVio.Buffers;
using TalreVio.Index;
using TalreVio.Internal;
using TalreVio.Wal;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio;

/// <summary>Owns overlay indexes, WAL postings, PK side maps, and committed row-index bookkeeping.</summary>
internal sealed partial class LorrovexIndexService
{
    /// <summary>
    /// Engine state handed to the constructor. Every member here reads and writes the row lists, PK
    /// maps, overlay, paged catalog and per-commit WAL op lists through it.
    /// </summary>
    private readonly LorrovexLiveEngineState _s;

    /// <summary>
    /// Drops a staged bulk purge from the transaction's pending buffer, so a later
    /// TryStageBulkDeleteByIndexPrefix on the same transaction is accepted again. An unknown
    /// transaction id is ignored.
    /// </summary>
    internal void ClearBulkIndexPrefixPurge(ulong txnId)
    {
        if (_s._pending.TryGetValue(txnId, out var buffer))
            buffer.BulkIndexPrefixPurge = null;
    }

    /// <summary>
    /// Stages a delete of every row whose indexed field equals the predicate value, as seen at the
    /// committed snapshot, and returns how many rows were captured. Nothing is superseded here: the
    /// capture is stored on the pending buffer and applied later by
    /// ApplyBulkIndexPrefixPurgeOnCommit. Only one such staging per transaction is accepted.
    /// </summary>
    internal Result<int> TryStageBulkDeleteByIndexPrefix(
        ulong txnId,
        LorrovexTypeDescriptor table,
        LorrovexBulkDeletePredicate predicate,
        ulong committedSnapshotTxnId)
    {
        // An unknown transaction fails with MDB_TXN before any index is read.
        if (!_s._pending.TryGetValue(txnId, out var buffer))
            return Result.Error<int>(new SimpleError("Unknown transaction.", "MDB_TXN"));
        // The assignment below would replace an earlier capture, so a second staging is refused.
        // ClearBulkIndexPrefixPurge resets this.
        if (buffer.BulkIndexPrefixPurge is not null)
            return Result.Error<int>(new SimpleError(
                "Bulk index-prefix delete already staged for this transaction.",
                "MDB_BULK_DELETE_INDEX"));

        // The predicate becomes a one-field equality seek with no row cap, so index resolution and
        // row matching take the same path as ordinary index seeks.
        var seek = new LorrovexIndexSeekSpec(
            [new LorrovexIndexEqualityBinding(predicate.FieldOrdinal, predicate.Value)], MaxRows: null);
        // Rows are collected as visible at committedSnapshotTxnId. The same id is stored on the
        // purge, and the commit step uses it to recheck each row.
        var collected = TryCollectVisibleRowIndicesForIndexPrefix(table, predicate.LogicalTypeName, seek, committedSnapshotTxnId);
        if (!collected.IsSuccess(out var capture, out var error))
            return Result.Error<int>(error);

        // The capture holds either a contiguous range or an explicit row list. ToPurge adds the
        // type, field, key value and staging snapshot that the commit step needs.
        buffer.BulkIndexPrefixPurge = capture.ToPurge(
            predicate.LogicalTypeName,
            predicate.FieldOrdinal,
            predicate.Value,
            committedSnapshotTxnId);
        // This is the count captured at staging. The count superseded at commit can be smaller
        // when captured rows already carry an Xmax by then.
        return Result.Success(capture.Count);
    }

    /// <summary>
    /// Replays a logged bulk index-prefix delete by staging it again on the replayed transaction's
    /// pending buffer, leaving it for the commit step as a live staging does.
    /// </summary>
    internal Result ApplyWalBulkDeleteByIndexPrefix(ReadOnlySpan<byte> payload)
    {
        var parsed = LorrovexWalBulkDeleteByIndexPrefixPayloadCodec.TryParse(payload);
        if (!parsed.IsSuccess(out var tuple, out var parseError))
            return Result.Error(parseError);

        var (txnId, logicalTypeName, fieldOrdinal, value) = tuple;
        // TrackTxnIdSeen runs before the buffer lookup, so it is called even when the record is
        // then rejected as out of order.
        _s.TrackTxnIdSeen(txnId);
        // A bulk delete record needs the transaction's pending buffer to exist already; without it
        // the record counts as an ordering error.
        if (!_s._pending.TryGetValue(txnId, out var buffer))
            return Result.Error(new SimpleError(
                "Bulk delete for unknown txn (missing BeginTxn).",
                "MDB_WAL_ORDER"));

        // The logical type named in the payload must exist in the schema. An unknown name fails as
        // a payload error rather than being skipped.
        var table = _s.FindType(logicalTypeName);
        if (table is null)
            return Result.Error(new SimpleError(
                "Unknown logical type in WAL bulk delete.",
                "MDB_WAL_PAYLOAD"));

        var predicate = new LorrovexBulkDeletePredicate(logicalTypeName, fieldOrdinal, value);
        // The payload carries no snapshot, so visibility is judged at the last committed txn id of
        // the replayed state.
        var staged = TryStageBulkDeleteByIndexPrefix(txnId, table, predicate, _s._lastCommittedTxnId);
        return staged.IsError(out var stageError) ? Result.Error(stageError) : Result.Success();
    }

    /// <summary>
    /// Finds the rows a bulk prefix delete should capture. It resolves a declared ordered index
    /// whose leading fields match the seek, loads the bucket for the first equality value, and
    /// returns either a contiguous range or the list of visible matching rows. A missing or empty
    /// bucket gives an empty capture, not an error.
    /// </summary>
    private Result<LorrovexIndexPrefixDeleteCapture> TryCollectVisibleRowIndicesForIndexPrefix(
        LorrovexTypeDescriptor table,
        string logicalTypeName,
        LorrovexIndexSeekSpec seek,
        ulong readSnapshotTxnId)
    {
        // Bulk delete depends on a declared secondary index. A type with none fails instead of
        // falling back to a table scan.
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty)
            return Result.Error<LorrovexIndexPrefixDeleteCapture>(new SimpleError(
                "No declared secondary index for bulk delete.",
                "MDB_BULK_DELETE_INDEX"));

        // The seek's equality fields must line up with the leading fields of some declared index;
        // otherwise the bucket would group rows by a different field.
        if (!LorrovexLiveEngineState.TryResolveMatchingOrderedDescriptor(table, seek, orderedDescriptors, out var orderedDescriptor))
            return Result.Error<LorrovexIndexPrefixDeleteCapture>(new SimpleError(
                "Bulk delete predicate does not align with a declared index.",
                "MDB_BULK_DELETE_INDEX"));

        // The bucket is found by the first equality value alone, in the overlay and then the paged
        // catalog. No bucket means no matching rows.
        if (!TryResolveOrderedPostingBucket(
                logicalTypeName,
                orderedDescriptor.IndexSignature,
                seek.EqualityPrefix[0].Value,
                out var bucket) || bucket.Count == 0)
            return Result.Success(new LorrovexIndexPrefixDeleteCapture([]));

        // Maps each binding's field ordinal to its cell index. An unknown ordinal fails here.
        var segmentsResult = LorrovexLiveEngineState.TryBuildEqualitySeekSegments(table, seek.EqualityPrefix);
        if (!segmentsResult.IsSuccess(out var equalitySegments, out var segmentsError))
            return Result.Error<LorrovexIndexPrefixDeleteCapture>(segmentsError);

        // Fast path: with one equality field and a bucket stored as one contiguous run, the run is
        // captured as a range when the contiguous check reports all count rows visible. Example: a
        // bucket over rows 100..149 whose first and last rows are visible with no Xmax gives
        // capture (100, 50).
        if (equalitySegments.Length == 1 &&
            bucket.TryGetContiguousRange(out var start, out var count) &&
            count > 0 &&
            _s.TryCountVisibleRowsInContiguousPostingRange(start, count, readSnapshotTxnId, count, out var contiguousVisible) &&
            contiguousVisible == count)
        {
            // All rows of the range are recorded as examined in a single telemetry call.
            LorrovexBulkDeleteIndexPrefixTelemetry.RecordBucketRowExamined(count);
            return Result.Success(new LorrovexIndexPrefixDeleteCapture(start, count));
        }

        // Slow path: each bucket row is checked for addressability and snapshot visibility. With
        // more than one equality field it is also checked against the other bindings, because the
        // bucket groups rows by the first key only.
        var matched = new List<int>(bucket.Count);
        foreach (var rowIndex in bucket.EnumerateIndices())
        {
            LorrovexBulkDeleteIndexPrefixTelemetry.RecordBucketRowExamined();
            // Rows that cannot be addressed are skipped, not treated as an error.
            if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var head))
                continue;
            if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
                continue;
            // With one equality segment the bucket key already equals the predicate, so the row's
            // cells are not read.
            if (equalitySegments.Length > 1 &&
                !LorrovexLiveEngineState.MatchesEqualitySeekSegments(_s.GetRowCells(rowIndex), equalitySegments))
                continue;

            matched.Add(rowIndex);
        }

        return Result.Success(new LorrovexIndexPrefixDeleteCapture(matched));
    }

    /// <summary>
    /// Applies a staged purge at commit. It stamps Xmax = txn on each captured row that is still
    /// live and was visible at the staging snapshot. When any row was stamped, it removes the
    /// captured rows from the committed row lists and PK maps and records a negative cardinality
    /// delta. It then logs a first-key bucket purge per qualifying index and hides those buckets in
    /// memory.
    /// </summary>
    internal void ApplyBulkIndexPrefixPurgeOnCommit(
        ulong txn,
        LorrovexBulkDeleteIndexPrefixPurge purge)
    {
        // Counts only the rows actually stamped, so the cardinality delta matches real changes.
        // Example: 7 rows stamped records -7 for the type.
        var supersededCount = 0;
        // Range form: each row from start to start+count-1 is rechecked one by one, because rows
        // may have changed since staging and the staging check tested only the range's first and
        // last rows.
        if (purge.IsContiguousRange && purge.ContiguousRangeCount > 0)
        {
            var start = purge.ContiguousRangeStart;
            var count = purge.ContiguousRangeCount;
            for (var i = 0; i < count; i++)
            {
                var rowIndex = start + i;
                // A row is skipped when it is not addressable, already has an Xmax, or was not
                // visible at the staging snapshot.
                if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var head) ||
                    head.Xmax != 0 ||
                    !LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, purge.StagingSnapshotTxnId))
                    continue;

                // Only Xmax changes on the copied head; the row's cells are not touched here.
                _s.SetVersionedRow(rowIndex, head with { Xmax = txn });
                supersededCount++;
                LorrovexBulkDeleteIndexPrefixTelemetry.RecordRowSuperseded();
            }
        }
        else
        {
            // List form: TrySupersedeRowByGlobalIndex rechecks visibility at the staging snapshot
            // before stamping.
            for (var i = 0; i < purge.RowCount; i++)
            {
                var rowIndex = purge.GetRowIndex(i);
                // Rows already carrying an Xmax were deleted by another commit and are not counted again.
                if (_s.TryGetVersionedRowIfAddressable(rowIndex, out var current) && current.Xmax != 0)
                    continue;
                if (!TrySupersedeRowByGlobalIndex(txn, rowIndex, purge.StagingSnapshotTxnId))
                    continue;

                supersededCount++;
                LorrovexBulkDeleteIndexPrefixTelemetry.RecordRowSuperseded();
            }
        }

        // Row-list, PK-map and count bookkeeping runs only when at least one row changed.
        if (supersededCount > 0)
        {
            RemoveCommittedRowIndicesForPurge(purge.LogicalTypeName, purge);
            RemovePrimaryKeyRowIndicesForPurge(purge.LogicalTypeName, purge);
            RecordCommittedPhysicalCountDelta(purge.LogicalTypeName, -supersededCount);
        }

        // A type with no ordered descriptors has no buckets to log, so the method also skips the
        // in-memory purge below.
        if (!_s._secondaryOrderedLookupByType.TryGetValue(purge.LogicalTypeName, out var orderedDescriptors))
            return;

        foreach (var descriptor in orderedDescriptors)
        {
            // Descriptors with a negative first-field cell index have no first-key bucket, and an
            // index led by another field files other rows under the same value, so no purge op is
            // logged for them.
            if (descriptor.FirstFieldCellIndex < 0 ||
                !descriptor.IndexSignature.StartsWith($"{purge.FieldOrdinal}:", StringComparison.Ordinal))
                continue;
            // One PurgeFirstKeyBucket op per qualifying signature is queued for this commit's WAL
            // record. Replay applies it through TryApplyIndexPostingWalPurge.
            RecordIndexPostingWalPurgeFirstKeyBucket(
                purge.LogicalTypeName,
                descriptor.IndexSignature,
                purge.FirstKeyValue);
            LorrovexBulkDeleteIndexPrefixTelemetry.RecordFirstKeyBucketPurged();
        }

        // Every signature led by the purged field and known to the overlay or the paged catalog
        // gets its first-key bucket hidden. This includes signatures whose descriptor was skipped
        // above for a negative first-field cell index.
        PurgeInMemoryPostingBucketsForFirstKey(
            purge.LogicalTypeName,
            purge.FieldOrdinal,
            purge.FirstKeyValue);
    }

    /// <summary>
    /// Removes the purged rows from the type's committed row-index list. A range purge first tries
    /// a positional cut; list purges go through the hash-set batch removal.
    /// </summary>
    private void RemoveCommittedRowIndicesForPurge(
        string logicalTypeName,
        LorrovexBulkDeleteIndexPrefixPurge purge)
    {
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var indices) || indices.Count == 0)
            return;

        if (purge.IsContiguousRange)
        {
            var start = purge.ContiguousRangeStart;
            var end = start + purge.ContiguousRangeCount;
            // Positional cut: when the list holds index i at position i at both ends of the range,
            // RemoveRange drops the slice in one call. Example: purge start 10, count 10 (end 20)
            // on the list [0..29] finds indices[10] == 10 and indices[19] == 19, so positions
            // 10..19 go as one block.
            if (end <= indices.Count && indices[start] == start && indices[end - 1] == end - 1)
            {
                indices.RemoveRange(start, purge.ContiguousRangeCount);
                return;
            }

            // Fallback scan runs backward, so RemoveAt does not shift positions the loop has yet
            // to visit.
            for (var j = indices.Count - 1; j >= 0; j--)
            {
                var rowIndex = indices[j];
                if (rowIndex >= start && rowIndex < end)
                    indices.RemoveAt(j);
            }

            return;
        }

        RemoveCommittedRowIndicesBatch(logicalTypeName, purge.RowIndices);
    }

    /// <summary>
    /// Removes the given row indices from the type's committed list in one pass, testing membership
    /// in a hash set. Duplicates in the input collapse in the set. An unknown type or an empty list
    /// is a no-op.
    /// </summary>
    internal void RemoveCommittedRowIndicesBatch(string logicalTypeName, List<int> rowIndicesToRemove)
    {
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var indices) || indices.Count == 0)
            return;
        var removing = new HashSet<int>(rowIndicesToRemove.Count);
        foreach (var idx in rowIndicesToRemove)
            removing.Add(idx);
        // Backward iteration keeps unvisited positions stable as RemoveAt shifts the tail.
        for (var i = indices.Count - 1; i >= 0; i--)
        {
            if (removing.Contains(indices[i]))
                indices.RemoveAt(i);
        }
    }

    /// <summary>
    /// Stamps Xmax on one row when it is addressable and visible at the given snapshot. Otherwise
    /// it returns false and leaves the row as is. It does not test for an existing Xmax; the
    /// list-form purge loop does that before calling.
    /// </summary>
    internal bool TrySupersedeRowByGlobalIndex(ulong xmaxTxn, int rowIndex, ulong visibilitySnapshotTxnId)
    {
        if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var head))
            return false;
        if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, visibilitySnapshotTxnId))
            return false;

        var updated = head with { Xmax = xmaxTxn };
        _s.SetVersionedRow(rowIndex, updated);
        return true;
    }

    /// <summary>
    /// Queues a PurgeFirstKeyBucket op on the current commit's posting WAL list. Nothing is queued
    /// while secondary maintenance is deferred for hydration, or when no schema type declares an
    /// index.
    /// </summary>
    private void RecordIndexPostingWalPurgeFirstKeyBucket(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey)
    {
        if (_s._deferSecondaryIndexMaintenanceDuringHydration || !HasAnySecondaryIndexes())
            return;

        // Replay of this op kind reads only the type, signature and first key. The row index and
        // count fields are not consulted.
        _s._lastCommitIndexPostingWalOps.Add(new LorrovexIndexPostingWalOp(
            LorrovexIndexPostingWalOpKind.PurgeFirstKeyBucket,
            logicalTypeName,
            indexSignature,
            firstKey,
            0,
            1));
    }

    /// <summary>
    /// Hides the first-key bucket under every signature of the type that is led by the purged
    /// field. Signatures come from both the overlay and the paged catalog, which covers signatures
    /// whose buckets were never copied into the overlay.
    /// </summary>
    private void PurgeInMemoryPostingBucketsForFirstKey(
        string logicalTypeName,
        ushort fieldOrdinal,
        LorrovexCellValue firstKey)
    {
        // Ordinal set, so a signature known to both sources is hidden once.
        var signatures = new HashSet<string>(StringComparer.Ordinal);
        if (_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySig))
        {
            foreach (var sig in bySig.Keys)
                signatures.Add(sig);
        }

        if (_s._pagedIndexCatalog is not null)
        {
            foreach (var sig in _s._pagedIndexCatalog.EnumerateSignatures(logicalTypeName))
                signatures.Add(sig);
        }

        // A signature starts with its first field's ordinal, as "3:A|5:D" does for field 3.
        foreach (var sig in signatures)
        {
            // The trailing colon keeps field 1 from matching a signature led by field 12.
            if (sig.StartsWith($"{fieldOrdinal}:", StringComparison.Ordinal))
                HideOrderedPostingBucket(logicalTypeName, sig, firstKey);
        }
    }

    /// <summary>
    /// Binds the service to the engine state whose collections every member reads and writes.
    /// </summary>
    internal LorrovexIndexService(LorrovexLiveEngineState store)
    {
        _s = store;
    }

    /// <summary>
    /// Counts first-key entries in the overlay across all types and signatures. Buckets held only
    /// in the paged catalog are not counted, and hidden (empty) entries are.
    /// </summary>
    internal int CountOverlayOrderedPostingKeys()
    {
        var n = 0;
        foreach (var byType in _s._postingOverlay.ByType.Values)
        foreach (var byKey in byType.Values)
            n += byKey.Count;
        return n;
    }

    /// <summary>Overlay-only ordered first-key bucket count for one logical type (ignores paged posting catalog).</summary>
    internal int CountOverlayOrderedPostingKeysForType(string logicalTypeName)
    {
        if (!_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var byType))
            return 0;
        var n = 0;
        foreach (var byKey in byType.Values)
            n += byKey.Count;
        return n;
    }

    /// <summary>
    /// Returns null when no paged catalog is loaded.
    /// </summary>
    internal LorrovexBufferPoolStats? TryGetPagedIndexLeafCacheStats()
    {
        return _s._pagedIndexCatalog?.GetLeafCacheStats();
    }

    /// <summary>
    /// Returns the overlay's first-key dictionary for a type and signature, creating the per-type
    /// and per-signature levels on demand. Signatures compare ordinally and first keys by
    /// structural value, so equal cell values share one bucket.
    /// </summary>
    private Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket> EnsureOrderedPostingOverlay(
        string logicalTypeName,
        string indexSignature)
    {
        if (!_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature))
        {
            bySignature = new Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>(StringComparer.Ordinal);
            _s._postingOverlay.ByType[logicalTypeName] = bySignature;
        }

        if (!bySignature.TryGetValue(indexSignature, out var bucketsByFirstValue))
        {
            bucketsByFirstValue = new Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>(LorrovexCellValueStructuralComparer.Instance);
            bySignature[indexSignature] = bucketsByFirstValue;
        }

        return bucketsByFirstValue;
    }

    /// <summary>
    /// Looks up a bucket in the overlay first, then in the paged catalog. An overlay entry wins
    /// even when it is empty, which is how a purged key hides postings still held in the catalog.
    /// </summary>
    internal bool TryResolveOrderedPostingBucket(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey,
        out LorrovexIndexPostingBucket bucket)
    {
        if (_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature) &&
            bySignature.TryGetValue(indexSignature, out var bucketsByFirstValue) &&
            bucketsByFirstValue.TryGetValue(firstKey, out bucket!))
        {
            return true;
        }

        return TrySeekPagedIndexCatalog(logicalTypeName, indexSignature, firstKey, out bucket);
    }

    /// <summary>
    /// Encodes the key to its wire form and seeks it in the paged catalog. The out bucket is set
    /// empty first, so every failure path (no catalog, key that does not encode, no entry) leaves
    /// an empty bucket.
    /// </summary>
    private bool TrySeekPagedIndexCatalog(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey,
        out LorrovexIndexPostingBucket bucket)
    {
        bucket = LorrovexIndexPostingBucket.FromList([]);
        if (_s._pagedIndexCatalog is null)
            return false;

        // Small keys encode into the shared scratch buffer and larger ones into a rented array,
        // which the finally block returns.
        if (!TryEncodeOrderedIndexKey(firstKey, out var rented, out var length))
            return false;

        try
        {
            var probeSpan = EncodedIndexKeySpan(rented, length);
            return _s._pagedIndexCatalog.TrySeek(logicalTypeName, indexSignature, probeSpan, out bucket);
        }
        finally
        {
            ReturnIndexKeyRental(rented);
        }
    }

    /// <summary>Materialize a clean overlay bucket from the paged catalog before mutating in place (WAL replay, row delta).</summary>
    internal void MaterializeOrderedOverlayFromCatalogIfPresent(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey,
        Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket> overlay)
    {
        // An existing overlay entry is never overwritten from the catalog.
        if (overlay.ContainsKey(firstKey))
            return;
        if (!TrySeekPagedIndexCatalog(logicalTypeName, indexSignature, firstKey, out var fromPaged))
            return;
        // Room is made in the overlay before the catalog copy is added. The dirty-state lookup is
        // passed in so the eviction can consult it.
        _s._postingOverlay.EvictCleanUntilUnderCap(true, _s.IsOrderedPostingBucketDirty);
        overlay[firstKey] = fromPaged;
        // The new entry is noted as clean, since it is an unmodified copy of catalog data.
        _s._postingOverlay.NoteCleanInserted(logicalTypeName, indexSignature, firstKey);
    }

    /// <summary>
    /// Replaces the overlay entry with an empty bucket. Overlay lookups take precedence, so the key
    /// then reads as having no rows even while the paged catalog still lists postings for it.
    /// </summary>
    private void HideOrderedPostingBucket(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey)
    {
        var overlay = EnsureOrderedPostingOverlay(logicalTypeName, indexSignature);
        overlay[firstKey] = LorrovexIndexPostingBucket.FromList([]);
    }

    /// <summary>
    /// Encodes a first key for catalog probing. It tries the shared scratch buffer first, with
    /// rented left null. If that fails, it retries in a 64 KiB array rented from the shared pool.
    /// On success the caller reads through EncodedIndexKeySpan and then calls ReturnIndexKeyRental;
    /// on failure nothing stays rented.
    /// </summary>
    internal bool TryEncodeOrderedIndexKey(
        LorrovexCellValue firstKey,
        out byte[]? rented,
        out int length)
    {
        rented = null;
        if (LorrovexIndexPostingsV1WireCodec.TryWriteIndexKey(firstKey, _s._orderedIndexKeyEncodeScratch).IsSuccess(out length, out _))
            return true;

        rented = System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
        if (LorrovexIndexPostingsV1WireCodec.TryWriteIndexKey(firstKey, rented).IsSuccess(out length, out _))
            return true;

        // Both attempts failed, so the rental is returned here and the out values are reset.
        System.Buffers.ArrayPool<byte>.Shared.Return(rented);
        rented = null;
        length = 0;
        return false;
    }

    /// <summary>
    /// Picks the buffer holding the encoded key: the scratch buffer when nothing was rented,
    /// otherwise the rental. A scratch span holds the key only until the next encode into the
    /// scratch buffer.
    /// </summary>
    internal ReadOnlySpan<byte> EncodedIndexKeySpan(byte[]? rented, int length) =>
        rented is null
            ? _s._orderedIndexKeyEncodeScratch.AsSpan(0, length)
            : rented.AsSpan(0, length);

    /// <summary>
    /// Null means the scratch buffer was used, so there is nothing to return.
    /// </summary>
    internal static void ReturnIndexKeyRental(byte[]? rented)
    {
        if (rented is not null)
            System.Buffers.ArrayPool<byte>.Shared.Return(rented);
    }

    /// <summary>
    /// True when any schema type declares at least one index. Each call scans the schema types.
    /// </summary>
    internal bool HasAnySecondaryIndexes()
    {
        foreach (var type in _s._schema.Types)
        {
            if (!type.Indexes.IsDefaultOrEmpty)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Serializes postings for all indexed types from the live state. It writes the type count,
    /// then for each type a length-prefixed UTF-8 name followed by its merged signature section.
    /// All integers are 4-byte little-endian.
    /// </summary>
    internal Result<byte[]> TryExportIndexPostingsV1Payload()
    {
        // Buckets are sorted before writing, so list buckets are written in index order.
        _s.SortAllSecondaryOrderedBuckets();
        using var ms = new MemoryStream();
        // One 4-byte scratch span, reused for every length and count written.
        Span<byte> countSpan = stackalloc byte[4];
        // The count written up front covers the types with a non-empty index list. The loop below
        // writes exactly those types, so the count matches the sections that follow.
        var typesWithIndexes = 0;
        foreach (var type in _s._schema.Types)
        {
            if (!type.Indexes.IsDefaultOrEmpty)
                typesWithIndexes++;
        }

        BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)typesWithIndexes);
        ms.Write(countSpan);

        foreach (var type in _s._schema.Types)
        {
            if (type.Indexes.IsDefaultOrEmpty)
                continue;

            var typeNameBytes = System.Text.Encoding.UTF8.GetBytes(type.LogicalTypeName);
            BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)typeNameBytes.Length);
            ms.Write(countSpan);
            ms.Write(typeNameBytes);

            var writeResult = TryWriteMergedIndexPostingsForType(ms, countSpan, type.LogicalTypeName);
            if (writeResult.IsError(out var writeError))
                return Result.Error<byte[]>(writeError);
        }

        return Result.Success(ms.ToArray());
    }

    /// <summary>Stream-rewrite index section from checkpoint segments without full row materialization.</summary>
    internal Result<byte[]> TryExportIndexPostingsV1PayloadFromCheckpointSegments(
        ImmutableArray<(LorrovexTypeDescriptor Type, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        IReadOnlySet<string>? reuseCatalogTypes = null,
        int[]? oldTypeCounts = null,
        int[]? newTypeCounts = null)
    {
        // Scratch postings built for this export, as type, then signature, then first key, then
        // bucket. The live overlay is not modified.
        var byType = new Dictionary<string, Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>>(
            StringComparer.Ordinal);
        var orderedDescriptorsByType = new Dictionary<string, ImmutableArray<LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor>>(
            StringComparer.Ordinal);
        // Collects the rows of types rebuilt from segments (not reused from the catalog) into one
        // flat array. The second pass reads it to sort buckets by cell values.
        var rowBuilder = ImmutableArray.CreateBuilder<LorrovexRowRecord>();
        // For each rebuilt type, the value to subtract from an absolute row index to get its
        // position in flat. Catalog-reused types add no rows to flat, so later positions drift
        // from absolute indices.
        var flatOffsetByType = new Dictionary<string, int>(StringComparer.Ordinal);
        // Absolute index of the current type's first row in the new layout. It advances by the new
        // type count even when the rows come from the catalog.
        var rowIndex = 0;
        var typeOrdinal = 0;
        // oldPrefix[t] is the first absolute row index of type t in the old layout. Example: old
        // counts [3, 5, 2] give [0, 3, 8].
        var oldPrefix = oldTypeCounts is not null ? PrefixSums(oldTypeCounts) : [];

        foreach (var (type, rows) in segmentsInSchemaOrder)
        {
            // When newTypeCounts is given, it decides how far the absolute index advances;
            // otherwise the segment's row count does.
            var typeRowCount = newTypeCounts is not null ? newTypeCounts[typeOrdinal] : rows.Length;
            var reuseCatalog = reuseCatalogTypes is not null
                && reuseCatalogTypes.Contains(type.LogicalTypeName)
                && _s._pagedIndexCatalog is not null;

            if (!reuseCatalog)
            {
                // Example: A (3 rows, rebuilt), then B (4 rows, reused), then C (rebuilt). A gets
                // offset 0. C starts at absolute 7 while flat holds 3 rows, so its offset is 7 - 3
                // = 4.
                flatOffsetByType[type.LogicalTypeName] = rowIndex - rowBuilder.Count;
                foreach (var row in rows)
                    rowBuilder.Add(row);
            }

            if (type.Indexes.IsDefaultOrEmpty)
            {
                rowIndex += typeRowCount;
                typeOrdinal++;
                continue;
            }

            if (reuseCatalog)
            {
                // Shift from old to new row indices for this type, as new start minus old start.
                // Example: a type that started at 8 and now starts at 5 gives -3. Without old
                // counts the shift is 0.
                var oldTypeIndex = oldPrefix.Length > typeOrdinal ? rowIndex - oldPrefix[typeOrdinal] : 0;
                TryReuseCatalogPostingsForType(
                    type,
                    oldTypeIndex,
                    byType,
                    orderedDescriptorsByType);
                rowIndex += typeRowCount;
                typeOrdinal++;
                continue;
            }

            var fieldCellIndexByOrdinal = BuildFieldCellIndexByOrdinal(type);
            // Descriptors are built from the segment's type descriptor, not read from live lookup
            // state.
            var orderedDescriptors = LorrovexLiveEngineState.BuildSecondaryOrderedLookupDescriptors(type, fieldCellIndexByOrdinal);
            // Per-signature dictionaries are created the first time a type is seen; later rows of
            // that type add to the same buckets.
            if (!byType.ContainsKey(type.LogicalTypeName))
            {
                var bySignature = new Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>(StringComparer.Ordinal);
                foreach (var descriptor in orderedDescriptors)
                {
                    bySignature[descriptor.IndexSignature] =
                        new Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>(LorrovexCellValueStructuralComparer.Instance);
                }

                byType[type.LogicalTypeName] = bySignature;
                orderedDescriptorsByType[type.LogicalTypeName] = orderedDescriptors;
            }

            var orderedBySig = byType[type.LogicalTypeName];
            for (var rowOffset = 0; rowOffset < rows.Length; rowOffset++)
            {
                // Postings use absolute row indices in the new layout, not offsets within the
                // segment.
                var absoluteRowIndex = rowIndex + rowOffset;
                var cells = rows[rowOffset].Cells;
                foreach (var descriptor in orderedDescriptors)
                {
                    if (descriptor.FirstFieldCellIndex < 0 || descriptor.FirstFieldCellIndex >= cells.Length)
                        continue;
                    if (!orderedBySig.TryGetValue(descriptor.IndexSignature, out var bucketsByFirstValue))
                        continue;
                    if (!LorrovexLiveEngineState.TryResolveOrderedFirstKey(in descriptor, cells, out var firstKey))
                        continue;
                    // A new key starts from an empty list bucket. The mutable bucket returned by
                    // EnsureMutableList is stored back before adding, since it may replace the one
                    // read.
                    if (!bucketsByFirstValue.TryGetValue(firstKey, out var bucket))
                        bucket = LorrovexIndexPostingBucket.FromList([]);
                    var mutable = bucket.EnsureMutableList();
                    bucketsByFirstValue[firstKey] = mutable;
                    mutable.MutableIndicesList().Add(absoluteRowIndex);
                }
            }

            rowIndex += typeRowCount;
            typeOrdinal++;
        }

        // Second pass, for rebuilt types only: each list bucket is sorted by its index's sort
        // segments using cells from flat, then collapsed into a range when the sorted indices
        // ascend by one.
        var flat = rowBuilder.ToImmutable();
        foreach (var byIndex in byType)
        {
            // Catalog-reused types keep the order and form set by TryReuseCatalogPostingsForType.
            if (reuseCatalogTypes is not null && reuseCatalogTypes.Contains(byIndex.Key))
                continue;
            if (!orderedDescriptorsByType.TryGetValue(byIndex.Key, out var orderedDescriptors))
                continue;

            // ToArray takes snapshots of the entries, because buckets are replaced in these
            // dictionaries during the loop.
            foreach (var byIndexSignature in byIndex.Value.ToArray())
            {
                if (!LorrovexLiveEngineState.TryResolveOrderedDescriptorBySignature(
                        orderedDescriptors,
                        byIndexSignature.Key,
                        out var descriptor))
                {
                    continue;
                }

                var bucketsByFirstValue = byIndexSignature.Value;
                foreach (var bucketEntry in bucketsByFirstValue.ToArray())
                {
                    var bucket = bucketEntry.Value;
                    // Range buckets and buckets with one row or none are already in final form.
                    if (bucket.IsContiguous || bucket.Count <= 1)
                        continue;
                    var mutableRows = bucket.EnsureMutableList().MutableIndicesList();
                    if (mutableRows.Count > 1)
                    {
                        // The comparer maps an absolute row index into flat by subtracting the
                        // type's flat offset, since catalog-reused types add no rows to flat.
                        var flatOffset = flatOffsetByType.GetValueOrDefault(byIndex.Key);
                        mutableRows.Sort(Comparer<int>.Create((a, b) =>
                            LorrovexLiveEngineState.CompareCellsBySortSegments(
                                descriptor.SortSegments,
                                flat[a - flatOffset].Cells,
                                flat[b - flatOffset].Cells)));
                    }

                    // Example: sorted indices [12, 13, 14] become FromContiguous(12, 3), while
                    // [12, 14] stays a list.
                    if (LorrovexIndexPostingBucket.TryDetectContiguousAscending(
                            CollectionsMarshal.AsSpan(mutableRows),
                            out var cStart,
                            out var cCount))
                    {
                        bucketsByFirstValue[bucketEntry.Key] = LorrovexIndexPostingBucket.FromContiguous(cStart, cCount);
                    }
                }
            }
        }

        // Catalog-reused and rebuilt types are written together by one writer.
        return TryWriteIndexPostingsV1Payload(byType);
    }

    /// <summary>
    /// Maps each field's schema ordinal to its position in the row's cell array. Example: ordinals
    /// [1, 4, 2] give {1:0, 4:1, 2:2}. A repeated ordinal keeps its last position.
    /// </summary>
    private static Dictionary<ushort, int> BuildFieldCellIndexByOrdinal(LorrovexTypeDescriptor table)
    {
        var map = new Dictionary<ushort, int>();
        for (var i = 0; i < table.Fields.Length; i++)
            map[table.Fields[i].Ordinal] = i;
        return map;
    }

    /// <summary>
    /// Writes a scratch posting map in the V1 layout. It writes the type count, then per type the
    /// name length and UTF-8 name and the signature count. Per signature come its length, UTF-8
    /// text and bucket count. Per bucket come the key length, encoded key, row count and each row
    /// index. All values are 4-byte little-endian, and empty buckets are written with count 0.
    /// </summary>
    private Result<byte[]> TryWriteIndexPostingsV1Payload(
        Dictionary<string, Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>> byType)
    {
        using var ms = new MemoryStream();
        Span<byte> countSpan = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)byType.Count);
        ms.Write(countSpan);

        foreach (var typeEntry in byType)
        {
            var typeNameBytes = System.Text.Encoding.UTF8.GetBytes(typeEntry.Key);
            BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)typeNameBytes.Length);
            ms.Write(countSpan);
            ms.Write(typeNameBytes);

            var bySignature = typeEntry.Value;
            BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)bySignature.Count);
            ms.Write(countSpan);

            foreach (var indexEntry in bySignature)
            {
                var signatureBytes = System.Text.Encoding.UTF8.GetBytes(indexEntry.Key);
                BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)signatureBytes.Length);
                ms.Write(countSpan);
                ms.Write(signatureBytes);

                var buckets = indexEntry.Value;
                BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)buckets.Count);
                ms.Write(countSpan);

                // The buffer matches the largest key size live indexing encodes, so any indexed key
                // fits. An encoding failure still fails the export with that error.
                var keyBuf = new byte[65536];
                foreach (var bucketEntry in buckets)
                {
                    var keyResult = LorrovexIndexPostingsV1WireCodec.TryWriteIndexKey(bucketEntry.Key, keyBuf);
                    if (!keyResult.IsSuccess(out var keyLength, out var keyError))
                        return Result.Error<byte[]>(keyError);
                    BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)keyLength);
                    ms.Write(countSpan);
                    ms.Write(keyBuf.AsSpan(0, keyLength));
                    var bucket = bucketEntry.Value;
                    BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)bucket.Count);
                    ms.Write(countSpan);
                    // Each row index is cast to uint, so its 32-bit pattern is written.
                    foreach (var rowIndex in bucket.EnumerateIndices())
                    {
                        BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)rowIndex);
                        ms.Write(countSpan);
                    }
                }
            }
        }

        return Result.Success(ms.ToArray());
    }

    /// <summary>
    /// Parses a postings payload, plus optional persisted B-tree pages, into a new paged catalog,
    /// installs it, and disposes the previous one. For every type and signature the catalog names,
    /// the overlay is reset to an empty first-key map, so lookups fall through to the catalog. On a
    /// parse failure the current catalog and overlay stay as they were.
    /// </summary>
    internal Result TryImportIndexPostingsV1Payload(ReadOnlyMemory<byte> payload, bool sortBuckets, ReadOnlyMemory<byte> persistedBTreePages = default)
    {
        var parsed = LorrovexPagedIndexCatalog.TryParse(payload, persistedBTreePages);
        if (!parsed.IsSuccess(out var catalog, out var error))
            return Result.Error(error);

        // The old catalog is disposed only after the new one has parsed.
        _s._pagedIndexCatalog?.Dispose();
        _s._pagedIndexCatalog = catalog;

        // Overlay starts empty; signature slots exist so Try* / maintenance can name the chain without scanning paged payload.
        foreach (var typeName in catalog.EnumerateTypeNames())
        {
            if (!_s._postingOverlay.ByType.TryGetValue(typeName, out var bySignature))
            {
                bySignature = new Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>(StringComparer.Ordinal);
                _s._postingOverlay.ByType[typeName] = bySignature;
            }

            foreach (var indexSignature in catalog.EnumerateSignatures(typeName))
            {
                if (!bySignature.TryGetValue(indexSignature, out var bucketsByFirstValue))
                {
                    bySignature[indexSignature] =
                        new Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>(LorrovexCellValueStructuralComparer.Instance);
                    continue;
                }

                // Existing overlay buckets under a catalog signature are cleared, so they cannot
                // shadow the new catalog. Overlay signatures the catalog does not name are left
                // alone.
                bucketsByFirstValue.Clear();
            }
        }

        // Optionally sorts what remains in the overlay after the reset.
        if (sortBuckets)
            _s.SortAllSecondaryOrderedBuckets();

        return Result.Success();
    }

    /// <summary>
    /// Writes one type's signature section for the live export: the signature count, then per
    /// signature its UTF-8 name and merged buckets. The signature set is the union of overlay and
    /// catalog signatures, so a signature held only in the catalog is still written.
    /// </summary>
    private Result TryWriteMergedIndexPostingsForType(MemoryStream ms, Span<byte> countSpan, string logicalTypeName)
    {
        var signatures = new HashSet<string>(StringComparer.Ordinal);
        _s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var overlayBySig);
        if (overlayBySig is not null)
        {
            foreach (var sig in overlayBySig.Keys)
                signatures.Add(sig);
        }

        if (_s._pagedIndexCatalog is not null)
        {
            foreach (var sig in _s._pagedIndexCatalog.EnumerateSignatures(logicalTypeName))
                signatures.Add(sig);
        }

        // The count is written before the loop and equals the number of signature sections that
        // follow.
        BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)signatures.Count);
        ms.Write(countSpan);

        foreach (var indexSignature in signatures)
        {
            var signatureBytes = System.Text.Encoding.UTF8.GetBytes(indexSignature);
            BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)signatureBytes.Length);
            ms.Write(countSpan);
            ms.Write(signatureBytes);

            var writeResult = TryWriteMergedIndexPostingBuckets(
                ms,
                countSpan,
                logicalTypeName,
                indexSignature,
                overlayBySig);
            if (writeResult.IsError(out var writeError))
                return Result.Error(writeError);
        }

        return Result.Success();
    }

    /// <summary>
    /// Writes the bucket count and the buckets for one signature. An overlay bucket takes
    /// precedence over a catalog entry with the same key. Buckets go to a side stream first,
    /// because the count must come before them and is known only after both sources are read.
    /// </summary>
    private Result TryWriteMergedIndexPostingBuckets(
        MemoryStream ms,
        Span<byte> countSpan,
        string logicalTypeName,
        string indexSignature,
        Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>? overlayBySig)
    {
        Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>? overlayBuckets = null;
        overlayBySig?.TryGetValue(indexSignature, out overlayBuckets);

        using var bucketMs = new MemoryStream();
        var bucketCount = 0;
        // Encoded keys already taken from the overlay, compared by byte content. Catalog entries
        // with these keys are skipped.
        var writtenKeys = new HashSet<byte[]>(LorrovexByteArraySequenceComparer.Instance);
        // The span-keyed alternate lookup tests catalog key slices without allocating arrays.
        var writtenKeyLookup = writtenKeys.GetAlternateLookup<ReadOnlySpan<byte>>();
        var keyBuf = new byte[65536];

        if (overlayBuckets is not null)
        {
            foreach (var bucketEntry in overlayBuckets)
            {
                var keyResult = LorrovexIndexPostingsV1WireCodec.TryWriteIndexKey(bucketEntry.Key, keyBuf);
                if (!keyResult.IsSuccess(out var keyLength, out var keyError))
                    return Result.Error(keyError);
                // Alternate lookup spans keyBuf only until the next TryWriteIndexKey; register HashSet byte[] copies.
                writtenKeyLookup.Add(keyBuf.AsSpan(0, keyLength));

                // An empty overlay bucket still has its key recorded above, so it hides the
                // catalog's postings for that key while nothing is written for it. This is how
                // purged keys drop out of an export.
                if (bucketEntry.Value.Count == 0)
                    continue;

                var writeResult = TryWriteOverlayPostingBucket(bucketMs, countSpan, keyBuf.AsSpan(0, keyLength), bucketEntry.Value);
                if (writeResult.IsError(out var writeError))
                    return Result.Error(writeError);
                bucketCount++;
            }
        }

        if (_s._pagedIndexCatalog is not null &&
            _s._pagedIndexCatalog.TryGetTree(logicalTypeName, indexSignature, out var tree))
        {
            // Entries are collected from the tree's callback enumeration into a list before
            // writing.
            var entries = new List<LorrovexIndexDirectoryEntry>();
            tree.ForEachEntry(entries.Add);
            foreach (var entry in entries)
            {
                // Catalog keys are compared in encoded form against the overlay keys recorded
                // above.
                var keySpan = _s._pagedIndexCatalog.Payload.Span.Slice(entry.KeyOffset, entry.KeyLength);
                if (writtenKeyLookup.Contains(keySpan))
                    continue;

                if (entry.Count == 0)
                    continue;

                BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)keySpan.Length);
                bucketMs.Write(countSpan);
                bucketMs.Write(keySpan);
                BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)entry.Count);
                bucketMs.Write(countSpan);
                // Catalog row indices are copied as raw bytes, entry.Count × 4 of them. The
                // checked multiplication throws on overflow instead of wrapping.
                bucketMs.Write(_s._pagedIndexCatalog.Payload.Span.Slice(entry.IndicesByteOffset, checked(entry.Count * sizeof(int))));
                bucketCount++;
            }
        }

        BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)bucketCount);
        ms.Write(countSpan);
        // Rewinds the side stream so CopyTo appends every buffered bucket after the count.
        bucketMs.Position = 0;
        bucketMs.CopyTo(ms);
        return Result.Success();
    }

    /// <summary>
    /// Writes one bucket: key length, encoded key, row count, then each row index, all 4-byte
    /// little-endian. It has no failure path.
    /// </summary>
    private static Result TryWriteOverlayPostingBucket(
        MemoryStream ms,
        Span<byte> countSpan,
        ReadOnlySpan<byte> encodedKey,
        LorrovexIndexPostingBucket indices)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)encodedKey.Length);
        ms.Write(countSpan);
        ms.Write(encodedKey);
        BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)indices.Count);
        ms.Write(countSpan);
        foreach (var rowIndex in indices.EnumerateIndices())
        {
            BinaryPrimitives.WriteUInt32LittleEndian(countSpan, (uint)rowIndex);
            ms.Write(countSpan);
        }

        return Result.Success();
    }

    /// <summary>
    /// Exclusive prefix sums: element i is the sum of the counts before i. Example: [4, 0, 6] gives
    /// [0, 4, 4].
    /// </summary>
    private static int[] PrefixSums(int[] counts)
    {
        var sums = new int[counts.Length];
        var acc = 0;
        for (var i = 0; i < counts.Length; i++)
        {
            sums[i] = acc;
            acc += counts[i];
        }

        return sums;
    }

    /// <summary>
    /// Copies a type's postings from the paged catalog into the export scratch map instead of
    /// rebuilding them from rows, shifting each row index by indexDelta into the new layout. Only
    /// signatures that match a descriptor built from the schema type are copied. Each bucket is
    /// stored as a range when its shifted indices are contiguous ascending, otherwise as a list.
    /// </summary>
    private void TryReuseCatalogPostingsForType(
        LorrovexTypeDescriptor table,
        int indexDelta,
        Dictionary<string, Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>> scratchByType,
        Dictionary<string, ImmutableArray<LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor>> orderedDescriptorsByType)
    {
        if (_s._pagedIndexCatalog is null)
            return;

        var fieldCellIndexByOrdinal = BuildFieldCellIndexByOrdinal(table);
        var orderedDescriptors = LorrovexLiveEngineState.BuildSecondaryOrderedLookupDescriptors(table, fieldCellIndexByOrdinal);
        var bySignature = new Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>(StringComparer.Ordinal);
        foreach (var descriptor in orderedDescriptors)
        {
            bySignature[descriptor.IndexSignature] =
                new Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>(LorrovexCellValueStructuralComparer.Instance);
        }

        // The scratch entry for this type is replaced, discarding anything built for it earlier.
        scratchByType[table.LogicalTypeName] = bySignature;
        orderedDescriptorsByType[table.LogicalTypeName] = orderedDescriptors;

        foreach (var indexSignature in _s._pagedIndexCatalog.EnumerateSignatures(table.LogicalTypeName))
        {
            if (!bySignature.TryGetValue(indexSignature, out var scratch) ||
                !_s._pagedIndexCatalog.TryGetTree(table.LogicalTypeName, indexSignature, out var tree))
            {
                continue;
            }

            var entries = new List<LorrovexIndexDirectoryEntry>();
            tree.ForEachEntry(entries.Add);
            foreach (var entry in entries)
            {
                // Empty catalog entries are dropped rather than copied.
                if (entry.Count == 0)
                    continue;

                var keySpan = _s._pagedIndexCatalog.Payload.Span.Slice(entry.KeyOffset, entry.KeyLength);
                // Keys that fail to decode are skipped, since the decoded value is the scratch
                // dictionary key.
                if (!LorrovexIndexPostingsV1WireCodec.TryReadIndexKey(keySpan, out _).IsSuccess(out var firstKey, out _))
                    continue;

                var indicesSpan = _s._pagedIndexCatalog.Payload.Span.Slice(
                    entry.IndicesByteOffset,
                    checked(entry.Count * sizeof(int)));
                var indices = new List<int>(entry.Count);
                // Example: catalog indices [20, 21, 22] with indexDelta -3 become [17, 18, 19],
                // stored as FromContiguous(17, 3).
                var raw = MemoryMarshal.Cast<byte, int>(indicesSpan);
                for (var i = 0; i < raw.Length; i++)
                    indices.Add(raw[i] + indexDelta);

                scratch[firstKey] = LorrovexIndexPostingBucket.TryDetectContiguousAscending(
                    CollectionsMarshal.AsSpan(indices),
                    out var start,
                    out var count)
                    ? LorrovexIndexPostingBucket.FromContiguous(start, count)
                    : LorrovexIndexPostingBucket.FromList(indices);
            }
        }
    }

    /// <summary>
    /// Hands the caller the posting ops queued by the last commit and starts a fresh list, so each
    /// op is returned once. With nothing queued it returns an empty list and leaves the field as it
    /// is.
    /// </summary>
    internal IReadOnlyList<LorrovexIndexPostingWalOp> ConsumeLastCommitIndexPostingWalOps()
    {
        if (_s._lastCommitIndexPostingWalOps.Count == 0)
            return [];

        var drained = _s._lastCommitIndexPostingWalOps.ToArray();
        _s._lastCommitIndexPostingWalOps = [];
        return drained;
    }

    /// <summary>
    /// Same drain pattern for per-type row-count deltas, keyed by schema type ordinal.
    /// </summary>
    internal IReadOnlyList<(ushort TypeOrdinal, long Delta)> ConsumeLastCommitTypeCardinalityWalDeltas()
    {
        if (_s._lastCommitTypeCardinalityWalDeltas.Count == 0)
            return [];

        var drained = _s._lastCommitTypeCardinalityWalDeltas.ToArray();
        _s._lastCommitTypeCardinalityWalDeltas = [];
        return drained;
    }

    /// <summary>
    /// Replays a logged batch of posting ops, in order, against the overlay. The first failing op
    /// stops the batch and returns its error; ops applied before it stay applied.
    /// </summary>
    internal Result ApplyWalIndexPostingDeltaBatch(ReadOnlySpan<byte> payload)
    {
        var parsed = LorrovexWalIndexPostingDeltaPayloadCodec.TryParse(payload);
        if (!parsed.IsSuccess(out var ops, out var parseError))
            return Result.Error(parseError);

        foreach (var op in ops)
        {
            var applyResult = op.Kind switch
            {
                LorrovexIndexPostingWalOpKind.AddToBucket => TryApplyIndexPostingWalAdd(op),
                LorrovexIndexPostingWalOpKind.AddContiguousRange => TryApplyIndexPostingWalAddContiguousRange(op),
                LorrovexIndexPostingWalOpKind.RemoveFromBucket => TryApplyIndexPostingWalRemove(op),
                LorrovexIndexPostingWalOpKind.PurgeFirstKeyBucket => TryApplyIndexPostingWalPurge(op),
                _ => Result.Error(new SimpleError(
                    "Unknown index posting WAL op kind.",
                    "MDB_WAL_PAYLOAD")),
            };
            if (applyResult.IsError(out var applyError))
                return Result.Error(applyError);
        }

        return Result.Success();
    }

    /// <summary>
    /// Replays per-type row-count deltas into the committed count array, creating it at schema size
    /// when absent. An ordinal past the array, or a result below zero, stops the batch with an
    /// error; earlier deltas stay applied. Example: count 10 with delta -4 becomes 6, while count 3
    /// with delta -4 fails.
    /// </summary>
    internal Result ApplyWalTypeCardinalityDeltaBatch(ReadOnlySpan<byte> payload)
    {
        var parsed = LorrovexWalTypeCardinalityDeltaPayloadCodec.TryParse(payload);
        if (!parsed.IsSuccess(out var deltas, out var parseError))
            return Result.Error(parseError);

        var store = _s;
        store._committedPhysicalCountBySchemaOrder ??= new ulong[_s._schema.Types.Length];
        foreach (var (typeOrdinal, delta) in deltas)
        {
            if (typeOrdinal >= _s._committedPhysicalCountBySchemaOrder.Length)
                return Result.Error(new SimpleError(
                    "Type cardinality WAL delta ordinal out of range.",
                    "MDB_TYPE_CARDINALITY"));

            // In checked context, an out-of-range cast or an overflowing sum throws instead of
            // wrapping.
            var next = checked((long)_s._committedPhysicalCountBySchemaOrder[typeOrdinal] + delta);
            if (next < 0)
                return Result.Error(new SimpleError(
                    "Type cardinality WAL delta underflow.",
                    "MDB_TYPE_CARDINALITY"));

            _s._committedPhysicalCountBySchemaOrder[typeOrdinal] = (ulong)next;
        }

        return Result.Success();
    }

    /// <summary>
    /// Replays a single-row add. It creates the overlay levels if needed and copies the catalog
    /// bucket into the overlay when the key is not there yet. It then appends the row only if the
    /// bucket lacks it, so replaying the same add twice leaves one posting. The bucket is not
    /// marked dirty here.
    /// </summary>
    private Result TryApplyIndexPostingWalAdd(LorrovexIndexPostingWalOp op)
    {
        if (!_s._postingOverlay.ByType.TryGetValue(op.LogicalTypeName, out var bySignature))
        {
            bySignature = new Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>(StringComparer.Ordinal);
            _s._postingOverlay.ByType[op.LogicalTypeName] = bySignature;
        }

        if (!bySignature.TryGetValue(op.IndexSignature, out var bucketsByFirstValue))
        {
            bucketsByFirstValue = new Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>(LorrovexCellValueStructuralComparer.Instance);
            bySignature[op.IndexSignature] = bucketsByFirstValue;
        }

        // Copying the catalog bucket first makes the add extend the catalog's postings instead of
        // replacing them with a one-row bucket.
        MaterializeOrderedOverlayFromCatalogIfPresent(
            op.LogicalTypeName,
            op.IndexSignature,
            op.FirstKey,
            bucketsByFirstValue);

        if (!bucketsByFirstValue.TryGetValue(op.FirstKey, out var bucket))
        {
            bucket = LorrovexIndexPostingBucket.FromList([]);
            bucketsByFirstValue[op.FirstKey] = bucket;
        }

        var mutable = bucket.EnsureMutableList();
        var indices = mutable.MutableIndicesList();
        bucketsByFirstValue[op.FirstKey] = mutable;
        if (!mutable.Contains(op.RowIndex))
            indices.Add(op.RowIndex);
        return Result.Success();
    }

    /// <summary>
    /// Replays a run add: op.RowIndex is the first row of the run and ContiguousCount its length. A
    /// count of zero or less is rejected as a bad payload.
    /// </summary>
    private Result TryApplyIndexPostingWalAddContiguousRange(LorrovexIndexPostingWalOp op)
    {
        if (op.ContiguousCount <= 0)
            return Result.Error(new SimpleError(
                "Index posting contiguous range count must be positive.",
                "MDB_WAL_PAYLOAD"));

        if (!_s._postingOverlay.ByType.TryGetValue(op.LogicalTypeName, out var bySignature))
        {
            bySignature = new Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>(StringComparer.Ordinal);
            _s._postingOverlay.ByType[op.LogicalTypeName] = bySignature;
        }

        if (!bySignature.TryGetValue(op.IndexSignature, out var bucketsByFirstValue))
        {
            bucketsByFirstValue = new Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>(LorrovexCellValueStructuralComparer.Instance);
            bySignature[op.IndexSignature] = bucketsByFirstValue;
        }

        // The descriptor is built from the signature alone.
        // AppendOrMergeContiguousOrderedPostingRun uses only its signature, for catalog copying
        // and dirty marking, so the cell index 0 and the empty segments are not read.
        _s.AppendOrMergeContiguousOrderedPostingRun(
            op.LogicalTypeName,
            new LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor(op.IndexSignature, 0, ImmutableArray<LorrovexLiveEngineState.SecondaryIndexSortSegment>.Empty),
            bucketsByFirstValue,
            op.FirstKey,
            op.RowIndex,
            op.ContiguousCount);
        return Result.Success();
    }

    /// <summary>
    /// Replays a first-key purge by hiding the bucket in the overlay.
    /// </summary>
    private Result TryApplyIndexPostingWalPurge(LorrovexIndexPostingWalOp op)
    {
        HideOrderedPostingBucket(op.LogicalTypeName, op.IndexSignature, op.FirstKey);
        return Result.Success();
    }

    /// <summary>
    /// Replays a single-row removal after copying the catalog bucket into the overlay. A key with
    /// no bucket in either place is a no-op success.
    /// </summary>
    private Result TryApplyIndexPostingWalRemove(LorrovexIndexPostingWalOp op)
    {
        var bucketsByFirstValue = EnsureOrderedPostingOverlay(op.LogicalTypeName, op.IndexSignature);
        MaterializeOrderedOverlayFromCatalogIfPresent(op.LogicalTypeName, op.IndexSignature, op.FirstKey, bucketsByFirstValue);
        if (!bucketsByFirstValue.TryGetValue(op.FirstKey, out var bucket))
            return Result.Success();

        var mutable = bucket.EnsureMutableList();
        bucketsByFirstValue[op.FirstKey] = mutable;
        mutable.Remove(op.RowIndex);
        return Result.Success();
    }

    /// <summary>
    /// Queues posting add ops for every row from firstNewRowIndex up to the next global row index.
    /// Adjacent rows with the same key merge into range ops through
    /// RecordOrExtendIndexPostingWalAdd.
    /// </summary>
    internal void RecordIndexPostingWalAddsForCommittedTxn(int firstNewRowIndex)
    {
        if (_s._deferSecondaryIndexMaintenanceDuringHydration || !HasAnySecondaryIndexes())
            return;

        for (var rowIndex = firstNewRowIndex; rowIndex < _s.NextGlobalRowIndex(); rowIndex++)
            RecordIndexPostingWalAddForRow(rowIndex);
    }

    /// <summary>Emit contiguous WAL posting ops for a batch, skipping O(N) <see cref="LorrovexRowRecord"/> materialization.</summary>
    internal bool TryRecordIndexPostingWalAddsForBatchInserts(
        LorrovexLivePendingTxnBuffer buffer,
        int firstNewRowIndex,
        int endNewRowIndex)
    {
        // Returns false, with no ops queued, whenever this batch shortcut does not apply. True
        // means range ops were queued for the whole new row span.
        if (_s._deferSecondaryIndexMaintenanceDuringHydration || !HasAnySecondaryIndexes())
            return false;

        // The scan accepts only batch inserts of a single logical type with at most one non-empty
        // cells batch. Any other shape returns false.
        string? logicalTypeName = null;
        ImmutableArray<ImmutableArray<LorrovexCellValue>> cellsRows = default;
        var cellsRowCount = 0;

        foreach (var entry in buffer.Inserts)
        {
            switch (entry)
            {
                case PendingInsertCellsBatch cellsBatch:
                    if (logicalTypeName is not null &&
                        !string.Equals(logicalTypeName, cellsBatch.Type, StringComparison.Ordinal))
                        return false;
                    logicalTypeName = cellsBatch.Type;
                    if (!cellsRows.IsDefaultOrEmpty)
                        return false;
                    cellsRows = cellsBatch.Rows;
                    cellsRowCount += cellsBatch.Rows.Length;
                    break;
                case PendingInsertRowBatchFromPkTemplates pkTemplates:
                    if (logicalTypeName is not null &&
                        !string.Equals(logicalTypeName, pkTemplates.Type, StringComparison.Ordinal))
                        return false;
                    logicalTypeName = pkTemplates.Type;
                    if (!cellsRows.IsDefaultOrEmpty)
                        return false;
                    // A PK-template batch is represented by one sample row: the first replacement
                    // PK as an Int32 cell, followed by cells 1 to 3 of the first template row.
                    var sampleTail = pkTemplates.CellRows[0];
                    var sample = ImmutableCollectionsMarshal.AsImmutableArray(
                    [
                        LorrovexCellValue.Int32(pkTemplates.FirstReplacementPk),
                        sampleTail[1],
                        sampleTail[2],
                        sampleTail[3],
                    ]);
                    cellsRows = ImmutableCollectionsMarshal.AsImmutableArray([sample]);
                    cellsRowCount += pkTemplates.RowCount;
                    break;
                // Per-row inserts and dense Int32 inserts cannot use this shortcut.
                case PendingInsertCells:
                case PendingInsertInt32Dense:
                    return false;
            }
        }

        // The batched row count must equal the span of new row indices, so the ops cover every new
        // row. Example: rows 500..599 (100 rows) must match 100 batched rows.
        var capturedRows = endNewRowIndex - firstNewRowIndex;
        if (logicalTypeName is null || cellsRowCount != capturedRows || cellsRows.IsDefaultOrEmpty)
            return false;
        // With several sample rows, all must resolve the same first key for every descriptor,
        // because one range op per signature is built from the first row's key.
        if (cellsRows.Length > 1 && !BatchRowsShareIndexKeys(logicalTypeName, cellsRows))
            return false;

        RecordIndexPostingWalAddsForContiguousRowBatch(logicalTypeName, firstNewRowIndex, capturedRows, cellsRows[0]);
        return true;
    }

    /// <summary>
    /// Queues one AddContiguousRange op per ordered descriptor, covering all rowCount rows from
    /// baseRowIndex, with the first key taken from the sample row.
    /// </summary>
    private void RecordIndexPostingWalAddsForContiguousRowBatch(
        string logicalTypeName,
        int baseRowIndex,
        int rowCount,
        ImmutableArray<LorrovexCellValue> sampleRowCells)
    {
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors))
            return;

        foreach (var descriptor in orderedDescriptors)
        {
            if (descriptor.FirstFieldCellIndex < 0 || descriptor.FirstFieldCellIndex >= sampleRowCells.Length)
                continue;
            // The key is resolved as TryResolveOrderedFirstKey does, including JSON paths.
            if (!TryResolveOrderedFirstKey(in descriptor, sampleRowCells, out var firstKey))
                continue;
            _s._lastCommitIndexPostingWalOps.Add(new LorrovexIndexPostingWalOp(
                LorrovexIndexPostingWalOpKind.AddContiguousRange,
                logicalTypeName,
                descriptor.IndexSignature,
                firstKey,
                baseRowIndex,
                rowCount));
        }
    }

    /// <summary>
    /// True when, under each descriptor, every row resolves the same first key as row 0, or no row
    /// resolves one. Keys compare structurally. A type with no descriptors passes.
    /// </summary>
    private bool BatchRowsShareIndexKeys(
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows)
    {
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors))
            return true;

        foreach (var descriptor in orderedDescriptors)
        {
            var hasFirst = TryResolveOrderedFirstKey(in descriptor, rows[0], out var firstKey);
            for (var i = 1; i < rows.Length; i++)
            {
                var has = TryResolveOrderedFirstKey(in descriptor, rows[i], out var key);
                if (has != hasFirst ||
                    (has && !LorrovexCellValueStructuralComparer.Instance.Equals(key, firstKey)))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Queues add ops for one row under each ordered descriptor of its type, using the cells as
    /// prepared for index comparison.
    /// </summary>
    internal void RecordIndexPostingWalAddForRow(int rowIndex)
    {
        var row = _s.GetVersionedRow(rowIndex);
        if (!_s._secondaryOrderedLookupByType.TryGetValue(row.LogicalTypeName, out var orderedDescriptors))
            return;

        var cells = _s.GetRowCellsForIndexCompare(rowIndex);
        foreach (var descriptor in orderedDescriptors)
        {
            if (descriptor.FirstFieldCellIndex < 0 || descriptor.FirstFieldCellIndex >= cells.Length)
                continue;
            if (!LorrovexLiveEngineState.TryResolveOrderedFirstKey(in descriptor, cells, out var firstKey))
                continue;

            RecordOrExtendIndexPostingWalAdd(
                row.LogicalTypeName,
                descriptor.IndexSignature,
                firstKey,
                rowIndex);
        }
    }

    /// <summary>
    /// Appends an add op, or grows the last queued op when it is an add for the same type,
    /// signature and key that ends right before this row. Example: a last op at row 40 with
    /// ContiguousCount 2 covers 40..41. Row 42 extends it to count 3 as AddContiguousRange, while
    /// row 45 starts a new AddToBucket op.
    /// </summary>
    private void RecordOrExtendIndexPostingWalAdd(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey,
        int rowIndex)
    {
        var lastIndex = _s._lastCommitIndexPostingWalOps.Count;
        if (lastIndex > 0)
        {
            var last = _s._lastCommitIndexPostingWalOps[lastIndex - 1];
            // Only the last queued op is examined, so interleaved keys or signatures start new
            // ops.
            if (last.Kind is LorrovexIndexPostingWalOpKind.AddToBucket or LorrovexIndexPostingWalOpKind.AddContiguousRange &&
                last.LogicalTypeName == logicalTypeName &&
                last.IndexSignature == indexSignature &&
                LorrovexCellValueStructuralComparer.Instance.Equals(last.FirstKey, firstKey) &&
                last.RowIndex + last.ContiguousCount == rowIndex)
            {
                _s._lastCommitIndexPostingWalOps[lastIndex - 1] = last with
                {
                    Kind = LorrovexIndexPostingWalOpKind.AddContiguousRange,
                    ContiguousCount = last.ContiguousCount + 1,
                };
                return;
            }
        }

        _s._lastCommitIndexPostingWalOps.Add(new LorrovexIndexPostingWalOp(
            LorrovexIndexPostingWalOpKind.AddToBucket,
            logicalTypeName,
            indexSignature,
            firstKey,
            rowIndex));
    }

    /// <summary>
    /// Removes a superseded row from its overlay buckets and queues matching RemoveFromBucket ops,
    /// so replay repeats the removal. The caller passes the cells the keys are resolved from.
    /// </summary>
    internal void RecordIndexPostingWalRemovesForSupersededRow(
        int rowIndex,
        ImmutableArray<LorrovexCellValue> cells)
    {
        if (_s._deferSecondaryIndexMaintenanceDuringHydration || !HasAnySecondaryIndexes())
            return;

        var row = _s.GetVersionedRow(rowIndex);
        if (!_s._secondaryOrderedLookupByType.TryGetValue(row.LogicalTypeName, out var orderedDescriptors))
            return;

        // The in-memory removal happens before the ops are queued, and both resolve keys from the
        // same cells.
        RemoveSecondaryOrderedRowIndexFromBuckets(row.LogicalTypeName, rowIndex, cells, orderedDescriptors);
        foreach (var descriptor in orderedDescriptors)
        {
            if (!LorrovexLiveEngineState.TryResolveOrderedFirstKey(in descriptor, cells, out var firstKey))
                continue;

            _s._lastCommitIndexPostingWalOps.Add(new LorrovexIndexPostingWalOp(
                LorrovexIndexPostingWalOpKind.RemoveFromBucket,
                row.LogicalTypeName,
                descriptor.IndexSignature,
                firstKey,
                rowIndex));
        }
    }

    /// <summary>
    /// For each descriptor, resolves the row's first key from the given cells and removes the row
    /// index from that bucket, then marks the bucket dirty. The catalog bucket is copied in first,
    /// so the removal applies to the full posting list. Signatures without an overlay slot are
    /// skipped.
    /// </summary>
    internal void RemoveSecondaryOrderedRowIndexFromBuckets(
        string logicalTypeName,
        int rowIndex,
        ImmutableArray<LorrovexCellValue> cells,
        ImmutableArray<LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor> descriptors)
    {
        if (!_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature))
            return;

        foreach (var descriptor in descriptors)
        {
            if (!bySignature.TryGetValue(descriptor.IndexSignature, out var bucketsByFirstValue))
                continue;
            if (!LorrovexLiveEngineState.TryResolveOrderedFirstKey(in descriptor, cells, out var firstKey))
                continue;
            MaterializeOrderedOverlayFromCatalogIfPresent(
                logicalTypeName,
                descriptor.IndexSignature,
                firstKey,
                bucketsByFirstValue);
            if (!bucketsByFirstValue.TryGetValue(firstKey, out var bucket))
                continue;

            var mutable = bucket.EnsureMutableList();
            bucketsByFirstValue[firstKey] = mutable;
            mutable.Remove(rowIndex);
            _s.MarkOrderedPostingBucketDirty(logicalTypeName, descriptor.IndexSignature, firstKey);
        }
    }

    /// <summary>
    /// Installs per-type row counts in schema order from a checkpoint and turns on delta tracking.
    /// RecordCommittedPhysicalCountDelta does nothing until this flag is set.
    /// </summary>
    internal void LoadCommittedPhysicalCountsFromCheckpoint(ReadOnlySpan<ulong> countsInSchemaOrder)
    {
        _s._committedPhysicalCountBySchemaOrder = countsInSchemaOrder.ToArray();
        _s._committedPhysicalCountsFromCheckpoint = true;
    }

    /// <summary>
    /// Recounts from the row lists rather than reading the cached count array.
    /// </summary>
    internal long GetCommittedPhysicalRowCountForCheckpoint(string logicalTypeName)
    {
        return GetCommittedPhysicalRowCountFromRows(logicalTypeName);
    }

    /// <summary>
    /// Counts the type's committed rows whose Xmax is 0 by scanning its whole row-index list. An
    /// unknown type counts 0.
    /// </summary>
    private long GetCommittedPhysicalRowCountFromRows(string logicalTypeName)
    {
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var indices))
            return 0;

        long count = 0;
        foreach (var rowIndex in indices)
        {
            if (_s.GetVersionedRow(rowIndex).Xmax == 0)
                count++;
        }

        return count;
    }

    /// <summary>
    /// Records a row-count change for the commit's WAL and applies it to the count array, but only
    /// after checkpoint counts are loaded. During WAL replay (_walReplayDepth above 0) the delta is
    /// queued and the array is left unchanged.
    /// </summary>
    internal void RecordCommittedPhysicalCountDelta(string logicalTypeName, long delta)
    {
        if (delta == 0 || !_s._committedPhysicalCountsFromCheckpoint)
            return;

        var typeOrdinal = TryGetSchemaTypeOrdinal(logicalTypeName);
        if (typeOrdinal < 0)
            return;

        // The ordinal is narrowed to ushort for the WAL record.
        _s._lastCommitTypeCardinalityWalDeltas.Add(((ushort)typeOrdinal, delta));
        if (_s._walReplayDepth == 0)
        {
            ApplyCommittedPhysicalCountDeltaToArray(typeOrdinal, delta);
        }
    }

    /// <summary>
    /// Adds a delta to one type's count. A result below zero throws instead of wrapping the
    /// unsigned count.
    /// </summary>
    private void ApplyCommittedPhysicalCountDeltaToArray(int typeOrdinal, long delta)
    {
        var next = checked((long)_s._committedPhysicalCountBySchemaOrder![typeOrdinal] + delta);
        if (next < 0)
            throw new InvalidOperationException("Committed physical row count underflow.");
        _s._committedPhysicalCountBySchemaOrder[typeOrdinal] = (ulong)next;
    }

    /// <summary>
    /// Returns the type's position in schema order, or -1 when no type has that name. Names compare
    /// with ordinal string equality.
    /// </summary>
    private int TryGetSchemaTypeOrdinal(string logicalTypeName)
    {
        var i = 0;
        foreach (var type in _s._schema.Types)
        {
            if (type.LogicalTypeName == logicalTypeName)
                return i;
            i++;
        }

        return -1;
    }

    /// <summary>
    /// Reads the cached count when the array exists and covers the type; otherwise it recounts from
    /// the row lists.
    /// </summary>
    internal long GetCommittedPhysicalRowCount(string logicalTypeName)
    {
        if (_s._committedPhysicalCountBySchemaOrder is not null)
        {
            var ordinal = TryGetSchemaTypeOrdinal(logicalTypeName);
            if (ordinal >= 0 && ordinal < _s._committedPhysicalCountBySchemaOrder.Length)
                return checked((long)_s._committedPhysicalCountBySchemaOrder[ordinal]);
        }

        return GetCommittedPhysicalRowCountFromRows(logicalTypeName);
    }

    /// <summary>
    /// Gets or creates the byte-keyed primary-key map for a type.
    /// </summary>
    internal LorrovexPrimaryKeyRowIndexMap EnsurePrimaryKeyRowIndexMap(string logicalTypeName)
    {
        if (!_s._primaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var map))
        {
            map = new LorrovexPrimaryKeyRowIndexMap();
            _s._primaryKeyRowIndexByType[logicalTypeName] = map;
        }

        return map;
    }

    /// <summary>
    /// Gets or creates the Int32 primary-key map. capacityHint presizes a new map, or grows an
    /// existing one when the hint exceeds its count.
    /// </summary>
    internal Dictionary<int, int> EnsureInt32PrimaryKeyRowIndexMap(string logicalTypeName, int capacityHint = 0)
    {
        if (!_s._int32PrimaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var map))
        {
            map = capacityHint > 0 ? new Dictionary<int, int>(capacityHint) : [];
            _s._int32PrimaryKeyRowIndexByType[logicalTypeName] = map;
            return map;
        }

        if (capacityHint > map.Count)
            map.EnsureCapacity(capacityHint);

        return map;
    }

    /// <summary>
    /// Empties every primary-key map but keeps the map objects registered per type.
    /// </summary>
    internal void ClearPrimaryKeyRowIndexMaps()
    {
        foreach (var map in _s._primaryKeyRowIndexByType.Values)
            map.Clear();
        foreach (var map in _s._int32PrimaryKeyRowIndexByType.Values)
            map.Clear();
    }

    /// <summary>
    /// Maps a primary key to a row. A 4-byte key is also decoded into the Int32 map, so both maps
    /// answer for keys of that width.
    /// </summary>
    internal void SetPrimaryKeyRowIndex(string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes, int rowIndex)
    {
        EnsurePrimaryKeyRowIndexMap(logicalTypeName).Set(primaryKeyBytes, rowIndex);
        if (primaryKeyBytes.Length == 4)
        {
            var int32Map = EnsureInt32PrimaryKeyRowIndexMap(logicalTypeName);
            int32Map[LorrovexInt32PrimaryKeyBytes.Read(primaryKeyBytes)] = rowIndex;
        }
    }

    /// <summary>
    /// Removes the key from the byte map, creating that map if missing. The Int32 map is touched
    /// only for a 4-byte key and only when the map exists.
    /// </summary>
    internal void RemovePrimaryKeyRowIndex(string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes)
    {
        EnsurePrimaryKeyRowIndexMap(logicalTypeName).Remove(primaryKeyBytes);
        if (primaryKeyBytes.Length == 4 &&
            _s._int32PrimaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var int32Map))
        {
            int32Map.Remove(LorrovexInt32PrimaryKeyBytes.Read(primaryKeyBytes));
        }
    }

    /// <summary>
    /// Removes PK entries that point at any of the given rows from both maps. Lookup is by row
    /// index, so the caller needs no keys.
    /// </summary>
    internal void RemovePrimaryKeyRowIndicesBatch(string logicalTypeName, List<int> rowIndices)
    {
        if (rowIndices.Count == 0)
            return;

        var removing = new HashSet<int>(rowIndices.Count);
        foreach (var idx in rowIndices)
            removing.Add(idx);

        EnsurePrimaryKeyRowIndexMap(logicalTypeName).RemoveByRowIndices(removing);
        RemoveInt32PrimaryKeyEntriesByRowIndices(logicalTypeName, removing);
    }

    /// <summary>
    /// Drops PK entries for purged rows. A range uses the byte map's range removal plus a value
    /// scan of the Int32 map; a list goes through the batch removal.
    /// </summary>
    private void RemovePrimaryKeyRowIndicesForPurge(
        string logicalTypeName,
        LorrovexBulkDeleteIndexPrefixPurge purge)
    {
        if (purge.RowCount == 0)
            return;

        if (purge.IsContiguousRange)
        {
            EnsurePrimaryKeyRowIndexMap(logicalTypeName)
                .RemoveByContiguousRowIndexRange(purge.ContiguousRangeStart, purge.ContiguousRangeCount);

            if (_s._int32PrimaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var int32Map) && int32Map.Count > 0)
            {
                var start = purge.ContiguousRangeStart;
                var endExclusive = start + purge.ContiguousRangeCount;
                // Example: range start 100, count 5 removes every key whose row is 100..104.
                var keysToRemove = new List<int>();
                foreach (var kv in int32Map)
                {
                    if (kv.Value >= start && kv.Value < endExclusive)
                        keysToRemove.Add(kv.Key);
                }

                foreach (var key in keysToRemove)
                    int32Map.Remove(key);
            }

            return;
        }

        RemovePrimaryKeyRowIndicesBatch(logicalTypeName, purge.RowIndices);
    }

    /// <summary>
    /// The Int32 map is keyed by PK while the caller supplies row indices, so the whole map is
    /// scanned by value.
    /// </summary>
    private void RemoveInt32PrimaryKeyEntriesByRowIndices(string logicalTypeName, HashSet<int> rowIndices)
    {
        if (!_s._int32PrimaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var int32Map) ||
            int32Map.Count == 0 ||
            rowIndices.Count == 0)
            return;

        var keysToRemove = new List<int>();
        foreach (var kv in int32Map)
        {
            if (rowIndices.Contains(kv.Value))
                keysToRemove.Add(kv.Key);
        }

        foreach (var key in keysToRemove)
            int32Map.Remove(key);
    }

    /// <summary>
    /// Rebuilds both PK maps from the committed row lists. Per type it tries persisted
    /// leading-Int32 keys, then keys read from the mapped slab, then encoding each row. A type with
    /// a leading non-nullable Int32 PK, active deferred rows and a mapped source is left unmapped
    /// when both fast paths fail, so its rows are not decoded here.
    /// </summary>
    internal void RebuildPrimaryKeyRowIndexMaps()
    {
        ClearPrimaryKeyRowIndexMaps();
        // Persisted maps are loaded once for all types. The result is null when the payload is
        // absent or does not parse.
        var persisted = TryLoadPersistedLeadingInt32PrimaryKeyMaps();
        foreach (var pair in _s._logicalTypeToCommittedRowIndices)
        {
            var type = _s.FindType(pair.Key);
            if (type is null)
                continue;
            if (TryInstallPersistedLeadingInt32PrimaryKeys(type, pair.Value, persisted))
                continue;
            if (TryRebuildLeadingInt32PrimaryKeysFromMappedSlab(type, pair.Value))
                continue;

            if (_s._virtualDeferredRowsActive &&
                _s._mappedForDeferredDecode is not null &&
                type.IsLeadingNonNullableInt32PrimaryKey())
            {
                continue;
            }

            var pkMap = EnsurePrimaryKeyRowIndexMap(pair.Key);
            var int32Map = type.IsLeadingNonNullableInt32PrimaryKey()
                ? EnsureInt32PrimaryKeyRowIndexMap(pair.Key)
                : null;
            foreach (var rowIndex in pair.Value)
            {
                var cells = _s.GetRowCells(rowIndex);
                // Rows whose key fails to encode are left out of both maps.
                if (LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells).IsSuccess(out var keyBytes, out _))
                {
                    pkMap.Set(keyBytes, rowIndex);
                    // Only a non-null Int32 first cell enters the Int32 map.
                    if (int32Map is not null && cells.Length > 0 &&
                        cells[0].WireType == ValmeDorType.Int32 &&
                        !cells[0].IsNull)
                    {
                        int32Map[cells[0].GetInt32()] = rowIndex;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Parses the mapped deferred source's persisted PK payload into per-type key arrays. Any
    /// failure gives null, so callers fall back to the other rebuild paths.
    /// </summary>
    private Dictionary<string, int[]>? TryLoadPersistedLeadingInt32PrimaryKeyMaps()
    {
        var payload = _s._mappedForDeferredDecode?.PrimaryKeyMapsPayload;
        if (payload is not { Length: > 0 })
            return null;

        return LorrovexLeadingInt32PrimaryKeyMapsV1WireCodec.TryLoad(payload.Value.Span)
            .IsSuccess(out var maps, out _)
            ? maps
            : null;
    }

    /// <summary>
    /// Uses persisted keys only when deferred virtual rows are active and the type has a leading
    /// non-nullable Int32 PK with stored keys. The key count must also equal the type's virtual
    /// committed range. A mismatch returns false, so keys are installed only against a range of the
    /// same size.
    /// </summary>
    private bool TryInstallPersistedLeadingInt32PrimaryKeys(
        LorrovexTypeDescriptor type,
        List<int> rowIndices,
        Dictionary<string, int[]>? persisted)
    {
        if (persisted is null ||
            !_s._virtualDeferredRowsActive ||
            !type.IsLeadingNonNullableInt32PrimaryKey() ||
            !persisted.TryGetValue(type.LogicalTypeName, out var keys) ||
            !_s.TryGetVirtualCommittedRange(type.LogicalTypeName, out var start, out var count) ||
            keys.Length != count)
        {
            return false;
        }

        InstallLeadingInt32PrimaryKeys(type.LogicalTypeName, keys, start, count, rowIndices);
        return true;
    }

    /// <summary>
    /// Installs keys[i] for row virtualStart + i across the virtual range. It then reads the Int32
    /// first cell of each committed row outside that range and adds those keys too. Example:
    /// virtualStart 0, count 3 and keys [7, 8, 9] map 7 to 0, 8 to 1 and 9 to 2.
    /// </summary>
    private void InstallLeadingInt32PrimaryKeys(
        string logicalTypeName,
        int[] keys,
        int virtualStart,
        int virtualCount,
        List<int> rowIndices)
    {
        var pkMap = EnsurePrimaryKeyRowIndexMap(logicalTypeName);
        var int32Map = EnsureInt32PrimaryKeyRowIndexMap(logicalTypeName, virtualCount);
        Span<byte> keyBuf = stackalloc byte[4];
        var virtualEnd = virtualStart + virtualCount;
        for (var i = 0; i < virtualCount; i++)
        {
            var rowIndex = virtualStart + i;
            var key = keys[i];
            LorrovexInt32PrimaryKeyBytes.Write(key, keyBuf);
            pkMap.Set(keyBuf, rowIndex);
            int32Map[key] = rowIndex;
        }

        // Rows inside the virtual range were just installed from keys, so only rows outside it are
        // read.
        foreach (var rowIndex in rowIndices)
        {
            if (rowIndex >= virtualStart && rowIndex < virtualEnd)
                continue;
            var cells = _s.GetRowCells(rowIndex);
            if (cells.Length == 0)
                continue;
            int key;
            if (cells[0].WireType != ValmeDorType.Int32)
                continue;
            if (cells[0].IsNull)
                continue;
            key = cells[0].GetInt32();
            LorrovexInt32PrimaryKeyBytes.Write(key, keyBuf);
            pkMap.Set(keyBuf, rowIndex);
            int32Map[key] = rowIndex;
        }
    }

    /// <summary>
    /// Reads a type's leading Int32 keys from the mapped source into an array sized to the virtual
    /// committed range. If that fails and the source reports a different positive row count, it
    /// retries with that size. Installation then covers the smaller of the two counts.
    /// </summary>
    private bool TryRebuildLeadingInt32PrimaryKeysFromMappedSlab(
        LorrovexTypeDescriptor type,
        List<int> rowIndices)
    {
        if (!_s._virtualDeferredRowsActive ||
            _s._mappedForDeferredDecode is null ||
            rowIndices.Count == 0 ||
            !type.IsLeadingNonNullableInt32PrimaryKey() ||
            !_s.TryGetVirtualCommittedRange(type.LogicalTypeName, out var start, out var count) ||
            count == 0)
        {
            return false;
        }

        var keys = new int[count];
        if (_s._mappedForDeferredDecode.TryFillLeadingInt32PrimaryKeys(type.LogicalTypeName, keys).IsError(out _))
        {
            if (_s._mappedForDeferredDecode.TryGetCommittedRowCountQuick(type.LogicalTypeName).IsSuccess(out var bundleRows, out _) &&
                bundleRows > 0 &&
                bundleRows != count)
            {
                keys = new int[bundleRows];
                if (_s._mappedForDeferredDecode.TryFillLeadingInt32PrimaryKeys(type.LogicalTypeName, keys).IsError(out _))
                    return false;
            }
            else
            {
                return false;
            }
        }

        // Example: a virtual range of 100 and a retry with 80 rows installs 80 keys for rows
        // start..start+79.
        var installed = Math.Min(keys.Length, count);
        InstallLeadingInt32PrimaryKeys(type.LogicalTypeName, keys, start, installed, rowIndices);
        return true;
    }

    /// <summary>
    /// Reports the Int32 map size for a type, or 0 when it has none.
    /// </summary>
    internal int DebugInt32PrimaryKeyMapCount(string logicalTypeName)
    {
        if (!_s._int32PrimaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var int32Map))
            return 0;

        return int32Map.Count;
    }

    /// <summary>
    /// Builds PK maps on demand while deferred virtual rows are active. It returns early when an
    /// earlier build already covered every virtual row. Otherwise it ensures row lists for every
    /// schema type, rebuilds the maps, and sets the ready flag only when coverage is now complete.
    /// </summary>
    internal void EnsureDeferredPrimaryKeyMaps()
    {
        if (!_s._virtualDeferredRowsActive)
            return;
        if (_s._deferredPrimaryKeyMapsReady && DeferredInt32PrimaryKeyMapsCoverVirtualRows())
            return;

        foreach (var type in _s._schema.Types)
            _s.EnsureCommittedRowIndicesList(type.LogicalTypeName);

        RebuildPrimaryKeyRowIndexMaps();
        _s._deferredPrimaryKeyMapsReady = DeferredInt32PrimaryKeyMapsCoverVirtualRows();
    }

    /// <summary>
    /// True when, for each type with a leading non-nullable Int32 PK and a non-empty virtual range,
    /// the Int32 map holds at least as many entries as the range has rows. Other types are ignored.
    /// </summary>
    internal bool DeferredInt32PrimaryKeyMapsCoverVirtualRows()
    {
        foreach (var type in _s._schema.Types)
        {
            if (!type.IsLeadingNonNullableInt32PrimaryKey() ||
                !_s.TryGetVirtualCommittedRange(type.LogicalTypeName, out _, out var count) ||
                count == 0)
                continue;

            if (!_s._int32PrimaryKeyRowIndexByType.TryGetValue(type.LogicalTypeName, out var int32Map) ||
                int32Map.Count < count)
                return false;
        }

        return true;
    }

    /// <summary>
    /// True when deferred virtual rows are active and the type has a leading non-nullable Int32 PK.
    /// </summary>
    internal bool MustNotLinearScanDeferredInt32PrimaryKey(LorrovexTypeDescriptor type)
    {
        return _s._virtualDeferredRowsActive && type.IsLeadingNonNullableInt32PrimaryKey();
    }

    /// <summary>
    /// Looks up a row by encoded PK. On a miss while deferred maps are not ready, it builds them
    /// once and retries; otherwise a miss returns false.
    /// </summary>
    internal bool TryGetPrimaryKeyRowIndex(string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes, out int rowIndex)
    {
        rowIndex = -1;
        if (_s._primaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var pkMap) &&
            pkMap.TryGetValue(primaryKeyBytes, out rowIndex))
            return true;

        if (!_s._virtualDeferredRowsActive || _s._deferredPrimaryKeyMapsReady)
            return false;

        EnsureDeferredPrimaryKeyMaps();
        return _s._primaryKeyRowIndexByType.TryGetValue(logicalTypeName, out pkMap) &&
               pkMap.TryGetValue(primaryKeyBytes, out rowIndex);
    }

    /// <summary>
    /// Looks up a row by Int32 PK. It tries the Int32 map, then the map again after building
    /// deferred maps, and finally the byte map with the key encoded as 4 bytes, which finds keys
    /// present only there.
    /// </summary>
    internal bool TryGetPrimaryKeyRowIndexFromInt32(string logicalTypeName, int key, out int rowIndex)
    {
        if (_s._int32PrimaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var int32Map) &&
            int32Map.TryGetValue(key, out rowIndex))
            return true;

        if (_s._virtualDeferredRowsActive && !_s._deferredPrimaryKeyMapsReady)
        {
            EnsureDeferredPrimaryKeyMaps();
            if (_s._int32PrimaryKeyRowIndexByType.TryGetValue(logicalTypeName, out int32Map) &&
                int32Map.TryGetValue(key, out rowIndex))
                return true;
        }

        Span<byte> keyBuf = stackalloc byte[4];
        LorrovexInt32PrimaryKeyBytes.Write(key, keyBuf);
        return TryGetPrimaryKeyRowIndex(logicalTypeName, keyBuf, out rowIndex);
    }

    /// <summary>
    /// Reads one Int32 cell of the row with the given PK when that row is visible at the snapshot.
    /// It prefers the live mutation store, testing xmin and xmax there. Otherwise it reads the row
    /// head, materializing deferred slab cells first.
    /// </summary>
    internal bool TryReadInt32CellByInt32PrimaryKey(
        string logicalTypeName,
        int primaryKey,
        int cellIndex,
        ulong readSnapshotTxnId,
        out int value)
    {
        value = 0;
        if (!TryGetPrimaryKeyRowIndexFromInt32(logicalTypeName, primaryKey, out var rowIndex))
            return false;

        // The unsigned cast turns a negative index into a large value, so one compare checks both
        // bounds.
        if (!_s._virtualDeferredRowsActive &&
            (uint)rowIndex < (uint)_s.LiveMutationCount &&
            _s.LiveMutationStore.TryGetInt32Cell(rowIndex, cellIndex, out value, out var xmin, out var xmax))
        {
            // Visible means created at or before the snapshot and either not deleted or deleted
            // after it. Example: xmin 5, xmax 9 is visible at snapshot 8 but not at 9.
            return xmin <= readSnapshotTxnId && (xmax == 0 || readSnapshotTxnId < xmax);
        }

        var head = _s.GetVersionedRow(rowIndex);
        if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
            return false;

        // A deferred shell has no decoded cells yet, so the head is read again after
        // materialization.
        if (head.IsDeferredSlabShell)
        {
            _s.EnsureRowCellsMaterialized(rowIndex);
            head = _s.GetVersionedRow(rowIndex);
        }

        return LorrovexLiveEngineState.TryReadVisibleInt32Cell(in head, cellIndex, out value);
    }

    /// <summary>
    /// Counts PKs in [lo, hi) whose row is visible and whose Int32 cell at lessThanCellIndex is
    /// below lessThanExclusive. Without deferred rows and with an Int32 map, it tries a dense row
    /// scan and then a per-key map walk. Otherwise it reads each key through
    /// TryReadInt32CellByInt32PrimaryKey.
    /// </summary>
    internal Result<long> TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThan(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        int lessThanCellIndex,
        int lessThanExclusive,
        ulong readSnapshotTxnId)
    {
        // An empty or inverted range counts zero.
        if (hiExclusive <= loInclusive)
            return Result.Success(0L);

        long count = 0;
        if (!_s._virtualDeferredRowsActive &&
            _s._int32PrimaryKeyRowIndexByType.TryGetValue(logicalTypeName, out var int32Map))
        {
            var keySpan = hiExclusive - loInclusive;
            // Dense path: when the first and last keys map to rows exactly keySpan-1 apart, the
            // rows between are scanned in order without per-key lookups. Example: keys 10..19 at
            // rows 200 and 209 scan rows 200..209.
            if (keySpan > 1 &&
                int32Map.TryGetValue(loInclusive, out var firstRow) &&
                int32Map.TryGetValue(hiExclusive - 1, out var lastRow) &&
                lastRow == firstRow + (keySpan - 1) &&
                (uint)firstRow < (uint)_s.LiveMutationCount &&
                (uint)lastRow < (uint)_s.LiveMutationCount)
            {
                var allVisible = true;
                for (var rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
                {
                    if (!_s.LiveMutationStore.TryGetInt32Cell(rowIndex, lessThanCellIndex, out var cellValue, out var xmin, out var xmax) ||
                        xmin > readSnapshotTxnId ||
                        (xmax != 0 && readSnapshotTxnId >= xmax))
                    {
                        allVisible = false;
                        break;
                    }

                    if (cellValue < lessThanExclusive)
                        count++;
                }

                // Any unreadable or invisible row discards the dense result; count is reset and
                // the per-key walk counts again from scratch.
                if (allVisible)
                    return Result.Success(count);
                count = 0;
            }

            for (var pk = loInclusive; pk < hiExclusive; pk++)
            {
                if (int32Map.TryGetValue(pk, out var rowIndex) &&
                    (uint)rowIndex < (uint)_s.LiveMutationCount &&
                    _s.LiveMutationStore.TryGetInt32Cell(rowIndex, lessThanCellIndex, out var cellValue, out var xmin, out var xmax) &&
                    xmin <= readSnapshotTxnId &&
                    (xmax == 0 || readSnapshotTxnId < xmax) &&
                    cellValue < lessThanExclusive)
                {
                    count++;
                }
            }

            return Result.Success(count);
        }

        // With deferred rows or no Int32 map, each key goes through the general lookup, which may
        // build deferred maps on first use.
        for (var pk = loInclusive; pk < hiExclusive; pk++)
        {
            if (TryReadInt32CellByInt32PrimaryKey(logicalTypeName, pk, lessThanCellIndex, readSnapshotTxnId, out var cellValue) &&
                cellValue < lessThanExclusive)
            {
                count++;
            }
        }

        return Result.Success(count);
    }

    /// <summary>
    /// Maps consecutive PKs to consecutive rows in both maps, firstPk + i to baseRowIndex + i.
    /// Example: firstPk 1000, base 50, count 3 maps 1000 to 50, 1001 to 51 and 1002 to 52.
    /// </summary>
    internal void RegisterContiguousInt32PrimaryKeyBlock(string logicalTypeName, int firstPk, int baseRowIndex, int rowCount)
    {
        if (rowCount <= 0)
            return;

        var pkMap = EnsurePrimaryKeyRowIndexMap(logicalTypeName);
        var int32Map = EnsureInt32PrimaryKeyRowIndexMap(logicalTypeName);
        Span<byte> keyBuf = stackalloc byte[4];
        for (var i = 0; i < rowCount; i++)
        {
            var key = firstPk + i;
            LorrovexInt32PrimaryKeyBytes.Write(key, keyBuf);
            pkMap.Set(keyBuf, baseRowIndex + i);
            int32Map[key] = baseRowIndex + i;
        }
    }

    /// <summary>
    /// Adds one row to each descriptor's bucket for its first key without sorting, and marks the
    /// bucket dirty so finalization sorts it later. The overlay must admit each key before the add.
    /// A refusal ends processing of this row without an error.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal void AppendSecondaryOrderedRowIndexUnsorted(
        string logicalTypeName,
        int rowIndex,
        ImmutableArray<LorrovexCellValue> cells)
    {
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty)
            return;
        // Types without overlay slots are skipped; BuildSecondaryFirstFieldLookupDescriptors and
        // catalog import create those slots.
        if (!_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature))
            return;

        foreach (var descriptor in orderedDescriptors)
        {
            if (descriptor.FirstFieldCellIndex < 0 || descriptor.FirstFieldCellIndex >= cells.Length)
                continue;
            if (!bySignature.TryGetValue(descriptor.IndexSignature, out var bucketsByFirstValue))
                continue;
            if (!TryResolveOrderedFirstKey(in descriptor, cells, out var firstKey))
                continue;

            _s.MaterializeOrderedOverlayFromCatalogIfPresent(logicalTypeName, descriptor.IndexSignature, firstKey, bucketsByFirstValue);
            var keyAlreadyPresent = bucketsByFirstValue.ContainsKey(firstKey);
            // Admission is told whether the key already has an overlay entry, and whether WAL
            // replay or deferred hydration is running.
            var admitted = _s._postingOverlay.TryAdmitDirtyFirstKey(
                keyAlreadyPresent,
                _s._walReplayDepth > 0 || _s._deferSecondaryIndexMaintenanceDuringHydration);
            // A refused admission returns at once, so descriptors later in the list also miss this
            // row.
            if (admitted.IsError(out _))
                return;

            if (!bucketsByFirstValue.TryGetValue(firstKey, out var bucket))
            {
                bucket = LorrovexIndexPostingBucket.FromList([]);
                bucketsByFirstValue[firstKey] = bucket;
            }

            var mutable = bucket.EnsureMutableList();
            bucketsByFirstValue[firstKey] = mutable;
            mutable.MutableIndicesList().Add(rowIndex);
            MarkOrderedPostingBucketDirty(logicalTypeName, descriptor.IndexSignature, firstKey);
        }
    }

    /// <summary>
    /// Dirty keys name buckets changed since the last finalize. FinalizeDirtyOrderedPostingBuckets
    /// sorts and compacts them.
    /// </summary>
    internal void MarkOrderedPostingBucketDirty(string logicalTypeName, string indexSignature, LorrovexCellValue firstKey)
    {
        _s._dirtyOrderedPostingBuckets.Add(new LorrovexLiveEngineState.OrderedPostingBucketKey(logicalTypeName, indexSignature, firstKey));
    }

    internal bool IsOrderedPostingBucketDirty(string logicalTypeName, string indexSignature, LorrovexCellValue firstKey)
    {
        return _s._dirtyOrderedPostingBuckets.Contains(new LorrovexLiveEngineState.OrderedPostingBucketKey(logicalTypeName, indexSignature, firstKey));
    }

    /// <summary>
    /// Sorts and compacts every dirty bucket, then empties the dirty set.
    /// </summary>
    internal void FinalizeDirtyOrderedPostingBuckets()
    {
        if (_s._dirtyOrderedPostingBuckets.Count == 0)
            return;

        foreach (var key in _s._dirtyOrderedPostingBuckets)
            FinalizeOrderedPostingBucket(key.LogicalTypeName, key.IndexSignature, key.FirstKey);

        _s._dirtyOrderedPostingBuckets.Clear();
    }

    /// <summary>
    /// Finalizes one bucket after finding it and its descriptor. If either is missing, or the
    /// bucket has at most one row, it is left as is.
    /// </summary>
    internal void FinalizeOrderedPostingBucket(string logicalTypeName, string indexSignature, LorrovexCellValue firstKey)
    {
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty ||
            !_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature) ||
            !bySignature.TryGetValue(indexSignature, out var bucketsByFirstValue) ||
            !bucketsByFirstValue.TryGetValue(firstKey, out var bucket))
            return;

        if (bucket.Count <= 1)
            return;

        if (!TryResolveOrderedDescriptorBySignature(orderedDescriptors, indexSignature, out var descriptor))
            return;

        TryFinalizeMutablePostingBucket(bucketsByFirstValue, firstKey, bucket, descriptor);
    }

    /// <summary>
    /// Puts a list bucket in index order using the descriptor's sort segments, then replaces it
    /// with a range bucket when the sorted indices ascend by one. Example: [7, 5, 6] that sorts by
    /// cell values to [5, 6, 7] becomes FromContiguous(5, 3); sorting to [6, 5, 7] keeps a list.
    /// </summary>
    internal void TryFinalizeMutablePostingBucket(
        Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket> bucketsByFirstValue,
        LorrovexCellValue firstKey,
        LorrovexIndexPostingBucket bucket,
        LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor descriptor)
    {
        if (bucket.IsContiguous || bucket.Count <= 1)
            return;

        var indices = bucket.EnsureMutableList().MutableIndicesList();
        if (indices.Count > 1)
        {
            var comparer = new LorrovexLiveEngineState.SecondaryOrderedRowIndexComparer(_s, descriptor.SortSegments);
            // A linear pre-check skips the sort for buckets whose rows already compare in order.
            var alreadySorted = true;
            for (var i = 1; i < indices.Count; i++)
            {
                if (comparer.Compare(indices[i - 1], indices[i]) > 0)
                {
                    alreadySorted = false;
                    break;
                }
            }

            if (!alreadySorted)
                indices.Sort(comparer);
        }

        if (LorrovexIndexPostingBucket.TryDetectContiguousAscending(
                CollectionsMarshal.AsSpan(indices),
                out var start,
                out var count))
        {
            bucketsByFirstValue[firstKey] = LorrovexIndexPostingBucket.FromContiguous(start, count);
        }
    }

    /// <summary>
    /// Finalizes every overlay bucket of every type that has descriptors, dirty or not, after
    /// clearing the dirty set.
    /// </summary>
    internal void SortAllSecondaryOrderedBuckets()
    {
        _s._dirtyOrderedPostingBuckets.Clear();
        foreach (var typeEntry in _s._postingOverlay.ByType)
        {
            if (!_s._secondaryOrderedLookupByType.TryGetValue(typeEntry.Key, out var orderedDescriptors) ||
                orderedDescriptors.IsDefaultOrEmpty)
                continue;

            foreach (var signatureEntry in typeEntry.Value)
            {
                if (!TryResolveOrderedDescriptorBySignature(orderedDescriptors, signatureEntry.Key, out var descriptor))
                    continue;

                var bucketsByFirstValue = signatureEntry.Value;
                // ToArray takes snapshots of the entries, since finalization can replace them in
                // the dictionary.
                foreach (var bucketEntry in bucketsByFirstValue.ToArray())
                    TryFinalizeMutablePostingBucket(bucketsByFirstValue, bucketEntry.Key, bucketEntry.Value, descriptor);
            }
        }
    }

    /// <summary>
    /// Linear search of the descriptors for an exact signature string.
    /// </summary>
    internal static bool TryResolveOrderedDescriptorBySignature(
        ImmutableArray<LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor> descriptors,
        string indexSignature,
        out LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor descriptor)
    {
        foreach (var candidate in descriptors)
        {
            if (candidate.IndexSignature == indexSignature)
            {
                descriptor = candidate;
                return true;
            }
        }

        descriptor = default;
        return false;
    }

    /// <summary>
    /// Compares two rows segment by segment, resolving JSON paths where set. It returns the first
    /// non-zero result, negated for descending segments. For a JSON-path segment the left cell's
    /// wire type is used instead of the segment's.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static int CompareCellsBySortSegments(
        ImmutableArray<LorrovexLiveEngineState.SecondaryIndexSortSegment> segments,
        ImmutableArray<LorrovexCellValue> left,
        ImmutableArray<LorrovexCellValue> right)
    {
        foreach (var segment in segments)
        {
            var leftCell = ResolveSortSegmentCell(left, in segment);
            var rightCell = ResolveSortSegmentCell(right, in segment);
            var cmp = CompareNullableSegment(
                string.IsNullOrEmpty(segment.JsonPath) ? segment.WireType : leftCell.WireType,
                in leftCell,
                in rightCell);
            if (segment.Direction == LorrovexIndexSortDirection.Descending)
                cmp = -cmp;
            if (cmp != 0)
                return cmp;
        }

        return 0;
    }

    /// <summary>
    /// Resolves the key a row is filed under: the first field's cell, or the value at the first
    /// segment's JSON path when one is set.
    /// </summary>
    internal static bool TryResolveOrderedFirstKey(
        in LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor descriptor,
        ImmutableArray<LorrovexCellValue> cells,
        out LorrovexCellValue key)
    {
        var jsonPath = descriptor.SortSegments.IsDefaultOrEmpty ? null : descriptor.SortSegments[0].JsonPath;
        return LorrovexIndexKeyResolver.TryResolve(cells, descriptor.FirstFieldCellIndex, jsonPath, out key);
    }

    /// <summary>
    /// Returns a default cell when the value cannot be resolved.
    /// </summary>
    internal static LorrovexCellValue ResolveSortSegmentCell(
        ImmutableArray<LorrovexCellValue> cells,
        in LorrovexLiveEngineState.SecondaryIndexSortSegment segment)
    {
        if (!LorrovexIndexKeyResolver.TryResolve(cells, segment.CellIndex, segment.JsonPath, out var value))
            return default;

        return value;
    }

    [ExcludeFromCodeCoverage]
    internal static int CompareNullableSegment(ValmeDorType wireType, in LorrovexCellValue left, in LorrovexCellValue right)
    {
        // Nulls sort first. A pair of mismatched wire types is ordered as the seek evaluation
        // orders it, so the ordering never fails.
        if (left.IsNull && right.IsNull)
            return 0;
        if (left.IsNull)
            return -1;
        if (right.IsNull)
            return 1;

        if (!LorrovexCellSort.TryCompareNonNullKey(wireType, in left, in right).IsSuccess(out var cmp, out _))
            return LorrovexIndexSeekEvaluation.CompareMismatchedWires(in left, in right);

        return cmp;
    }

    /// <summary>
    /// The trailing range applies to the segment right after the equality prefix. Example: a prefix
    /// of 2 on a three-field index gives segment 2's JSON path, and a prefix as long as the index
    /// gives null.
    /// </summary>
    internal static string? TrailingRangeJsonPath(
        in LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor descriptor,
        LorrovexIndexSeekSpec seek)
    {
        if (!seek.TrailingRange.HasValue || descriptor.SortSegments.IsDefaultOrEmpty)
            return null;

        var trailingSegment = seek.EqualityPrefix.Length;
        if (trailingSegment >= descriptor.SortSegments.Length)
            return null;

        return descriptor.SortSegments[trailingSegment].JsonPath;
    }

    /// <summary>
    /// Walks the table's declared indexes in order and returns the descriptor of the first one at
    /// least as long as the equality prefix whose leading fields match it. The match uses the
    /// rebuilt signature, so an index with no descriptor is passed over.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static bool TryResolveMatchingOrderedDescriptor(
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        ImmutableArray<LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor> descriptors,
        out LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor descriptor)
    {
        descriptor = default;
        var prefixLength = seek.EqualityPrefix.Length;
        foreach (var index in table.Indexes)
        {
            if (index.Fields.IsDefaultOrEmpty)
                continue;
            if (index.Fields.Length < prefixLength ||
                !LorrovexIndexKeyResolver.IndexPrefixMatchesSeek(index.Fields, seek.EqualityPrefix))
                continue;

            var signature = BuildIndexSignature(index.Fields);
            foreach (var candidate in descriptors)
            {
                if (candidate.IndexSignature == signature)
                {
                    descriptor = candidate;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Turns each equality binding into a segment holding its field's cell index, its value and its
    /// JSON path. The first unknown field ordinal fails the whole build.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static Result<ImmutableArray<LorrovexLiveEngineState.EqualitySeekSegment>> TryBuildEqualitySeekSegments(
        LorrovexTypeDescriptor table,
        ImmutableArray<LorrovexIndexEqualityBinding> equalityPrefix)
    {
        var fieldCellIndexByOrdinal = BuildFieldCellIndexByOrdinal(table);
        var segments = ImmutableArray.CreateBuilder<LorrovexLiveEngineState.EqualitySeekSegment>(equalityPrefix.Length);
        foreach (var binding in equalityPrefix)
        {
            if (!fieldCellIndexByOrdinal.TryGetValue(binding.FieldOrdinal, out var cellIndex))
                return Result.Error<ImmutableArray<LorrovexLiveEngineState.EqualitySeekSegment>>(new SimpleError(
                    "Index seek references unknown field ordinal.",
                    "MDB_SCHEMA_INDEX"));

            segments.Add(new LorrovexLiveEngineState.EqualitySeekSegment(cellIndex, binding.Value, binding.JsonPath));
        }

        return Result.Success(segments.MoveToImmutable());
    }

    /// <summary>
    /// Every segment must resolve and equal its bound value. A value that cannot be resolved counts
    /// as a mismatch.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static bool MatchesEqualitySeekSegments(
        ImmutableArray<LorrovexCellValue> rowCells,
        ImmutableArray<LorrovexLiveEngineState.EqualitySeekSegment> equalitySegments)
    {
        foreach (var segment in equalitySegments)
        {
            if (!LorrovexIndexKeyResolver.TryResolve(rowCells, segment.CellIndex, segment.JsonPath, out var value) ||
                !value.Equals(segment.Value))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Builds one descriptor for each declared index whose fields all map to cells. Each holds its
    /// signature, the first field's cell index, and per-field sort segments with the schema wire
    /// type. Indexes with no fields or an unmapped field are dropped.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static ImmutableArray<LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor> BuildSecondaryOrderedLookupDescriptors(
        LorrovexTypeDescriptor table,
        Dictionary<ushort, int> fieldCellIndexByOrdinal)
    {
        var descriptors = ImmutableArray.CreateBuilder<LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor>();
        foreach (var index in table.Indexes)
        {
            if (index.Fields.IsDefaultOrEmpty)
                continue;
            if (!fieldCellIndexByOrdinal.TryGetValue(index.Fields[0].FieldOrdinal, out var firstCellIndex))
                continue;

            var segments = ImmutableArray.CreateBuilder<LorrovexLiveEngineState.SecondaryIndexSortSegment>(index.Fields.Length);
            var allFieldsResolved = true;
            foreach (var field in index.Fields)
            {
                if (!fieldCellIndexByOrdinal.TryGetValue(field.FieldOrdinal, out var cellIndex))
                {
                    allFieldsResolved = false;
                    break;
                }

                var fieldDescriptor = table.Fields[cellIndex];
                segments.Add(new LorrovexLiveEngineState.SecondaryIndexSortSegment(
                    cellIndex,
                    fieldDescriptor.WireType,
                    field.Direction,
                    field.JsonPath));
            }

            if (allFieldsResolved)
            {
                descriptors.Add(new LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor(
                    BuildIndexSignature(index.Fields),
                    firstCellIndex,
                    segments.ToImmutable()));
            }
        }

        return descriptors.ToImmutable();
    }

    /// <summary>
    /// Joins fields with '|'; each field is written as its ordinal, ':', then A or D, plus ':' and
    /// the JSON path when one is set. Example: ordinal 3 ascending then ordinal 5 descending at
    /// path $.x gives "3:A|5:D:$.x".
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static string BuildIndexSignature(ImmutableArray<LorrovexIndexSortField> fields)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            if (i > 0)
                sb.Append('|');
            sb.Append(field.FieldOrdinal);
            sb.Append(':');
            sb.Append(field.Direction == LorrovexIndexSortDirection.Ascending ? 'A' : 'D');
            if (!string.IsNullOrEmpty(field.JsonPath))
            {
                sb.Append(':');
                sb.Append(field.JsonPath);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Finds the first descriptor of the type whose leading field has the given ordinal and whose
    /// first segment has no JSON path, so plain equality on that field maps to its bucket.
    /// </summary>
    internal bool TryResolveOrderedDescriptorForFirstField(
        string logicalTypeName,
        ushort fieldOrdinal,
        out LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor descriptor)
    {
        descriptor = default;
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty)
            return false;

        var type = _s.FindType(logicalTypeName);
        if (type is null)
            return false;

        var cellIndex = -1;
        for (var i = 0; i < type.Fields.Length; i++)
        {
            if (type.Fields[i].Ordinal == fieldOrdinal)
            {
                cellIndex = i;
                break;
            }
        }

        if (cellIndex < 0)
            return false;

        foreach (var candidate in orderedDescriptors)
        {
            if (candidate.FirstFieldCellIndex != cellIndex)
                continue;
            if (!candidate.SortSegments.IsDefaultOrEmpty &&
                !string.IsNullOrEmpty(candidate.SortSegments[0].JsonPath))
                continue;

            descriptor = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lazily yields the rows among the indices that are visible at the snapshot. Rows are read
    /// during enumeration, not when the method is called.
    /// </summary>
    internal IEnumerable<LorrovexRowRecord> EnumerateVisibleRowsFromIndices(IEnumerable<int> rowIndices, ulong readSnapshotTxnId)
    {
        foreach (var rowIndex in rowIndices)
        {
            var row = _s.GetVersionedRow(rowIndex);
            if (row.Xmin <= readSnapshotTxnId && (row.Xmax == 0 || readSnapshotTxnId < row.Xmax))
                yield return new LorrovexRowRecord(row.LogicalTypeName, _s.GetRowCells(rowIndex));
        }
    }

    /// <summary>
    /// Ends deferred hydration once. It clears the flag, ensures row lists for all types, rebuilds
    /// secondary buckets from all addressable rows and then the PK maps, and records whether
    /// deferred PK maps are ready. Later calls return at the first check.
    /// </summary>
    internal void FinishDeferredSecondaryIndexHydrationAndRebuild()
    {
        if (!_s._deferSecondaryIndexMaintenanceDuringHydration)
            return;

        // The flag is cleared before the rebuild because the append and WAL-recording paths test
        // it.
        _s._deferSecondaryIndexMaintenanceDuringHydration = false;
        foreach (var type in _s._schema.Types)
            _s.EnsureCommittedRowIndicesList(type.LogicalTypeName);

        RebuildSecondaryIndexStructuresOnly();
        _s.RebuildPrimaryKeyRowIndexMaps();
        _s._deferredPrimaryKeyMapsReady = !_s._virtualDeferredRowsActive || _s.DeferredInt32PrimaryKeyMapsCoverVirtualRows();
    }

    /// <summary>
    /// Rebuilds secondary buckets from the committed row lists, ending any deferral first.
    /// </summary>
    internal void RebuildSecondaryIndexesFromCommittedRowsForTests()
    {
        _s._deferSecondaryIndexMaintenanceDuringHydration = false;
        RebuildSecondaryIndexesFromCommittedRowLists();
    }

    /// <summary>
    /// Clears overlay buckets and the paged catalog, then re-adds every addressable row of an
    /// indexed type and sorts all buckets. Rows are re-added whatever their Xmax, so visibility is
    /// left to readers.
    /// </summary>
    internal void RebuildSecondaryIndexStructuresOnly()
    {
        ClearSecondaryFirstFieldRowIndexMaps();
        if (!_s.HasAnySecondaryIndexes())
        {
            SortAllSecondaryOrderedBuckets();
            return;
        }

        var rowCount = _s.NextGlobalRowIndex();
        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var head))
                continue;

            var type = _s.FindType(head.LogicalTypeName);
            if (type is null || type.Indexes.IsDefaultOrEmpty)
                continue;

            var cells = _s.GetRowCells(rowIndex);
            AppendSecondaryOrderedRowIndexUnsorted(head.LogicalTypeName, rowIndex, cells);
        }

        SortAllSecondaryOrderedBuckets();
    }

    /// <summary>
    /// True when the type has at least one ordered descriptor.
    /// </summary>
    internal bool HasSecondaryOverlayLookups(string logicalTypeName)
    {
        return _s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) &&
               !orderedDescriptors.IsDefaultOrEmpty;
    }

    /// <summary>
    /// Asks the overlay to reserve a dirty slot for each first key a row with these cells would be
    /// filed under, and returns the first refusal. Skipped during WAL replay and for types without
    /// descriptors.
    /// </summary>
    internal Result TryReserveSecondaryOverlayForCells(string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
    {
        if (_s._walReplayDepth > 0 ||
            !_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty)
            return Result.Success();

        foreach (var descriptor in orderedDescriptors)
        {
            if (!TryResolveOrderedFirstKey(in descriptor, cells, out var firstKey))
                continue;

            var keyAlreadyPresent = OverlayContainsFirstKey(logicalTypeName, descriptor.IndexSignature, firstKey);
            var reserved = _s._postingOverlay.TryReserveDirtyFirstKey(keyAlreadyPresent, false);
            if (reserved.IsError(out _))
                return reserved;
        }

        return Result.Success();
    }

    /// <summary>
    /// Checks the overlay only; the catalog is not consulted.
    /// </summary>
    internal bool OverlayContainsFirstKey(string logicalTypeName, string indexSignature, LorrovexCellValue firstKey)
    {
        return _s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature) &&
               bySignature.TryGetValue(indexSignature, out var bucketsByFirstValue) &&
               bucketsByFirstValue.ContainsKey(firstKey);
    }

    /// <summary>
    /// Counts visible rows matching an index seek, capped by MaxRows when positive. The seek needs
    /// a non-empty equality prefix and a matching declared index. The first equality value's bucket
    /// is then counted by a range shortcut, a plain visibility scan, or a full match on all
    /// bindings and the trailing range.
    /// </summary>
    internal Result<long> TryCountVisibleRowsForIndexSeek(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        ulong readSnapshotTxnId)
    {
        if (seek.EqualityPrefix.IsDefaultOrEmpty)
            return Result.Error<long>(new SimpleError(
                "Index-aligned count requires a non-empty equality prefix.",
                "MDB_INDEX_REQUIRED"));

        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty)
            return Result.Error<long>(new SimpleError(
                "No declared secondary index for selective count.",
                "MDB_INDEX_REQUIRED"));

        if (!TryResolveMatchingOrderedDescriptor(table, seek, orderedDescriptors, out var descriptor))
            return Result.Error<long>(new SimpleError(
                "Count predicate does not align with a declared index.",
                "MDB_INDEX_REQUIRED"));

        if (!_s.TryResolveOrderedPostingBucket(logicalTypeName, descriptor.IndexSignature, seek.EqualityPrefix[0].Value, out var bucket) ||
            bucket.Count == 0)
            return Result.Success(0L);

        // A MaxRows of zero or less means no cap.
        int? limit = seek.MaxRows is > 0 ? seek.MaxRows : null;
        var singleEqualityWithoutRange = !seek.TrailingRange.HasValue && seek.EqualityPrefix.Length == 1;
        // Range shortcut for one equality field and no trailing range. If the contiguous check
        // fails, the scans below count the same bucket.
        if (singleEqualityWithoutRange &&
            bucket.TryGetContiguousRange(out var start, out var count) &&
            count > 0 &&
            TryCountVisibleRowsInContiguousPostingRange(start, count, readSnapshotTxnId, limit ?? count, out var contiguousVisible))
        {
            return Result.Success(contiguousVisible);
        }

        var segmentsResult = TryBuildEqualitySeekSegments(table, seek.EqualityPrefix);
        if (!segmentsResult.IsSuccess(out var equalitySegments, out var segmentsError))
            return Result.Error<long>(segmentsError);

        var trailingJsonPath = TrailingRangeJsonPath(in descriptor, seek);
        long visible = 0;
        // With one equality field and no range, the bucket key is the whole predicate, so only
        // visibility is checked.
        if (equalitySegments.Length == 1 && singleEqualityWithoutRange)
        {
            if (bucket.TryGetContiguousRange(out var rangeStart, out var rangeCount) && rangeCount > 0)
            {
                var scan = rangeCount;
                for (var i = 0; i < scan; i++)
                {
                    var rowIndex = rangeStart + i;
                    if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var head) ||
                        !LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
                        continue;

                    visible++;
                    if (limit.HasValue && visible >= limit.Value)
                        break;
                }

                return Result.Success(visible);
            }

            foreach (var rowIndex in bucket.EnumerateIndices())
            {
                if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var head) ||
                    !LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
                    continue;

                visible++;
                if (limit.HasValue && visible >= limit.Value)
                    break;
            }

            return Result.Success(visible);
        }

        // General case: every visible row's cells are read and checked against all bindings and
        // the trailing range.
        foreach (var rowIndex in bucket.EnumerateIndices())
        {
            if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var head) ||
                !LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
                continue;

            var cells = _s.GetRowCells(rowIndex);
            if (!MatchesEqualitySeekSegments(cells, equalitySegments) ||
                !LorrovexIndexSeekEvaluation.MatchesTrailingRange(table, seek.TrailingRange, cells, trailingJsonPath))
                continue;

            visible++;
            if (limit.HasValue && visible >= limit.Value)
                break;
        }

        return Result.Success(visible);
    }

    /// <summary>
    /// Returns false only when no plain (non-JSON) descriptor leads with the field. An index with
    /// no postings for the value gives true with no rows. Row visibility is checked lazily as the
    /// result is enumerated.
    /// </summary>
    internal bool TryEnumerateVisibleRowsByIndexedFieldEquality(
        string logicalTypeName,
        ushort fieldOrdinal,
        LorrovexCellValue fieldValue,
        ulong readSnapshotTxnId,
        out IEnumerable<LorrovexRowRecord> rows)
    {
        rows = [];
        if (!TryResolveOrderedDescriptorForFirstField(logicalTypeName, fieldOrdinal, out var descriptor))
            return false;

        if (!_s.TryResolveOrderedPostingBucket(logicalTypeName, descriptor.IndexSignature, fieldValue, out var bucket) ||
            bucket.Count == 0)
        {
            rows = [];
            return true;
        }

        rows = EnumerateVisibleRowsFromIndices(bucket.EnumerateIndices(), readSnapshotTxnId);
        return true;
    }

    /// <summary>
    /// Returns rows matching an index seek in bucket order, with shortcuts for single-row and
    /// capped contiguous reads. False means no index path applies: empty prefix, negative MaxRows,
    /// no matching index or an unknown field. MaxRows 0 returns true with no rows.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal bool TryEnumerateVisibleRowsForIndexSeek(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        ulong readSnapshotTxnId,
        out IReadOnlyList<LorrovexRowRecord> rows)
    {
        rows = [];
        if (seek.EqualityPrefix.IsDefaultOrEmpty)
            return false;
        if (seek.MaxRows is < 0)
            return false;
        if (seek.MaxRows == 0)
        {
            rows = [];
            return true;
        }

        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty)
            return false;

        if (!TryResolveMatchingOrderedDescriptor(table, seek, orderedDescriptors, out var descriptor))
            return false;

        var firstKey = seek.EqualityPrefix[0].Value;
        if (!_s.TryResolveOrderedPostingBucket(logicalTypeName, descriptor.IndexSignature, firstKey, out var bucket) ||
            bucket.Count == 0)
        {
            rows = [];
            return true;
        }

        if (!TryBuildEqualitySeekSegments(table, seek.EqualityPrefix).IsSuccess(out var equalitySegments, out _))
            return false;

        var noTrailingRange = !seek.TrailingRange.HasValue;
        // Single-row shortcut: the first row of a contiguous bucket is returned when visible;
        // otherwise the paths below run.
        if (noTrailingRange &&
            seek.MaxRows == 1 &&
            equalitySegments.Length == 1 &&
            bucket.TryGetContiguousRange(out var firstRowIndex, out var firstRangeCount) &&
            firstRangeCount > 0)
        {
            var head = _s.GetVersionedRow(firstRowIndex);
            if (LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
            {
                var firstCells = _s.GetRowCells(firstRowIndex);
                rows = [new LorrovexRowRecord(logicalTypeName, firstCells)];
                return true;
            }
        }

        // Capped contiguous read. It returns false when no row in the range was visible, and then
        // the full scan below runs.
        if (noTrailingRange &&
            seek.MaxRows is int cap &&
            cap > 0 &&
            seek.EqualityPrefix.Length == 1 &&
            equalitySegments.Length == 1 &&
            bucket.TryGetContiguousRange(out var rangeStart, out var rangeCount) &&
            TryEnumerateCappedRowsFromContiguousRange(logicalTypeName, rangeStart, rangeCount, readSnapshotTxnId, cap, out var cappedRows))
        {
            rows = cappedRows;
            return true;
        }

        var trailingJsonPath = TrailingRangeJsonPath(in descriptor, seek);
        var matched = seek.MaxRows is > 0
            ? new List<LorrovexRowRecord>(seek.MaxRows.Value)
            : new List<LorrovexRowRecord>();
        // A dirty bucket has not been finalized since it changed, so its order cannot decide which
        // rows come first. The scan then reads the whole bucket and sorts the matches before
        // cutting them to MaxRows.
        var bucketDirty = _s._dirtyOrderedPostingBuckets.Contains(
            new LorrovexLiveEngineState.OrderedPostingBucketKey(logicalTypeName, descriptor.IndexSignature, firstKey));
        var stopAtCap = seek.MaxRows is > 0 && !bucketDirty;
        foreach (var rowIndex in bucket.EnumerateIndices())
        {
            LorrovexEngineTraceCounters.RecordPostingIteratorStep();
            if (!_s.TryGetVersionedRowIfAddressable(rowIndex, out var head) ||
                !LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
                continue;

            var cells = _s.GetRowCells(rowIndex);
            if (!MatchesEqualitySeekSegments(cells, equalitySegments) ||
                !LorrovexIndexSeekEvaluation.MatchesTrailingRange(table, seek.TrailingRange, cells, trailingJsonPath))
                continue;

            matched.Add(new LorrovexRowRecord(head.LogicalTypeName, cells));
            LorrovexEngineTraceCounters.RecordRowBodyDecoded();
            if (stopAtCap && matched.Count >= seek.MaxRows.Value)
                break;
        }

        if (seek.MaxRows is int maxRows)
        {
            // Sorting by the index's segments keeps the first maxRows rows in index order.
            if (bucketDirty && matched.Count > 1 && !descriptor.SortSegments.IsDefaultOrEmpty)
            {
                matched.Sort((left, right) =>
                    CompareCellsBySortSegments(descriptor.SortSegments, left.Cells, right.Cells));
            }

            if (matched.Count > maxRows)
                matched.RemoveRange(maxRows, matched.Count - maxRows);
        }

        rows = matched;
        return true;
    }

    /// <summary>
    /// Finds a non-empty bucket for a first key under any signature of the type. Overlay buckets
    /// come first, and a non-empty one is returned at once. Returns true when any overlay entry
    /// matched, even if all were empty, or when the catalog found the key.
    /// </summary>
    internal bool TryGetFirstKeyOrderedPostingBucket(
        string logicalTypeName,
        LorrovexCellValue firstKey,
        out LorrovexIndexPostingBucket bucket)
    {
        bucket = LorrovexIndexPostingBucket.FromList([]);
        HashSet<string>? overlayHitSignatures = null;
        if (_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature))
        {
            foreach (var signatureEntry in bySignature)
            {
                if (!signatureEntry.Value.TryGetValue(firstKey, out var overlayBucket))
                    continue;

                overlayHitSignatures ??= new HashSet<string>();
                overlayHitSignatures.Add(signatureEntry.Key);
                if (overlayBucket.Count > 0)
                {
                    bucket = overlayBucket;
                    return true;
                }

                bucket = overlayBucket;
            }

            // Without a catalog, an overlay hit, even an empty one, is the final answer.
            if (overlayHitSignatures is not null && _s._pagedIndexCatalog is null)
                return true;
        }

        if (_s._pagedIndexCatalog is null)
            return overlayHitSignatures is not null;

        if (!_s.TryEncodeOrderedIndexKey(firstKey, out var rented, out var length))
            return overlayHitSignatures is not null;

        try
        {
            var probeSpan = _s.EncodedIndexKeySpan(rented, length);
            // The predicate is true for signatures that already had an overlay entry for this key.
            if (_s._pagedIndexCatalog.TrySeekFirst(
                    logicalTypeName,
                    probeSpan,
                    sig => overlayHitSignatures is not null && overlayHitSignatures.Contains(sig),
                    out var pagedBucket))
            {
                bucket = pagedBucket;
                return true;
            }
        }
        finally
        {
            LorrovexLiveEngineState.ReturnIndexKeyRental(rented);
        }

        return overlayHitSignatures is not null;
    }

    /// <summary>
    /// Reads visible rows from the start of a contiguous range until cap rows are gathered or the
    /// range ends. Invisible rows are stepped over and do not count toward the cap.
    /// </summary>
    internal bool TryEnumerateCappedRowsFromContiguousRange(
        string logicalTypeName,
        int rangeStart,
        int rangeCount,
        ulong readSnapshotTxnId,
        int cap,
        out List<LorrovexRowRecord> rows)
    {
        var scan = Math.Min(cap, rangeCount);
        rows = new List<LorrovexRowRecord>(scan);
        for (var i = 0; i < rangeCount && rows.Count < cap; i++)
        {
            var rowIndex = rangeStart + i;
            if (_s.TryGetVersionedRowIfAddressable(rowIndex, out var head) &&
                LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
            {
                rows.Add(new LorrovexRowRecord(logicalTypeName, _s.GetRowCells(rowIndex)));
            }
        }

        // Returns false when the range held no visible row. The caller then falls back to
        // the full bucket scan.
        return rows.Count > 0 || scan == 0;
    }

    /// <summary>
    /// Reports the first min(limit, rangeCount) rows as visible when the first and last of them are
    /// addressable, visible at the snapshot and have no Xmax. Otherwise it returns false with count
    /// 0. A limit of zero or less, or an empty range, counts 0 and returns true. Example: range
    /// 100..199 with limit 10 checks rows 100 and 109 and reports 10.
    /// </summary>
    internal bool TryCountVisibleRowsInContiguousPostingRange(
        int rangeStart,
        int rangeCount,
        ulong readSnapshotTxnId,
        int limit,
        out long count)
    {
        count = 0;
        if (limit <= 0 || rangeCount <= 0)
            return true;

        var scan = Math.Min(limit, rangeCount);
        var lastRowIndex = rangeStart + scan - 1;
        if (!_s.TryGetVersionedRowIfAddressable(rangeStart, out var firstHead) ||
            !_s.TryGetVersionedRowIfAddressable(lastRowIndex, out var lastHead))
            return false;

        if (!LorrovexLiveEngineState.IsVisibleAtSnapshot(in firstHead, readSnapshotTxnId) ||
            !LorrovexLiveEngineState.IsVisibleAtSnapshot(in lastHead, readSnapshotTxnId) ||
            firstHead.Xmax != 0 ||
            lastHead.Xmax != 0)
            return false;

        count = scan;
        return true;
    }

    /// <summary>
    /// Counts PKs in [lo, hi) whose row is visible, looking up each key on its own. Only types that
    /// pass IsInt32IdValBatchPatchShape(2) are accepted.
    /// </summary>
    internal Result<int> TryCountVisibleInt32PrimaryKeyHalfOpenRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int loInclusive,
        int hiExclusive,
        ulong readSnapshotTxnId)
    {
        if (!table.IsInt32IdValBatchPatchShape(2))
            return Result.Error<int>(new SimpleError(
                "Half-open PK range count requires Int32 Id+Val shape.",
                "MDB_ROW_SHAPE"));

        if (loInclusive >= hiExclusive)
            return Result.Success(0);

        var visible = 0;
        for (var pk = loInclusive; pk < hiExclusive; pk++)
        {
            if (_s.TryGetPrimaryKeyRowIndexFromInt32(logicalTypeName, pk, out var rowIndex) &&
                _s.TryGetVersionedRowIfAddressable(rowIndex, out var head) &&
                LorrovexLiveEngineState.IsVisibleAtSnapshot(in head, readSnapshotTxnId))
            {
                visible++;
            }
        }

        return Result.Success(visible);
    }

    /// <summary>
    /// Registers the row in the row list only; PK maps and secondary buckets are left alone.
    /// </summary>
    internal void RegisterCommittedRowIndex(string logicalTypeName, int rowIndex)
    {
        RegisterCommittedRowIndexListOnly(logicalTypeName, rowIndex);
    }

    /// <summary>
    /// Appends the row to the type's committed list, creating the list if
    /// EnsureCommittedRowIndicesList did not. Duplicates are not checked.
    /// </summary>
    internal void RegisterCommittedRowIndexListOnly(string logicalTypeName, int rowIndex)
    {
        _s.EnsureCommittedRowIndicesList(logicalTypeName);
        if (!_s._logicalTypeToCommittedRowIndices.TryGetValue(logicalTypeName, out var indices))
        {
            indices = [];
            _s._logicalTypeToCommittedRowIndices[logicalTypeName] = indices;
        }

        indices.Add(rowIndex);
    }

    /// <summary>
    /// Full registration: row list, PK maps, and secondary buckets unless hydration defers index
    /// maintenance.
    /// </summary>
    internal void RegisterCommittedRowIndex(string logicalTypeName, int rowIndex, ImmutableArray<LorrovexCellValue> cells)
    {
        RegisterCommittedRowIndex(logicalTypeName, rowIndex);
        RegisterPrimaryKeyRowIndex(logicalTypeName, rowIndex, cells);
        if (!_s._deferSecondaryIndexMaintenanceDuringHydration)
            AppendSecondaryOrderedRowIndexUnsorted(logicalTypeName, rowIndex, cells);
    }

    /// <summary>
    /// Registers rows at baseRowIndex + i. The committed list grows once to the needed capacity. PK
    /// maps take the Int32 shortcut when the type has an Int32 PK field and encode each row
    /// otherwise. Secondary buckets receive contiguous runs unless hydration defers them.
    /// </summary>
    internal void RegisterCommittedRowIndexBatch(
        string logicalTypeName,
        int baseRowIndex,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows)
    {
        if (rows.Length == 0)
            return;

        _s.EnsureCommittedRowIndicesList(logicalTypeName);
        // The indexer relies on EnsureCommittedRowIndicesList having created the list.
        var indices = _s._logicalTypeToCommittedRowIndices[logicalTypeName];
        var required = indices.Count + rows.Length;
        if (indices.Capacity < required)
            indices.Capacity = required;

        for (var i = 0; i < rows.Length; i++)
            indices.Add(baseRowIndex + i);

        var type = _s.FindType(logicalTypeName);
        if (type is not null)
        {
            var pkMap = EnsurePrimaryKeyRowIndexMap(logicalTypeName);
            if (type.TryGetInt32PrimaryKeyFieldOrdinal(out var pkFieldOrdinal))
            {
                var int32Map = EnsureInt32PrimaryKeyRowIndexMap(logicalTypeName);
                Span<byte> keyBuf = stackalloc byte[4];
                for (var i = 0; i < rows.Length; i++)
                {
                    var key = rows[i][pkFieldOrdinal].GetInt32();
                    LorrovexInt32PrimaryKeyBytes.Write(key, keyBuf);
                    pkMap.Set(keyBuf, baseRowIndex + i);
                    int32Map[key] = baseRowIndex + i;
                }
            }
            else
            {
                for (var i = 0; i < rows.Length; i++)
                    RegisterPrimaryKeyRowIndex(pkMap, type, rows[i], baseRowIndex + i);
            }
        }

        if (!_s._deferSecondaryIndexMaintenanceDuringHydration)
            AppendSecondaryOrderedRowIndexBatch(logicalTypeName, baseRowIndex, rows);
    }

    /// <summary>
    /// Feeds rows from a flat Int32 buffer, colCount values per row, into the secondary buckets.
    /// Example: colCount 3 takes row i from flat[3i..3i+2] and files it as baseIndex + i.
    /// </summary>
    internal void RegisterSecondaryIndexesForDenseRange(
        string logicalTypeName,
        int baseIndex,
        ReadOnlySpan<int> flat,
        int colCount,
        int rowCount)
    {
        if (rowCount <= 0 ||
            !_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty)
            return;

        for (var i = 0; i < rowCount; i++)
        {
            var cells = LorrovexInt32RowCellMaterializer.ToImmutableCells(flat.Slice(i * colCount, colCount));
            AppendSecondaryOrderedRowIndexUnsorted(logicalTypeName, baseIndex + i, cells);
        }
    }

    /// <summary>
    /// Adds rows baseRowIndex..baseRowIndex+rowCount-1 to one bucket per descriptor, keyed from a
    /// sample row, so every row is filed under the sample's first keys. The indices go into a list
    /// bucket that is marked dirty.
    /// </summary>
    internal void AppendSecondaryOrderedRowIndexRange(
        string logicalTypeName,
        int baseRowIndex,
        ImmutableArray<LorrovexCellValue> sampleRow,
        int rowCount)
    {
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty ||
            !_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature))
            return;

        foreach (var descriptor in orderedDescriptors)
        {
            if (descriptor.FirstFieldCellIndex < 0 || descriptor.FirstFieldCellIndex >= sampleRow.Length)
                continue;
            if (!bySignature.TryGetValue(descriptor.IndexSignature, out var bucketsByFirstValue))
                continue;
            if (!TryResolveOrderedFirstKey(in descriptor, sampleRow, out var firstKey))
                continue;

            _s.MaterializeOrderedOverlayFromCatalogIfPresent(logicalTypeName, descriptor.IndexSignature, firstKey, bucketsByFirstValue);
            if (!bucketsByFirstValue.TryGetValue(firstKey, out var bucket))
            {
                bucket = LorrovexIndexPostingBucket.FromList([]);
                bucketsByFirstValue[firstKey] = bucket;
            }

            var mutable = bucket.EnsureMutableList();
            bucketsByFirstValue[firstKey] = mutable;
            var indices = mutable.MutableIndicesList();
            var required = indices.Count + rowCount;
            if (indices.Capacity < required)
                indices.Capacity = required;
            for (var i = 0; i < rowCount; i++)
                indices.Add(baseRowIndex + i);

            MarkOrderedPostingBucketDirty(logicalTypeName, descriptor.IndexSignature, firstKey);
        }
    }

    /// <summary>
    /// Adds the row to the given byte map when its PK encodes; the Int32 map is not updated by this
    /// overload.
    /// </summary>
    internal void RegisterPrimaryKeyRowIndex(
        LorrovexPrimaryKeyRowIndexMap map,
        LorrovexTypeDescriptor type,
        ImmutableArray<LorrovexCellValue> cells,
        int rowIndex)
    {
        if (LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells).IsSuccess(out var keyBytes, out _))
            map.Set(keyBytes, rowIndex);
    }

    /// <summary>
    /// Registers a committed row under its primary key by type name; a 4-byte key is mirrored in the Int32 map as
    /// <see cref="SetPrimaryKeyRowIndex"/> does. Unknown types and keys that do not encode are skipped, as in the
    /// map overload.
    /// </summary>
    internal void RegisterPrimaryKeyRowIndex(string logicalTypeName, int rowIndex, ImmutableArray<LorrovexCellValue> cells)
    {
        var type = _s.FindType(logicalTypeName);
        if (type is null)
            return;

        if (LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells).IsSuccess(out var keyBytes, out _))
            SetPrimaryKeyRowIndex(logicalTypeName, keyBytes, rowIndex);
    }

    /// <summary>
    /// For each descriptor, splits the batch into maximal runs of consecutive rows with the same
    /// first key and adds each run as one contiguous block. Example: keys [a, a, b, a] give runs a
    /// (base..base+1), b (base+2) and a (base+3). Rows whose key does not resolve are skipped and
    /// end the current run.
    /// </summary>
    internal void AppendSecondaryOrderedRowIndexBatch(
        string logicalTypeName,
        int baseRowIndex,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows)
    {
        if (!_s._secondaryOrderedLookupByType.TryGetValue(logicalTypeName, out var orderedDescriptors) ||
            orderedDescriptors.IsDefaultOrEmpty ||
            !_s._postingOverlay.ByType.TryGetValue(logicalTypeName, out var bySignature))
            return;

        foreach (var descriptor in orderedDescriptors)
        {
            if (descriptor.FirstFieldCellIndex < 0 ||
                !bySignature.TryGetValue(descriptor.IndexSignature, out var bucketsByFirstValue))
                continue;

            var runStart = 0;
            while (runStart < rows.Length)
            {
                if (!TryResolveOrderedFirstKey(in descriptor, rows[runStart], out var runKey))
                {
                    runStart++;
                    continue;
                }

                var runEnd = runStart + 1;
                while (runEnd < rows.Length &&
                       TryResolveOrderedFirstKey(in descriptor, rows[runEnd], out var nextKey) &&
                       LorrovexCellValueStructuralComparer.Instance.Equals(nextKey, runKey))
                {
                    runEnd++;
                }

                AppendOrMergeContiguousOrderedPostingRun(
                    logicalTypeName,
                    descriptor,
                    bucketsByFirstValue,
                    runKey,
                    baseRowIndex + runStart,
                    runEnd - runStart);
                runStart = runEnd;
            }
        }
    }

    /// <summary>
    /// Adds a run of consecutive row indices to a bucket, keeping range form where it can. A new
    /// key gets a range bucket, and a range bucket the run touches at either end grows. Any other
    /// case converts to a list, appends the run and marks the bucket dirty. Example: existing (10,
    /// 5) plus run (15, 3) gives (10, 8), run (5, 5) gives (5, 10), and run (20, 2) gives a list.
    /// </summary>
    internal void AppendOrMergeContiguousOrderedPostingRun(
        string logicalTypeName,
        LorrovexLiveEngineState.SecondaryOrderedLookupDescriptor descriptor,
        Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket> bucketsByFirstValue,
        LorrovexCellValue firstValue,
        int rangeStart,
        int rangeCount)
    {
        if (rangeCount <= 0)
            return;

        // Copying the catalog bucket in first lets a run join the catalog's postings instead of
        // replacing them.
        _s.MaterializeOrderedOverlayFromCatalogIfPresent(logicalTypeName, descriptor.IndexSignature, firstValue, bucketsByFirstValue);
        if (!bucketsByFirstValue.TryGetValue(firstValue, out var bucket))
        {
            bucketsByFirstValue[firstValue] = LorrovexIndexPostingBucket.FromContiguous(rangeStart, rangeCount);
            return;
        }

        if (bucket.TryGetContiguousRange(out var existingStart, out var existingCount))
        {
            if (rangeStart == existingStart + existingCount)
            {
                bucketsByFirstValue[firstValue] = LorrovexIndexPostingBucket.FromContiguous(existingStart, existingCount + rangeCount);
                return;
            }

            if (rangeStart + rangeCount == existingStart)
            {
                bucketsByFirstValue[firstValue] = LorrovexIndexPostingBucket.FromContiguous(rangeStart, existingCount + rangeCount);
                return;
            }
        }

        var mutable = bucket.EnsureMutableList();
        bucketsByFirstValue[firstValue] = mutable;
        var indices = mutable.MutableIndicesList();
        var required = indices.Count + rangeCount;
        if (indices.Capacity < required)
            indices.Capacity = required;
        for (var i = 0; i < rangeCount; i++)
            indices.Add(rangeStart + i);

        MarkOrderedPostingBucketDirty(logicalTypeName, descriptor.IndexSignature, firstValue);
    }

    /// <summary>
    /// Rebuilds row lists, PK maps and secondary buckets from all stored rows in order. While
    /// deferred virtual rows are active it keeps the row lists and rebuilds the indexes from them
    /// instead.
    /// </summary>
    internal void RebuildLogicalTypeRowIndices()
    {
        if (_s._virtualDeferredRowsActive)
        {
            RebuildSecondaryIndexesFromCommittedRowLists();
            return;
        }

        _s._logicalTypeToCommittedRowIndices.Clear();
        ClearSecondaryFirstFieldRowIndexMaps();
        ClearPrimaryKeyRowIndexMaps();
        var rowCount = _s._rows.Count;
        // From 4096 rows, cells are fetched in parallel into an array. Registration stays
        // sequential because it appends to shared lists and maps in row order.
        if (rowCount >= 4096)
        {
            var cellsByRow = new ImmutableArray<LorrovexCellValue>[rowCount];
            Parallel.For(
                0,
                rowCount,
                new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                i => cellsByRow[i] = _s.GetRowCells(i));

            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var row = _s._rows[rowIndex];
                RegisterCommittedRowIndexListOnly(row.LogicalTypeName, rowIndex);
                RegisterPrimaryKeyRowIndex(row.LogicalTypeName, rowIndex, cellsByRow[rowIndex]);
                AppendSecondaryOrderedRowIndexUnsorted(row.LogicalTypeName, rowIndex, cellsByRow[rowIndex]);
            }
        }
        else
        {
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var row = _s._rows[rowIndex];
                var cells = _s.GetRowCells(rowIndex);
                RegisterCommittedRowIndexListOnly(row.LogicalTypeName, rowIndex);
                RegisterPrimaryKeyRowIndex(row.LogicalTypeName, rowIndex, cells);
                AppendSecondaryOrderedRowIndexUnsorted(row.LogicalTypeName, rowIndex, cells);
            }
        }

        // The unsorted appends above are sorted and compacted here.
        SortAllSecondaryOrderedBuckets();
    }

    /// <summary>
    /// Clears buckets and the catalog, rebuilds PK maps, re-adds every row of every committed list,
    /// and sorts.
    /// </summary>
    internal void RebuildSecondaryIndexesFromCommittedRowLists()
    {
        ClearSecondaryFirstFieldRowIndexMaps();
        _s.RebuildPrimaryKeyRowIndexMaps();
        foreach (var pair in _s._logicalTypeToCommittedRowIndices)
        {
            foreach (var rowIndex in pair.Value)
            {
                var cells = _s.GetRowCells(rowIndex);
                AppendSecondaryOrderedRowIndexUnsorted(pair.Key, rowIndex, cells);
            }
        }

        SortAllSecondaryOrderedBuckets();
    }

    /// <summary>
    /// Rebuilds descriptors from the schema and resets the overlay with an empty first-key map per
    /// signature. A type whose descriptors all fail to resolve gets no entry, so appends for it are
    /// skipped.
    /// </summary>
    internal void BuildSecondaryFirstFieldLookupDescriptors()
    {
        _s._secondaryOrderedLookupByType.Clear();
        _s._postingOverlay.Clear();
        foreach (var type in _s._schema.Types)
        {
            if (type.Indexes.IsDefaultOrEmpty)
                continue;

            var fieldCellIndexByOrdinal = BuildFieldCellIndexByOrdinal(type);
            var orderedDescriptors = BuildSecondaryOrderedLookupDescriptors(type, fieldCellIndexByOrdinal);
            if (orderedDescriptors.IsDefaultOrEmpty)
                continue;

            _s._secondaryOrderedLookupByType[type.LogicalTypeName] = orderedDescriptors;
            var bySignature = new Dictionary<string, Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>>(StringComparer.Ordinal);
            foreach (var descriptor in orderedDescriptors)
            {
                bySignature[descriptor.IndexSignature] =
                    new Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket>(LorrovexCellValueStructuralComparer.Instance);
            }

            _s._postingOverlay.ByType[type.LogicalTypeName] = bySignature;
        }
    }

    /// <summary>
    /// Empties every overlay bucket map but keeps the signature slots, resets overlay tracking,
    /// then disposes and drops the paged catalog, so lookups see only what is added again.
    /// </summary>
    internal void ClearSecondaryFirstFieldRowIndexMaps()
    {
        foreach (var bySignature in _s._postingOverlay.ByType.Values)
        foreach (var bucketsByFirstValue in bySignature.Values)
            bucketsByFirstValue.Clear();

        _s._postingOverlay.ResetTracking();
        _s._pagedIndexCatalog?.Dispose();
        _s._pagedIndexCatalog = null;
    }
}
