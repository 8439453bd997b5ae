/*
 * Reads a database's journal sidecar file in full and splits it on newline bytes. Each non-empty
 * line is checked in order: JSON parsing, the expected magic string, format version 1, the line
 * CRC, and then that its sequence is exactly one more than the previous line's. Only then are its
 * write operations parsed. The first failing line throws a LorrovexPersistenceException, and its
 * failure context carries the counted line number, a text preview and a hex prefix, so one bad
 * line aborts the whole read. The next expected sequence and the line counter are passed by ref
 * from line to line. Sequence and count filters are applied only after the whole file has passed.
 */
namespace DallaBex;

using System.Text.Json;
using DallaBex.IO;

/// <summary>
/// Value type that carries a sequence number, a flag and the raw UTF-8 bytes of one journal line.
/// </summary>
public readonly record struct LorrovexJournalCommitRecord(
    ulong Sequence,
    bool IsBinaryMjbl,
    ReadOnlyMemory<byte> RawLineUtf8);

/// <summary>
/// Offline audit helpers for the journal sidecar (sequence chain and line CRC checks).
/// </summary>
public static class LorrovexJournalDiagnostics
{
    /// <summary>
    /// Reads and validates journal lines from disk.
    /// Returns committed operations grouped per line, in sequence order.
    /// </summary>
    public static IReadOnlyList<LorrovexJournalCommitObservation> ReadJournalCommits(
        IFileAccessPort files,
        string databaseFilePath,
        ulong fromSequenceInclusive = 0UL,
        int maxEntries = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(databaseFilePath);

        // A non-positive limit returns before the journal is opened, so even a corrupt journal
        // cannot throw here.
        if (maxEntries <= 0)
        {
            return [];
        }

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);
        // A missing file and an empty file both mean no commits rather than an error.
        if (!files.FileExists(journalPath))
        {
            return [];
        }

        var journalBytes = files.ReadAllBytes(journalPath);
        if (journalBytes.Length == 0)
        {
            return [];
        }

        var all = new List<LorrovexJournalCommitObservation>();
        // Null until the first line is accepted, so the chain may start at any sequence. After
        // that, every line must be exactly one greater than the one before it.
        ulong? expected = null;
        var journalLineNumber = 0;

        // Every line is validated before any filtering, so a corrupt line throws even when its
        // sequence is below fromSequenceInclusive or past maxEntries.
        foreach (var lineMem in SplitUtf8Lines(journalBytes))
        {
            AppendDiagnosticCommit(all, lineMem, databaseFilePath, ref journalLineNumber, ref expected);
        }

        // With no lower bound and a list within the limit, the validated list is returned as is,
        // with no copy.
        if (fromSequenceInclusive == 0UL && all.Count <= maxEntries)
        {
            return all;
        }

        // The chain check makes sequences strictly ascending, so stopping at the limit is correct.
        // Example: sequences 3,4,5,6,7 with fromSequenceInclusive 5 and maxEntries 2 yield 5 and
        // 6.
        var filtered = new List<LorrovexJournalCommitObservation>();
        foreach (var commit in all)
        {
            if (commit.Sequence < fromSequenceInclusive)
            {
                continue;
            }

            filtered.Add(commit);
            if (filtered.Count >= maxEntries)
            {
                break;
            }
        }

        return filtered;
    }

    private static void AppendDiagnosticCommit(
        List<LorrovexJournalCommitObservation> result,
        ReadOnlyMemory<byte> line,
        string databaseFilePath,
        ref int journalLineNumber,
        ref ulong? expectedNext)
    {
        // Blank lines are skipped before the counter moves, so journalLineNumber is the 1-based
        // index among non-empty lines only.
        if (line.Length == 0)
        {
            return;
        }

        journalLineNumber++;
        LorrovexJournalWireRecord record;
        try
        {
            record = JsonSerializer.Deserialize<LorrovexJournalWireRecord>(
                line.Span,
                LorrovexJournalLineCodec.WireOptions)!;
        }
        catch (JsonException ex)
        {
            var jf = JournalFailure(databaseFilePath, journalLineNumber, line);
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.PersistenceInvalidJson,
                "Invalid journal line JSON.", ex, jf);
        }

        // A line holding just the JSON literal null deserializes without error but gives null, so
        // it is reported as corruption.
        if (record is null)
        {
            var jf = JournalFailure(databaseFilePath, journalLineNumber, line);
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.PersistenceCorruption,
                "Journal line deserialized to null.", jf);
        }

        if (!string.Equals(record.LorrovexJournalMagic, "MISHJ1", StringComparison.Ordinal))
        {
            var jf = JournalFailure(databaseFilePath, journalLineNumber, line);
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.PersistenceCorruption,
                "Invalid or missing journal magic.", jf);
        }

        if (record.FormatVersion != 1)
        {
            var jf = JournalFailure(databaseFilePath, journalLineNumber, line);
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.LorrovexTechnicalFailure,
                $"Unsupported journal formatVersion: {record.FormatVersion}.", jf);
        }

        try
        {
            // CRC and operation-parsing failures are rethrown with the line preview added when
            // their context lacks it.
            LorrovexJournalLineCodec.VerifyLineIntegrityCrc(record, databaseFilePath, journalLineNumber);
        }
        catch (LorrovexPersistenceException crcEx)
        {
            throw WithJournalLinePreview(crcEx, line);
        }

        // Example: after sequence 7 the expected value is 8, so a line with sequence 9 throws a
        // gap error with expected 8 and found 9.
        if (expectedNext.HasValue && record.Sequence != expectedNext.Value)
        {
            var jf = JournalFailure(databaseFilePath, journalLineNumber, line,
                expectedSequence: expectedNext.Value,
                foundSequence: record.Sequence);
            throw new LorrovexPersistenceException(LorrovexPersistenceErrorCode.PersistenceSequenceGap,
                $"Journal sequence gap in sidecar file: expected {expectedNext.Value}, found {record.Sequence}.", jf);
        }

        // At ulong.MaxValue this addition throws OverflowException rather than a persistence
        // exception.
        expectedNext = checked(record.Sequence + 1UL);

        IReadOnlyList<LorrovexWriteOperation> ops;
        try
        {
            ops = LorrovexJournalLineCodec.ParseOperations(
                record,
                databaseFilePath,
                journalLineNumber);
        }
        catch (LorrovexPersistenceException dex)
        {
            throw WithJournalLinePreview(dex, line);
        }

        result.Add(new LorrovexJournalCommitObservation(record.Sequence, ops));
    }

    private static LorrovexPersistenceFailureContext JournalFailure(
        string databaseFilePath,
        int journalLineNumber,
        ReadOnlyMemory<byte> lineUtf8,
        ulong? expectedSequence = null,
        ulong? foundSequence = null)
        => new(
            LorrovexPersistenceStage.JournalReplay,
            databaseFilePath,
            journalLineNumber,
            expectedSequence,
            foundSequence,
            null,
            JournalLineUtf8Preview: LorrovexJournalLinePreview.FromUtf8Line(lineUtf8.Span, LorrovexJournalLinePreview.DefaultMaxChars),
            JournalLineHexPrefix: LorrovexJournalLineHexPrefix.Format(lineUtf8.Span, 48));

    /// <summary>
    /// Fills in only the preview and hex prefix that the thrown context lacks, keeping the error
    /// code and message. The original exception is returned when there is no context or nothing is
    /// missing.
    /// </summary>
    private static LorrovexPersistenceException WithJournalLinePreview(
        LorrovexPersistenceException ex,
        ReadOnlyMemory<byte> lineUtf8)
    {
        if (ex.FailureContext is not { } ctx)
        {
            return ex;
        }

        if (!string.IsNullOrEmpty(ctx.JournalLineUtf8Preview) && !string.IsNullOrEmpty(ctx.JournalLineHexPrefix))
        {
            return ex;
        }

        var preview = string.IsNullOrEmpty(ctx.JournalLineUtf8Preview)
            ? LorrovexJournalLinePreview.FromUtf8Line(lineUtf8.Span)
            : null;
        var hexPrefix = string.IsNullOrEmpty(ctx.JournalLineHexPrefix)
            ? LorrovexJournalLineHexPrefix.Format(lineUtf8.Span)
            : null;
        if (preview is null && hexPrefix is null)
        {
            return ex;
        }

        var updated = ctx with
        {
            JournalLineUtf8Preview = ctx.JournalLineUtf8Preview ?? preview,
            JournalLineHexPrefix = ctx.JournalLineHexPrefix ?? hexPrefix
        };
        // The inner exception is carried over when present, so the original cause is kept on the
        // rebuilt exception.
        return ex.InnerException is { } inner
            ? new LorrovexPersistenceException(ex.ErrorCode, ex.Message, inner, updated)
            : new LorrovexPersistenceException(ex.ErrorCode, ex.Message, updated);
    }

    /// <summary>
    /// Splits on '\n' only, so '\r' stays in the line. Example: "a\n\nb\n" gives "a", "", "b", with
    /// no empty trailing part. The slices share the input buffer.
    /// </summary>
    private static List<ReadOnlyMemory<byte>> SplitUtf8Lines(ReadOnlyMemory<byte> utf8)
    {
        var parts = new List<ReadOnlyMemory<byte>>();
        var span = utf8.Span;
        var start = 0;
        for (var i = 0; i < span.Length; i++)
        {
            if (span[i] != (byte)'\n')
            {
                continue;
            }

            parts.Add(utf8.Slice(start, i - start));
            start = i + 1;
        }

        if (start < span.Length)
        {
            parts.Add(utf8.Slice(start));
        }

        return parts;
    }
}
