/*
 * Stages inserts into the active write transaction and handles aborting and releasing it, all
 * through the shared state of the owning `LorrovexLiveDatabase`: its lock set, WAL staging state
 * and the per-transaction key-suffix map. Each staging method first checks that the write lock is
 * held, then resolves the type descriptor and validates the row shape. It then stages the row or
 * batch in the engine core. Only after that succeeds does it append to the caller's sink. One
 * overload of each sink kind adds ready-built WAL payload bytes; the other adds a
 * `LorrovexVolatileStagedFrame` holding the raw data, a precomputed payload length and a flush
 * flag. Aborting and releasing also clear the transaction's entry in the key-suffix map or its
 * lock bookkeeping, so state does not carry over between transactions.
 */
using System.Collections.Immutable;
using System.Threading;
using TalreVio.Wal;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Host;

internal sealed partial class LorrovexWriteMutationService
{
    /// <summary>
    /// Keeps only the host reference; every method reads and mutates host state through it rather
    /// than holding its own.
    /// </summary>
    internal LorrovexWriteMutationService(LorrovexLiveDatabase host)
    {
        _host = host;
    }

    /// <summary>Caller must hold <see cref="LorrovexLiveDatabase._locks"/> write latch.</summary>
    internal Result TryAbortWriteTransactionUnderWriteLock(ulong txnId)
    {
        // Checked rather than assumed, so a call without the latch returns an `MDB_LOCK` error
        // instead of touching the staging state.
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        // When data-plane WAL frames were deferred for this transaction, nothing has been written
        // to the WAL yet, so the abort only drops the buffered frames and aborts the engine; no
        // AbortTxn frame is needed.
        if (_host._walStaging.ActiveWriteTxnDefersDataPlaneWal)
        {
            // The flag is cleared before the buffers are dropped, so the next transaction starts
            // without the deferral mode.
            _host._walStaging.ActiveWriteTxnDefersDataPlaneWal = false;
            _host._walStaging.DeferredDataPlaneFrames = null;
            _host.DiscardCommitBarrierWalBuffer();
            _host._engineCore.AbortWriteTxn(txnId);
            // Keep allocator/codec state bounded across committed+aborted high-density batches.
            _host._volatileIngest.NextEngineAssignedPkSuffixByTxn.Remove(txnId);
            return Result.Success();
        }

        // In CommitBarrier mode, a non-empty barrier buffer means this transaction's frames are
        // still held in memory, so discarding them is enough and the WAL never sees the
        // transaction.
        if (_host._options.WalDurability == LorrovexWalDurabilityMode.CommitBarrier)
        {
            List<(LorrovexWalPayloadKind Kind, byte[] Payload)>? barrierBuffer = _host._walStaging.CommitBarrierBuffer;
            // An empty or null buffer falls through to the frame-writing path below.
            if (barrierBuffer is { Count: > 0 })
            {
                _host.DiscardCommitBarrierWalBuffer();
                _host._engineCore.AbortWriteTxn(txnId);
                _host._volatileIngest.NextEngineAssignedPkSuffixByTxn.Remove(txnId);
                return Result.Success();
            }
        }

        // This is the only path that writes an AbortTxn frame. The append result goes to the
        // ordering helper, which decides how the engine abort finishes given whether the frame
        // reached the WAL.
        byte[] abortPayload = LorrovexWalFrameMarshaller.BuildTxnIdPayload(txnId);
        Result walAppend = _host.AppendWalFrame(LorrovexWalPayloadKind.AbortTxn, abortPayload, 0);
        Result engineFinish = LorrovexEngineWalTxnControlOrdering.TryFinishAbortAfterAbortWalAppended(_host._engineCore, txnId, walAppend);
        // The suffix entry is removed only when the engine abort finished, so a failed finish
        // leaves the allocator state as it was.
        if (engineFinish.IsSuccess())
        {
            _host._volatileIngest.NextEngineAssignedPkSuffixByTxn.Remove(txnId);
        }

        return engineFinish;
    }

    /// <summary>
    /// Slab v2 physical row body encoding per slot: parallel when the batch is large enough to amortize <see cref="System.Threading.Tasks.Parallel.For(int, int, System.Threading.Tasks.ParallelOptions, Action{int})"/> dispatch;
    /// otherwise a tight sequential loop (avoids ThreadPool overhead per row).
    /// </summary>
    internal static Result TryEncodeStagedRowBodies(
        LorrovexTypeDescriptor table,
        ImmutableArray<LorrovexCellValue>[] staged,
        byte[][] bodies,
        int[] bodyLengths)
    {
        // An empty `staged` array skips both loops and returns success. `bodies` and `bodyLengths`
        // must each have at least `staged.Length` slots, because slot i of both is written for row
        // i.
        int n = staged.Length;
        IError? encodeError = null;
        // Batches of 64 or more rows use `Parallel.For`; smaller ones use the sequential loop.
        // Both write the same slots and report the first error they record.
        if (n >= 64)
        {
            System.Threading.Tasks.Parallel.For(
                0,
                n,
                new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                (int i) =>
                {
                    // Once any worker has recorded an error, the iterations that start after it
                    // return at once instead of encoding more rows; iterations already running
                    // still finish.
                    if (Volatile.Read(in encodeError) is not null)
                    {
                        return;
                    }

                    Result<byte[]> er = LorrovexSlabV2Codec.TryEncodeRowBody(table, staged[i]);
                    if (!er.IsSuccess(out byte[]? b, out IError? w))
                    {
                        // `CompareExchange` against null keeps only the first error; later
                        // failures in other iterations are dropped.
                        Interlocked.CompareExchange(ref encodeError, w, null);
                        return;
                    }

                    // Each iteration writes only its own index i, so the parallel writes do not
                    // overlap.
                    bodies[i] = b!;
                    bodyLengths[i] = b!.Length;
                });
        }
        else
        {
            for (int i = 0; i < n; i++)
            {
                Result<byte[]> er = LorrovexSlabV2Codec.TryEncodeRowBody(table, staged[i]);
                if (!er.IsSuccess(out byte[]? b, out IError? w))
                {
                    // The sequential path stops at the first failing row. Earlier slots stay
                    // filled, and later slots are left as they were.
                    return Result.Error(w!);
                }


                bodies[i] = b!;
                bodyLengths[i] = b!.Length;
            }
        }

        // This check only fires on the parallel path, since the sequential loop returns its errors
        // directly. On failure some slots of `bodies` may already hold encoded rows.
        if (encodeError is not null)
        {
            return Result.Error(encodeError);
        }

        return Result.Success();
    }

    /// <summary>
    /// Replaces <c>UInt64(0)</c> primary-key cells when <see cref="LorrovexTypeDescriptor.EngineAssignedPrimaryKey"/> is true.
    /// Reservation ids are globally unique (<c>txnId &lt;&lt; 32 | counter</c>).
    /// </summary>
    internal Result<ImmutableArray<LorrovexCellValue>> TryApplyEngineAssignedPrimaryKey(
        ulong txnId,
        LorrovexTypeDescriptor table,
        ImmutableArray<LorrovexCellValue> cells)
    {
        // Tables without engine-assigned keys get the same array back unchanged.
        if (!table.EngineAssignedPrimaryKey)
        {
            return Result.Success(cells);
        }

        if (!table.TryGetPrimaryKeyOrdinal(out ushort pkOrd, out string? pkErr))
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(new SimpleError(pkErr ?? "Primary key descriptor invalid.", "MDB_SCHEMA_PK"));
        }

        LorrovexFieldDescriptor pkField = table.Fields[pkOrd];
        // The schema must declare the key as a non-nullable UInt64 before any cell is inspected;
        // otherwise the call fails with `MDB_SCHEMA_PK`.
        if (pkField.WireType != ValmeDorType.UInt64 || (pkField.Flags & LorrovexFieldFlags.Nullable) != 0)
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(
                new SimpleError("EngineAssignedPrimaryKey requires a non-null UInt64 primary key field.", "MDB_SCHEMA_PK"));
        }

        // Indexing by `pkOrd` requires `cells` to have at least as many entries as the key
        // ordinal.
        LorrovexCellValue pkCell = cells[pkOrd];
        if (pkCell.WireType != ValmeDorType.UInt64)
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(
                new SimpleError("EngineAssignedPrimaryKey row must provide UInt64 primary key wire type.", "MDB_WIRE_MISMATCH"));
        }

        // A non-null, non-zero key supplied by the caller is kept as is. Both a null cell and a
        // zero value trigger allocation.
        if (!pkCell.IsNull && pkCell.UInt64Bits != 0UL)
        {
            return Result.Success(cells);
        }

        uint suffix;
        // The first key allocated in a transaction uses suffix 1, so the low 32 bits are never 0
        // for an assigned key.
        if (!_host._volatileIngest.NextEngineAssignedPkSuffixByTxn.TryGetValue(txnId, out suffix))
        {
            suffix = 1;
        }

        // A stored suffix of 0 is reported as exhaustion. In unchecked arithmetic, incrementing
        // past `uint.MaxValue` leaves exactly that 0.
        if (suffix == 0)
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(
                new SimpleError("Engine-assigned primary key allocator exhausted for transaction.", "MDB_ROWID_RANGE"));
        }

        // Example: txnId 5 with no map entry gives suffix 1, so assigned = (5 << 32) | 1 =
        // 21474836481, and the map then holds 2 for the next row.
        ulong assigned = txnId << 32 | suffix;
        // The counter advances before the row is used. A later encode or staging failure in the
        // caller does not give the suffix back.
        _host._volatileIngest.NextEngineAssignedPkSuffixByTxn[txnId] = suffix + 1;

        // The capacity equals `cells.Length` and `AddRange` fills it exactly, which
        // `MoveToImmutable` requires (Count must equal Capacity). Only the key slot is then
        // overwritten.
        ImmutableArray<LorrovexCellValue>.Builder b = ImmutableArray.CreateBuilder<LorrovexCellValue>(cells.Length);
        b.AddRange(cells);
        b[pkOrd] = LorrovexCellValue.UInt64(assigned);
        return Result.Success(b.MoveToImmutable());
    }

    /// <summary>Decrements write-txn depth, releases the write lock when held, clears slot chains, and schedules catalog publish.</summary>
    internal void ReleaseWriteTransaction(ulong txnId)
    {
        // The depth is decremented unconditionally, whether or not this call holds the lock.
        _ = Interlocked.Decrement(ref _host._activeWriteTxnDepth);
        if (_host._locks.IsWriteLockHeld)
        {
            _host.ClearWriteTxnRamVolatileBudgetCache();
            _host._activeWriteTxnHoldsWriteLock = false;
            // The active id is cleared only if it still names this transaction, so releasing a
            // different txnId leaves the current owner's id in place.
            if (_host._activeWriteTxnId == txnId)
            {
                _host._activeWriteTxnId = 0;
            }

            // `NoteWriteLockExit` runs while the latch is still held, then the latch is exited.
            _host.NoteWriteLockExit();
            _host._locks.ExitWriteLock();
        }
        else if (_host._activeWriteTxnId == txnId)
        {
            _host.ClearWriteTxnRamVolatileBudgetCache();
            _host._activeWriteTxnHoldsWriteLock = false;
            _host._activeWriteTxnId = 0;
        }

        // These two steps run on every path, whether or not the lock was held.
        _host.ReleaseCommitBarrierWriterSlotForTxn(txnId);
        _host.SchedulePublishPersistenceSnapshot();
    }

    internal Result TryVolatileStageInsertInt32RowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> sink)
    {
        // Same precondition as the other staging methods: without the latch nothing is validated
        // or staged.
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
        if (table is null)
        {
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        if (cells.Length != table.Fields.Length)
        {
            return Result.Error(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));
        }

        // Every column must be on the Int32 wire, since the payload and engine shadow row are
        // built straight from raw ints.
        if (!table.IsAllInt32WireColumns())
        {
            return Result.Error(new SimpleError("TryAppendInt32Row requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));
        }

        ReadOnlySpan<byte> typeNameUtf8 = _host._walLogicalTypeNameUtf8[table.LogicalTypeName];
        // The payload bytes are built before the engine stages the row. If staging fails they are
        // simply dropped and the sink stays unchanged.
        byte[] payload = LorrovexWalFrameMarshaller.BuildInsertInt32RowPayload(txnId, typeNameUtf8, cells.AsSpan());
        // The engine receives cell values materialized from the ints, while the WAL payload
        // carries the raw ints.
        ImmutableArray<LorrovexCellValue> shadow = LorrovexInt32RowCellMaterializer.ToImmutableCells(cells.AsSpan());
        Result engineApply = _host._engineCore.StageInsert(txnId, logicalTypeName, shadow);
        if (engineApply.IsError(out IError? err))
        {
            return Result.Error(err!);
        }

        // The frame is added only after the engine accepted the row, so the sink never holds a
        // frame the engine did not stage.
        sink.Add((LorrovexWalPayloadKind.InsertInt32Row, payload));
        return Result.Success();
    }

    internal Result TryVolatileStageInsertInt32RowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells,
        List<LorrovexVolatileStagedFrame> sink)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
        if (table is null)
        {
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        if (cells.Length != table.Fields.Length)
        {
            return Result.Error(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));
        }

        if (!table.IsAllInt32WireColumns())
        {
            return Result.Error(new SimpleError("TryAppendInt32Row requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));
        }

        // This overload computes only the payload length; the bytes are built later from the cells
        // stored in the staged frame.
        int wirePayloadLen = LorrovexWalFrameMarshaller.GetInsertInt32RowPayloadByteLength(
            _host._walLogicalTypeNameUtf8[table.LogicalTypeName], cells.Length);

        ImmutableArray<LorrovexCellValue> shadow = LorrovexInt32RowCellMaterializer.ToImmutableCells(cells.AsSpan());
        Result engineApply = _host._engineCore.StageInsert(txnId, logicalTypeName, shadow);
        if (engineApply.IsError(out IError? err))
        {
            return Result.Error(err!);
        }

        // The eager-flush decision is taken now, at staging time, and stored in the frame.
        bool flush = _host.WalShouldFlush(LorrovexWalPayloadKind.InsertInt32Row);
        sink.Add(LorrovexVolatileStagedFrame.Int32Row(cells, wirePayloadLen, flush));
        return Result.Success();
    }

    internal Result<int> TryVolatileStageInsertInt32RowBatchUnderWriteLock(
        ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows, LorrovexBulkInsertOptions options,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> sink)
    {
        // Lock, shape, limit and WAL-revision checks all happen in the shared preparation step; on
        // any failure the engine and sink are left untouched.
        Result<(int[] Wire, int ColCount, int RowCount, byte[] TypeNameUtf8)> prep = TryPrepareVolatileInt32Batch(txnId, logicalTypeName, rows, options);
        if (!prep.IsSuccess(out (int[] Wire, int ColCount, int RowCount, byte[] TypeNameUtf8) p, out IError? e0))
        {
            return Result.Error<int>(e0!);
        }

        byte[] payload = LorrovexWalFrameMarshaller.BuildInsertInt32RowBatchPayload(txnId, p.TypeNameUtf8, (ushort)p.ColCount, p.RowCount, p.Wire);
        // Capacity is requested for 1 before the batch is staged through the single dense insert
        // call below.
        _host._engineCore.EnsurePendingInsertCapacity(txnId, 1);
        Result engineApply = _host._engineCore.StageInt32DenseInsert(txnId, logicalTypeName, p.Wire, p.ColCount, p.RowCount);

        if (engineApply.IsError(out IError? e))
        {
            return Result.Error<int>(e!);
        }

        sink.Add((LorrovexWalPayloadKind.InsertInt32RowBatch, payload));
        // On success the caller gets the number of rows staged, which equals `rows.Length`.
        return Result.Success(p.RowCount);
    }

    internal Result<int> TryVolatileStageInsertInt32RowBatchUnderWriteLock(
        ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows, LorrovexBulkInsertOptions options,
        List<LorrovexVolatileStagedFrame> sink)
    {
        Result<(int[] Wire, int ColCount, int RowCount, byte[] TypeNameUtf8)> prep = TryPrepareVolatileInt32Batch(txnId, logicalTypeName, rows, options);
        if (!prep.IsSuccess(out (int[] Wire, int ColCount, int RowCount, byte[] TypeNameUtf8) p, out IError? err))
        {
            return Result.Error<int>(err!);
        }

        // As in the single-row deferred overload, only the payload length is computed; the flat
        // int array itself travels in the staged frame.
        int payloadLen = LorrovexWalFrameMarshaller.GetInsertInt32RowBatchPayloadByteLength(p.TypeNameUtf8.Length, p.RowCount, p.ColCount);
        _host._engineCore.EnsurePendingInsertCapacity(txnId, 1);
        Result engineApply = _host._engineCore.StageInt32DenseInsert(txnId, logicalTypeName, p.Wire, p.ColCount, p.RowCount);

        if (engineApply.IsError(out IError? e))
        {
            return Result.Error<int>(e!);
        }

        bool batchWalFlushEager = _host.WalShouldFlush(LorrovexWalPayloadKind.InsertInt32RowBatch);
        sink.Add(LorrovexVolatileStagedFrame.Int32Batch(p.Wire, (ushort)p.ColCount, p.RowCount, payloadLen, batchWalFlushEager));
        return Result.Success(p.RowCount);
    }

    internal Result<(int[] Wire, int ColCount, int RowCount, byte[] TypeNameUtf8)> TryPrepareVolatileInt32Batch(
        ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows, LorrovexBulkInsertOptions options)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error<(int[] W, int C, int R, byte[] L)>(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        // A null or whitespace type name throws an `ArgumentException` instead of returning an
        // error result, unlike the other argument checks here.
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalTypeName);
        // A default (uninitialized) array and an empty array are both rejected with `MDB_ARG`.
        if (rows.IsDefault || rows.Length == 0)
        {
            return Result.Error<(int[] W, int C, int R, byte[] L)>(new SimpleError("Batch insert requires at least one row.", "MDB_ARG"));
        }

        (int maxRows, long maxWalBytes, long? maxPerBatchWalBytes) = ResolveBulkInsertOptions(options);
        if (rows.Length > maxRows)
        {
            return Result.Error<(int[] W, int C, int R, byte[] L)>(new SimpleError("Batch insert row count exceeds limit.", "MDB_BATCH_INSERT_LIMIT"));
        }

        // A null per-batch cap means no frame-size check; only a negative value is an error.
        if (maxPerBatchWalBytes is < 0)
        {
            return Result.Error<(int[] W, int C, int R, byte[] L)>(
                new SimpleError("MaxWalBytesPerBatchInsert cannot be negative.", "MDB_ARG"));
        }

        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
        if (table is null)
        {
            return Result.Error<(int[] W, int C, int R, byte[] L)>(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        int colCount = table.Fields.Length;
        if (!table.IsAllInt32WireColumns())
        {
            return Result.Error<(int[] W, int C, int R, byte[] L)>(new SimpleError("TryInsertInt32Rows requires Int32 columns only.", "MDB_WIRE_UNSUPPORTED"));
        }

        int rowCount = rows.Length;
        // The product is computed in `long` so large batches cannot overflow. Example: 1000 rows
        // of 8 columns gives 32000 bytes, checked against `maxWalBytes`.
        if ((long)rowCount * colCount * 4L > maxWalBytes)
        {
            return Result.Error<(int[] W, int C, int R, byte[] L)>(new SimpleError("Batch insert encoded row bytes exceed limit.", "MDB_BATCH_INSERT_BYTES"));
        }

        byte[] typeNameUtf8 = _host._walLogicalTypeNameUtf8[table.LogicalTypeName];
        // The estimate covers the whole frame, including the type name, and is compared only when
        // a cap is set.
        if (maxPerBatchWalBytes is { } capWalFrame)
        {
            long estFrame = LorrovexWalFrameMarshaller.GetInsertInt32RowBatchFrameByteLength(typeNameUtf8.Length, rowCount, colCount);
            if (estFrame > capWalFrame)
            {
                return Result.Error<(int[] W, int C, int R, byte[] L)>(
                    new SimpleError("Estimated WAL frame size exceeds batch insert WAL cap.", "MDB_BATCH_INSERT_WAL"));
            }
        }

        // All rows are flattened row-major into one array. Cell c of row r sits at r * colCount + c.
        int[] flatWire = new int[rowCount * colCount];
        // Example: 3 rows of 2 columns give a 6-int array, and row 2 starts at `writeIdx` 4.
        int writeIdx = 0;
        for (int r = 0; r < rowCount; r++)
        {
            ImmutableArray<int> cells = rows[r];
            // Each row is checked as it is copied. A mismatch in a later row returns an error, and
            // the partly filled array is discarded.
            if (cells.Length != colCount)
            {
                return Result.Error<(int[] W, int C, int R, byte[] L)>(new SimpleError("Cell count mismatch.", "MDB_ROW_SHAPE"));
            }

            cells.AsSpan().CopyTo(flatWire.AsSpan(writeIdx, colCount));
            writeIdx += colCount;
        }

        // The WAL revision check runs only after every row has passed validation, so a rejected
        // batch never advances the revision.
        Result shapeUp = _host.TryEnsureWalRevisionSupportsBatchInsert(out bool revisionAdvanced);
        if (shapeUp.IsError(out IError? se))
        {
            return Result.Error<(int[] W, int C, int R, byte[] L)>(se!);
        }

        // When the revision moved forward, the host is notified through
        // `NotifyWalStreamFullyFlushed` before the prepared batch is returned.
        if (revisionAdvanced)
        {
            _host.NotifyWalStreamFullyFlushed();
        }

        return Result.Success((flatWire, colCount, rowCount, typeNameUtf8));
    }

    internal Result TryVolatileStageInsertRowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells,
        List<(LorrovexWalPayloadKind Kind, byte[] Payload)> sink)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
        if (table is null)
        {
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        // The engine-assigned key is applied first, so the encoded body, the engine row and the
        // WAL payload all carry the same final key.
        Result<ImmutableArray<LorrovexCellValue>> pkResult = TryApplyEngineAssignedPrimaryKey(txnId, table, cells);
        if (!pkResult.IsSuccess(out ImmutableArray<LorrovexCellValue> rowCells, out IError? pkErr))
        {
            return Result.Error(pkErr!);
        }

        // The row body is encoded before the engine stages anything, so an encoding error leaves
        // the engine untouched. The key suffix consumed above is not returned.
        Result<byte[]> bodyResult = LorrovexSlabV2Codec.TryEncodeRowBody(table, rowCells);
        if (!bodyResult.IsSuccess(out byte[]? body, out IError? bodyErr))
        {
            return Result.Error(bodyErr!);
        }

        ReadOnlySpan<byte> typeNameUtf8 = _host._walLogicalTypeNameUtf8[table.LogicalTypeName];
        byte[] payload = LorrovexWalFrameMarshaller.BuildInsertRowBodyPayload(txnId, typeNameUtf8, body);
        // Engine staging comes after the payload is built, and the sink is appended only if it
        // succeeds.
        Result engineApply = _host._engineCore.StageInsert(txnId, logicalTypeName, rowCells);
        if (engineApply.IsError(out IError? err))
        {
            return Result.Error(err!);
        }

        sink.Add((LorrovexWalPayloadKind.InsertRow, payload));
        return Result.Success();
    }

    internal Result TryVolatileStageInsertRowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells,
        List<LorrovexVolatileStagedFrame> sink)
    {
        if (!_host._locks.IsWriteLockHeld)
        {
            return Result.Error(new SimpleError("Write lock must be held.", "MDB_LOCK"));
        }

        LorrovexTypeDescriptor? table = _host.FindTypeDescriptor(logicalTypeName);
        if (table is null)
        {
            return Result.Error(new SimpleError("Unknown logical type.", "MDB_UNKNOWN_TYPE"));
        }

        Result<ImmutableArray<LorrovexCellValue>> pkResult = TryApplyEngineAssignedPrimaryKey(txnId, table, cells);
        if (!pkResult.IsSuccess(out ImmutableArray<LorrovexCellValue> rowCells, out IError? pkErr))
        {
            return Result.Error(pkErr!);
        }

        Result<byte[]> bodyResult = LorrovexSlabV2Codec.TryEncodeRowBody(table, rowCells);
        if (!bodyResult.IsSuccess(out byte[]? body, out IError? bodyErr))
        {
            return Result.Error(bodyErr!);
        }

        // The length is derived from the type-name bytes and the encoded body; the body itself is
        // kept in the frame instead of a built payload.
        int wirePayloadLen = LorrovexWalFrameMarshaller.GetInsertRowBodyPayloadByteLength(
            _host._walLogicalTypeNameUtf8[table.LogicalTypeName].Length,
            body!.Length);

        Result engineApply = _host._engineCore.StageInsert(txnId, logicalTypeName, rowCells);
        if (engineApply.IsError(out IError? err))
        {
            return Result.Error(err!);
        }

        // As with the Int32 frames, the flush decision is fixed when the row is staged.
        bool flush = _host.WalShouldFlush(LorrovexWalPayloadKind.InsertRow);
        sink.Add(LorrovexVolatileStagedFrame.SlabV2Row(body, wirePayloadLen, flush));
        return Result.Success();
    }
}
