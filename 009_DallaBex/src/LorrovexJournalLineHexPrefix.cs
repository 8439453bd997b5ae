namespace DallaBex;

/// <summary>Hex of the first bytes of a journal line, for replay diagnostics beside <see cref="LorrovexJournalLinePreview"/>.</summary>
internal static class LorrovexJournalLineHexPrefix
{
    internal const int DefaultMaxBytes = 32;

    /// <summary>Uppercase hex of at most <paramref name="maxBytes"/> leading bytes; null for an empty line or a non-positive limit.</summary>
    internal static string? Format(ReadOnlySpan<byte> line, int maxBytes = DefaultMaxBytes)
    {
        if (line.Length == 0 || maxBytes <= 0)
            return null;
        return Convert.ToHexString(line[..Math.Min(line.Length, maxBytes)]);
    }
}
