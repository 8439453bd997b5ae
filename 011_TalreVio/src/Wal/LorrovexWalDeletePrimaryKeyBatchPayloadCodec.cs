/*
 * Encodes and decodes the WAL payload that deletes several rows by primary key in one record. The
 * layout is a little-endian u64 transaction id, a u32-prefixed UTF-8 type name, a u32 key count,
 * then each key as a u32 length followed by its bytes. Build sizes its buffer through
 * GetPayloadByteLength and writes the fields in that order. TryParse reads them back in the same
 * order and returns an error result, instead of throwing, on short, oversized or trailing data.
 */
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

/// <summary>WAL payload for multi-key in-place delete (<see cref="LorrovexWalRecordType.DeleteRowByPrimaryKeyBatch"/>).</summary>
internal static class LorrovexWalDeletePrimaryKeyBatchPayloadCodec
{
    /// <summary>
    /// The fixed part is 12 header bytes plus 4 for the key count, and each key adds 4 length
    /// bytes. For example, a 5-byte name and keys of 3 and 4 bytes give 12+5+4+8+7 = 36. Checked
    /// arithmetic throws OverflowException if the total, or the key-byte sum cast to int, exceeds
    /// int.MaxValue.
    /// </summary>
    internal static int GetPayloadByteLength(int logicalTypeNameUtf8ByteCount, int keyCount, long primaryKeyBytesTotal)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(logicalTypeNameUtf8ByteCount);
        ArgumentOutOfRangeException.ThrowIfNegative(keyCount);
        ArgumentOutOfRangeException.ThrowIfNegative(primaryKeyBytesTotal);
        // TxnId + name len + name + key count + sum(per-key u32 len + bytes)
        return checked(12 + logicalTypeNameUtf8ByteCount + 4 + keyCount * 4 + (int)primaryKeyBytesTotal);
    }

    internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, IReadOnlyList<byte[]> primaryKeys)
    {
        ArgumentNullException.ThrowIfNull(primaryKeys);
        // The sum is a long so that many large keys cannot wrap it. A null key throws here, before
        // anything is allocated or written.
        long sum = 0;
        for (int i = 0; i < primaryKeys.Count; i++)
        {
            var k = primaryKeys[i];
            if (k is null)
            {
                throw new ArgumentNullException(nameof(primaryKeys), $"primaryKeys[{i}] is null.");
            }
            sum += k.Length;
        }

        // The buffer is sized exactly, so each write advances the span and the last key ends at
        // the buffer's end. An empty key list yields 16 bytes plus the name.
        var payload = new byte[GetPayloadByteLength(logicalTypeNameUtf8.Length, primaryKeys.Count, sum)];
        var span = payload.AsSpan();
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(span, txnId);
        span = span[8..];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)logicalTypeNameUtf8.Length);
        span = span[4..];
        logicalTypeNameUtf8.CopyTo(span);
        span = span[logicalTypeNameUtf8.Length..];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)primaryKeys.Count);
        span = span[4..];
        for (int i = 0; i < primaryKeys.Count; i++)
        {
            var k = primaryKeys[i];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)k.Length);
            span = span[4..];
            k.CopyTo(span);
            span = span[k.Length..];
        }

        return payload;
    }

    internal static Robotico.Result.Result<(ulong TxnId, string LogicalTypeName, List<byte[]> PrimaryKeys)> TryParse(ReadOnlySpan<byte> payload)
    {
        // Sixteen bytes is the smallest valid payload: the transaction id, a zero name length and
        // a zero key count.
        if (payload.Length < 16)
        {
            return Robotico.Result.Result.Error<(ulong, string, List<byte[]>)>(new SimpleError(
                "DeleteRowByPrimaryKeyBatch payload too small.", "MDB_WAL_PAYLOAD"));
        }

        var txnId = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var nameLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(payload[8..]);
        int pos = 12;
        // The length check keeps 4 bytes free after the name, so the key-count read below stays in
        // bounds.
        if (nameLen > int.MaxValue || payload.Length - pos - 4 < (int)nameLen)
        {
            return Robotico.Result.Result.Error<(ulong, string, List<byte[]>)>(new SimpleError(
                "DeleteRowByPrimaryKeyBatch payload truncated.", "MDB_WAL_PAYLOAD"));
        }

        var logicalType = Encoding.UTF8.GetString(payload.Slice(pos, (int)nameLen));
        pos += (int)nameLen;
        uint keyCount = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
        pos += 4;
        // Capacity is capped at 1024, so a corrupt key count cannot force a huge allocation before
        // the truncation checks reject it.
        var list = new List<byte[]>((int)Math.Min(keyCount, 1024));
        for (uint i = 0; i < keyCount; i++)
        {
            if (payload.Length < pos + 4)
            {
                return Robotico.Result.Result.Error<(ulong, string, List<byte[]>)>(new SimpleError(
                    "DeleteRowByPrimaryKeyBatch key length truncated.", "MDB_WAL_PAYLOAD"));
            }

            var klen = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
            pos += 4;
            // Subtracting from the length avoids the overflow that pos + klen could cause.
            if (klen > int.MaxValue || payload.Length - pos < (int)klen)
            {
                return Robotico.Result.Result.Error<(ulong, string, List<byte[]>)>(new SimpleError(
                    "DeleteRowByPrimaryKeyBatch key bytes truncated.", "MDB_WAL_PAYLOAD"));
            }

            // ToArray copies the bytes, so the result does not alias the caller's buffer.
            var kb = payload.Slice(pos, (int)klen).ToArray();
            pos += (int)klen;
            list.Add(kb);
        }

        // Leftover bytes after the last key make the payload invalid.
        if (pos != payload.Length)
        {
            return Robotico.Result.Result.Error<(ulong, string, List<byte[]>)>(new SimpleError(
                "DeleteRowByPrimaryKeyBatch trailing bytes.", "MDB_WAL_PAYLOAD"));
        }

        return Robotico.Result.Result.Success<(ulong, string, List<byte[]>)>((txnId, logicalType, list));
    }
}
