/*
 * Runs a synchronous commit in which the serialized journal line for the next sequence number is
 * appended before the new state is published or the primary file changes. FlushFastJournalFirst
 * takes a line that is already serialized and a deferred mutation. It runs that mutation on the
 * live state through the write-locked commit protocol and writes a checkpoint only when snapshot
 * bytes come back. PersistAfterMutation starts from a state that already holds the changes: it
 * serializes the operations, appends them and stamps the sequence, then branches to CompleteSecure
 * (primary rewrite or in-place update plus journal removal) or CompleteFast (optional checkpoint).
 * Both branches finish by pointing the caller's live state at the committed state and return
 * telemetry with the sequence, operation count, elapsed time, journal bytes and disk bytes.
 */
using System.Diagnostics;
using DallaBex.IO;

namespace DallaBex;

/// <summary>
/// Synchronous commit persistence: the journal line is appended before the live
/// <see cref="LorrovexInMemoryDatabaseState"/> is changed, followed by either a fast checkpoint
/// or a secure primary commit. Strong persistence also uses the group commit coordinator.
/// </summary>
internal static class LorrovexSyncCommitPersistence {
    /// <summary>
    /// Bundles the same three inputs that FlushFastJournalFirst takes as separate arguments: the
    /// sequence, the serialized journal line and the mutation to run once that line has been
    /// appended.
    /// </summary>
    internal readonly struct PreparedFastUnaryCommit {
        internal PreparedFastUnaryCommit(
            ulong sequence,
            byte[] journalLine,
            Action<LorrovexInMemoryDatabaseState> applyMutationAfterJournalDurable) {
            Sequence = sequence;
            JournalLine = journalLine;
            ApplyMutationAfterJournalDurable = applyMutationAfterJournalDurable;
        }

        internal ulong Sequence { get; }

        internal byte[] JournalLine { get; }

        internal Action<LorrovexInMemoryDatabaseState> ApplyMutationAfterJournalDurable { get; }
    }

    /// <summary>
    /// Appends the journal line, applies the mutation to the live state under the write lock
    /// and writes a fast checkpoint when the tracker asks for one.
    /// </summary>
    internal static LorrovexCommitTelemetry FlushFastJournalFirst(
        string path,
        string journalPath,
        IFileAccessPort files,
        ReaderWriterLockSlim rw,
        LorrovexInMemoryDatabaseState liveState,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexFastJournalGroupCommitCoordinator groupCommit,
        Action<TimeSpan> notifyCheckpointCompleted,
        Action<LorrovexInMemoryDatabaseState> applyMutationAfterJournalDurable,
        ulong nextSeq,
        byte[] journalLine,
        int journalOperationCount,
        LorrovexPrimaryCodecContext context) {
        // Null arguments throw ArgumentNullException before any file is touched, so a rejected
        // call leaves both the journal and the live state unchanged.
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(journalPath);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(rw);
        ArgumentNullException.ThrowIfNull(liveState);
        ArgumentNullException.ThrowIfNull(fastJournal);
        ArgumentNullException.ThrowIfNull(applyMutationAfterJournalDurable);
        ArgumentNullException.ThrowIfNull(journalLine);

        // The timestamp is taken before the append, so the reported duration covers the journal
        // write, the mutation and any checkpoint.
        var sw = Stopwatch.GetTimestamp();
        // The append uses forceDurableFlush false. If it throws, the mutation below never runs, so
        // the live state cannot hold a change that is missing from the journal.
        AppendJournalLineOrThrow(path, files, journalPath, journalLine, nextSeq, groupCommit, false);

        // The lambda runs inside the protocol's write-lock call, and the journal line length is
        // passed to the tracker. A non-null return is the snapshot to checkpoint.
        var snapshotBytes = LorrovexCommitProtocol.ApplyUnderWriteLockThenMaybeCheckpoint(
            rw,
            liveState,
            () => {
                applyMutationAfterJournalDurable(liveState);
                // Stamping the sequence inside the same action as the mutation means readers never
                // see the change without its sequence number, or the sequence without the change.
                liveState.LastCommittedSequence = nextSeq;
            },
            fastJournal,
            journalLine.Length);

        // diskBytes stays 0 when no checkpoint is due, so the telemetry then reports only the
        // journal bytes.
        var diskBytes = 0;
        if (snapshotBytes is not null) {
            // The checkpoint is written with nextSeq, so the snapshot and the journal removal it
            // performs are tied to the sequence that was just applied.
            diskBytes = WriteFastCheckpointDiskOrThrow(path, files, journalPath, notifyCheckpointCompleted, liveState, nextSeq, snapshotBytes, groupCommit);
        }

        // The last field is 0 because a touched-document count is produced only by the secure
        // primary commit.
        var telemetry = new LorrovexCommitTelemetry(
            nextSeq,
            journalOperationCount,
            Stopwatch.GetElapsedTime(sw),
            journalLine.Length,
            diskBytes,
            0);
        return telemetry;
    }

    /// <summary>
    /// Persists the journal line, then completes the commit along the durability-specific path (secure / fast).
    /// </summary>
    internal static LorrovexCommitTelemetry PersistAfterMutation(
        string path,
        string journalPath,
        IFileAccessPort files,
        LorrovexWriteDurability writeDurability,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexFastJournalGroupCommitCoordinator groupCommit,
        Action<TimeSpan> notifyCheckpointCompleted,
        LorrovexInMemoryDatabaseState committedState,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        ref LorrovexInMemoryDatabaseState liveState,
        LorrovexV3PrimaryCommitCache v3PrimaryCache,
        LorrovexPrimaryCodecContext context) {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(journalPath);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(fastJournal);
        ArgumentNullException.ThrowIfNull(committedState);
        ArgumentNullException.ThrowIfNull(journalOperations);

        var sw = Stopwatch.GetTimestamp();
        // checked turns an increment past ulong.MaxValue into an OverflowException instead of a
        // wrap to 0. For example, LastCommittedSequence 41 gives nextSeq 42, which is both written
        // into the line and stamped below.
        var nextSeq = checked(committedState.LastCommittedSequence + 1UL);
        var journalLine = LorrovexJournalLineCodec.SerializeCommit(journalOperations, nextSeq);
        // Only Secure asks the append for a durable flush. Every other durability value takes the
        // fast branch below.
        var strongPersistence = writeDurability == LorrovexWriteDurability.Secure;
        AppendJournalLineOrThrow(path, files, journalPath, journalLine, nextSeq, groupCommit, forceDurableFlush: strongPersistence);
        // The sequence is stamped only after the append returns, so a failed append leaves
        // committedState at its previous sequence.
        committedState.LastCommittedSequence = nextSeq;

        if (writeDurability != LorrovexWriteDurability.Secure) {
            return CompleteFast(
                path,
                files,
                journalPath,
                fastJournal,
                groupCommit,
                notifyCheckpointCompleted,
                committedState,
                journalOperations,
                ref liveState,
                nextSeq,
                journalLine,
                sw,
                v3PrimaryCache,
                context);
        }

        return CompleteSecure(
            path,
            files,
            journalPath,
            committedState,
            journalOperations,
            ref liveState,
            nextSeq,
            journalLine,
            sw,
            v3PrimaryCache,
            groupCommit,
            context);
    }

    private static void AppendJournalLineOrThrow(
        string path,
        IFileAccessPort files,
        string journalPath,
        byte[] journalLine,
        ulong nextSeq,
        LorrovexFastJournalGroupCommitCoordinator groupCommit,
        bool forceDurableFlush) {
        LorrovexJournalPrimaryIoKernel.AppendJournalLineSync(
            files,
            journalPath,
            journalLine,
            path,
            nextSeq,
            groupCommit,
            forceDurableFlush);
    }

    private static LorrovexCommitTelemetry CompleteSecure(
        string path,
        IFileAccessPort files,
        string journalPath,
        LorrovexInMemoryDatabaseState committedState,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        ref LorrovexInMemoryDatabaseState liveState,
        ulong nextSeq,
        byte[] journalLine,
        long startedTimestamp,
        LorrovexV3PrimaryCommitCache v3PrimaryCache,
        LorrovexFastJournalGroupCommitCoordinator groupCommit,
        LorrovexPrimaryCodecContext context) {
        ReadOnlySpan<byte> previousPrimaryBytes;
        // There are three outcomes: cached primary bytes, a hint that the primary must be read
        // from disk, or no previous primary at all.
        if (LorrovexCommitProtocol.TryResolveExistingPrimary(
            v3PrimaryCache,
            committedState.OpenPrimaryParsed,
            out var existingPrimaryMemory,
            out var primaryBytesFromDiskHint)) {
            previousPrimaryBytes = existingPrimaryMemory.Span;
        } else if (primaryBytesFromDiskHint) {
            // The whole primary file is read so that CommitPrimarySecure can work against the
            // bytes currently on disk.
            previousPrimaryBytes = files.ReadAllBytes(path);
        } else {
            // A default span is empty, so CommitPrimarySecure receives no previous primary bytes.
            previousPrimaryBytes = default;
        }
        var result = LorrovexPrimaryPersistence.CommitPrimarySecure(
            committedState,
            path,
            files,
            previousPrimaryBytes,
            journalOperations,
            v3PrimaryCache,
            context);
        // The cache is updated from the result, along with the committed sequence and schema
        // version, before the journal is removed.
        v3PrimaryCache.ApplyCommitResult(files, path, result, committedState.LastCommittedSequence, committedState.SchemaVersion);

        // A non-null FullReplaceBytes means a complete image must be written. Otherwise only the
        // journal is removed after the primary update. Both branches then persist index sidecars
        // and apply the directory update.
        if (result.FullReplaceBytes is not null) {
            LorrovexJournalPrimaryIoKernel.WritePrimarySnapshotAndRemoveJournalSync(
                files,
                path,
                result.FullReplaceBytes,
                journalPath,
                path,
                nextSeq,
                groupCommit);
            LorrovexIndexCatalogSidecar.TryPersistIndexes(files, path, committedState);
            LorrovexCommitProtocol.ApplyDirectoryAfterCommit(committedState, result);
        } else {
            LorrovexJournalPrimaryIoKernel.RemoveJournalAfterInPlacePrimarySync(
                files,
                journalPath,
                path,
                nextSeq,
                groupCommit);
            LorrovexIndexCatalogSidecar.TryPersistIndexes(files, path, committedState);
            LorrovexCommitProtocol.ApplyDirectoryAfterCommit(committedState, result);
        }

        // The live state is swapped only after the primary and journal work has finished, so an
        // exception above leaves the caller's reference unchanged.
        AssignLiveStateIfReplaced(committedState, ref liveState);

        // Unlike the fast path, the disk bytes and the touched-document count come from the
        // primary commit result.
        return new LorrovexCommitTelemetry(
            nextSeq,
            journalOperations.Count,
            Stopwatch.GetElapsedTime(startedTimestamp),
            journalLine.Length,
            result.BytesWritten,
            result.TouchSet.TouchDocumentCount);
    }

    private static LorrovexCommitTelemetry CompleteFast(
        string path,
        IFileAccessPort files,
        string journalPath,
        LorrovexFastJournalCheckpointTracker fastJournal,
        LorrovexFastJournalGroupCommitCoordinator groupCommit,
        Action<TimeSpan> notifyCheckpointCompleted,
        LorrovexInMemoryDatabaseState committedState,
        IReadOnlyList<LorrovexWriteOperation> journalOperations,
        ref LorrovexInMemoryDatabaseState liveState,
        ulong nextSeq,
        byte[] journalLine,
        long startedTimestamp,
        LorrovexV3PrimaryCommitCache v3PrimaryCache,
        LorrovexPrimaryCodecContext context) {
        var diskBytes = 0;
        // The tracker decides from the committed state and the line length. Null means no
        // checkpoint is due, and the commit then rests on the appended journal line alone.
        var checkpointBytes = fastJournal.MaybePrepareCheckpointSnapshotBytes(committedState, journalLine.Length);
        if (checkpointBytes is not null) {
            diskBytes = WriteFastCheckpointDiskOrThrow(path, files, journalPath, notifyCheckpointCompleted, committedState, nextSeq, checkpointBytes, groupCommit);

            // The checkpoint replaced the primary with a full image, so cached V3 metadata no longer matches it.
            v3PrimaryCache.Invalidate();
        }

        AssignLiveStateIfReplaced(committedState, ref liveState);

        return new LorrovexCommitTelemetry(
            nextSeq,
            journalOperations.Count,
            Stopwatch.GetElapsedTime(startedTimestamp),
            journalLine.Length,
            diskBytes,
            0);
    }

    /// <summary>
    /// Returns checkpointBytes.Length, which both callers use as the disk byte count in their
    /// telemetry.
    /// </summary>
    private static int WriteFastCheckpointDiskOrThrow(
        string path,
        IFileAccessPort files,
        string journalPath,
        Action<TimeSpan> notifyCheckpointCompleted,
        LorrovexInMemoryDatabaseState committedState,
        ulong nextSeq,
        byte[] checkpointBytes,
        LorrovexFastJournalGroupCommitCoordinator groupCommit) {
        // Telemetry measures only the disk IO of the checkpoint.
        var sw = Stopwatch.GetTimestamp();
        LorrovexJournalPrimaryIoKernel.WritePrimarySnapshotAndRemoveJournalSync(
            files,
            path,
            checkpointBytes,
            journalPath,
            path,
            nextSeq,
            groupCommit);
        // The callback receives only the snapshot-write duration, not the sidecar time that
        // follows.
        notifyCheckpointCompleted(Stopwatch.GetElapsedTime(sw));
        // The checkpoint bytes are passed to the sidecars so the primary is not read back from disk.
        LorrovexCommitProtocol.PersistFastCheckpointSidecars(files, path, committedState, checkpointBytes, null);
        return checkpointBytes.Length;
    }

    /// <summary>
    /// Points the caller's live state at the committed state when the two differ.
    /// </summary>
    private static void AssignLiveStateIfReplaced(LorrovexInMemoryDatabaseState committedState, ref LorrovexInMemoryDatabaseState liveState) {
        // This compares references, not contents. When both already point at the same object, the
        // caller's variable is left untouched.
        if (!ReferenceEquals(committedState, liveState)) {
            liveState = committedState;
        }
    }
}
