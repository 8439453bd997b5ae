/*
 * Decodes an InsertRow WAL payload (8-byte txn id, length-prefixed UTF-8 type name,
 * length-prefixed row body) into a LorrovexWalInsertBodyRowModel, returning MDB_WAL_PAYLOAD errors
 * for short or out-of-range input.
 */
using System.Buffers.Binary;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

public static class LorrovexWalInsertBodyPayloadParser
{
    public static Result<LorrovexWalInsertBodyRowModel> TryParse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 12)
        {
            return Result.Error<LorrovexWalInsertBodyRowModel>(
                new SimpleError("InsertRow payload too small.", "MDB_WAL_PAYLOAD"));
        }

        var o = 0;
        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload[o..]);
        o += 8;

        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]);
        o += 4;
        // This check also reserves the 4 bytes of the body length that follows. The int + uint sum
        // is computed as long, so a huge nameLen can't wrap.
        if (nameLen > int.MaxValue || o + nameLen + 4 > payload.Length)
        {
            return Result.Error<LorrovexWalInsertBodyRowModel>(
                new SimpleError("InsertRow type name out of range.", "MDB_WAL_PAYLOAD"));
        }

        string logicalTypeName = Encoding.UTF8.GetString(payload.Slice(o, (int)nameLen));
        o += (int)nameLen;

        uint bodyLen = BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]);
        o += 4;
        if (o + bodyLen > payload.Length || bodyLen > int.MaxValue)
        {
            return Result.Error<LorrovexWalInsertBodyRowModel>(
                new SimpleError("InsertRow body out of range.", "MDB_WAL_PAYLOAD"));
        }

        // The body is copied out, so the model does not depend on the payload span's memory.
        byte[] rowBody = payload.Slice(o, (int)bodyLen).ToArray();

        return Result.Success(new LorrovexWalInsertBodyRowModel(txnId, logicalTypeName, rowBody));
    }
}
