/*
 * Turns an optional persistence failure context into a bracketed suffix for an error message, or
 * into an empty string when there is nothing to report. FormatSupplement checks for the empty case
 * first. It then writes the structured fields and the journal line previews in a fixed order.
 * Every part goes through AppendPart, and the parts share one first flag, so they are joined by
 * semicolons with none at the front.
 */
using System.Globalization;
using System.Text;

namespace DallaBex;

public static class LorrovexPersistenceFailureContextFormatter
{
    public static string FormatSupplement(LorrovexPersistenceFailureContext? context)
    {
        if (!context.HasValue)
        {
            return string.Empty;
        }

        var c = context.Value;
        // A context whose fields are all unset gives an empty string rather than a bare " []".
        if (IsSupplementEmpty(c))
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        // The result begins with a space and a bracket: a context with only a line number of 7 and
        // sequences 5 and 6 gives " [journalLine=7;expectedSeq=5,foundSeq=6]".
        sb.Append(" [");
        var first = true;
        AppendStructuredParts(sb, c, ref first);
        AppendPreviewParts(sb, c, ref first);
        sb.Append(']');
        return sb.ToString();
    }

    private static bool IsSupplementEmpty(LorrovexPersistenceFailureContext c)
    {
        return c.Stage == LorrovexPersistenceStage.Unknown
            && c.DatabaseFilePath == null
            && !c.JournalLineNumber.HasValue
            && !c.ExpectedSequence.HasValue
            && !c.FoundSequence.HasValue
            && !c.JournalOperationIndex.HasValue
            && string.IsNullOrEmpty(c.JournalLineUtf8Preview)
            && string.IsNullOrEmpty(c.JournalLineHexPrefix);
    }

    private static void AppendStructuredParts(StringBuilder sb, LorrovexPersistenceFailureContext c, ref bool first)
    {
        if (c.Stage != LorrovexPersistenceStage.Unknown)
        {
            AppendPart(sb, ref first, "stage=" + c.Stage);
        }

        if (!string.IsNullOrEmpty(c.DatabaseFilePath))
        {
            // Only the file name is shown, so "/data/main.db" becomes file=main.db.
            AppendPart(
                sb,
                ref first,
                "file=" + Path.GetFileName(c.DatabaseFilePath)!);
        }

        if (c.JournalLineNumber.HasValue)
        {
            AppendPart(
                sb,
                ref first,
                "journalLine=" + c.JournalLineNumber.Value.ToString(CultureInfo.InvariantCulture));
        }

        // When both sequences are set, they share one part and are separated by a comma, not a
        // semicolon, as in expectedSeq=5,foundSeq=6. Either one alone gets its own part.
        if (c.ExpectedSequence.HasValue && c.FoundSequence.HasValue)
        {
            AppendPart(
                sb,
                ref first,
                "expectedSeq=" + c.ExpectedSequence.Value.ToString(CultureInfo.InvariantCulture)
                                 + ",foundSeq=" + c.FoundSequence.Value.ToString(CultureInfo.InvariantCulture));
        }
        else if (c.ExpectedSequence.HasValue)
        {
            AppendPart(
                sb,
                ref first,
                "expectedSeq=" + c.ExpectedSequence.Value.ToString(CultureInfo.InvariantCulture));
        }
        else if (c.FoundSequence.HasValue)
        {
            AppendPart(
                sb,
                ref first,
                "foundSeq=" + c.FoundSequence.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (c.JournalOperationIndex.HasValue)
        {
            AppendPart(
                sb,
                ref first,
                "journalOp=" + c.JournalOperationIndex.Value.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void AppendPreviewParts(StringBuilder sb, LorrovexPersistenceFailureContext c, ref bool first)
    {
        if (!string.IsNullOrEmpty(c.JournalLineUtf8Preview))
        {
            var preview = c.JournalLineUtf8Preview;
            // A preview over 120 characters is cut to its first 120 characters plus "...", so a
            // 130-character line shows 123 characters. The hex prefix below is cut the same way at
            // 80.
            if (preview.Length > 120)
            {
                preview = preview[..120] + "...";
            }

            AppendPart(sb, ref first, "linePreview=" + preview);
        }

        if (!string.IsNullOrEmpty(c.JournalLineHexPrefix))
        {
            var hex = c.JournalLineHexPrefix;
            if (hex.Length > 80)
            {
                hex = hex[..80] + "...";
            }

            AppendPart(sb, ref first, "lineHex=" + hex);
        }
    }

    private static void AppendPart(StringBuilder sb, ref bool first, string part)
    {
        // Every part after the first is preceded by a semicolon. The caller's ref flag carries
        // this state across both append helpers.
        if (!first)
        {
            sb.Append(';');
        }

        sb.Append(part);
        first = false;
    }
}
