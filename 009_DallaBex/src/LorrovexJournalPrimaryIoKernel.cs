/*
 * Performs the file steps of a durable commit: appending a framed line to the journal, writing the
 * primary snapshot and deleting the journal. An append frames the line through LorrovexPagedWal
 * and then sends it to an enabled group-commit coordinator if one is given. Otherwise it uses the
 * port's own durable append, or else a plain append with an optional durable flush. Snapshot and
 * removal paths flush the coordinator before touching files and finish by reporting the journal
 * removal through NotifyJournalSidecarRemoved. Exceptions raised during the file steps are
 * rethrown as persistence-kernel errors carrying the database path and the expected sequence.
 */
using System.Buffers;
using System.Threading.Tasks;
using DallaBex.IO;

namespace DallaBex;

/// <summary>
/// Shared synchronous and asynchronous file I/O kernel for primary snapshots and line journals (used by file and storage-port engines).
/// </summary>
internal static class LorrovexJournalPrimaryIoKernel
{
    internal static void AppendJournalLineSync(
        IFileAccessPort files,
        string journalPath,
        ReadOnlyMemory<byte> journalLine,
        string databaseFilePath,
        ulong expectedSequence,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null,
        bool forceDurableFlush = false)
    {
        ArgumentNullException.ThrowIfNull(files);
        // The null check sits outside the try, so a null port surfaces as ArgumentNullException
        // rather than as a wrapped append failure.
        try
        {
            // Framing happens before routing, so the coordinator path and the direct paths all
            // write the same framed bytes.
            var framed = LorrovexPagedWal.FrameForAppend(files, journalPath, journalLine);
            // A coordinator that is present but disabled is ignored here, and the line is written
            // directly.
            if (groupCommit is { IsEnabled: true })
            {
                groupCommit.AppendJournalLineSync(framed, forceDurableFlush);
                return;
            }

            if (files is IJournalGroupCommitFileAccess journal)
                journal.AppendJournalWithDurability(journalPath, framed, forceDurableFlush);
            else
            {
                files.AppendAllBytes(journalPath, framed);
                // A requested durable flush runs only when the port also implements
                // IRandomAccessWritePort.
                if (forceDurableFlush && files is IRandomAccessWritePort rw)
                    rw.FlushDataDurable(journalPath);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one from framing or the coordinator, becomes a journal-append
            // failure for this sequence.
            throw LorrovexPersistenceKernelErrors.DurableCommitJournalAppendFailed(databaseFilePath, expectedSequence, ex);
        }
    }

    internal static void RemoveJournalAfterInPlacePrimarySync(
        IFileAccessPort files,
        string journalPath,
        string databaseFilePath,
        ulong expectedSequence,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        try
        {
            // Called whenever a coordinator is passed, enabled or not, and always before the
            // delete, so the flush completes before the journal file is removed.
            groupCommit?.FlushDurableBeforeCheckpointOrDispose();
            files.DeleteFileIfExists(journalPath);
            NotifyJournalSidecarRemoved(files as IJournalGroupCommitFileAccess, journalPath, groupCommit);
        }
        catch (Exception ex)
        {
            // Removal failures use the same primary-snapshot error as the snapshot write.
            throw LorrovexPersistenceKernelErrors.DurableCommitPrimarySnapshotFailed(databaseFilePath, expectedSequence, ex);
        }
    }

    internal static async Task RemoveJournalAfterInPlacePrimaryAsync(
        IAsyncFileAccessPort files,
        string journalPath,
        string databaseFilePath,
        ulong expectedSequence,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        try
        {
            // Unlike the sync variant, this flushes only an enabled coordinator.
            if (groupCommit is { IsEnabled: true })
                await groupCommit.FlushDurableBeforeCheckpointOrDisposeAsync(cancellationToken).ConfigureAwait(false);
            await files.DeleteFileIfExistsAsync(journalPath, cancellationToken).ConfigureAwait(false);
            NotifyJournalSidecarRemoved(files as IJournalGroupCommitFileAccess, journalPath, groupCommit);
        }
        catch (Exception ex)
        {
            throw LorrovexPersistenceKernelErrors.DurableCommitPrimarySnapshotFailed(databaseFilePath, expectedSequence, ex);
        }
    }

    internal static void WritePrimarySnapshotSync(
        IFileAccessPort files,
        string primaryPath,
        ReadOnlyMemory<byte> snapshotUtf8,
        string databaseFilePath,
        ulong expectedSequence,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        try
        {
            // The coordinator is flushed before the snapshot is written, not after.
            groupCommit?.FlushDurableBeforeCheckpointOrDispose();
            files.WriteAllBytesAtomic(primaryPath, snapshotUtf8);
        }
        catch (Exception ex)
        {
            throw LorrovexPersistenceKernelErrors.DurableCommitPrimarySnapshotFailed(databaseFilePath, expectedSequence, ex);
        }
    }

    internal static void WritePrimarySnapshotAndRemoveJournalSync(
        IFileAccessPort files,
        string primaryPath,
        ReadOnlyMemory<byte> snapshotUtf8,
        string journalPath,
        string databaseFilePath,
        ulong expectedSequence,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null)
    {
        // The snapshot is written first, so if it throws the journal is left in place; the
        // coordinator is flushed once in each of the two calls.
        WritePrimarySnapshotSync(files, primaryPath, snapshotUtf8, databaseFilePath, expectedSequence, groupCommit);
        RemoveJournalAfterInPlacePrimarySync(files, journalPath, databaseFilePath, expectedSequence, groupCommit);
    }

    internal static async Task AppendJournalLineAsync(
        IAsyncFileAccessPort files,
        string journalPath,
        ReadOnlyMemory<byte> journalLine,
        string databaseFilePath,
        ulong expectedSequence,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null,
        bool forceDurableFlush = false)
    {
        ArgumentNullException.ThrowIfNull(files);
        try
        {
            // FrameForAppend takes a sync port, so the async port must be one too. This exception
            // is raised inside the try and so reaches the caller wrapped as a journal-append
            // failure.
            if (files is not IFileAccessPort syncForPaged)
            {
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.FilePathResolutionFailed,
                    "Paged WAL append requires a sync file port to peek the journal header.");
            }

            var framed = LorrovexPagedWal.FrameForAppend(syncForPaged, journalPath, journalLine);
            if (groupCommit is { IsEnabled: true })
            {
                await groupCommit.AppendJournalLineAsync(framed, forceDurableFlush, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (files is IJournalGroupCommitFileAccess journal)
                await journal.AppendJournalWithDurabilityAsync(journalPath, framed, forceDurableFlush, cancellationToken)
                    .ConfigureAwait(false);
            else
            {
                await files.AppendAllBytesAsync(journalPath, framed, cancellationToken).ConfigureAwait(false);
                if (forceDurableFlush && files is IRandomAccessWritePort rw)
                    rw.FlushDataDurable(journalPath);
            }
        }
        catch (Exception ex)
        {
            throw LorrovexPersistenceKernelErrors.DurableCommitJournalAppendFailed(databaseFilePath, expectedSequence, ex);
        }
    }

    internal static async Task WritePrimarySnapshotAndRemoveJournalAsync(
        IAsyncFileAccessPort files,
        string primaryPath,
        ReadOnlyMemory<byte> snapshotUtf8,
        string journalPath,
        string databaseFilePath,
        ulong expectedSequence,
        CancellationToken cancellationToken,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        try
        {
            if (groupCommit is { IsEnabled: true })
                await groupCommit.FlushDurableBeforeCheckpointOrDisposeAsync(cancellationToken).ConfigureAwait(false);
            await files.WriteAllBytesAtomicAsync(primaryPath, snapshotUtf8, cancellationToken).ConfigureAwait(false);
            // Snapshot write, journal delete and notification run in order under one try, so a
            // failed snapshot leaves the journal in place and every failure maps to a
            // primary-snapshot error.
            await files.DeleteFileIfExistsAsync(journalPath, cancellationToken).ConfigureAwait(false);
            NotifyJournalSidecarRemoved(files as IJournalGroupCommitFileAccess, journalPath, groupCommit);
        }
        catch (Exception ex)
        {
            throw LorrovexPersistenceKernelErrors.DurableCommitPrimarySnapshotFailed(databaseFilePath, expectedSequence, ex);
        }
    }

    internal static void NotifyJournalSidecarRemoved(
        IJournalGroupCommitFileAccess? journal,
        string journalPath,
        LorrovexFastJournalGroupCommitCoordinator? groupCommit)
    {
        // A coordinator, even a disabled one, takes the notification, and the port's
        // OnJournalRemoved is then not called. The port is told only when no coordinator is
        // passed, and a port without the interface is told nothing.
        if (groupCommit is not null)
        {
            groupCommit.NotifyJournalRemoved();
            return;
        }

        journal?.OnJournalRemoved(journalPath);
    }
}
