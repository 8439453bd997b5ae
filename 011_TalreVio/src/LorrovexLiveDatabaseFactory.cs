/*
 * Creates and opens live databases backed by a primary file and a sidecar WAL. Creation validates
 * the options and composes an empty primary in memory. It seals those bytes with a key when one is
 * configured, writes them to a temp file that is moved into place, and clears any old WAL before
 * opening. Opening validates the options, may migrate the format, and decides whether to check
 * slab CRCs. It then maps the primary read-only and, through TryAttachWalAndHydrate, builds the
 * engine, trims the WAL tail and opens an appender. Any WAL tail is replayed, and
 * TryPublishAttachedLive settles index state and builds the live handle. The sync and async open
 * paths share every step except the mapped open and the replay.
 */
using Robotico.Result;
using Robotico.Result.Errors;

using System.Threading.Tasks;
using TalreVio.Binary;
using TalreVio.Buffers;
using TalreVio.Internal;
using TalreVio.IO;
using TalreVio.Ram;
using TalreVio.Security;
using TalreVio.Wal;
using System.IO;

namespace TalreVio;

/// <summary>
/// Opens an existing database with sidecar WAL attachment, hydration, and global reader-writer policy.
/// </summary>
public static class LorrovexLiveDatabaseFactory
{
    /// <summary>Creates a new primary file plus sidecar WAL, then opens a durable live handle.</summary>
    public static Result<LorrovexLiveDatabase> TryCreateLive(LorrovexCreateLiveOptions createOptions)
    {
        ArgumentNullException.ThrowIfNull(createOptions);

        // The path is checked before anything touches the disk, so a blank path leaves no files
        // behind.
        if (string.IsNullOrWhiteSpace(createOptions.DatabaseFilePath))
        {
            return Result.Error<LorrovexLiveDatabase>(
                new SimpleError("Database file path is required.", "MDB_PATH"));
        }

        // SlabV1 is refused before composition; only later layouts reach the composer.
        if (createOptions.DataLayoutKind == LorrovexDataLayoutKind.SlabV1)
        {
            return Result.Error<LorrovexLiveDatabase>(
                new SimpleError(
                    "SlabV1 is not a supported layout. Writers and readers accept SlabV2 format_revision 5 only.",
                    "MDB_DATA_LAYOUT"));
        }

        // An existing primary is never replaced. The later move with overwrite set to false also
        // fails if a file appears at the path in the meantime.
        if (File.Exists(createOptions.DatabaseFilePath))
        {
            return Result.Error<LorrovexLiveDatabase>(
                new SimpleError("Primary database file already exists.", "MDB_FILE_EXISTS"));
        }

        // Composes the whole empty primary image in memory. Nothing is written until the
        // encryption and WAL steps below have succeeded.
        var primary = LorrovexEmptyPrimaryFileComposer.TryCompose(
            createOptions.SchemaTypes,
            createOptions.DataLayoutKind,
            createOptions.SlabCompression);
        if (!primary.IsSuccess(out var primaryBytes, out var composeError))
        {
            return Result.Error<LorrovexLiveDatabase>(composeError);
        }

        // The key stays null when no encryption-at-rest options are given, and the raw composed
        // bytes are written instead of a sealed stream.
        byte[]? encryptionKeyBytes = null;
        if (createOptions.EncryptionAtRest is { } enc)
        {
            var validateEnc = enc.Validate();
            if (validateEnc.IsError(out var encError))
            {
                return Result.Error<LorrovexLiveDatabase>(encError);
            }

            // The key is resolved before any file is created or deleted, so a bad key
            // configuration leaves the disk untouched.
            var keyResolved = enc.TryResolveKeyBytes();
            if (!keyResolved.IsSuccess(out var resolvedKeyBytes, out var keyResolveError))
            {
                return Result.Error<LorrovexLiveDatabase>(keyResolveError);
            }

            encryptionKeyBytes = resolvedKeyBytes;
        }

        var walPath = createOptions.ResolveWalPath();

        try
        {
            // A leftover WAL at the resolved path is removed, because the open below replays any
            // WAL tail it finds against the new primary. Only IOException is turned into an error
            // result.
            if (File.Exists(walPath))
            {
                File.Delete(walPath);
            }
        }
        catch (IOException ioEx)
        {
            return Result.Error<LorrovexLiveDatabase>(
                new SimpleError($"Could not clear existing WAL file: {ioEx.Message}", "MDB_WAL_IO"));
        }

        // The image is written to a sibling temp path and then moved. The target path therefore
        // appears only once the write is complete.
        var tempPath = createOptions.DatabaseFilePath + ".lorrovex.create.tmp";
        try
        {
            if (encryptionKeyBytes is { } keyBytes)
            {
                // The using declaration closes this stream at the end of the if block, which is
                // before the move.
                using var tempFs = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1024 * 1024,
                    FileOptions.SequentialScan);
                var seal = LorrovexPrimaryEncryptionCodec.TrySealLogicalPrimaryToStream(
                    primaryBytes.AsSpan(),
                    keyBytes.AsSpan(),
                    tempFs);
                if (seal.IsError(out var sealError))
                {
                    return Result.Error<LorrovexLiveDatabase>(sealError);
                }
            }
            else
            {
                File.WriteAllBytes(tempPath, primaryBytes);
            }

            // A failed move raises IOException, which the catch turns into MDB_PATH after removing
            // the temp file.
            File.Move(tempPath, createOptions.DatabaseFilePath, overwrite: false);
        }
        catch (IOException ioEx)
        {
            TryDeleteQuiet(tempPath);
            return Result.Error<LorrovexLiveDatabase>(
                new SimpleError($"Could not write primary file: {ioEx.Message}", "MDB_PATH"));
        }
        finally
        {
            // Runs on every exit. After a successful move the temp path no longer exists, so the
            // delete has nothing to remove.
            TryDeleteQuiet(tempPath);
        }

        // If the open fails, the freshly created primary is deleted so that a retry passes the
        // existence check above.
        var liveResult = TryOpenLive(createOptions.ToLiveOpenOptions());
        if (liveResult.IsError(out var openError))
        {
            TryDeleteQuiet(createOptions.DatabaseFilePath);
        }

        return liveResult;
    }

    /// <summary>Async wrapper for <see cref="TryCreateLive(LorrovexCreateLiveOptions)"/> (synchronous composition today; reserved for WAL I/O without blocking on future changes).</summary>
    public static Task<Result<LorrovexLiveDatabase>> TryCreateLiveAsync(
        LorrovexCreateLiveOptions createOptions,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(createOptions);

        // Cancellation is observed only before the work starts. The create then runs synchronously
        // and its result comes back as an already-completed task.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<Result<LorrovexLiveDatabase>>(cancellationToken);
        }

        return Task.FromResult(TryCreateLive(createOptions));
    }

    /// <summary>
    /// Best-effort removal: only IOException is swallowed, and any other exception propagates.
    /// </summary>
    private static void TryDeleteQuiet(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Validates the options, optionally migrates, maps the primary read-only and hands the mapped
    /// result to TryOpenLiveFromMapped. That method attaches the WAL, replays it and publishes the
    /// handle.
    /// </summary>
    public static Result<LorrovexLiveDatabase> TryOpenLive(LorrovexLiveOpenOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.DatabaseFilePath))
        {
            return Result.Error<LorrovexLiveDatabase>(
                new SimpleError("Database file path is required.", "MDB_PATH"));
        }

        // The abandon-pending shutdown options are checked before migration or any file is mapped.
        if (!RamWalShutdownAbandonOptionsAreValid(options, out var shutdownOptionError))
        {
            return shutdownOptionError;
        }

        if (options.AutoMigratePrimaryFormatOnOpen)
        {
            var migrate = TryAutoMigratePrimaryFormatOnOpen(options);
            if (migrate.IsError(out var migrateError))
            {
                return Result.Error<LorrovexLiveDatabase>(migrateError);
            }
        }

        // The return value is not used. As written, the resolver always returns true, and only the
        // out flag matters here.
        LorrovexLiveDatabaseOpenPolicy.TryResolveValidateSlabDataRegionCrcOnOpen(
            options,
            out var validateSlabDataRegionCrc);

        // The mapped result is passed on even when it is an error. TryAttachWalAndHydrate turns
        // that error into the open's result.
        var mapped = LorrovexMappedDatabaseFactory.TryOpenReadOnly(
            new LorrovexOpenOptions(
                options.DatabaseFilePath,
                options.FilePort,
                options.AsyncFilePort,
                options.BufferPool,
                validateSlabDataRegionCrc,
                options.EncryptionAtRest));

        return TryOpenLiveFromMapped(mapped, options);
    }

    private static Result TryAutoMigratePrimaryFormatOnOpen(LorrovexLiveOpenOptions options)
    {
        return LorrovexFormatMigrationPipeline.TryMigrateToCurrent(options, steps: null);
    }

    public static Result TryMigratePrimaryFormat(LorrovexLiveOpenOptions options)
    {
        // No migration step is registered, so only a primary already at the current revision
        // passes and nothing is rewritten; the sidecar WAL is left in place.
        return LorrovexFormatMigrationPipeline.TryMigrateToCurrent(options, steps: null);
    }

    /// <summary>
    /// Opens the database in read-only slab replay mode (no live engine publish) and reports WAL tail geometry and checkpoint alignment.
    /// </summary>
    public static Result<LorrovexVerifyReplayReport> TryVerifyReplay(LorrovexLiveOpenOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The with-expression copies the options with migration and engine-state sampling turned
        // off, so verification never runs the migration pipeline.
        var slabOnly = options with
        {
            AutoMigratePrimaryFormatOnOpen = false,
            EngineStateSampleInterval = TimeSpan.Zero
        };

        var open = TryOpenLive(slabOnly);
        // A successful result with a null value is also treated as a failure and gets a fallback
        // MDB_VERIFY_REPLAY error.
        if (open.IsError(out var openError) || open.Value is null)
        {
            return Result.Error<LorrovexVerifyReplayReport>(
                openError ?? new SimpleError(
                    "Verify-replay open failed.",
                    "MDB_VERIFY_REPLAY"));
        }

        try
        {
            var rev = open.Value.Mapped.Header.FormatRevision;
            // Both sizes stay 0 when a file is missing or reading its length throws IOException;
            // the report is still produced.
            long primaryBytes = 0;
            long walBytes = 0;
            try
            {
                if (File.Exists(slabOnly.DatabaseFilePath))
                {
                    primaryBytes = new FileInfo(slabOnly.DatabaseFilePath).Length;
                }

                var walPath = slabOnly.ResolveWalPath();
                if (File.Exists(walPath))
                {
                    walBytes = new FileInfo(walPath).Length;
                }
            }
            catch (IOException)
            {
            }

            // The last committed id stays 0 when the storage-health query fails, instead of the
            // whole verification failing.
            ulong lastCommitted = 0UL;
            if (open.Value.TryGetStorageHealth().IsSuccess(out var health, out _))
            {
                lastCommitted = health.LastCommittedTxnId;
            }

            return Result.Success(new LorrovexVerifyReplayReport(
                lastCommitted,
                open.Value.WalNextFrameSequenceExclusive,
                open.Value.WalLastOsFlushedWalFrameSequenceInclusive,
                rev,
                primaryBytes,
                walBytes));
        }
        finally
        {
            // The handle is disposed on every path once the report has been built or has failed.
            open.Value.Dispose();
        }
    }

    public static async Task<Result<LorrovexLiveDatabase>> TryOpenLiveAsync(
        LorrovexLiveOpenOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.DatabaseFilePath))
        {
            return Result.Error<LorrovexLiveDatabase>(
                new SimpleError("Database file path is required.", "MDB_PATH"));
        }

        if (!RamWalShutdownAbandonOptionsAreValid(options, out var shutdownOptionError))
        {
            return shutdownOptionError;
        }

        // Cancellation is checked after the argument checks, so a blank path still returns
        // MDB_PATH even with a cancelled token. Inside this async method the throw surfaces as a
        // cancelled task.
        if (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        if (options.AutoMigratePrimaryFormatOnOpen)
        {
            var migrate = TryAutoMigratePrimaryFormatOnOpen(options);
            if (migrate.IsError(out var migrateError))
            {
                return Result.Error<LorrovexLiveDatabase>(migrateError);
            }
        }

        LorrovexLiveDatabaseOpenPolicy.TryResolveValidateSlabDataRegionCrcOnOpen(
            options,
            out var validateSlabDataRegionCrc);

        var mapped = await LorrovexMappedDatabaseFactory.TryOpenReadOnlyAsync(
            new LorrovexOpenOptions(
                options.DatabaseFilePath,
                options.FilePort,
                options.AsyncFilePort,
                options.BufferPool,
                validateSlabDataRegionCrc,
                options.EncryptionAtRest),
            cancellationToken).ConfigureAwait(false);

        return await TryOpenLiveFromMappedAsync(mapped, options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true without checking anything when the abandon flag is off. When the flag is on, it
    /// needs RamPersistence and a hard timeout above zero milliseconds. For example, TimeSpan.Zero
    /// fails with MDB_ARG. Callers read invalidOpen only when this returns false.
    /// </summary>
    private static bool RamWalShutdownAbandonOptionsAreValid(
        LorrovexLiveOpenOptions options,
        out Result<LorrovexLiveDatabase> invalidOpen)
    {
        if (!options.RamWalPipelineShutdownAbandonPendingAfterHardTimeout)
        {
            invalidOpen = default!;
            return true;
        }

        if (options.RamPersistence is null
            || options.RamWalPipelineShutdownHardTimeoutAfter is not { TotalMilliseconds: > 0 })
        {
            invalidOpen = Result.Error<LorrovexLiveDatabase>(
                new SimpleError(
                    "RamWalPipelineShutdownAbandonPendingAfterHardTimeout requires RamPersistence and positive RamWalPipelineShutdownHardTimeoutAfter.",
                    "MDB_ARG"));
            return false;
        }

        invalidOpen = default!;
        return true;
    }

    private static Result<LorrovexLiveDatabase> TryOpenLiveFromMapped(
        Result<LorrovexMappedDatabase> mappedResult,
        LorrovexLiveOpenOptions options)
    {
        var attached = TryAttachWalAndHydrate(mappedResult, options);
        if (attached.IsError(out var attachError))
        {
            return Result.Error<LorrovexLiveDatabase>(attachError);
        }

        var attach = attached.Value;
        var indexPostingDeltasApplied = 0;
        // Replay runs only when the WAL is longer than its header, as measured before attach.
        if (attach.WalTailPresent)
        {
            // Offset 16 skips the WAL file header. The primary's last checkpointed transaction id
            // is passed to replay as the floor.
            attach.WalStream.Position = 16;
            var replayed = LorrovexWalReplayEngine.TryReplay(attach.WalStream, attach.EngineCore, attach.ReplayKey, attach.Mapped.Header.LastCheckpointedTxnId);
            if (replayed.IsError(out var replayError))
            {
                // On a replay failure the appender, which owns the WAL stream, and the mapped
                // primary are released before the error is returned.
                attach.DisposeResources();
                return Result.Error<LorrovexLiveDatabase>(replayError);
            }

            // This count decides, in TryPublishAttachedLive, whether durable postings need a
            // secondary-index rebuild.
            indexPostingDeltasApplied = replayed.Value.IndexPostingDeltaFramesApplied;
        }

        return TryPublishAttachedLive(attach, options, indexPostingDeltasApplied);
    }

    /// <summary>
    /// Same sequence as TryOpenLiveFromMapped, except that replay is awaited and observes the
    /// cancellation token.
    /// </summary>
    private static async Task<Result<LorrovexLiveDatabase>> TryOpenLiveFromMappedAsync(
        Result<LorrovexMappedDatabase> mappedResult,
        LorrovexLiveOpenOptions options,
        CancellationToken cancellationToken)
    {
        var attached = TryAttachWalAndHydrate(mappedResult, options);
        if (attached.IsError(out var attachError))
        {
            return Result.Error<LorrovexLiveDatabase>(attachError);
        }

        var attach = attached.Value;
        var indexPostingDeltasApplied = 0;
        if (attach.WalTailPresent)
        {
            attach.WalStream.Position = 16;
            var replayed = await LorrovexWalReplayEngine
                .TryReplayAsync(
                    attach.WalStream,
                    attach.EngineCore,
                    attach.ReplayKey,
                    cancellationToken,
                    checkpointedFloorTxnId: attach.Mapped.Header.LastCheckpointedTxnId)
                .ConfigureAwait(false);

            if (replayed.IsError(out var replayError))
            {
                attach.DisposeResources();
                return Result.Error<LorrovexLiveDatabase>(replayError);
            }

            indexPostingDeltasApplied = replayed.Value.IndexPostingDeltaFramesApplied;
        }

        return TryPublishAttachedLive(attach, options, indexPostingDeltasApplied);
    }

    /// <summary>
    /// Holds everything attach produced until it is published. On success, LorrovexLiveDatabase
    /// receives the mapped file, engine and appender. Failure paths call DisposeResources instead.
    /// WalStream is the same stream the appender was built on.
    /// </summary>
    private sealed class LiveOpenAttach
    {
        internal required LorrovexMappedDatabase Mapped { get; init; }
        internal required LorrovexWalAppender Appender { get; init; }
        internal required FileStream WalStream { get; init; }
        internal required LorrovexLiveEngineCore EngineCore { get; init; }
        internal required bool WalTailPresent { get; init; }

        /// <summary>
        /// True when the primary carries a non-empty index-postings payload. It selects the WAL
        /// format policy and the index-finishing branch.
        /// </summary>
        internal required bool DurablePostings { get; init; }

        /// <summary>
        /// This is the resolved encryption key, or a new 32-byte array when no encryption-at-rest
        /// option is set. It goes to the WAL bootstrap and to replay.
        /// </summary>
        internal required byte[] ReplayKey { get; init; }

        internal void DisposeResources()
        {
            this.Appender.Dispose();
            this.Mapped.Dispose();
        }
    }

    /// <summary>
    /// Wires append-only WAL tail and RAM engine state after primary bytes are inspected; caller owns translating buffer-pool and lock knobs separately.
    /// </summary>
    // Mutable FileStream returned in LiveOpenAttach is disposed by LorrovexLiveDatabase or DisposeResources.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The open attach tuple owns this stream after successful construction.")]
    private static Result<LorrovexLiveDatabaseFactory.LiveOpenAttach> TryAttachWalAndHydrate(
        Result<LorrovexMappedDatabase> mappedResult,
        LorrovexLiveOpenOptions options)
    {
        // A mapping error is forwarded as is; there is nothing to dispose yet.
        if (mappedResult.IsError(out var mappedError))
        {
            return Result.Error<LiveOpenAttach>(mappedError);
        }

        var mapped = mappedResult.Value;
        var durablePostings = mapped.IndexPostingsPayload is { Length: > 0 };
        // The first and last flags are opposites driven by PrimaryHydrationMode: Deferred sets
        // only the last. durablePostings is passed between them.
        var engineInit = LorrovexLiveEngineCore.TryCreateFromMapped(
            mapped,
            options.PrimaryHydrationMode != LorrovexPrimaryHydrationMode.Deferred,
            durablePostings,
            options.PrimaryHydrationMode == LorrovexPrimaryHydrationMode.Deferred);
        if (engineInit.IsError(out var hydrateError))
        {
            // Until LiveOpenAttach exists, every failure disposes the mapped primary itself.
            mapped.Dispose();
            return Result.Error<LiveOpenAttach>(hydrateError);
        }

        var walPath = options.ResolveWalPath();
        // A torn tail and an uncommitted last transaction are cut from the WAL before it is attached.
        var walPipelineRan = LorrovexWalOpenAutorecovery.TryTruncateWalTailAfterLastCommitted(walPath);
        // An error coded MDB_WAL_CORRUPT does not stop the open, which continues with the WAL as
        // it is. Any other error aborts.
        if (!walPipelineRan.IsSuccess(out var _, out var walPipelineError) && !walPipelineError.Is("MDB_WAL_CORRUPT"))
        {
            mapped.Dispose();
            return Result.Error<LiveOpenAttach>(walPipelineError);
        }

        // Measured after truncation, so a WAL cut back to its header alone counts as having no
        // tail.
        var walTailPresent = File.Exists(walPath) && new FileInfo(walPath).Length > LorrovexWalFormatConstants.FileHeaderByteLength;
        // A key that cannot be resolved throws here instead of returning an error result.
        var encKey = options.EncryptionAtRest is null
            ? new byte[32]
            : options.EncryptionAtRest.TryResolveKeyBytes().UnwrapOrThrow(
                "MDB_OPEN_ENC_KEY",
                "Encryption-at-rest key could not be resolved during WAL attach.");
        // Primaries with durable postings get the current WAL format. Others use the policy that
        // migrates V1 row-only logs.
        var walStream = LorrovexWalFileBootstrap.TryOpenWalAppendStreamCreatingIfMissing(
            walPath,
            durablePostings
                ? LorrovexWalFileBootstrap.WalFormatPolicy.Current
                : LorrovexWalFileBootstrap.WalFormatPolicy.MigrateV1RowsOnly,
            primaryDatabaseEncryptionAtRestContext: encKey);
        if (!walStream.IsSuccess(out var walFile, out var ensureWalError))
        {
            mapped.Dispose();
            return Result.Error<LiveOpenAttach>(ensureWalError);
        }

        // `LorrovexWalAppender.ctor` takes ownership of this stream; `DisposeResources` disposes `Appender` along with the WAL handle (preserving `FileStream` for later `Position`/`Seek` on `WalStream`).
        var appender = new LorrovexWalAppender(walFile, encryptionKey: options.EncryptionAtRest is null ? null : encKey);
        // Reads the header the bootstrap wrote or validated and continues the frame sequence after the last frame.
        var walHeader = appender.WriteFileHeaderIfEmpty();
        // Disposing the appender also releases the WAL stream it took over.
        if (walHeader.IsError(out var walHeaderError))
        {
            appender.Dispose();
            mapped.Dispose();
            return Result.Error<LiveOpenAttach>(walHeaderError);
        }

        return Result.Success(new LiveOpenAttach
        {
            Mapped = mapped,
            Appender = appender,
            WalStream = walFile,
            EngineCore = engineInit.Value!,
            WalTailPresent = walTailPresent,
            DurablePostings = durablePostings,
            ReplayKey = encKey
        });
    }

    /// <summary>
    /// Finishes secondary-index state in one of three ways. Without durable postings, deferred
    /// maintenance is completed. With durable postings, a replayed tail and no posting deltas,
    /// indexes are applied for the uncheckpointed tail. Otherwise deferral simply ends without a
    /// rebuild.
    /// </summary>
    private static Result<LorrovexLiveDatabase> TryPublishAttachedLive(
        LiveOpenAttach attach,
        LorrovexLiveOpenOptions options,
        int indexPostingWalDeltas)
    {
        if (!attach.DurablePostings)
        {
            attach.EngineCore.FinishDeferredSecondaryIndexHydrationAfterWalReplay();
        }
        else if (attach.WalTailPresent && indexPostingWalDeltas == 0)
        {
            // v1 WAL tail only: durable postings + deferred index maintenance requires a full rebuild
            // unless the tail included index-posting WAL deltas (Format revision 6).
            attach.EngineCore.ApplySecondaryIndexesForUncheckpointedTail();
        }
        else
        {
            // v2 WAL tail with primary-sealed secondary postings: avoid O(types * rows) rebuild on every open.
            attach.EngineCore.EndDeferredSecondaryIndexMaintenanceWithoutRebuild();
        }

        // Replay left the position somewhere inside the log, so it is moved to the end and new
        // appends follow the existing frames.
        attach.WalStream.Position = attach.WalStream.Length;

        // Uses the configured pool, or a bounded pool sized from MaxPinnedBytes. With the 16 MiB
        // default, the page size is min(4 MiB, 1 MiB) = 1 MiB, giving 16 pages. A budget of 0 or
        // less gives the null pool.
        var bufferPool = LorrovexLiveDatabaseBufferPoolResolver.Resolve(options);

        var locking = new LorrovexReaderWriterLockTimeouts(
            LorrovexLockTimeoutConversion.ToTryEnterMilliseconds(options.ReadLockTimeout),
            LorrovexLockTimeoutConversion.ToTryEnterMilliseconds(options.WriteLockTimeout));

        var ramPlan = options.RamPersistence;
        if (ramPlan is not null)
        {
            // The RAM plan is validated only now, after hydration and replay. A failure releases
            // the attach resources.
            var ramValid = ramPlan.Validate();
            if (ramValid.IsError(out var ramError))
            {
                attach.DisposeResources();
                return Result.Error<LorrovexLiveDatabase>(ramError);
            }

            // The tiered disk-fallback read policy is accepted only together with deferred primary
            // hydration.
            if (ramPlan.ReadRetentionPolicy == LorrovexRamReadRetentionPolicy.TieredDiskFallback
                && options.PrimaryHydrationMode != LorrovexPrimaryHydrationMode.Deferred)
            {
                attach.DisposeResources();
                return Result.Error<LorrovexLiveDatabase>(
                    new SimpleError(
                        "ReadRetentionPolicy TieredDiskFallback (R2) requires PrimaryHydrationMode.Deferred.",
                        "MDB_RAM_R2"));
            }
        }

        var observableHub = new LorrovexObservableHub();
        var live = new LorrovexLiveDatabase(
            attach.Mapped,
            attach.EngineCore,
            attach.Appender,
            bufferPool,
            locking,
            options,
            observableHub);

        // A checkpoint runs on open only when the threshold is set, positive and exceeded by the
        // current WAL length. For example, a 1 MiB threshold with a 3 MiB WAL triggers it. If it
        // fails, the new handle is disposed.
        if (options.AutoCheckpointWhenWalLengthExceedsBytesOnOpen is { } threshold
            && threshold > 0
            && attach.WalStream.Length > threshold)
        {
            var cp = live.TryCheckpoint(new LorrovexCheckpointOptions());
            if (cp.IsError(out var cpError))
            {
                live.Dispose();
                return Result.Error<LorrovexLiveDatabase>(cpError);
            }
        }

        return Result.Success(live);
    }
}

/// <summary>
/// Decides whether slab data-region CRCs are validated when the primary is mapped.
/// </summary>
internal static class LorrovexLiveDatabaseOpenPolicy
{
    /// <summary>
    /// Validation stays on unless all of these hold: hydration is Deferred, the WAL is no longer
    /// than 16 bytes, the primary header can be read, and its postings offset is non-zero. In the
    /// shown code it always returns true.
    /// </summary>
    internal static bool TryResolveValidateSlabDataRegionCrcOnOpen(
        LorrovexLiveOpenOptions options,
        out bool validateSlabCrc)
    {
        ArgumentNullException.ThrowIfNull(options);
        validateSlabCrc = true;

        if (options.PrimaryHydrationMode != LorrovexPrimaryHydrationMode.Deferred)
        {
            return true;
        }

        var walPath = options.ResolveWalPath();
        // A WAL longer than 16 bytes, the offset where replay starts, has frames to replay, so CRC
        // validation stays on.
        if (File.Exists(walPath) && new FileInfo(walPath).Length > 16)
        {
            return true;
        }

        // A header that cannot be read keeps validation on instead of failing the open here.
        if (!TryReadPrimaryHeader(options, out var header))
        {
            return true;
        }

        if (header!.IndexPostingsOffsetBytes == 0UL)
        {
            return true;
        }

        validateSlabCrc = false;
        return true;
    }

    /// <summary>
    /// Reads and parses the fixed 512-byte header block. Every failure returns false with a null
    /// header, and the stream is disposed on every path.
    /// </summary>
    private static bool TryReadPrimaryHeader(LorrovexLiveOpenOptions options, out LorrovexFileHeader? header)
    {
        header = null;
        if (string.IsNullOrWhiteSpace(options.DatabaseFilePath))
        {
            return false;
        }

        var opened = (options.FilePort ?? LorrovexPhysicalReadOnlyFilePort.Instance)
            .TryOpenReadStream(options.DatabaseFilePath);
        if (opened.IsError(out var openErr) || opened.Value is null)
        {
            return false;
        }

        using var fs = opened.Value;
        if (fs.Length < 512)
        {
            return false;
        }

        var headerBlob = new byte[512];
        // A single Read call that returns fewer than 512 bytes is treated as a failure.
        if (fs.Read(headerBlob, 0, headerBlob.Length) != headerBlob.Length)
        {
            return false;
        }

        // The parser also receives the full file length along with the header bytes.
        var parsed = LorrovexHeaderParser.TryParse(headerBlob, fs.Length);
        if (parsed.IsError(out var parseErr) || parsed.Value is null)
        {
            return false;
        }

        header = parsed.Value;
        return true;
    }
}
