using System.Collections.Immutable;
using TalreVio.Buffers;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Streams rows from a slab v1 or v2 checkpoint image without materializing the whole persisted table.
/// Obtain a fresh cursor from <see cref="LorrovexEngine.TryOpenSlabRowCursor"/> for each pass, dispose when finished,
/// and always move with <see cref="TryMoveTo"/> before reading row accessors.
/// </summary>
public interface ILorrovexSlabRowCursor : IDisposable
{
    LorrovexTypeDescriptor RowType { get; }

    /// <summary>
    /// With RowCount 0, no index lies in [0, RowCount), so every TryMoveTo returns false.
    /// </summary>
    ulong RowCount { get; }

    int RowByteLength { get; }

    int CurrentRowPayloadLength { get; }

    /// <summary>
    /// Advances to <paramref name="rowIndex"/> when it is in the half-open interval <c>[0, RowCount)</c>.
    /// Returns <see langword="false"/> when positioning fails or the index is out of range.
    /// </summary>
    bool TryMoveTo(ulong rowIndex);

    /// <summary>
    /// Meaningful only after a TryMoveTo that returned true.
    /// </summary>
    ReadOnlySpan<byte> CurrentRowBytes { get; }

    ImmutableArray<LorrovexCellValue> CurrentCells { get; }

    ReadOnlySpan<int> CurrentInt32Cells { get; }
}
