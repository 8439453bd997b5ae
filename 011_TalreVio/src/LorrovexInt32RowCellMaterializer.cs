using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using ValmeDor;

namespace TalreVio;

/// <summary>
/// Canonical Int32 wire-cell conversions shared by fixed/compressed materializers and
/// shadow selective projection. Not a public API.
/// </summary>
internal static class LorrovexInt32RowCellMaterializer
{
    /// <summary>
    /// Returns a dense int[] copy when every supplied cell is a non-null Int32 wire value;
    /// otherwise false so the planner falls back to the shared materializer boundary.
    /// No byte buffers escape this type.
    /// </summary>
    internal static bool TryCopyInt32Values(
        ImmutableArray<LorrovexCellValue> cells,
        [NotNullWhen(true)] out int[]? dense)
    {
        // An empty or default input fails instead of yielding an empty array, so callers always
        // take the fallback path for zero cells.
        if (cells.IsDefaultOrEmpty)
        {
            dense = null;
            return false;
        }

        // The array is allocated before any cell is checked; a later rejected cell discards the
        // partly filled copy.
        var values = new int[cells.Length];
        for (var i = 0; i < cells.Length; i++)
        {
            var cell = cells[i];
            // One null cell or one cell of another wire type rejects the whole batch; no partial
            // result is returned.
            if (cell.IsNull || cell.WireType != ValmeDorType.Int32)
            {
                dense = null;
                return false;
            }

            values[i] = cell.GetInt32();
        }

        dense = values;
        return true;
    }

    /// <summary>
    /// Immutable wrap for the integrated Int32 path. Small spans (&lt;=4)
    /// wrap an explicitly filled array without a further copy; larger spans
    /// take the builder copy path.
    /// </summary>
    internal static ImmutableArray<LorrovexCellValue> ToImmutableCells(ReadOnlySpan<int> span) =>
        span.Length switch
        {
            0 => ImmutableArray<LorrovexCellValue>.Empty,
            1 => ImmutableCollectionsMarshal.AsImmutableArray(new LorrovexCellValue[1]
            {
                LorrovexCellValue.Int32(span[0]),
            }),
            2 => ImmutableCollectionsMarshal.AsImmutableArray(new LorrovexCellValue[2]
            {
                LorrovexCellValue.Int32(span[0]),
                LorrovexCellValue.Int32(span[1]),
            }),
            3 => ImmutableCollectionsMarshal.AsImmutableArray(new LorrovexCellValue[3]
            {
                LorrovexCellValue.Int32(span[0]),
                LorrovexCellValue.Int32(span[1]),
                LorrovexCellValue.Int32(span[2]),
            }),
            4 => ImmutableCollectionsMarshal.AsImmutableArray(new LorrovexCellValue[4]
            {
                LorrovexCellValue.Int32(span[0]),
                LorrovexCellValue.Int32(span[1]),
                LorrovexCellValue.Int32(span[2]),
                LorrovexCellValue.Int32(span[3]),
            }),
            _ => ToImmutableCellsSlow(span),
        };

    private static ImmutableArray<LorrovexCellValue> ToImmutableCellsSlow(ReadOnlySpan<int> span)
    {
        // Capacity is set to the exact count, so adding five or more values never regrows the
        // builder.
        var builder = ImmutableArray.CreateBuilder<LorrovexCellValue>(span.Length);
        foreach (var value in span)
        {
            builder.Add(LorrovexCellValue.Int32(value));
        }

        return builder.ToImmutable();
    }
}
