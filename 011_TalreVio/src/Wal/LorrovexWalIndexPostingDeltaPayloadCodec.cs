/*
 * Serializes a transaction's index posting changes into a WAL record payload, and parses such a
 * payload back into op objects. Build writes a little-endian layout: an 8-byte transaction id,
 * then a 4-byte op count. Each op follows as a kind byte, a length-prefixed UTF-8 type name and
 * index signature, a length-prefixed index key encoded by the postings wire codec, and a 4-byte
 * row index. AddContiguousRange ops also carry a 4-byte count. TryParse walks the same layout with
 * bounds checks and reports bad input as MDB_WAL_PAYLOAD errors. It skips the transaction id, so
 * the returned ops carry none.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using TalreVio.Binary;
using TalreVio.Index;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Wal;

internal static class LorrovexWalIndexPostingDeltaPayloadCodec
{
    /// <summary>
    /// Builds the payload in a MemoryStream, reusing the stack buffers u64 and u32 for every
    /// fixed-width field. For example, a non-range op with a 1-byte type name, a 3-byte signature
    /// and a 5-byte encoded key takes 1 + (4+1) + (4+3) + (4+5) + 4 = 26 bytes, and an
    /// AddContiguousRange op adds 4 more.
    /// </summary>
    internal static byte[] Build(ulong txnId, IReadOnlyList<LorrovexIndexPostingWalOp> ops)
    {
        using var ms = new MemoryStream();
        Span<byte> u64 = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(u64, txnId);
        ms.Write(u64);

        Span<byte> u32 = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)ops.Count);
        ms.Write(u32);

        // Index keys are encoded into this 512-byte buffer; a longer key is encoded into a buffer
        // as large as live indexing accepts, and only a key that still does not fit makes Build throw.
        Span<byte> keyScratch = stackalloc byte[512];

        foreach (LorrovexIndexPostingWalOp op in ops)
        {
            ms.WriteByte((byte)op.Kind);
            WriteUtf8(ms, op.LogicalTypeName);
            WriteUtf8(ms, op.IndexSignature);

            Result<int> keyLenRes = LorrovexIndexPostingsV1WireCodec.TryWriteIndexKey(op.FirstKey, keyScratch);
            // Any key encode failure while the buffer is still 512 bytes triggers one retry with
            // 64 KiB. Because keyScratch stays grown, later ops in the same call encode straight
            // into the larger buffer and get no second retry.
            if (keyLenRes.IsError(out _) && keyScratch.Length < 65536)
            {
                keyScratch = new byte[65536];
                keyLenRes = LorrovexIndexPostingsV1WireCodec.TryWriteIndexKey(op.FirstKey, keyScratch);
            }

            if (!keyLenRes.IsSuccess(out int keyLen, out IError? keyErr))
            {
                // Build returns raw bytes rather than a Result, so an encode failure surfaces as
                // an exception, carrying the codec's message when there is one.
                throw new InvalidOperationException(keyErr?.Message ?? "Index key encode failed for WAL index delta.");
            }

            BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)keyLen);
            ms.Write(u32);
            ms.Write(keyScratch[..keyLen]);

            BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)op.RowIndex);
            ms.Write(u32);
            // The count field exists only for this kind. TryParse reads it under the same
            // condition and gives other kinds a count of 1, so the two must stay in step.
            if (op.Kind == LorrovexIndexPostingWalOpKind.AddContiguousRange)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(u32, (uint)op.ContiguousCount);
                ms.Write(u32);
            }
        }

        return ms.ToArray();
    }

    internal static Result<IReadOnlyList<LorrovexIndexPostingWalOp>> TryParse(ReadOnlySpan<byte> payload)
    {
        // 12 bytes covers the transaction id and op count; the op loop checks every later field
        // itself.
        if (payload.Length < 12)
        {
            return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                new SimpleError("Index posting delta payload too small.", "MDB_WAL_PAYLOAD"));
        }

        // Offset starts at 8, past the transaction id, which this parser does not return.
        var o = 8;
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]);
        o += 4;

        var list = new List<LorrovexIndexPostingWalOp>(checked((int)count));

        for (uint i = 0; i < count; i++)
        {
            if (payload.Length < o + 1)
            {
                return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                    new SimpleError("Index posting delta truncated.", "MDB_WAL_PAYLOAD"));
            }

            byte kindRaw = payload[o];
            o++;
            // Unknown kind bytes are rejected before any field that depends on the kind is read.
            if (!Enum.IsDefined(typeof(LorrovexIndexPostingWalOpKind), kindRaw))
            {
                return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                    new SimpleError("Unknown index posting WAL op kind.", "MDB_WAL_PAYLOAD"));
            }

            var kind = (LorrovexIndexPostingWalOpKind)kindRaw;

            Result<(string Text, int Next)> typeNameRes = ReadUtf8(payload, o);
            if (!typeNameRes.IsSuccess(out (string Text, int Next) namePack, out IError? typeNameErr))
            {
                return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(typeNameErr!);
            }

            o = namePack.Next;

            Result<(string Text, int Next)> signatureRes = ReadUtf8(payload, o);
            if (!signatureRes.IsSuccess(out (string Text, int Next) sigPack, out IError? signatureErr))
            {
                return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(signatureErr!);
            }

            o = sigPack.Next;

            if (payload.Length < o + 4)
            {
                return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                    new SimpleError("Index posting delta truncated.", "MDB_WAL_PAYLOAD"));
            }

            var keyLen = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]));
            o += 4;
            // Checks the key bytes and the following 4-byte row index together, so the row read
            // below needs no separate check.
            if (payload.Length < o + keyLen + 4)
            {
                return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                    new SimpleError("Index posting delta truncated.", "MDB_WAL_PAYLOAD"));
            }

            Result<ValmeDor.LorrovexCellValue> keyRes = LorrovexIndexPostingsV1WireCodec.TryReadIndexKey(payload.Slice(o, keyLen), out int consumed);
            // The key decoder must consume exactly keyLen bytes. If it consumes fewer without
            // reporting an error itself, this is returned as a length mismatch.
            if (!keyRes.IsSuccess(out ValmeDor.LorrovexCellValue key, out IError? keyErr) || consumed != keyLen)
            {
                return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                    keyErr ?? new SimpleError("Index key length mismatch.", "MDB_WAL_PAYLOAD"));
            }

            o += keyLen;

            var rowIndex = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]));
            o += 4;

            var contiguousCount = 1;
            if (kind == LorrovexIndexPostingWalOpKind.AddContiguousRange)
            {
                if (payload.Length < o + 4)
                {
                    return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                        new SimpleError("Index posting delta truncated.", "MDB_WAL_PAYLOAD"));
                }

                contiguousCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload[o..]));
                o += 4;
                // A range of zero rows is rejected. Negative values can't reach this test, because
                // the checked cast throws OverflowException for counts above int.MaxValue.
                if (contiguousCount <= 0)
                {
                    return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                        new SimpleError("Index posting contiguous count invalid.", "MDB_WAL_PAYLOAD"));
                }
            }

            list.Add(
                new LorrovexIndexPostingWalOp(
                    kind,
                    namePack.Text,
                    sigPack.Text,
                    key,
                    rowIndex,
                    contiguousCount));
        }

        // The payload must end exactly after the last op; with a count of zero that means exactly
        // 12 bytes.
        if (o != payload.Length)
        {
            return Result.Error<IReadOnlyList<LorrovexIndexPostingWalOp>>(
                new SimpleError("Index posting delta trailing bytes.", "MDB_WAL_PAYLOAD"));
        }

        return Result.Success<IReadOnlyList<LorrovexIndexPostingWalOp>>(list);
    }

    /// <summary>
    /// Writes a 4-byte little-endian byte length followed by the UTF-8 bytes, the form ReadUtf8
    /// expects.
    /// </summary>
    private static void WriteUtf8(MemoryStream ms, string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s);
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(len, (uint)b.Length);
        ms.Write(len);
        ms.Write(b);
    }

    /// <summary>
    /// Returns the decoded text and the offset just past it so the caller can continue. A missing
    /// length prefix, or too few bytes for the text, gives a truncation error. A length above
    /// int.MaxValue throws OverflowException from the checked cast.
    /// </summary>
    private static Result<(string Text, int Next)> ReadUtf8(ReadOnlySpan<byte> payload, int offset)
    {
        if (payload.Length < offset + 4)
        {
            return Result.Error<(string Text, int Next)>(
                new SimpleError("Index posting delta truncated.", "MDB_WAL_PAYLOAD"));
        }

        var len = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]));
        offset += 4;
        if (payload.Length < offset + len)
        {
            return Result.Error<(string Text, int Next)>(
                new SimpleError("Index posting delta truncated.", "MDB_WAL_PAYLOAD"));
        }

        string s = Encoding.UTF8.GetString(payload.Slice(offset, len));
        return Result.Success<(string Text, int Next)>((s, offset + len));
    }
}
