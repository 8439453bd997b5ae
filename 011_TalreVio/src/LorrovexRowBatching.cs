/*
 * Lazily groups rows into batches bounded by row count and estimated bytes, after optional
 * field-equality filtering. The examined count enforces a cost limit, and the yielded count can
 * end enumeration early.
 */
using System.Collections.Immutable;
using System.IO;
using Robotico.Result;
using ValmeDor;

namespace TalreVio;

internal static class LorrovexRowBatching
{
    internal static IEnumerable<LorrovexRowBatch> FromMaterializedRows(
        LorrovexTypeDescriptor type,
        IEnumerable<LorrovexRowRecord> rows,
        LorrovexRowStreamOptions options,
        LorrovexRowFilterSpec? filter)
    {
        var builder = ImmutableArray.CreateBuilder<LorrovexRowRecord>(options.MaxRowsPerBatch);
        var batchBytes = 0;
        long examined = 0;
        var yielded = 0;

        foreach (var row in rows)
        {
            examined++;
            // Cost counts rows the filter rejects too, and it can throw after earlier batches were
            // already yielded.
            if (options.MaxCostRows is { } maxCost && examined > maxCost)
                throw new InvalidOperationException($"Row enumeration exceeds MaxCostRows ({maxCost}).");

            if (filter is { } filterSpec
                && !LorrovexRowFilterMatch.MatchesFieldEquality(type, row.Cells, filterSpec))
                continue;

            // All-Int32 tables cost four bytes per field; other rows are estimated cell by cell.
            var rowBytesResult = type.IsAllInt32WireColumns()
                ? Result.Success(type.Fields.Length * 4)
                : Result.Success(EstimateMaterializedRowBodyByteLength(type, row.Cells));
            if (!rowBytesResult.IsSuccess(out var rowBytes, out _))
                throw new InvalidDataException("SlabV2 row length compute failed for batched snapshot read.");
            // The batch is flushed before the overflowing row, but never while empty, so an
            // oversized row still forms its own batch.
            if (builder.Count > 0
                && (builder.Count >= options.MaxRowsPerBatch || batchBytes + rowBytes > options.MaxBytesPerBatch))
            {
                yield return new LorrovexRowBatch(builder.ToImmutable());
                builder.Clear();
                batchBytes = 0;
            }

            builder.Add(row);
            batchBytes += rowBytes;
            yielded++;

            // With limit 5 and batch size 2, this yields batches of 2, 2 and 1.
            if (options.MaxYieldRows is { } y && yielded >= y)
            {
                yield return new LorrovexRowBatch(builder.ToImmutable());
                yield break;
            }
        }

        if (builder.Count > 0)
            yield return new LorrovexRowBatch(builder.ToImmutable());
    }

    private static int EstimateMaterializedRowBodyByteLength(
        LorrovexTypeDescriptor type,
        ImmutableArray<LorrovexCellValue> cells)
    {
        // Checked addition throws if the estimate overflows int.
        var sum = 0;
        for (var i = 0; i < type.Fields.Length; i++)
        {
            var wt = type.Fields[i].WireType;
            if (wt == ValmeDorType.Int32)
                sum = checked(sum + 4);
            else if (wt == ValmeDorType.Utf8String)
                sum = checked(sum + 4 + System.Text.Encoding.UTF8.GetByteCount(cells[i].GetUtf8String()));
            else
                sum = checked(sum + LorrovexSlabV2Codec.MaxEncodedCellLength(type.Fields[i]));
        }

        return sum;
    }
}
