/*
 * Packs many Int32 first-cell keys for one type into a single WAL frame: u64 txn id, u32 name
 * length, UTF-8 name bytes, u32 key count, then count int32 keys, all little-endian. TryParse
 * mirrors Build and requires the payload to end exactly after the last key.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>Single WAL frame: many Int32 first-cell deletes for one logical type (journaled bulk delete by PK).</summary>
internal static class LorrovexWalDeleteInt32RowBatchPayloadCodec
{
    internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, ReadOnlySpan<int> keys)
    {
        int nameLen = logicalTypeNameUtf8.Length;
        // For example, a 5-byte name with 3 keys takes 8+4+5+4+12 = 33 bytes; an empty key span
        // still writes a zero count.
        var bytes = new byte[8 + 4 + nameLen + 4 + keys.Length * 4];
        Span<byte> o = bytes;
        BinaryPrimitives.WriteUInt64LittleEndian(o, txnId);
        o = o.Slice(8);
        BinaryPrimitives.WriteUInt32LittleEndian(o, (uint)nameLen);
        o = o.Slice(4);
        logicalTypeNameUtf8.CopyTo(o);
        o = o.Slice(nameLen);
        BinaryPrimitives.WriteUInt32LittleEndian(o, (uint)keys.Length);
        o = o.Slice(4);
        for (int i = 0; i < keys.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(o, keys[i]);
            o = o.Slice(4);
        }

        return bytes;
    }

    internal static Result<(ulong TxnId, string LogicalTypeName, ImmutableArray<int> Keys)> TryParse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 8 + 4 + 4)
        {
            return Result.Error<(ulong, string, ImmutableArray<int>)>(new SimpleError(
                "DeleteInt32RowBatch payload too small.",
                "MDB_WAL_PAYLOAD"));
        }

        ulong txn = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
        int p = 8 + 4;
        // The name must fit and still leave room for the 4-byte key count; long arithmetic keeps a
        // large name length from overflowing.
        if (payload.Length < p + (long)nameLen + 4)
        {
            return Result.Error<(ulong, string, ImmutableArray<int>)>(new SimpleError(
                "DeleteInt32RowBatch payload truncated.",
                "MDB_WAL_PAYLOAD"));
        }

        string logical = Encoding.UTF8.GetString(payload.Slice(p, (int)nameLen));
        p += (int)nameLen;
        uint keyCount = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(p));
        p += 4;
        // The remaining bytes must be exactly four per key, so a count of 0 is accepted only when
        // nothing follows the count field.
        if (payload.Length != p + (long)keyCount * 4)
        {
            return Result.Error<(ulong, string, ImmutableArray<int>)>(new SimpleError(
                "DeleteInt32RowBatch key count mismatch.",
                "MDB_WAL_PAYLOAD"));
        }

        var keys = new int[keyCount];
        for (int i = 0; i < keyCount; i++)
        {
            keys[i] = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(p));
            p += 4;
        }

        return Result.Success((txn, logical, ImmutableArray.Create(keys)));
    }
}
