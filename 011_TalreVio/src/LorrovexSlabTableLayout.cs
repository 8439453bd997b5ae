/*
 * Immutable value holding a slab table's type, row geometry and data offsets.
 */
using System.Collections.Immutable;

namespace TalreVio;

internal readonly record struct LorrovexSlabTableLayout(
    LorrovexTypeDescriptor Type,
    long DataRegionStartOffset,
    ulong RowCount,
    int RowByteLength,
    LorrovexDataLayoutKind LayoutKind,
    ImmutableArray<long> SlabV2LengthPrefixOffsets)
{
    /// <summary>
    /// Row data begins eight bytes after the data region start.
    /// </summary>
    internal long RowDataOffset => DataRegionStartOffset + 8;
}
