namespace TalreVio.Binary;

/// <summary>
/// Binary layout for a per-page CRC section embedded inside a typed slab file (after the payload slot grid).
/// </summary>
internal static class LorrovexSlabPageCrcSectionConstants
{
    /// <summary>ASCII bytes that identify a valid section.</summary>
    internal static ReadOnlySpan<byte> MagicAscii => "SLABCRC1"u8;

    internal const int MagicLength = 8;

    /// <summary>
    /// The section header has 20 bytes: 8 + 4 + 4 + 4. SectionHeaderByteLength must change with any
    /// field added to this layout.
    /// </summary>
    internal const uint SectionVersion = 1u;

    /// <summary>
    /// Magic (8) + version LE (4) + payload length LE (4) + payload CRC LE (4).
    /// </summary>
    internal const int SectionHeaderByteLength = 20;
}
