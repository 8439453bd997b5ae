/*
 * Writes and reads one WAL frame that deletes the Int32 first-key range [lo, hi): u64 txn id, u32
 * name length, UTF-8 name bytes, int32 lo, int32 hi, all little-endian. Build takes a name that is
 * already UTF-8 and does not check the bounds, but TryParse rejects an empty or reversed range.
 */
using System.Buffers.Binary;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>Single journaled Int32 first-key half-open [<c>Lo</c>,<c>Hi</c>) delete (one WAL frame).</summary>
internal static class LorrovexWalDeleteInt32PrimaryKeyHalfOpenRangePayloadCodec
{
    internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, int loInclusive, int hiExclusive)
    {
        int nameLen = logicalTypeNameUtf8.Length;
        // Exact size, for example 8+4+5+4+4 = 25 bytes for a 5-byte name.
        var bytes = new byte[8 + 4 + nameLen + 4 + 4];
        Span<byte> o = bytes;
        BinaryPrimitives.WriteUInt64LittleEndian(o, txnId);
        o = o.Slice(8);
        BinaryPrimitives.WriteUInt32LittleEndian(o, (uint)nameLen);
        o = o.Slice(4);
        logicalTypeNameUtf8.CopyTo(o);
        o = o.Slice(nameLen);
        BinaryPrimitives.WriteInt32LittleEndian(o, loInclusive);
        o = o.Slice(4);
        BinaryPrimitives.WriteInt32LittleEndian(o, hiExclusive);
        return bytes;
    }

    internal static Result<(ulong TxnId, string LogicalTypeName, int LoInclusive, int HiExclusive)> TryParse(
        ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 8 + 4 + 4 + 4)
        {
            return Result.Error<(ulong, string, int, int)>(new SimpleError(
                "DeleteInt32PrimaryKeyHalfOpenRange payload too small.",
                "MDB_WAL_PAYLOAD"));
        }

        ulong txn = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
        int nameStart = 8 + 4;
        // The length must match exactly, so trailing bytes are rejected; the long arithmetic
        // prevents a huge name length from wrapping around.
        if (payload.Length != nameStart + (long)nameLen + 4 + 4)
        {
            return Result.Error<(ulong, string, int, int)>(new SimpleError(
                "DeleteInt32PrimaryKeyHalfOpenRange payload size mismatch.",
                "MDB_WAL_PAYLOAD"));
        }

        string logical = Encoding.UTF8.GetString(payload.Slice(nameStart, (int)nameLen));
        int p = nameStart + (int)nameLen;
        int lo = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(p));
        p += 4;
        int hi = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(p));
        // Equal bounds such as [7,7) hold no keys and are reported as an error.
        if (lo >= hi)
        {
            return Result.Error<(ulong, string, int, int)>(new SimpleError(
                "DeleteInt32PrimaryKeyHalfOpenRange empty range.",
                "MDB_WAL_PAYLOAD"));
        }

        return Result.Success((txn, logical, lo, hi));
    }
}
