namespace TalreVio;

/// <summary>
/// The two bytes of 0x0102 differ, so a read with swapped byte order does not compare equal to this
/// probe.
/// </summary>
public static class LorrovexEndianness
{
    /// <summary>Little-endian probe written into headers when slab encoding is binary LE.</summary>
    public const ushort LittleEndianPayload = 0x0102;
}
