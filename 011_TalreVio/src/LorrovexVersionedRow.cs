namespace TalreVio;

using System.Collections.Immutable;
using System.Runtime.InteropServices;
using ValmeDor;

internal sealed record LorrovexVersionedRow(
    string LogicalTypeName,
    ImmutableArray<LorrovexCellValue> Cells,
    ulong Xmin,
    ulong Xmax,
    LorrovexDeferredSlabRowRef? DeferredSlab = null,
    int InlineInt32ValOverlay = LorrovexVersionedRow.NoInlineInt32ValOverlay,
    int[]? Int32DenseCells = null)
{
    /// <summary>Sentinel: no dense slab value patch; <see cref="Cells"/> hold genuine values.</summary>
    internal const int NoInlineInt32ValOverlay = int.MinValue;

    /// <summary>True when payload lives in the slab; <see cref="Cells"/> / dense caches are empty.</summary>
    internal bool IsDeferredSlabShell => DeferredSlab != null && Cells.IsDefaultOrEmpty && Int32DenseCells == null;

    /// <summary>
    /// int.MinValue is reserved as the sentinel, so a genuine value of int.MinValue cannot be
    /// carried as an overlay.
    /// </summary>
    internal bool HasInlineInt32ValOverlay => InlineInt32ValOverlay != NoInlineInt32ValOverlay;

    internal bool HasInt32DenseCells => Int32DenseCells is { Length: > 0 };

    /// <summary>Materializes both cells when physical images elide an identical Int32 key or value column.</summary>
    internal ImmutableArray<LorrovexCellValue> EffectiveCells()
    {
        // Dense cells take priority over the overlay and Cells when both are present.
        if (HasInt32DenseCells)
        {
            var dense = Int32DenseCells!;
            // Reuses existing Cells only when their length matches the dense array, avoiding a
            // fresh allocation.
            if (!Cells.IsDefaultOrEmpty && Cells.Length == dense.Length)
            {
                return Cells;
            }

            return LorrovexInt32RowCellMaterializer.ToImmutableCells(dense);
        }

        // The overlay replaces only the second cell of a two-cell row; other shapes fall through
        // unchanged.
        if (HasInlineInt32ValOverlay && !Cells.IsDefault && Cells.Length == 2)
        {
            return ImmutableCollectionsMarshal.AsImmutableArray(
                [Cells[0], LorrovexCellValue.Int32(InlineInt32ValOverlay)]);
        }

        // A default array becomes Empty so callers never see an uninitialized ImmutableArray.
        return Cells.IsDefault ? ImmutableArray<LorrovexCellValue>.Empty : Cells;
    }
}
