namespace TalreVio;

/// <summary>
/// Backed by ushort and stored in the header's SlabCompressionKind slot at offset 100. None = 0 is
/// the default.
/// </summary>
public enum LorrovexSlabCompressionKind : ushort
{
    None = 0,

    /// <summary>Independently decompressible blob segments (Brotli) for bounded host RAM; not one monolithic compressed slab body.</summary>
    BrotliSegment = 1,
}
