/*
 * Decodes a WAL record holding a batch of all-INT32 rows. The layout is an 8-byte txn id, a
 * length-prefixed UTF-8 type name, a 2-byte column count, a 4-byte row count, then row count ×
 * column count little-endian int32 cells. Both counts must be non-zero, and the cells must fill
 * the rest of the payload exactly.
 */
using System.Buffers.Binary;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

public static class LorrovexWalInsertInt32RowBatchPayloadParser
{
    public static Result<LorrovexWalInsertInt32RowBatchModel> TryParse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 12)
        {
            return Result.Error<LorrovexWalInsertInt32RowBatchModel>(
                new SimpleError("InsertInt32RowBatch payload too small.", "MDB_WAL_PAYLOAD"));
        }

        var o = 0;
        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload[o..]);
        o += 8;

        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]);
        o += 4;
        // Reserves room for the name plus the column and row count fields, so both reads below
        // stay in bounds.
        if (nameLen > int.MaxValue || o + nameLen + 2 + 4 > payload.Length)
        {
            return Result.Error<LorrovexWalInsertInt32RowBatchModel>(
                new SimpleError("InsertInt32RowBatch type name out of range.", "MDB_WAL_PAYLOAD"));
        }

        string logicalTypeName = Encoding.UTF8.GetString(payload.Slice(o, (int)nameLen));
        o += (int)nameLen;

        ushort columnCount = BinaryPrimitives.ReadUInt16LittleEndian(payload[o..]);
        o += 2;
        if (columnCount == 0)
        {
            return Result.Error<LorrovexWalInsertInt32RowBatchModel>(new SimpleError(
                "InsertInt32RowBatch column count invalid.",
                "MDB_WAL_PAYLOAD"));
        }

        uint rowCount = BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]);
        o += 4;
        if (rowCount == 0)
        {
            return Result.Error<LorrovexWalInsertInt32RowBatchModel>(new SimpleError(
                "InsertInt32RowBatch row count invalid.",
                "MDB_WAL_PAYLOAD"));
        }

        // Computed in long so the product can't wrap. For example, 3 rows of 2 columns need
        // exactly 24 bytes; any other remainder is rejected, including extra trailing bytes.
        long cellBytes = (long)rowCount * columnCount * 4L;
        if (cellBytes > int.MaxValue || o + cellBytes != payload.Length)
        {
            return Result.Error<LorrovexWalInsertInt32RowBatchModel>(
                new SimpleError("InsertInt32RowBatch cells size mismatch.", "MDB_WAL_PAYLOAD"));
        }

        // The size check above keeps this length within int range. Cells are stored in payload
        // order.
        var flat = new int[rowCount * columnCount];
        for (var i = 0; i < flat.Length; i++)
        {
            flat[i] = BinaryPrimitives.ReadInt32LittleEndian(payload[o..]);
            o += 4;
        }

        return Result.Success(
            new LorrovexWalInsertInt32RowBatchModel(txnId, logicalTypeName, columnCount, (int)rowCount, flat));
    }
}
