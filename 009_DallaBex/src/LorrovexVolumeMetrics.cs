/*
 * Reports on a volume without changing it: sizes of the primary, journal, indexes and btree files,
 * a count of journal lines, and the last committed sequence from the primary snapshot, the journal
 * sidecar and the live state. Most queries have a sync form over volume.Files and an async form
 * over the session's async port, while the size footprints use the inner file port.
 * TryLiveJournalSequenceAhead turns the sequence reads into a lag figure and tolerates unreadable
 * files.
 */
using System.Text.Json;
using DallaBex.IO;

namespace DallaBex;

/// <summary>Read-only disk footprint and journal/sequence diagnostics for volume sections.</summary>
internal static class LorrovexVolumeMetrics
{
    internal static long JournalSidecarLengthBytes(LorrovexVolumeSession volume)
    {
        ArgumentNullException.ThrowIfNull(volume);
        return volume.Files.GetFileLengthBytes(volume.JournalPath);
    }

    internal static Task<long> JournalSidecarLengthBytesAsync(LorrovexVolumeSession volume, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(volume);
        return volume.RequireAsyncFiles().GetFileLengthBytesAsync(volume.JournalPath, cancellationToken);
    }

    internal static LorrovexOnDiskFootprint Footprint(LorrovexVolumeSession volume)
    {
        ArgumentNullException.ThrowIfNull(volume);
        // Sizes come from the inner port, not volume.Files, and the sidecar paths are the volume
        // path with .indexes and .btree appended.
        return new LorrovexOnDiskFootprint(
            volume.InnerFiles.GetFileLengthBytes(volume.Path),
            volume.InnerFiles.GetFileLengthBytes(volume.JournalPath),
            volume.InnerFiles.GetFileLengthBytes(volume.Path + ".indexes"),
            volume.InnerFiles.GetFileLengthBytes(volume.Path + ".btree"));
    }

    internal static async Task<LorrovexOnDiskFootprint> FootprintAsync(LorrovexVolumeSession volume, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(volume);
        // The four sizes are awaited one after another, in the same order as the sync version.
        IAsyncFileAccessPort disk = volume.RequireInnerOrAsyncFiles();
        var primary = await disk.GetFileLengthBytesAsync(volume.Path, cancellationToken).ConfigureAwait(false);
        var journal = await disk.GetFileLengthBytesAsync(volume.JournalPath, cancellationToken).ConfigureAwait(false);
        var indexes = await disk.GetFileLengthBytesAsync(volume.Path + ".indexes", cancellationToken).ConfigureAwait(false);
        var btree = await disk.GetFileLengthBytesAsync(volume.Path + ".btree", cancellationToken).ConfigureAwait(false);
        return new LorrovexOnDiskFootprint(primary, journal, indexes, btree);
    }

    internal static int JournalSidecarLineCount(LorrovexVolumeSession volume)
    {
        ArgumentNullException.ThrowIfNull(volume);
        // The sync count is delegated whole; the async version below does its own existence check
        // and split.
        return LorrovexJournalSidecarMetrics.CountJournalSidecarLines(volume.Files, volume.Path);
    }

    internal static async Task<int> JournalSidecarLineCountAsync(LorrovexVolumeSession volume, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(volume);
        IAsyncFileAccessPort files = volume.RequireAsyncFiles();
        try
        {
            // A missing journal counts as zero lines.
            if (!await files.FileExistsAsync(volume.JournalPath, cancellationToken).ConfigureAwait(false))
            {
                return 0;
            }

            var bytes = await files.ReadAllBytesAsync(volume.JournalPath, cancellationToken).ConfigureAwait(false);
            // Only lines that are non-empty after splitting the UTF-8 bytes are counted.
            return LorrovexJournalSidecarMetrics.CountNonEmptyLines(LorrovexJournalSidecarMetrics.SplitUtf8LinesToList(bytes));
        }
        catch (FileNotFoundException)
        {
            // The journal can vanish between the existence check and the read; that case also
            // reports zero.
            return 0;
        }
    }

    internal static LorrovexOnDiskSequenceFootprint SequenceFootprint(LorrovexVolumeSession volume, ulong liveLastCommittedSequence)
    {
        ArgumentNullException.ThrowIfNull(volume);
        // Read errors from either reader propagate here, unlike in TryLiveJournalSequenceAhead.
        var primary = LorrovexOnDiskSequenceReader.ReadPrimarySnapshotLastCommittedSequence(volume.Files, volume.Path);
        var journal = LorrovexOnDiskSequenceReader.TryReadJournalSidecarLastCommittedSequence(volume.Files, volume.Path);
        return new LorrovexOnDiskSequenceFootprint(primary, journal, liveLastCommittedSequence);
    }

    internal static async Task<LorrovexOnDiskSequenceFootprint> SequenceFootprintAsync(
        LorrovexVolumeSession volume,
        ulong liveLastCommittedSequence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(volume);
        IAsyncFileAccessPort files = volume.RequireAsyncFiles();
        var primary = await LorrovexOnDiskSequenceReader.ReadPrimarySnapshotLastCommittedSequenceAsync(files, volume.Path, cancellationToken).ConfigureAwait(false);
        var journal = await LorrovexOnDiskSequenceReader.TryReadJournalSidecarLastCommittedSequenceAsync(files, volume.Path, cancellationToken).ConfigureAwait(false);
        return new LorrovexOnDiskSequenceFootprint(primary, journal, liveLastCommittedSequence);
    }

    internal static bool TryLiveJournalSequenceAhead(
        LorrovexVolumeSession volume,
        ulong liveLastCommittedSequence,
        out long lag)
    {
        ArgumentNullException.ThrowIfNull(volume);
        lag = 0;
        ulong primary;
        try
        {
            // Only a JSON error in the primary snapshot makes the method return false with lag 0;
            // other exceptions from this read propagate.
            primary = LorrovexOnDiskSequenceReader.ReadPrimarySnapshotLastCommittedSequence(volume.Files, volume.Path);
        }
        catch (JsonException)
        {
            return false;
        }

        ulong? journal;
        try
        {
            journal = LorrovexOnDiskSequenceReader.TryReadJournalSidecarLastCommittedSequence(volume.Files, volume.Path);
        }
        catch (Exception)
        {
            // Any failure reading the journal counts as having no journal sequence, and a lag is
            // still computed.
            journal = null;
        }

        var fp = new LorrovexOnDiskSequenceFootprint(primary, journal, liveLastCommittedSequence);
        var ahead = fp.JournalSequenceAheadOfPrimarySnapshot;
        // Clamped to long range: an ahead value of 2^63 or more reports long.MaxValue.
        lag = ahead > long.MaxValue ? long.MaxValue : (long)ahead;
        return true;
    }
}
