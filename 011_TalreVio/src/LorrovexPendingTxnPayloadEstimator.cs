/*
 * Estimates the bytes held by pending transaction buffers by adding a fixed cost per transaction
 * to the cost of its inserts and deletes. Estimate walks the buffers, SumPendingBuffer sends each
 * insert entry to a helper chosen by its shape, and every helper builds on the same per-row shell
 * cost. All arithmetic is checked, and an overflow in any helper reaches Estimate, which returns
 * long.MaxValue.
 */
using System.Collections.Immutable;
using System.Text;
using ValmeDor;

namespace TalreVio;

internal static class LorrovexPendingTxnPayloadEstimator
{
    internal static long Estimate(Dictionary<ulong, LorrovexLivePendingTxnBuffer> pending)
    {
        long total = 0;
        foreach (KeyValuePair<ulong, LorrovexLivePendingTxnBuffer> kv in pending)
        {
            try
            {
                // Each transaction adds 64 bytes on top of its buffer's cost, and an
                // OverflowException raised here or in any helper below ends the walk.
                total = checked(total + 64L + SumPendingBuffer(kv.Value));
            }
            catch (OverflowException)
            {
                // The estimate saturates rather than throwing, so callers still get an upper bound
                // when the true sum does not fit in a long.
                return long.MaxValue;
            }
        }

        return total;
    }

    private static long SumPendingBuffer(LorrovexLivePendingTxnBuffer b)
    {
        long total = 0;
        foreach (PendingInsertEntry entry in b.Inserts)
        {
            long stepTotal = total;
            long inc;
            switch (entry)
            {
                case PendingInsertCells(var logicalTypeName, var cells):
                    inc = EstimatePendingInsertCellsBytes(logicalTypeName, cells);
                    break;
                case PendingInsertCellsBatch(var logicalTypeName, var rows):
                    inc = EstimatePendingInsertCellsBatchBytes(logicalTypeName, rows);
                    break;
                case PendingInsertRowBatchFromPkTemplates(var logicalTypeName, var cellRows, _, var rowCount):
                    inc = EstimatePendingInsertRowBatchFromPkTemplatesBytes(logicalTypeName, cellRows, rowCount);
                    break;
                case PendingInsertInt32Dense(var logicalTypeName, var flat, var colCount, var rowCount):
                    inc = EstimatePendingInsertInt32DenseBytes(logicalTypeName, flat, colCount, rowCount);
                    break;
                // Insert entry shapes not matched above add nothing to the estimate.
                default:
                    inc = 0;
                    break;
            }

            total = checked(stepTotal + inc);
        }

        foreach ((string lt, byte[] pk) in b.Deletes)
        {
            // A delete costs 32 + the UTF-8 byte count of the type name + 24 + the key length, so
            // type "T" with an 8-byte key gives 65.
            total = checked(total + 32L + Encoding.UTF8.GetByteCount(lt) + 24L + pk.Length);
        }

        return total;
    }

    private static long PendingRowShellBytes(string logicalTypeName)
    {
        // The per-row shell is 88 bytes plus the UTF-8 length of the type name, so a one-byte name
        // gives 89.
        return checked(72L + Encoding.UTF8.GetByteCount(logicalTypeName) + 16L);
    }

    private static long EstimatePendingInsertCellsBytes(string logicalTypeName, ImmutableArray<LorrovexCellValue> cells)
    {
        long result = PendingRowShellBytes(logicalTypeName);
        foreach (LorrovexCellValue cv in cells)
        {
            result = checked(result + LorrovexCellValue.EstimateRetainedPayloadBytes(in cv));
        }

        return result;
    }

    private static long EstimatePendingInsertCellsBatchBytes(string logicalTypeName, ImmutableArray<ImmutableArray<LorrovexCellValue>> rows)
    {
        long total = 0;
        foreach (ImmutableArray<LorrovexCellValue> row in rows)
        {
            total = checked(total + EstimatePendingInsertCellsBytes(logicalTypeName, row));
        }

        return total;
    }

    private static long EstimatePendingInsertInt32DenseBytes(string logicalTypeName, int[] flat, int colCount, int rowCount)
    {
        // Each row costs its shell plus 16 bytes per column, and the flat array adds 24 + 4 bytes
        // per int; a one-byte name with 2 columns, 3 rows and 6 ints gives (89 + 32) * 3 + 24 + 24
        // = 411.
        return checked((PendingRowShellBytes(logicalTypeName) + colCount * 16L) * rowCount + 24L + flat.Length * 4L);
    }

    private static long EstimatePendingInsertRowBatchFromPkTemplatesBytes(string logicalTypeName, LorrovexCellValue[][] cellRows, int rowCount)
    {
        long total = 0;
        // The loop runs rowCount times rather than cellRows.Length, so cellRows must hold at least
        // rowCount rows; each row is wrapped with ImmutableArray.Create and priced like a
        // single-row insert.
        for (int i = 0; i < rowCount; i++)
        {
            total = checked(total + EstimatePendingInsertCellsBytes(logicalTypeName, ImmutableArray.Create(cellRows[i])));
        }

        return total;
    }
}
