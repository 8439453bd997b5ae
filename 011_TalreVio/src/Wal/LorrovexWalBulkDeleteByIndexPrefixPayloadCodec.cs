/*
 * Encodes and decodes the bulk-delete-by-index-key WAL payload: little-endian u64 transaction id,
 * u32-length-prefixed UTF-8 type name, u16 field ordinal, u32 key length, then the index key bytes
 * written by the postings wire codec. GetPayloadByteLength predicts the size Build produces, and
 * TryParse reads the same fields back in the same order.
 */
using System.Buffers.Binary;
using System.Text;
using TalreVio.Binary;
using ValmeDor;
using Robotico.Result;

namespace TalreVio.Wal;

internal static class LorrovexWalBulkDeleteByIndexPrefixPayloadCodec
{
    internal static int GetPayloadByteLength(string logicalTypeName, LorrovexCellValue firstKey)
    {
        // Keys are encoded into a buffer as large as live indexing accepts, the same as in Build.
        Span<byte> scratch = new byte[65536];
        Result<int> keyRes = LorrovexIndexPostingsV1WireCodec.TryWriteIndexKey(firstKey, scratch);
        // If the key cannot be encoded, the key is counted as zero bytes here, whereas Build
        // throws for the same input.
        int keyLen = keyRes.IsSuccess(out int kl, out _) ? kl : 0;
        // Fields in write order: txn 8, name length 4, name bytes, ordinal 2, key length 4, key
        // bytes; for example, a 5-byte name and a 9-byte key give 8+4+5+2+4+9 = 32.
        return 8 + 4 + Encoding.UTF8.GetByteCount(logicalTypeName) + 2 + 4 + keyLen;
    }

    internal static byte[] Build(ulong txnId, string logicalTypeName, ushort fieldOrdinal, LorrovexCellValue firstKey)
    {
        Span<byte> scratch = new byte[65536];
        Result<int> keyRes = LorrovexIndexPostingsV1WireCodec.TryWriteIndexKey(firstKey, scratch);
        // Encoding the key first means no bytes are written to the stream when the key is
        // rejected.
        if (!keyRes.IsSuccess(out int keyLen, out Robotico.Result.Errors.IError? err))
            throw new InvalidOperationException(err?.Message ?? "Index key encode failed for bulk delete WAL.");

        using var ms = new MemoryStream();
        // One 8-byte buffer is reused for the txn id, ordinal and key length; only its first 2 or
        // 4 bytes are written for the smaller fields.
        Span<byte> chunk = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(chunk, txnId);
        ms.Write(chunk);

        WriteUtf8(ms, logicalTypeName);

        BinaryPrimitives.WriteUInt16LittleEndian(chunk, fieldOrdinal);
        ms.Write(chunk.Slice(0, 2));
        BinaryPrimitives.WriteUInt32LittleEndian(chunk, (uint)keyLen);
        ms.Write(chunk.Slice(0, 4));
        ms.Write(scratch.Slice(0, keyLen));
        return ms.ToArray();
    }

    /// <summary>
    /// The reads advance the offset o field by field, and truncation is checked before each
    /// variable-length part; an encoded key length above int.MaxValue makes the checked cast throw
    /// rather than return an error.
    /// </summary>
    internal static Result<(ulong TxnId, string LogicalTypeName, ushort FieldOrdinal, LorrovexCellValue FirstKey)> TryParse(
        ReadOnlySpan<byte> payload)
    {
        // 18 bytes is the smallest possible payload: an empty name and an empty key.
        if (payload.Length < 8 + 4 + 2 + 4)
        {
            return Result.Error<(ulong, string, ushort, LorrovexCellValue)>(
                new Robotico.Result.Errors.SimpleError("Bulk delete payload too small.", "MDB_WAL_PAYLOAD"));
        }

        int o = 0;
        ulong txn = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(o));
        o += 8;
        Result<(string, int)> nameR = ReadUtf8(payload, o);
        if (!nameR.IsSuccess(out (string logical, int next) nm, out Robotico.Result.Errors.IError? nameErr))
            return Result.Error<(ulong, string, ushort, LorrovexCellValue)>(nameErr!);
        o = nm.next;
        // The ordinal and key length still need 6 bytes after the name.
        if (payload.Length < o + 2 + 4)
        {
            return Result.Error<(ulong, string, ushort, LorrovexCellValue)>(
                new Robotico.Result.Errors.SimpleError("Bulk delete payload truncated.", "MDB_WAL_PAYLOAD"));
        }

        ushort ord = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(o));
        o += 2;
        int kLen = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(o)));
        o += 4;
        if (kLen < 0 || payload.Length < o + kLen)
        {
            return Result.Error<(ulong, string, ushort, LorrovexCellValue)>(
                new Robotico.Result.Errors.SimpleError("Bulk delete key truncated.", "MDB_WAL_PAYLOAD"));
        }

        Result<LorrovexCellValue> keyR =
            LorrovexIndexPostingsV1WireCodec.TryReadIndexKey(payload.Slice(o, kLen), out int consumed);
        if (!keyR.IsSuccess(out LorrovexCellValue key, out Robotico.Result.Errors.IError? keyErr))
            return Result.Error<(ulong, string, ushort, LorrovexCellValue)>(keyErr!);
        // The key decoder must use exactly the declared length, so a key that is shorter than its
        // length prefix is rejected.
        if (consumed != kLen)
        {
            return Result.Error<(ulong, string, ushort, LorrovexCellValue)>(
                new Robotico.Result.Errors.SimpleError("Bulk delete key length mismatch.", "MDB_WAL_PAYLOAD"));
        }

        return Result.Success((txn, nm.logical, ord, key));
    }

    private static void WriteUtf8(MemoryStream ms, string value)
    {
        byte[] b = Encoding.UTF8.GetBytes(value);
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(len, (uint)b.Length);
        ms.Write(len);
        ms.Write(b);
    }

    /// <summary>
    /// Returns the decoded string and the offset just past its bytes, which lets the caller keep
    /// reading.
    /// </summary>
    private static Result<(string logical, int next)> ReadUtf8(ReadOnlySpan<byte> payload, int offset)
    {
        if (payload.Length < offset + 4)
        {
            return Result.Error<(string, int)>(
                new Robotico.Result.Errors.SimpleError("Bulk delete payload truncated.", "MDB_WAL_PAYLOAD"));
        }

        int len = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset)));
        offset += 4;
        if (payload.Length < offset + len)
        {
            return Result.Error<(string, int)>(
                new Robotico.Result.Errors.SimpleError("Bulk delete payload truncated.", "MDB_WAL_PAYLOAD"));
        }

        string s = Encoding.UTF8.GetString(payload.Slice(offset, len));
        return Result.Success((s, offset + len));
    }
}
