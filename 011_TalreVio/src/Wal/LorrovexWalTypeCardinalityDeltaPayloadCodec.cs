/*
 * Converts a list of per-type count deltas to and from a WAL payload. Build writes a 12-byte
 * header of transaction id and pair count, then one 10-byte entry per pair. TryParse walks the
 * same layout, checks the count against the bytes left before allocating, and requires the payload
 * to end exactly after the last entry. TryParse skips the transaction id and returns only the
 * pairs.
 */
namespace TalreVio.Wal;

using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>Binary layout: u64 txnId | u32 pairCount | {u16 logical, i64 delta}×.</summary>
internal static class LorrovexWalTypeCardinalityDeltaPayloadCodec
{
    internal static byte[] Build(ulong txnId, IReadOnlyList<(ushort LogicalTypeTag, long Delta)> deltas)
    {
        using var ms = new MemoryStream();
        // One 8-byte scratch span serves every field; shorter fields use its first bytes, and only
        // that slice is written.
        Span<byte> tmp = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(tmp, txnId);
        ms.Write(tmp);
        BinaryPrimitives.WriteUInt32LittleEndian(tmp, (uint)deltas.Count);
        ms.Write(tmp[..4]);
        foreach (var (tag, d) in deltas)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(tmp, tag);
            ms.Write(tmp[..2]);
            BinaryPrimitives.WriteInt64LittleEndian(tmp, d);
            ms.Write(tmp);
        }

        return ms.ToArray();
    }

    internal static Result<IReadOnlyList<(ushort LogicalTypeTag, long Delta)>> TryParse(ReadOnlySpan<byte> payload)
    {
        const int minLen = 8 + 4;
        if (payload.Length < minLen)
        {
            return Result.Error<IReadOnlyList<(ushort LogicalTypeTag, long Delta)>>(
                new SimpleError(
                    "Type cardinality delta payload too small.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        // Starts past the 8-byte transaction id, which is not read.
        int p = 8;
        const int stride = 10;
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(payload[p..]);
        p += 4;
        // Computed in long so a huge count cannot overflow; count 3 needs 30 bytes after the
        // header, so a 41-byte payload fails here before the list is allocated.
        if ((long)count * stride > payload.Length - p)
        {
            return Result.Error<IReadOnlyList<(ushort LogicalTypeTag, long Delta)>>(
                new SimpleError(
                    "Type cardinality delta truncated.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        var list = new List<(ushort LogicalTypeTag, long Delta)>(checked((int)count));
        for (uint i = 0; i < count; i++)
        {
            if (payload.Length < p + stride)
            {
                return Result.Error<IReadOnlyList<(ushort LogicalTypeTag, long Delta)>>(
                    new SimpleError(
                        "Type cardinality delta truncated.",
                        "MDB_WAL_PAYLOAD",
                        ErrorSeverity.Error));
            }

            ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(payload[p..]);
            p += 2;
            long d = BinaryPrimitives.ReadInt64LittleEndian(payload[p..]);
            p += 8;
            list.Add((tag, d));
        }

        // For count 3 the payload must be exactly 42 bytes; extra bytes are an error, not ignored.
        if (p != payload.Length)
        {
            return Result.Error<IReadOnlyList<(ushort LogicalTypeTag, long Delta)>>(
                new SimpleError(
                    "Type cardinality delta trailing bytes.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        return Result.Success<IReadOnlyList<(ushort LogicalTypeTag, long Delta)>>(list);
    }
}
