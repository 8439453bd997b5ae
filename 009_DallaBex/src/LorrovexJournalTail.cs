/*
 * Cuts an incomplete trailing record off a journal file that is not paged. TrimPartialTail reads
 * the whole file and leaves paged files untouched. It asks CompletePrefix how many leading bytes
 * hold whole records, then truncates the file to that length only when it is shorter than the
 * file.
 */
namespace DallaBex;

public static class LorrovexJournalTail
{
    /// <summary>
    /// Truncates a partial final line (no trailing newline) after a crash or kill during Journal append.
    /// </summary>
    public static void TrimPartialTail(string journalPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(journalPath);

        if (!File.Exists(journalPath))
        {
            return;
        }

        var raw = File.ReadAllBytes(journalPath);

        if (LorrovexPagedWal.LooksPaged(raw))
        {
            return;
        }

        var completePrefixLength = CompletePrefix(raw);

        if (completePrefixLength >= raw.Length)
        {
            return;
        }

        // FileShare.ReadWrite lets other open handles on the journal remain while it is shortened,
        // and the flush to disk makes the new length durable.
        using var stream = new FileStream(journalPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);

        stream.SetLength(completePrefixLength);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Walks records the same way the sidecar splitter does, but returns the offset where the first
    /// incomplete record starts. A binary record must measure with a positive length, because a
    /// zero length would never advance the position. A text record must end in '\n'. For example,
    /// "x\ny" gives 2, so "y" is cut.
    /// </summary>
    private static int CompletePrefix(ReadOnlySpan<byte> span)
    {
        var position = 0;

        while (position < span.Length)
        {
            var remaining = span[position..];

            if (LorrovexBinaryJournalLineCodec.IsBinaryLine(remaining))
            {
                if (!LorrovexBinaryJournalLineCodec.TryMeasureLine(remaining, out var length) || length == 0)
                {
                    return position;
                }

                position += length;
                continue;
            }

            var nl = remaining.IndexOf((byte)'\n');

            if (nl < 0)
            {
                return position;
            }

            position += nl + 1;
        }

        return position;
    }
}
