/*
 * Converts a batch of text payloads for one logical type, tagged with a signed starting index, to
 * and from a WAL payload. GetPayloadByteLength and WritePayload must be given the same strings,
 * because the length is summed from their UTF-8 sizes and the writer fills exactly that many
 * bytes. Build pairs them on a fresh array. TryParse reads the header, bounds the string count by
 * the bytes left, then decodes each length-prefixed string and rejects any trailing bytes.
 */
namespace TalreVio.Wal;

using System.Buffers.Binary;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// <c>u64 txnId</c> | <c>u32 utf8Len</c> | <c>utf8 logical type</c> | <c>i32 LE payloadRangeStart</c> |
/// <c>u32 payloadCount</c> | [ <c>u32 utf8Len</c>, <c>utf8 bytes</c> ]{payloadCount}.
/// </summary>
internal static class LorrovexWalUpdateTelemetryPayloadBatchPayloadCodec
{
    internal static int GetPayloadByteLength(int logicalTypeNameUtf8ByteCount, ReadOnlySpan<string> payloads)
    {
        // The fixed part is 20 bytes plus the name; a 3-byte name with strings "ab" and "" totals
        // 23 + 6 + 4 = 33 bytes.
        int len = 8 + 4 + logicalTypeNameUtf8ByteCount + 4 + 4;

        for (int i = 0; i < payloads.Length; i++)
        {
            // A null entry makes GetByteCount throw, so every string must be non-null.
            len += 4 + System.Text.Encoding.UTF8.GetByteCount(payloads[i]);
        }

        return len;
    }

    internal static void WritePayload(Span<byte> destination, ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, int rangeStart, ReadOnlySpan<string> payloads)
    {
        Span<byte> p = destination;
        BinaryPrimitives.WriteUInt64LittleEndian(p, txnId);
        p = p[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)logicalTypeNameUtf8.Length);
        p = p[4..];
        logicalTypeNameUtf8.CopyTo(p);
        p = p[logicalTypeNameUtf8.Length..];
        // rangeStart is written as given, negative values included.
        BinaryPrimitives.WriteInt32LittleEndian(p, rangeStart);
        p = p[4..];
        BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)payloads.Length);
        p = p[4..];

        for (int i = 0; i < payloads.Length; i++)
        {
            // Recomputed with the same encoding, so each prefix matches the bytes counted by
            // GetPayloadByteLength.
            var sUtf8 = System.Text.Encoding.UTF8.GetByteCount(payloads[i]);
            BinaryPrimitives.WriteUInt32LittleEndian(p, (uint)sUtf8);
            p = p[4..];
            System.Text.Encoding.UTF8.GetBytes(payloads[i].AsSpan(), p);
            p = p[sUtf8..];
        }
    }

    internal static byte[] Build(ulong txnId, ReadOnlySpan<byte> logicalTypeNameUtf8, int rangeStart, string[] payloads)
    {
        var payload = new byte[GetPayloadByteLength(logicalTypeNameUtf8.Length, payloads)];
        WritePayload(payload, txnId, logicalTypeNameUtf8, rangeStart, payloads);
        return payload;
    }

    internal static Result<(ulong TxnId, string LogicalTypeName, int PayloadRangeStart, string[] Payloads)> TryParse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 8 + 4 + 4 + 4)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, int PayloadRangeStart, string[] Payloads)>(
                new SimpleError(
                    "UpdateTelemetryPayloadBatch payload too small.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        ulong txnId = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        int pos = 8;
        uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
        pos += 4;
        // Long arithmetic prevents wrap on a corrupt name length and guarantees room for the range
        // start and count fields.
        if (payload.Length < pos + (long)nameLen + 4 + 4)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, int PayloadRangeStart, string[] Payloads)>(
                new SimpleError(
                    "UpdateTelemetryPayloadBatch payload truncated.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        var name = System.Text.Encoding.UTF8.GetString(payload.Slice(pos, (int)nameLen));
        pos += (int)nameLen;
        int payloadRangeStart = BinaryPrimitives.ReadInt32LittleEndian(payload[pos..]);
        pos += 4;
        uint payloadCount = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
        pos += 4;
        // Each string needs at least its 4-byte prefix, so a count whose prefixes alone exceed the
        // rest is rejected before the array is allocated; this also keeps the int cast below from
        // overflowing.
        if ((long)payloadCount * 4L > payload.Length - pos)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, int PayloadRangeStart, string[] Payloads)>(
                new SimpleError(
                    "UpdateTelemetryPayloadBatch string length truncated.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        var texts = new string[(int)payloadCount];

        for (int i = 0; i < texts.Length; i++)
        {
            // Still needed because bytes taken by earlier strings are not counted by the upfront
            // check.
            if (payload.Length < pos + 4)
            {
                return Result.Error<(ulong TxnId, string LogicalTypeName, int PayloadRangeStart, string[] Payloads)>(
                    new SimpleError(
                        "UpdateTelemetryPayloadBatch string length truncated.",
                        "MDB_WAL_PAYLOAD",
                        ErrorSeverity.Error));
            }

            uint sUtf8 = BinaryPrimitives.ReadUInt32LittleEndian(payload[pos..]);
            pos += 4;
            // The long sum keeps a length near the u32 limit from wrapping past the bounds check.
            if (payload.Length < pos + (long)sUtf8)
            {
                return Result.Error<(ulong TxnId, string LogicalTypeName, int PayloadRangeStart, string[] Payloads)>(
                    new SimpleError(
                        "UpdateTelemetryPayloadBatch string bytes truncated.",
                        "MDB_WAL_PAYLOAD",
                        ErrorSeverity.Error));
            }

            // Encoding.UTF8 replaces invalid byte sequences instead of throwing, so malformed text
            // decodes without an error.
            texts[i] = System.Text.Encoding.UTF8.GetString(payload.Slice(pos, (int)sUtf8));
            pos += (int)sUtf8;
        }

        // Anything left after the last string is treated as corruption rather than ignored.
        if (pos != payload.Length)
        {
            return Result.Error<(ulong TxnId, string LogicalTypeName, int PayloadRangeStart, string[] Payloads)>(
                new SimpleError(
                    "UpdateTelemetryPayloadBatch trailing bytes.",
                    "MDB_WAL_PAYLOAD",
                    ErrorSeverity.Error));
        }

        return Result.Success<(ulong TxnId, string LogicalTypeName, int PayloadRangeStart, string[] Payloads)>((txnId, name, payloadRangeStart, texts));
    }
}
