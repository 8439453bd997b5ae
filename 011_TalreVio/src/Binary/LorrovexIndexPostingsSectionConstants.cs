namespace TalreVio.Binary;

/// <summary>
/// Constants for the index postings section of a primary file.
/// </summary>
internal static class LorrovexIndexPostingsSectionConstants
{
    /// <summary>ASCII magic "IDXPOST1" at the postings section start.</summary>
    internal static ReadOnlySpan<byte> MagicAscii => "IDXPOST1"u8;

    /// <summary>
    /// Must equal the length of MagicAscii.
    /// </summary>
    internal const int MagicLength = 8;

    internal const uint SectionVersion = 1;

    /// <summary>
    /// Byte length of the postings section header.
    /// </summary>
    internal const int SectionHeaderByteLength = 8 + 4 + 4 + 4;
}
