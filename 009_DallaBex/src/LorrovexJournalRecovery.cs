/*
 * Replays a database's journal sidecar into an in-memory state after the snapshot has been loaded,
 * and returns how many commit lines were applied. The public entry points read the whole journal,
 * split it into UTF-8 lines and pass them to ReplayPendingLines. That method either processes each
 * line in turn or, for 32 or more lines, decodes all lines in parallel and then applies them one
 * by one in file order. Each line is either a binary line or a JSON wire record checked for magic,
 * format version and CRC. A line whose sequence is at or below state.LastCommittedSequence is
 * skipped, the next sequence is applied and advances it, and any other sequence raises a gap
 * error. Failures are LorrovexPersistenceExceptions carrying the file path, the 1-based count of
 * non-empty lines and a preview of the offending line.
 */
using DallaBex.Security;
using System.Collections.Concurrent;
using DallaBex.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace DallaBex;

internal static class LorrovexJournalRecovery
{
    /// <summary>
    /// Result of decoding one line in the parallel path: binary lines fill Operations, JSON lines
    /// fill Record, and Line keeps the raw bytes for error previews.
    /// </summary>
    private readonly struct DecodedRecoveryLine
    {
        internal static DecodedRecoveryLine Empty => default;

        /// <summary>
        /// Only a default value is empty; DecodeRecoveryLine is only called for non-empty lines and
        /// always sets Line, so decoded lines are never taken for blank ones.
        /// </summary>
        internal bool IsEmpty =>
            Line.IsEmpty && Operations is null && Record is null;

        internal ReadOnlyMemory<byte> Line { get; init; }
        internal ulong Sequence { get; init; }
        internal IReadOnlyList<LorrovexWriteOperation>? Operations { get; init; }
        internal LorrovexJournalWireRecord? Record { get; init; }
    }

    /// <summary>
    /// Applies one pre-decoded line with the same sequence rules as ProcessRecoveryLine and returns
    /// 1 if applied or 0 if skipped; binary items carry ready operations, while JSON items still
    /// need their operations parsed.
    /// </summary>
    private static int ApplyDecodedRecoveryLine(
        DecodedRecoveryLine item,
        string databaseFilePath,
        int journalLineNumber,
        LorrovexInMemoryDatabaseState state)
    {
        if (item.Operations is not null)
        {
            // Lines already covered by the loaded state are skipped: with LastCommittedSequence 5,
            // a line with sequence 3 or 5 returns 0.
            if (item.Sequence <= state.LastCommittedSequence)
            {
                return 0;
            }

            // Only the immediate successor is accepted: with LastCommittedSequence 5, sequence 6
            // is applied and 8 throws "expected 6, found 8"; checked throws OverflowException if
            // the last sequence is already ulong.MaxValue.
            if (item.Sequence != checked(state.LastCommittedSequence + 1))
            {
                var expected = checked(state.LastCommittedSequence + 1);
                throw new LorrovexPersistenceException(
                    LorrovexPersistenceErrorCode.JournalReplayFailed,
                    $"Journal sequence gap: expected {expected}, found {item.Sequence}.",
                    JournalLineFailure(
                        databaseFilePath,
                        journalLineNumber,
                        item.Line,
                        expectedSequence: expected,
                        foundSequence: item.Sequence));
            }

            foreach (var op in item.Operations)
            {
                LorrovexWriteOperationApplier.Apply(op, state);
            }

            // Advanced only after every operation has been applied, so the next line is compared
            // against this one.
            state.LastCommittedSequence = item.Sequence;
            return 1;
        }

        // A default item with neither Operations nor Record set has nothing to apply and counts as
        // skipped.
        var record = item.Record;
        if (record is null)
        {
            return 0;
        }

        if (record.Sequence <= state.LastCommittedSequence)
        {
            return 0;
        }

        if (record.Sequence != checked(state.LastCommittedSequence + 1))
        {
            var expected = checked(state.LastCommittedSequence + 1);
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalReplayFailed,
                $"Journal sequence gap: expected {expected}, found {record.Sequence}.",
                JournalLineFailure(
                    databaseFilePath,
                    journalLineNumber,
                    item.Line,
                    expectedSequence: expected,
                    foundSequence: record.Sequence));
        }

        // The record's operations are parsed only here, so parsing runs only for lines that pass
        // the sequence checks.
        ApplyJournalOperations(record, databaseFilePath, journalLineNumber, item.Line, state);
        state.LastCommittedSequence = record.Sequence;
        return 1;
    }

    /// <summary>
    /// Sequential path: decodes, validates and applies one line and returns 1 or 0;
    /// journalLineNumber is shared by ref across calls so it counts non-empty lines in file order.
    /// </summary>
    private static int ProcessRecoveryLine(
        ReadOnlyMemory<byte> line,
        string databaseFilePath,
        ref int journalLineNumber,
        LorrovexInMemoryDatabaseState state,
        CancellationToken cancellationToken)
    {
        // Blank lines return before the counter is incremented, so reported numbers skip them:
        // lines a, blank, b are numbered 1 and 2.
        if (line.Length == 0)
        {
            return 0;
        }

        journalLineNumber++;
        // Cancellation is checked once per non-empty line, so a request takes effect between
        // lines.
        cancellationToken.ThrowIfCancellationRequested();

        // Binary lines bypass JSON decoding and use their own sequence and operation parsing.
        if (LorrovexBinaryJournalLineCodec.IsBinaryLine(line.Span))
        {
            return ApplyBinaryJournalLine(line, databaseFilePath, journalLineNumber, state);
        }

        // Shape and CRC are checked before the sequence test, so a corrupt line fails replay even
        // when its sequence is already committed.
        var record = DeserializeJournalRecord(line, databaseFilePath, journalLineNumber);
        AssertJournalRecordShape(record, databaseFilePath, journalLineNumber, line);
        VerifyJournalCrc(record, databaseFilePath, journalLineNumber, line);

        if (record.Sequence <= state.LastCommittedSequence)
        {
            return 0;
        }

        if (record.Sequence != checked(state.LastCommittedSequence + 1))
        {
            var expected = checked(state.LastCommittedSequence + 1);
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalReplayFailed,
                $"Journal sequence gap: expected {expected}, found {record.Sequence}.",
                JournalLineFailure(
                    databaseFilePath,
                    journalLineNumber,
                    line,
                    expectedSequence: expected,
                    foundSequence: record.Sequence));
        }

        ApplyJournalOperations(record, databaseFilePath, journalLineNumber, line, state);
        state.LastCommittedSequence = record.Sequence;
        return 1;
    }

    /// <summary>
    /// Binary counterpart of the JSON path: reads only the sequence first and parses operations
    /// only when the line is the next commit. Its gap error puts no expected or found sequence into
    /// the failure context.
    /// </summary>
    private static int ApplyBinaryJournalLine(
        ReadOnlyMemory<byte> line,
        string databaseFilePath,
        int journalLineNumber,
        LorrovexInMemoryDatabaseState state)
    {
        var sequence = LorrovexBinaryJournalLineCodec.ReadSequence(line, databaseFilePath, journalLineNumber);
        if (sequence <= state.LastCommittedSequence)
        {
            return 0;
        }

        if (sequence != checked(state.LastCommittedSequence + 1))
        {
            var expected = checked(state.LastCommittedSequence + 1);
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalReplayFailed,
                $"Journal sequence gap: expected {expected}, found {sequence}.",
                JournalLineFailure(databaseFilePath, journalLineNumber, line));
        }

        var operations = LorrovexBinaryJournalLineCodec.ParseOperations(line, databaseFilePath, journalLineNumber);
        foreach (var op in operations)
        {
            LorrovexWriteOperationApplier.Apply(op, state);
        }

        state.LastCommittedSequence = sequence;
        return 1;
    }

    /// <summary>
    /// Wraps a JsonException as JournalInvalidJson with the line's context, keeping the original as
    /// inner exception.
    /// </summary>
    private static LorrovexJournalWireRecord DeserializeJournalRecord(
        ReadOnlyMemory<byte> line,
        string databaseFilePath,
        int journalLineNumber)
    {
        LorrovexJournalWireRecord? record;
        try
        {
            record = JsonSerializer.Deserialize<LorrovexJournalWireRecord>(line.Span, LorrovexJournalLineCodec.WireOptions);
        }
        catch (JsonException ex)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalInvalidJson,
                "Invalid journal line JSON.",
                ex,
                JournalLineFailure(databaseFilePath, journalLineNumber, line));
        }

        // A line holding the JSON literal null deserializes without error to null, which is
        // reported as corruption.
        if (record is null)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "Journal line deserialized to null.",
                JournalLineFailure(databaseFilePath, journalLineNumber, line));
        }

        return record;
    }

    /// <summary>
    /// Rejects a magic string that differs by ordinal comparison (JournalCorrupt) and any
    /// formatVersion other than 1 (JournalUnsupportedFormatVersion); the magic is checked first.
    /// </summary>
    private static void AssertJournalRecordShape(
        LorrovexJournalWireRecord record,
        string databaseFilePath,
        int journalLineNumber,
        ReadOnlyMemory<byte> line)
    {
        if (!string.Equals(record.LorrovexJournalMagic, "MISHJ1", StringComparison.Ordinal))
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalCorrupt,
                "Invalid or missing journal magic.",
                JournalLineFailure(databaseFilePath, journalLineNumber, line));
        }

        if (record.FormatVersion != 1)
        {
            throw new LorrovexPersistenceException(
                LorrovexPersistenceErrorCode.JournalUnsupportedFormatVersion,
                $"Unsupported journal formatVersion: {record.FormatVersion}.",
                JournalLineFailure(databaseFilePath, journalLineNumber, line));
        }
    }

    /// <summary>
    /// The codec raises the CRC failure without the line bytes, so it is rethrown here with a line
    /// preview added.
    /// </summary>
    private static void VerifyJournalCrc(
        LorrovexJournalWireRecord record,
        string databaseFilePath,
        int journalLineNumber,
        ReadOnlyMemory<byte> line)
    {
        try
        {
            LorrovexJournalLineCodec.VerifyLineIntegrityCrc(record, databaseFilePath, journalLineNumber);
        }
        catch (LorrovexPersistenceException ex)
        {
            throw WithJournalLinePreview(ex, line);
        }
    }

    /// <summary>
    /// Operation parse failures get the line preview added; the parsed operations are then applied
    /// to the shared state in list order.
    /// </summary>
    private static void ApplyJournalOperations(
        LorrovexJournalWireRecord record,
        string databaseFilePath,
        int journalLineNumber,
        ReadOnlyMemory<byte> line,
        LorrovexInMemoryDatabaseState state)
    {
        IReadOnlyList<LorrovexWriteOperation> operations;
        try
        {
            operations = LorrovexJournalLineCodec.ParseOperations(record, databaseFilePath, journalLineNumber);
        }
        catch (LorrovexPersistenceException ex)
        {
            throw WithJournalLinePreview(ex, line);
        }

        foreach (var op in operations)
        {
            LorrovexWriteOperationApplier.Apply(op, state);
        }
    }

    /// <summary>
    /// Builds the JournalReplay failure context: the UTF-8 preview is capped at DefaultMaxChars and
    /// the hex prefix is formatted with a limit of 48, while the operation index and sequences are
    /// optional.
    /// </summary>
    private static LorrovexPersistenceFailureContext JournalLineFailure(
        string databaseFilePath,
        int journalLineNumber,
        ReadOnlyMemory<byte> lineUtf8,
        int? journalOperationIndex = null,
        ulong? expectedSequence = null,
        ulong? foundSequence = null) =>
        new(
            LorrovexPersistenceStage.JournalReplay,
            DatabaseFilePath: databaseFilePath,
            JournalLineNumber: journalLineNumber,
            ExpectedSequence: expectedSequence,
            FoundSequence: foundSequence,
            JournalOperationIndex: journalOperationIndex,
            JournalLineUtf8Preview: LorrovexJournalLinePreview.FromUtf8Line(lineUtf8.Span, LorrovexJournalLinePreview.DefaultMaxChars),
            JournalLineHexPrefix: LorrovexJournalLineHexPrefix.Format(lineUtf8.Span, 48));

    /// <summary>
    /// Returns the exception unchanged when it has no failure context or both preview fields are
    /// already filled; otherwise it computes the missing ones from the line with the formatters'
    /// default limits.
    /// </summary>
    private static LorrovexPersistenceException WithJournalLinePreview(
        LorrovexPersistenceException ex,
        ReadOnlyMemory<byte> lineUtf8)
    {
        if (ex.FailureContext is not { } ctx)
        {
            return ex;
        }

        if (!string.IsNullOrEmpty(ctx.JournalLineUtf8Preview) &&
            !string.IsNullOrEmpty(ctx.JournalLineHexPrefix))
        {
            return ex;
        }

        var utf8Preview = string.IsNullOrEmpty(ctx.JournalLineUtf8Preview)
            ? LorrovexJournalLinePreview.FromUtf8Line(lineUtf8.Span)
            : null;
        var hexPrefix = string.IsNullOrEmpty(ctx.JournalLineHexPrefix)
            ? LorrovexJournalLineHexPrefix.Format(lineUtf8.Span)
            : null;

        if (utf8Preview is null && hexPrefix is null)
        {
            return ex;
        }

        // The record "with" copy keeps every other context field, and "??" replaces only fields
        // that are null.
        var enriched = ctx with
        {
            JournalLineUtf8Preview = ctx.JournalLineUtf8Preview ?? utf8Preview,
            JournalLineHexPrefix = ctx.JournalLineHexPrefix ?? hexPrefix
        };

        // Rebuilds the exception around the enriched context, carrying over the error code, the
        // message and the inner exception when there is one.
        return ex.InnerException is null
            ? new LorrovexPersistenceException(ex.ErrorCode, ex.Message, enriched)
            : new LorrovexPersistenceException(ex.ErrorCode, ex.Message, ex.InnerException, enriched);
    }

    /// <summary>
    /// Returns the number of journal lines applied; a missing or zero-length journal returns 0 and
    /// leaves the state untouched. The whole file is read into memory before replay.
    /// </summary>
    public static async Task<int> ApplyPendingJournalAsync(
        IAsyncFileAccessPort files,
        string databaseFilePath,
        LorrovexInMemoryDatabaseState state,
        CancellationToken cancellationToken = default)
    {

        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(databaseFilePath);
        ArgumentNullException.ThrowIfNull(state);

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);
        if (!await files.FileExistsAsync(journalPath, cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        var journal = await files.ReadAllBytesAsync(journalPath, cancellationToken).ConfigureAwait(false);
        if (journal.Length == 0)
        {
            return 0;
        }

        return ReplayPendingLines(
            LorrovexJournalSidecarMetrics.SplitUtf8LinesToList(journal),
            databaseFilePath,
            state,
            cancellationToken);
    }

    /// <summary>
    /// Synchronous twin of ApplyPendingJournalAsync with the same checks, replaying without a
    /// cancellation token.
    /// </summary>
    public static int ApplyPendingJournal(
        IFileAccessPort files,
        string databaseFilePath,
        LorrovexInMemoryDatabaseState state)
    {

        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(databaseFilePath);
        ArgumentNullException.ThrowIfNull(state);

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);
        if (!files.FileExists(journalPath))
        {
            return 0;
        }

        var journal = files.ReadAllBytes(journalPath);
        if (journal.Length == 0)
        {
            return 0;
        }

        return ReplayPendingLines(
            LorrovexJournalSidecarMetrics.SplitUtf8LinesToList(journal),
            databaseFilePath,
            state,
            CancellationToken.None);
    }

    private static int ReplayPendingLines(
        IReadOnlyList<ReadOnlyMemory<byte>> lines,
        string databaseFilePath,
        LorrovexInMemoryDatabaseState state,
        CancellationToken cancellationToken)
    {
        // The threshold counts all lines, blank ones included; below 32 lines the sequential path
        // avoids parallel setup, and both paths apply the same rules in file order.
        if (lines.Count >= 32)
        {
            return ReplayPendingLinesParallelDecode(lines, databaseFilePath, state, cancellationToken);
        }

        var replayed = 0;
        var journalLineNumber = 0;
        foreach (var line in lines)
        {
            replayed += ProcessRecoveryLine(
                line,
                databaseFilePath,
                ref journalLineNumber,
                state,
                cancellationToken);
        }

        return replayed;
    }

    /// <summary>
    /// Works in two phases: every line is decoded independently in parallel, then lines are applied
    /// one at a time in file order, since sequence checks and state mutation depend on the previous
    /// line.
    /// </summary>
    private static int ReplayPendingLinesParallelDecode(
        IReadOnlyList<ReadOnlyMemory<byte>> lines,
        string databaseFilePath,
        LorrovexInMemoryDatabaseState state,
        CancellationToken cancellationToken)
    {

        // Assign non-empty line numbers in file order up front.
        var nonEmptyLineNumbers = new int[lines.Count];
        // Precomputed so that decode errors raised on worker threads report the same non-empty
        // line numbers as the sequential path; blank lines keep 0.
        var nonEmptyIndex = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].Length != 0)
            {
                nonEmptyIndex++;
                nonEmptyLineNumbers[i] = nonEmptyIndex;
            }
        }

        // Decode in parallel (JSON + CRC + binary parse)
        var decoded = new DecodedRecoveryLine[lines.Count];
        try
        {
            // Each iteration writes only its own slot of decoded, so the workers share no mutable
            // state. A cancelled token makes Parallel.For throw OperationCanceledException, which
            // the catch below does not handle.
            Parallel.For(
                0,
                lines.Count,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount,
                    CancellationToken = cancellationToken
                },
                i =>
                {
                    var line = lines[i];
                    if (line.Length == 0)
                    {
                        decoded[i] = DecodedRecoveryLine.Empty;
                        return;
                    }

                    decoded[i] = DecodeRecoveryLine(line, databaseFilePath, nonEmptyLineNumbers[i]);
                });
        }
        catch (AggregateException ex)
        {
            // Rethrows the first inner exception with its original stack, so callers see a
            // LorrovexPersistenceException rather than an AggregateException. The other failures
            // are dropped.
            ExceptionDispatchInfo.Throw(ex.Flatten().InnerExceptions[0]);
        }

        // Apply sequentially in file order (gap validation + mutation).
        var replayed = 0;
        var journalLineNumber = 0;
        // Blank slots are skipped without advancing the counter, so journalLineNumber here matches
        // nonEmptyLineNumbers from the decode phase.
        for (var i = 0; i < decoded.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = decoded[i];
            if (item.IsEmpty)
            {
                continue;
            }

            journalLineNumber++;
            replayed += ApplyDecodedRecoveryLine(item, databaseFilePath, journalLineNumber, state);
        }

        return replayed;
    }

    /// <summary>
    /// Runs on worker threads and touches no state. Binary lines get their sequence and operations
    /// parsed; JSON lines are deserialized and checked for shape and CRC, and their operations are
    /// parsed later when applied.
    /// </summary>
    private static DecodedRecoveryLine DecodeRecoveryLine(
        ReadOnlyMemory<byte> line,
        string databaseFilePath,
        int lineNumberHint)
    {
        if (LorrovexBinaryJournalLineCodec.IsBinaryLine(line.Span))
        {
            var sequence = LorrovexBinaryJournalLineCodec.ReadSequence(line, databaseFilePath, lineNumberHint);
            var operations = LorrovexBinaryJournalLineCodec.ParseOperations(line, databaseFilePath, lineNumberHint);
            return new DecodedRecoveryLine
            {
                Line = line,
                Sequence = sequence,
                Operations = operations
            };
        }

        var record = DeserializeJournalRecord(line, databaseFilePath, lineNumberHint);
        AssertJournalRecordShape(record, databaseFilePath, lineNumberHint, line);
        VerifyJournalCrc(record, databaseFilePath, lineNumberHint, line);
        return new DecodedRecoveryLine
        {
            Line = line,
            Sequence = record.Sequence,
            Record = record
        };
    }
}
