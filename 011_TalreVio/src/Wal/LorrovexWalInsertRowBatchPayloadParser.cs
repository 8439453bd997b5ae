using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>Parses <c>InsertRowBatch</c> WAL frame bodies (batched row images).</summary>
public static class LorrovexWalInsertRowBatchPayloadParser
{
    /// <summary>Parses batched row images.</summary>
    public static Result<LorrovexWalInsertRowBatchModel> TryParse(ReadOnlySpan<byte> payload)
    {
        const string TooSmall = "InsertRowBatch payload too small.";
        const string BadLen = "InsertRowBatch type name out of range.";
        const string BadCount = "InsertRowBatch row count invalid.";
        const string RowLenHdr = "InsertRowBatch truncated (row length).";
        const string RowBadLen = "InsertRowBatch row body out of range.";
        const string Trailing = "InsertRowBatch trailing bytes.";

        // The fixed part is an 8-byte txn id plus a 4-byte name length; the row count is checked
        // after the name.
        if (payload.Length < 12)
        {
            return Result.Error<LorrovexWalInsertRowBatchModel>(
                new SimpleError(TooSmall, "MDB_WAL_PAYLOAD", ErrorSeverity.Recoverable));
        }

        ulong txn = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        int off = 8;
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(off));
        off += 4;
        // The +4 reserves room for the row count, so reading it after the name cannot run past the
        // end. The long cast keeps the sum from wrapping.
        if (nameLen > int.MaxValue || (long)off + nameLen + 4 > payload.Length)
        {
            return Result.Error<LorrovexWalInsertRowBatchModel>(
                new SimpleError(BadLen, "MDB_WAL_PAYLOAD", ErrorSeverity.Recoverable));
        }

        string name = Encoding.UTF8.GetString(payload.Slice(off, (int)nameLen));
        off += (int)nameLen;

        uint rowCount = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(off));
        off += 4;
        // A batch with zero rows is rejected, not returned as empty.
        if (rowCount == 0)
        {
            return Result.Error<LorrovexWalInsertRowBatchModel>(
                new SimpleError(BadCount, "MDB_WAL_PAYLOAD", ErrorSeverity.Recoverable));
        }

        // Each row needs at least its 4-byte length, so capacity is capped at the bytes left
        // divided by 4. For example, 40 bytes left and a claimed count of 1,000,000 gives 10. This
        // keeps a corrupt count from allocating a huge builder.
        ImmutableArray<byte[]>.Builder builder = ImmutableArray.CreateBuilder<byte[]>(
            (int)Math.Min(rowCount, (uint)(payload.Length - off) / 4));
        for (uint r = 0; r < rowCount; r++)
        {
            if (off + 4 > payload.Length)
            {
                return Result.Error<LorrovexWalInsertRowBatchModel>(
                    new SimpleError(RowLenHdr, "MDB_WAL_PAYLOAD", ErrorSeverity.Recoverable));
            }

            uint rowLen = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(off));
            off += 4;
            // The long cast keeps off + rowLen from wrapping; a zero-length row is allowed.
            if (rowLen > int.MaxValue || (long)off + rowLen > payload.Length)
            {
                return Result.Error<LorrovexWalInsertRowBatchModel>(
                    new SimpleError(RowBadLen, "MDB_WAL_PAYLOAD", ErrorSeverity.Recoverable));
            }

            // ToArray copies the row, so the model never aliases the caller's span.
            builder.Add(payload.Slice(off, (int)rowLen).ToArray());
            off += (int)rowLen;
        }

        // All bytes must be consumed; leftover data after the last row fails the parse.
        if (off != payload.Length)
        {
            return Result.Error<LorrovexWalInsertRowBatchModel>(
                new SimpleError(Trailing, "MDB_WAL_PAYLOAD", ErrorSeverity.Recoverable));
        }

        return Result.Success<LorrovexWalInsertRowBatchModel>(new LorrovexWalInsertRowBatchModel(txn, name, builder.ToImmutable()));
    }
}
