namespace TalreVio;

/// <summary>
/// Backed by ushort to fit the two bytes at header offset 30, before the schema offset at 32. None
/// = 0 is the default.
/// </summary>
public enum LorrovexDataLayoutKind : ushort
{
    None = 0,

    /// <summary>Raw binary row slab (uncompressed, aligned rows).</summary>
    SlabV1 = 1,

    /// <summary>
    /// Framed slab: self-describing type table, column-major fixed-section storage, compressed blobs in segment frames.
    /// </summary>
    SlabV2 = 2,
}
