/*
 * Routes write-ahead-log appends through whichever inner ports are present, first sealing the
 * bytes into a length-prefixed MJEN frame when the write is for the journal. Both append methods
 * build the payload once and prefer the group-commit journal port, which takes the durability flag
 * itself. Otherwise they append through the plain port and then, if durability was asked for and a
 * random-access write port exists, flush it. The async variant also prefers an async append port
 * over the synchronous one. The sealed-line helpers always seal and pass the frame to an append
 * delegate supplied by the caller.
 */
using DallaBex.IO;

namespace DallaBex.Security;

/// <summary>
/// Journal append helpers that optionally wrap each WAL line with an MJEN frame before
/// delegating to an inner <see cref="IFileAccessPort"/> (at-rest encryption).
/// </summary>
internal static class AtRestEncryptingJournalIo
{
    /// <summary>
    /// Non-journal data is copied unchanged into a new array. Journal data becomes one frame made
    /// of a 4-byte length prefix, the MJEN marker and the sealed bytes, and this needs a context.
    /// </summary>
    internal static ReadOnlyMemory<byte> SealIfJournal(
        ReadOnlySpan<byte> data,
        LorrovexAtRestEncryptionContext? context,
        bool isJournal) =>
        isJournal
            ? LorrovexAtRestEncryptionCodec.AppendEncryptedJournalFrame(data, context!)
            : data.ToArray();

    internal static void AppendWithDurability(
        IFileAccessPort inner,
        IJournalGroupCommitFileAccess? innerJournal,
        IRandomAccessWritePort? innerWrite,
        LorrovexAtRestEncryptionContext? context,
        string journalPath,
        ReadOnlyMemory<byte> data,
        bool durableFlush,
        bool isJournal)
    {
        ReadOnlyMemory<byte> payload = SealIfJournal(data.Span, context, isJournal);
        if (innerJournal is not null)
        {
            innerJournal.AppendJournalWithDurability(journalPath, payload, durableFlush);
            return;
        }

        inner.AppendAllBytes(journalPath, payload);
        // When no write port is given, the durable flag has no effect on this path.
        if (durableFlush && innerWrite is not null)
            innerWrite.FlushDataDurable(journalPath);
    }

    internal static async Task AppendWithDurabilityAsync(
        IFileAccessPort inner,
        IAsyncFileAccessPort? innerAsync,
        IJournalGroupCommitFileAccess? innerJournal,
        IRandomAccessWritePort? innerWrite,
        LorrovexAtRestEncryptionContext? context,
        string journalPath,
        ReadOnlyMemory<byte> data,
        bool durableFlush,
        bool isJournal,
        CancellationToken cancellationToken)
    {
        ReadOnlyMemory<byte> payload = SealIfJournal(data.Span, context, isJournal);
        if (innerJournal is not null)
        {
            await innerJournal
                .AppendJournalWithDurabilityAsync(journalPath, payload, durableFlush, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (innerAsync is not null)
            await innerAsync.AppendAllBytesAsync(journalPath, payload, cancellationToken).ConfigureAwait(false);
        else
            inner.AppendAllBytes(journalPath, payload);

        // This flush is synchronous even on the async path, and it runs only after the append has
        // finished.
        if (durableFlush && innerWrite is not null)
            innerWrite.FlushDataDurable(journalPath);
    }

    /// <summary>
    /// Appends one MJEN-sealed journal frame through a single inner append.
    /// </summary>
    internal static void AppendSealedLine(
        Action<string, ReadOnlyMemory<byte>> append,
        LorrovexAtRestEncryptionContext context,
        string path,
        ReadOnlySpan<byte> cleartextLine)
    {
        byte[] sealedBytes = LorrovexAtRestEncryptionCodec.AppendEncryptedJournalFrame(cleartextLine, context);
        append(path, sealedBytes);
    }

    internal static Task AppendSealedLineAsync(
        Func<string, ReadOnlyMemory<byte>, CancellationToken, Task> appendAsync,
        LorrovexAtRestEncryptionContext context,
        string path,
        ReadOnlyMemory<byte> cleartextLine,
        CancellationToken cancellationToken)
    {
        byte[] sealedBytes = LorrovexAtRestEncryptionCodec.AppendEncryptedJournalFrame(cleartextLine.Span, context);
        // The delegate's task is returned as it is, so sealing runs before the call and any append
        // failure shows up when the caller awaits it.
        return appendAsync(path, sealedBytes, cancellationToken);
    }
}
