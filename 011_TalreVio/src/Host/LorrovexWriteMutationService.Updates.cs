/*
 * Stages in-place updates, whole-column value writes and deltas, and deletes for one logical type
 * inside a transaction, and records each change as a WAL frame. Every method follows the same
 * order: require the write lock, resolve the type descriptor, validate the input's shape, stage
 * the change in the engine core, and only then build the WAL payload. The WAL payload uses the
 * type's UTF-8 name, taken from the host's name map. The three row-update methods and the generic
 * update check the WAL staging state. If the active write transaction defers data-plane WAL, they
 * queue the frame on the deferred list instead of appending it. The column, delta and delete
 * methods always append immediately.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using System.Collections.Immutable;
using ValmeDor;
using TalreVio.Wal;

namespace TalreVio.Host;

internal sealed partial class LorrovexWriteMutationService
{
    /// <summary>
    /// Updates one all-Int32 row. The caller's span is copied into an owned array because that same
    /// array is passed to engine staging and then encoded into the WAL payload, and neither may
    /// depend on the caller's memory after return.
    /// </summary>
    internal Result TryUpdateInt32RowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ReadOnlySpan<int> cells)
    {
        // Each entry point rejects callers without the write lock before it touches type
        // descriptors, engine staging or WAL state.
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        var type = _host.FindTypeDescriptor(logicalTypeName);
        if (type is null)
        {
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        // The row must supply exactly one cell per field of the descriptor, e.g. a 3-field type
        // needs exactly 3 cells.
        if (cells.Length != type.Fields.Length)
        {
            return Result.Error(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type))
        {
            return Result.Error(new SimpleError("TryUpdateInt32RowInPlace requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));
        }

        // An uninitialized allocation is fine here because the next line overwrites every element,
        // since both lengths equal cells.Length.
        var copy = GC.AllocateUninitializedArray<int>(cells.Length);
        cells.CopyTo(copy);
        var stage = _host._engineCore.TryStageInt32RowUpdateForTxn(txnId, logicalTypeName, type, copy);
        if (stage.IsError(out var err))
        {
            return Result.Error(err);
        }

        // In deferred mode the frame is queued and not written now. If the deferred list is null,
        // the update stays staged, no frame is queued, and success is still returned.
        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            if (_host._walStaging.DeferredDataPlaneFrames is not null)
            {
                // The WAL name is looked up by the descriptor's LogicalTypeName, not by the
                // caller-supplied string.
                var nameUtf8 = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
                var payload = LorrovexWalUpdateInt32RowPayloadCodec.Build(txnId, nameUtf8, copy);
                _host._walStaging.DeferredDataPlaneFrames.Add((LorrovexWalPayloadKind.UpdateInt32RowInPlace, payload));
            }

            return Result.Success();
        }

        var name = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
        var immediatePayload = LorrovexWalUpdateInt32RowPayloadCodec.Build(txnId, name, copy);
        return _host.AppendWalFrame(LorrovexWalPayloadKind.UpdateInt32RowInPlace, immediatePayload);
    }

    /// <summary>
    /// Batch form of the Int32 row update. The jagged rows are flattened row-major into one buffer
    /// that serves both staging and the WAL payload. For example, 3 rows of 2 columns give a flat
    /// length of 6, with row i at offsets 2i and 2i+1.
    /// </summary>
    internal Result<int> TryUpdateInt32RowsInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        ImmutableArray<ImmutableArray<int>> rows,
        LorrovexBulkInsertOptions options)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        // IsDefault is tested first because reading Length on a default ImmutableArray throws.
        if (rows.IsDefault || rows.Length == 0)
        {
            return Result.Error<int>(new SimpleError("Batch update requires at least one row.", "MDB_ARG"));
        }

        var type = _host.FindTypeDescriptor(logicalTypeName);
        if (type is null)
        {
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        var colCount = type.Fields.Length;
        if (!LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type))
        {
            return Result.Error<int>(new SimpleError("TryUpdateInt32RowsInPlace requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));
        }

        var rowCount = rows.Length;
        var flat = new int[rowCount * colCount];
        var w = 0;
        for (var i = 0; i < rowCount; i++)
        {
            var r = rows[i];
            // A row with the wrong width aborts the loop before anything is staged, so the partly
            // filled buffer is simply discarded.
            if (r.Length != colCount)
            {
                return Result.Error<int>(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));
            }

            r.AsSpan().CopyTo(flat.AsSpan(w, colCount));
            w += colCount;
        }

        var staged = _host._engineCore.TryStageInt32UpdateBatchForTxn(txnId, logicalTypeName, type, flat, colCount, rowCount);
        if (!staged.IsSuccess(out var stagedCount, out var stagedErr))
        {
            return Result.Error<int>(stagedErr);
        }

        // The engine must report exactly one staged row per input row. Otherwise the call fails
        // before any WAL payload is built.
        if (stagedCount != rowCount)
        {
            return Result.Error<int>(new SimpleError("Batch update staging count mismatch.", "MDB_ROW_SHAPE"));
        }

        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            if (_host._walStaging.DeferredDataPlaneFrames is not null)
            {
                var nameUtf8 = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
                // The batch payload stores the column count as a ushort together with the row
                // count and the flat cells.
                var payload = LorrovexWalUpdateInt32RowBatchPayloadCodec.Build(txnId, nameUtf8, (ushort)colCount, rowCount, flat);
                _host._walStaging.DeferredDataPlaneFrames.Add((LorrovexWalPayloadKind.UpdateInt32RowBatch, payload));
            }

            return Result.Success(rowCount);
        }

        var batchName = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
        var batchPayload = LorrovexWalUpdateInt32RowBatchPayloadCodec.Build(txnId, batchName, (ushort)colCount, rowCount, flat);
        var batchWal = _host.AppendWalFrame(LorrovexWalPayloadKind.UpdateInt32RowBatch, batchPayload);
        if (batchWal.IsError(out var batchWalErr))
        {
            return Result.Error<int>(batchWalErr);
        }

        return Result.Success(rowCount);
    }

    /// <summary>
    /// Same as the jagged batch update, but the caller passes an already row-major buffer, and that
    /// array itself goes to staging and the WAL payload. The row count is derived: a length of 12
    /// with colCount 3 gives 4 rows, while a length of 10 with colCount 3 is rejected because 10 %
    /// 3 = 1.
    /// </summary>
    internal Result<int> TryUpdateInt32RowsInPlaceFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        LorrovexBulkInsertOptions options)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        // colCount <= 0 is tested before the modulo, so a zero column count returns an error
        // instead of dividing by zero.
        if (flat.Length == 0 || colCount <= 0 || flat.Length % colCount != 0)
        {
            return Result.Error<int>(new SimpleError("Flat buffer shape mismatch.", "MDB_ROW_SHAPE"));
        }

        var rowCount = flat.Length / colCount;
        // MaxRows applies only when it is set and positive. With MaxRows 2 and 4 derived rows, the
        // call fails with MDB_BULK_LIMIT before the type is even looked up.
        if (options.MaxRows is int mr && mr > 0 && rowCount > mr)
        {
            return Result.Error<int>(new SimpleError("Batch update exceeds MaxRows.", "MDB_BULK_LIMIT"));
        }

        var type = _host.FindTypeDescriptor(logicalTypeName);
        if (type is null)
        {
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        // The width is checked against the descriptor only after the buffer's own shape is
        // validated, so both errors use MDB_ROW_SHAPE.
        if (colCount != type.Fields.Length)
        {
            return Result.Error<int>(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type))
        {
            return Result.Error<int>(new SimpleError("TryUpdateInt32RowsInPlaceFlat requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));
        }

        var stageResult = _host._engineCore.TryStageInt32UpdateBatchForTxn(txnId, logicalTypeName, type, flat, colCount, rowCount);
        if (!stageResult.IsSuccess(out var n, out var stageErr))
        {
            return Result.Error<int>(stageErr);
        }

        if (n != rowCount)
        {
            return Result.Error<int>(new SimpleError("Batch update staging count mismatch.", "MDB_ROW_SHAPE"));
        }

        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            if (_host._walStaging.DeferredDataPlaneFrames is not null)
            {
                var nameUtf8 = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
                var payload = LorrovexWalUpdateInt32RowBatchPayloadCodec.Build(txnId, nameUtf8, (ushort)colCount, rowCount, flat);
                _host._walStaging.DeferredDataPlaneFrames.Add((LorrovexWalPayloadKind.UpdateInt32RowBatch, payload));
            }

            return Result.Success(rowCount);
        }

        var name2 = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
        var immPayload = LorrovexWalUpdateInt32RowBatchPayloadCodec.Build(txnId, name2, (ushort)colCount, rowCount, flat);
        var walResult = _host.AppendWalFrame(LorrovexWalPayloadKind.UpdateInt32RowBatch, immPayload);
        if (walResult.IsError(out var e))
        {
            return Result.Error<int>(e);
        }

        return Result.Success(rowCount);
    }

    /// <summary>
    /// Writes one Int32 value per row into the type's value column: vals[i] feeds the engine's
    /// column batch, and the engine must confirm exactly vals.Length rows. There is no deferred-WAL
    /// branch, so the frame is always appended immediately.
    /// </summary>
    internal Result<int> TryUpdateInt32ValColumnInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] vals,
        LorrovexBulkInsertOptions options)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        if (vals.Length == 0)
        {
            return Result.Error<int>(new SimpleError("Val-column batch requires at least one row.", "MDB_ARG"));
        }

        // Unlike the flat update, the row limit here is simply the number of supplied values.
        if (options.MaxRows is int mr && mr > 0 && vals.Length > mr)
        {
            return Result.Error<int>(new SimpleError("Batch update exceeds MaxRows.", "MDB_BULK_LIMIT"));
        }

        var type = _host.FindTypeDescriptor(logicalTypeName);
        if (type is null)
        {
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type))
        {
            return Result.Error<int>(new SimpleError("TryUpdateInt32ValColumnInPlace requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));
        }

        var stageResult = _host._engineCore.TryStageInt32ValColumnBatchForTxn(txnId, logicalTypeName, type, vals);
        if (!stageResult.IsSuccess(out var n, out var stageErr))
        {
            return Result.Error<int>(stageErr);
        }

        if (n != vals.Length)
        {
            return Result.Error<int>(new SimpleError("Val-column batch staging count mismatch.", "MDB_ROW_SHAPE"));
        }

        // The payload size is computed from the UTF-8 name length and the value count.
        // WritePayload then fills the scratch buffer obtained for that size, using the same name
        // span and values, instead of allocating through a Build call.
        var nameLocal = _host._walLogicalTypeNameUtf8[type.LogicalTypeName].AsSpan();
        var payloadLen = LorrovexWalUpdateInt32ValColumnBatchPayloadCodec.GetPayloadByteLength(nameLocal.Length, vals.Length);
        var payloadScratch = EnsureWalValColumnBatchPayloadScratch(payloadLen);
        LorrovexWalUpdateInt32ValColumnBatchPayloadCodec.WritePayload(payloadScratch, txnId, nameLocal, vals);
        var walResultLocal = _host.AppendWalFrame(LorrovexWalPayloadKind.UpdateInt32ValColumnBatch, payloadScratch);
        if (walResultLocal.IsError(out var walErrLocal))
        {
            return Result.Error<int>(walErrLocal);
        }

        return Result.Success(n);
    }

    /// <summary>
    /// Adds delta to the value column of the rows the engine stages for this type, and returns the
    /// touched row count the engine reports. The WAL frame stores only the transaction, name and
    /// delta, not the affected rows.
    /// </summary>
    internal Result<int> TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int delta,
        LorrovexBulkInsertOptions options)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        var type = _host.FindTypeDescriptor(logicalTypeName);
        if (type is null)
        {
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        if (!LorrovexTypeDescriptorExtensions.IsAllInt32WireColumns(type))
        {
            return Result.Error<int>(new SimpleError("TryAddInt32ValColumnDeltaInPlace requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));
        }

        var stageResult = _host._engineCore.TryStageAddInt32ValColumnDeltaForTxn(txnId, logicalTypeName, type, delta);
        if (!stageResult.IsSuccess(out var touched, out var stageErr))
        {
            return Result.Error<int>(stageErr);
        }

        // The touched count exists only after staging, so MaxRows is checked after the engine has
        // already staged the delta. Exceeding it returns MDB_BULK_LIMIT without writing a WAL
        // frame.
        if (options.MaxRows is int mr && mr > 0 && touched > mr)
        {
            return Result.Error<int>(new SimpleError("Val-column delta exceeds MaxRows.", "MDB_BULK_LIMIT"));
        }

        var name = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
        var payload = LorrovexWalAddInt32ValColumnDeltaPayloadCodec.Build(txnId, name, delta);
        var walResult = _host.AppendWalFrame(LorrovexWalPayloadKind.AddInt32ValColumnDelta, payload);
        if (walResult.IsError(out var walErr))
        {
            return Result.Error<int>(walErr);
        }

        return Result.Success(touched);
    }

    /// <summary>
    /// Deletes rows whose Int32 primary key lies in [loInclusive, hiExclusive). For example, lo 10
    /// and hi 15 cover keys 10 through 14. The WAL frame records the two bounds, not the removed
    /// keys, and the engine's removed count is returned.
    /// </summary>
    internal Result<int> TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int loInclusive,
        int hiExclusive)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        // An empty or inverted range such as lo 5, hi 5 is rejected instead of being treated as a
        // no-op.
        if (loInclusive >= hiExclusive)
        {
            return Result.Error<int>(new SimpleError("Half-open delete requires hiExclusive > loInclusive.", "MDB_ARG"));
        }

        var type = _host.FindTypeDescriptor(logicalTypeName);
        if (type is null)
        {
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        var stageResult = _host._engineCore.TryStageInt32PrimaryKeyHalfOpenDeleteForTxn(txnId, logicalTypeName, type, loInclusive, hiExclusive);
        if (!stageResult.IsSuccess(out var removed, out var stageErr))
        {
            return Result.Error<int>(stageErr);
        }

        // This lookup uses the caller's logicalTypeName as the key, whereas the update methods use
        // the descriptor's name.
        var nameUtf8 = _host._walLogicalTypeNameUtf8[logicalTypeName];
        var payload = LorrovexWalDeleteInt32PrimaryKeyHalfOpenRangePayloadCodec.Build(txnId, nameUtf8, loInclusive, hiExclusive);
        var wal = _host.AppendWalFrame(LorrovexWalPayloadKind.DeleteInt32PrimaryKeyHalfOpenRange, payload);
        if (wal.IsError(out var werr))
        {
            return Result.Error<int>(werr);
        }

        return Result.Success(removed);
    }

    /// <summary>
    /// Deletes a batch of rows keyed by Int32 values. Each key is encoded as a primary key through
    /// the type's codec, prepared against the transaction, and staged one at a time. After the
    /// loop, a single batch frame lists every key.
    /// </summary>
    internal Result<int> TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> keys)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<int>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        // A default or empty key array is rejected, so the loop and the batch payload always have
        // at least one key.
        if (keys.IsDefault || keys.Length == 0)
        {
            return Result.Error<int>(new SimpleError("Batch delete requires at least one key.", "MDB_ARG"));
        }

        var type = _host.FindTypeDescriptor(logicalTypeName);
        if (type is null)
        {
            return Result.Error<int>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        foreach (var k in keys)
        {
            var pkRes = LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(type, LorrovexCellValue.Int32(k));
            if (!pkRes.IsSuccess(out var pk, out var pkErr))
            {
                // A key that fails to encode or prepare returns immediately. Deletes staged for
                // earlier keys in this call have already been passed to the engine.
                return Result.Error<int>(pkErr);
            }

            var prep = _host._engineCore.TryPrepareDeleteForTxn(txnId, logicalTypeName, pk);
            if (!prep.IsSuccess(out var p, out var prepErr))
            {
                return Result.Error<int>(prepErr);
            }

            // Only keys whose prepare result sets AppendWalFrame are staged. The others are still
            // written into the batch frame and still counted in the returned keys.Length.
            if (p.AppendWalFrame)
            {
                _host._engineCore.StageDelete(txnId, logicalTypeName, pk);
            }
        }

        var nameUtf8 = _host._walLogicalTypeNameUtf8[logicalTypeName];
        var payload = LorrovexWalDeleteInt32RowBatchPayloadCodec.Build(txnId, nameUtf8, keys.AsSpan());
        var wal = _host.AppendWalFrame(LorrovexWalPayloadKind.DeleteInt32RowBatch, payload);
        if (wal.IsError(out var werr))
        {
            return Result.Error<int>(werr);
        }

        return Result.Success(keys.Length);
    }

    /// <summary>
    /// Updates one row of any supported column types. The cells are encoded into a row body, used
    /// for the WAL payload, and into a primary key, used to address the row during staging. The
    /// engine itself receives the original cells.
    /// </summary>
    internal Result TryUpdateRowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        var type = _host.FindTypeDescriptor(logicalTypeName);
        if (type is null)
        {
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        if (cells.Length != type.Fields.Length)
        {
            return Result.Error(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));
        }

        // Both encodings run before staging, so an encoding error returns with nothing staged for
        // this row.
        var bodyResult = LorrovexSlabV2Codec.TryEncodeRowBody(type, cells);
        if (!bodyResult.IsSuccess(out var body, out var bodyErr))
        {
            return Result.Error(bodyErr);
        }

        var pkResult = LorrovexSlabV2Codec.TryEncodePrimaryKey(type, cells);
        if (!pkResult.IsSuccess(out var pk, out var pkErr))
        {
            return Result.Error(pkErr);
        }

        var stage = _host._engineCore.TryStageUpdateForTxn(txnId, logicalTypeName, pk, cells);
        if (stage.IsError(out var err))
        {
            return Result.Error(err);
        }

        // Same deferral rule as the Int32 updates: the frame is queued when a deferred list
        // exists, dropped when it is null, and the call reports success either way.
        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            if (_host._walStaging.DeferredDataPlaneFrames is not null)
            {
                var nameUtf8 = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
                // Update frames reuse the insert-row body payload builder and differ only in the
                // payload kind UpdateRowInPlace.
                var payload = LorrovexWalFrameMarshaller.BuildInsertRowBodyPayload(txnId, nameUtf8, body);
                _host._walStaging.DeferredDataPlaneFrames.Add((LorrovexWalPayloadKind.UpdateRowInPlace, payload));
            }

            return Result.Success();
        }

        var name = _host._walLogicalTypeNameUtf8[type.LogicalTypeName];
        var immediatePayload = LorrovexWalFrameMarshaller.BuildInsertRowBodyPayload(txnId, name, body);
        return _host.AppendWalFrame(LorrovexWalPayloadKind.UpdateRowInPlace, immediatePayload);
    }
}
