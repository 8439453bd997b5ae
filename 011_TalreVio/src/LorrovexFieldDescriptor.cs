namespace TalreVio;

/// <summary>
/// Immutable field metadata carried by a block-relative format descriptor.
/// </summary>
/// <param name="NameUtf8">Field name.</param>
/// <param name="WireType">Declared logical wire type for the column.</param>
/// <param name="Flags">Per-field policy bits.</param>
/// <param name="Ordinal">Zero-based column index.</param>
public sealed record LorrovexFieldDescriptor(
    string NameUtf8,
    ValmeDorType WireType,
    LorrovexFieldFlags Flags,
    ushort Ordinal);
