/*
 * Reads the last committed sequence number recorded on disk, from either a database's primary file
 * or its journal sidecar, in synchronous and asynchronous forms. For the primary file it first
 * reads a 16-byte prefix and takes the sequence from it when it marks the V3 binary format.
 * Otherwise it reads the whole file and parses it as V3 or JSON. For the journal it splits the
 * sidecar into records and scans backwards for the last one that parses. A missing journal yields
 * null rather than 0.
 */
using System.Text;
using System.Text.Json;
using DallaBex.IO;

namespace DallaBex;

public static class LorrovexOnDiskSequenceReader
{
    public static ulong ReadPrimarySnapshotLastCommittedSequence(
        IFileAccessPort files,
        string databaseFilePath)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(databaseFilePath);

        // When the 16-byte prefix is read and marks V3, the rest of the file is not read.
        if (LorrovexFilePrefix.TryRead(files, databaseFilePath, 16, out var prefix) &&
            LorrovexPrimaryV3Codec.IsV3Primary(prefix))
        {
            return LorrovexPrimaryV3Codec.ReadLastCommittedSequence(prefix);
        }

        // This full read is not wrapped in a try block, so any exception it raises reaches the
        // caller.
        return ReadPrimaryLastSequenceFromUtf8(files.ReadAllBytes(databaseFilePath));
    }

    public static async Task<ulong> ReadPrimarySnapshotLastCommittedSequenceAsync(
        IAsyncFileAccessPort files,
        string databaseFilePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(databaseFilePath);

        // The prefix result comes back as a tuple because async methods cannot have out
        // parameters.
        var (hasPrefix, prefix) = await LorrovexFilePrefix
            .TryReadAsync(files, databaseFilePath, 16, cancellationToken)
            .ConfigureAwait(false);

        if (hasPrefix && LorrovexPrimaryV3Codec.IsV3Primary(prefix))
        {
            return LorrovexPrimaryV3Codec.ReadLastCommittedSequence(prefix);
        }

        var raw = await files.ReadAllBytesAsync(databaseFilePath, cancellationToken).ConfigureAwait(false);

        return ReadPrimaryLastSequenceFromUtf8(raw);
    }

    public static ulong? TryReadJournalSidecarLastCommittedSequence(
        IFileAccessPort files,
        string databaseFilePath)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(databaseFilePath);

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);

        if (!TryReadSidecarBytes(files, journalPath, out var raw))
        {
            return null;
        }

        return TryParseJournalHighWaterFromUtf8(raw);
    }

    public static async Task<ulong?> TryReadJournalSidecarLastCommittedSequenceAsync(
        IAsyncFileAccessPort files,
        string databaseFilePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(databaseFilePath);

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);
        var raw = await TryReadSidecarBytesAsync(files, journalPath, cancellationToken).ConfigureAwait(false);

        if (raw is null)
        {
            return null;
        }

        return TryParseJournalHighWaterFromUtf8(raw);
    }

    /// <summary>
    /// Returns false with an empty array when the journal is missing, including when it disappears
    /// between the existence check and the read.
    /// </summary>
    private static bool TryReadSidecarBytes(
        IFileAccessPort files,
        string journalPath,
        out byte[] raw)
    {
        try
        {
            if (!files.FileExists(journalPath))
            {
                raw = [];
                return false;
            }

            raw = files.ReadAllBytes(journalPath);

            return true;
        }
        catch (FileNotFoundException)
        {
            raw = [];
            return false;
        }
    }

    private static async Task<byte[]?> TryReadSidecarBytesAsync(
        IAsyncFileAccessPort files,
        string journalPath,
        CancellationToken cancellationToken)
    {
        try
        {
            if (!await files.FileExistsAsync(journalPath, cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            return await files.ReadAllBytesAsync(journalPath, cancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks for V3 again on the full bytes, which covers the case where the prefix read failed.
    /// It then falls back to JSON.
    /// </summary>
    private static ulong ReadPrimaryLastSequenceFromUtf8(ReadOnlyMemory<byte> utf8)
    {
        var span = utf8.Span;

        if (LorrovexPrimaryV3Codec.IsV3Primary(span))
        {
            return LorrovexPrimaryV3Codec.ReadLastCommittedSequence(span);
        }

        using var document = JsonDocument.Parse(utf8);

        // The property name is matched case-sensitively, and a missing property gives 0.
        // JsonDocument.Parse throws on invalid JSON, and GetUInt64 throws when the value is not an
        // unsigned 64-bit number.
        if (!document.RootElement.TryGetProperty("LastCommittedSequence", out var seqEl))
        {
            return 0;
        }

        return seqEl.GetUInt64();
    }

    /// <summary>
    /// Scans records from last to first and returns the sequence of the newest one that reads
    /// cleanly. Binary records go through the binary codec, and JSON records must deserialize with
    /// magic "MISHJ1". Empty records, a wrong magic, JsonException and persistence exceptions all
    /// move the scan to the previous record. For example, records with sequence 5 followed by a
    /// torn record give 5. If no record succeeds, the result is null.
    /// </summary>
    private static ulong? TryParseJournalHighWaterFromUtf8(ReadOnlyMemory<byte> raw)
    {
        var lines = LorrovexJournalSidecarMetrics.SplitUtf8LinesToList(raw);

        for (var index = lines.Count - 1; index >= 0; index--)
        {
            var line = lines[index];

            if (line.Length == 0)
            {
                continue;
            }

            try
            {
                if (LorrovexBinaryJournalLineCodec.IsBinaryLine(line.Span))
                {
                    return LorrovexBinaryJournalLineCodec.ReadSequence(line, null, null);
                }

                var slice = line.Span;
                // The record is decoded to a string and deserialized with the journal codec's wire
                // options.
                var wire = JsonSerializer.Deserialize<LorrovexJournalWireRecord>(
                    Encoding.UTF8.GetString(slice),
                    LorrovexJournalLineCodec.WireOptions);

                if (wire is null ||
                    !string.Equals(wire.LorrovexJournalMagic, "MISHJ1", StringComparison.Ordinal))
                {
                    continue;
                }

                return wire.Sequence;
            }
            catch (JsonException)
            {
                continue;
            }
            catch (LorrovexPersistenceException)
            {
                continue;
            }
        }

        return null;
    }
}
