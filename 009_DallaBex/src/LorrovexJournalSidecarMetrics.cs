/*
 * Counts the non-empty records in a database's journal sidecar file. CountJournalSidecarLines
 * resolves the journal path and reads all of its bytes, then passes them to SplitUtf8LinesToList.
 * That method first tries to unwrap a paged journal into a record stream. It then walks the
 * records in turn, measuring binary records with the binary line codec and cutting text records at
 * newline bytes. CountNonEmptyLines counts the slices that have at least one byte.
 */
using DallaBex.IO;

namespace DallaBex;

public static class LorrovexJournalSidecarMetrics
{
    public static int CountJournalSidecarLines(IFileAccessPort files, string databaseFilePath)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(databaseFilePath);

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);

        // A missing journal gives 0 through both the existence check and the FileNotFoundException
        // handler, so a file removed between the check and the read also counts as empty.
        try
        {
            if (!files.FileExists(journalPath))
            {
                return 0;
            }

            var raw = files.ReadAllBytes(journalPath);
            var lines = SplitUtf8LinesToList(raw);

            return CountNonEmptyLines(lines);
        }
        catch (FileNotFoundException)
        {
            return 0;
        }
    }

    internal static int CountNonEmptyLines(IReadOnlyList<ReadOnlyMemory<byte>> lines)
    {
        var count = 0;

        foreach (var line in lines)
        {
            if (line.Length > 0)
            {
                count += 1;
            }
        }

        return count;
    }

    internal static List<ReadOnlyMemory<byte>> SplitUtf8LinesToList(ReadOnlyMemory<byte> utf8)
    {
        // When the bytes decode as a paged journal, the decoded record stream replaces the input
        // and is what gets split.
        var json = LorrovexPagedWal.TryDecodeToRecordStream(utf8.Span);

        if (json != null)
        {
            utf8 = json;
        }

        var lines = new List<ReadOnlyMemory<byte>>();
        var span = utf8.Span;
        var start = 0;

        while (start < span.Length)
        {
            var remaining = span[start..];

            if (LorrovexBinaryJournalLineCodec.IsBinaryLine(remaining))
            {
                // If a binary record cannot be measured, splitting stops and the whole rest of the
                // buffer becomes one final slice.
                if (!LorrovexBinaryJournalLineCodec.TryMeasureLine(remaining, out var binaryLength))
                {
                    lines.Add(utf8[start..]);
                    break;
                }

                // A trailing 0x0A inside the measured record is left out of the slice but still
                // stepped over. For example, a measured length of 10 ending in 0x0A gives a 9-byte
                // slice and moves start on by 10.
                var binaryPayloadLen = binaryLength > 0 && remaining[binaryLength - 1] == 0x0A
                    ? binaryLength - 1
                    : binaryLength;

                lines.Add(utf8.Slice(start, binaryPayloadLen));
                start += binaryLength;
                continue;
            }

            var nl = remaining.IndexOf((byte)'\n');

            if (nl < 0)
            {
                // Text after the last newline becomes the final slice. Two newlines in a row give
                // a zero-length slice, which CountNonEmptyLines then ignores.
                lines.Add(utf8[start..]);
                break;
            }

            lines.Add(utf8.Slice(start, nl));
            start += nl + 1;
        }

        return lines;
    }
}
