/*
 * Runs a stop-the-world checkpoint for the live database host. It takes the write lock and refuses
 * to run while read snapshots or staged writes exist. It then flushes queued WAL work, plans
 * per-type segments, writes a new primary image to a temp file, publishes it over the primary,
 * remaps and rebinds the engine, and truncates the WAL. CollectCheckpointSegmentPlan decides, for
 * each type, whether the existing segment bytes are copied as-is or whether rows are re-enumerated
 * at the committed watermark and re-encoded. TryWriteCheckpointPrimaryImage turns that plan into
 * bytes, sealing them through a second logical file when encryption at rest is configured. A
 * failed publish tries to reopen the unchanged primary, while a failed remap or rebind after
 * publishing marks the host disposed.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using TalreVio.Binary;
using TalreVio.Internal;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Persistence;

/// <summary>Encapsulates stop-the-world checkpoint helpers for <see cref="LorrovexLiveDatabase"/>.</summary>
internal sealed class LorrovexCheckpointService
{
    /// <summary>
    /// Host whose locks, mapped file, engine core, WAL appender and counters are read and replaced
    /// in place; the service keeps no state of its own.
    /// </summary>
    private readonly LorrovexLiveDatabase _host;

    internal LorrovexCheckpointService(LorrovexLiveDatabase host) => _host = host;

    /// <summary>
    /// Stop-the-world checkpoint: under the write lock, with no open read snapshot and no staged write, writes every
    /// row visible at the last committed transaction into a temp primary image, closes the live map (the publisher
    /// opens the primary exclusively, which on Linux fails while the map still holds it), publishes the image,
    /// remaps it, rebinds the engine to the new baseline and truncates the WAL back to its header.
    /// </summary>
    internal Result<LorrovexCheckpointReport> TryCheckpoint(LorrovexCheckpointOptions checkpointOptions)
    {
        ArgumentNullException.ThrowIfNull(checkpointOptions);
        ObjectDisposedException.ThrowIf(_host._disposed, _host);
        // Records whether the caller already owns the write lock, so the lock is neither
        // re-entered here nor released in the finally block; such a caller still holds it after
        // return.
        bool alreadyHeld = _host._locks.IsWriteLockHeld;
        if (!TryEnterCheckpointWriteLock(alreadyHeld))
        {
            // This return happens before the try block, so neither the temp-file delete nor the
            // lock exit runs, which matches not having taken the lock.
            _host._observableHub.PublishEngine(new LorrovexEngineNotice(
                "MDB_WRITE_LOCK_TIMEOUT",
                "Timed out waiting for write lock (checkpoint)."));
            return Result.Error<LorrovexCheckpointReport>(new SimpleError(
                "Timed out waiting for write lock (checkpoint).",
                "MDB_WRITE_LOCK_TIMEOUT",
                ErrorSeverity.Error));
        }

        string primaryPath = _host._options.DatabaseFilePath;
        // Fixed temp name beside the primary; the finally block deletes it on every exit from the
        // try, success included.
        string tempPath = primaryPath + ".lorrovex.checkpoint.tmp";
        try
        {
            // Any active read snapshot blocks the checkpoint, since the mapping those readers use
            // is disposed and replaced further down.
            if (_host._registry.TryGetMinimumActiveSnapshot() is not null)
                return ErrorCheckpointActiveReaders();
            // Both an open write transaction (depth above zero) and staged engine transactions
            // block it, because the watermark below covers only committed work.
            if (_host._activeWriteTxnDepth > 0 || _host._engineCore.PendingTxnCount > 0)
                return ErrorCheckpointPendingTransactions();

            // Queued WAL work is drained and flushed first, so the WAL is never cut below frames
            // still on their way to it.
            Result walFlush = _host.TryRamPersistenceOsFlush();
            if (walFlush.IsError(out IError? walFlushErr))
                return Result.Error<LorrovexCheckpointReport>(walFlushErr);

            // Rows are taken as visible at this committed id, and the same id is stamped into the
            // new header as LastCheckpointedTxnId.
            ulong watermark = _host._engineCore.LastCommittedTxnId;
            Result<CheckpointSegmentPlan> planResult = CollectCheckpointSegmentPlan(watermark);
            if (!planResult.IsSuccess(out CheckpointSegmentPlan plan, out IError? planErr))
                return Result.Error<LorrovexCheckpointReport>(planErr);

            Result<long> written = TryWriteCheckpointPrimaryImage(
                tempPath,
                _host._mapped.CopySchemaBytes(),
                plan.Segments,
                plan.CopiedRaw,
                plan.ReuseCatalogTypes,
                plan.OldCounts,
                plan.NewCounts,
                plan.PreEncodedBodies,
                plan.LeadingInt32PrimaryKeys,
                lastCheckpointedTxnId: watermark);
            if (!written.IsSuccess(out long composedLength, out IError? writeErr))
                return Result.Error<LorrovexCheckpointReport>(writeErr);

            // The image must be on disk before it replaces the primary and the WAL is cut.
            using (FileStream durable = new(tempPath, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                durable.Flush(flushToDisk: true);
            }

            // Options used to reopen the primary, both after a successful publish and in failure
            // recovery; forcing slab CRC validation means a damaged published image is caught at
            // remap.
            LorrovexOpenOptions readOptions = new(
                primaryPath,
                _host._options.FilePort,
                _host._options.AsyncFilePort,
                _host._options.BufferPool,
                ValidateSlabDataRegionCrcOnOpen: true,
                _host._options.EncryptionAtRest);

            // From here until a remap succeeds the host holds no open mapping; the publish and
            // remap failure helpers either reopen one or mark the host disposed.
            _host._mapped.Dispose();
            Result<long> published;
            try
            {
                // The reported primary length is the one this call returns, not composedLength,
                // since compaction may change it.
                published = _host._locks.TryPublishPrimary(
                    LorrovexCheckpointPublisherAdapter.Instance,
                    primaryPath,
                    tempPath,
                    composedLength,
                    _host._options.EncryptionAtRest is not null,
                    checkpointOptions.CompactPrimary);
            }
            catch (IOException io)
            {
                return CheckpointPrimaryReplaceIOException(io, readOptions);
            }

            // An error result is wrapped as an IOException so it goes through the same recovery as
            // a thrown exception.
            if (!published.IsSuccess(out long primaryLength, out IError? publishErr))
                return CheckpointPrimaryReplaceIOException(new IOException(publishErr.Message), readOptions);

            // After publishing there is no old mapping to fall back to, so a failed open here
            // marks the host disposed.
            Result<LorrovexMappedDatabase> remap = LorrovexMappedDatabaseFactory.TryOpenReadOnly(readOptions);
            if (!remap.IsSuccess(out LorrovexMappedDatabase? reopened, out IError? remapErr))
                return CheckpointRemapOpenPrimaryFailed(remapErr);

            _host._mapped = reopened;
            reopened.EnableRowPageCursor(_host._bufferPool.MaxPinnedBytes);
            // The schema now comes from the reopened image, so the WAL type-name table is rebuilt
            // from it.
            _host._walLogicalTypeNameUtf8 = LorrovexWalTypeNameUtf8Table.FromSchema(reopened.Schema.Types);
            // durablePostings is true only when the image carries a non-empty postings payload;
            // deferredSlabShellsOnly follows the configured hydration mode.
            Result rebind = _host._engineCore.TryRebindFromMappedAfterCheckpoint(
                reopened,
                durablePostings: reopened.IndexPostingsPayload is { Length: > 0 },
                deferredSlabShellsOnly: _host._options.PrimaryHydrationMode == LorrovexPrimaryHydrationMode.Deferred);
            if (rebind.IsError(out IError? rebindErr))
                return CheckpointRemapBootstrapFailed(reopened, rebindErr);

            // The WAL is cut only after the engine is bound to the new baseline, so any failure
            // before this point leaves the full WAL in place.
            Result truncate = _host._walAppender.TruncateToHeaderOnly();
            if (truncate.IsError(out IError? truncateErr))
                return CheckpointWalTruncateFailed(truncateErr);

            // The counter advances only on the fully successful path and serves as the notice's
            // sequence number.
            _host._checkpointsCompleted++;
            _host._observableHub.PublishCheckpoint(new LorrovexCheckpointNotice(
                _host._checkpointsCompleted,
                primaryLength,
                WalTruncatedToHeaderOnly: true));
            return Result.Success(new LorrovexCheckpointReport(primaryLength, WalTruncatedToHeaderOnly: true));
        }
        catch (IOException io)
        {
            // Any IOException not handled above, for example from composing or flushing the temp
            // image, is reported as MDB_CHECKPOINT_IO.
            return CheckpointOuterIOException(io);
        }
        finally
        {
            // The lock is released only if this call took it, and the exit is noted before the
            // lock is dropped.
            TryDeleteCheckpointTempFile(tempPath);
            if (!alreadyHeld)
            {
                _host.NoteWriteLockExit();
                _host._locks.ExitWriteLock();
            }
        }
    }

    /// <summary>
    /// Returned before any file work, so the primary and WAL are untouched.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static Result<LorrovexCheckpointReport> ErrorCheckpointActiveReaders() =>
        Result.Error<LorrovexCheckpointReport>(new SimpleError(
            "Checkpoint blocked while read snapshots are active.",
            "MDB_CHECKPOINT_ACTIVE_READERS",
            ErrorSeverity.Unrecoverable));

    [ExcludeFromCodeCoverage]
    internal static Result<LorrovexCheckpointReport> ErrorCheckpointPendingTransactions() =>
        Result.Error<LorrovexCheckpointReport>(new SimpleError(
            "Checkpoint blocked while write transactions are staged.",
            "MDB_CHECKPOINT_PENDING_TXN",
            ErrorSeverity.Unrecoverable));

    /// <summary>
    /// Releases in the same order as the checkpoint's finally block: bookkeeping first, then the
    /// lock.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal void ExitWriteLockAfterBeginTxnFailure()
    {
        _host.NoteWriteLockExit();
        _host._locks.ExitWriteLock();
    }

    /// <summary>
    /// Returns true without touching the lock when it is already held; otherwise waits up to the
    /// configured write-lock timeout and records the entry under the label checkpoint.
    /// </summary>
    internal bool TryEnterCheckpointWriteLock(bool alreadyHeld)
    {
        if (alreadyHeld)
            return true;
        if (!_host._locks.TryEnterWriteLock(_host._lockTimeouts.WriteLockMilliseconds))
            return false;
        _host.NoteWriteLockEnter("checkpoint");
        return true;
    }

    /// <summary>
    /// Reopens the primary with the same options and still returns an error on success, because the
    /// checkpoint did not happen; if reopening also fails, the host is marked disposed and both
    /// messages are joined.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal Result<LorrovexCheckpointReport> CheckpointPrimaryReplaceIOException(
        IOException io,
        LorrovexOpenOptions readOptions)
    {
        Result<LorrovexMappedDatabase> remap = LorrovexMappedDatabaseFactory.TryOpenReadOnly(readOptions);
        if (!remap.IsSuccess(out LorrovexMappedDatabase? reopened, out IError? merr))
        {
            _host._disposed = true;
            return Result.Error<LorrovexCheckpointReport>(new SimpleError(
                "Checkpoint replace failed and remap recovery failed: " + io.Message + " / " + merr.Message,
                "MDB_CHECKPOINT_IO",
                ErrorSeverity.Unrecoverable));
        }

        _host._mapped = reopened!;
        // The primary was not replaced, so the engine keeps its rows and only its deferred decode
        // moves to the new mapping.
        _host._engineCore.RebindMappedDatabaseForDeferredDecode(reopened!);
        _host._mapped.EnableRowPageCursor(_host._bufferPool.MaxPinnedBytes);
        _host._walLogicalTypeNameUtf8 =
            LorrovexWalTypeNameUtf8Table.FromSchema(_host._mapped.Schema.Types);
        return Result.Error<LorrovexCheckpointReport>(new SimpleError(
            "Checkpoint replace failed: " + io.Message,
            "MDB_CHECKPOINT_IO",
            ErrorSeverity.Unrecoverable));
    }

    /// <summary>
    /// With no mapping left after the published primary fails to open, the host is marked disposed
    /// and the open error is passed through unchanged.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal Result<LorrovexCheckpointReport> CheckpointRemapOpenPrimaryFailed(IError merr)
    {
        _host._disposed = true;
        return Result.Error<LorrovexCheckpointReport>(merr);
    }

    /// <summary>
    /// The reopened mapping is disposed before the host is marked disposed, because the engine
    /// could not be bound to it.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal Result<LorrovexCheckpointReport> CheckpointRemapBootstrapFailed(
        LorrovexMappedDatabase reopened,
        IError serr)
    {
        reopened.Dispose();
        _host._disposed = true;
        return Result.Error<LorrovexCheckpointReport>(serr);
    }

    /// <summary>
    /// The new mapping and engine binding are already in place when this runs, so only the WAL cut
    /// is reported as failed.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static Result<LorrovexCheckpointReport> CheckpointWalTruncateFailed(IError werr) =>
        Result.Error<LorrovexCheckpointReport>(werr);

    [ExcludeFromCodeCoverage]
    internal static Result<LorrovexCheckpointReport> CheckpointOuterIOException(IOException io) =>
        Result.Error<LorrovexCheckpointReport>(new SimpleError(
            "Checkpoint I/O failed: " + io.Message,
            "MDB_CHECKPOINT_IO",
            ErrorSeverity.Unrecoverable));

    /// <summary>
    /// A missing file is skipped and an IOException on delete is swallowed, so cleanup never
    /// replaces the caller's own result.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static void TryDeleteCheckpointTempFile(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Builds arrays indexed like the schema's type list. Example: three types where only the
    /// second is dirty and the other two have committed rows that copy cleanly. Types 0 and 2 get
    /// raw bytes and empty row lists, while type 1 gets enumerated rows, encoded bodies and, if it
    /// applies, leading Int32 keys.
    /// </summary>
    internal Result<CheckpointSegmentPlan> CollectCheckpointSegmentPlan(ulong watermark)
    {
        ImmutableArray<LorrovexTypeDescriptor> types = _host._mapped.Schema.Types;
        byte[][] copiedRawByType = new byte[types.Length][];
        int[] oldCounts = new int[types.Length];
        int[] newCounts = new int[types.Length];
        byte[][][] preEncodedByType = new byte[types.Length][][];
        int[][] leadingInt32PkByType = new int[types.Length][];
        var reuseCatalogSet = new HashSet<string>(StringComparer.Ordinal);

        ImmutableArray<(LorrovexTypeDescriptor Type, ImmutableArray<LorrovexRowRecord> Rows)>.Builder segments =
            ImmutableArray.CreateBuilder<(LorrovexTypeDescriptor Type, ImmutableArray<LorrovexRowRecord> Rows)>(
                types.Length);

        for (int i = 0; i < types.Length; i++)
        {
            LorrovexTypeDescriptor type = types[i];
            // A failed quick count is treated as zero, which forces a full re-encode of that type.
            oldCounts[i] = _host._mapped.TryGetCommittedRowCountQuick(type.LogicalTypeName)
                    .IsSuccess(out int committedCount, out _)
                ? committedCount
                : 0;

            // Raw reuse needs committed rows, no dirty state and no overlay posting keys for the
            // type; otherwise its rows are rebuilt from the engine.
            bool mustReencodeFully = oldCounts[i] == 0 ||
                                     _host._engineCore.IsLogicalTypeDirty(type.LogicalTypeName) ||
                                     _host._engineCore.CountOverlayOrderedPostingKeysForType(type.LogicalTypeName) > 0;
            // Minimum length of a copied segment: 5 bytes for Brotli segments, 8 for others, whose
            // first 8 bytes hold the little-endian row count read below.
            int segmentHeaderSize =
                _host._mapped.Header.SlabCompressionKind == LorrovexSlabCompressionKind.BrotliSegment ? 5 : 8;
            if (!mustReencodeFully)
            {
                if (_host._mapped.TryCopyDataRegionSegment(i).IsSuccess(out byte[]? rawSegment, out _) &&
                    rawSegment is not null &&
                    rawSegment.Length >= segmentHeaderSize)
                {
                    copiedRawByType[i] = rawSegment;
                    // For Brotli the committed count is reused instead of being read from the
                    // bytes; otherwise the 64-bit count is converted with checked, so a value
                    // above int.MaxValue throws OverflowException.
                    newCounts[i] = _host._mapped.Header.SlabCompressionKind == LorrovexSlabCompressionKind.BrotliSegment
                        ? oldCounts[i]
                        : checked((int)BinaryPrimitives.ReadUInt64LittleEndian(rawSegment));
                    // Copied types with indexes go into the reuse set, and every copied type is
                    // added with an empty row list.
                    if (!type.Indexes.IsDefaultOrEmpty)
                        reuseCatalogSet.Add(type.LogicalTypeName);
                    segments.Add((type, ImmutableArray<LorrovexRowRecord>.Empty));
                    continue;
                }
            }

            // Rows are materialized once, because they feed the count, the encoder, the key array
            // and possibly the segment.
            ImmutableArray<LorrovexRowRecord> rows = _host._engineCore.EnumerateVisibleRows(
                type.LogicalTypeName,
                watermark).ToArray().ToImmutableArray();
            newCounts[i] = rows.Length;

            // Encodes a single-type list and takes element 0 of the result as this type's bodies.
            Result<byte[][][]> preEncoded = LorrovexSlabV2SegmentedDataRegion.TryEncodeSegmentBodies(
                [(type, rows)]);
            if (!preEncoded.IsSuccess(out byte[][][]? encodedBodies, out IError? encodeErr))
                return Result.Error<CheckpointSegmentPlan>(encodeErr!);

            preEncodedByType[i] = encodedBodies![0];
            // Keys are extracted in row order, so pk[r] matches rows[r]; one row whose first cell
            // is missing, not Int32 or null fails the whole plan. Types with no rows leave their
            // slot null.
            if (type.IsLeadingNonNullableInt32PrimaryKey() && rows.Length > 0)
            {
                int[] pk = new int[rows.Length];
                for (int r = 0; r < rows.Length; r++)
                {
                    if (rows[r].Cells.Length == 0 ||
                        rows[r].Cells[0].WireType != ValmeDorType.Int32 ||
                        rows[r].Cells[0].IsNull)
                    {
                        return Result.Error<CheckpointSegmentPlan>(new SimpleError(
                            "Leading Int32 primary key is missing on a checkpoint row.",
                            "MDB_CHECKPOINT_ROWS",
                            ErrorSeverity.Unrecoverable));
                    }

                    pk[r] = rows[r].Cells[0].GetInt32();
                }

                leadingInt32PkByType[i] = pk;
            }

            // For unindexed types the rows are dropped from the segment list once encoding and key
            // extraction have used them.
            if (type.Indexes.IsDefaultOrEmpty)
                rows = ImmutableArray<LorrovexRowRecord>.Empty;

            segments.Add((type, rows));
        }

        return Result.Success(new CheckpointSegmentPlan(
            segments.ToImmutable(),
            copiedRawByType,
            reuseCatalogSet,
            oldCounts,
            newCounts,
            preEncodedByType,
            leadingInt32PkByType));
    }

    /// <summary>
    /// Composes the image from the current header plus the new watermark. Without encryption it
    /// writes straight to tempPath and returns the composer's length. With encryption it writes a
    /// plain logical file, seals it into tempPath and returns the sealed stream's length.
    /// </summary>
    internal Result<long> TryWriteCheckpointPrimaryImage(
        string tempPath,
        byte[] schemaCopy,
        ImmutableArray<(LorrovexTypeDescriptor Type, ImmutableArray<LorrovexRowRecord> Rows)> segments,
        byte[][]? copiedRawSegments = null,
        IReadOnlySet<string>? reuseCatalogTypes = null,
        int[]? oldTypeCounts = null,
        int[]? newTypeCounts = null,
        byte[][][]? preEncodedBodies = null,
        int[][]? leadingInt32PrimaryKeys = null,
        ulong lastCheckpointedTxnId = 0)
    {
        LorrovexFileHeader header = _host._mapped.Header with
        {
            LastCheckpointedTxnId = lastCheckpointedTxnId
        };

        if (_host._options.EncryptionAtRest is null)
        {
            using FileStream outFs = new(
                tempPath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1 << 20,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            return _host._engineCore.TryComposeCheckpointPrimaryToStream(
                outFs,
                header,
                schemaCopy,
                segments,
                copiedRawSegments,
                reuseCatalogTypes,
                oldTypeCounts,
                newTypeCounts,
                preEncodedBodies,
                leadingInt32PrimaryKeys);
        }

        Result<byte[]> keyResult = _host._options.EncryptionAtRest.TryResolveKeyBytes();
        // The key is resolved before any file is created, so a key failure leaves nothing to clean
        // up.
        if (keyResult.IsSuccess(out byte[]? keyBytes, out IError? keyErr) != true)
            return Result.Error<long>(keyErr!);

        // Plain logical image beside the temp file; the finally block deletes it on every exit,
        // including after a successful seal.
        string logicalTempPath = tempPath + ".logical";
        try
        {
            // The scoped using closes the logical file before the sealer reads it by path.
            using (FileStream logicalFs = new(
                logicalTempPath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1 << 20,
                FileOptions.SequentialScan))
            {
                Result<long> logicalWrite = _host._engineCore.TryComposeCheckpointPrimaryToStream(
                    logicalFs,
                    header,
                    schemaCopy,
                    segments,
                    copiedRawSegments,
                    reuseCatalogTypes,
                    oldTypeCounts,
                    newTypeCounts,
                    preEncodedBodies,
                    leadingInt32PrimaryKeys);
                if (!logicalWrite.IsSuccess(out _, out IError? logicalErr))
                    return Result.Error<long>(logicalErr);
            }

            using var sealedFs = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1 << 20,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            Result sealResult = TalreVio.Security.LorrovexPrimaryEncryptionCodec.TrySealLogicalPrimaryFileToStream(
                logicalTempPath,
                keyBytes,
                sealedFs);
            // Length is read while the sealed stream is still open, giving the total bytes
            // written.
            return sealResult.IsError(out IError? sealErr)
                ? Result.Error<long>(sealErr)
                : Result.Success(sealedFs.Length);
        }
        finally
        {
            TryDeleteCheckpointTempFile(logicalTempPath);
        }
    }

    /// <summary>
    /// Arrays are indexed by schema type position. For each type exactly one of CopiedRaw (bytes
    /// reused) and PreEncodedBodies (rows re-encoded) is set, and the other stays null.
    /// LeadingInt32PrimaryKeys is set only for re-encoded types with such a key and at least one
    /// row.
    /// </summary>
    internal readonly record struct CheckpointSegmentPlan(
        ImmutableArray<(LorrovexTypeDescriptor Type, ImmutableArray<LorrovexRowRecord> Rows)> Segments,
        byte[][] CopiedRaw,
        HashSet<string> ReuseCatalogTypes,
        int[] OldCounts,
        int[] NewCounts,
        byte[][][] PreEncodedBodies,
        int[][] LeadingInt32PrimaryKeys);
}
