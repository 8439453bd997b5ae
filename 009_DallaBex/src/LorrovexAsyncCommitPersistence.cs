/*
 * Runs the asynchronous commit paths for both durability modes. The encoded journal line is first
 * appended to the journal file that sits beside the primary. The mutation is then applied under
 * the write lock, and primary file I/O comes only after that. Fast mode writes a primary snapshot
 * only when the checkpoint tracker returns one, then removes the journal and persists sidecars.
 * Secure mode forces a durable journal flush and plans the primary change under the lock from
 * cached or freshly read bytes. It then either rewrites the whole primary or, after an in-place
 * edit, removes the journal. Both paths end by raising commit telemetry.
 */
using System.Buffers;
using System.Diagnostics;
using DallaBex;
using DallaBex.IO;

namespace DallaBex;

/// <summary>
/// Async journal/primary I/O for fast and Secure <see cref="LorrovexCommitDurability"/> (separate from sync <c>LorrovexJournalPrimaryPersistence</c>).
/// </summary>
internal static class LorrovexAsyncCommitPersistence
{
    /// <summary>
    /// Appends a prepared fast-durability logical record to .mj, applies mutation under write lock, optional checkpoint, index sidecars.
    /// </summary>
    internal static async Task FlushFastAsyncCommitAfterPreparedJournalAsync(
        string path,
        IAsyncFileAccessPort asyncFiles,
        ReaderWriterLockSlim rw,
        LorrovexInMemoryDatabaseState liveState,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        Action<TimeSpan> notifyCheckpointCompleted,
        Action<LorrovexCommitTelemetry> raiseCommitCallbacks,
        Action<LorrovexInMemoryDatabaseState> applyMutationAfterJournalDurable,
        ulong nextSeq,
        byte[] journalLine,
        int journalOperationCount,
        LorrovexPrimaryCodecContext context,
        CancellationToken cancellationToken)
    {
        // groupCommit is optional and is passed unchanged to every journal and primary I/O call
        // below.
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(asyncFiles);
        ArgumentNullException.ThrowIfNull(rw);
        ArgumentNullException.ThrowIfNull(liveState);
        ArgumentNullException.ThrowIfNull(fastJournal);
        ArgumentNullException.ThrowIfNull(applyMutationAfterJournalDurable);

        // One timer spans the journal append and any checkpoint, and its elapsed time becomes the
        // telemetry duration.
        var stopwatch = Stopwatch.StartNew();
        var journalPath = LorrovexJournalPaths.GetJournalPath(path);

        // The append is awaited before the write lock is taken, so an exception here leaves live
        // state and LastCommittedSequence untouched.
        await AppendJournalLineOrThrowAsync(path, asyncFiles, journalPath, journalLine, nextSeq, cancellationToken, groupCommit)
            .ConfigureAwait(false);

        // The delegate runs under the write lock and moves LastCommittedSequence to nextSeq
        // together with the mutation. The tracker is given the journal line length, and a non-null
        // result is the snapshot to write as the new primary.
        byte[]? checkpointSnapshot = LorrovexCommitProtocol.ApplyUnderWriteLockThenMaybeCheckpoint(
            rw,
            liveState,
            () =>
            {
                applyMutationAfterJournalDurable(liveState);
                liveState.LastCommittedSequence = nextSeq;
            },
            fastJournal,
            journalLine.Length);

        // Stays 0 when no checkpoint is due, so ordinary commits report zero checkpoint bytes.
        var checkpointBytes = 0;
        if (checkpointSnapshot is not null)
        {
            checkpointBytes = await WriteCheckpointAndRemoveJournalOrThrowAsync(
                    path,
                    asyncFiles,
                    journalPath,
                    notifyCheckpointCompleted,
                    nextSeq,
                    checkpointSnapshot,
                    cancellationToken,
                    groupCommit)
                .ConfigureAwait(false);

            // Sidecars are written only after the snapshot write and journal removal have
            // completed. They are built from the same snapshot bytes and the current live state.
            LorrovexCommitProtocol.PersistFastCheckpointSidecarsFromAsyncPort(
                asyncFiles,
                path,
                liveState,
                checkpointSnapshot,
                context);
        }

        stopwatch.Stop();
        raiseCommitCallbacks(new LorrovexCommitTelemetry(
            nextSeq,
            journalOperationCount,
            stopwatch.Elapsed,
            journalLine.Length,
            checkpointBytes));
    }

    /// <summary>
    /// Secure mode: journal first, then live-state in-place edit or full primary rewrite under write lock (async).
    /// </summary>
    internal static async Task FlushSecureAsyncJournalFirstLiveStateAsync(
        string path,
        IAsyncFileAccessPort asyncFiles,
        ReaderWriterLockSlim rw,
        LorrovexInMemoryDatabaseState liveState,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        Action<LorrovexCommitTelemetry> raiseCommitCallbacks,
        Action<LorrovexInMemoryDatabaseState> applyCommittedMutationAfterJournalDurable,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        ulong nextSeq,
        byte[] journalLine,
        int journalOperationCount,
        LorrovexV3PrimaryCommitCache v3PrimaryCache,
        LorrovexPrimaryCodecContext context,
        CancellationToken cancellationToken)
    {
        // Both journalOperations and v3PrimaryCache are required here because both are handed to
        // the planning step.
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(asyncFiles);
        ArgumentNullException.ThrowIfNull(rw);
        ArgumentNullException.ThrowIfNull(liveState);
        ArgumentNullException.ThrowIfNull(applyCommittedMutationAfterJournalDurable);
        ArgumentNullException.ThrowIfNull(journalOperations);
        ArgumentNullException.ThrowIfNull(v3PrimaryCache);

        var stopwatch = Stopwatch.StartNew();
        var journalPath = LorrovexJournalPaths.GetJournalPath(path);

        // forceDurableFlush makes the journal line durable before the primary is read or planned;
        // the fast path uses the default instead.
        await AppendJournalLineOrThrowAsync(path, asyncFiles, journalPath, journalLine, nextSeq, cancellationToken, groupCommit, forceDurableFlush: true)
            .ConfigureAwait(false);

        // This runs after the journal append, so a port that is only asynchronous throws once the
        // line is already written. The planning step needs synchronous file access.
        IFileAccessPort syncFiles = RequireSyncFileAccessPort(asyncFiles, path);

        // Async read keeps the thread off the disk wait when v3 cache cannot supply bytes.
        ReadOnlyMemory<byte> primaryBytesBeforeCommit;
        // Pre-commit primary bytes come from the v3 cache when it can supply them. Otherwise they
        // are read from disk when the file exists, or left empty for a primary that does not exist
        // yet.
        if (LorrovexCommitProtocol.TryResolveExistingPrimary(
                v3PrimaryCache,
                liveState.OpenPrimaryParsed,
                out var resolvedFromCache,
                out var primaryFileExists))
        {
            primaryBytesBeforeCommit = resolvedFromCache;
        }
        else if (primaryFileExists)
        {
            var read = await asyncFiles.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            primaryBytesBeforeCommit = read;
        }
        else
        {
            primaryBytesBeforeCommit = ReadOnlyMemory<byte>.Empty;
        }

        // Planning runs under the write lock against the pre-commit bytes. The result carries
        // either full replacement bytes or a count of bytes written in place, plus the touch set
        // reported in telemetry.
        LorrovexPrimaryCommitResult commit = LorrovexCommitProtocol.PlanSecureCommitUnderWriteLock(
            rw,
            liveState,
            applyCommittedMutationAfterJournalDurable,
            nextSeq,
            path,
            syncFiles,
            primaryBytesBeforeCommit.Span,
            journalOperations,
            v3PrimaryCache,
            context);

        // The returned count becomes the telemetry's bytes-written value.
        var bytesWritten = await FinishSecureCommitIoAsync(
                path,
                asyncFiles,
                journalPath,
                nextSeq,
                commit,
                cancellationToken,
                groupCommit)
            .ConfigureAwait(false);

        // Index sidecars are persisted from live state after the primary and journal I/O have
        // finished.
        LorrovexIndexCatalogSidecar.TryPersistIndexesFromFilePort(asyncFiles, path, liveState);

        // The directory is updated from the commit result only after all file I/O above has
        // completed.
        LorrovexCommitProtocol.ApplyDirectoryAfterCommit(liveState, commit);

        stopwatch.Stop();
        raiseCommitCallbacks(new LorrovexCommitTelemetry(
            nextSeq,
            journalOperationCount,
            stopwatch.Elapsed,
            journalLine.Length,
            bytesWritten,
            touchedDocuments: commit.TouchSet.TouchDocumentCount));
    }

    /// <summary>
    /// The port is cast, not wrapped, so the same object must implement both interfaces. If it does
    /// not, an IoFailure persistence exception tagged with the primary-snapshot stage is thrown.
    /// </summary>
    private static IFileAccessPort RequireSyncFileAccessPort(IAsyncFileAccessPort asyncFiles, string path)
    {
        if (asyncFiles is IFileAccessPort syncPort)
        {
            return syncPort;
        }

        const LorrovexPersistenceErrorCode code = LorrovexPersistenceErrorCode.IoFailure;
        const string msg =
            "Async file port must also implement IFileAccessPort for Secure primary commits.";
        var context = new LorrovexPersistenceFailureContext(
            LorrovexPersistenceStage.WritePrimarySnapshotDuringCommit,
            path);
        throw new LorrovexPersistenceException(code, msg, in context);
    }

    /// <summary>
    /// Chooses the primary I/O from the plan. When FullReplaceBytes is set, the whole primary is
    /// rewritten and the snapshot length is returned. Otherwise the primary was already edited in
    /// place, so only the journal is removed and the plan's BytesWritten is returned.
    /// </summary>
    private static async Task<int> FinishSecureCommitIoAsync(
        string path,
        IAsyncFileAccessPort asyncFiles,
        string journalPath,
        ulong nextSeq,
        LorrovexPrimaryCommitResult commit,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit)
    {
        if (commit.FullReplaceBytes is not null)
        {
            return await WriteSecurePrimarySnapshotAndJournalAsync(
                    path,
                    asyncFiles,
                    journalPath,
                    nextSeq,
                    commit.FullReplaceBytes,
                    cancellationToken,
                    groupCommit)
                .ConfigureAwait(false);
        }

        await LorrovexJournalPrimaryIoKernel.RemoveJournalAfterInPlacePrimaryAsync(
                asyncFiles,
                journalPath,
                path,
                nextSeq,
                cancellationToken,
                groupCommit)
            .ConfigureAwait(false);

        return commit.BytesWritten;
    }

    /// <summary>
    /// Both modes append through this one call; forceDurableFlush defaults to false, which is the
    /// fast-mode setting.
    /// </summary>
    private static Task AppendJournalLineOrThrowAsync(
        string path,
        IAsyncFileAccessPort asyncFiles,
        string journalPath,
        byte[] journalLine,
        ulong nextSeq,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        bool forceDurableFlush = false)
    {
        return LorrovexJournalPrimaryIoKernel.AppendJournalLineAsync(
            asyncFiles,
            journalPath,
            journalLine,
            path,
            nextSeq,
            cancellationToken,
            groupCommit,
            forceDurableFlush);
    }

    /// <summary>
    /// Times only the snapshot write and journal removal and reports that span to the checkpoint
    /// callback. It returns the snapshot length as the checkpoint byte count, and the callback is
    /// skipped if the write throws.
    /// </summary>
    private static async Task<int> WriteCheckpointAndRemoveJournalOrThrowAsync(
        string path,
        IAsyncFileAccessPort asyncFiles,
        string journalPath,
        Action<TimeSpan> notifyCheckpointCompleted,
        ulong nextSeq,
        byte[] checkpointSnapshot,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit)
    {
        var checkpointWatch = Stopwatch.StartNew();
        await LorrovexJournalPrimaryIoKernel.WritePrimarySnapshotAndRemoveJournalAsync(
                asyncFiles,
                path,
                checkpointSnapshot,
                journalPath,
                path,
                nextSeq,
                cancellationToken,
                groupCommit)
            .ConfigureAwait(false);

        checkpointWatch.Stop();
        notifyCheckpointCompleted(checkpointWatch.Elapsed);
        return checkpointSnapshot.Length;
    }

    /// <summary>
    /// Makes the same kernel call as the checkpoint path, but without the checkpoint timing or the
    /// notification.
    /// </summary>
    private static async Task<int> WriteSecurePrimarySnapshotAndJournalAsync(
        string path,
        IAsyncFileAccessPort asyncFiles,
        string journalPath,
        ulong nextSeq,
        byte[] snapshotBytes,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit)
    {
        await LorrovexJournalPrimaryIoKernel.WritePrimarySnapshotAndRemoveJournalAsync(
                asyncFiles,
                path,
                snapshotBytes,
                journalPath,
                path,
                nextSeq,
                cancellationToken,
                groupCommit)
            .ConfigureAwait(false);

        return snapshotBytes.Length;
    }
}
