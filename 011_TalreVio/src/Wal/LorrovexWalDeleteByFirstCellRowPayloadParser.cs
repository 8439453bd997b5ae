using System.Buffers.Binary;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>Parses delete-by-first-cell WAL payloads.</summary>
public static class LorrovexWalDeleteByFirstCellRowPayloadParser
{
    /// <summary>
    /// Decodes <see cref="LorrovexWalPayloadKind.DeleteByFirstCellRow"/> bytes.
    /// Layout: txn, UTF-8 name length + bytes, <c>int32</c> first key in file key space.
    /// </summary>
    /// <param name="payload"><see cref="LorrovexWalPayloadKind.DeleteByFirstCellRow"/> frame bytes.</param>
    /// <returns>Success with parsed row model, or an error when truncated or name length is invalid.</returns>
    public static Result<LorrovexWalDeleteByFirstCellRowModel> TryParse(ReadOnlySpan<byte> payload)
    {
        // 16 bytes is the size with an empty name. Bytes after the key are ignored, not rejected.
        if (payload.Length < 8 + 4 + 4)
        {
            return Result.Error<LorrovexWalDeleteByFirstCellRowModel>(new SimpleError(
                "Delete payload too small.",
                "MDB_WAL_PAYLOAD"));
        }

        ulong txn = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        int o = 8;
        uint nameByteLen = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(o));
        o += 4;
        // The uint is checked against int.MaxValue before casting, so a huge length cannot become
        // negative and pass the bounds test.
        if (nameByteLen > int.MaxValue || (int)nameByteLen > payload.Length - o - 4)
        {
            return Result.Error<LorrovexWalDeleteByFirstCellRowModel>(new SimpleError(
                "Delete type name out of range.",
                "MDB_WAL_PAYLOAD"));
        }

        string logicalName = Encoding.UTF8.GetString(payload.Slice(o, (int)nameByteLen));
        o += (int)nameByteLen;
        // Read as signed, matching the builder's WriteInt32.
        int keyFirstCell = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(o));
        return Result.Success(new LorrovexWalDeleteByFirstCellRowModel(txn, logicalName, keyFirstCell));
    }
}
