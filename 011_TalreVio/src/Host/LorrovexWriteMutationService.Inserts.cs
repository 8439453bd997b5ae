/*
 * Inserts rows into a logical type inside a write transaction and logs them. Each insert method
 * checks that the caller holds the write lock, resolves the type descriptor, and validates row
 * shape and batch limits. It then stages the rows in the engine core. If the transaction defers
 * data-plane WAL, the WAL frame is queued; otherwise it is appended to the WAL at once. Int32-only
 * rows take a separate path that skips general row encoding, and the per-row Int32 batch flattens
 * its input and hands it to the flat-buffer method. The file also deletes a row by an Int32 key,
 * and keeps one scratch buffer that is reused across Int32 batch WAL appends.
 */
using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Robotico.Result;
using Robotico.Result.Errors;
using ValmeDor;
using TalreVio.Wal;

namespace TalreVio.Host;

internal sealed partial class LorrovexWriteMutationService
{
    /// <summary>
    /// Insert a row whose cells are <b>Int32 only</b> (see <see cref="LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns"/>) using the hot-path slab
    /// stage and Int32-specific WAL unpack. The caller must hold the write lock.
    /// </summary>
    internal Result TryInsertInt32RowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<int> cells)
    {
        // The lock check comes before any lookup, so a missing lock is reported even when the type
        // name is also unknown.
        if (!_host._locks.IsWriteLockHeld)
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));

        var td = _host.FindTypeDescriptor(logicalTypeName);
        if (td == null)
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));

        // Shape is checked before the column-type check, so a wrong cell count reports
        // MDB_ROW_SHAPE even for a non-Int32 type.
        if (cells.Length != td.Fields.Length)
            return Result.Error(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));

        if (!td.IsAllInt32WireColumns())
            return Result.Error(new SimpleError("TryInsertInt32Row requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));

        // Types with no indexes take dense Int32 staging, with a copied array and a row count of
        // 1. Indexed types convert the cells to general cell values and use the ordinary
        // StageInsert path.
        var staged = td.Indexes.IsDefaultOrEmpty
            ? _host._engineCore.StageInt32DenseInsert(
                txnId,
                logicalTypeName,
                cells.ToArray(),
                cells.Length,
                1)
            : _host._engineCore.StageInsert(
                txnId,
                logicalTypeName,
                LorrovexInt32RowCellMaterializer.ToImmutableCells(cells.AsSpan()));
        if (staged.IsError(out var e0))
            return Result.Error(e0);

        // Staging has already succeeded at this point. In deferred mode the frame is only built
        // and queued, and success is returned even when the deferred frame list is null, in which
        // case nothing is queued.
        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            if (_host._walStaging.DeferredDataPlaneFrames != null)
            {
                // The UTF-8 name is looked up by the descriptor's LogicalTypeName, not by the
                // caller's string, so the frame carries the name as the descriptor records it.
                var tpDef = _host._walLogicalTypeNameUtf8[td.LogicalTypeName];
                var payloadDef = LorrovexWalFrameMarshaller.BuildInsertInt32RowPayload(txnId, tpDef, cells.AsSpan());
                _host._walStaging.DeferredDataPlaneFrames.Add((LorrovexWalPayloadKind.InsertInt32Row, payloadDef));
            }

            return Result.Success();
        }

        // In the direct path the frame is appended only after staging succeeds, so a staging error
        // writes nothing to the WAL.
        var tp = _host._walLogicalTypeNameUtf8[td.LogicalTypeName];
        var payload = LorrovexWalFrameMarshaller.BuildInsertInt32RowPayload(txnId, tp, cells.AsSpan());
        var wal = _host.AppendWalFrame(LorrovexWalPayloadKind.InsertInt32Row, payload, 0, false);
        if (wal.IsError(out var e1))
            return Result.Error(e1);

        return Result.Success();
    }

    /// <summary>
    /// Inserts one row of any supported cell types. An engine-assigned primary key may replace
    /// cells, the row is encoded to slab body bytes, and only then is it staged. The same encoded
    /// bytes become the WAL payload.
    /// </summary>
    internal Result TryInsertRowUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<LorrovexCellValue> cells)
    {
        if (!_host._locks.IsWriteLockHeld)
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));

        var td = _host.FindTypeDescriptor(logicalTypeName);
        if (td == null)
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));

        // workCells may differ from the caller's cells once an engine-assigned key is applied, so
        // everything after this step uses workCells.
        var workCellsResult = TryApplyEngineAssignedPrimaryKey(txnId, td, cells);
        if (!workCellsResult.IsSuccess(out var workCells, out var pkErr))
            return Result.Error(pkErr!);

        // Encoding runs before staging, so a row that cannot be encoded is rejected with nothing
        // staged and no frame built.
        var encResult = LorrovexSlabV2Codec.TryEncodeRowBody(td, workCells);
        if (!encResult.IsSuccess(out var bytes, out var encErr))
            return Result.Error(encErr!);

        // The staged row and the WAL body both come from workCells, so replaying the log yields
        // the same key the engine assigned.
        var staged = _host._engineCore.StageInsert(txnId, logicalTypeName, workCells);
        if (staged.IsError(out var e0))
            return Result.Error(e0);

        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            if (_host._walStaging.DeferredDataPlaneFrames != null)
            {
                var tpDef = _host._walLogicalTypeNameUtf8[td.LogicalTypeName];
                var payloadDef = LorrovexWalFrameMarshaller.BuildInsertRowBodyPayload(txnId, tpDef, bytes);
                _host._walStaging.DeferredDataPlaneFrames.Add((LorrovexWalPayloadKind.InsertRow, payloadDef));
            }

            return Result.Success();
        }

        var tp = _host._walLogicalTypeNameUtf8[td.LogicalTypeName];
        var payload = LorrovexWalFrameMarshaller.BuildInsertRowBodyPayload(txnId, tp, bytes);
        var wal = _host.AppendWalFrame(LorrovexWalPayloadKind.InsertRow, payload, 0, false);
        if (wal.IsError(out var e1))
            return Result.Error(e1);

        return Result.Success();
    }

    /// <summary>
    /// Insert many rows under one process-local commit using one WAL frame (<see cref="LorrovexWalPayloadKind.InsertRowBatch"/>). Caller must hold the write lock.
    /// Encodes each row with the same rules as <see cref="TryInsertRowUnderWriteLock"/>; checks batch byte size and estimated WAL payload before writing.
    /// </summary>
    /// <param name="options">
    /// Batch insert limits; see <see cref="LorrovexBulkInsertOptions"/>.
    /// </param>
    /// <returns>Success with <see cref="int"/> equal to <paramref name="rows"/>.Length, or an error.</returns>
    internal Result<int> TryInsertRowsUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<LorrovexCellValue>> rows,
        LorrovexBulkInsertOptions options)
    {
        if (!_host._locks.IsWriteLockHeld)
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));

        // A blank name throws instead of returning an error. Because the lock check runs first, a
        // missing lock still comes back as a Result.
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        if (rows.IsDefault || rows.Length == 0)
            return Result.Error<int>(new SimpleError("Batch insert requires at least one row.", "MDB_ARG"));

        // With every option left null this resolves to 65536 rows, 67108864 payload bytes and no
        // WAL cap, so the WAL estimate below is skipped.
        var (maxRows, maxPayload, maxWal) = ResolveBulkInsertOptions(options);

        if (rows.Length > maxRows)
            return Result.Error<int>(new SimpleError("Batch insert row count exceeds limit.", "MDB_BATCH_INSERT_LIMIT"));

        // A null cap turns the WAL check off, but a negative cap is rejected outright rather than
        // being treated as no limit.
        if (maxWal.HasValue && maxWal.GetValueOrDefault() < 0)
            return Result.Error<int>(new SimpleError("MaxWalBytesPerBatchInsert cannot be negative.", "MDB_ARG"));

        var td = _host.FindTypeDescriptor(logicalTypeName);
        if (td == null)
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));

        // Primary keys are applied to every row before any encoding. The first row that fails
        // aborts the whole batch, and nothing has been staged yet.
        var workRows = new ImmutableArray<LorrovexCellValue>[rows.Length];
        for (var r = 0; r < rows.Length; r++)
        {
            var wr = TryApplyEngineAssignedPrimaryKey(txnId, td, rows[r]);
            if (!wr.IsSuccess(out var row, out var pkErr))
                return Result.Error<int>(pkErr!);

            workRows[r] = row;
        }

        var bodies = new byte[rows.Length][];
        var rowByteLengths = new int[rows.Length];
        // This fills one encoded body and its byte length per row, in row order. The lengths feed
        // the WAL size estimate.
        var encR = TryEncodeStagedRowBodies(td, workRows, bodies, rowByteLengths);
        if (encR.IsError(out var encErr))
            return Result.Error<int>(encErr!);

        // The sum is kept in a long so that many large bodies cannot overflow. For example, bodies
        // of 100, 200 and 50 bytes total 350, which is compared against maxPayload.
        long totalBody = 0;
        for (var k = 0; k < bodies.Length; k++)
            totalBody += bodies[k].Length;
        var rowsArr = ImmutableArray.Create(workRows);

        if (totalBody > maxPayload)
            return Result.Error<int>(new SimpleError("Batch insert encoded row bytes exceed limit.", "MDB_BATCH_INSERT_BYTES"));

        var tp = _host._walLogicalTypeNameUtf8[td.LogicalTypeName];
        if (maxWal.HasValue)
        {
            // The WAL estimate uses the name length and the per-row lengths. Both size limits are
            // checked before staging, so an oversized batch leaves no trace.
            var estimated = LorrovexWalFrameMarshaller.GetInsertRowBatchFrameByteLength(tp.Length, rowByteLengths);
            if (estimated > maxWal.GetValueOrDefault())
                return Result.Error<int>(new SimpleError("Estimated WAL frame size exceeds batch insert WAL cap.", "MDB_BATCH_INSERT_WAL"));
        }

        // Only the direct path calls TryEnsureWalRevisionSupportsBatchInsert. The deferred path
        // stages and queues without that check.
        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            // On the deferred path the frame is queued only after staging succeeds, so a staging
            // error leaves no queued frame for rows that were never staged.
            var stagedDef = _host._engineCore.StageInsertRowBatch(txnId, logicalTypeName, rowsArr);
            if (stagedDef.IsError(out var stageErr))
                return Result.Error<int>(stageErr);

            if (_host._walStaging.DeferredDataPlaneFrames != null)
            {
                var payloadDef = LorrovexWalFrameMarshaller.BuildInsertRowBatchPayload(txnId, tp, bodies);
                _host._walStaging.DeferredDataPlaneFrames.Add((LorrovexWalPayloadKind.InsertRowBatch, payloadDef));
            }

            return Result.Success(rows.Length);
        }

        // The WAL revision check runs before staging, so a WAL that cannot take batch frames
        // rejects the batch with nothing staged. When it reports justOpenedLegacy, the host is
        // notified through NotifyWalStreamFullyFlushed before the rows are staged.
        var walResult = _host.TryEnsureWalRevisionSupportsBatchInsert(out var justOpenedLegacy);
        if (walResult.IsError(out var walErr))
            return Result.Error<int>(walErr);

        if (justOpenedLegacy)
            _host.NotifyWalStreamFullyFlushed();

        // On the non-deferred path the rows are staged before the WAL frame is appended, as for
        // single rows, so a staging failure leaves no frame in the log for rows never staged.
        var staged = _host._engineCore.StageInsertRowBatch(txnId, logicalTypeName, rowsArr);
        if (staged.IsError(out var e0))
            return Result.Error<int>(e0);

        // The payload holds the bodies in the same order as rowsArr, keeping the logged rows
        // aligned with the staged ones.
        var payload = LorrovexWalFrameMarshaller.BuildInsertRowBatchPayload(txnId, tp, bodies);
        var wal = _host.AppendWalFrame(LorrovexWalPayloadKind.InsertRowBatch, payload, 0, false);
        if (wal.IsError(out var eWal))
            return Result.Error<int>(eWal);

        return Result.Success(rows.Length);
    }

    /// <summary>
    /// Batch-inserts Int32-only logical rows (same rules as <see cref="TryInsertInt32RowUnderWriteLock"/> per row) using <see cref="LorrovexWalPayloadKind.InsertInt32RowBatch"/> and a single
    /// <see cref="LorrovexEngineCore.EnsurePendingInsertCapacity"/> + <see cref="LorrovexWalFrameMarshaller.WriteInsertInt32RowBatchPayload"/> encode (no per-row payload allocation).
    /// </summary>
    internal Result<int> TryInsertInt32RowsUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options)
    {
        if (!_host._locks.IsWriteLockHeld)
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));

        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        if (rows.IsDefault || rows.Length == 0)
            return Result.Error<int>(new SimpleError("Batch insert requires at least one row.", "MDB_ARG"));

        var (maxRows, maxPayload, maxWal) = ResolveBulkInsertOptions(options);

        if (rows.Length > maxRows)
            return Result.Error<int>(new SimpleError("Batch insert row count exceeds limit.", "MDB_BATCH_INSERT_LIMIT"));

        if (maxWal.HasValue && maxWal.GetValueOrDefault() < 0)
            return Result.Error<int>(new SimpleError("MaxWalBytesPerBatchInsert cannot be negative.", "MDB_ARG"));

        var td = _host.FindTypeDescriptor(logicalTypeName);
        if (td == null)
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));

        // The column count comes from the descriptor, and every row below must match it.
        var colCount = td.Fields.Length;
        if (!td.IsAllInt32WireColumns())
            return Result.Error<int>(new SimpleError("TryInsertInt32Rows requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));

        var rowCount = rows.Length;
        // Each Int32 cell takes 4 bytes, and the product is computed in long to avoid int
        // overflow. For example, 65536 rows × 300 columns × 4 gives 78,643,200 bytes, which
        // exceeds the default 67,108,864 limit, so the batch is rejected.
        if ((long)rowCount * colCount * 4L > maxPayload)
            return Result.Error<int>(new SimpleError("Batch insert encoded row bytes exceed limit.", "MDB_BATCH_INSERT_BYTES"));

        var tp = _host._walLogicalTypeNameUtf8[td.LogicalTypeName];
        if (maxWal.HasValue)
        {
            // The size limits are checked before the flat buffer is allocated, so an oversized
            // batch never allocates it.
            var walEst = LorrovexWalFrameMarshaller.GetInsertInt32RowBatchFrameByteLength(tp.Length, rowCount, colCount);
            if (walEst > maxWal.GetValueOrDefault())
                return Result.Error<int>(new SimpleError("Estimated WAL frame size exceeds batch insert WAL cap.", "MDB_BATCH_INSERT_WAL"));
        }

        // Cells are laid out row-major: row i occupies flat[i*colCount .. i*colCount+colCount-1].
        // For example, rows [1,2] and [3,4] become [1,2,3,4].
        var flat = new int[rowCount * colCount];
        var j = 0;
        for (var i = 0; i < rowCount; i++)
        {
            // A single short or long row aborts the whole batch before anything is staged.
            var row = rows[i];
            if (row.Length != colCount)
                return Result.Error<int>(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));

            row.AsSpan().CopyTo(flat.AsSpan(j, colCount));
            j += colCount;
        }

        // Ownership is transferred because flat was just allocated here and no caller holds it,
        // which avoids a second copy. The flat method repeats the lock, limit and descriptor
        // checks.
        return TryInsertInt32RowsFlatUnderWriteLock(txnId, logicalTypeName, flat, colCount, rowCount, options, transferFlatOwnership: true);
    }

    /// <summary>
    /// Like <see cref="TryInsertInt32RowsUnderWriteLock(ulong, string, ImmutableArray{ImmutableArray{int}}, LorrovexBulkInsertOptions)"/> but takes the cells
    /// as one row-major <paramref name="flat"/> buffer instead of per-row arrays.
    /// Caller must hold the write lock.
    /// </summary>
    /// <remarks>
    /// When <paramref name="transferFlatOwnership"/> or <see cref="LorrovexBulkInsertOptions.TransferFlatBufferOwnership"/> is true, the engine core adopts
    /// <paramref name="flat"/> without cloning.
    /// </remarks>
    internal Result<int> TryInsertInt32RowsFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount,
        LorrovexBulkInsertOptions options,
        bool transferFlatOwnership = false)
    {
        if (!_host._locks.IsWriteLockHeld)
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));

        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        ArgumentNullException.ThrowIfNull(flat);
        // The buffer length must equal rowCount × colCount exactly; for example, 3 rows of 2
        // columns need a length of 6. A zero or negative count is rejected before any limit is
        // read.
        if (rowCount <= 0 || colCount <= 0 || flat.Length != rowCount * colCount)
            return Result.Error<int>(new SimpleError("Flat buffer shape mismatch.", "MDB_ROW_SHAPE"));

        var (maxRows, maxPayload, maxWal) = ResolveBulkInsertOptions(options);

        if (rowCount > maxRows)
            return Result.Error<int>(new SimpleError("Batch insert row count exceeds limit.", "MDB_BATCH_INSERT_LIMIT"));

        if (maxWal.HasValue && maxWal.GetValueOrDefault() < 0)
            return Result.Error<int>(new SimpleError("MaxWalBytesPerBatchInsert cannot be negative.", "MDB_ARG"));

        var td = _host.FindTypeDescriptor(logicalTypeName);
        if (td == null)
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));

        // colCount is supplied by the caller here, so it must be checked against the descriptor's
        // field count.
        if (colCount != td.Fields.Length)
            return Result.Error<int>(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));

        if (!td.IsAllInt32WireColumns())
            return Result.Error<int>(new SimpleError("TryInsertInt32RowsFlat requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));

        if ((long)rowCount * colCount * 4L > maxPayload)
            return Result.Error<int>(new SimpleError("Batch insert encoded row bytes exceed limit.", "MDB_BATCH_INSERT_BYTES"));

        var tp = _host._walLogicalTypeNameUtf8[td.LogicalTypeName];
        if (maxWal.HasValue)
        {
            var walEst = LorrovexWalFrameMarshaller.GetInsertInt32RowBatchFrameByteLength(tp.Length, rowCount, colCount);
            if (walEst > maxWal.GetValueOrDefault())
                return Result.Error<int>(new SimpleError("Estimated WAL frame size exceeds batch insert WAL cap.", "MDB_BATCH_INSERT_WAL"));
        }

        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            // Both paths call EnsurePendingInsertCapacity with 1, matching the single
            // StageInt32DenseInsert call that follows.
            _host._engineCore.EnsurePendingInsertCapacity(txnId, 1);
            // Without transferred ownership the engine stages a copy, so later changes the caller
            // makes to flat do not reach the staged rows. The WAL payload is still read from flat
            // during this call.
            var streamDef = transferFlatOwnership || options.TransferFlatBufferOwnership ? flat : CloneFlatCells(flat);
            var stagedDef = _host._engineCore.StageInt32DenseInsert(
                txnId,
                logicalTypeName,
                streamDef,
                colCount,
                rowCount);
            if (stagedDef.IsError(out var stageErr))
                return Result.Error<int>(stageErr);

            // The frame is queued only once the rows are staged, so a rejected batch leaves none.
            if (_host._walStaging.DeferredDataPlaneFrames != null)
            {
                // The deferred payload gets its own array because it stays in the queue after this
                // call returns. The shared scratch buffer would be overwritten by the next batch.
                var defPayload = new byte[LorrovexWalFrameMarshaller.GetInsertInt32RowBatchPayloadByteLength(tp.Length, rowCount, colCount)];
                LorrovexWalFrameMarshaller.WriteInsertInt32RowBatchPayload(defPayload, txnId, tp, (ushort)colCount, rowCount, flat);
                _host._walStaging.DeferredDataPlaneFrames.Add((LorrovexWalPayloadKind.InsertInt32RowBatch, defPayload));
            }

            return Result.Success(rowCount);
        }

        var walResult = _host.TryEnsureWalRevisionSupportsBatchInsert(out var justOpenedLegacy);
        if (walResult.IsError(out var walErr))
            return Result.Error<int>(walErr);

        if (justOpenedLegacy)
            _host.NotifyWalStreamFullyFlushed();

        // As on the deferred path, rows are staged before the WAL frame is written, so a staging
        // error appends nothing.
        _host._engineCore.EnsurePendingInsertCapacity(txnId, 1);
        var stream = transferFlatOwnership || options.TransferFlatBufferOwnership ? flat : CloneFlatCells(flat);
        var staged = _host._engineCore.StageInt32DenseInsert(
            txnId,
            logicalTypeName,
            stream,
            colCount,
            rowCount);
        if (staged.IsError(out var e0))
            return Result.Error<int>(e0);

        var payloadByteLength = LorrovexWalFrameMarshaller.GetInsertInt32RowBatchPayloadByteLength(tp.Length, rowCount, colCount);
        // The scratch buffer is reused here, so AppendWalFrame must finish with the payload before
        // this service writes another Int32 batch into the buffer.
        var wholePayload = EnsureWalInt32InsertBatchPayloadScratch(payloadByteLength);
        LorrovexWalFrameMarshaller.WriteInsertInt32RowBatchPayload(wholePayload, txnId, tp, (ushort)colCount, rowCount, flat);
        var wal = _host.AppendWalFrame(LorrovexWalPayloadKind.InsertInt32RowBatch, wholePayload, 0, false);
        if (wal.IsError(out var eWal))
            return Result.Error<int>(eWal);

        return Result.Success(rowCount);
    }

    /// <summary>
    /// Returns a new array of the same length with the same cells, and an empty input gives an
    /// empty array. It is used so the engine never holds the caller's buffer unless ownership was
    /// transferred.
    /// </summary>
    internal static int[] CloneFlatCells(int[] flat)
    {
        var c = new int[flat.Length];
        flat.AsSpan().CopyTo(c);
        return c;
    }

    /// <summary>
    /// Returns a reusable scratch buffer sized for an Int32 row batch WAL payload
    /// so a single <see cref="LorrovexLiveDatabase.AppendWalFrame"/> can use a span without allocating.
    /// </summary>
    internal Span<byte> EnsureWalInt32InsertBatchPayloadScratch(int byteLength)
    {
        // The buffer only grows and never shrinks, so it keeps the size of the largest batch seen
        // so far.
        if (_walInt32InsertBatchPayloadScratch == null || _walInt32InsertBatchPayloadScratch.Length < byteLength)
            _walInt32InsertBatchPayloadScratch = new byte[byteLength];

        // The span is trimmed to byteLength, so leftover bytes from a larger earlier payload are
        // not included. For example, a 4096-byte buffer asked for 1000 bytes returns its first
        // 1000.
        return _walInt32InsertBatchPayloadScratch.AsSpan(0, byteLength);
    }

    /// <summary>
    /// Each null limit falls back to its default: 65536 rows and 67108864 payload bytes. The WAL
    /// cap has no default, and null means unchecked.
    /// </summary>
    internal static (int MaxRows, long MaxPayload, long? MaxWal) ResolveBulkInsertOptions(LorrovexBulkInsertOptions options) =>
        (
            options.MaxRows ?? 65536,
            options.MaxPayloadBytes ?? 67108864L,
            options.MaxWalBytesPerBatchInsert);

    /// <summary>
    /// Encodes <paramref name="keyFirstCell"/> as the Int32 primary key value and deletes the matching row.
    /// </summary>
    internal Result TryDeleteInt32RowByFirstCellUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int keyFirstCell)
    {
        // The key is encoded against the resolved descriptor. An unknown type or an encoding
        // failure returns an error before any delete is attempted.
        var td = _host.FindTypeDescriptor(logicalTypeName);
        if (td == null)
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        var keyResult = LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(td, LorrovexCellValue.Int32(keyFirstCell));
        if (!keyResult.IsSuccess(out var pkBytes, out var err))
            return Result.Error(err!);

        // The delete is carried out by the byte-keyed method, which receives the encoded key
        // together with the same transaction and type name.
        return TryDeleteByPrimaryKeyBytesUnderWriteLock(txnId, logicalTypeName, pkBytes);
    }
}
