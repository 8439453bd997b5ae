/*
 * Builds and checks the framed index-postings section of the primary file, and encodes single
 * index keys inside it. A section is a 20-byte header (8-byte magic, version 1, payload length,
 * CRC-32 of the payload) followed by the payload. TryParseSectionOffset locates the section from
 * the file header, and TryValidateAndExtractPayload checks the frame and returns a copy of the
 * payload. Each index key is a 2-byte wire type, a null flag byte, then a type-specific
 * little-endian payload. TryWriteIndexKey and TryReadIndexKey dispatch by wire type to scalar,
 * vector/matrix, NTS geometry and scientific helpers that mirror each other byte for byte.
 */
#pragma warning disable CA1859 // Internal codec returns IError / Result payloads
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using TalreVio.Hashing;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>Section wire format and index key codec for index postings (v1).</summary>
internal static class LorrovexIndexPostingsV1WireCodec
{
    /// <summary>
    /// Upper bound on the two's-complement byte count of a BigInteger key. The writer refuses
    /// larger values, and the reader treats a larger stored count as truncation, so both sides hold
    /// to the same 240-byte limit.
    /// </summary>
    internal const int MaxBigIntegerIndexKeyPayloadBytes = 240;
    /// <summary>
    /// Upper bound on the WKB bytes of a curve or other NTS geometry key, checked on both write and
    /// read. Envelope keys use a fixed 32-byte form and are not subject to it.
    /// </summary>
    internal const int MaxGeometryIndexKeyWkbBytes = 240;

    /// <summary>
    /// Stores a float as its raw IEEE 754 bit pattern in little-endian order, so NaN payloads and
    /// negative zero round-trip exactly through ReadSingleLe. The span must hold at least 4 bytes.
    /// </summary>
    private static void WriteSingleLe(Span<byte> d, float value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(d, BitConverter.SingleToInt32Bits(value));
    }

    /// <summary>
    /// Inverse of WriteSingleLe: reads 4 little-endian bytes and reinterprets them as a float, with
    /// no numeric conversion.
    /// </summary>
    private static float ReadSingleLe(ReadOnlySpan<byte> s)
    {
        return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(s));
    }

    /// <summary>
    /// Wraps a payload in the section frame: 8-byte magic at offset 0, version 1 at 8, payload
    /// length at 12, CRC at 16, payload from 20. For a 100-byte payload the result is 120 bytes. It
    /// never returns an error in this code, and TryValidateAndExtractPayload checks exactly this
    /// layout.
    /// </summary>
    internal static Result<byte[]> TryComposeSection(ReadOnlySpan<byte> payload)
    {
        // The CRC covers only the payload, not the magic, version or length fields, which matches
        // the check on the read side.
        uint crc = LorrovexIeeeCrc32.Compute(payload);
        byte[] section = new byte[20 + payload.Length];
        LorrovexIndexPostingsSectionConstants.MagicAscii.CopyTo(section.AsSpan(0, 8));
        // Version is fixed at 1, and the reader rejects any other value.
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(8), 1u);
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(12), (uint)payload.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(16), crc);
        payload.CopyTo(section.AsSpan(20));
        return Result.Success(section);
    }

    /// <summary>
    /// Locates the postings section inside a file of fileLengthBytes, using offsets from the
    /// header. The section runs from IndexPostingsOffsetBytes up to TypeCardinalityOffsetBytes when
    /// that is set, otherwise up to FilePayloadLengthBytes. When a section is present it returns
    /// the start offset and fills both outs, and the caller then reads sectionTotalLength bytes for
    /// TryValidateAndExtractPayload.
    /// </summary>
    internal static Result<int> TryParseSectionOffset(
        long fileLengthBytes,
        LorrovexFileHeader header,
        out int sectionStartOffset,
        out int sectionTotalLength)
    {
        // Outs are zeroed first so that every early return, including the absent-section case,
        // leaves them defined.
        sectionStartOffset = 0;
        sectionTotalLength = 0;
        // An offset of zero means the file has no postings section. The result is success with 0
        // and both outs stay 0, so success alone does not mean a section exists;
        // sectionTotalLength tells the cases apart.
        if (header.IndexPostingsOffsetBytes == 0UL)
        {
            return Result.Success(0);
        }

        // The file must be at least as long as the payload length the header declares; otherwise
        // the end offset chosen below could point past real data.
        if ((ulong)fileLengthBytes < header.FilePayloadLengthBytes)
        {
            return Result.Error<int>(
                new SimpleError("Primary file shorter than declared payload.", "MDB_FILE_SIZE"));
        }

        // Checked cast: an offset above int.MaxValue throws OverflowException rather than
        // returning an error result.
        int start = checked((int)header.IndexPostingsOffsetBytes);
        // Rejects a start beyond the end of the file. A start equal to the file length passes here
        // but fails the end check, because end must be strictly greater than start and no greater
        // than the file length.
        if (start > fileLengthBytes)
        {
            return Result.Error<int>(
                new SimpleError("Index postings section starts past EOF.", "MDB_INDEX_POSTINGS"));
        }

        // The next section boundary ends this one: the type cardinality data when its offset is
        // non-zero, otherwise the end of the declared payload.
        ulong end = header.TypeCardinalityOffsetBytes > 0UL
            ? header.TypeCardinalityOffsetBytes
            : header.FilePayloadLengthBytes;
        // Worked example: offset 4096, type cardinality offset 5120 and file length 8192 give an
        // end of 5120. That is above 4096 and within the file, so the section is 1024 bytes long.
        if (end <= header.IndexPostingsOffsetBytes || end > (ulong)fileLengthBytes)
        {
            return Result.Error<int>(
                new SimpleError("Index postings section end offset out of range.", "MDB_INDEX_POSTINGS"));
        }

        // The total covers the 20-byte frame header plus the payload.
        sectionTotalLength = checked((int)end - start);
        // Anything shorter than the 20-byte frame header cannot hold the magic, version, length
        // and CRC.
        if (sectionTotalLength < 20)
        {
            return Result.Error<int>(
                new SimpleError("Index postings section truncated.", "MDB_INDEX_POSTINGS"));
        }

        sectionStartOffset = start;
        return Result.Success(sectionStartOffset);
    }

    /// <summary>
    /// Checks a whole section slice in this order: minimum size, magic, version, exact length, CRC.
    /// Only when every check passes does it return the payload bytes; each failure returns an
    /// MDB_INDEX_POSTINGS error whose message names the failed check.
    /// </summary>
    internal static Result<ReadOnlyMemory<byte>> TryValidateAndExtractPayload(ReadOnlySpan<byte> sectionBytes)
    {
        if (sectionBytes.Length < 20)
        {
            return Result.Error<ReadOnlyMemory<byte>>(
                new SimpleError("Index postings section header too small.", "MDB_INDEX_POSTINGS"));
        }

        // The first 8 bytes must match the section magic byte for byte.
        if (!sectionBytes[..8].SequenceEqual(LorrovexIndexPostingsSectionConstants.MagicAscii))
        {
            return Result.Error<ReadOnlyMemory<byte>>(
                new SimpleError("Index postings section magic mismatch.", "MDB_INDEX_POSTINGS"));
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[8..]) != 1u)
        {
            return Result.Error<ReadOnlyMemory<byte>>(
                new SimpleError("Unsupported index postings section version.", "MDB_INDEX_POSTINGS"));
        }

        // The length field is unsigned on disk and is kept as a long, so a value above
        // int.MaxValue fails the exact-length comparison below, which also rejects both trailing
        // bytes and a short section.
        long payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[12..]);
        // The CRC is read here but compared only after the slice length is known to be exact.
        uint storedCrc = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[16..]);
        // This is an equality test, not a lower bound. With a 100-byte payload the slice must be
        // exactly 120 bytes, so a slice that also takes in bytes of the following section is
        // rejected.
        if (sectionBytes.Length != 20 + payloadLength)
        {
            return Result.Error<ReadOnlyMemory<byte>>(
                new SimpleError("Index postings section length mismatch.", "MDB_INDEX_POSTINGS"));
        }

        // The cast cannot overflow here, since the equality above holds only when payloadLength is
        // the span length minus 20.
        ReadOnlySpan<byte> payload = sectionBytes.Slice(20, (int)payloadLength);
        // A payload whose checksum differs from the stored value is rejected before any key inside
        // it is parsed.
        if (LorrovexIeeeCrc32.Compute(payload) != storedCrc)
        {
            return Result.Error<ReadOnlyMemory<byte>>(
                new SimpleError("Index postings section CRC mismatch.", "MDB_INDEX_POSTINGS"));
        }

        // ToArray copies the payload, so the returned memory stays valid after the caller reuses
        // or drops the section buffer.
        return Result.Success((ReadOnlyMemory<byte>)payload.ToArray());
    }

    /// <summary>
    /// Encodes one key into destination and returns the number of bytes written. The layout is the
    /// wire type as a 2-byte little-endian value, a flag byte that is 1 for null and 0 otherwise,
    /// then the type's payload. At least 4 bytes are required up front, even though a null key uses
    /// only 3. For example, an Int32 value of 5 takes 3 header bytes plus 05 00 00 00, so the
    /// result is 7.
    /// </summary>
    internal static Result<int> TryWriteIndexKey(LorrovexCellValue value, Span<byte> destination)
    {
        if (destination.Length < 4)
        {
            return Result.Error<int>(new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
        }

        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)value.WireType);
        destination[2] = value.IsNull ? (byte)1 : (byte)0;
        int written = 3;
        // A null key carries no payload, so the reader stops after the flag byte and rebuilds the
        // null with the same wire type.
        if (value.IsNull)
        {
            return Result.Success(written);
        }

        // Payload writing starts at offset 3, and every helper returns the new total from the
        // key's start, not just the payload size.
        return TryWriteIndexKeyPayload(value, destination, written);
    }

    /// <summary>
    /// Dispatches on the wire type to write the payload after the 3-byte header. Each fixed-size
    /// branch checks the remaining room before writing, so a too-small buffer returns an error with
    /// only the header written. The return value is the running total counted from the start of the
    /// key.
    /// </summary>
    private static Result<int> TryWriteIndexKeyPayload(
        LorrovexCellValue value,
        Span<byte> destination,
        int written)
    {
        ValmeDorType w = value.WireType;
        switch (w)
        {
            // Int32 and DateOnly share a 4-byte signed slot. DateOnly is stored as its DayNumber,
            // which the reader turns back into a date with DateOnly.FromDayNumber.
            case ValmeDorType.Int32:
            case ValmeDorType.DateOnly:
                if (destination.Length < written + 4)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteInt32LittleEndian(
                    destination[written..],
                    w == ValmeDorType.DateOnly ? value.GetDateOnly().DayNumber : value.GetInt32());
                written += 4;
                return Result.Success(written);

            // Int64 and TimeOnly share an 8-byte slot. TimeOnly is stored as its tick count and
            // rebuilt by the TimeOnly tick constructor on read.
            case ValmeDorType.Int64:
            case ValmeDorType.TimeOnly:
                if (destination.Length < written + 8)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteInt64LittleEndian(
                    destination[written..],
                    w == ValmeDorType.TimeOnly ? value.GetTimeOnly().Ticks : value.Int64Bits);
                written += 8;
                return Result.Success(written);

            // Half is stored as its raw 16-bit pattern, so NaN payloads and signed zero are kept
            // exactly as written.
            case ValmeDorType.Half:
                if (destination.Length < written + 2)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteUInt16LittleEndian(destination[written..], BitConverter.HalfToUInt16Bits(value.GetHalf()));
                written += 2;
                return Result.Success(written);

            case ValmeDorType.Int128:
                if (destination.Length < written + 16)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteInt128LittleEndian(destination[written..], value.GetInt128());
                written += 16;
                return Result.Success(written);

            case ValmeDorType.UInt128:
                if (destination.Length < written + 16)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteUInt128LittleEndian(destination[written..], value.GetUInt128());
                written += 16;
                return Result.Success(written);

            // Complex takes 16 bytes: the real part's double bits first, then the imaginary
            // part's, the same order TryReadScalarIndexKeyPayload reads them back.
            case ValmeDorType.Complex:
            {
                if (destination.Length < written + 16)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                Complex z = value.GetComplex();
                BinaryPrimitives.WriteInt64LittleEndian(
                    destination[written..],
                    BitConverter.DoubleToInt64Bits(z.Real));
                BinaryPrimitives.WriteInt64LittleEndian(
                    destination[(written + 8)..],
                    BitConverter.DoubleToInt64Bits(z.Imaginary));
                written += 16;
                return Result.Success(written);
            }

            // Fixed-size float aggregates go to TryWriteGeometryIndexKeyPayload, which works out
            // the payload size from the wire type.
            case ValmeDorType.Vector2:
            case ValmeDorType.Vector3:
            case ValmeDorType.Vector4:
            case ValmeDorType.Quaternion:
            case ValmeDorType.Matrix3x2:
            case ValmeDorType.Matrix4x4:
                return TryWriteGeometryIndexKeyPayload(value, destination, written);

            // Curves, multi-geometries, general geometry and envelopes go to
            // TryWriteNtsIndexKeyPayload. It uses a fixed 32-byte form for Envelope and a
            // length-prefixed WKB form for the rest.
            case ValmeDorType.CircularString:
            case ValmeDorType.CompoundCurve:
            case ValmeDorType.CurvePolygon:
            case ValmeDorType.MultiPoint:
            case ValmeDorType.MultiLineString:
            case ValmeDorType.MultiPolygon:
            case ValmeDorType.Geometry:
            case ValmeDorType.Envelope:
                return TryWriteNtsIndexKeyPayload(value, destination, written);

            // Measurement, Quantity and SiUnit are written by TryWriteScientificIndexKeyPayload.
            case ValmeDorType.Measurement:
            case ValmeDorType.Quantity:
            case ValmeDorType.SiUnit:
                return TryWriteScientificIndexKeyPayload(value, destination, written);

            // BigInteger is a 4-byte byte count followed by the signed little-endian
            // two's-complement bytes. Example: 255 needs two bytes (FF 00) so the sign bit stays
            // clear, so the payload is 6 bytes and the whole key 9.
            case ValmeDorType.BigInteger:
            {
                BigInteger big = value.GetBigInteger();
                int byteCount = big.GetByteCount(isUnsigned: false);
                // The size limit is checked before the buffer size, so an oversized value gets its
                // own error whatever the destination length.
                if (byteCount > MaxBigIntegerIndexKeyPayloadBytes)
                {
                    return Result.Error<int>(
                        new SimpleError("BigInteger index key payload exceeds postings v1 max.", "MDB_INDEX_POSTINGS"));
                }

                if (destination.Length < written + 4 + byteCount)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteUInt32LittleEndian(destination[written..], (uint)byteCount);
                written += 4;
                // TryWriteBytes must produce exactly the byte count already stored in the prefix.
                // A mismatch would leave the prefix disagreeing with the bytes that follow, so it
                // is reported as an error.
                if (!big.TryWriteBytes(destination[written..], out int actual, isUnsigned: false, isBigEndian: false)
                    || actual != byteCount)
                {
                    return Result.Error<int>(
                        new SimpleError("BigInteger index key encode failed.", "MDB_INDEX_POSTINGS"));
                }

                written += byteCount;
                return Result.Success(written);
            }

            // UInt32 is taken from the low 32 bits of Int64Bits and written as 4 unsigned bytes.
            case ValmeDorType.UInt32:
                if (destination.Length < written + 4)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteUInt32LittleEndian(destination[written..], (uint)value.Int64Bits);
                written += 4;
                return Result.Success(written);

            // UInt64 is taken from the UInt64Bits accessor and written as the full 8 bytes.
            case ValmeDorType.UInt64:
                if (destination.Length < written + 8)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteUInt64LittleEndian(destination[written..], value.UInt64Bits);
                written += 8;
                return Result.Success(written);

            // Strings and JSON text are a 4-byte UTF-8 byte length followed by the UTF-8 bytes.
            // The count is in bytes, not characters, so "é" has length 2. On this path only the
            // buffer size limits the length.
            case ValmeDorType.Utf8String:
            case ValmeDorType.JsonUtf8:
            {
                string text = w == ValmeDorType.JsonUtf8
                    ? value.GetJsonUtf8String()
                    : value.GetUtf8String();
                byte[] utf8 = Encoding.UTF8.GetBytes(text);
                if (destination.Length < written + 4 + utf8.Length)
                {
                    return Result.Error<int>(
                        new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
                }

                BinaryPrimitives.WriteUInt32LittleEndian(destination[written..], (uint)utf8.Length);
                written += 4;
                utf8.CopyTo(destination[written..]);
                written += utf8.Length;
                return Result.Success(written);
            }

            // Any wire type not listed has no v1 key encoding and is refused. The reader's default
            // branch refuses the same set of types.
            default:
                return Result.Error<int>(
                    new SimpleError("Index posting key wire type not supported in v1 codec.", "MDB_INDEX_POSTINGS"));
        }
    }

    /// <summary>
    /// Decodes one key from the start of source and reports in bytesRead how many bytes it used, so
    /// a caller can step through consecutive keys. Any non-zero flag byte counts as null. On
    /// failure bytesRead holds at most the 3 header bytes, so it does not mark where the next key
    /// starts.
    /// </summary>
    internal static Result<LorrovexCellValue> TryReadIndexKey(
        ReadOnlySpan<byte> source,
        out int bytesRead)
    {
        bytesRead = 0;
        if (source.Length < 3)
        {
            return Result.Error<LorrovexCellValue>(
                new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
        }

        // For a null key this value goes to NullOf as it is. For a non-null key, a type that is
        // not listed ends in the default error of TryReadIndexKeyPayload.
        ValmeDorType wire = (ValmeDorType)BinaryPrimitives.ReadUInt16LittleEndian(source);
        bool isNull = source[2] != 0;
        bytesRead = 3;
        if (isNull)
        {
            return Result.Success(LorrovexCellValue.NullOf(wire));
        }

        ReadOnlySpan<byte> rest = source[3..];
        return TryReadIndexKeyPayload(wire, rest, ref bytesRead);
    }

    /// <summary>
    /// Reads the payload after the header and adds its size to bytesRead only on success. Scalars
    /// are tried first through TryReadScalarIndexKeyPayload. Every other type is matched here, and
    /// the helper results pass through FinishIndexKeyPayload.
    /// </summary>
    private static Result<LorrovexCellValue> TryReadIndexKeyPayload(
        ValmeDorType wire,
        ReadOnlySpan<byte> rest,
        ref int bytesRead)
    {
        // A true return means the type is a scalar, and scalarCell holds either the value or a
        // truncation error. On error scalarBytes is 0, so the addition leaves bytesRead unchanged.
        if (TryReadScalarIndexKeyPayload(wire, rest, out Result<LorrovexCellValue> scalarCell, out int scalarBytes))
        {
            bytesRead += scalarBytes;
            return scalarCell;
        }

        switch (wire)
        {
            case ValmeDorType.Vector2:
            case ValmeDorType.Vector3:
            case ValmeDorType.Vector4:
            case ValmeDorType.Quaternion:
            case ValmeDorType.Matrix3x2:
            case ValmeDorType.Matrix4x4:
                return FinishIndexKeyPayload(
                    TryReadGeometryIndexKeyPayload(wire, rest),
                    ref bytesRead);

            case ValmeDorType.CircularString:
            case ValmeDorType.CompoundCurve:
            case ValmeDorType.CurvePolygon:
            case ValmeDorType.MultiPoint:
            case ValmeDorType.MultiLineString:
            case ValmeDorType.MultiPolygon:
            case ValmeDorType.Geometry:
            case ValmeDorType.Envelope:
                return FinishIndexKeyPayload(
                    TryReadNtsIndexKeyPayload(wire, rest),
                    ref bytesRead);

            case ValmeDorType.Measurement:
            case ValmeDorType.SiUnit:
            case ValmeDorType.Quantity:
                return FinishIndexKeyPayload(
                    TryReadScientificIndexKeyPayload(wire, rest),
                    ref bytesRead);

            case ValmeDorType.BigInteger:
            {
                if (rest.Length < 4)
                {
                    return Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                }

                // The checked cast throws OverflowException for a stored count above int.MaxValue.
                // Otherwise the count is capped at the writer's 240 bytes and must fit in what
                // remains of the input.
                int byteCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(rest));
                if (byteCount > MaxBigIntegerIndexKeyPayloadBytes || rest.Length < 4 + byteCount)
                {
                    return Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                }

                // The bytes are read back as signed little-endian, matching TryWriteBytes on the
                // write side. So FF 00 yields 255, while FF alone would yield -1.
                var big = new BigInteger(rest.Slice(4, byteCount), isUnsigned: false, isBigEndian: false);
                bytesRead += 4 + byteCount;
                return Result.Success(LorrovexCellValue.BigInteger(big));
            }

            case ValmeDorType.Utf8String:
            case ValmeDorType.JsonUtf8:
            {
                if (rest.Length < 4)
                {
                    return Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                }

                // Unlike BigInteger and geometry, string lengths have no fixed cap here; only the
                // remaining input bounds them.
                int byteLen = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(rest));
                if (rest.Length < 4 + byteLen)
                {
                    return Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                }

                bytesRead += 4 + byteLen;
                // Encoding.UTF8 replaces invalid byte sequences instead of failing, so malformed
                // bytes still decode to a string.
                string text = Encoding.UTF8.GetString(rest.Slice(4, byteLen));
                return Result.Success(
                    wire == ValmeDorType.JsonUtf8
                        ? LorrovexCellValue.JsonUtf8(text)
                        : LorrovexCellValue.Utf8String(text));
            }

            default:
                return Result.Error<LorrovexCellValue>(
                    new SimpleError("Index posting key wire type not supported in v1 codec.", "MDB_INDEX_POSTINGS"));
        }
    }

    /// <summary>
    /// Turns a helper's (value, payload size) result into the cell result. It adds the size to
    /// bytesRead only when parsing succeeded, so a failed read never advances the count.
    /// </summary>
    private static Result<LorrovexCellValue> FinishIndexKeyPayload(
        Result<(LorrovexCellValue Value, int PayloadBytes)> parsed,
        ref int bytesRead)
    {
        if (!parsed.IsSuccess(out (LorrovexCellValue Value, int PayloadBytes) ok, out IError? err))
        {
            return Result.Error<LorrovexCellValue>(err!);
        }

        bytesRead += ok.PayloadBytes;
        return Result.Success(ok.Value);
    }

    /// <summary>
    /// Handles the fixed-size scalar types. For any other type it returns false, with cell left at
    /// its default, so the caller goes on to its own switch. For every handled type it returns
    /// true, with cell set to the decoded value or a truncation error, and payloadBytes set only on
    /// success.
    /// </summary>
    private static bool TryReadScalarIndexKeyPayload(
        ValmeDorType wire,
        ReadOnlySpan<byte> rest,
        out Result<LorrovexCellValue> cell,
        out int payloadBytes)
    {
        // Defaults are set first, so the false path and every error path leave payloadBytes at 0.
        cell = default;
        payloadBytes = 0;
        switch (wire)
        {
            case ValmeDorType.Int32:
            {
                if (rest.Length < 4)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 4;
                cell = Result.Success(
                    LorrovexCellValue.Int32(BinaryPrimitives.ReadInt32LittleEndian(rest)));
                return true;
            }

            case ValmeDorType.DateOnly:
            {
                if (rest.Length < 4)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 4;
                // DateOnly.FromDayNumber throws ArgumentOutOfRangeException for a day number
                // outside the DateOnly range. Such a stored value therefore surfaces as an
                // exception rather than an error result.
                cell = Result.Success(
                    LorrovexCellValue.DateOnly(
                        DateOnly.FromDayNumber(BinaryPrimitives.ReadInt32LittleEndian(rest))));
                return true;
            }

            case ValmeDorType.Int64:
            {
                if (rest.Length < 8)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 8;
                cell = Result.Success(
                    LorrovexCellValue.Int64(BinaryPrimitives.ReadInt64LittleEndian(rest)));
                return true;
            }

            case ValmeDorType.TimeOnly:
            {
                if (rest.Length < 8)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 8;
                // The TimeOnly constructor throws ArgumentOutOfRangeException for ticks outside a
                // single day, so an out-of-range stored value surfaces as an exception.
                cell = Result.Success(
                    LorrovexCellValue.TimeOnly(new TimeOnly(BinaryPrimitives.ReadInt64LittleEndian(rest))));
                return true;
            }

            case ValmeDorType.Half:
            {
                if (rest.Length < 2)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 2;
                cell = Result.Success(
                    LorrovexCellValue.Half(
                        BitConverter.UInt16BitsToHalf(BinaryPrimitives.ReadUInt16LittleEndian(rest))));
                return true;
            }

            case ValmeDorType.Int128:
            {
                if (rest.Length < 16)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 16;
                cell = Result.Success(
                    LorrovexCellValue.Int128(BinaryPrimitives.ReadInt128LittleEndian(rest)));
                return true;
            }

            case ValmeDorType.UInt128:
            {
                if (rest.Length < 16)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 16;
                cell = Result.Success(
                    LorrovexCellValue.UInt128(BinaryPrimitives.ReadUInt128LittleEndian(rest)));
                return true;
            }

            case ValmeDorType.Complex:
            {
                if (rest.Length < 16)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                // The real part comes first and the imaginary part second, each from raw double
                // bits, so values round-trip bit for bit.
                long realBits = BinaryPrimitives.ReadInt64LittleEndian(rest);
                long imagBits = BinaryPrimitives.ReadInt64LittleEndian(rest[8..]);
                double real = BitConverter.Int64BitsToDouble(realBits);
                double imaginary = BitConverter.Int64BitsToDouble(imagBits);
                payloadBytes = 16;
                cell = Result.Success(LorrovexCellValue.Complex(new Complex(real, imaginary)));
                return true;
            }

            case ValmeDorType.UInt32:
            {
                if (rest.Length < 4)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 4;
                // Read as unsigned: the value the writer took from the low 32 bits of Int64Bits.
                cell = Result.Success(
                    LorrovexCellValue.UInt32(BinaryPrimitives.ReadUInt32LittleEndian(rest)));
                return true;
            }

            case ValmeDorType.UInt64:
            {
                if (rest.Length < 8)
                {
                    cell = Result.Error<LorrovexCellValue>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
                    return true;
                }

                payloadBytes = 8;
                cell = Result.Success(
                    LorrovexCellValue.UInt64(BinaryPrimitives.ReadUInt64LittleEndian(rest)));
                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Writes vectors, quaternions and matrices as consecutive little-endian floats. The payload
    /// size comes first from the wire type: Vector2 8, Vector3 12, Vector4 and Quaternion 16,
    /// Matrix3x2 24, Matrix4x4 64 bytes. One buffer check then covers the whole block, and the
    /// return value is written plus that size.
    /// </summary>
    private static Result<int> TryWriteGeometryIndexKeyPayload(
        LorrovexCellValue value,
        Span<byte> destination,
        int written)
    {
        int payloadLength = value.WireType switch
        {
            ValmeDorType.Vector2 => sizeof(float) * 2,
            ValmeDorType.Vector3 => sizeof(float) * 3,
            ValmeDorType.Vector4 => sizeof(float) * 4,
            ValmeDorType.Quaternion => sizeof(float) * 4,
            ValmeDorType.Matrix3x2 => sizeof(float) * 6,
            ValmeDorType.Matrix4x4 => sizeof(float) * 16,
            _ => -1
        };

        // A negative size marks a type this helper does not encode. The dispatcher sends it only
        // the six listed types.
        if (payloadLength < 0)
        {
            return Result.Error<int>(
                new SimpleError("Index posting key wire type not supported in v1 codec.", "MDB_INDEX_POSTINGS"));
        }

        if (destination.Length < written + payloadLength)
        {
            return Result.Error<int>(new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
        }

        // Writes go into a slice of exactly the payload size, so an offset past its end would
        // throw rather than spill into the rest of the buffer.
        Span<byte> block = destination.Slice(written, payloadLength);
        switch (value.WireType)
        {
            case ValmeDorType.Vector2:
            {
                System.Numerics.Vector2 v2 = value.GetVector2();
                WriteSingleLe(block[..], v2.X);
                WriteSingleLe(block[4..], v2.Y);
                break;
            }

            case ValmeDorType.Vector3:
            {
                System.Numerics.Vector3 v3 = value.GetVector3();
                WriteSingleLe(block[..], v3.X);
                WriteSingleLe(block[4..], v3.Y);
                WriteSingleLe(block[8..], v3.Z);
                break;
            }

            case ValmeDorType.Vector4:
            {
                System.Numerics.Vector4 v4 = value.GetVector4();
                WriteSingleLe(block[..], v4.X);
                WriteSingleLe(block[4..], v4.Y);
                WriteSingleLe(block[8..], v4.Z);
                WriteSingleLe(block[12..], v4.W);
                break;
            }

            // Quaternion components are written X, Y, Z, W, the order in which the reader passes
            // them to the Quaternion constructor.
            case ValmeDorType.Quaternion:
            {
                System.Numerics.Quaternion q4 = value.GetQuaternion();
                WriteSingleLe(block[..], q4.X);
                WriteSingleLe(block[4..], q4.Y);
                WriteSingleLe(block[8..], q4.Z);
                WriteSingleLe(block[12..], q4.W);
                break;
            }

            // Matrix3x2 is written in row order M11, M12, M21, M22, M31, M32, which matches the
            // constructor argument order used when reading.
            case ValmeDorType.Matrix3x2:
            {
                System.Numerics.Matrix3x2 m32 = value.GetMatrix3x2();
                WriteSingleLe(block[..], m32.M11);
                WriteSingleLe(block[4..], m32.M12);
                WriteSingleLe(block[8..], m32.M21);
                WriteSingleLe(block[12..], m32.M22);
                WriteSingleLe(block[16..], m32.M31);
                WriteSingleLe(block[20..], m32.M32);
                break;
            }

            case ValmeDorType.Matrix4x4:
            {
                System.Numerics.Matrix4x4 m = value.GetMatrix4x4();
                WriteMatrix4x4(block, m);
                break;
            }

            default:
                return Result.Error<int>(
                    new SimpleError("Index posting key wire type not supported in v1 codec.", "MDB_INDEX_POSTINGS"));
        }

        return Result.Success(written + payloadLength);
    }

    /// <summary>
    /// Writes all sixteen elements row by row, M11 through M44, at 4-byte steps. dest must hold 64
    /// bytes, which the caller's slice provides.
    /// </summary>
    private static void WriteMatrix4x4(Span<byte> dest, System.Numerics.Matrix4x4 m)
    {
        WriteSingleLe(dest[..], m.M11);
        WriteSingleLe(dest[4..], m.M12);
        WriteSingleLe(dest[8..], m.M13);
        WriteSingleLe(dest[12..], m.M14);
        WriteSingleLe(dest[16..], m.M21);
        WriteSingleLe(dest[20..], m.M22);
        WriteSingleLe(dest[24..], m.M23);
        WriteSingleLe(dest[28..], m.M24);
        WriteSingleLe(dest[32..], m.M31);
        WriteSingleLe(dest[36..], m.M32);
        WriteSingleLe(dest[40..], m.M33);
        WriteSingleLe(dest[44..], m.M34);
        WriteSingleLe(dest[48..], m.M41);
        WriteSingleLe(dest[52..], m.M42);
        WriteSingleLe(dest[56..], m.M43);
        WriteSingleLe(dest[60..], m.M44);
    }

    /// <summary>
    /// Reads the float blocks written by TryWriteGeometryIndexKeyPayload and returns the cell with
    /// its fixed payload size. A short input yields a truncation error instead of a partial value.
    /// </summary>
    private static Result<(LorrovexCellValue Value, int PayloadBytes)> TryReadGeometryIndexKeyPayload(
        ValmeDorType wire,
        ReadOnlySpan<byte> rest)
    {
        switch (wire)
        {
            case ValmeDorType.Vector2:
                return rest.Length >= 8
                    ? Result.Success((LorrovexCellValue.Vector2(new System.Numerics.Vector2(
                        ReadSingleLe(rest),
                        ReadSingleLe(rest[4..]))), 8))
                    : Result.Error<(LorrovexCellValue, int)>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));

            case ValmeDorType.Vector3:
                return rest.Length >= 12
                    ? Result.Success((LorrovexCellValue.Vector3(new System.Numerics.Vector3(
                        ReadSingleLe(rest),
                        ReadSingleLe(rest[4..]),
                        ReadSingleLe(rest[8..]))), 12))
                    : Result.Error<(LorrovexCellValue, int)>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));

            case ValmeDorType.Vector4:
                return rest.Length >= 16
                    ? Result.Success((LorrovexCellValue.Vector4(new System.Numerics.Vector4(
                        ReadSingleLe(rest),
                        ReadSingleLe(rest[4..]),
                        ReadSingleLe(rest[8..]),
                        ReadSingleLe(rest[12..]))), 16))
                    : Result.Error<(LorrovexCellValue, int)>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));

            case ValmeDorType.Quaternion:
                return rest.Length >= 16
                    ? Result.Success((LorrovexCellValue.Quaternion(new System.Numerics.Quaternion(
                        ReadSingleLe(rest),
                        ReadSingleLe(rest[4..]),
                        ReadSingleLe(rest[8..]),
                        ReadSingleLe(rest[12..]))), 16))
                    : Result.Error<(LorrovexCellValue, int)>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));

            case ValmeDorType.Matrix3x2:
                return rest.Length >= 24
                    ? Result.Success((LorrovexCellValue.Matrix3x2(new System.Numerics.Matrix3x2(
                        ReadSingleLe(rest),
                        ReadSingleLe(rest[4..]),
                        ReadSingleLe(rest[8..]),
                        ReadSingleLe(rest[12..]),
                        ReadSingleLe(rest[16..]),
                        ReadSingleLe(rest[20..]))), 24))
                    : Result.Error<(LorrovexCellValue, int)>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));

            case ValmeDorType.Matrix4x4:
                return rest.Length >= 64
                    ? Result.Success((ReadMatrix4x4Cell(rest), 64))
                    : Result.Error<(LorrovexCellValue, int)>(
                        new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));

            default:
                return Result.Error<(LorrovexCellValue, int)>(
                    new SimpleError("Index posting key wire type not supported in v1 codec.", "MDB_INDEX_POSTINGS"));
        }
    }

    /// <summary>
    /// Passes the sixteen floats in storage order to the Matrix4x4 constructor, whose parameters
    /// run M11 to M44. The matrix therefore comes back in the layout WriteMatrix4x4 produced; rest
    /// must hold 64 bytes.
    /// </summary>
    private static LorrovexCellValue ReadMatrix4x4Cell(ReadOnlySpan<byte> rest)
    {
        return LorrovexCellValue.Matrix4x4(new System.Numerics.Matrix4x4(
            ReadSingleLe(rest),
            ReadSingleLe(rest[4..]),
            ReadSingleLe(rest[8..]),
            ReadSingleLe(rest[12..]),
            ReadSingleLe(rest[16..]),
            ReadSingleLe(rest[20..]),
            ReadSingleLe(rest[24..]),
            ReadSingleLe(rest[28..]),
            ReadSingleLe(rest[32..]),
            ReadSingleLe(rest[36..]),
            ReadSingleLe(rest[40..]),
            ReadSingleLe(rest[44..]),
            ReadSingleLe(rest[48..]),
            ReadSingleLe(rest[52..]),
            ReadSingleLe(rest[56..]),
            ReadSingleLe(rest[60..])));
    }

    /// <summary>
    /// Encodes NTS-backed keys in one of three ways. Envelope is 32 bytes of double bits.
    /// CircularString, CompoundCurve and CurvePolygon copy the stored curve WKB as it is. Other
    /// types are fetched as an NTS geometry, checked against the wire type, encoded to WKB and
    /// written with a 4-byte length prefix. Both WKB paths are capped at
    /// MaxGeometryIndexKeyWkbBytes.
    /// </summary>
    private static Result<int> TryWriteNtsIndexKeyPayload(
        LorrovexCellValue value,
        Span<byte> destination,
        int written)
    {
        if (value.WireType == ValmeDorType.Envelope)
        {
            if (destination.Length < written + 32)
            {
                return Result.Error<int>(new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
            }

            NetTopologySuite.Geometries.Envelope e = LorrovexCellValueGeometry.GetNtsEnvelope(value);
            Span<byte> d = destination[written..];
            // Bounds are written MinX, MaxX, MinY, MaxY, the same order as the Envelope(x1, x2,
            // y1, y2) constructor used on read.
            BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(e.MinX));
            BinaryPrimitives.WriteInt64LittleEndian(d[8..], BitConverter.DoubleToInt64Bits(e.MaxX));
            BinaryPrimitives.WriteInt64LittleEndian(d[16..], BitConverter.DoubleToInt64Bits(e.MinY));
            BinaryPrimitives.WriteInt64LittleEndian(d[24..], BitConverter.DoubleToInt64Bits(e.MaxY));
            return Result.Success(written + 32);
        }

        ValmeDorType wire = value.WireType;
        if (wire is ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon)
        {
            // Curve values already hold WKB, so it is copied with no geometry round trip and no
            // wire-type validation.
            ReadOnlyMemory<byte> wkbMem = value.GetCurveWkb();
            if (wkbMem.Length > MaxGeometryIndexKeyWkbBytes)
            {
                return Result.Error<int>(
                    new SimpleError("Curve index key WKB exceeds postings v1 max.", "MDB_INDEX_POSTINGS"));
            }

            if (destination.Length < written + 4 + wkbMem.Length)
            {
                return Result.Error<int>(new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
            }

            BinaryPrimitives.WriteUInt32LittleEndian(destination[written..], (uint)wkbMem.Length);
            ReadOnlySpan<byte> w = wkbMem.Span;
            w.CopyTo(destination[(written + 4)..]);
            return Result.Success(written + 4 + wkbMem.Length);
        }

        // MultiPoint, MultiLineString and MultiPolygon have their own getters; Geometry uses the
        // general getter.
        NetTopologySuite.Geometries.Geometry geom = wire switch
        {
            ValmeDorType.MultiPoint => LorrovexCellValueGeometry.GetMultiPoint(value),
            ValmeDorType.MultiLineString => LorrovexCellValueGeometry.GetMultiLineString(value),
            ValmeDorType.MultiPolygon => LorrovexCellValueGeometry.GetMultiPolygon(value),
            _ => LorrovexCellValueGeometry.GetGeometry(value)
        };

        // The geometry must match the declared wire type before it is encoded. A mismatch returns
        // the validator's error unchanged.
        Result validateWire = LorrovexNtsGeometryWkb.TryValidateWireInstance(value.WireType, geom);
        if (validateWire.IsError(out IError? wError))
        {
            return Result.Error<int>(wError!);
        }

        Result<byte[]> wkbResult = LorrovexNtsGeometryWkb.TryWriteWkb(geom);
        if (!wkbResult.IsSuccess(out byte[]? wkb, out IError? wkbError))
        {
            return Result.Error<int>(wkbError!);
        }

        // The size cap is applied after encoding, because the WKB size is not known until the
        // geometry has been written.
        if (wkb!.Length > MaxGeometryIndexKeyWkbBytes)
        {
            return Result.Error<int>(
                new SimpleError("Geometry index key WKB exceeds postings v1 max.", "MDB_INDEX_POSTINGS"));
        }

        if (destination.Length < written + 4 + wkb.Length)
        {
            return Result.Error<int>(new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(destination[written..], (uint)wkb.Length);
        wkb.CopyTo(destination[(written + 4)..]);
        return Result.Success(written + 4 + wkb.Length);
    }

    /// <summary>
    /// Reverses TryWriteNtsIndexKeyPayload. Envelope reads a fixed 32 bytes. Other types read a
    /// 4-byte WKB length capped at 240, then decode it: curve types through their own
    /// LorrovexCellValue factories, the rest through LorrovexNtsGeometryWkb followed by a
    /// conversion tied to the wire type. The reported size is 4 plus the WKB length.
    /// </summary>
    private static Result<(LorrovexCellValue Value, int PayloadBytes)> TryReadNtsIndexKeyPayload(
        ValmeDorType wire,
        ReadOnlySpan<byte> rest)
    {
        if (wire == ValmeDorType.Envelope)
        {
            if (rest.Length < 32)
            {
                return Result.Error<(LorrovexCellValue, int)>(
                    new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
            }

            double minX = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(rest));
            double maxX = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(rest[8..]));
            double minY = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(rest[16..]));
            double maxY = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(rest[24..]));

            return Result.Success((LorrovexCellValueGeometry.Envelope(
                new NetTopologySuite.Geometries.Envelope(minX, maxX, minY, maxY)), 32));
        }

        if (rest.Length < 4)
        {
            return Result.Error<(LorrovexCellValue, int)>(
                new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
        }

        int wkbLen = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(rest));
        // An over-limit length is reported with the same truncation message as a short input.
        if (wkbLen > MaxGeometryIndexKeyWkbBytes || rest.Length < 4 + wkbLen)
        {
            return Result.Error<(LorrovexCellValue, int)>(
                new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
        }

        ReadOnlySpan<byte> wkb = rest.Slice(4, wkbLen);
        if (wire == ValmeDorType.CircularString)
        {
            Result<LorrovexCellValue> cs = LorrovexCellValue.TryCircularStringFromWkb(wkb);
            if (!cs.IsSuccess(out LorrovexCellValue csCell, out IError? csErr))
            {
                return Result.Error<(LorrovexCellValue, int)>(csErr!);
            }

            return Result.Success((csCell, 4 + wkbLen));
        }

        if (wire == ValmeDorType.CompoundCurve)
        {
            Result<LorrovexCellValue> comp = LorrovexCellValue.TryCompoundCurveFromWkb(wkb);
            if (!comp.IsSuccess(out LorrovexCellValue compCell, out IError? compErr))
            {
                return Result.Error<(LorrovexCellValue, int)>(compErr!);
            }

            return Result.Success((compCell, 4 + wkbLen));
        }

        if (wire == ValmeDorType.CurvePolygon)
        {
            Result<LorrovexCellValue> cp = LorrovexCellValue.TryCurvePolygonFromWkb(wkb);
            if (!cp.IsSuccess(out LorrovexCellValue cpCell, out IError? cpErr))
            {
                return Result.Error<(LorrovexCellValue, int)>(cpErr!);
            }

            return Result.Success((cpCell, 4 + wkbLen));
        }

        Result<NetTopologySuite.Geometries.Geometry> geomResult = LorrovexNtsGeometryWkb.TryReadWkb(wkb);
        if (!geomResult.IsSuccess(out NetTopologySuite.Geometries.Geometry? geom, out IError? geomErr))
        {
            return Result.Error<(LorrovexCellValue, int)>(geomErr!);
        }

        Result<LorrovexCellValue> cellResult = LorrovexNtsGeometryWkb.TryCellFromDecoded(wire, geom!);
        if (!cellResult.IsSuccess(out LorrovexCellValue cell, out IError? cellErr))
        {
            return Result.Error<(LorrovexCellValue, int)>(cellErr!);
        }

        return Result.Success((cell, 4 + wkbLen));
    }

    /// <summary>
    /// SI exponents are stored as raw float bits, 4 bytes each, so they round-trip exactly through
    /// ReadSiPower.
    /// </summary>
    private static void WriteSiPower(Span<byte> destination, float power)
    {
        BinaryPrimitives.WriteInt32LittleEndian(destination, BitConverter.SingleToInt32Bits(power));
    }

    private static float ReadSiPower(ReadOnlySpan<byte> source)
    {
        return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source));
    }

    /// <summary>
    /// Writes the three scientific types. Measurement is value then sigma as double bits (16
    /// bytes). SiUnit is the value double followed by seven float exponents for second, metre,
    /// kilogram, ampere, kelvin, mole and candela (36 bytes). Quantity is the value double, a
    /// 4-byte unit length and the UTF-8 unit.
    /// </summary>
    private static Result<int> TryWriteScientificIndexKeyPayload(
        LorrovexCellValue value,
        Span<byte> destination,
        int written)
    {
        if (value.WireType == ValmeDorType.Measurement)
        {
            if (destination.Length < written + 16)
            {
                return Result.Error<int>(new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
            }

            LorrovexMeasurement m = value.GetMeasurement();
            Span<byte> d = destination[written..];
            // The value sits at offset 0 and sigma at offset 8, the offsets the reader uses.
            BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(m.Value));
            BinaryPrimitives.WriteInt64LittleEndian(d[8..], BitConverter.DoubleToInt64Bits(m.Sigma));
            return Result.Success(written + 16);
        }

        if (value.WireType == ValmeDorType.SiUnit)
        {
            if (destination.Length < written + 36)
            {
                return Result.Error<int>(new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
            }

            LorrovexSiUnit si = value.GetSiUnit();
            Span<byte> d = destination[written..];
            BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(si.Value));
            // The exponents fill offsets 8 to 32 in 4-byte steps, and the reader takes them back
            // in this same order.
            WriteSiPower(d[8..], si.Second);
            WriteSiPower(d[12..], si.Metre);
            WriteSiPower(d[16..], si.Kilogram);
            WriteSiPower(d[20..], si.Ampere);
            WriteSiPower(d[24..], si.Kelvin);
            WriteSiPower(d[28..], si.Mole);
            WriteSiPower(d[32..], si.Candela);
            return Result.Success(written + 36);
        }

        LorrovexQuantity q = value.GetQuantity();
        byte[] utf8Unit = Encoding.UTF8.GetBytes(q.Unit);
        // A unit must encode to 1 to 256 UTF-8 bytes to be valid at all; the next check narrows
        // the key form to 220.
        if (utf8Unit.Length == 0 || utf8Unit.Length > 256)
        {
            return Result.Error<int>(
                new SimpleError("Quantity unit invalid for index key.", "MDB_INDEX_POSTINGS"));
        }

        // Units of 221 to 256 bytes get a separate error, and the reader also refuses lengths
        // above 220.
        if (utf8Unit.Length > 220)
        {
            return Result.Error<int>(
                new SimpleError(
                    "Quantity unit too long for postings v1 index key.",
                    "MDB_INDEX_POSTINGS"));
        }

        // Example: the unit "m" is 1 byte, so the payload is 8 + 4 + 1 = 13 bytes and the whole
        // key 16.
        if (destination.Length < written + 8 + 4 + utf8Unit.Length)
        {
            return Result.Error<int>(new SimpleError("Index key buffer too small.", "MDB_INDEX_POSTINGS"));
        }

        BinaryPrimitives.WriteInt64LittleEndian(destination[written..], BitConverter.DoubleToInt64Bits(q.Value));
        written += 8;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[written..], (uint)utf8Unit.Length);
        written += 4;
        utf8Unit.CopyTo(destination[written..]);
        written += utf8Unit.Length;
        return Result.Success(written);
    }

    /// <summary>
    /// Reads the scientific payloads and checks more than their length. Measurement needs a sigma
    /// that is neither NaN nor negative. SiUnit needs the value and all seven exponents finite.
    /// Quantity needs a unit length of 1 to 220 bytes that fits the input.
    /// </summary>
    private static Result<(LorrovexCellValue Value, int PayloadBytes)> TryReadScientificIndexKeyPayload(
        ValmeDorType wire,
        ReadOnlySpan<byte> rest)
    {
        if (wire == ValmeDorType.Measurement)
        {
            if (rest.Length < 16)
            {
                return Result.Error<(LorrovexCellValue, int)>(
                    new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
            }

            double val = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(rest));
            double sg = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(rest[8..]));
            // NaN fails every comparison, so it is tested on its own. Negative infinity is caught
            // by the sign test; positive infinity passes.
            if (double.IsNaN(sg) || sg < 0.0)
            {
                return Result.Error<(LorrovexCellValue, int)>(
                    new SimpleError("Measurement sigma invalid.", "MDB_INDEX_POSTINGS"));
            }

            return Result.Success((LorrovexCellValue.Measurement(val, sg), 16));
        }

        if (wire == ValmeDorType.SiUnit)
        {
            if (rest.Length < 36)
            {
                return Result.Error<(LorrovexCellValue, int)>(
                    new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
            }

            double val = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(rest));
            float a = ReadSiPower(rest[8..]);
            float b = ReadSiPower(rest[12..]);
            float c = ReadSiPower(rest[16..]);
            float e = ReadSiPower(rest[20..]);
            float f = ReadSiPower(rest[24..]);
            float g = ReadSiPower(rest[28..]);
            float k = ReadSiPower(rest[32..]);
            // Any NaN or infinity in the value or in an exponent rejects the key.
            if (!double.IsFinite(val) || !float.IsFinite(a) || !float.IsFinite(b) || !float.IsFinite(c)
                || !float.IsFinite(e) || !float.IsFinite(f) || !float.IsFinite(g) || !float.IsFinite(k))
            {
                return Result.Error<(LorrovexCellValue, int)>(
                    new SimpleError("SiUnit value is not finite.", "MDB_INDEX_POSTINGS"));
            }

            // The exponents are passed in the order they were read from the wire, second through
            // candela.
            return Result.Success(
                (LorrovexCellValue.SiUnit(val, a, b, c, e, f, g, k), 36));
        }

        if (rest.Length < 12)
        {
            return Result.Error<(LorrovexCellValue, int)>(
                new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
        }

        double quantityValue = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(rest));
        // Checked cast: a stored length above int.MaxValue throws OverflowException instead of
        // returning an error.
        int utf8Len = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(rest[8..]));
        // An empty or over-220 unit is reported with the truncation message, the same as a short
        // input.
        if (utf8Len == 0 || utf8Len > 220 || rest.Length < 12 + utf8Len)
        {
            return Result.Error<(LorrovexCellValue, int)>(
                new SimpleError("Index key truncated.", "MDB_INDEX_POSTINGS"));
        }

        string unit = Encoding.UTF8.GetString(rest.Slice(12, utf8Len));
        // The reported size is 12 plus the unit bytes, matching what the writer added past its
        // start offset.
        return Result.Success((LorrovexCellValue.Quantity(quantityValue, unit), 12 + utf8Len));
    }
}
