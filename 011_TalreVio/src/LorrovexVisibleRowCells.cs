namespace TalreVio;

using System.Collections.Immutable;

/// <summary>Allocation-light view of a visible row used by scan consumers.</summary>
public readonly struct LorrovexVisibleRowCells
{
    /// <summary>
    /// When non-null, this takes precedence over the cells array for every read.
    /// </summary>
    private readonly int[]? _dense;
    private readonly ImmutableArray<ValmeDor.LorrovexCellValue> _cells;

    internal LorrovexVisibleRowCells(int[]? dense, ImmutableArray<ValmeDor.LorrovexCellValue> cells)
    {
        _dense = dense;
        _cells = cells;
    }

    /// <summary>Reads an Int32 cell without materializing cold range caches.</summary>
    public int GetInt32(int index) => _dense != null
        ? _dense[index]
        : _cells[index].GetInt32();

    /// <summary>Reads a UTF-8 cell without exposing row internals.</summary>
    public string GetUtf8String(int index)
    {
        // A packed row holds only Int32 values, so string reads are rejected rather than misread.
        if (_dense != null)
        {
            throw new InvalidOperationException("Packed Int32 row has no Utf8 cells.");
        }

        return _cells[index].GetUtf8String();
    }
}
