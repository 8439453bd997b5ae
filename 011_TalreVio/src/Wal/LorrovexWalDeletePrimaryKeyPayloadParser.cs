using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>
/// Parses <see cref="LorrovexWalRecordType.DeleteRowByPrimaryKey"/> WAL payloads.
/// </summary>
public static class LorrovexWalDeletePrimaryKeyPayloadParser
{
    /// <summary>
    /// Parses WAL payload layout:
    /// <list type="bullet">
    ///   <item>Bytes 0–7: transaction id (little-endian).</item>
    ///   <item>Bytes 8–11: UTF-8 logical type name length (little-endian u32).</item>
    ///   <item>Then UTF-8 type name, then little-endian u32 key length, then raw key bytes.</item>
    /// </list>
    /// </summary>
    /// <param name="payload">Exact in-place delete WAL payload slice.</param>
    public static Robotico.Result.Result<LorrovexWalDeletePrimaryKeyRowModel> TryParse(ReadOnlySpan<byte> payload)
    {
        // 16 bytes covers txn id, name length and key length with an empty name and an empty key.
        if (payload.Length < 16)
        {
            return Robotico.Result.Result.Error<LorrovexWalDeletePrimaryKeyRowModel>(new SimpleError(
                "Delete PK payload too small.", "MDB_WAL_PAYLOAD"));
        }

        var txnId = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var offset = 8;
        var nameLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
        offset += 4;
        // The name length is compared before the cast so a value above int.MaxValue cannot turn
        // negative, and 4 bytes stay reserved for the key length read next.
        if (nameLen > int.MaxValue || (int)nameLen > payload.Length - offset - 4)
        {
            return Robotico.Result.Result.Error<LorrovexWalDeletePrimaryKeyRowModel>(new SimpleError(
                "Delete PK type name out of range.", "MDB_WAL_PAYLOAD"));
        }

        var typeName = Encoding.UTF8.GetString(payload.Slice(offset, (int)nameLen));
        offset += (int)nameLen;
        var pkLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
        offset += 4;
        if (pkLen > int.MaxValue || (int)pkLen > payload.Length - offset)
        {
            return Robotico.Result.Result.Error<LorrovexWalDeletePrimaryKeyRowModel>(new SimpleError(
                "Delete PK bytes out of range.", "MDB_WAL_PAYLOAD"));
        }

        // The key is copied so the result does not refer to the caller's buffer. Bytes past the
        // key are not checked here and are ignored.
        var pk = payload.Slice(offset, (int)pkLen).ToArray();
        return Robotico.Result.Result.Success(new LorrovexWalDeletePrimaryKeyRowModel(txnId, typeName, pk));
    }
}

/// <summary>
/// Decoded <see cref="LorrovexWalRecordType.DeleteRowByPrimaryKey"/> WAL payload.
/// </summary>
/// <param name="TxnId">Write transaction id.</param>
/// <param name="LogicalTypeName">Logical type that owns the <see cref="PrimaryIndexMap"/>.</param>
/// <param name="PrimaryKeyBytes">Serialized primary key as stored in the index.</param>
public readonly record struct LorrovexWalDeletePrimaryKeyRowModel(
    ulong TxnId,
    string LogicalTypeName,
    byte[] PrimaryKeyBytes);
