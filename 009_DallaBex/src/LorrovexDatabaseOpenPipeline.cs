/*
 * Opens an existing database file or creates an empty one, then builds the live database object,
 * through a synchronous and an asynchronous entry point that follow the same sequence. The steps
 * run in a fixed order: validate the fast-durability settings, check an encrypted primary against
 * the supplied keys, wrap the file port for encryption, unpack, make sure a primary exists, load
 * it, measure how far the journal runs ahead, replay the journal, finalize indexes, report the
 * open, and seed the fast-journal checkpoint state. The asynchronous path uses the async port for
 * existence checks, creation, journal recovery and journal measurements, but it still loads the
 * primary, finalizes indexes and builds the database through the synchronous port. Both paths end
 * in one shared constructor routine that also runs migrations and an initial TTL cleanup.
 */
using System.Threading;
using DallaBex.IO;
using DallaBex.Security;

namespace DallaBex;

internal static class LorrovexDatabaseOpenPipeline
{
    /// <summary>
    /// The order matters: the encryption check reads the raw header before wrapping, and the
    /// journal lag is read before recovery, because recovery can delete the journal sidecar.
    /// </summary>
    internal static ILorrovexDatabase Open(LorrovexOpenOptions options, IFileAccessPort? fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateFastDurabilityOptions(options);
        // Null fileAccess falls back to the physical file system. innerFiles stays unwrapped and
        // is handed to the database next to the possibly encrypting port.
        IRandomAccessVolume innerFiles = LorrovexRandomAccessVolumes.Adapt(fileAccess ?? new PhysicalFileAccess());
        string path = options.DatabaseFilePath;
        // This must run on innerFiles, before wrapping, because it inspects the raw on-disk
        // header.
        EnsureEncryptedPrimaryCanOpen(innerFiles, path, options);
        (IFileAccessPort files, _) = WrapFilesForEncryption(innerFiles, path, options);
        // This runs before the existence check and the load, so both of them see whatever this
        // call leaves at path.
        LorrovexVolumePacker.TryUnpack(files, path);
        // The same codec context is used to write a new empty primary, to load the primary, and to
        // rewrite it after replay.
        LorrovexPrimaryCodecContext codecContext = LorrovexPrimaryCodecContext.FromOptions(options.Compression);

        // A missing file with CreateIfNotExists false throws PrimaryDataFileNotFound. Otherwise an
        // empty state is written atomically before loading.
        EnsurePrimaryFileExistsSync(files, path, options.CreateIfNotExists, codecContext);

        // The pager is created before loading so that the loaded state pages its documents through
        // it, bounded by MaxResidentDocumentBytes.
        LorrovexDocumentPager documentPager = CreatePager(options, files, path, codecContext);
        LorrovexInMemoryDatabaseState loaded = LoadPrimary(files, path, codecContext, documentPager, options);

        // This lag must be read now. After recovery the journal sidecar may already be deleted,
        // and the value would read as zero.
        ulong lagBeforeReplay = TryReadJournalSequenceAheadOfPrimaryBeforeReplay(files, path);
        (LorrovexInMemoryDatabaseState recovered, int replayed, bool journalExisted, bool snapshotRepaired) =
            RecoverJournalSync(files, path, loaded, codecContext);
        // Recovery may return a freshly reloaded state instance, so every later step must use this
        // one.
        loaded = recovered;
        // The replayed count tells index finalization whether recovery changed the documents.
        LorrovexIndexMaterializationKind materialization =
            LorrovexIndexCatalogSidecar.FinalizeIndexesAfterOpen(files, path, loaded, replayed > 0);
        NotifyDatabaseOpened(options, path, journalExisted, replayed, snapshotRepaired, lagBeforeReplay, materialization);

        // These values are read after recovery, so a journal that recovery deleted seeds zero
        // bytes and no dirty timestamp.
        long fastJournalInitial = GetJournalSidecarLengthIfThresholded(options, files, path);
        DateTime? fastJournalDirtySinceUtcInitial = GetFastJournalDirtySinceUtcIfMaxAgeTracked(options, files, path);

        return CreateOpenedDatabase(
            options,
            path,
            loaded,
            files,
            innerFiles,
            codecContext,
            replayed,
            snapshotRepaired,
            fastJournalInitial,
            fastJournalDirtySinceUtcInitial);
    }

    /// <summary>
    /// This mirrors Open. It fails early, before touching any file, when the port cannot persist
    /// asynchronously.
    /// </summary>
    internal static async Task<ILorrovexDatabase> OpenAsync(
        LorrovexOpenOptions options,
        IFileAccessPort? fileAccess = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateFastDurabilityOptions(options);
        IRandomAccessVolume innerFiles = LorrovexRandomAccessVolumes.Adapt(fileAccess ?? new PhysicalFileAccess());
        if (!innerFiles.OffersAsyncPersistence)
        {
            throw new InvalidOperationException(
                "OpenOrCreateAsync requires a file access port that implements IAsyncFileAccessPort (for example PhysicalFileAccess).");
        }

        string path = options.DatabaseFilePath;
        EnsureEncryptedPrimaryCanOpen(innerFiles, path, options);
        (IFileAccessPort files, IAsyncFileAccessPort? asyncEncryptingWrapper) = WrapFilesForEncryption(innerFiles, path, options);
        LorrovexVolumePacker.TryUnpack(files, path);
        // When encryption is configured, async reads and writes go through the encrypting wrapper.
        // Otherwise the unwrapped volume serves directly as the async port.
        IAsyncFileAccessPort asyncFiles = asyncEncryptingWrapper ?? innerFiles;
        LorrovexPrimaryCodecContext codecContext = LorrovexPrimaryCodecContext.FromOptions(options.Compression);

        await EnsurePrimaryFileExistsAsync(asyncFiles, path, options.CreateIfNotExists, codecContext, cancellationToken)
            .ConfigureAwait(false);

        // The pager, the primary load and index finalization use the synchronous port even on this
        // async path.
        LorrovexDocumentPager documentPager = CreatePager(options, files, path, codecContext);
        LorrovexInMemoryDatabaseState loaded = LoadPrimary(files, path, codecContext, documentPager, options);

        ulong lagBeforeReplay =
            await TryReadJournalSequenceAheadOfPrimaryBeforeReplayAsync(asyncFiles, path, cancellationToken).ConfigureAwait(false);
        (LorrovexInMemoryDatabaseState recovered, int replayed, bool journalExisted, bool snapshotRepaired) =
            await RecoverJournalAsync(asyncFiles, path, loaded, codecContext, cancellationToken).ConfigureAwait(false);
        loaded = recovered;
        LorrovexIndexMaterializationKind materialization =
            LorrovexIndexCatalogSidecar.FinalizeIndexesAfterOpen(files, path, loaded, replayed > 0);
        NotifyDatabaseOpened(options, path, journalExisted, replayed, snapshotRepaired, lagBeforeReplay, materialization);

        long fastJournalInitial = await GetJournalSidecarLengthIfThresholdedAsync(options, asyncFiles, path, cancellationToken).ConfigureAwait(false);
        DateTime? fastJournalDirtySinceUtcInitial = await GetFastJournalDirtySinceUtcIfMaxAgeTrackedAsync(
                options,
                asyncFiles,
                path,
                cancellationToken)
            .ConfigureAwait(false);

        return CreateOpenedDatabase(
            options,
            path,
            loaded,
            files,
            innerFiles,
            codecContext,
            replayed,
            snapshotRepaired,
            fastJournalInitial,
            fastJournalDirtySinceUtcInitial);
    }

    /// <summary>
    /// Null means the setting is unset. A set value must be strictly positive, so a threshold of 0
    /// or an interval of TimeSpan.Zero throws. These checks apply whatever WriteDurability is
    /// chosen.
    /// </summary>
    private static void ValidateFastDurabilityOptions(LorrovexOpenOptions options)
    {
        if (options.FastJournalCheckpointThresholdBytes is { } threshold && threshold <= 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "When set, FastJournalCheckpointThresholdBytes must be positive.");
        }

        if (options.FastJournalCheckpointMaxAge is { } maxAge && maxAge <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "When set, FastJournalCheckpointMaxAge must be positive.");
        }

        if (options.FastGroupCommitInterval is { } interval && interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "When set, FastGroupCommitInterval must be positive.");
        }
    }

    /// <summary>
    /// Returns null unless durability is Fast and the interval is positive. The interval is checked
    /// here again because the factory calls this method directly, without validation. In
    /// CreateOpenedDatabase it receives the possibly encrypting port, so that port must implement
    /// IJournalGroupCommitFileAccess, or this method throws.
    /// </summary>
    internal static LorrovexFastJournalGroupCommitCoordinator? CreateGroupCommitCoordinator(
        LorrovexOpenOptions options,
        string path,
        IFileAccessPort files)
    {
        if (options.WriteDurability != LorrovexWriteDurability.Fast
            || options.FastGroupCommitInterval is not { } interval
            || interval <= TimeSpan.Zero)
        {
            return null;
        }

        if (files is not IJournalGroupCommitFileAccess appendPort)
        {
            throw new InvalidOperationException(
                "FastGroupCommitInterval requires a file access port that implements IJournalGroupCommitFileAccess (for example PhysicalFileAccess).");
        }

        return new LorrovexFastJournalGroupCommitCoordinator(path, appendPort, interval, ResolveTimeProvider(options));
    }

    /// <summary>
    /// Seeds the counter of uncheckpointed journal bytes. For example, with Fast durability, a 1
    /// MiB threshold and a 4096-byte journal it returns 4096. It returns 0 when durability is not
    /// Fast, the threshold is unset or not positive, or no journal exists.
    /// </summary>
    private static long GetJournalSidecarLengthIfThresholded(
        LorrovexOpenOptions options,
        IFileAccessPort files,
        string path)
    {
        if (options.WriteDurability != LorrovexWriteDurability.Fast
            || options.FastJournalCheckpointThresholdBytes is not { } threshold
            || threshold <= 0L)
        {
            return 0L;
        }

        string journalPath = LorrovexJournalPaths.GetJournalPath(path);
        if (!files.FileExists(journalPath))
        {
            return 0L;
        }

        return files.GetFileLengthBytes(journalPath);
    }

    /// <summary>
    /// Async counterpart of the threshold seed, with the same rules and results.
    /// </summary>
    private static async Task<long> GetJournalSidecarLengthIfThresholdedAsync(
        LorrovexOpenOptions options,
        IAsyncFileAccessPort files,
        string path,
        CancellationToken cancellationToken)
    {
        if (options.WriteDurability != LorrovexWriteDurability.Fast
            || options.FastJournalCheckpointThresholdBytes is not { } threshold
            || threshold <= 0L)
        {
            return 0L;
        }

        string journalPath = LorrovexJournalPaths.GetJournalPath(path);
        if (!await files.FileExistsAsync(journalPath, cancellationToken).ConfigureAwait(false))
        {
            return 0L;
        }

        return await files.GetFileLengthBytesAsync(journalPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the max-age clock at open time, not at the time the journal was first written. It
    /// returns null unless durability is Fast, the max age is positive, and the journal exists with
    /// a nonzero length. A 0-byte journal therefore counts as clean.
    /// </summary>
    private static DateTime? GetFastJournalDirtySinceUtcIfMaxAgeTracked(
        LorrovexOpenOptions options,
        IFileAccessPort files,
        string path)
    {
        if (options.WriteDurability != LorrovexWriteDurability.Fast
            || options.FastJournalCheckpointMaxAge is not { } maxAge
            || maxAge.TotalMilliseconds <= 0d)
        {
            return null;
        }

        string journalPath = LorrovexJournalPaths.GetJournalPath(path);
        if (!files.FileExists(journalPath))
        {
            return null;
        }

        if (files.GetFileLengthBytes(journalPath) == 0L)
        {
            return null;
        }

        return GetUtcNowForFastJournal(options);
    }

    /// <summary>
    /// Async counterpart, with the existence and zero-length checks combined into one expression.
    /// </summary>
    private static async Task<DateTime?> GetFastJournalDirtySinceUtcIfMaxAgeTrackedAsync(
        LorrovexOpenOptions options,
        IAsyncFileAccessPort files,
        string path,
        CancellationToken cancellationToken)
    {
        if (options.WriteDurability != LorrovexWriteDurability.Fast
            || options.FastJournalCheckpointMaxAge is not { } maxAge
            || maxAge.TotalMilliseconds <= 0d)
        {
            return null;
        }

        string journalPath = LorrovexJournalPaths.GetJournalPath(path);
        if (!await files.FileExistsAsync(journalPath, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        return await files.GetFileLengthBytesAsync(journalPath, cancellationToken).ConfigureAwait(false) == 0L
            ? null
            : GetUtcNowForFastJournal(options);
    }

    /// <summary>
    /// The journal timestamps, the database and the group-commit coordinator all resolve the clock
    /// here, so one supplied TimeProvider controls all of them.
    /// </summary>
    private static TimeProvider ResolveTimeProvider(LorrovexOpenOptions options) =>
        options.TimeProvider ?? TimeProvider.System;

    /// <summary>
    /// GetUtcNow returns a DateTimeOffset. UtcDateTime converts it to a DateTime of kind Utc.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static DateTime GetUtcNowForFastJournal(LorrovexOpenOptions options) =>
        ResolveTimeProvider(options).GetUtcNow().UtcDateTime;

    private static void EnsurePrimaryFileExistsSync(
        IFileAccessPort files,
        string path,
        bool createIfNotExists,
        LorrovexPrimaryCodecContext codecContext)
    {
        if (files.FileExists(path))
        {
            return;
        }

        if (!createIfNotExists)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.PrimaryDataFileNotFound,
                "Database file not found: " + path,
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.OpenReadPrimaryFile,
                    path,
                    null,
                    null,
                    null));
        }

        // Even a newly created file is written with the configured codec, so compression settings
        // shape it from the start.
        byte[] bytes = LorrovexPrimaryPersistence.WritePrimaryFull(new LorrovexInMemoryDatabaseState(), codecContext);
        files.WriteAllBytesAtomic(path, bytes);
    }

    /// <summary>
    /// Async counterpart of the existence check and creation, with the same error code and the same
    /// empty-state write.
    /// </summary>
    private static async Task EnsurePrimaryFileExistsAsync(
        IAsyncFileAccessPort files,
        string path,
        bool createIfNotExists,
        LorrovexPrimaryCodecContext codecContext,
        CancellationToken cancellationToken)
    {
        if (await files.FileExistsAsync(path, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        if (!createIfNotExists)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.PrimaryDataFileNotFound,
                "Database file not found: " + path,
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.OpenReadPrimaryFile,
                    path,
                    null,
                    null,
                    null));
        }

        byte[] bytes = LorrovexPrimaryPersistence.WritePrimaryFull(new LorrovexInMemoryDatabaseState(), codecContext);
        await files.WriteAllBytesAtomicAsync(path, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The pager gets a null port when files lacks random access.
    /// </summary>
    private static LorrovexDocumentPager CreatePager(
        LorrovexOpenOptions options,
        IFileAccessPort files,
        string path,
        LorrovexPrimaryCodecContext codecContext) =>
        new(
            options.MaxResidentDocumentBytes,
            codecContext,
            path,
            files as IRandomAccessFilePort,
            path);

    /// <summary>
    /// The paged V3 load is used only when the port supports random access, TryLoad succeeds, and
    /// it yields a state. Otherwise the whole file is read and deserialized. When options is null,
    /// as in recovery reloads, full integrity verification is off and the B-tree page cap is 4096.
    /// </summary>
    private static LorrovexInMemoryDatabaseState LoadPrimary(
        IFileAccessPort files,
        string path,
        LorrovexPrimaryCodecContext codecContext,
        LorrovexDocumentPager pager,
        LorrovexOpenOptions? options = null)
    {
        if (files is IRandomAccessFilePort random
            && LorrovexPrimaryV3PagedOpen.TryLoad(
                random,
                path,
                codecContext,
                pager,
                out LorrovexInMemoryDatabaseState? pagedState,
                options?.VerifyFullFileIntegrityOnOpen ?? false,
                options?.MaxResidentBTreePages ?? 4096)
            && pagedState is not null)
        {
            return pagedState;
        }

        byte[] bytes = files.ReadAllBytes(path);
        return DeserializePrimarySnapshot(bytes, path, codecContext, pager);
    }

    /// <summary>
    /// Zero bytes produce an empty volume with the pager attached, not an error. A V3 header
    /// selects the loader that defers index rebuild, and any other content goes to the general
    /// deserializer, which does not receive the pager. Only JsonException is turned into
    /// MalformedPrimarySnapshot; other exceptions pass through unchanged.
    /// </summary>
    private static LorrovexInMemoryDatabaseState DeserializePrimarySnapshot(
        ReadOnlySpan<byte> bytes,
        string path,
        LorrovexPrimaryCodecContext codecContext,
        LorrovexDocumentPager? pager = null)
    {
        if (bytes.Length == 0)
        {
            LorrovexInMemoryDatabaseState empty = LorrovexInMemoryDatabaseState.CreateEmptyVolume();
            empty.Pager = pager;
            return empty;
        }

        try
        {
            if (LorrovexPrimaryV3Codec.IsV3Primary(bytes))
            {
                return LorrovexPrimaryV3Codec.LoadStateDeferIndexRebuild(bytes, path, codecContext, pager);
            }

            return LorrovexPrimaryPersistence.DeserializePrimary(bytes, path, codecContext);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.MalformedPrimarySnapshot,
                "Failed to parse database file.",
                ex,
                new LorrovexPersistenceFailureContext(
                    LorrovexPersistenceStage.DeserializeSnapshotEnvelope,
                    path,
                    null,
                    null,
                    null));
        }
    }

    /// <summary>
    /// Pending journal entries are replayed into loaded. If any were applied, the full primary is
    /// rewritten atomically, reloaded through the pager, and the indexes are persisted. The journal
    /// is deleted only after that rewrite, so a failed write throws first and leaves the journal
    /// for the next open. A journal that existed is deleted after either outcome.
    /// </summary>
    private static (LorrovexInMemoryDatabaseState State, int Replayed, bool JournalExisted, bool SnapshotRepaired) RecoverJournalSync(
        IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState loaded,
        LorrovexPrimaryCodecContext codecContext)
    {
        string journalPath = LorrovexJournalPaths.GetJournalPath(path);
        // Existence is captured before replay, because the result reports whether a journal was
        // present at open.
        bool journalExisted = files.FileExists(journalPath);
        int replayed = LorrovexJournalRecovery.ApplyPendingJournal(files, path, loaded);
        bool snapshotRepaired = false;

        if (replayed > 0)
        {
            byte[] bytes = LorrovexPrimaryPersistence.WritePrimaryFull(loaded, codecContext);
            files.WriteAllBytesAtomic(path, bytes);
            snapshotRepaired = true;
            // Only when a pager is attached is the state reloaded from the file just written. The
            // reloaded instance then replaces loaded for the index persist and for the return
            // value.
            LorrovexDocumentPager? documentPager = loaded.Pager;
            if (documentPager is not null)
            {
                loaded = LoadPrimary(files, path, codecContext, documentPager);
            }

            // The index sidecar is rewritten durably because the on-disk documents changed under any
            // previously saved indexes.
            LorrovexIndexCatalogSidecar.TryPersistIndexes(files, path, loaded, durable: true);
        }

        if (journalExisted && (replayed == 0 || snapshotRepaired))
        {
            files.DeleteFileIfExists(journalPath);
        }

        return (loaded, replayed, journalExisted, snapshotRepaired);
    }

    /// <summary>
    /// Same flow as the sync version, except that the reload and the index persist happen only when
    /// the async port also implements IFileAccessPort. Without it those two steps are skipped, yet
    /// the journal is still deleted.
    /// </summary>
    private static async Task<(LorrovexInMemoryDatabaseState State, int Replayed, bool JournalExisted, bool SnapshotRepaired)> RecoverJournalAsync(
        IAsyncFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState loaded,
        LorrovexPrimaryCodecContext codecContext,
        CancellationToken cancellationToken)
    {
        string journalPath = LorrovexJournalPaths.GetJournalPath(path);
        bool journalExisted = await files.FileExistsAsync(journalPath, cancellationToken).ConfigureAwait(false);
        int replayed = await LorrovexJournalRecovery.ApplyPendingJournalAsync(files, path, loaded, cancellationToken)
            .ConfigureAwait(false);
        bool snapshotRepaired = false;

        if (replayed > 0)
        {
            byte[] bytes = LorrovexPrimaryPersistence.WritePrimaryFull(loaded, codecContext);
            await files.WriteAllBytesAtomicAsync(path, bytes, cancellationToken).ConfigureAwait(false);
            snapshotRepaired = true;
            if (files is IFileAccessPort filePort)
            {
                LorrovexDocumentPager? documentPager = loaded.Pager;
                if (documentPager is not null)
                {
                    loaded = LoadPrimary(filePort, path, codecContext, documentPager);
                }

                LorrovexIndexCatalogSidecar.TryPersistIndexes(filePort, path, loaded, durable: true);
            }
        }

        if (journalExisted && (replayed == 0 || snapshotRepaired))
        {
            await files.DeleteFileIfExistsAsync(journalPath, cancellationToken).ConfigureAwait(false);
        }

        return (loaded, replayed, journalExisted, snapshotRepaired);
    }

    /// <summary>
    /// The composed instrumentation is wrapped in a meter when one is configured. Nothing happens
    /// when there is none. Any exception thrown by the listener is swallowed, so reporting cannot
    /// fail the open.
    /// </summary>
    private static void NotifyDatabaseOpened(
        LorrovexOpenOptions options,
        string path,
        bool journalExisted,
        int replayed,
        bool snapshotRepaired,
        ulong journalSequenceAheadOfPrimaryBeforeReplay,
        LorrovexIndexMaterializationKind indexMaterialization)
    {
        ILorrovexPersistenceInstrumentation? instrumentation = ComposeInstrumentation(options);
        if (instrumentation is null)
        {
            return;
        }

        try
        {
            LorrovexOpenTelemetry summary = new(
                path,
                journalExisted,
                replayed,
                snapshotRepaired,
                journalSequenceAheadOfPrimaryBeforeReplay,
                indexMaterialization);
            instrumentation.OnDatabaseOpened(summary);
        }
        catch (Exception)
        {
            // Diagnostics must not affect persistence.
        }
    }

    /// <summary>
    /// Returns how far the journal's last committed sequence runs ahead of the primary's. For
    /// example, primary 120 and journal 125 give 5. Journal 118, or no readable journal value,
    /// gives 0, and the journal &gt; primary check prevents ulong underflow. Only JSON parse errors
    /// are suppressed; I/O errors still propagate.
    /// </summary>
    private static ulong TryReadJournalSequenceAheadOfPrimaryBeforeReplay(IFileAccessPort files, string path)
    {
        try
        {
            ulong primary = LorrovexOnDiskSequenceReader.ReadPrimarySnapshotLastCommittedSequence(files, path);
            if (LorrovexOnDiskSequenceReader.TryReadJournalSidecarLastCommittedSequence(files, path) is { } journal
                && journal > primary)
            {
                return journal - primary;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Journal metadata is advisory only.
        }

        return 0UL;
    }

    /// <summary>
    /// Async counterpart, with the same subtraction and the same rule of suppressing only
    /// JsonException.
    /// </summary>
    private static async Task<ulong> TryReadJournalSequenceAheadOfPrimaryBeforeReplayAsync(
        IAsyncFileAccessPort files,
        string path,
        CancellationToken cancellationToken)
    {
        try
        {
            ulong primary = await LorrovexOnDiskSequenceReader.ReadPrimarySnapshotLastCommittedSequenceAsync(
                    files,
                    path,
                    cancellationToken)
                .ConfigureAwait(false);
            if (await LorrovexOnDiskSequenceReader.TryReadJournalSidecarLastCommittedSequenceAsync(
                        files,
                        path,
                        cancellationToken)
                    .ConfigureAwait(false) is { } journal
                && journal > primary)
            {
                return journal - primary;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Journal metadata is advisory only.
        }

        return 0UL;
    }

    /// <summary>
    /// Reads up to the first 8 raw bytes, and falls back to the whole file when the prefix read
    /// fails. An empty or missing file passes. The method throws EncryptionRequired only when the
    /// header marks the file as encrypted and no EncryptionAtRest options are given.
    /// </summary>
    private static void EnsureEncryptedPrimaryCanOpen(IFileAccessPort innerFiles, string path, LorrovexOpenOptions options)
    {
        if (!innerFiles.FileExists(path))
        {
            return;
        }

        if (!LorrovexFilePrefix.TryRead(innerFiles, path, 8, out byte[] header))
        {
            header = innerFiles.ReadAllBytes(path);
        }

        if (header.Length == 0)
        {
            return;
        }

        if (LorrovexAtRestEncryptionCodec.IsEncryptedPrimary(header)
            && options.EncryptionAtRest is null)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.EncryptionRequired,
                "Primary file is encrypted; provide EncryptionAtRest options with the DEK.");
        }
    }

    /// <summary>
    /// With no encryption context, the inner port is returned together with its async view, which
    /// may be null. Otherwise a single wrapper bound to the primary path serves as both the sync
    /// and the async port.
    /// </summary>
    private static (IFileAccessPort Files, IAsyncFileAccessPort? AsyncEncryptingWrapper) WrapFilesForEncryption(
        IFileAccessPort innerFiles,
        string primaryPath,
        LorrovexOpenOptions options)
    {
        LorrovexAtRestEncryptionContext? encryption = LorrovexAtRestEncryptionContext.TryCreate(options.EncryptionAtRest);
        if (encryption is null)
        {
            return (innerFiles, innerFiles as IAsyncFileAccessPort);
        }

        AtRestEncryptingFileAccessPort wrapper = new(innerFiles, primaryPath, encryption);
        return (wrapper, wrapper);
    }

    /// <summary>
    /// Creates its own encryption context from the options, separate from the one inside the
    /// wrapper. After construction the order is: attach options, run pending migrations, complete
    /// the open diagnostics, attach the lag gauge when a meter exists, then run one TTL cleanup.
    /// </summary>
    private static ILorrovexDatabase CreateOpenedDatabase(
        LorrovexOpenOptions options,
        string path,
        LorrovexInMemoryDatabaseState loaded,
        IFileAccessPort files,
        IFileAccessPort innerFiles,
        LorrovexPrimaryCodecContext codecContext,
        int replayed,
        bool snapshotRepaired,
        long fastJournalUncheckpointedInitialBytes = 0L,
        DateTime? fastJournalDirtySinceUtcInitial = null)
    {
        LorrovexAtRestEncryptionContext? encryption = LorrovexAtRestEncryptionContext.TryCreate(options.EncryptionAtRest);

        LorrovexDatabase db = new(
            path,
            loaded,
            files,
            innerFiles,
            encryption,
            options.CommitCompleted,
            ComposeInstrumentation(options),
            options.CommitLatencyRingCapacity,
            options.WriteDurability,
            options.FastJournalCheckpointThresholdBytes,
            fastJournalUncheckpointedInitialBytes,
            options.FastJournalCheckpointMaxAge,
            fastJournalDirtySinceUtcInitial,
            ResolveTimeProvider(options),
            CreateGroupCommitCoordinator(options, path, files),
            options.StampDocumentMetadataUtc,
            codecContext);
        db.AttachOpen(options);
        LorrovexMigrationRunner.RunPending(db, options.Migrations);
        db.CompleteOpenPersistenceDiagnostics(replayed, snapshotRepaired);
        if (options.EngineMetricsMeter is not null)
        {
            db.AttachLiveSequenceLagGauge(options.EngineMetricsMeter, path);
        }

        // A positive AutomaticTtlSweepInterval selects the full expired-document vacuum. An unset
        // or non-positive interval uses the TTL-index-based cleanup. Either way it runs once, at
        // open.
        if (options.AutomaticTtlSweepInterval is { } sweepInterval && sweepInterval > TimeSpan.Zero)
        {
            db.TryVacuumExpiredDocuments();
        }
        else
        {
            db.TryVacuumExpiredFromTtlIndex();
        }

        return db;
    }

    /// <summary>
    /// Without a meter the user's instrumentation is returned as is, possibly null. With a meter
    /// the user's instrumentation is wrapped, so the result is never null. This is called
    /// separately for the open notification and for the database, which yields distinct wrapper
    /// instances.
    /// </summary>
    private static ILorrovexPersistenceInstrumentation? ComposeInstrumentation(LorrovexOpenOptions options)
    {
        ILorrovexPersistenceInstrumentation? user = options.Instrumentation;
        return options.EngineMetricsMeter is null
            ? user
            : new LorrovexMeterPersistenceInstrumentation(options.EngineMetricsMeter, user);
    }
}
