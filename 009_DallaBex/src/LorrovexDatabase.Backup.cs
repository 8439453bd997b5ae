/*
 * Implements a write freeze for backups. A flag set by compare-and-exchange makes any write path
 * that calls ThrowIfBackupQuiesced fail until TryResumeAfterBackup clears it. Entering the freeze
 * takes the exclusive persistence lock, checkpoints a Fast-mode journal into the primary file, and
 * releases the lock. It then reports the committed sequences and file lengths, so a copied backup
 * can be compared against them.
 */
using DallaBex.IO;

namespace DallaBex;

public sealed partial class LorrovexDatabase
{
    public bool IsBackupQuiesced => Volatile.Read(in _backupQuiesceActive) > 0;

    /// <summary>Fails when a write backup quiesce is already active (<see langword="false"/>).</summary>
    public bool TryQuiesceForBackup(out DallaBexBackupQuiesceSnapshot snapshot)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        snapshot = default;
        // Only the caller that flips the flag from 0 to 1 goes on; a concurrent or repeated
        // quiesce returns false without touching the lock.
        if (Interlocked.CompareExchange(ref _backupQuiesceActive, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            // While the exclusive lock is held, commits that take the same lock cannot run during
            // the checkpoint.
            _engine.Persist.EnterExclusive();
            try
            {
                if (_engine.Persist.WriteDurability == LorrovexWriteDurability.Fast)
                {
                    LorrovexStorageCompactionPersistence.TryCheckpointFastJournalToPrimaryIfExists(
                        _engine.Volume,
                        _engine.Live,
                        _engine.Persist.FastJournal,
                        TryNotifyCheckpointCompleted,
                        _engine.Persist.GroupCommit,
                        null,
                        _engine.Live.PublishReadSnapshot);
                }
            }
            finally
            {
                _engine.Persist.ExitExclusive();
            }

            // Footprints are read after the lock is released. From this point, writes are rejected
            // by the flag set above.
            var fp = GetOnDiskFootprint();
            var seqf = GetOnDiskSequenceFootprint();
            snapshot = new DallaBexBackupQuiesceSnapshot(
                seqf.LiveLastCommittedSequence,
                seqf.JournalSidecarLastCommittedSequence,
                fp.PrimaryFileLengthBytes,
                fp.JournalSidecarLengthBytes);
            return true;
        }
        catch
        {
            // On any failure the flag is rolled back, so writes are not left blocked by a quiesce
            // that never completed.
            Interlocked.Exchange(ref _backupQuiesceActive, 0);
            throw;
        }
    }

    /// <summary>Allows writes after a backup quiesce (<see langword="false"/> if none was active).</summary>
    public bool TryResumeAfterBackup()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Returns true only when this call is the one that cleared an active flag.
        return Interlocked.CompareExchange(ref _backupQuiesceActive, 0, 1) == 1;
    }

    internal void ThrowIfBackupQuiesced()
    {
        if (IsBackupQuiesced)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.InvalidArgument,
                "Writes blocked while database is quiesced for backup.");
        }
    }
}
