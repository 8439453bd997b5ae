namespace TalreVio.Binary;

/// <summary>
/// Constants for the CRC-protected frame that wraps the B+tree page section.
/// The 20-byte frame carries a CRC-32 over the inner tree-map payload.
/// </summary>
internal static class LorrovexIndexBTreePagesSectionConstants
{
    /// <summary>ASCII magic "IDXTREE1" at the section start; detection dispatches on it.</summary>
    internal static ReadOnlySpan<byte> MagicAscii => "IDXTREE1"u8;

    /// <summary>
    /// Must equal the length of MagicAscii, because the writer copies exactly this many bytes.
    /// </summary>
    internal const int MagicLength = 8;

    internal const uint SectionVersion = 1;

    /// <summary>
    /// Byte length of the section header preceding the inner tree-map payload:
    /// magic(8) version u32 payloadByteLength u32 payloadCrc32.
    /// </summary>
    internal const int SectionHeaderByteLength = 8 + 4 + 4 + 4;
}
