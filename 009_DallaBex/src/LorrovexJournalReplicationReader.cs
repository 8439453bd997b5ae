/*
 * Reads committed journal lines for replication catch-up, returning at most maxEntries entries
 * whose sequence is at least fromSequenceInclusive, in file order. The journal is read whole,
 * decrypted first when it is framed as encrypted and an encryption context is given, then split
 * into lines that may each also be encrypted. Each line yields its sequence from the binary header
 * or from a JSON record with matching magic and a valid CRC. The plaintext bytes are kept so that
 * ParseOperations can later rebuild the write operations.
 */
using System.Text.Json;
using DallaBex.IO;
using DallaBex.Security;

namespace DallaBex;

/// <summary>Reads committed journal lines after a replication watermark (follower / catch-up).</summary>
internal static class LorrovexJournalReplicationReader
{
    /// <summary>
    /// Unpacks a volume session into its inner file access, path and at-rest encryption context.
    /// </summary>
    internal static IReadOnlyList<LorrovexJournalCommitRecord> ReadCommitsFromJournal(
        LorrovexVolumeSession volume,
        ulong fromSequenceInclusive,
        int maxEntries)
    {
        ArgumentNullException.ThrowIfNull(volume);
        return ReadCommitsFromJournal(volume.InnerFiles, volume.Path, fromSequenceInclusive, maxEntries, volume.AtRestEncryption);
    }

    public static IReadOnlyList<LorrovexJournalCommitRecord> ReadCommitsFromJournal(
        IFileAccessPort files,
        string databaseFilePath,
        ulong fromSequenceInclusive,
        int maxEntries,
        LorrovexAtRestEncryptionContext? encryption = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrEmpty(databaseFilePath);

        // A non-positive limit returns an empty list before the file system is touched.
        if (maxEntries <= 0)
        {
            return Array.Empty<LorrovexJournalCommitRecord>();
        }

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);
        if (!files.FileExists(journalPath))
        {
            return Array.Empty<LorrovexJournalCommitRecord>();
        }

        byte[] journal;
        // Physical files are read through their shared-read method, while other file ports use
        // plain ReadAllBytes.
        if (files is PhysicalFileAccess physicalFiles)
        {
            journal = physicalFiles.ReadAllBytesShared(journalPath);
        }
        else
        {
            journal = files.ReadAllBytes(journalPath);
        }
        if (journal.Length == 0)
        {
            return Array.Empty<LorrovexJournalCommitRecord>();
        }

        var results = new List<LorrovexJournalCommitRecord>();
        // A framed encrypted journal is decrypted frame by frame, and the plaintext frames are
        // joined into one buffer that is then split into lines.
        if (encryption is not null && LorrovexAtRestEncryptionCodec.IsFramedEncryptedJournal(journal))
        {
            using var decrypted = new MemoryStream();
            foreach (var frame in LorrovexAtRestEncryptionCodec.EnumerateEncryptedJournalFrames(journal))
            {
                var plain = LorrovexAtRestEncryptionCodec.OpenJournalLine(frame.Span, encryption);
                decrypted.Write(plain);
            }

            journal = decrypted.ToArray();
        }

        foreach (var line in LorrovexJournalSidecarMetrics.SplitUtf8LinesToList(journal))
        {
            if (line.Length == 0)
            {
                continue;
            }

            var jsonLine = line;
            // Handles journals whose individual lines are encrypted. The decrypted text is used
            // to read the sequence and is what gets stored below.
            if (encryption is not null &&
                LorrovexAtRestEncryptionCodec.IsEncryptedJournalLine(line.Span))
            {
                jsonLine = LorrovexAtRestEncryptionCodec.OpenJournalLine(line.Span, encryption);
            }

            ulong sequence;
            var isBinaryMjbl = false;
            if (LorrovexBinaryJournalLineCodec.IsBinaryLine(jsonLine.Span))
            {
                sequence = LorrovexBinaryJournalLineCodec.ReadSequence(jsonLine, null, null);
                isBinaryMjbl = true;
            }
            else
            {
                var record = JsonSerializer.Deserialize<LorrovexJournalWireRecord>(
                    jsonLine.Span,
                    LorrovexJournalLineCodec.WireOptions);
                // JSON lines that are null or lack the magic are skipped rather than raising,
                // unlike in recovery; invalid JSON and CRC failures from the codec still
                // propagate.
                if (record is null ||
                    !string.Equals(
                        record.LorrovexJournalMagic,
                        "MISHJ1",
                        StringComparison.Ordinal))
                {
                    continue;
                }

                LorrovexJournalLineCodec.VerifyLineIntegrityCrc(record, databaseFilePath, null);
                sequence = record.Sequence;
            }

            // No gap check is made here, so any line at or above the watermark is returned: with
            // fromSequenceInclusive 10, lines with sequence 9 or lower are skipped and 10, 11 and
            // later are kept.
            if (sequence < fromSequenceInclusive)
            {
                continue;
            }

            // Stores the plaintext line, decrypted for per-line encrypted journals and already
            // plaintext when the whole journal was framed.
            results.Add(new LorrovexJournalCommitRecord(sequence, isBinaryMjbl, jsonLine.ToArray()));
            // Reading stops once the limit is reached, so later lines are never decoded.
            if (results.Count >= maxEntries)
            {
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// Rebuilds operations from a stored plaintext line with the codec matching IsBinaryMjbl,
    /// passing no path or line number for error context; a JSON line that deserializes to null
    /// gives an empty list.
    /// </summary>
    internal static IReadOnlyList<LorrovexWriteOperation> ParseOperations(LorrovexJournalCommitRecord commit)
    {
        if (commit.IsBinaryMjbl)
        {
            return LorrovexBinaryJournalLineCodec.ParseOperations(commit.RawLineUtf8, null, null);
        }

        var record = JsonSerializer.Deserialize<LorrovexJournalWireRecord>(
            commit.RawLineUtf8.Span,
            LorrovexJournalLineCodec.WireOptions);
        if (record is null)
        {
            return Array.Empty<LorrovexWriteOperation>();
        }

        return LorrovexJournalLineCodec.ParseOperations(record, null, null);
    }
}
