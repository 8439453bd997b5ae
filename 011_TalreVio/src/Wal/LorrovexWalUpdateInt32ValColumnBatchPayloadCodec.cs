/*
 * Converts a column of Int32 values for one logical type to and from a WAL payload.
 * GetPayloadByteLength and WritePayload let a caller encode into a buffer it owns, while Build
 * allocates an exact-size array and uses both. TryParse checks the header and name bounds, then
 * requires the payload to end exactly after the counted values.
 */
namespace TalreVio.Wal;

using System.Buffers.Binary;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// <c>u64 txnId</c> | <c>u32 utf8Len</c> | <c>utf8 logical type</c> | <c>u32 valCount</c> | <c>i32 LE × valCount</c>.
/// </summary>
internal static class LorrovexWalUpdateInt32ValColumnBatchPayloadCodec
{
    /// <summary>
    /// A 3-byte name and 2 values give 8 + 4 + 3 + 4 + 8 = 27 bytes.
    /// </summary>
    internal static int GetPayloadByteLength(int logicalTypeNameUtf8ByteCount, int valCount) =>
        8 + 4 + logicalTypeNameUtf8ByteCount + 4 + valCount * 4;

    /// <summary>
    /// destination must hold at least GetPayloadByteLength bytes or a slice or write throws; bytes
    /// past that length are left untouched.
    /// </summary>
    internal static void WritePayload(Span<byte> destination, ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, ReadOnlySpan<int> vals)
    {
        Span<byte> p = destination;
        BinaryPrimitives.WriteUInt64LittleEndian(p, txnId);
        p = p[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)logicalTypeNameUtf8.Length);
        p = p[4..];
        logicalTypeNameUtf8.CopyTo(p);
        p = p[logicalTypeNameUtf8.Length..];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)vals.Length);
        p = p[4..];

        for (int i = 0; i < vals.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(p, vals[i]);
            p = p[4..];
        }
    }

    internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, ReadOnlySpan<int> vals)
    {
        var payload = new byte[GetPayloadByteLength(logicalTypeNameUtf8.Length, vals.Length)];
        WritePayload(payload, txnId, logicalTypeNameUtf8, vals);
        return payload;
    }

    internal static Result<(ulong TxnId, string LogicalTypeName, int[] Vals)> TryParse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 8 + 4 + 4)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, int[] Vals)>(
                new SimpleError(
                    "UpdateInt32ValColumnBatch payload too small.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        int pos = 8;
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
        pos += 4;
        // Long arithmetic stops a corrupt name length from wrapping; passing also ensures the
        // value count field follows the name.
        if (payload.Length < pos + (long)nameLen + 4)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, int[] Vals)>(
                new SimpleError(
                    "UpdateInt32ValColumnBatch payload truncated.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        var name = System.Text.Encoding.UTF8.GetString(payload.Slice(pos, (int)nameLen));
        pos += (int)nameLen;
        uint valCount = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
        pos += 4;
        // Exact match in long arithmetic: the 27-byte example has pos 19 after the count, plus 8
        // bytes for two values.
        if (payload.Length != pos + (long)valCount * 4L)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, int[] Vals)>(
                new SimpleError(
                    "UpdateInt32ValColumnBatch val layout mismatch.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        // The length check bounds valCount by the payload size, so this allocation matches the
        // remaining bytes divided by four.
        var vals = new int[valCount];

        for (int i = 0; i < vals.Length; i++)
        {
            vals[i] = BinaryPrimitives.ReadInt32LittleEndian(payload[pos..]);
            pos += 4;
        }

        return Result.Success<(ulong TxnId, string LogicalTypeName, int[] Vals)>((txnId, name, vals));
    }
}
