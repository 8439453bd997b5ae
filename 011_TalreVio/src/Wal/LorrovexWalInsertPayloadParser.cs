/*
 * Decodes a single-row insert WAL payload into a LorrovexWalInsertRowModel. The layout is an
 * 8-byte txn id, a length-prefixed UTF-8 type name, a 2-byte column count and that many
 * little-endian int32 cells.
 */
using System.Buffers.Binary;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

public static class LorrovexWalInsertPayloadParser
{
    public static Result<LorrovexWalInsertRowModel> TryParse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 12)
        {
            return Result.Error<LorrovexWalInsertRowModel>(new SimpleError(
                "Insert payload too small.",
                "MDB_WAL_PAYLOAD"));
        }

        var o = 0;
        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload[o..]);
        o += 8;

        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]);
        o += 4;
        // Unlike the other insert parsers, this check covers only the name. The column count is
        // checked separately below, so a payload cut off there gets a more specific message.
        if (nameLen > int.MaxValue || o + nameLen > payload.Length)
        {
            return Result.Error<LorrovexWalInsertRowModel>(new SimpleError(
                "Insert type name out of range.",
                "MDB_WAL_PAYLOAD"));
        }

        string logicalTypeName = Encoding.UTF8.GetString(payload.Slice(o, (int)nameLen));
        o += (int)nameLen;

        if (o + 2 > payload.Length)
        {
            return Result.Error<LorrovexWalInsertRowModel>(new SimpleError(
                "Insert payload truncated (column count).",
                "MDB_WAL_PAYLOAD"));
        }

        ushort colCount = BinaryPrimitives.ReadUInt16LittleEndian(payload[o..]);
        o += 2;

        // With at most 65535 columns this stays far below int overflow; for example, 3 columns
        // need 12 cell bytes after the count. A column count of zero passes and yields an empty
        // cell array.
        var need = o + colCount * 4;
        if (need > payload.Length)
        {
            return Result.Error<LorrovexWalInsertRowModel>(new SimpleError(
                "Insert payload truncated (cells).",
                "MDB_WAL_PAYLOAD"));
        }

        var flat = new int[colCount];
        for (var i = 0; i < colCount; i++)
        {
            flat[i] = BinaryPrimitives.ReadInt32LittleEndian(payload[o..]);
            o += 4;
        }

        return Result.Success(new LorrovexWalInsertRowModel(txnId, logicalTypeName, flat));
    }
}
