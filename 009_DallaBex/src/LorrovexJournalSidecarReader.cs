/*
 * Reads a database's journal sidecar as UTF-8 text lines, or copies its raw bytes to another file.
 * Both entry points derive the journal path from the database path and handle a missing journal
 * before reading. They turn any exception raised while reading or writing into a failure result
 * instead of throwing, so only null arguments throw. The lines are split purely on newline bytes.
 */
using System.Diagnostics.CodeAnalysis;
using DallaBex.IO;

namespace DallaBex;

public static class LorrovexJournalSidecarReader
{
    public static LorrovexJournalSidecarReadResult TryReadUtf8Lines(
        string databaseFilePath,
        IFileAccessPort fileAccess)
    {
        ArgumentNullException.ThrowIfNull(databaseFilePath);
        ArgumentNullException.ThrowIfNull(fileAccess);

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);

        // A missing journal is a success with no lines here, while TryExportJournalSidecarToFile
        // reports the same case as a failure.
        if (!fileAccess.FileExists(journalPath))
        {
            return new LorrovexJournalSidecarReadResult(true, Array.Empty<string>(), null);
        }

        try
        {
            var raw = fileAccess.ReadAllBytes(journalPath);

            // An empty file gives an empty line list rather than one empty string.
            if (raw.Length == 0)
            {
                return new LorrovexJournalSidecarReadResult(true, Array.Empty<string>(), null);
            }

            var lines = SplitUtf8LinesToStrings(raw);

            return new LorrovexJournalSidecarReadResult(true, lines, null);
        }
        catch (Exception ex)
        {
            // The error message is kept and Lines is null, so callers must check Success before
            // using Lines.
            return new LorrovexJournalSidecarReadResult(false, null, ex.Message);
        }
    }

    public static bool TryExportJournalSidecarToFile(
        string databaseFilePath,
        string destinationPath,
        IFileAccessPort fileAccess,
        [NotNullWhen(false)] out string? errorMessage)
    {
        ArgumentNullException.ThrowIfNull(databaseFilePath);
        ArgumentNullException.ThrowIfNull(destinationPath);
        ArgumentNullException.ThrowIfNull(fileAccess);

        var journalPath = LorrovexJournalPaths.GetJournalPath(databaseFilePath);

        if (!fileAccess.FileExists(journalPath))
        {
            errorMessage = "Journal sidecar does not exist.";
            return false;
        }

        try
        {
            var raw = fileAccess.ReadAllBytes(journalPath);
            // The bytes are copied unchanged, with no parsing or validation, through the port's
            // WriteAllBytesAtomic.
            fileAccess.WriteAllBytesAtomic(destinationPath, raw);
            errorMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Each '\n' ends a line and any text after the last '\n' becomes one more line, while '\r'
    /// stays in the text. For example, "a\n\nb" gives "a", "" and "b", and "a\n" gives only "a".
    /// </summary>
    private static List<string> SplitUtf8LinesToStrings(byte[] raw)
    {
        var lines = new List<string>();
        var span = raw.AsSpan();
        var start = 0;

        for (var i = 0; i < span.Length; i++)
        {
            if (span[i] != (byte)'\n')
            {
                continue;
            }

            lines.Add(System.Text.Encoding.UTF8.GetString(span.Slice(start, i - start)));
            start = i + 1;
        }

        if (start < span.Length)
        {
            lines.Add(System.Text.Encoding.UTF8.GetString(span.Slice(start)));
        }

        return lines;
    }
}
