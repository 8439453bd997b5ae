/*
 * Replaces the rows of one telemetry session inside a write transaction: it deletes every row
 * whose field 1 equals the target session id, checks row, byte and WAL-frame limits, appends one
 * InsertRowBatch WAL frame, and then stages the same rows in the engine core. The row bodies and
 * cells come from a cache that EnsureTelemetrySessionReplaceCache builds for a (session id, row
 * count) pair, so that call must come before the replace. Both paths share grow-only scratch
 * buffers for WAL payload bytes. Two small holder types for write admission figures and deferred
 * WAL frames follow.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using TalreVio.Hashing;
using TalreVio.Wal;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Host;

internal sealed partial class LorrovexWriteMutationService
{
    /// <summary>
    /// The delete runs before the byte and WAL-size checks, so an error from those checks returns
    /// after the delete call has already succeeded. The cache is expected to hold at least
    /// rowsPerSession entries, because its arrays are sliced to that length.
    /// </summary>
    internal Result<(int DeletedCount, int InsertedRowCount)> TryReplaceTelemetrySessionPurgeInsertUnderWriteLock(
        ulong txnId,
        LorrovexTypeDescriptor table,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        LorrovexBulkInsertOptions insertOptions,
        LorrovexWriteMutationService.TelemetrySessionReplaceCache cache)
    {
        // maxWalCap is nullable, and a null value turns off the WAL-size check further down.
        var (maxBulkRows, maxBulkBytes, maxWalCap) = ResolveBulkInsertOptions(insertOptions);
        if (rowsPerSession > maxBulkRows)
        {
            return Result.Error<(int, int)>(new SimpleError(
                "Session replace row count exceeds limit.",
                "MDB_BATCH_INSERT_LIMIT",
                ErrorSeverity.Error));
        }

        // Matches rows whose field at ordinal 1, which is SessionId in the required schema, equals
        // the target session as an Int32 cell.
        var deletePredicate = new LorrovexBulkDeletePredicate(
            TelemetryLogicalTypeName,
            FieldOrdinal: 1,
            LorrovexCellValue.Int32(targetSessionId));
        var delete = TryBulkDeleteRowsWhereUnderWriteLock(txnId, deletePredicate, default);
        if (!delete.IsSuccess(out var deletedCount, out var deleteErr))
        {
            return Result.Error<(int, int)>(deleteErr);
        }

        if (cache.SumBodyBytes > maxBulkBytes)
        {
            return Result.Error<(int, int)>(new SimpleError(
                "Session replace encoded row bytes exceed limit.",
                "MDB_BATCH_INSERT_BYTES",
                ErrorSeverity.Error));
        }

        ReadOnlySpan<byte> nameUtf8 = _host._walLogicalTypeNameUtf8[TelemetryLogicalTypeName];
        // The estimate covers the whole frame, headers included, and is built from the cached body
        // lengths, so no bytes are encoded before the cap is checked.
        if (maxWalCap is { } walCap)
        {
            var sumBodies = cache.BodyLengths.AsSpan(0, rowsPerSession);
            var estWal = LorrovexWalFrameMarshaller.GetInsertRowBatchFrameByteLength(nameUtf8.Length, sumBodies);
            if (estWal > walCap)
            {
                return Result.Error<(int, int)>(new SimpleError(
                    "Estimated WAL frame size exceeds batch insert WAL cap.",
                    "MDB_BATCH_INSERT_WAL",
                    ErrorSeverity.Error));
            }
        }

        var revisionCheck = _host.TryEnsureWalRevisionSupportsBatchInsert(out var batchRevisionWalChunkRoll);
        if (revisionCheck.IsError(out var revisionErr))
        {
            return Result.Error<(int, int)>(revisionErr);
        }

        // When the revision check reports a WAL chunk roll, the host is told the stream is fully
        // flushed before the new frame is appended.
        if (batchRevisionWalChunkRoll)
        {
            _host.NotifyWalStreamFullyFlushed();
        }

        var payloadLen = LorrovexWalFrameMarshaller.GetInsertRowBatchPayloadByteLength(
            nameUtf8.Length,
            cache.BodyLengths.AsSpan(0, rowsPerSession));
        // The span points into a shared scratch array, so it is only valid until the next call
        // that reuses that buffer.
        Span<byte> payload = EnsureWalInsertRowBatchPayloadScratch(payloadLen);
        // The templates and firstReplacementId passed here are the same ones passed to staging
        // below, so the logged frame and the staged rows are built from the same inputs.
        LorrovexWalFrameMarshaller.WriteInsertRowBatchPayloadFromPkTemplates(
            payload,
            txnId,
            nameUtf8,
            cache.BodyTemplates,
            firstReplacementId,
            rowsPerSession);
        // The WAL append comes before staging, so an append failure returns before any row is
        // staged.
        var appendWal = _host.AppendWalFrame(
            LorrovexWalPayloadKind.InsertRowBatch,
            payload);
        if (appendWal.IsError(out var ins))
        {
            return Result.Error<(int, int)>(ins);
        }

        var stage = _host._engineCore.StageInsertRowBatchFromPkTemplates(
            txnId,
            TelemetryLogicalTypeName,
            cache.CellRows,
            firstReplacementId,
            rowsPerSession);
        if (stage.IsError(out var stageErr))
        {
            return Result.Error<(int, int)>(stageErr);
        }

        // The inserted count is always rowsPerSession, because staging either succeeds for the
        // whole batch or returns an error.
        return Result.Success((deletedCount, rowsPerSession));
    }

    /// <summary>
    /// The cache is reused only when both the session id and the row count match; the table is not
    /// part of that key. If any row fails to encode, the method returns early and the existing
    /// cache is left as it was.
    /// </summary>
    internal Result EnsureTelemetrySessionReplaceCache(
        LorrovexTypeDescriptor table,
        int targetSessionId,
        int rowsPerSession)
    {
        if (table.Fields.Length != 4
            || table.Fields[0].WireType != ValmeDorType.Int32
            || table.Fields[1].WireType != ValmeDorType.Int32
            || table.Fields[2].WireType != ValmeDorType.Int64
            || table.Fields[3].WireType != ValmeDorType.Utf8String)
        {
            return Result.Error(new SimpleError(
                "Telemetry session replace requires Id/SessionId/SortKey/Payload schema.",
                "MDB_ROW_SHAPE",
                ErrorSeverity.Error));
        }

        var existing = _telemetrySessionReplaceCache;
        if (existing is not null
            && existing.TargetSessionId == targetSessionId
            && existing.RowsPerSession == rowsPerSession)
        {
            return Result.Success();
        }

        // For example, session 7 with 3 rows produces payloads "replace-7-0" to "replace-7-2" with
        // sort keys 0, 1 and 2, and an Id cell of 0 in each row.
        var bodyTemplates = new byte[rowsPerSession][];
        var bodyLengths = new int[rowsPerSession];
        var cellRows = new LorrovexCellValue[rowsPerSession][];
        var payloads = new string[rowsPerSession];
        // The sum is kept as a long so that adding up many body lengths cannot overflow int before
        // it is compared with maxBulkBytes.
        long sum = 0;
        for (var i = 0; i < rowsPerSession; i++)
        {
            var payload = $"replace-{targetSessionId}-{i}";
            payloads[i] = payload;
            LorrovexCellValue[] cells =
            [
                LorrovexCellValue.Int32(0),
                LorrovexCellValue.Int32(targetSessionId),
                LorrovexCellValue.Int64(i),
                LorrovexCellValue.Utf8String(payload)
            ];
            cellRows[i] = cells;
            var encoded = LorrovexSlabV2Codec.TryEncodeRowBody(table, ImmutableArray.Create(cells));
            if (!encoded.IsSuccess(out var body, out var err))
            {
                return Result.Error(err);
            }

            bodyTemplates[i] = body;
            bodyLengths[i] = body.Length;
            sum += body.Length;
        }

        _telemetrySessionReplaceCache = new LorrovexWriteMutationService.TelemetrySessionReplaceCache
        {
            TargetSessionId = targetSessionId,
            RowsPerSession = rowsPerSession,
            BodyTemplates = bodyTemplates,
            BodyLengths = bodyLengths,
            CellRows = cellRows,
            Payloads = payloads,
            SumBodyBytes = sum
        };
        return Result.Success();
    }

    /// <summary>
    /// The buffer only grows and is never cleared. With a 4096-byte buffer, a request for 100 bytes
    /// returns the first 100 bytes of that same array, while a request for 5000 bytes allocates a
    /// new 5000-byte array.
    /// </summary>
    internal Span<byte> EnsureWalInsertRowBatchPayloadScratch(int byteLength)
    {
        if (_walInsertRowBatchPayloadScratch is null || _walInsertRowBatchPayloadScratch.Length < byteLength)
        {
            _walInsertRowBatchPayloadScratch = new byte[byteLength];
        }

        return _walInsertRowBatchPayloadScratch.AsSpan(0, byteLength);
    }

    /// <summary>
    /// Same grow-only reuse as the row-batch scratch, but kept in a separate array so the two
    /// payload kinds do not overwrite each other.
    /// </summary>
    internal Span<byte> EnsureWalTelemetryPayloadBatchScratch(int byteLength)
    {
        if (_walTelemetryPayloadBatchScratch is null || _walTelemetryPayloadBatchScratch.Length < byteLength)
        {
            _walTelemetryPayloadBatchScratch = new byte[byteLength];
        }

        return _walTelemetryPayloadBatchScratch.AsSpan(0, byteLength);
    }

    /// <summary>
    /// Holds per-row encoded bodies, their lengths, cell arrays and payload strings, with all
    /// arrays indexed by row position and sized to RowsPerSession.
    /// </summary>
    internal sealed class TelemetrySessionReplaceCache
    {
        internal required int TargetSessionId;
        internal required int RowsPerSession;
        internal required byte[][] BodyTemplates;
        internal required int[] BodyLengths;
        internal required LorrovexCellValue[][] CellRows;
        internal required string[] Payloads;
        internal required long SumBodyBytes;
    }
}

internal sealed class LorrovexWriteTxnAdmission
{
    /// <summary>Last successful auxiliary-only WAL append payload byte length.</summary>
    internal long LastAuxiliaryPayloadBytes;

    /// <summary>Retained opener bytes from last footprint refresh; negative means refresh before next admission.</summary>
    internal long MvccRetainedBytes = -1L;
}

/// <summary>
/// Each list holds WAL frames as kind and payload-byte pairs, and stays null until something
/// assigns it.
/// </summary>
internal sealed class LorrovexWriteWalStaging
{
    internal List<(LorrovexWalPayloadKind Kind, byte[] Payload)>? DeferredDataPlaneFrames;
    internal bool ActiveWriteTxnDefersDataPlaneWal;
    internal List<(LorrovexWalPayloadKind Kind, byte[] Payload)>? CommitBarrierBuffer;
}
