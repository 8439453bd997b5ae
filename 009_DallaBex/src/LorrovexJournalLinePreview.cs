/*
 * Turns a raw journal line into a trimmed, single-line string of at most maxChars characters, or
 * null when nothing printable is left.
 */
using System.Text;

namespace DallaBex;

/// <summary>Short UTF-8 line preview for journal inventory/replay diagnostics.</summary>
internal static class LorrovexJournalLinePreview
{
    internal const int DefaultMaxChars = 160;

    internal static string? FromUtf8Line(ReadOnlySpan<byte> utf8, int maxChars = DefaultMaxChars)
    {
        if (utf8.Length == 0 || maxChars <= 0)
            return null;
        var s = Encoding.UTF8.GetString(utf8);
        if (s.Length == 0)
            return null;

        var sb = new StringBuilder(Math.Min(maxChars + 8, s.Length + 8));
        for (var i = 0; i < s.Length && sb.Length < maxChars; i++)
        {
            var c = s[i];
            // Semicolons, brackets and control characters other than tab become spaces; for
            // example "a;b\n" becomes "a b " and then "a b" after trimming.
            if (c is ';' or '[' or ']')
                sb.Append(' ');
            else if (char.IsControl(c) && c != '\t')
                sb.Append(' ');
            else
                sb.Append(c);
        }

        var trimmed = sb.ToString().Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
