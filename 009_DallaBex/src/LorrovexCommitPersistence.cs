/*
 * Runs the persistence half of a commit in two modes, each with a synchronous and an asynchronous
 * entry point. Fast mode appends the journal line, applies the mutation to the live in-memory
 * state under the store's write lock, and writes a checkpoint of the primary only when the
 * checkpoint tracker returns a plan. Secure mode appends the journal line with a forced durable
 * flush, then plans and writes the primary (in place or as a full replacement), updates the v3
 * cache and directory, and removes the journal. In every flush method the journal append finishes
 * before any in-memory mutation runs, so an append that throws leaves the live state untouched.
 * For coalesced batches, PrepareCoalescedFastUnary assigns contiguous sequences that
 * FlushFastJournalFirstMany then appends and applies in order.
 */
using System.Diagnostics;
using DallaBex.IO;

namespace DallaBex;

internal static class LorrovexCommitPersistence
{
    /// <summary>
    /// Async Fast commit. The append uses a durable flush only when the protocol requires one for
    /// the given group-commit coordinator. The mutation and the new sequence are applied inside a
    /// callback handed to the checkpoint tracker, and a returned plan triggers a checkpoint written
    /// through the synchronous port. Telemetry always reports zero touched documents, and zero
    /// checkpoint bytes when no plan was returned.
    /// </summary>
    internal static async Task FlushFastAsyncCommitAfterPreparedJournalAsync(
        LorrovexVolumeSession volume,
        LorrovexLiveStore live,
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
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(context);

        string path = volume.Path;
        IAsyncFileAccessPort asyncFiles = volume.RequireAsyncFiles();

        ArgumentNullException.ThrowIfNull(fastJournal);
        ArgumentNullException.ThrowIfNull(applyMutationAfterJournalDurable);

        // Captured before the append so the callback below mutates this same state object.
        LorrovexInMemoryDatabaseState liveState = live.State;
        var sw = Stopwatch.StartNew();
        string journalPath = LorrovexJournalPaths.GetJournalPath(path);
        // Awaited before the mutation callback exists, so a failed append throws here and the live
        // state is never changed.
        await AppendJournalLineOrThrowAsync(path, asyncFiles, journalPath, journalLine, nextSeq, cancellationToken, groupCommit,
                LorrovexCommitProtocol.FastJournalRequiresDurableFlush(groupCommit))
            .ConfigureAwait(false);
        // A null result means no checkpoint is due. The tracker is given this commit's journal
        // line length.
        LorrovexPrimaryCommitResult? planned =
            LorrovexCommitProtocol.ApplyUnderWriteLockThenMaybeCheckpoint(
                live,
                () =>
                {
                    applyMutationAfterJournalDurable(liveState);
                    // Set after the mutation, so LastCommittedSequence never names a sequence
                    // whose mutation has not been applied yet.
                    liveState.LastCommittedSequence = nextSeq;
                },
                fastJournal,
                journalLine.Length,
                cancellationToken,
                volume.Files);
        int checkpointBytes = 0;
        if (planned.HasValue)
        {
            // The checkpoint path takes no cancellation token and runs synchronously, so
            // cancellation is only observed by the append and the apply step.
            checkpointBytes = await WriteCheckpointAndRemoveJournalOrThrowAsync(
                    path, asyncFiles, journalPath, notifyCheckpointCompleted, liveState, nextSeq, planned.Value, groupCommit)
                .ConfigureAwait(false);
        }

        sw.Stop();
        raiseCommitCallbacks(new LorrovexCommitTelemetry(nextSeq, journalOperationCount, sw.Elapsed, journalLine.Length,
            checkpointBytes, 0));
    }

    /// <summary>Journal append → in-place primary plan → async primary write without RAM replacement.</summary>
    internal static async Task FlushSecureAsyncJournalFirstLiveStateAsync(
        LorrovexVolumeSession volume,
        LorrovexLiveStore live,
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
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(live);

        string path = volume.Path;
        IAsyncFileAccessPort asyncFiles = volume.RequireAsyncFiles();

        ArgumentNullException.ThrowIfNull(applyCommittedMutationAfterJournalDurable);

        LorrovexInMemoryDatabaseState liveState = live.State;
        ArgumentNullException.ThrowIfNull(journalOperations);
        ArgumentNullException.ThrowIfNull(v3PrimaryCache);
        var sw = Stopwatch.StartNew();
        string journalPath = LorrovexJournalPaths.GetJournalPath(path);
        // Secure commits force a durable flush whether or not group commit is enabled.
        await AppendJournalLineOrThrowAsync(path, asyncFiles, journalPath, journalLine, nextSeq, cancellationToken, groupCommit, forceDurableFlush: true)
            .ConfigureAwait(false);

        // Obtained after the journal append, so if the port lacks the synchronous contract, the
        // journal line is already on disk when this throws, and no mutation has been applied.
        IFileAccessPort syncFiles = RequireSyncFileAccessPort(asyncFiles, path);

        ReadOnlyMemory<byte> primaryMemory;
        // Primary bytes are chosen in order: a copied packed primary segment, then bytes resolved
        // from the cache or the open parsed primary, then a full async file read when the resolver
        // asks for one. Otherwise an empty span goes to the planner.
        if (LorrovexVolumePacker.TryCopyPrimarySegment(syncFiles, path, out byte[]? primarySegment))
            primaryMemory = primarySegment;
        else if (LorrovexCommitProtocol.TryResolveExistingPrimary(v3PrimaryCache, liveState.OpenPrimaryParsed, out ReadOnlyMemory<byte> mem, out bool needsAsyncPrimaryRead))
            primaryMemory = mem;
        else if (needsAsyncPrimaryRead)
            primaryMemory = await asyncFiles.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        else
            primaryMemory = ReadOnlyMemory<byte>.Empty;

        // The planner receives the mutation callback and nextSeq. LastCommittedSequence is read
        // from the state after this returns, so it reflects what planning applied.
        LorrovexPrimaryCommitResult planned =
            LorrovexCommitProtocol.PlanSecureCommitUnderWriteLock(
                live,
                applyCommittedMutationAfterJournalDurable,
                nextSeq,
                path,
                syncFiles,
                primaryMemory.Span,
                journalOperations,
                v3PrimaryCache,
                context);

        LorrovexPrimaryCommitResult commit = await LorrovexPrimaryPersistence
            .ExecutePlannedInPlaceAsync(
                syncFiles,
                path,
                planned,
                liveState.LastCommittedSequence,
                liveState.SchemaVersion,
                cancellationToken)
            .ConfigureAwait(false);

        // Keeps the parsed primary on the state, so a later commit can resolve existing primary
        // bytes without rereading the file.
        if (commit.V3Parsed != null)
            liveState.OpenPrimaryParsed = commit.V3Parsed;

        // Defaults to the in-place byte count and is replaced by the full snapshot length when a
        // full replacement is written.
        int snapshotLen = commit.BytesWritten;
        if (commit.FullReplaceBytes != null)
        {
            try
            {
                // Pending group-commit journal data is flushed durably before the primary file is
                // replaced.
                if (groupCommit != null && groupCommit.IsEnabled)
                    await groupCommit.FlushDurableBeforeCheckpointOrDisposeAsync(cancellationToken).ConfigureAwait(false);

                await asyncFiles.WriteAllBytesAtomicAsync(path, commit.FullReplaceBytes, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure, whether from the group flush or from the atomic write, is wrapped
                // with the path and the sequence being committed.
                throw LorrovexPersistenceKernelErrors.DurableCommitPrimarySnapshotFailed(path, nextSeq, ex);
            }
            snapshotLen = commit.FullReplaceBytes.Length;
        }

        // Updated only after the primary bytes are on disk, using the post-commit sequence and
        // schema version.
        v3PrimaryCache.ApplyCommitResult(syncFiles, path, commit, liveState.LastCommittedSequence,
            liveState.SchemaVersion);

        await LorrovexCommitProtocol
            .ApplyDirectoryThenPersistAfterSecureAsync(
                live,
                commit,
                syncFiles,
                asyncFiles,
                path,
                cancellationToken)
            .ConfigureAwait(false);
        // Journal removal comes last, after the primary, cache and directory steps have all
        // completed.
        await LorrovexJournalPrimaryIoKernel.RemoveJournalAfterInPlacePrimaryAsync(
                asyncFiles,
                journalPath,
                path,
                nextSeq,
                cancellationToken,
                groupCommit)
            .ConfigureAwait(false);

        sw.Stop();
        // The snapshot length here is the full replacement size when one was written, otherwise
        // the in-place bytes written.
        raiseCommitCallbacks(new LorrovexCommitTelemetry(nextSeq, journalOperationCount, sw.Elapsed, journalLine.Length,
            snapshotLen, commit.TouchSet.TouchDocumentCount));
    }

    /// <summary>
    /// Synchronous-file ports (<see cref="DallaBex.IO.IFileAccessPort"/>) only; async callers keep
    /// <see cref="DallaBex.IO.IAsyncFileAccessPort"/>. Throws if the async port does not expose both contracts.
    /// </summary>
    private static IFileAccessPort RequireSyncFileAccessPort(IAsyncFileAccessPort asyncFiles, string path)
    {
        if (asyncFiles is IFileAccessPort rw)
            return rw;
        // The error carries the WritePrimarySnapshotDuringCommit stage and the path. All other
        // context fields are null.
        throw new LorrovexPersistenceException(
            LorrovexPersistenceErrorCode.LiveFileSeamUnexpectedFileLength,
            "Async file port must also implement IFileAccessPort for Secure primary commits.",
            new LorrovexPersistenceFailureContext(
                LorrovexPersistenceStage.WritePrimarySnapshotDuringCommit,
                path,
                null,
                null,
                null,
                null,
                null,
                null));
    }

    /// <summary>
    /// Forwards to the kernel, reordering arguments so the port, journal path and line come first
    /// and the volume path follows as context.
    /// </summary>
    private static Task AppendJournalLineOrThrowAsync(
        string path,
        IAsyncFileAccessPort asyncFiles,
        string journalPath,
        byte[] journalLine,
        ulong nextSeq,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        bool forceDurableFlush)
        => LorrovexJournalPrimaryIoKernel.AppendJournalLineAsync(
            asyncFiles,
            journalPath,
            journalLine,
            path,
            nextSeq,
            cancellationToken,
            groupCommit,
            forceDurableFlush);

    /// <summary>Fast checkpoint write + journal removal using sync port only (no async I/O).</summary>
    private static Task<int> WriteCheckpointAndRemoveJournalOrThrowAsync(
        string path,
        IAsyncFileAccessPort asyncFiles,
        string journalPath,
        Action<TimeSpan> notifyCheckpointCompleted,
        LorrovexInMemoryDatabaseState liveState,
        ulong nextSeq,
        LorrovexPrimaryCommitResult planned,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit)
    {
        // The write runs synchronously inside this non-async method, so its exceptions surface at
        // the call rather than inside the returned task.
        IFileAccessPort syncFiles = RequireSyncFileAccessPort(asyncFiles, path);
        return Task.FromResult(WriteFastCheckpointDiskOrThrow(
            path, syncFiles, journalPath, notifyCheckpointCompleted, liveState, nextSeq, planned, groupCommit));
    }

    /// <summary>
    /// Executes the Fast journal-first commit phase against a synchronous file port.
    /// Callers have already computed the serialized journal line.
    /// </summary>
    internal static LorrovexCommitTelemetry FlushFastJournalFirst(
        LorrovexVolumeSession volume,
        LorrovexLiveStore live,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        Action<TimeSpan> notifyCheckpointCompleted,
        Action<LorrovexInMemoryDatabaseState> applyMutationAfterJournalDurable,
        ulong nextSeq,
        byte[] journalLine,
        int journalOperationCount,
        LorrovexPrimaryCodecContext context)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(live);
        string path = volume.Path;
        // The journal path comes from the volume here, while the async Fast path derives it from
        // the volume path.
        string journalPath = volume.JournalPath;
        IFileAccessPort files = volume.Files;
        ArgumentNullException.ThrowIfNull(fastJournal);
        ArgumentNullException.ThrowIfNull(applyMutationAfterJournalDurable);
        ArgumentNullException.ThrowIfNull(journalLine);

        LorrovexInMemoryDatabaseState liveState = live.State;
        // Timing starts before the append, so elapsed covers the journal write, the apply step and
        // any checkpoint.
        long t0 = Stopwatch.GetTimestamp();
        AppendJournalLineOrThrow(path, files, journalPath, journalLine, nextSeq, groupCommit,
            LorrovexCommitProtocol.FastJournalRequiresDurableFlush(groupCommit));

        LorrovexPrimaryCommitResult? planned =
            LorrovexCommitProtocol.ApplyUnderWriteLockThenMaybeCheckpoint(
                live,
                () =>
                {
                    applyMutationAfterJournalDurable(liveState);
                    liveState.LastCommittedSequence = nextSeq;
                },
                fastJournal,
                journalLine.Length,
                CancellationToken.None,
                files);

        int checkpointBytes = 0;
        if (planned.HasValue)
        {
            checkpointBytes = WriteFastCheckpointDiskOrThrow(
                path, files, journalPath, notifyCheckpointCompleted, liveState, nextSeq, planned.Value, groupCommit);
        }

        return new LorrovexCommitTelemetry(
            nextSeq,
            journalOperationCount,
            Stopwatch.GetElapsedTime(t0),
            journalLine.Length,
            checkpointBytes,
            0);
    }

    /// <summary>
    /// Fast journal-first commit for a coalesced group, the many-slot form of
    /// <see cref="FlushFastJournalFirst"/>: every prepared line is appended in sequence order and
    /// only the last append carries the durable flush, then all mutators are applied under one
    /// write lock (each setting its own sequence), then a due checkpoint runs once. Each slot's
    /// telemetry reports the group's elapsed time; the checkpoint bytes go to the last slot.
    /// </summary>
    internal static void FlushFastJournalFirstMany(
        LorrovexVolumeSession volume,
        LorrovexLiveStore live,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        Action<TimeSpan> notifyCheckpointCompleted,
        PreparedFastUnaryCommit[] prepared,
        LorrovexCommitTelemetry[] telemetries,
        LorrovexPrimaryCodecContext context)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(fastJournal);
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(telemetries);
        // An empty batch returns without touching the telemetry array or the journal.
        if (prepared.Length == 0)
        {
            return;
        }

        string path = volume.Path;
        string journalPath = volume.JournalPath;
        IFileAccessPort files = volume.Files;
        LorrovexInMemoryDatabaseState liveState = live.State;
        long t0 = Stopwatch.GetTimestamp();
        bool durableFlush = LorrovexCommitProtocol.FastJournalRequiresDurableFlush(groupCommit);
        int journalBytes = 0;
        for (int i = 0; i < prepared.Length; i++)
        {
            // Only the final append may flush. For example, with three slots and a required
            // durable flush, slots 0 and 1 append without flushing and slot 2 flushes all three.
            AppendJournalLineOrThrow(path, files, journalPath, prepared[i].JournalLine, prepared[i].Sequence, groupCommit,
                durableFlush && i == prepared.Length - 1);
            // The summed byte count is what the checkpoint tracker receives for the whole group.
            journalBytes += prepared[i].JournalLine.Length;
        }

        LorrovexPrimaryCommitResult? planned =
            LorrovexCommitProtocol.ApplyUnderWriteLockThenMaybeCheckpoint(
                live,
                () =>
                {
                    foreach (PreparedFastUnaryCommit slot in prepared)
                    {
                        slot.ApplyMutationAfterJournalDurable(liveState);
                        // After the loop, LastCommittedSequence holds the last slot's sequence,
                        // because the slots arrive in ascending order from
                        // PrepareCoalescedFastUnary.
                        liveState.LastCommittedSequence = slot.Sequence;
                    }
                },
                fastJournal,
                journalBytes,
                CancellationToken.None,
                files);

        // The checkpoint and journal removal are tagged with the group's final sequence.
        ulong lastSeq = prepared[^1].Sequence;
        int checkpointBytes = 0;
        if (planned.HasValue)
        {
            checkpointBytes = WriteFastCheckpointDiskOrThrow(
                path, files, journalPath, notifyCheckpointCompleted, liveState, lastSeq, planned.Value, groupCommit);
        }

        TimeSpan elapsed = Stopwatch.GetElapsedTime(t0);
        // Bounded by both arrays: if telemetries is shorter, the remaining slots get no entry; if
        // it is longer, the extra entries are left as they were. Each entry reports one operation
        // and zero touched documents.
        for (int i = 0; i < prepared.Length && i < telemetries.Length; i++)
        {
            telemetries[i] = new LorrovexCommitTelemetry(
                prepared[i].Sequence,
                1,
                elapsed,
                prepared[i].JournalLine.Length,
                i == prepared.Length - 1 ? checkpointBytes : 0,
                0);
        }
    }

    /// <summary>
    /// Executes the Secure journal-first commit phase against a synchronous file port.
    /// Callers supply the journal operations, the serialized journal line, and the
    /// pre-selected v3 primary cache.
    /// </summary>
    internal static LorrovexCommitTelemetry FlushSecureJournalFirst(
        LorrovexVolumeSession volume,
        LorrovexLiveStore live,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        Action<LorrovexInMemoryDatabaseState> applyMutationAfterJournalDurable,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        ulong nextSeq,
        byte[] journalLine,
        LorrovexV3PrimaryCommitCache v3PrimaryCache,
        LorrovexPrimaryCodecContext context)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(live);
        string path = volume.Path;
        string journalPath = volume.JournalPath;
        IFileAccessPort files = volume.Files;
        ArgumentNullException.ThrowIfNull(applyMutationAfterJournalDurable);
        ArgumentNullException.ThrowIfNull(journalOperations);
        ArgumentNullException.ThrowIfNull(journalLine);
        ArgumentNullException.ThrowIfNull(v3PrimaryCache);

        LorrovexInMemoryDatabaseState liveState = live.State;
        long t0 = Stopwatch.GetTimestamp();
        // Same order as the async Secure path, but every step below uses the synchronous port.
        AppendJournalLineOrThrow(path, files, journalPath, journalLine, nextSeq, groupCommit, forceDurableFlush: true);

        ReadOnlyMemory<byte> primaryMemory;
        // The same resolution chain as the async form, except that the fallback file read is
        // synchronous.
        if (LorrovexVolumePacker.TryCopyPrimarySegment(files, path, out byte[]? primarySegment))
            primaryMemory = primarySegment;
        else if (LorrovexCommitProtocol.TryResolveExistingPrimary(v3PrimaryCache, liveState.OpenPrimaryParsed, out ReadOnlyMemory<byte> mem, out bool needsAsyncPrimaryRead))
            primaryMemory = mem;
        else if (needsAsyncPrimaryRead)
            primaryMemory = files.ReadAllBytes(path);
        else
            primaryMemory = ReadOnlyMemory<byte>.Empty;

        LorrovexPrimaryCommitResult planned =
            LorrovexCommitProtocol.PlanSecureCommitUnderWriteLock(
                live,
                applyMutationAfterJournalDurable,
                nextSeq,
                path,
                files,
                primaryMemory.Span,
                journalOperations,
                v3PrimaryCache,
                context);

        // Receives the sequence and schema version as they stand after planning.
        LorrovexPrimaryCommitResult commit = LorrovexPrimaryPersistence.ExecutePlannedInPlace(
            files,
            path,
            planned,
            liveState.LastCommittedSequence,
            liveState.SchemaVersion);

        if (commit.V3Parsed != null)
            liveState.OpenPrimaryParsed = commit.V3Parsed;

        if (commit.FullReplaceBytes != null)
        {
            // The volume path is passed twice, once as the write target and once as the
            // error-context path.
            LorrovexJournalPrimaryIoKernel.WritePrimarySnapshotSync(
                files,
                path,
                commit.FullReplaceBytes,
                path,
                nextSeq,
                groupCommit);
        }

        v3PrimaryCache.ApplyCommitResult(files, path, commit, liveState.LastCommittedSequence,
            liveState.SchemaVersion);

        // Directory updates and persistence happen before journal removal, as in the async form.
        LorrovexCommitProtocol.ApplyDirectoryThenPersistAfterSecure(live, commit, files, path);
        LorrovexJournalPrimaryIoKernel.RemoveJournalAfterInPlacePrimarySync(
            files,
            journalPath,
            path,
            nextSeq,
            groupCommit);

        // Unlike the async Secure path, this reports commit.BytesWritten even when full
        // replacement bytes were written.
        return new LorrovexCommitTelemetry(
            nextSeq,
            journalOperations.Count,
            Stopwatch.GetElapsedTime(t0),
            journalLine.Length,
            commit.BytesWritten,
            commit.TouchSet.TouchDocumentCount);
    }

    /// <summary>
    /// Appends the journal line through the synchronous file port; the async Fast commit uses
    /// <see cref="FlushFastAsyncCommitAfterPreparedJournalAsync"/>.
    /// </summary>
    private static void AppendJournalLineOrThrow(
        string path,
        IFileAccessPort files,
        string journalPath,
        byte[] journalLine,
        ulong nextSeq,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit,
        bool forceDurableFlush)
        => LorrovexJournalPrimaryIoKernel.AppendJournalLineSync(
            files,
            journalPath,
            journalLine,
            path,
            nextSeq,
            groupCommit,
            forceDurableFlush);

    /// <summary>
    /// Writes a due Fast checkpoint in one of two ways. With full replacement bytes, the volume is
    /// unpacked for live writes and the snapshot write and journal removal happen in one kernel
    /// call. Otherwise the plan is applied in place, the parsed primary is stored on the state, and
    /// the journal is removed. In both cases the completion callback and sidecar persistence
    /// follow.
    /// </summary>
    private static int WriteFastCheckpointDiskOrThrow(
        string path,
        IFileAccessPort files,
        string journalPath,
        Action<TimeSpan> notifyCheckpointCompleted,
        LorrovexInMemoryDatabaseState committedState,
        ulong nextSeq,
        LorrovexPrimaryCommitResult planned,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit)
    {
        long writeTicks = Stopwatch.GetTimestamp();
        // In the full-replace branch this stays as the plan, so the returned byte count is the
        // plan's BytesWritten.
        LorrovexPrimaryCommitResult applied = planned;
        if (planned.FullReplaceBytes != null)
        {
            // Runs before the snapshot write, using the already-committed state.
            LorrovexVolumePacker.UnpackForLiveWrite(files, path, committedState);
            LorrovexJournalPrimaryIoKernel.WritePrimarySnapshotAndRemoveJournalSync(
                files,
                path,
                planned.FullReplaceBytes,
                journalPath,
                path,
                nextSeq,
                groupCommit);
        }
        else
        {
            applied = LorrovexPrimaryPersistence.ExecutePlannedInPlace(
                files,
                path,
                planned,
                committedState.LastCommittedSequence,
                committedState.SchemaVersion);

            if (applied.V3Parsed != null)
                committedState.OpenPrimaryParsed = applied.V3Parsed;
            LorrovexJournalPrimaryIoKernel.RemoveJournalAfterInPlacePrimarySync(
                files,
                journalPath,
                path,
                nextSeq,
                groupCommit);
        }

        // Reports only the disk-write time measured from writeTicks, not the journal append or the
        // apply step.
        notifyCheckpointCompleted(Stopwatch.GetElapsedTime(writeTicks));
        // Sidecars are written after the journal has been removed, from the result that was
        // actually applied.
        LorrovexCommitProtocol.PersistFastCheckpointSidecars(files, path, committedState, applied, null);

        return applied.BytesWritten;
    }

    /// <summary>
    /// One slot of a coalesced Fast batch: its assigned sequence, its serialized journal line, and
    /// the mutator to run once that line is durable.
    /// </summary>
    internal readonly struct PreparedFastUnaryCommit
    {
        internal PreparedFastUnaryCommit(ulong sequence, byte[] journalLine, Action<LorrovexInMemoryDatabaseState> applyMutationAfterJournalDurable)
        {
            Sequence = sequence;
            JournalLine = journalLine;
            ApplyMutationAfterJournalDurable = applyMutationAfterJournalDurable;
        }

        internal ulong Sequence { get; }
        internal byte[] JournalLine { get; }
        internal Action<LorrovexInMemoryDatabaseState> ApplyMutationAfterJournalDurable { get; }
    }

    /// <summary>
    /// Allocates sequences and serializes journal lines for a coalesced Fast async batch while holding the write
    /// lock.
    /// </summary>
    internal static PreparedFastUnaryCommit[] PrepareCoalescedFastUnary(
        LorrovexLiveStore live,
        IReadOnlyList<LorrovexFastUnaryCommitCoalescer.Slot> batch,
        Func<LorrovexWriteOperation, LorrovexWriteOperation> prepare)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(prepare);

        int n = batch.Count;
        PreparedFastUnaryCommit[] prepared = new PreparedFastUnaryCommit[n];
        // Holding the write lock keeps LastCommittedSequence stable while sequences are assigned.
        // The state itself is not advanced here; that happens later, when the flush applies the
        // slots.
        live.EnterWrite();
        try
        {
            // An empty batch still takes and releases the lock, and yields an empty array.
            ulong baseSeq = live.State.LastCommittedSequence;
            for (int i = 0; i < n; i++)
            {
                // Sequences continue from the last committed one. For example, with base 41 and
                // three slots, the slots get 42, 43 and 44. Overflow past ulong.MaxValue throws
                // OverflowException.
                ulong seq = checked(baseSeq + 1UL + (ulong)i);
                LorrovexWriteOperation op = prepare(batch[i].JournalOperation);
                // Each line holds exactly one prepared operation, tagged with its own sequence.
                byte[] journalLine = LorrovexJournalLineCodec.SerializeCommit(new[] { op }, seq);
                // The slot's mutator is stored unchanged. Only the journal operation passes
                // through prepare.
                prepared[i] = new PreparedFastUnaryCommit(seq, journalLine, batch[i].Mutator);
            }
        }
        finally
        {
            live.ExitWrite();
        }

        return prepared;
    }
}
