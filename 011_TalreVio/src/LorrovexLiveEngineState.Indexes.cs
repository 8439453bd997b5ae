/*
 * Gathers the index, primary-key map and write-path entry points of the engine state. Nearly every
 * member is a one-line forward: posting and index work goes to Indexes, while staging, commit, WAL
 * apply and visible-row reads go to Mutations, and static helpers call the statics of
 * LorrovexIndexService or LorrovexMutationService, so where a member sits does not tell which
 * service runs it. The record structs describe a secondary ordered index as sort segments under an
 * index signature, and SecondaryOrderedRowIndexComparer orders row indices by those segments with
 * the row index breaking ties.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using TalreVio.Buffers;
using TalreVio.Index;
using TalreVio.Persistence;
using Robotico.Result;
using ValmeDor;

namespace TalreVio;

internal sealed partial class LorrovexLiveEngineState
{
    /// <summary>
    /// Assigned in the constructor after Aggregates and before Mutations and Hydration; the
    /// constructor then calls BuildSecondaryFirstFieldLookupDescriptors through it.
    /// </summary>
    internal LorrovexIndexService Indexes { get; }

    /// <summary>
    /// Also backs the explicit ILorrovexCheckpointIndexPostingSource member;
    /// ApplySecondaryIndexesForUncheckpointedTail stops early when it is false.
    /// </summary>
    internal bool HasAnySecondaryIndexes() => Indexes.HasAnySecondaryIndexes();

    /// <summary>
    /// Export side of the V1 postings payload; its import counterpart is
    /// TryImportIndexPostingsV1Payload below.
    /// </summary>
    internal Result<byte[]> TryExportIndexPostingsV1Payload() => Indexes.TryExportIndexPostingsV1Payload();

    /// <summary>
    /// Also reached through the checkpoint posting source interface, whose tuple calls the first
    /// element Schema; tuple element names do not affect the conversion. The reuse set and both
    /// count arrays default to null and pass through unchanged.
    /// </summary>
    internal Result<byte[]> TryExportIndexPostingsV1PayloadFromCheckpointSegments(
        ImmutableArray<(LorrovexTypeDescriptor Type, ImmutableArray<LorrovexRowRecord> Rows)> segmentsInSchemaOrder,
        IReadOnlySet<string>? reuseCatalogTypes = null,
        int[]? oldTypeCounts = null,
        int[]? newTypeCounts = null)
        => Indexes.TryExportIndexPostingsV1PayloadFromCheckpointSegments(segmentsInSchemaOrder, reuseCatalogTypes, oldTypeCounts, newTypeCounts);

    /// <summary>
    /// FinishHydrationFromDurableIndexPostings calls this with sortBuckets false;
    /// persistedBTreePages defaults to empty memory when omitted.
    /// </summary>
    internal Result TryImportIndexPostingsV1Payload(
        ReadOnlyMemory<byte> payload,
        bool sortBuckets,
        ReadOnlyMemory<byte> persistedBTreePages = default)
        => Indexes.TryImportIndexPostingsV1Payload(payload, sortBuckets, persistedBTreePages);

    /// <summary>
    /// The posting ops and the (TypeId, Delta) pairs below come back as typed read-only lists,
    /// while ApplyWalIndexPostingDeltaBatch and ApplyWalTypeCardinalityDeltaBatch take raw byte
    /// spans.
    /// </summary>
    internal IReadOnlyList<LorrovexIndexPostingWalOp> ConsumeLastCommitIndexPostingWalOps()
        => Indexes.ConsumeLastCommitIndexPostingWalOps();

    internal IReadOnlyList<(ushort TypeId, long Delta)> ConsumeLastCommitTypeCardinalityWalDeltas()
        => Indexes.ConsumeLastCommitTypeCardinalityWalDeltas();

    internal Result ApplyWalIndexPostingDeltaBatch(ReadOnlySpan<byte> payload)
        => Indexes.ApplyWalIndexPostingDeltaBatch(payload);

    internal Result ApplyWalTypeCardinalityDeltaBatch(ReadOnlySpan<byte> payload)
        => Indexes.ApplyWalTypeCardinalityDeltaBatch(payload);

    /// <summary>
    /// Counts arrive as a span in schema order, the same order as
    /// _committedPhysicalCountBySchemaOrder.
    /// </summary>
    internal void LoadCommittedPhysicalCountsFromCheckpoint(ReadOnlySpan<ulong> countsInSchemaOrder)
        => Indexes.LoadCommittedPhysicalCountsFromCheckpoint(countsInSchemaOrder);

    /// <summary>
    /// The plain and ForCheckpoint accessors are distinct Indexes calls, both keyed by logical type
    /// name.
    /// </summary>
    internal long GetCommittedPhysicalRowCount(string logicalTypeName)
        => Indexes.GetCommittedPhysicalRowCount(logicalTypeName);

    internal long GetCommittedPhysicalRowCountForCheckpoint(string logicalTypeName)
        => Indexes.GetCommittedPhysicalRowCountForCheckpoint(logicalTypeName);

    /// <summary>
    /// Although listed among index members, this and the next several staging and read calls run in
    /// Mutations, not Indexes.
    /// </summary>
    internal Result TryStageUpdateForTxn(
        ulong txn,
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        ImmutableArray<LorrovexCellValue> newCells)
        => Mutations.TryStageUpdateForTxn(txn, logicalTypeName, primaryKeyBytes, newCells);

    /// <summary>
    /// The int32 variants take the table descriptor already resolved by the caller alongside the
    /// type name, plus plain int arrays instead of cell values.
    /// </summary>
    internal Result TryStageInt32RowUpdateForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int[] denseCells)
        => Mutations.TryStageInt32RowUpdateForTxn(txn, logicalTypeName, table, denseCells);

    /// <summary>
    /// The only call here whose name covers committing as well as patching; cells come in as a
    /// span.
    /// </summary>
    internal Result TryPatchPackedInt32RowAndCommit(ulong txn, string logicalTypeName, ReadOnlySpan<int> cells)
        => Mutations.TryPatchPackedInt32RowAndCommit(txn, logicalTypeName, cells);

    /// <summary>
    /// flat, colCount and rowCount describe one flat int array; the int in the result is whatever
    /// Mutations reports.
    /// </summary>
    internal Result<int> TryStageInt32UpdateBatchForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int[] flat,
        int colCount,
        int rowCount)
        => Mutations.TryStageInt32UpdateBatchForTxn(txn, logicalTypeName, table, flat, colCount, rowCount);

    internal Result<int> TryStageInt32ValColumnBatchForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int[] vals)
        => Mutations.TryStageInt32ValColumnBatchForTxn(txn, logicalTypeName, table, vals);

    /// <summary>
    /// Takes one int delta rather than an array of values.
    /// </summary>
    internal Result<int> TryStageAddInt32ValColumnDeltaForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int delta)
        => Mutations.TryStageAddInt32ValColumnDeltaForTxn(txn, logicalTypeName, table, delta);

    /// <summary>
    /// Three primary-key reads at a snapshot: the first returns a row record, and the two visitor
    /// forms hand cells to a LorrovexVisibleRowCellsVisitor, one keyed by bytes and one by an int.
    /// </summary>
    internal Result<LorrovexRowRecord> TryReadVisibleRowByPrimaryKey(
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        ulong snapshotTxnId)
        => Mutations.TryReadVisibleRowByPrimaryKey(logicalTypeName, primaryKeyBytes, snapshotTxnId);

    internal Result TryVisitVisibleRowByPrimaryKey(
        string logicalTypeName,
        ReadOnlySpan<byte> primaryKeyBytes,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
        => Mutations.TryVisitVisibleRowByPrimaryKey(logicalTypeName, primaryKeyBytes, snapshotTxnId, visit);

    internal Result TryVisitVisibleRowByInt32PrimaryKey(
        string logicalTypeName,
        int primaryKey,
        ulong snapshotTxnId,
        LorrovexVisibleRowCellsVisitor visit)
        => Mutations.TryVisitVisibleRowByInt32PrimaryKey(logicalTypeName, primaryKey, snapshotTxnId, visit);

    internal bool TryResolveDeclaredIndexForSeek(LorrovexTypeDescriptor table, LorrovexIndexSeekSpec seek)
        => Mutations.TryResolveDeclaredIndexForSeek(table, seek);

    /// <summary>
    /// The range bounds are passed as given; no check of their order happens at this layer.
    /// </summary>
    internal Result<int> TryStageInt32PrimaryKeyHalfOpenDeleteForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int loInclusive,
        int hiExclusive)
        => Mutations.TryStageInt32PrimaryKeyHalfOpenDeleteForTxn(txn, logicalTypeName, table, loInclusive, hiExclusive);

    /// <summary>
    /// These two commit-time helpers take the txn's pending buffer directly rather than looking it
    /// up in _pending.
    /// </summary>
    internal void ApplyAllPendingInt32PrimaryKeyHalfOpenDeletesOnCommit(ulong txn, LorrovexLivePendingTxnBuffer buffer)
        => Mutations.ApplyAllPendingInt32PrimaryKeyHalfOpenDeletesOnCommit(txn, buffer);

    internal bool TryApplyFusedContiguousInt32TableReplaceOnCommit(ulong txn, LorrovexLivePendingTxnBuffer buffer)
        => Mutations.TryApplyFusedContiguousInt32TableReplaceOnCommit(txn, buffer);

    /// <summary>
    /// Clean posting overlay entries cached from catalog pages (checkpoint / tail / snapshot indexed reads).
    /// Unbounded growth here reproduces multi-gigabyte RSS after many seeks.
    /// </summary>
    internal int OverlayCleanFirstKeyCount => _postingOverlay.CleanFirstKeyCount;

    internal LorrovexBufferPoolStats? TryGetPagedIndexLeafCacheStats()
        => Indexes.TryGetPagedIndexLeafCacheStats();

    /// <summary>
    /// The overlay key count in total, and the same count restricted to one logical type.
    /// </summary>
    internal int CountOverlayOrderedPostingKeys()
        => Indexes.CountOverlayOrderedPostingKeys();

    internal int CountOverlayOrderedPostingKeysForType(string logicalTypeName)
        => Indexes.CountOverlayOrderedPostingKeysForType(logicalTypeName);

    /// <summary>
    /// Another name for EnsureDeferredPrimaryKeyMaps below; both end in the same Indexes call.
    /// </summary>
    internal void EnsurePrimaryKeyMapsReadyAfterDeferredRebind() => EnsureDeferredPrimaryKeyMaps();

    internal bool TryGetPrimaryKeyRowIndex(string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes, out int rowIndex)
        => Indexes.TryGetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, out rowIndex);

    /// <summary>
    /// Int32 keys have their own map shape: EnsureInt32PrimaryKeyRowIndexMap returns a
    /// Dictionary&lt;int, int&gt;, matching the values of _int32PrimaryKeyRowIndexByType.
    /// </summary>
    internal bool TryGetPrimaryKeyRowIndexFromInt32(string logicalTypeName, int key, out int rowIndex)
        => Indexes.TryGetPrimaryKeyRowIndexFromInt32(logicalTypeName, key, out rowIndex);

    /// <summary>
    /// Debug-named count over the int32 key map of one type.
    /// </summary>
    internal int DebugInt32PrimaryKeyMapCount(string logicalTypeName)
        => Indexes.DebugInt32PrimaryKeyMapCount(logicalTypeName);

    /// <summary>Reads one column by primary key using a snapshot without materializing every cell in the row.</summary>
    internal bool TryReadInt32CellByInt32PrimaryKey(
        string logicalTypeName,
        int primaryKey,
        int cellIndex,
        ulong readSnapshotTxnId,
        out int value)
        => Indexes.TryReadInt32CellByInt32PrimaryKey(logicalTypeName, primaryKey, cellIndex, readSnapshotTxnId, out value);

    /// <summary>
    /// The filter here is a cell index, not a field ordinal; FindCellIndexForFieldOrdinal maps an
    /// ordinal to its cell index and returns -1 when none matches.
    /// </summary>
    internal Result<long> TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThan(
        string logicalTypeName,
        int loInclusive,
        int hiExclusive,
        int lessThanCellIndex,
        int lessThanExclusive,
        ulong readSnapshotTxnId)
        => Indexes.TryCountVisibleInt32PrimaryKeyHalfOpenRangeWhereInt32LessThan(
            logicalTypeName,
            loInclusive,
            hiExclusive,
            lessThanCellIndex,
            lessThanExclusive,
            readSnapshotTxnId);

    /// <summary>
    /// Returns a LorrovexPrimaryKeyRowIndexMap, the value type of _primaryKeyRowIndexByType.
    /// </summary>
    internal LorrovexPrimaryKeyRowIndexMap EnsurePrimaryKeyRowIndexMap(string logicalTypeName)
        => Indexes.EnsurePrimaryKeyRowIndexMap(logicalTypeName);

    /// <summary>
    /// capacityHint defaults to 0 and is forwarded as given.
    /// </summary>
    internal Dictionary<int, int> EnsureInt32PrimaryKeyRowIndexMap(string logicalTypeName, int capacityHint = 0)
        => Indexes.EnsureInt32PrimaryKeyRowIndexMap(logicalTypeName, capacityHint);

    internal void ClearPrimaryKeyRowIndexMaps() => Indexes.ClearPrimaryKeyRowIndexMaps();

    /// <summary>
    /// Two RegisterPrimaryKeyRowIndex overloads exist: this one names the type by string, the later
    /// one takes the map and type descriptor explicitly and puts the row index last.
    /// </summary>
    internal void RegisterPrimaryKeyRowIndex(string logicalTypeName, int rowIndex, ImmutableArray<LorrovexCellValue> cells)
        => Indexes.RegisterPrimaryKeyRowIndex(logicalTypeName, rowIndex, cells);

    /// <summary>
    /// Set, Remove and the batch remove form a family: set and remove work by encoded key bytes,
    /// the batch remove by a list of row indices.
    /// </summary>
    internal void SetPrimaryKeyRowIndex(string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes, int rowIndex)
        => Indexes.SetPrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes, rowIndex);

    internal void RemovePrimaryKeyRowIndex(string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes)
        => Indexes.RemovePrimaryKeyRowIndex(logicalTypeName, primaryKeyBytes);

    internal void RemovePrimaryKeyRowIndicesBatch(string logicalTypeName, List<int> rowIndices)
        => Indexes.RemovePrimaryKeyRowIndicesBatch(logicalTypeName, rowIndices);

    /// <summary>
    /// Rebuild, deferred ensure and the coverage check all run in Indexes; the coverage check only
    /// returns a bool.
    /// </summary>
    internal void RebuildPrimaryKeyRowIndexMaps() => Indexes.RebuildPrimaryKeyRowIndexMaps();

    internal void EnsureDeferredPrimaryKeyMaps() => Indexes.EnsureDeferredPrimaryKeyMaps();

    internal bool DeferredInt32PrimaryKeyMapsCoverVirtualRows() => Indexes.DeferredInt32PrimaryKeyMapsCoverVirtualRows();

    /// <summary>
    /// Takes the type descriptor rather than a type name.
    /// </summary>
    internal bool MustNotLinearScanDeferredInt32PrimaryKey(LorrovexTypeDescriptor type)
        => Indexes.MustNotLinearScanDeferredInt32PrimaryKey(type);

    /// <summary>
    /// A block of rowCount rows described by a first key and a base row index.
    /// </summary>
    internal void RegisterContiguousInt32PrimaryKeyBlock(
        string logicalTypeName,
        int firstPk,
        int baseRowIndex,
        int rowCount)
        => Indexes.RegisterContiguousInt32PrimaryKeyBlock(logicalTypeName, firstPk, baseRowIndex, rowCount);

    /// <summary>
    /// The out bucket is declared nullable, so a true result alone does not give the compiler a
    /// non-null bucket.
    /// </summary>
    internal bool TryResolveOrderedPostingBucket(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey,
        out LorrovexIndexPostingBucket? bucket)
        => Indexes.TryResolveOrderedPostingBucket(logicalTypeName, indexSignature, firstKey, out bucket);

    /// <summary>
    /// The caller owns the overlay dictionary, keyed by first cell value, and passes it in to be
    /// filled.
    /// </summary>
    internal void MaterializeOrderedOverlayFromCatalogIfPresent(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey,
        Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket> overlay)
        => Indexes.MaterializeOrderedOverlayFromCatalogIfPresent(logicalTypeName, indexSignature, firstKey, overlay);

    /// <summary>
    /// Encode, span view and return form one sequence: TryEncodeOrderedIndexKey yields rented and
    /// length, EncodedIndexKeySpan turns them into a span, and ReturnIndexKeyRental takes rented
    /// back; all three accept a null rented.
    /// </summary>
    internal bool TryEncodeOrderedIndexKey(LorrovexCellValue firstKey, out byte[]? rented, out int length)
        => Indexes.TryEncodeOrderedIndexKey(firstKey, out rented, out length);

    internal ReadOnlySpan<byte> EncodedIndexKeySpan(byte[]? rented, int length)
        => Indexes.EncodedIndexKeySpan(rented, length);

    internal static void ReturnIndexKeyRental(byte[]? rented)
        => LorrovexIndexService.ReturnIndexKeyRental(rented);

    /// <summary>
    /// The committed-txn form takes only the first new row index; the batch form below takes an end
    /// index as well and reports its outcome as a bool.
    /// </summary>
    internal void RecordIndexPostingWalAddsForCommittedTxn(int firstNewRowIndex)
        => Indexes.RecordIndexPostingWalAddsForCommittedTxn(firstNewRowIndex);

    internal bool TryRecordIndexPostingWalAddsForBatchInserts(
        LorrovexLivePendingTxnBuffer buffer,
        int firstNewRowIndex,
        int endNewRowIndex)
        => Indexes.TryRecordIndexPostingWalAddsForBatchInserts(buffer, firstNewRowIndex, endNewRowIndex);

    /// <summary>
    /// Descriptors are passed in rather than looked up, so the caller chooses which ordered indexes
    /// the row is removed from.
    /// </summary>
    internal void RemoveSecondaryOrderedRowIndexFromBuckets(
        string logicalTypeName,
        int rowIndex,
        ImmutableArray<LorrovexCellValue> cells,
        ImmutableArray<SecondaryOrderedLookupDescriptor> descriptors)
        => Indexes.RemoveSecondaryOrderedRowIndexFromBuckets(logicalTypeName, rowIndex, cells, descriptors);

    /// <summary>
    /// delta is a signed long, so one call can add or subtract.
    /// </summary>
    internal void RecordCommittedPhysicalCountDelta(string logicalTypeName, long delta)
        => Indexes.RecordCommittedPhysicalCountDelta(logicalTypeName, delta);

    internal void RecordIndexPostingWalRemovesForSupersededRow(int rowIndex, ImmutableArray<LorrovexCellValue> cells)
        => Indexes.RecordIndexPostingWalRemovesForSupersededRow(rowIndex, cells);

    /// <summary>
    /// Apply and clear are keyed by txn id; ClearBulkIndexPrefixPurge takes the id alone.
    /// </summary>
    internal void ApplyBulkIndexPrefixPurgeOnCommit(ulong txn, LorrovexBulkDeleteIndexPrefixPurge purge)
        => Indexes.ApplyBulkIndexPrefixPurgeOnCommit(txn, purge);

    internal void ClearBulkIndexPrefixPurge(ulong txnId)
        => Indexes.ClearBulkIndexPrefixPurge(txnId);

    /// <summary>
    /// Staging a bulk delete carries two ids: the writing txn and a separate committed snapshot id.
    /// </summary>
    internal Result<int> TryStageBulkDeleteByIndexPrefix(
        ulong txnId,
        LorrovexTypeDescriptor table,
        LorrovexBulkDeletePredicate predicate,
        ulong committedSnapshotTxnId)
        => Indexes.TryStageBulkDeleteByIndexPrefix(txnId, table, predicate, committedSnapshotTxnId);

    internal Result ApplyWalBulkDeleteByIndexPrefix(ReadOnlySpan<byte> payload)
        => Indexes.ApplyWalBulkDeleteByIndexPrefix(payload);

    internal void RemoveCommittedRowIndicesBatch(string logicalTypeName, List<int> rowIndicesToRemove)
        => Indexes.RemoveCommittedRowIndicesBatch(logicalTypeName, rowIndicesToRemove);

    /// <summary>
    /// Takes both the superseding txn id and a snapshot id used for visibility.
    /// </summary>
    internal bool TrySupersedeRowByGlobalIndex(ulong xmaxTxn, int rowIndex, ulong visibilitySnapshotTxnId)
        => Indexes.TrySupersedeRowByGlobalIndex(xmaxTxn, rowIndex, visibilitySnapshotTxnId);

    /// <summary>
    /// The WAL apply methods from here on take a raw payload span p and return Result, each
    /// forwarding to the same-named Mutations method.
    /// </summary>
    internal void ApplyPendingUpdatesOnCommit(ulong txn, LorrovexLivePendingTxnBuffer buffer)
        => Mutations.ApplyPendingUpdatesOnCommit(txn, buffer);

    internal Result ApplyWalUpdateInt32RowInPlace(ReadOnlySpan<byte> p)
        => Mutations.ApplyWalUpdateInt32RowInPlace(p);

    internal Result ApplyWalUpdateInt32RowBatch(ReadOnlySpan<byte> p)
        => Mutations.ApplyWalUpdateInt32RowBatch(p);

    internal Result ApplyWalUpdateInt32ValColumnBatch(ReadOnlySpan<byte> p)
        => Mutations.ApplyWalUpdateInt32ValColumnBatch(p);

    internal Result ApplyWalAddInt32ValColumnDelta(ReadOnlySpan<byte> p)
        => Mutations.ApplyWalAddInt32ValColumnDelta(p);

    internal Result ApplyWalUpdateTelemetryPayloadBatch(ReadOnlySpan<byte> p)
        => Mutations.ApplyWalUpdateTelemetryPayloadBatch(p);

    internal Result ApplyWalDeleteInt32RowBatch(ReadOnlySpan<byte> p)
        => Mutations.ApplyWalDeleteInt32RowBatch(p);

    internal Result ApplyWalUpdateRowInPlace(ReadOnlySpan<byte> p)
        => Mutations.ApplyWalUpdateRowInPlace(p);

    internal Result ApplyWalDeleteInt32PrimaryKeyHalfOpenRange(ReadOnlySpan<byte> p)
        => Mutations.ApplyWalDeleteInt32PrimaryKeyHalfOpenRange(p);

    /// <summary>
    /// Test-named rebuild of secondary indexes from committed rows; the next call rebuilds
    /// structures only.
    /// </summary>
    internal void RebuildSecondaryIndexesFromCommittedRowsForTests() => Indexes.RebuildSecondaryIndexesFromCommittedRowsForTests();

    internal void RebuildSecondaryIndexStructuresOnly() => Indexes.RebuildSecondaryIndexStructuresOnly();

    /// <summary>
    /// Base rows load either as a sequence of versioned rows or one row record at a time through
    /// AppendBaseRow.
    /// </summary>
    internal void LoadBaseRows(IEnumerable<LorrovexVersionedRow> baseRows) => Mutations.LoadBaseRows(baseRows);

    internal void AppendBaseRow(LorrovexRowRecord row) => Mutations.AppendBaseRow(row);

    /// <summary>
    /// StageDelete reads _pending[txn] and throws for an unknown id, so a txn id needs a pending
    /// buffer before deletes are staged.
    /// </summary>
    internal void BeginWriteTxn(ulong txn) => Mutations.BeginWriteTxn(txn);

    internal void ReturnPendingTxnBuffer(LorrovexLivePendingTxnBuffer buffer) => Mutations.ReturnPendingTxnBuffer(buffer);

    internal bool HasSecondaryOverlayLookups(string logicalTypeName) => Indexes.HasSecondaryOverlayLookups(logicalTypeName);

    /// <summary>
    /// Returns a Result, unlike the bool overlay checks around it.
    /// </summary>
    internal Result TryReserveSecondaryOverlayForCells(string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
        => Indexes.TryReserveSecondaryOverlayForCells(logicalTypeName, cells);

    internal bool OverlayContainsFirstKey(string logicalTypeName, string indexSignature, LorrovexCellValue firstKey)
        => Indexes.OverlayContainsFirstKey(logicalTypeName, indexSignature, firstKey);

    /// <summary>
    /// Four insert staging shapes: a single cell row, a batch of cell rows, rows from pk templates
    /// with a first replacement key, and a flat int32 block; all go to Mutations.
    /// </summary>
    internal void StageInsert(ulong txn, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
        => Mutations.StageInsert(txn, logicalTypeName, cells);

    internal void StageInsertRowBatch(
        ulong txn,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows)
        => Mutations.StageInsertRowBatch(txn, logicalTypeName, rows);

    internal void StageInsertRowBatchFromPkTemplates(
        ulong txn,
        string logicalTypeName,
        LorrovexCellValue[][] cellRows,
        int firstReplacementPk,
        int rowCount)
        => Mutations.StageInsertRowBatchFromPkTemplates(txn, logicalTypeName, cellRows, firstReplacementPk, rowCount);

    internal void StageInt32DenseInsert(ulong txn, string logicalTypeName, int[] flat, int colCount, int rowCount)
        => Mutations.StageInt32DenseInsert(txn, logicalTypeName, flat, colCount, rowCount);

    /// <summary>
    /// Exponential growth for pending dense inserts so import + finalize does not copy O(n²) as
    /// <c>dstRowOffset</c> increases. Trims unused tail on next call or at commit.
    /// </summary>
    internal void EnsurePendingInsertCapacity(ulong txn, int additionalRows)
        => Mutations.EnsurePendingInsertCapacity(txn, additionalRows);

    /// <summary>
    /// Delete preparation returns an outcome value inside a Result, whereas StageDelete records the
    /// delete directly.
    /// </summary>
    internal Result<LorrovexDeletePrepareOutcome> TryPrepareDeleteForTxn(ulong txn, string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes)
        => Mutations.TryPrepareDeleteForTxn(txn, logicalTypeName, primaryKeyBytes);

    /// <summary>
    /// DELETE removes one row from an inserted batch: keep two homogeneous inserts so other PKs stay visible.
    /// </summary>
    internal static void ReplaceCellsBatchInsertWithSplit(
        LorrovexLivePendingTxnBuffer buffer,
        int index,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows,
        int removeRowIndex)
        => LorrovexMutationService.ReplaceCellsBatchInsertWithSplit(buffer, index, logicalTypeName, rows, removeRowIndex);

    /// <summary>DELETE one row from a dense int32 batch — preserve the other <c>RowCount - 1</c> rows.</summary>
    internal static void ReplaceDenseInsertWithSplit(
        LorrovexLivePendingTxnBuffer buffer,
        int index,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount,
        int removeRowIndex)
        => LorrovexMutationService.ReplaceDenseInsertWithSplit(buffer, index, logicalTypeName, flat, colCount, rowCount, removeRowIndex);

    /// <summary>
    /// Minimum <c>MinimumActiveReadSnapshot</c> from <c>LorrovexDatabase.TryVacuumLiveRows</c> for the next
    /// <see cref="CommitWriteTxn"/>, or null when the legacy contiguous-run path applies.
    /// </summary>
    internal void SetCommitSnapshotHorizon(ulong? minimumActiveSnapshot) => Mutations.SetCommitSnapshotHorizon(minimumActiveSnapshot);

    /// <summary>
    /// Commit returns a Result while abort returns nothing, so only commit can report failure.
    /// </summary>
    internal Result CommitWriteTxn(ulong txn) => Mutations.CommitWriteTxn(txn);

    /// <summary>
    /// Takes the committed buffer itself; compare MarkLogicalTypeDirty, which marks a single name.
    /// </summary>
    internal void MarkCommittedBufferTypesDirty(LorrovexLivePendingTxnBuffer buffer)
        => Mutations.MarkCommittedBufferTypesDirty(buffer);

    internal void AbortWriteTxn(ulong txn) => Mutations.AbortWriteTxn(txn);

    /// <summary>
    /// Index-seek reads come in count, enumerate and first-key bucket forms; the enumerate forms
    /// use bool plus out rather than Result.
    /// </summary>
    internal Result<long> TryCountVisibleRowsForIndexSeek(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        ulong readSnapshotTxnId)
        => Indexes.TryCountVisibleRowsForIndexSeek(logicalTypeName, table, seek, readSnapshotTxnId);

    internal bool TryEnumerateVisibleRowsByIndexedFieldEquality(
        string logicalTypeName,
        ushort fieldOrdinal,
        LorrovexCellValue fieldValue,
        ulong readSnapshotTxnId,
        out IEnumerable<LorrovexRowRecord> rows)
        => Indexes.TryEnumerateVisibleRowsByIndexedFieldEquality(logicalTypeName, fieldOrdinal, fieldValue, readSnapshotTxnId, out rows);

    /// <summary>
    /// Coverage tooling skips this forward; it is the list form of index-seek enumeration.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal bool TryEnumerateVisibleRowsForIndexSeek(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        ulong readSnapshotTxnId,
        out IReadOnlyList<LorrovexRowRecord> rows)
        => Indexes.TryEnumerateVisibleRowsForIndexSeek(logicalTypeName, table, seek, readSnapshotTxnId, out rows);

    internal bool TryGetFirstKeyOrderedPostingBucket(
        string logicalTypeName,
        LorrovexCellValue firstKey,
        out LorrovexIndexPostingBucket? bucket)
        => Indexes.TryGetFirstKeyOrderedPostingBucket(logicalTypeName, firstKey, out bucket);

    /// <summary>
    /// Contiguous-range reads take a start and count plus a snapshot and either a cap or a limit.
    /// </summary>
    internal bool TryEnumerateCappedRowsFromContiguousRange(
        string logicalTypeName,
        int rangeStart,
        int rangeCount,
        ulong readSnapshotTxnId,
        int cap,
        out List<LorrovexRowRecord> rows)
        => Indexes.TryEnumerateCappedRowsFromContiguousRange(logicalTypeName, rangeStart, rangeCount, readSnapshotTxnId, cap, out rows);

    internal bool TryCountVisibleRowsInContiguousPostingRange(
        int rangeStart,
        int rangeCount,
        ulong readSnapshotTxnId,
        int limit,
        out long count)
        => Indexes.TryCountVisibleRowsInContiguousPostingRange(rangeStart, rangeCount, readSnapshotTxnId, limit, out count);

    /// <summary>
    /// Counts with Result&lt;int&gt; here, while the less-than variant earlier returns
    /// Result&lt;long&gt;.
    /// </summary>
    internal Result<int> TryCountVisibleInt32PrimaryKeyHalfOpenRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int loInclusive,
        int hiExclusive,
        ulong readSnapshotTxnId)
        => Indexes.TryCountVisibleInt32PrimaryKeyHalfOpenRange(logicalTypeName, table, loInclusive, hiExclusive, readSnapshotTxnId);

    /// <summary>
    /// Each row is paired with IsPendingInsert, so a scan can tell rows staged by txnId from
    /// committed ones read at committedSnapshotTxnId.
    /// </summary>
    internal IEnumerable<(LorrovexRowRecord Row, bool IsPendingInsert)> EnumerateRowsForBulkDeletePredicateScan(
        ulong txnId,
        string logicalTypeName,
        ulong committedSnapshotTxnId)
        => Mutations.EnumerateRowsForBulkDeletePredicateScan(txnId, logicalTypeName, committedSnapshotTxnId);

    internal IEnumerable<LorrovexRowRecord> EnumeratePendingInsertRowsForTxn(ulong txnId, string logicalTypeName)
        => Mutations.EnumeratePendingInsertRowsForTxn(txnId, logicalTypeName);

    /// <summary>
    /// minimumActiveSnapshot may be null; the int result and the maxRowsToRemove bound are handled
    /// in Mutations.
    /// </summary>
    internal int TryVacuumRows(ulong? minimumActiveSnapshot, int maxRowsToRemove) => Mutations.TryVacuumRows(minimumActiveSnapshot, maxRowsToRemove);

    /// <summary>
    /// Three registration forms for committed row indices: bare, list-only, and with cells; the
    /// batch form takes a base index and several rows.
    /// </summary>
    internal void RegisterCommittedRowIndex(string logicalTypeName, int rowIndex)
        => Indexes.RegisterCommittedRowIndex(logicalTypeName, rowIndex);

    internal void RegisterCommittedRowIndexListOnly(string logicalTypeName, int rowIndex)
        => Indexes.RegisterCommittedRowIndexListOnly(logicalTypeName, rowIndex);

    internal void RegisterCommittedRowIndex(string logicalTypeName, int rowIndex, ImmutableArray<LorrovexCellValue> cells)
        => Indexes.RegisterCommittedRowIndex(logicalTypeName, rowIndex, cells);

    internal void RegisterCommittedRowIndexBatch(
        string logicalTypeName,
        int baseRowIndex,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows)
        => Indexes.RegisterCommittedRowIndexBatch(logicalTypeName, baseRowIndex, rows);

    /// <summary>
    /// Returns bool rather than Result.
    /// </summary>
    internal bool TryCommitInsertInt32DenseContiguousZeroBased(
        ulong txn,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount)
        => Mutations.TryCommitInsertInt32DenseContiguousZeroBased(txn, logicalTypeName, flat, colCount, rowCount);

    /// <summary>
    /// Reads the same flat, colCount and rowCount shape used for dense staging, starting at
    /// baseIndex.
    /// </summary>
    internal void RegisterSecondaryIndexesForDenseRange(
        string logicalTypeName,
        int baseIndex,
        ReadOnlySpan<int> flat,
        int colCount,
        int rowCount)
        => Indexes.RegisterSecondaryIndexesForDenseRange(logicalTypeName, baseIndex, flat, colCount, rowCount);

    internal void CommitInsertRowBatchFromPkTemplates(
        ulong txn,
        string logicalTypeName,
        LorrovexCellValue[][] cellRows,
        int firstPk,
        int rowCount)
        => Mutations.CommitInsertRowBatchFromPkTemplates(txn, logicalTypeName, cellRows, firstPk, rowCount);

    /// <summary>
    /// Uses one sample row for rowCount rows starting at baseRowIndex; the batch form below passes
    /// every row.
    /// </summary>
    internal void AppendSecondaryOrderedRowIndexRange(
        string logicalTypeName,
        int baseRowIndex,
        ImmutableArray<LorrovexCellValue> sampleRow,
        int rowCount)
        => Indexes.AppendSecondaryOrderedRowIndexRange(logicalTypeName, baseRowIndex, sampleRow, rowCount);

    internal void RegisterPrimaryKeyRowIndex(
        LorrovexPrimaryKeyRowIndexMap map,
        LorrovexTypeDescriptor type,
        ImmutableArray<LorrovexCellValue> cells,
        int rowIndex)
        => Indexes.RegisterPrimaryKeyRowIndex(map, type, cells, rowIndex);

    internal void AppendSecondaryOrderedRowIndexBatch(
        string logicalTypeName,
        int baseRowIndex,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows)
        => Indexes.AppendSecondaryOrderedRowIndexBatch(logicalTypeName, baseRowIndex, rows);

    /// <summary>
    /// The caller supplies the bucket dictionary keyed by first value along with the descriptor and
    /// run bounds.
    /// </summary>
    internal void AppendOrMergeContiguousOrderedPostingRun(
        string logicalTypeName,
        SecondaryOrderedLookupDescriptor descriptor,
        Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket> bucketsByFirstValue,
        LorrovexCellValue firstValue,
        int rangeStart,
        int rangeCount)
        => Indexes.AppendOrMergeContiguousOrderedPostingRun(logicalTypeName, descriptor, bucketsByFirstValue, firstValue, rangeStart, rangeCount);

    internal void RebuildLogicalTypeRowIndices() => Indexes.RebuildLogicalTypeRowIndices();

    internal void RebuildSecondaryIndexesFromCommittedRowLists() => Indexes.RebuildSecondaryIndexesFromCommittedRowLists();

    /// <summary>
    /// Applies a committed buffer; the static helper after it reports the logical type and inserted
    /// count through out values and a bool.
    /// </summary>
    internal void ApplyCommittedTxnBuffer(ulong txn, LorrovexLivePendingTxnBuffer buffer) => Mutations.ApplyCommittedTxnBuffer(txn, buffer);

    internal static bool TryRecordCommittedPhysicalCountForBatchInserts(
        LorrovexLivePendingTxnBuffer buffer,
        out string logicalTypeName,
        out int insertedCount)
        => LorrovexMutationService.TryRecordCommittedPhysicalCountForBatchInserts(buffer, out logicalTypeName, out insertedCount);

    /// <summary>
    /// Outputs the superseded row index and that row's cells together.
    /// </summary>
    internal bool TrySupersedeVisibleRow(ulong xmaxTxn, string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes, out int supersededRowIndex, out ImmutableArray<LorrovexCellValue> supersededCells)
        => Mutations.TrySupersedeVisibleRow(xmaxTxn, logicalTypeName, primaryKeyBytes, out supersededRowIndex, out supersededCells);

    internal bool TryFindVisibleRowIndex(string logicalTypeName, ReadOnlySpan<byte> primaryKeyBytes, ulong snapshotTxnId, out int index)
        => Mutations.TryFindVisibleRowIndex(logicalTypeName, primaryKeyBytes, snapshotTxnId, out index);

    /// <summary>
    /// Also called at the end of the constructor.
    /// </summary>
    internal void BuildSecondaryFirstFieldLookupDescriptors() => Indexes.BuildSecondaryFirstFieldLookupDescriptors();

    internal void ClearSecondaryFirstFieldRowIndexMaps() => Indexes.ClearSecondaryFirstFieldRowIndexMaps();

    /// <summary>
    /// Excluded from coverage tooling; ApplySecondaryIndexesForUncheckpointedTail calls it per row
    /// and sorts afterwards.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal void AppendSecondaryOrderedRowIndexUnsorted(string logicalTypeName, int rowIndex, ImmutableArray<LorrovexCellValue> cells)
        => Indexes.AppendSecondaryOrderedRowIndexUnsorted(logicalTypeName, rowIndex, cells);

    /// <summary>
    /// Dirty marks are keyed by type name, index signature and first key, the three members of
    /// OrderedPostingBucketKey held in _dirtyOrderedPostingBuckets.
    /// </summary>
    internal void MarkOrderedPostingBucketDirty(string logicalTypeName, string indexSignature, LorrovexCellValue firstKey)
        => Indexes.MarkOrderedPostingBucketDirty(logicalTypeName, indexSignature, firstKey);

    internal bool IsOrderedPostingBucketDirty(string logicalTypeName, string indexSignature, LorrovexCellValue firstKey)
        => Indexes.IsOrderedPostingBucketDirty(logicalTypeName, indexSignature, firstKey);

    /// <summary>
    /// Finalizes every dirty bucket; the next method finalizes one bucket by its three-part key.
    /// </summary>
    internal void FinalizeDirtyOrderedPostingBuckets() => Indexes.FinalizeDirtyOrderedPostingBuckets();

    internal void FinalizeOrderedPostingBucket(
        string logicalTypeName,
        string indexSignature,
        LorrovexCellValue firstKey)
        => Indexes.FinalizeOrderedPostingBucket(logicalTypeName, indexSignature, firstKey);

    internal void TryFinalizeMutablePostingBucket(
        Dictionary<LorrovexCellValue, LorrovexIndexPostingBucket> bucketsByFirstValue,
        LorrovexCellValue firstKey,
        LorrovexIndexPostingBucket bucket,
        SecondaryOrderedLookupDescriptor descriptor)
        => Indexes.TryFinalizeMutablePostingBucket(bucketsByFirstValue, firstKey, bucket, descriptor);

    /// <summary>
    /// The bulk sort; EnsureSecondaryOrderedBucketsSorted and
    /// ApplySecondaryIndexesForUncheckpointedTail both reach it.
    /// </summary>
    internal void SortAllSecondaryOrderedBuckets() => Indexes.SortAllSecondaryOrderedBuckets();

    internal static bool TryResolveOrderedDescriptorBySignature(
        ImmutableArray<SecondaryOrderedLookupDescriptor> descriptors,
        string indexSignature,
        out SecondaryOrderedLookupDescriptor descriptor)
        => LorrovexIndexService.TryResolveOrderedDescriptorBySignature(descriptors, indexSignature, out descriptor);

    /// <summary>
    /// Static forward used by SecondaryOrderedRowIndexComparer below.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static int CompareCellsBySortSegments(
        ImmutableArray<SecondaryIndexSortSegment> segments,
        ImmutableArray<LorrovexCellValue> left,
        ImmutableArray<LorrovexCellValue> right)
        => LorrovexIndexService.CompareCellsBySortSegments(segments, left, right);

    /// <summary>
    /// One sort column of an ordered index: which cell, its wire type, direction, and a JSON path
    /// string carried with it.
    /// </summary>
    internal readonly record struct SecondaryIndexSortSegment(
        int CellIndex,
        ValmeDorType WireType,
        LorrovexIndexSortDirection Direction,
        string JsonPath);

    /// <summary>
    /// An ordered index as used at lookup: its signature, the cell index of its first field, and
    /// the full list of sort segments.
    /// </summary>
    internal readonly record struct SecondaryOrderedLookupDescriptor(
        string IndexSignature,
        int FirstFieldCellIndex,
        ImmutableArray<SecondaryIndexSortSegment> SortSegments);

    /// <summary>
    /// Record struct equality compares all three members, strings ordinally, which lets it serve as
    /// a HashSet key.
    /// </summary>
    internal readonly record struct OrderedPostingBucketKey(
        string LogicalTypeName,
        string IndexSignature,
        LorrovexCellValue FirstKey);

    /// <summary>
    /// Orders row indices rather than rows, so sorting n indices fetches cells on the order of n
    /// log n times.
    /// </summary>
    internal sealed class SecondaryOrderedRowIndexComparer : IComparer<int>
    {
        private readonly LorrovexLiveEngineState _owner;
        private readonly ImmutableArray<SecondaryIndexSortSegment> _segments;

        /// <summary>
        /// Keeps the owner so cells are fetched at compare time instead of being captured up front.
        /// </summary>
        public SecondaryOrderedRowIndexComparer(LorrovexLiveEngineState owner, ImmutableArray<SecondaryIndexSortSegment> segments)
        {
            _owner = owner;
            _segments = segments;
        }

        /// <summary>
        /// Each comparison fetches both rows' compare-view cells by index and lets the sort
        /// segments decide first.
        /// </summary>
        public int Compare(int leftRowIndex, int rightRowIndex)
        {
            int order = CompareCellsBySortSegments(
                _segments,
                _owner.GetRowCellsForIndexCompare(leftRowIndex),
                _owner.GetRowCellsForIndexCompare(rightRowIndex));
            // Equal cells fall back to row index, giving a total order: rows 7 and 3 with equal
            // cells sort as 3, 7.
            return order != 0 ? order : leftRowIndex.CompareTo(rightRowIndex);
        }
    }

    /// <summary>
    /// These statics forward to LorrovexIndexService; several take the descriptor or segment by in
    /// reference, so the struct is not copied at this hop.
    /// </summary>
    internal static bool TryResolveOrderedFirstKey(
        in SecondaryOrderedLookupDescriptor descriptor,
        ImmutableArray<LorrovexCellValue> cells,
        out LorrovexCellValue key)
        => LorrovexIndexService.TryResolveOrderedFirstKey(in descriptor, cells, out key);

    internal static LorrovexCellValue ResolveSortSegmentCell(
        ImmutableArray<LorrovexCellValue> cells,
        in SecondaryIndexSortSegment segment)
        => LorrovexIndexService.ResolveSortSegmentCell(cells, in segment);

    [ExcludeFromCodeCoverage]
    internal static int CompareNullableSegment(
        ValmeDorType wireType,
        in LorrovexCellValue left,
        in LorrovexCellValue right)
        => LorrovexIndexService.CompareNullableSegment(wireType, in left, in right);

    internal static string TrailingRangeJsonPath(
        in SecondaryOrderedLookupDescriptor descriptor,
        LorrovexIndexSeekSpec seek)
        => LorrovexIndexService.TrailingRangeJsonPath(in descriptor, seek);

    [ExcludeFromCodeCoverage]
    internal static bool TryResolveMatchingOrderedDescriptor(
        LorrovexTypeDescriptor table,
        LorrovexIndexSeekSpec seek,
        ImmutableArray<SecondaryOrderedLookupDescriptor> descriptors,
        out SecondaryOrderedLookupDescriptor descriptor)
        => LorrovexIndexService.TryResolveMatchingOrderedDescriptor(table, seek, descriptors, out descriptor);

    /// <summary>
    /// Equality prefixes resolve to EqualitySeekSegment values in a Result, the same segments
    /// MatchesEqualitySeekSegments takes to test row cells.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static Result<ImmutableArray<EqualitySeekSegment>> TryBuildEqualitySeekSegments(
        LorrovexTypeDescriptor table,
        ImmutableArray<LorrovexIndexEqualityBinding> equalityPrefix)
        => LorrovexIndexService.TryBuildEqualitySeekSegments(table, equalityPrefix);

    /// <summary>
    /// An equality seek condition: cell index, value to match, and a JSON path string.
    /// </summary>
    internal readonly record struct EqualitySeekSegment(
        int CellIndex,
        LorrovexCellValue Value,
        string JsonPath);

    [ExcludeFromCodeCoverage]
    internal static bool MatchesEqualitySeekSegments(
        ImmutableArray<LorrovexCellValue> rowCells,
        ImmutableArray<EqualitySeekSegment> equalitySegments)
        => LorrovexIndexService.MatchesEqualitySeekSegments(rowCells, equalitySegments);

    /// <summary>
    /// Takes a map from field ordinal to cell index, the mapping FindCellIndexForFieldOrdinal
    /// computes one ordinal at a time.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static ImmutableArray<SecondaryOrderedLookupDescriptor> BuildSecondaryOrderedLookupDescriptors(
        LorrovexTypeDescriptor table,
        Dictionary<ushort, int> fieldCellIndexByOrdinal)
        => LorrovexIndexService.BuildSecondaryOrderedLookupDescriptors(table, fieldCellIndexByOrdinal);

    [ExcludeFromCodeCoverage]
    internal static string BuildIndexSignature(ImmutableArray<LorrovexIndexSortField> fields)
        => LorrovexIndexService.BuildIndexSignature(fields);

    /// <summary>
    /// Looks up a descriptor by field ordinal; TryResolveOrderedDescriptorBySignature is the
    /// signature form.
    /// </summary>
    internal bool TryResolveOrderedDescriptorForFirstField(
        string logicalTypeName,
        ushort fieldOrdinal,
        out SecondaryOrderedLookupDescriptor descriptor)
        => Indexes.TryResolveOrderedDescriptorForFirstField(logicalTypeName, fieldOrdinal, out descriptor);

    /// <summary>
    /// Takes any sequence of row indices and a snapshot id.
    /// </summary>
    internal IEnumerable<LorrovexRowRecord> EnumerateVisibleRowsFromIndices(
        IEnumerable<int> rowIndices,
        ulong readSnapshotTxnId)
        => Indexes.EnumerateVisibleRowsFromIndices(rowIndices, readSnapshotTxnId);

    /// <summary>
    /// Placed here but forwarded to Mutations, as are the two telemetry methods after it.
    /// </summary>
    internal bool TryGetContiguousIndexFirstKeyPostingRange(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        ushort fieldOrdinal,
        LorrovexCellValue firstKey,
        out int rangeStart,
        out int rangeCount)
        => Mutations.TryGetContiguousIndexFirstKeyPostingRange(logicalTypeName, table, fieldOrdinal, firstKey, out rangeStart, out rangeCount);

    /// <summary>
    /// payloads is a string array paired with a starting rangeStart.
    /// </summary>
    internal Result<int> TryStageTelemetryPayloadBatchForTxn(
        ulong txn,
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int rangeStart,
        string[] payloads)
        => Mutations.TryStageTelemetryPayloadBatchForTxn(txn, logicalTypeName, table, rangeStart, payloads);

    /// <summary>
    /// rangeStart is output only.
    /// </summary>
    internal bool TryMatchTelemetrySessionInPlacePrimaryKeys(
        string logicalTypeName,
        LorrovexTypeDescriptor table,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        out int rangeStart)
        => Mutations.TryMatchTelemetrySessionInPlacePrimaryKeys(logicalTypeName, table, targetSessionId, firstReplacementId, rowsPerSession, out rangeStart);
}
