/*
 * Compacts a live store's primary file by trying three strategies in order. First it punches holes
 * over freed arena ranges in place. Next it leaves the file as is when free space is small
 * relative to the arena. Otherwise it rewrites a compact copy of the primary. The async and sync
 * entry points share that order; a port that supports atomic stream replacement streams the
 * rewrite and commits it under the store's write lock, while other ports serialize the snapshot to
 * memory, publish it to readers, write it with journal removal, and then rebind the pager and
 * refresh sidecars and the parsed header. State mutations are bracketed by
 * live.EnterWrite/ExitWrite, and fast-journal progress is cleared only on the rewrite paths.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using DallaBex.IO;

namespace DallaBex;

/// <summary>Summary returned after kernel classic checkpoint completes.</summary>
public readonly record struct LorrovexStorageCompactionNotice(ulong LastCommittedSequence, long SnapshotLengthBytes);

internal static class LorrovexStorageCompactionPersistence
{
    /// <summary>
    /// Async entry point; the in-place and skip shortcuts and the streaming rewrite need an
    /// IFileAccessPort, so a port lacking it goes straight to the in-memory serialize-and-write
    /// path. Cancellation is checked only at entry and before the primary write, never after the
    /// new file is in place.
    /// </summary>
    internal static async Task<(LorrovexStorageCompactionNotice Notice, TimeSpan CheckpointElapsed)> RunCompactStorageAsync(
        LorrovexVolumeSession volume,
        LorrovexLiveStore live,
        LorrovexFastJournalCheckpointTracker fastJournal,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null,
        LorrovexPrimaryCodecContext? context = null,
        Action? publishReadSnapshot = null)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(live);

        cancellationToken.ThrowIfCancellationRequested();

        var fullPath = volume.Path;
        var ioAsync = volume.RequireAsyncFiles();

        ArgumentNullException.ThrowIfNull(fastJournal);
        var state = live.State;

        var checkpointWatch = Stopwatch.StartNew();

        // Hole punching leaves the sequence and file layout unchanged, so the notice reports the
        // current sequence and the on-disk length rather than a new snapshot size, and
        // fast-journal progress is left untouched.
        if (ioAsync is IFileAccessPort punchFiles &&
            TryPunchGarbageHoles(punchFiles, fullPath, state, context))
        {
            CompactDirectoryChainIfNeeded(live, punchFiles, fullPath, state, publishReadSnapshot);
            checkpointWatch.Stop();
            return (new LorrovexStorageCompactionNotice(
                state.LastCommittedSequence,
                CurrentPrimaryLength(punchFiles, fullPath)), checkpointWatch.Elapsed);
        }

        // Skipping still compacts the directory page chain, so a stale previous root is reclaimed
        // even when the arena is not rewritten.
        if (ioAsync is IFileAccessPort skipFiles &&
            ShouldSkipPackedRewrite(skipFiles, fullPath, state, context))
        {
            CompactDirectoryChainIfNeeded(live, skipFiles, fullPath, state, publishReadSnapshot);
            checkpointWatch.Stop();
            return (new LorrovexStorageCompactionNotice(
                state.LastCommittedSequence,
                CurrentPrimaryLength(skipFiles, fullPath)), checkpointWatch.Elapsed);
        }

        // The streaming rewrite is synchronous even here; the async method returns its result
        // without awaiting any I/O.
        if (ioAsync is IAtomicStreamWritePort streamPort &&
            ioAsync is IFileAccessPort classicFiles)
        {
            return RunCompactStorageStreamSync(
                fullPath,
                classicFiles,
                streamPort,
                live,
                state,
                fastJournal,
                groupCommit,
                context,
                checkpointWatch,
                publishReadSnapshot,
                cancellationToken);
        }

        // Serialization happens before the write so readers can be pointed at the in-memory bytes
        // while the file on disk is still the old one.
        var (bytes, catalog, defsEnd, seq, snapshotLen) = SerializeThenPublishForReaders(live, state, context);

        cancellationToken.ThrowIfCancellationRequested();

        var journalPath = LorrovexJournalPaths.GetJournalPath(fullPath);
        // Passes fullPath twice, once as the target and once as the primary path the kernel pairs
        // with the journal; seq is the sequence captured under the write lock during publish.
        await LorrovexJournalPrimaryIoKernel.WritePrimarySnapshotAndRemoveJournalAsync(
            ioAsync,
            fullPath,
            bytes,
            journalPath,
            fullPath,
            seq,
            cancellationToken,
            groupCommit).ConfigureAwait(false);

        // Without a file-access port there is no pager rebind, index or directory sidecar work, or
        // parsed-header refresh; only the fast-journal progress is reset, still under the write
        // lock.
        if (ioAsync is IFileAccessPort finishFiles)
            FinishCompactAfterPrimaryWrite(
                live,
                finishFiles,
                fullPath,
                state,
                fastJournal,
                catalog,
                defsEnd,
                bytes,
                publishReadSnapshot: publishReadSnapshot);
        else
        {
            live.EnterWrite();
            try { fastJournal.ClearProgress(); }
            finally { live.ExitWrite(); }
        }
        checkpointWatch.Stop();

        return (new LorrovexStorageCompactionNotice(seq, snapshotLen), checkpointWatch.Elapsed);
    }

    /// <summary>
    /// Synchronous twin of the async entry point using volume.Files directly, so every strategy is
    /// available without type checks except the streaming one, which needs IAtomicStreamWritePort.
    /// </summary>
    internal static (LorrovexStorageCompactionNotice Notice, TimeSpan CheckpointElapsed) RunCompactStorageSync(
        LorrovexVolumeSession volume,
        LorrovexLiveStore live,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null,
        LorrovexPrimaryCodecContext? context = null,
        Action? publishReadSnapshot = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(live);

        cancellationToken.ThrowIfCancellationRequested();

        var fullPath = volume.Path;
        var files = volume.Files;

        ArgumentNullException.ThrowIfNull(fastJournal);
        var state = live.State;

        var checkpointWatch = Stopwatch.StartNew();

        if (TryPunchGarbageHoles(files, fullPath, state, context))
        {
            CompactDirectoryChainIfNeeded(live, files, fullPath, state, publishReadSnapshot);
            checkpointWatch.Stop();
            return (new LorrovexStorageCompactionNotice(
                state.LastCommittedSequence,
                CurrentPrimaryLength(files, fullPath)), checkpointWatch.Elapsed);
        }

        if (ShouldSkipPackedRewrite(files, fullPath, state, context))
        {
            CompactDirectoryChainIfNeeded(live, files, fullPath, state, publishReadSnapshot);
            checkpointWatch.Stop();
            return (new LorrovexStorageCompactionNotice(
                state.LastCommittedSequence,
                CurrentPrimaryLength(files, fullPath)), checkpointWatch.Elapsed);
        }

        if (files is IAtomicStreamWritePort streamPort)
        {
            return RunCompactStorageStreamSync(
                fullPath,
                files,
                streamPort,
                live,
                state,
                fastJournal,
                groupCommit,
                context,
                checkpointWatch,
                publishReadSnapshot,
                cancellationToken);
        }

        // Same in-memory path as the async version; the finish step always runs here because files
        // is already an IFileAccessPort.
        var (bytes, catalog, defsEnd, seq, snapshotLen) = SerializeThenPublishForReaders(live, state, context);

        cancellationToken.ThrowIfCancellationRequested();

        var journalPath = LorrovexJournalPaths.GetJournalPath(fullPath);
        LorrovexJournalPrimaryIoKernel.WritePrimarySnapshotAndRemoveJournalSync(
            files,
            fullPath,
            bytes,
            journalPath,
            fullPath,
            seq,
            groupCommit);

        FinishCompactAfterPrimaryWrite(live, files, fullPath, state, fastJournal, catalog, defsEnd, bytes, publishReadSnapshot: publishReadSnapshot);
        checkpointWatch.Stop();

        return (new LorrovexStorageCompactionNotice(seq, snapshotLen), checkpointWatch.Elapsed);
    }

    /// <summary>
    /// Checkpoints only when a journal file exists at the volume's journal path; the notice is
    /// discarded and only elapsed time is reported. No cancellation token is passed, so the
    /// compaction runs with the default token.
    /// </summary>
    internal static void TryCheckpointFastJournalToPrimaryIfExists(
        LorrovexVolumeSession volume,
        LorrovexLiveStore live,
        LorrovexFastJournalCheckpointTracker fastJournal,
        Action<TimeSpan> notifyCheckpointCompleted,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null,
        LorrovexPrimaryCodecContext? context = null,
        Action? publishReadSnapshot = null)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(fastJournal);
        ArgumentNullException.ThrowIfNull(notifyCheckpointCompleted);

        var journalPath = volume.JournalPath;
        var files = volume.Files;
        if (!files.FileExists(journalPath))
            return;

        var (_, ckpt) = RunCompactStorageSync(volume, live, fastJournal, groupCommit, context, publishReadSnapshot);
        notifyCheckpointCompleted(ckpt);
    }
    /// <summary>
    /// Returns true when free space is below one twentieth of the arena. For example, with an arena
    /// of 1,000,000 bytes, 40,000 free bytes gives 800,000 &lt; 1,000,000 and the rewrite is
    /// skipped, while 50,000 free bytes gives 1,000,000, which is not less, so the rewrite
    /// proceeds.
    /// </summary>
    internal static bool ShouldSkipPackedRewrite(
        IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCodecContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        if (!CanReclaimWithoutJournal(files, path, state, context, out var arena))
            return false;

        // A waste bound exceeded by the live packed bytes forces a rewrite even when the
        // free-space ratio alone would allow skipping.
        var packedBytes = LorrovexPackedArenaReclaim.EnsureLivePackedBytes(state);
        if (LorrovexPackedArenaReclaim.WasteExceedsBound(arena, packedBytes))
            return false;

        return state.FreeSpace.TotalBytes * 20L < arena;
    }

    /// <summary>
    /// A missing primary yields 0 instead of an exception from the length query.
    /// </summary>
    private static long CurrentPrimaryLength(IFileAccessPort files, string path)
        => files.FileExists(path) ? files.GetFileLengthBytes(path) : 0;

    private static void CompactDirectoryChainIfNeeded(
        LorrovexLiveStore live,
        IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        Action? publishReadSnapshot)
    {
        // Runs only when a directory exists and records an on-disk previous root page; a negative
        // OnDiskPrevRootPageId means there is no older chain to compact.
        if (state.Directory == null || state.Directory.OnDiskPrevRootPageId < 0)
            return;

        live.EnterWrite();
        try
        {
            // Persists the directory sidecar durably with live pages compacted, then publishes a
            // read snapshot while still holding the write lock so readers never see a half-updated
            // directory.
            LorrovexDirectorySidecarPersistence.TryPersist(files, path, state, null, compactLivePages: true, durableSidecar: true);
            publishReadSnapshot?.Invoke();
        }
        finally { live.ExitWrite(); }
    }

    /// <summary>
    /// Reclaims freed arena ranges without rewriting by asking the port to punch holes at their
    /// absolute file offsets; returns false without side effects when any precondition fails or the
    /// port refuses.
    /// </summary>
    internal static bool TryPunchGarbageHoles(
        IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCodecContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(state);

        // Only ports that implement sparse-file reclaim can punch holes; any other port falls
        // through to the skip or rewrite strategies.
        if (files is not ISparseFileReclaimPort punch)
            return false;

        // Requires no pending journal, a matching compression format, a parsed primary, at least
        // one free hole, and waste within the bound.
        if (!CanReclaimWithoutJournal(files, path, state, context, out var arena) ||
            state.OpenPrimaryParsed is not { } parsed ||
            state.FreeSpace.HoleCount == 0 ||
            LorrovexPackedArenaReclaim.WasteExceedsBound(arena, LorrovexPackedArenaReclaim.EnsureLivePackedBytes(state)))
            return false;

        // Free-space offsets are relative to the arena, so they are shifted by its file offset,
        // falling back to the end of the definitions when no arena offset is recorded. For
        // example, with ArenaFileOffset 0 and DefsEndOffset 4096, a hole at (100, 50) becomes
        // (4196, 50).
        var arenaAbsoluteBase = parsed.ArenaFileOffset > 0 ? parsed.ArenaFileOffset : parsed.DefsEndOffset;
        var holes = state.FreeSpace.Snapshot();
        var absolute = new List<(long Offset, long Length)>(holes.Count);
        foreach (var (relOffset, length) in holes)
            absolute.Add((arenaAbsoluteBase + relOffset, length));

        if (!punch.TryPunchHoles(path, absolute))
            return false;

        // Free space is cleared only after a successful punch; on failure the holes remain tracked
        // for a later rewrite.
        state.FreeSpace.Clear();
        return true;
    }

    /// <summary>
    /// Shared gate for both non-rewrite strategies. A non-empty journal blocks them because
    /// unapplied entries must first be folded into a rewritten primary. The file's compression
    /// extension must match whether the context can compress, and a zero or negative arena length
    /// also returns false.
    /// </summary>
    private static bool CanReclaimWithoutJournal(
        IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCodecContext? context,
        out long arena)
    {
        arena = 0;
        var journalPath = LorrovexJournalPaths.GetJournalPath(path);
        if (files.FileExists(journalPath) && files.GetFileLengthBytes(journalPath) > 0)
            return false;
        if (state.Directory == null || state.OpenPrimaryParsed is not { } parsed)
            return false;

        var packedV3 = context?.CanCompress == true;
        if (parsed.HasCompressionExtension != packedV3)
            return false;

        arena = parsed.EffectiveArenaLength;
        return arena > 0;
    }

    /// <summary>
    /// Streams the compact copy into an atomic replace of the primary while the old file stays
    /// readable, then commits under the write lock.
    /// </summary>
    private static (LorrovexStorageCompactionNotice Notice, TimeSpan CheckpointElapsed) RunCompactStorageStreamSync(
        string path,
        IFileAccessPort files,
        IAtomicStreamWritePort streamPort,
        LorrovexLiveStore live,
        LorrovexInMemoryDatabaseState state,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        LorrovexPrimaryCodecContext? context,
        Stopwatch checkpointWatch,
        Action? publishReadSnapshot,
        CancellationToken cancellationToken = default)
    {
        // For a packed file, the compacted directory sidecar is written atomically before the
        // primary rewrite starts.
        if (LorrovexVolumePacker.IsPackedFile(files, path) && state.Directory is { } pack)
        {
            var sidecar = pack.PersistCompacted();
            files.WriteAllBytesAtomic(
                LorrovexDocumentDirectory.SidecarPath(path),
                sidecar);
        }

        using IAtomicStreamReplace replace = streamPort.BeginReplace(path);
        // Copy-forward writes the new primary into the replace stream; the result carries the
        // catalog, definitions end, packed arena size, CRC, format version and file length used by
        // the finish step.
        var result = LorrovexPrimaryV3AppendCodec.WriteCompactCopyForward(replace.Stream, state, context);
        replace.Stream.Flush();

        var journalPath = LorrovexJournalPaths.GetJournalPath(path);
        var seq = state.LastCommittedSequence;

        // Contract: do not remove `path` before Commit — copy-forward may read existing blobs.
        if (!replace.PreservesExistingFileUntilCommit)
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InternalInvariant,
                "Streaming compact requires a replace that keeps the existing primary readable until Commit.");

        cancellationToken.ThrowIfCancellationRequested();

        // The group commit is flushed before the write lock is taken, so buffered journal writes
        // are durable before the primary is swapped.
        try
        {
            groupCommit?.FlushDurableBeforeCheckpointOrDispose();
            live.EnterWrite();
            try
            {
                // Commit, catalog update and finish share one write-lock section so readers see
                // either the old primary with its old catalog or the new primary with its new
                // catalog.
                replace.Commit();
                ApplyCompactCatalog(state, result.Catalog);
                FinishCompactUnderWriteLock(files, path, state, fastJournal, result, publishReadSnapshot);
            }
            finally { live.ExitWrite(); }
            // The journal is deleted after the new primary is committed and the lock released; if
            // deletion fails, the committed primary stays in place and the error is wrapped below.
            files.DeleteFileIfExists(journalPath);
            LorrovexJournalPrimaryIoKernel.NotifyJournalSidecarRemoved(files as IJournalGroupCommitFileAccess, journalPath, groupCommit);
        }
        catch (Exception ex) when (ex is not LorrovexPersistenceException and not OperationCanceledException)
        {
            // Persistence and cancellation exceptions pass through unchanged; any other failure in
            // the commit phase is wrapped with the path and sequence.
            throw LorrovexPersistenceKernelErrors.DurableCommitPrimarySnapshotFailed(path, seq, ex);
        }

        checkpointWatch.Stop();
        return (new LorrovexStorageCompactionNotice(seq, result.FileLength), checkpointWatch.Elapsed);
    }

    /// <summary>
    /// Serialization runs outside the lock; only publication to readers and the reading of the
    /// sequence happen under the write lock, so the returned seq matches the published catalog.
    /// </summary>
    private static (byte[] Primary, Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> Catalog, int DefsEnd, ulong Seq, long SnapshotLengthBytes) SerializeThenPublishForReaders(
        LorrovexLiveStore live,
        LorrovexInMemoryDatabaseState state,
        LorrovexPrimaryCodecContext? context)
    {
        var (primaryBytes, catalog, defsEnd) =
            LorrovexPrimaryV3AppendCodec.SerializeCompactCopyForward(state, context);

        live.EnterWrite();
        try
        {
            PublishCompactSnapshotForReaders(
                state,
                catalog,
                primaryBytes,
                defsEnd);

            var seqForFile = state.LastCommittedSequence;
            var snapshotLengthBytes = primaryBytes.LongLength;

            return (primaryBytes, catalog, defsEnd, seqForFile, snapshotLengthBytes);
        }
        finally { live.ExitWrite(); }
    }

    /// <summary>
    /// Same as <see cref="FinishCompactUnderWriteLock"/> but takes the exclusive live-store lock around
    /// all mutations (fast-journal clear, catalog, pager, parsed refresh). The complement of the
    /// already-locked publish inside <see cref="SerializeThenPublishForReaders"/>.
    /// </summary>
    private static void FinishCompactAfterPrimaryWrite(
        LorrovexLiveStore live,
        IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        LorrovexFastJournalCheckpointTracker fastJournal,
        Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog,
        int defsEnd,
        byte[] primaryBytes,
        LorrovexPrimaryV3AppendCodec.CompactWriteResult? streamed = null,
        Action? publishReadSnapshot = null)
    {
        // Holds the write lock for every post-write mutation, mirroring the locked publish done
        // before the write.
        live.EnterWrite();
        try
        {
            FinishCompactUnderWriteLock(
                files,
                path,
                state,
                fastJournal,
                streamed,
                catalog,
                defsEnd,
                primaryBytes,
                publishReadSnapshot);
        }
        finally { live.ExitWrite(); }
    }

    /// <summary>
    /// Streaming overload: takes catalog and definitions end from the write result and passes no
    /// primary bytes, so the parsed refresh uses the result's arena size, CRC and format version.
    /// </summary>
    private static void FinishCompactUnderWriteLock(
        IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexPrimaryV3AppendCodec.CompactWriteResult streamed,
        Action? publishReadSnapshot)
        => FinishCompactUnderWriteLock(
            files,
            path,
            state,
            fastJournal,
            streamed: streamed,
            catalog: streamed.Catalog,
            defsEnd: streamed.DefsEnd,
            primaryBytes: null,
            publishReadSnapshot);

    /// <summary>
    /// Must run under the write lock. The order is clear journal progress, rebind the pager,
    /// persist index and non-durable directory sidecars, rebuild the parsed header, then publish to
    /// readers, so the publish callback sees the refreshed state.
    /// </summary>
    private static void FinishCompactUnderWriteLock(
        IFileAccessPort files,
        string path,
        LorrovexInMemoryDatabaseState state,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexPrimaryV3AppendCodec.CompactWriteResult? streamed,
        Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog,
        int defsEnd,
        byte[]? primaryBytes,
        Action? publishReadSnapshot = null)
    {
        fastJournal.ClearProgress();
        RebindPagerAfterRewrite(state, files, path, defsEnd);
        LorrovexIndexCatalogSidecar.TryPersistIndexes(files, path, state, false);
        LorrovexDirectorySidecarPersistence.TryPersist(files, path, state, null, compactLivePages: true, durableSidecar: false);
        RefreshParsedAfterCompact(state, catalog, defsEnd, streamed, primaryBytes);
        publishReadSnapshot?.Invoke();
    }

    /// <summary>
    /// No-op without a directory; otherwise installs the new blob locations and stamps the
    /// directory with the last committed sequence.
    /// </summary>
    private static void ApplyCompactCatalog(
        LorrovexInMemoryDatabaseState state,
        Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog)
    {
        if (state.Directory is not { } dir)
            return;

        dir.ApplyCatalogBlobs(catalog);
        dir.Sequence = state.LastCommittedSequence;
    }

    /// <summary>
    /// Applies the same catalog update as ApplyCompactCatalog, and also points the pager at the
    /// serialized bytes so reads resolve against the new layout before the file is written.
    /// </summary>
    private static void PublishCompactSnapshotForReaders(
        LorrovexInMemoryDatabaseState state,
        Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog,
        byte[] primaryBytes,
        int defsEnd)
    {
        if (state.Directory is { } dir)
        {
            dir.ApplyCatalogBlobs(catalog);
            dir.Sequence = state.LastCommittedSequence;
        }

        state.Pager?.BindTransientPrimaryArena(primaryBytes, defsEnd);
    }

    /// <summary>
    /// Rebuilds the parsed header to describe the rewritten file; Arena is left empty while
    /// ArenaLength and ArenaFileOffset describe the on-disk region, and secondary index definitions
    /// carry over from the previous header or become empty.
    /// </summary>
    private static void RefreshParsedAfterCompact(
        LorrovexInMemoryDatabaseState state,
        Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog,
        int defsEnd,
        LorrovexPrimaryV3AppendCodec.CompactWriteResult? streamed,
        byte[]? primaryBytes)
    {
        // Arena size comes from the stream result, or else from summing catalog blob lengths.
        long records = streamed is { } s
            ? s.PackedArenaBytes
            : SumCatalogPackedBytes(catalog);
        // Without a stream result, the CRC is seeded from the primary bytes up to the end of the
        // arena; for example, defsEnd 512 and 2,048 record bytes cover the first 2,560 bytes. With
        // no bytes, the default CRC values are used.
        var crc = streamed is { } r
            ? r.Crc
            : primaryBytes is { Length: > 0 }
                ? LorrovexPrimaryV3InPlaceCommit.SeedFromBody(primaryBytes, (long)defsEnd + records)
                : default;
        // The format version is read as a little-endian int at offset 4 when at least 8 bytes
        // exist, and otherwise defaults to 3.
        var formatVersion = streamed is { } s2 ? s2.FormatVersion
            : primaryBytes is { Length: >= 8 }
                ? BinaryPrimitives.ReadInt32LittleEndian(primaryBytes.AsSpan(4))
                : 3;

        state.OpenPrimaryParsed = new LorrovexPrimaryV3Codec.ParsedFile
        {
            FormatVersion = formatVersion,
            LastCommittedSequence = state.LastCommittedSequence,
            SchemaVersion = state.SchemaVersion,
            SecondaryIndexDefinitionsJson = state.OpenPrimaryParsed?.SecondaryIndexDefinitionsJson ?? [],
            DefsEndOffset = defsEnd,
            Catalog = catalog,
            Arena = [],
            ArenaLength = records,
            ArenaFileOffset = defsEnd,
            CrcPrefix8 = crc.Prefix8Crc,
            CrcMid = crc.MidCrc,
            CrcMidLength = crc.MidLength,
        };
        // Records the packed arena size on the state after the copy-forward.
        state.MarkPackedAfterCopyForward(records);
    }

    /// <summary>
    /// Sums blob lengths across all entries, skipping zero or negative lengths; an empty catalog
    /// yields 0.
    /// </summary>
    private static long SumCatalogPackedBytes(
        Dictionary<string, Dictionary<string, LorrovexPrimaryV3Codec.BlobRef>> catalog)
    {
        long total = 0;
        foreach (var byField in catalog.Values)
        foreach (var (_, blob) in byField)
            if (blob.Length > 0)
                total += blob.Length;

        return total;
    }

    private static void RebindPagerAfterRewrite(
        LorrovexInMemoryDatabaseState state,
        IFileAccessPort files,
        string path,
        int defsEnd)
    {
        // Without a pager there is nothing to rebind.
        if (state.Pager == null)
            return;

        // Only random-access ports rebind the pager to the file at the definitions end; for other
        // ports the pager keeps its existing binding, which on the in-memory path is the transient
        // arena from the publish step.
        if (files is IRandomAccessFilePort)
        {
            state.Pager.BindFile(defsEnd);
            return;
        }
    }
}
