/*
 * Converts rows of typed cells to and from a compact little-endian byte body whose layout is fixed
 * by a type descriptor's field list. Encoding runs in two passes: a measuring pass walks every
 * field to validate each cell and sum exact byte counts, then one buffer of that size is allocated
 * and each cell is written into the remaining span in field order. Decoding walks the same field
 * order, reading each cell from the unread tail and advancing by the bytes it consumed. The body
 * has no field count or per-field framing, so both directions depend on the same descriptor being
 * used. Primary-key encoding reuses the single-cell measure and encode steps for one column.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Numerics;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor;

/// <summary>
/// Row body encode/decode against a <see cref="LorrovexTypeDescriptor"/>. Canonical wire width from
/// <see cref="ValmeDorType"/>. Strings (<see cref="ValmeDorType.Utf8String"/>,
/// <see cref="ValmeDorType.JsonUtf8"/>), <see cref="ValmeDorType.Binary"/>, and
/// <see cref="ValmeDorType.BigInteger"/> are length-prefixed UTF-8 or bytes (<c>uint32 LE byteLength</c>
/// followed by payload; max <see cref="LorrovexCellValue.MaxUtf8PayloadBytes"/> payload for strings;
/// <see cref="LorrovexCellValue.MaxBinaryPayloadBytes"/> for binary and BigInteger two's-complement bytes).
/// <see cref="ValmeDorType.JsonUtf8"/> must parse as well-formed JSON.
/// </summary>
public static class LorrovexSlabV2Codec
{
    /// <summary>
    /// Accepts the raw ushort values 1 through 47 inclusive, so zero and anything above 47 are
    /// rejected without looking up individual enum members.
    /// </summary>
    public static bool IsSupportedWireType(ValmeDorType w) =>
        (ushort)w >= 1 && (ushort)w <= 47;

    /// <summary>
    /// Gives the worst-case byte count for one cell of this field: the fixed width for fixed-size
    /// wires, or 4-byte length prefix plus the largest allowed payload for variable-size wires. It
    /// throws rather than returning an error for None or any unlisted wire type.
    /// </summary>
    internal static int MaxEncodedCellLength(LorrovexFieldDescriptor field)
    {
        // Nullable fields carry one extra tag byte in front of every cell, whether or not the cell
        // is null.
        var nullTag = (field.Flags & LorrovexFieldFlags.Nullable) != 0 ? 1 : 0;
        // Widths here match the byte counts the encoders write. For example, DateTimeOffset is 8
        // tick bytes plus a 2-byte offset, giving 10, and Quantity is 8 value bytes plus a 4-byte
        // unit length plus the largest unit string. A nullable Int32 column gives 1 + 4 = 5.
        var payload = field.WireType switch
        {
            ValmeDorType.None => throw new System.ArgumentOutOfRangeException(nameof(field)),
            ValmeDorType.Boolean or ValmeDorType.Byte or ValmeDorType.SByte => 1,
            ValmeDorType.Int16 or ValmeDorType.UInt16 or ValmeDorType.Char or ValmeDorType.Half => 2,
            ValmeDorType.Int32 or ValmeDorType.UInt32 or ValmeDorType.Single or ValmeDorType.DateOnly => 4,
            ValmeDorType.Int64 or ValmeDorType.UInt64 or ValmeDorType.Double or ValmeDorType.DateTime
                or ValmeDorType.TimeSpan or ValmeDorType.IntPtr or ValmeDorType.UIntPtr
                or ValmeDorType.TimeOnly or ValmeDorType.Vector2 => 8,
            ValmeDorType.Vector3 => 12,
            ValmeDorType.Decimal or ValmeDorType.Guid or ValmeDorType.Int128 or ValmeDorType.UInt128 or ValmeDorType.Complex
                or ValmeDorType.Vector4 or ValmeDorType.Quaternion or ValmeDorType.Measurement
                =>
                16,
            ValmeDorType.Matrix3x2 => 24,
            ValmeDorType.Matrix4x4 => 64,
            ValmeDorType.Envelope => 32,
            ValmeDorType.DateTimeOffset => 10,
            ValmeDorType.Utf8String or ValmeDorType.JsonUtf8 => 4 + LorrovexCellValue.MaxUtf8PayloadBytes,
            ValmeDorType.Binary => 4 + LorrovexCellValue.MaxBinaryPayloadBytes,
            ValmeDorType.BigInteger => 4 + LorrovexCellValue.MaxBigIntegerPayloadBytes,
            ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString
                or ValmeDorType.MultiPolygon or ValmeDorType.CircularString
                or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon => 4 + LorrovexCellValue.MaxGeometryPayloadBytes,
            ValmeDorType.Quantity => 12 + LorrovexSlabV2Limits.MaxQuantityUnitUtf8ByteLength,
            ValmeDorType.NdArray => 4 + LorrovexCellValue.MaxNdArrayBodyBytes,
            ValmeDorType.SiUnit => LorrovexSiUnit.CellByteLength,
            _ => throw new System.ArgumentOutOfRangeException(nameof(field)),
        };

        // Adds the tag byte to the payload width, so a nullable Utf8String column reports 1 + 4 +
        // MaxUtf8PayloadBytes.
        return nullTag + payload;
    }

    /// <summary>
    /// Sums the worst-case cell sizes over every field in schema order. An empty field list gives
    /// 0.
    /// </summary>
    internal static int TryComputeMaxRowBodyByteLength(LorrovexTypeDescriptor type)
    {
        var sum = 0;
        foreach (var field in type.Fields)
        {
            // The checked addition throws OverflowException if the summed upper bounds exceed
            // int.MaxValue. This can happen when several large variable-width columns are
            // combined.
            sum = checked(sum + MaxEncodedCellLength(field));
        }

        return sum;
    }

    /// <summary>
    /// Computes the exact encoded size of a concrete row by measuring each cell against its field.
    /// It returns the first error met, so later cells are not examined after a failure.
    /// </summary>
    internal static Result<int> TryComputeEncodedRowBodyByteLength(LorrovexTypeDescriptor type, ImmutableArray<LorrovexCellValue> cells)
    {
        // Cells are matched to fields by position, so the two arrays must be the same length
        // before any index is used.
        if (cells.Length != type.Fields.Length)
        {
            return Result.Error<int>(new SimpleError("Cell count does not match schema.", "MDB_ROW_SHAPE"));
        }

        var sum = 0;
        for (var i = 0; i < type.Fields.Length; i++)
        {
            // Each measurement applies the same wire-type, null and size rules the encoder applies
            // later. A row that measures successfully is therefore expected to encode into exactly
            // this many bytes.
            var r = TryMeasureEncodeCell(type.Fields[i], cells[i]);
            if (!r.IsSuccess(out var n, out var err))
            {
                return Result.Error<int>(err!);
            }

            // Overflow of the running total throws instead of wrapping to a small or negative
            // length.
            sum = checked(sum + n);
        }

        return Result.Success(sum);
    }

    /// <summary>
    /// Measures one cell including its optional null tag. For example, a nullable Utf8String
    /// holding "abc" measures 1 (tag) + 4 (length) + 3 (UTF-8 bytes) = 8, and a null in the same
    /// column measures 1.
    /// </summary>
    private static Result<int> TryMeasureEncodeCell(LorrovexFieldDescriptor field, LorrovexCellValue cell)
    {
        // The cell must carry exactly the schema's wire type. No widening or conversion is
        // attempted, so an Int32 cell in an Int64 column is rejected.
        if (cell.WireType != field.WireType)
        {
            return Result.Error<int>(new SimpleError("Cell wire type does not match schema.", "MDB_WIRE_MISMATCH"));
        }

        var nullable = (field.Flags & LorrovexFieldFlags.Nullable) != 0;
        // A null in a nullable column needs only the tag byte, so no payload is measured.
        if (nullable && cell.IsNull)
        {
            return Result.Success(1);
        }

        if (!nullable && cell.IsNull)
        {
            return Result.Error<int>(new SimpleError("NULL value for non-nullable column.", "MDB_NULL"));
        }

        // Non-null values are sized by wire type alone. The tag byte is added back below only for
        // nullable fields.
        var inner = TryMeasureEncodedNonNullValue(field.WireType, cell);
        if (!inner.IsSuccess(out var n, out var err))
        {
            return Result.Error<int>(err!);
        }

        return nullable
            ? Result.Success(1 + n)
            : Result.Success(n);
    }

    /// <summary>
    /// Sizes a non-null value. Fixed-width wires that store their value in a reference slot also
    /// type-check that slot here, so a bad cell fails during measurement before any buffer is
    /// allocated.
    /// </summary>
    private static Result<int> TryMeasureEncodedNonNullValue(ValmeDorType wire, LorrovexCellValue cell)
    {
        switch (wire)
        {
            // Wires stored in the inline 64-bit slot need no type check: their width is constant
            // whatever bits the cell holds.
            case ValmeDorType.Boolean:
            case ValmeDorType.Byte:
            case ValmeDorType.SByte:
                return Result.Success(1);
            case ValmeDorType.Int16:
            case ValmeDorType.UInt16:
            case ValmeDorType.Char:
            case ValmeDorType.Half:
                return Result.Success(2);
            case ValmeDorType.Int32:
            case ValmeDorType.UInt32:
            case ValmeDorType.Single:
            case ValmeDorType.DateOnly:
                return Result.Success(4);
            case ValmeDorType.Int64:
            case ValmeDorType.UInt64:
            case ValmeDorType.Double:
            case ValmeDorType.DateTime:
            case ValmeDorType.TimeSpan:
            case ValmeDorType.IntPtr:
            case ValmeDorType.UIntPtr:
            case ValmeDorType.TimeOnly:
                return Result.Success(8);
            case ValmeDorType.Decimal:
                return Result.Success(16);
            case ValmeDorType.Guid:
                return cell.RefBits is System.Guid
                    ? Result.Success(16)
                    : Result.Error<int>(new SimpleError("Guid cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Int128:
                return cell.RefBits is Int128
                    ? Result.Success(16)
                    : Result.Error<int>(new SimpleError("Int128 cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.UInt128:
                return cell.RefBits is UInt128
                    ? Result.Success(16)
                    : Result.Error<int>(new SimpleError("UInt128 cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Complex:
                return cell.RefBits is System.Numerics.Complex
                    ? Result.Success(16)
                    : Result.Error<int>(new SimpleError("Complex cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Vector2:
                return cell.RefBits is System.Numerics.Vector2
                    ? Result.Success(8)
                    : Result.Error<int>(new SimpleError("Vector2 cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Vector3:
                return cell.RefBits is System.Numerics.Vector3
                    ? Result.Success(12)
                    : Result.Error<int>(new SimpleError("Vector3 cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Vector4:
                return cell.RefBits is System.Numerics.Vector4
                    ? Result.Success(16)
                    : Result.Error<int>(new SimpleError("Vector4 cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Matrix3x2:
                return cell.RefBits is System.Numerics.Matrix3x2
                    ? Result.Success(24)
                    : Result.Error<int>(new SimpleError("Matrix3x2 cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Matrix4x4:
                return cell.RefBits is System.Numerics.Matrix4x4
                    ? Result.Success(64)
                    : Result.Error<int>(new SimpleError("Matrix4x4 cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Quaternion:
                return cell.RefBits is System.Numerics.Quaternion
                    ? Result.Success(16)
                    : Result.Error<int>(new SimpleError("Quaternion cell invalid.", "MDB_ENCODE"));
            // Measurement is sized without inspecting the cell. Its sigma check happens only in
            // TryEncodeMeasurement, so a bad sigma is reported during the write pass.
            case ValmeDorType.Measurement:
                return Result.Success(16);
            case ValmeDorType.Quantity:
                return TryMeasureQuantity(cell);
            case ValmeDorType.NdArray:
                return TryMeasureNdArray(cell);
            case ValmeDorType.Envelope:
                return cell.RefBits is LorrovexEnvelope
                    ? Result.Success(32)
                    : Result.Error<int>(new SimpleError("Envelope cell invalid.", "MDB_ENCODE"));
            case ValmeDorType.Geometry:
            case ValmeDorType.MultiPoint:
            case ValmeDorType.MultiLineString:
            case ValmeDorType.MultiPolygon:
                return TryMeasureGeometry(cell);
            case ValmeDorType.CircularString:
            case ValmeDorType.CompoundCurve:
            case ValmeDorType.CurvePolygon:
                return TryMeasureSqlMmCurve(cell);
            case ValmeDorType.SiUnit:
                return cell.RefBits is LorrovexSiUnit
                    ? Result.Success(LorrovexSiUnit.CellByteLength)
                    : Result.Error<int>(new SimpleError("SiUnit cell invalid.", "MDB_ENCODE"));
            // DateTimeOffset is sized as 8 tick bytes plus a 2-byte offset field, matching
            // TryEncodeDateTimeOffset.
            case ValmeDorType.DateTimeOffset:
                return Result.Success(10);
            case ValmeDorType.Utf8String:
            case ValmeDorType.JsonUtf8:
                // Utf8String and JsonUtf8 both keep their text as a .NET string in RefBits, and
                // each has its own error message.
                if (cell.RefBits is not string s)
                {
                    return Result.Error<int>(new SimpleError(
                        wire == ValmeDorType.JsonUtf8 ? "JsonUtf8 cell invalid." : "Utf8String cell invalid.",
                        "MDB_ENCODE"));
                }

                // JSON is parsed here during measurement, so malformed text fails before any
                // encoding starts. TryEncodeUtf8OrJson parses it a second time.
                if (wire == ValmeDorType.JsonUtf8)
                {
                    var jsonCheck = TryValidateJsonUtf8(s);
                    if (jsonCheck.IsError(out var jsonErr))
                    {
                        return Result.Error<int>(jsonErr!);
                    }
                }

                // The limit applies to encoded UTF-8 bytes, not characters. For example, "é" is
                // one char but two bytes, so a string can pass a character-length check and still
                // exceed MaxUtf8PayloadBytes.
                var b = System.Text.Encoding.UTF8.GetByteCount(s);
                if (b > LorrovexCellValue.MaxUtf8PayloadBytes)
                {
                    return Result.Error<int>(new SimpleError("UTF-8 payload too large.", "MDB_ROW_SIZE"));
                }

                // Four bytes for the uint32 length prefix plus the payload. An empty string
                // measures 4.
                return Result.Success(4 + b);
            case ValmeDorType.Binary:
                // Binary payloads must be a byte[] exactly. Other byte containers in RefBits are
                // rejected.
                if (cell.RefBits is not byte[] bin)
                {
                    return Result.Error<int>(new SimpleError("Binary cell invalid.", "MDB_ENCODE"));
                }

                if (bin.Length > LorrovexCellValue.MaxBinaryPayloadBytes)
                {
                    return Result.Error<int>(new SimpleError("Binary payload too large.", "MDB_ROW_SIZE"));
                }

                return Result.Success(4 + bin.Length);
            case ValmeDorType.BigInteger:
                return TryMeasureBigInteger(cell);
            default:
                return Result.Error<int>(new SimpleError("Unsupported wire type.", "MDB_WIRE_UNSUPPORTED"));
        }
    }

    /// <summary>
    /// Sizes a BigInteger as its minimal signed two's-complement byte count plus the 4-byte prefix.
    /// </summary>
    private static Result<int> TryMeasureBigInteger(LorrovexCellValue cell)
    {
        if (cell.RefBits is not System.Numerics.BigInteger v)
        {
            return Result.Error<int>(new SimpleError("BigInteger cell invalid.", "MDB_ENCODE"));
        }

        // With isUnsigned false a sign bit must fit. For example, 255 needs two bytes (FF 00), 127
        // needs one, and zero needs one byte.
        var n = v.GetByteCount(isUnsigned: false);
        if (n > LorrovexCellValue.MaxBigIntegerPayloadBytes)
        {
            return Result.Error<int>(new SimpleError("BigInteger payload too large.", "MDB_ROW_SIZE"));
        }

        return Result.Success(4 + n);
    }

    /// <summary>
    /// Public row encoder. It validates shape, measures the exact length, allocates once, then
    /// writes every cell back to back in schema order.
    /// </summary>
    public static Result<byte[]> TryEncodeRowBody(LorrovexTypeDescriptor type, ImmutableArray<LorrovexCellValue> cells)
    {
        // Telemetry is recorded before any validation, so it counts calls, including ones that
        // fail.
        LorrovexSlabEncodeTelemetry.RecordRowBodyEncode();

        if (cells.Length != type.Fields.Length)
        {
            return Result.Error<byte[]>(new SimpleError("Cell count does not match schema.", "MDB_ROW_SHAPE"));
        }

        // Measuring first lets the buffer be sized exactly, and it surfaces wire, null, JSON and
        // size errors before anything is written.
        var measure = TryComputeEncodedRowBodyByteLength(type, cells);
        if (!measure.IsSuccess(out var totalLen, out var measureErr))
        {
            return Result.Error<byte[]>(measureErr!);
        }

        // A schema with no fields yields a zero-length buffer, and the method returns it as a
        // success.
        var buffer = new byte[totalLen];
        var offset = 0;
        for (var i = 0; i < type.Fields.Length; i++)
        {
            // Each cell receives the span starting at the current offset. That span covers the
            // rest of the buffer, so a cell writing more than it measured would overwrite the next
            // cell's space rather than fail.
            var seg = TryEncodeCell(type.Fields[i], cells[i], buffer.AsSpan(offset));
            if (!seg.IsSuccess(out var written, out var err))
            {
                return Result.Error<byte[]>(err!);
            }

            offset += written;
        }

        // After the loop the written total must equal the measured total. This catches any
        // disagreement between a measure function and its matching encoder.
        return offset != totalLen
            ? Result.Error<byte[]>(new SimpleError("Encoded row length mismatch.", "MDB_ENCODE"))
            : Result.Success(buffer);
    }

    /// <summary>
    /// Writes one cell, including the null tag for nullable fields, into the start of destination.
    /// It returns the byte count written so callers can advance their offset.
    /// </summary>
    internal static Result<int> TryEncodeCell(LorrovexFieldDescriptor field, LorrovexCellValue cell, Span<byte> destination)
    {
        if (cell.WireType != field.WireType)
        {
            return Result.Error<int>(new SimpleError("Cell wire type does not match schema.", "MDB_WIRE_MISMATCH"));
        }

        // Tag values are 0 for null and 1 for present. TryDecodeCell treats any other tag byte as
        // corrupt.
        var nullable = (field.Flags & LorrovexFieldFlags.Nullable) != 0;
        if (nullable && cell.IsNull)
        {
            if (destination.Length < 1)
            {
                return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
            }

            // A null cell in a nullable column is written as the single tag byte 0 with no
            // payload.
            destination[0] = 0;
            return Result.Success(1);
        }

        if (!nullable && cell.IsNull)
        {
            return Result.Error<int>(new SimpleError("NULL value for non-nullable column.", "MDB_NULL"));
        }

        // prefix records whether a tag byte has been consumed, so the returned length includes it.
        var prefix = 0;
        if (nullable)
        {
            if (destination.Length < 1)
            {
                return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
            }

            // The present tag is written before the payload is validated. If the payload fails,
            // the caller gets an error, but this byte is already in destination.
            destination[0] = 1;
            prefix = 1;
            // The payload encoder sees a span that starts after the tag, so every encoder below
            // writes from index 0.
            destination = destination[1..];
        }

        // The inner encoder repeats the type and length checks from the measure pass, because
        // TryEncodeCell is internal and can be called with an unmeasured buffer.
        var inner = TryEncodeNonNullValue(field.WireType, cell, destination);
        if (!inner.IsSuccess(out var n, out var err))
        {
            return Result.Error<int>(err!);
        }

        return Result.Success(prefix + n);
    }

    /// <summary>
    /// Writes a non-null value with no tag. Each case checks the remaining span length first and
    /// returns "Encode buffer too small." instead of throwing.
    /// </summary>
    private static Result<int> TryEncodeNonNullValue(ValmeDorType wire, LorrovexCellValue cell, Span<byte> d)
    {
        switch (wire)
        {
            case ValmeDorType.Boolean:
                if (d.Length < 1)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // Any nonzero Int64Bits becomes 1, so booleans are always written as 0 or 1. On
                // decode, any nonzero byte reads back as true.
                d[0] = cell.Int64Bits != 0 ? (byte)1 : (byte)0;
                return Result.Success(1);
            case ValmeDorType.Byte:
                if (d.Length < 1)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // Only the low 8 bits of Int64Bits are kept. For example, 0x1FF is written as
                // 0xFF.
                d[0] = (byte)cell.Int64Bits;
                return Result.Success(1);
            case ValmeDorType.SByte:
                if (d.Length < 1)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // The value is narrowed to sbyte and reinterpreted as a byte, so -1 is written as
                // 0xFF and read back as -1 by TryDecodeNonNullValue.
                d[0] = unchecked((byte)(sbyte)cell.Int64Bits);
                return Result.Success(1);
            case ValmeDorType.Int16:
                if (d.Length < 2)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                BinaryPrimitives.WriteInt16LittleEndian(d, (short)cell.Int64Bits);
                return Result.Success(2);
            case ValmeDorType.UInt16:
            case ValmeDorType.Char:
            case ValmeDorType.Half:
                if (d.Length < 2)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // Char and Half share this path: the low 16 bits of Int64Bits are written, so the
                // cell must already hold the Half's raw bit pattern, which TryDecodeHalf
                // reinterprets.
                BinaryPrimitives.WriteUInt16LittleEndian(d, (ushort)cell.Int64Bits);
                return Result.Success(2);
            case ValmeDorType.Int32:
            case ValmeDorType.DateOnly:
                if (d.Length < 4)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // DateOnly is written as the low 32 bits of Int64Bits and decoded through
                // DateOnly.FromDayNumber, so the slot holds a day number.
                BinaryPrimitives.WriteInt32LittleEndian(d, (int)cell.Int64Bits);
                return Result.Success(4);
            case ValmeDorType.UInt32:
            case ValmeDorType.Single:
                if (d.Length < 4)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // Single is written from the low 32 bits of Int64Bits, and the decoder
                // reinterprets those bytes as IEEE single bits, so the slot carries the float's
                // bit pattern rather than a converted integer.
                BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)cell.Int64Bits);
                return Result.Success(4);
            case ValmeDorType.Int64:
            case ValmeDorType.Double:
            case ValmeDorType.DateTime:
            case ValmeDorType.TimeSpan:
            case ValmeDorType.IntPtr:
            case ValmeDorType.TimeOnly:
                if (d.Length < 8)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // All six wires write Int64Bits unchanged. IntPtr always takes eight bytes,
                // whatever the process pointer size.
                BinaryPrimitives.WriteInt64LittleEndian(d, cell.Int64Bits);
                return Result.Success(8);
            case ValmeDorType.UInt64:
            case ValmeDorType.UIntPtr:
                if (d.Length < 8)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // Unsigned 64-bit wires read from UInt64Bits rather than Int64Bits.
                BinaryPrimitives.WriteUInt64LittleEndian(d, cell.UInt64Bits);
                return Result.Success(8);
            case ValmeDorType.Decimal:
                if (d.Length < 16)
                {
                    return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
                }

                // Decimal values come from a dedicated DecimalBits slot and occupy the full
                // 16-byte internal representation.
                WriteDecimalLittleEndian(d, cell.DecimalBits);
                return Result.Success(16);
            case ValmeDorType.Guid:
                if (d.Length < 16 || cell.RefBits is not System.Guid guid)
                {
                    return Result.Error<int>(new SimpleError("Guid cell invalid.", "MDB_ENCODE"));
                }

                // Guid.TryWriteBytes uses the Guid's own byte layout, and TryDecodeGuid reads it
                // back with the matching constructor, so values round-trip.
                guid.TryWriteBytes(d);
                return Result.Success(16);
            case ValmeDorType.Int128:
                return TryEncodeInt128(cell, d);
            case ValmeDorType.UInt128:
                return TryEncodeUInt128(cell, d);
            case ValmeDorType.Complex:
                return TryEncodeComplex(cell, d);
            case ValmeDorType.Vector2:
                return TryEncodeVector2(cell, d);
            case ValmeDorType.Vector3:
                return TryEncodeVector3(cell, d);
            case ValmeDorType.Vector4:
                return TryEncodeVector4(cell, d);
            case ValmeDorType.Matrix3x2:
                return TryEncodeMatrix3x2(cell, d);
            case ValmeDorType.Matrix4x4:
                return TryEncodeMatrix4x4(cell, d);
            case ValmeDorType.Quaternion:
                return TryEncodeQuaternion(cell, d);
            case ValmeDorType.Envelope:
                return TryEncodeEnvelope(cell, d);
            case ValmeDorType.Geometry:
            case ValmeDorType.MultiPoint:
            case ValmeDorType.MultiLineString:
            case ValmeDorType.MultiPolygon:
                return TryEncodeGeometry(cell, d);
            case ValmeDorType.CircularString:
            case ValmeDorType.CompoundCurve:
            case ValmeDorType.CurvePolygon:
                return TryEncodeSqlMmCurve(cell, d);
            case ValmeDorType.Measurement:
            case ValmeDorType.Quantity:
            case ValmeDorType.NdArray:
                return TryEncodeScientific(wire, cell, d);
            case ValmeDorType.SiUnit:
                return TryEncodeSiUnit(cell, d);
            case ValmeDorType.BigInteger:
                return TryEncodeBigInteger(cell, d);
            case ValmeDorType.DateTimeOffset:
                return TryEncodeDateTimeOffset(cell, d);
            case ValmeDorType.Utf8String:
            case ValmeDorType.JsonUtf8:
                return TryEncodeUtf8OrJson(wire, cell, d);
            case ValmeDorType.Binary:
                return TryEncodeBinary(cell, d);
            default:
                return Result.Error<int>(new SimpleError("Unsupported wire type.", "MDB_WIRE_UNSUPPORTED"));
        }
    }

    /// <summary>
    /// Writes eight bytes from Int64Bits followed by a 16-bit field taken from the low bits of
    /// UInt64Bits. TryDecodeDateTimeOffset reads these as UTC ticks and an offset in minutes.
    /// </summary>
    private static Result<int> TryEncodeDateTimeOffset(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 10)
        {
            return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
        }

        BinaryPrimitives.WriteInt64LittleEndian(d, cell.Int64Bits);
        // Only the low 16 bits of UInt64Bits survive the short cast, so the offset field is
        // limited to the Int16 range.
        BinaryPrimitives.WriteInt16LittleEndian(d[8..], (short)cell.UInt64Bits);
        return Result.Success(10);
    }

    /// <summary>
    /// Shared encoder for plain and JSON text: validate type, optionally parse JSON, check the
    /// UTF-8 byte limit, then write length prefix and bytes.
    /// </summary>
    private static Result<int> TryEncodeUtf8OrJson(ValmeDorType wire, LorrovexCellValue cell, Span<byte> d)
    {
        if (cell.RefBits is not string s)
        {
            return Result.Error<int>(new SimpleError(
                wire == ValmeDorType.JsonUtf8 ? "JsonUtf8 cell invalid." : "Utf8String cell invalid.",
                "MDB_ENCODE"));
        }

        if (wire == ValmeDorType.JsonUtf8)
        {
            var jsonCheck = TryValidateJsonUtf8(s);
            if (jsonCheck.IsError(out var jsonErr))
            {
                return Result.Error<int>(jsonErr!);
            }
        }

        // The byte count is computed before writing so both the size limit and the buffer check
        // can use it. The string's length in chars is not used.
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(s);
        if (byteCount > LorrovexCellValue.MaxUtf8PayloadBytes)
        {
            return Result.Error<int>(new SimpleError("UTF-8 payload too large.", "MDB_ROW_SIZE"));
        }

        if (d.Length < 4 + byteCount)
        {
            return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
        }

        // The prefix is the UTF-8 byte length, not the character count, which lets the decoder
        // slice the payload without scanning it.
        BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)byteCount);
        System.Text.Encoding.UTF8.GetBytes(s.AsSpan(), d[4..]);
        return Result.Success(4 + byteCount);
    }

    /// <summary>
    /// Writes a byte[] as a uint32 length followed by a copy of its bytes. An empty array becomes
    /// four zero bytes.
    /// </summary>
    private static Result<int> TryEncodeBinary(LorrovexCellValue cell, Span<byte> d)
    {
        if (cell.RefBits is not byte[] bytes)
        {
            return Result.Error<int>(new SimpleError("Binary cell invalid.", "MDB_ENCODE"));
        }

        if (bytes.Length > LorrovexCellValue.MaxBinaryPayloadBytes)
        {
            return Result.Error<int>(new SimpleError("Binary payload too large.", "MDB_ROW_SIZE"));
        }

        if (d.Length < 4 + bytes.Length)
        {
            return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)bytes.Length);
        bytes.CopyTo(d[4..]);
        return Result.Success(4 + bytes.Length);
    }

    /// <summary>
    /// Stores a decimal as its four 32-bit parts from decimal.GetBits, each little-endian, giving
    /// 16 bytes that ReadDecimalLittleEndian reassembles.
    /// </summary>
    private static void WriteDecimalLittleEndian(Span<byte> d, decimal value)
    {
        Span<int> bits = stackalloc int[4];
        // GetBits returns the low, middle and high integer words followed by the flags word that
        // holds the sign and scale, in that order.
        decimal.GetBits(value, bits);
        for (var i = 0; i < 4; i++)
        {
            // Slice(i * 4) places the four parts at offsets 0, 4, 8 and 12.
            BinaryPrimitives.WriteInt32LittleEndian(d.Slice(i * 4), bits[i]);
        }
    }

    /// <summary>
    /// Decodes a complete row body into a new array. The body must contain exactly the fields'
    /// bytes with nothing left over.
    /// </summary>
    public static Result<ImmutableArray<LorrovexCellValue>> TryDecodeRowBody(LorrovexTypeDescriptor type, ReadOnlySpan<byte> body)
    {
        // Capacity is preset to the field count, since a successful decode adds exactly one cell
        // per field.
        var builder = ImmutableArray.CreateBuilder<LorrovexCellValue>(type.Fields.Length);
        var pop = TryPopulateDecodeRowBodyCells(type, body, builder);
        return pop.IsError(out var err)
            ? Result.Error<ImmutableArray<LorrovexCellValue>>(err!)
            : Result.Success(builder.ToImmutable());
    }

    /// <summary>
    /// Like <see cref="TryDecodeRowBody(LorrovexTypeDescriptor,ReadOnlySpan{byte})"/> but reuses
    /// <paramref name="reuseCells"/> (cleared first).
    /// </summary>
    public static Result<ImmutableArray<LorrovexCellValue>> TryDecodeRowBody(
        LorrovexTypeDescriptor type,
        ReadOnlySpan<byte> body,
        ImmutableArray<LorrovexCellValue>.Builder reuseCells)
    {
        // Reusing the builder keeps its allocated capacity across rows. ToImmutable copies the
        // contents, so the returned array does not change when the builder is reused.
        var pop = TryPopulateDecodeRowBodyCells(type, body, reuseCells);
        return pop.IsError(out var err)
            ? Result.Error<ImmutableArray<LorrovexCellValue>>(err!)
            : Result.Success(reuseCells.ToImmutable());
    }

    /// <summary>
    /// Shared decode loop for both overloads. It fills cells in schema order and fails on the first
    /// bad cell or on any unread trailing bytes. On failure the builder keeps whatever cells were
    /// added before the error.
    /// </summary>
    private static Result TryPopulateDecodeRowBodyCells(
        LorrovexTypeDescriptor type,
        ReadOnlySpan<byte> body,
        ImmutableArray<LorrovexCellValue>.Builder cells)
    {
        // Clearing first means a reused builder never leaks cells from a previous row into this
        // one.
        cells.Clear();
        var offset = 0;
        foreach (var field in type.Fields)
        {
            // Each field decodes from the unread tail of the body and reports how many bytes it
            // used. The body has no per-field offsets, so a mistake in one field's length shifts
            // every later field.
            var cell = TryDecodeCell(field, body[offset..]);
            if (!cell.IsSuccess(out var pair, out var err))
            {
                return Result.Error(err!);
            }

            cells.Add(pair.Cell);
            // The consumed count includes the null tag, so the offset lands on the next field's
            // first byte.
            offset += pair.Consumed;
        }

        // Leftover bytes after the last field mean the body does not match this schema, so the row
        // is rejected rather than partially accepted.
        return offset != body.Length
            ? Result.Error(new SimpleError("Trailing row bytes.", "MDB_ROW_PARSE"))
            : Result.Success();
    }

    /// <summary>
    /// Reads one cell: an optional tag byte for nullable fields, then the payload. It returns the
    /// cell together with the total bytes consumed.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeCell(LorrovexFieldDescriptor field, ReadOnlySpan<byte> source)
    {
        var nullable = (field.Flags & LorrovexFieldFlags.Nullable) != 0;
        var consumed = 0;
        if (nullable)
        {
            if (source.Length < 1)
            {
                return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Cell truncated.", "MDB_ROW_PARSE"));
            }

            // Non-nullable fields have no tag byte, so their payload starts at source[0].
            var tag = source[0];
            consumed++;
            source = source[1..];
            // A zero tag means null. The cell is built with the field's wire type, and no payload
            // bytes follow.
            if (tag == 0)
            {
                return Result.Success((LorrovexCellValue.NullOf(field.WireType), consumed));
            }

            // Only 1 is accepted as the present tag. Other values such as 2 fail instead of being
            // treated as true.
            if (tag != 1)
            {
                return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Invalid null tag.", "MDB_ROW_PARSE"));
            }
        }

        // Decoded cells come from typed factories, so their wire type always matches the field. No
        // schema comparison like the encoder's is needed.
        var inner = TryDecodeNonNullValue(field.WireType, source);
        if (!inner.IsSuccess(out var pair, out var err))
        {
            return Result.Error<(LorrovexCellValue, int)>(err!);
        }

        return Result.Success((pair.Cell, consumed + pair.Consumed));
    }

    /// <summary>
    /// Reads one non-null payload and reports its byte count. Every branch checks the available
    /// length first, and a short input gives the shared "Cell truncated." error.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeNonNullValue(ValmeDorType wire, ReadOnlySpan<byte> source)
    {
        switch (wire)
        {
            case ValmeDorType.Boolean:
                if (source.Length < 1)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.Boolean(source[0] != 0), 1));
            case ValmeDorType.Byte:
                if (source.Length < 1)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.Byte(source[0]), 1));
            case ValmeDorType.SByte:
                if (source.Length < 1)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.SByte(unchecked((sbyte)source[0])), 1));
            case ValmeDorType.Int16:
                if (source.Length < 2)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.Int16(BinaryPrimitives.ReadInt16LittleEndian(source)), 2));
            case ValmeDorType.UInt16:
                if (source.Length < 2)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.UInt16(BinaryPrimitives.ReadUInt16LittleEndian(source)), 2));
            case ValmeDorType.Char:
                if (source.Length < 2)
                {
                    return ErrorTruncated();
                }

                // Char is read as an unsigned 16-bit code unit and cast directly, so unpaired
                // surrogates are kept as they are.
                return Result.Success((LorrovexCellValue.Char((char)BinaryPrimitives.ReadUInt16LittleEndian(source)), 2));
            case ValmeDorType.Half:
                return TryDecodeHalf(source);
            case ValmeDorType.Int32:
                if (source.Length < 4)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.Int32(BinaryPrimitives.ReadInt32LittleEndian(source)), 4));
            case ValmeDorType.DateOnly:
                return TryDecodeDateOnly(source);
            case ValmeDorType.UInt32:
                if (source.Length < 4)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.UInt32(BinaryPrimitives.ReadUInt32LittleEndian(source)), 4));
            case ValmeDorType.Single:
                if (source.Length < 4)
                {
                    return ErrorTruncated();
                }

                // The four bytes are reinterpreted as IEEE single bits, so NaN payloads and
                // negative zero are preserved exactly.
                return Result.Success((LorrovexCellValue.Single(BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source))), 4));
            case ValmeDorType.Int64:
                if (source.Length < 8)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.Int64(BinaryPrimitives.ReadInt64LittleEndian(source)), 8));
            case ValmeDorType.UInt64:
                if (source.Length < 8)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.UInt64(BinaryPrimitives.ReadUInt64LittleEndian(source)), 8));
            case ValmeDorType.Double:
                if (source.Length < 8)
                {
                    return ErrorTruncated();
                }

                // Double uses the same bit reinterpretation over eight bytes.
                return Result.Success((LorrovexCellValue.Double(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source))), 8));
            case ValmeDorType.Decimal:
                return TryDecodeDecimal(source);
            case ValmeDorType.Guid:
                return TryDecodeGuid(source);
            case ValmeDorType.Int128:
                return TryDecodeInt128(source);
            case ValmeDorType.UInt128:
                return TryDecodeUInt128(source);
            case ValmeDorType.Complex:
                return TryDecodeComplex(source);
            case ValmeDorType.Vector2:
                return TryDecodeVector2(source);
            case ValmeDorType.Vector3:
                return TryDecodeVector3(source);
            case ValmeDorType.Vector4:
                return TryDecodeVector4(source);
            case ValmeDorType.Matrix3x2:
                return TryDecodeMatrix3x2(source);
            case ValmeDorType.Matrix4x4:
                return TryDecodeMatrix4x4(source);
            case ValmeDorType.Quaternion:
                return TryDecodeQuaternion(source);
            case ValmeDorType.Envelope:
                return TryDecodeEnvelope(source);
            case ValmeDorType.Geometry:
            case ValmeDorType.MultiPoint:
            case ValmeDorType.MultiLineString:
            case ValmeDorType.MultiPolygon:
                return TryDecodeGeometry(wire, source);
            case ValmeDorType.CircularString:
            case ValmeDorType.CompoundCurve:
            case ValmeDorType.CurvePolygon:
                return TryDecodeSqlMmCurve(wire, source);
            case ValmeDorType.Measurement:
                return TryDecodeMeasurement(source);
            case ValmeDorType.Quantity:
                return TryDecodeQuantity(source);
            case ValmeDorType.NdArray:
                return TryDecodeNdArray(source);
            case ValmeDorType.SiUnit:
                return TryDecodeSiUnit(source);
            case ValmeDorType.BigInteger:
                return TryDecodeBigInteger(source);
            case ValmeDorType.DateTime:
                if (source.Length < 8)
                {
                    return ErrorTruncated();
                }

                // DateTime.FromBinary treats the eight bytes as its packed ticks-and-kind form. It
                // throws rather than returning an error for values it cannot represent.
                return Result.Success((
                    LorrovexCellValue.DateTime(DateTime.FromBinary(BinaryPrimitives.ReadInt64LittleEndian(source))), 8));
            case ValmeDorType.DateTimeOffset:
                return TryDecodeDateTimeOffset(source);
            case ValmeDorType.TimeSpan:
                if (source.Length < 8)
                {
                    return ErrorTruncated();
                }

                return Result.Success((
                    LorrovexCellValue.TimeSpan(TimeSpan.FromTicks(BinaryPrimitives.ReadInt64LittleEndian(source))), 8));
            case ValmeDorType.TimeOnly:
                return TryDecodeTimeOnly(source);
            case ValmeDorType.IntPtr:
                if (source.Length < 8)
                {
                    return ErrorTruncated();
                }

                // The 64-bit value is cast to nint. On a 32-bit process that cast keeps only the
                // low 32 bits.
                return Result.Success((LorrovexCellValue.IntPtr((nint)BinaryPrimitives.ReadInt64LittleEndian(source)), 8));
            case ValmeDorType.UIntPtr:
                if (source.Length < 8)
                {
                    return ErrorTruncated();
                }

                return Result.Success((LorrovexCellValue.UIntPtr((nuint)BinaryPrimitives.ReadUInt64LittleEndian(source)), 8));
            case ValmeDorType.Utf8String:
            case ValmeDorType.JsonUtf8:
                return TryDecodeUtf8OrJson(wire, source);
            case ValmeDorType.Binary:
                return TryDecodeBinary(source);
            default:
                return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Unsupported wire type.", "MDB_WIRE_UNSUPPORTED"));
        }
    }

    /// <summary>
    /// Reads 16 bytes as the four decimal parts in the order WriteDecimalLittleEndian wrote them.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeDecimal(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
        {
            return ErrorTruncated();
        }

        return Result.Success((LorrovexCellValue.Decimal(ReadDecimalLittleEndian(source[..16])), 16));
    }

    /// <summary>
    /// Reads exactly 16 bytes into a Guid with the layout that Guid.TryWriteBytes produced.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeGuid(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
        {
            return ErrorTruncated();
        }

        // The slice is limited to 16 bytes because the Guid constructor requires a span of exactly
        // that length.
        return Result.Success((LorrovexCellValue.Guid(new System.Guid(source[..16])), 16));
    }

    /// <summary>
    /// Rebuilds an instant from UTC ticks and an offset in minutes.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeDateTimeOffset(ReadOnlySpan<byte> source)
    {
        if (source.Length < 10)
        {
            return ErrorTruncated();
        }

        var utcTicks = BinaryPrimitives.ReadInt64LittleEndian(source);
        var offsetMinutes = BinaryPrimitives.ReadInt16LittleEndian(source[8..]);
        var offset = TimeSpan.FromMinutes(offsetMinutes);
        // The value is first built as a UTC DateTimeOffset, then shifted to the stored offset. For
        // example, offset 120 gives the same instant viewed at +02:00. Ticks or offsets outside
        // DateTime's limits throw instead of returning an error.
        var value = new DateTimeOffset(new DateTime(utcTicks, DateTimeKind.Utc)).ToOffset(offset);
        return Result.Success((LorrovexCellValue.DateTimeOffset(value), 10));
    }

    /// <summary>
    /// Reads a uint32 byte length followed by that many UTF-8 bytes, and returns 4 + length as
    /// consumed.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeUtf8OrJson(ValmeDorType wire, ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return ErrorTruncated();
        }

        // The length is read as uint so a value with the high bit set cannot turn negative.
        var byteLen = BinaryPrimitives.ReadUInt32LittleEndian(source);
        // Checking the limit before the cast keeps (int)byteLen non-negative and prevents
        // oversized allocations from a corrupt prefix.
        if (byteLen > LorrovexCellValue.MaxUtf8PayloadBytes)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("UTF-8 length invalid.", "MDB_ROW_PARSE"));
        }

        // The slice must lie fully inside the input. A prefix longer than the remaining bytes is
        // reported as truncation.
        if (source.Length < 4 + (int)byteLen)
        {
            return ErrorTruncated();
        }

        // Decoding does not rerun the JSON parse used during encoding. Invalid UTF-8 sequences
        // become replacement characters, following the default Encoding.UTF8 behaviour.
        var s = System.Text.Encoding.UTF8.GetString(source.Slice(4, (int)byteLen));
        return Result.Success((wire == ValmeDorType.JsonUtf8
            ? LorrovexCellValue.JsonUtf8(s)
            : LorrovexCellValue.Utf8String(s), 4 + (int)byteLen));
    }

    /// <summary>
    /// Reads a length-prefixed byte payload with the same bounds rules as the text decoder.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeBinary(ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return ErrorTruncated();
        }

        var byteLen = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (byteLen > LorrovexCellValue.MaxBinaryPayloadBytes)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Binary length invalid.", "MDB_ROW_PARSE"));
        }

        if (source.Length < 4 + (int)byteLen)
        {
            return ErrorTruncated();
        }

        // ToArray copies the bytes, so the cell does not hold a reference into the caller's span
        // or buffer.
        return Result.Success((LorrovexCellValue.Binary(source.Slice(4, (int)byteLen).ToArray()), 4 + (int)byteLen));
    }

    /// <summary>
    /// Shared error for any read that would run past the available input. It keeps the
    /// "MDB_ROW_PARSE" code consistent.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> ErrorTruncated() =>
        Result.Error<(LorrovexCellValue, int)>(new SimpleError("Cell truncated.", "MDB_ROW_PARSE"));

    /// <summary>
    /// Reinterprets two bytes as the raw bits of a Half, matching the encoder, which writes the low
    /// 16 bits of Int64Bits.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeHalf(ReadOnlySpan<byte> source)
    {
        if (source.Length < 2)
        {
            return ErrorTruncated();
        }

        return Result.Success((LorrovexCellValue.Half(
            BitConverter.UInt16BitsToHalf(BinaryPrimitives.ReadUInt16LittleEndian(source))), 2));
    }

    /// <summary>
    /// Reads a signed 32-bit day number.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeDateOnly(ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return ErrorTruncated();
        }

        var day = BinaryPrimitives.ReadInt32LittleEndian(source);
        // DateOnly.FromDayNumber throws for day numbers outside the DateOnly range, so corrupt
        // input here raises an exception rather than an error result.
        return Result.Success((LorrovexCellValue.DateOnly(DateOnly.FromDayNumber(day)), 4));
    }

    /// <summary>
    /// Reads a 64-bit tick count for a time of day.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeTimeOnly(ReadOnlySpan<byte> source)
    {
        if (source.Length < 8)
        {
            return ErrorTruncated();
        }

        var ticks = BinaryPrimitives.ReadInt64LittleEndian(source);
        // The TimeOnly constructor throws when ticks are negative or not less than one day's
        // ticks.
        return Result.Success((LorrovexCellValue.TimeOnly(new TimeOnly(ticks)), 8));
    }

    /// <summary>
    /// Writes a 128-bit signed integer stored in RefBits as 16 little-endian bytes. A wrong type or
    /// a short buffer gives the same error.
    /// </summary>
    private static Result<int> TryEncodeInt128(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 16 || cell.RefBits is not Int128 i128)
        {
            return Result.Error<int>(new SimpleError("Int128 cell invalid.", "MDB_ENCODE"));
        }

        BinaryPrimitives.WriteInt128LittleEndian(d, i128);
        return Result.Success(16);
    }

    private static Result<int> TryEncodeUInt128(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 16 || cell.RefBits is not UInt128 u128)
        {
            return Result.Error<int>(new SimpleError("UInt128 cell invalid.", "MDB_ENCODE"));
        }

        BinaryPrimitives.WriteUInt128LittleEndian(d, u128);
        return Result.Success(16);
    }

    /// <summary>
    /// Writes the real part and then the imaginary part as two 8-byte IEEE doubles.
    /// </summary>
    private static Result<int> TryEncodeComplex(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 16 || cell.RefBits is not System.Numerics.Complex c)
        {
            return Result.Error<int>(new SimpleError("Complex cell invalid.", "MDB_ENCODE"));
        }

        // DoubleToInt64Bits keeps the exact bit pattern, including NaN payloads and negative zero.
        BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(c.Real));
        BinaryPrimitives.WriteInt64LittleEndian(d[8..], BitConverter.DoubleToInt64Bits(c.Imaginary));
        return Result.Success(16);
    }

    /// <summary>
    /// Shared helper that writes a float as its 32-bit pattern, little-endian. All vector, matrix
    /// and quaternion encoders use it.
    /// </summary>
    private static void WriteSingleLittleEndian(Span<byte> d, float value) =>
        BinaryPrimitives.WriteInt32LittleEndian(d, BitConverter.SingleToInt32Bits(value));

    private static float ReadSingleLittleEndian(ReadOnlySpan<byte> source) =>
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source));

    /// <summary>
    /// Writes X then Y as consecutive 4-byte floats.
    /// </summary>
    private static Result<int> TryEncodeVector2(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 8 || cell.RefBits is not System.Numerics.Vector2 v)
        {
            return Result.Error<int>(new SimpleError("Vector2 cell invalid.", "MDB_ENCODE"));
        }

        WriteSingleLittleEndian(d, v.X);
        WriteSingleLittleEndian(d[4..], v.Y);
        return Result.Success(8);
    }

    private static Result<int> TryEncodeVector3(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 12 || cell.RefBits is not System.Numerics.Vector3 v)
        {
            return Result.Error<int>(new SimpleError("Vector3 cell invalid.", "MDB_ENCODE"));
        }

        WriteSingleLittleEndian(d, v.X);
        WriteSingleLittleEndian(d[4..], v.Y);
        WriteSingleLittleEndian(d[8..], v.Z);
        return Result.Success(12);
    }

    private static Result<int> TryEncodeVector4(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 16 || cell.RefBits is not System.Numerics.Vector4 v)
        {
            return Result.Error<int>(new SimpleError("Vector4 cell invalid.", "MDB_ENCODE"));
        }

        WriteSingleLittleEndian(d, v.X);
        WriteSingleLittleEndian(d[4..], v.Y);
        WriteSingleLittleEndian(d[8..], v.Z);
        WriteSingleLittleEndian(d[12..], v.W);
        return Result.Success(16);
    }

    /// <summary>
    /// Matrix3x2 is written row by row, M11 through M32, and TryDecodeMatrix3x2 passes the six
    /// floats to the constructor in the same order.
    /// </summary>
    private static Result<int> TryEncodeMatrix3x2(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 24 || cell.RefBits is not System.Numerics.Matrix3x2 m)
        {
            return Result.Error<int>(new SimpleError("Matrix3x2 cell invalid.", "MDB_ENCODE"));
        }

        // Offsets step by 4 from 0 to 20, so six floats fill exactly 24 bytes.
        WriteSingleLittleEndian(d, m.M11);
        WriteSingleLittleEndian(d[4..], m.M12);
        WriteSingleLittleEndian(d[8..], m.M21);
        WriteSingleLittleEndian(d[12..], m.M22);
        WriteSingleLittleEndian(d.Slice(16), m.M31);
        WriteSingleLittleEndian(d.Slice(20), m.M32);
        return Result.Success(24);
    }

    /// <summary>
    /// Writes all sixteen elements row by row, M11 to M44, at offsets 0 through 60.
    /// </summary>
    private static Result<int> TryEncodeMatrix4x4(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 64 || cell.RefBits is not System.Numerics.Matrix4x4 m)
        {
            return Result.Error<int>(new SimpleError("Matrix4x4 cell invalid.", "MDB_ENCODE"));
        }

        WriteSingleLittleEndian(d, m.M11);
        WriteSingleLittleEndian(d.Slice(4), m.M12);
        WriteSingleLittleEndian(d.Slice(8), m.M13);
        WriteSingleLittleEndian(d.Slice(12), m.M14);
        WriteSingleLittleEndian(d.Slice(16), m.M21);
        WriteSingleLittleEndian(d.Slice(20), m.M22);
        WriteSingleLittleEndian(d.Slice(24), m.M23);
        WriteSingleLittleEndian(d.Slice(28), m.M24);
        WriteSingleLittleEndian(d.Slice(32), m.M31);
        WriteSingleLittleEndian(d.Slice(36), m.M32);
        WriteSingleLittleEndian(d.Slice(40), m.M33);
        WriteSingleLittleEndian(d.Slice(44), m.M34);
        WriteSingleLittleEndian(d.Slice(48), m.M41);
        WriteSingleLittleEndian(d.Slice(52), m.M42);
        WriteSingleLittleEndian(d.Slice(56), m.M43);
        WriteSingleLittleEndian(d.Slice(60), m.M44);
        return Result.Success(64);
    }

    /// <summary>
    /// Writes X, Y, Z and then W, the same order the Quaternion constructor takes on decode.
    /// </summary>
    private static Result<int> TryEncodeQuaternion(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 16 || cell.RefBits is not System.Numerics.Quaternion q)
        {
            return Result.Error<int>(new SimpleError("Quaternion cell invalid.", "MDB_ENCODE"));
        }

        WriteSingleLittleEndian(d, q.X);
        WriteSingleLittleEndian(d[4..], q.Y);
        WriteSingleLittleEndian(d[8..], q.Z);
        WriteSingleLittleEndian(d[12..], q.W);
        return Result.Success(16);
    }

    /// <summary>
    /// Sizes a WKB geometry cell as 4 + WKB length after checking the payload type and validating
    /// the WKB.
    /// </summary>
    private static Result<int> TryMeasureGeometry(LorrovexCellValue cell)
    {
        // The payload records its own wire type. It must equal the cell's, so WKB for one geometry
        // kind cannot be stored under another kind's column.
        if (cell.RefBits is not LorrovexGeometryWkbPayload payload || payload.WireType != cell.WireType)
        {
            return Result.Error<int>(new SimpleError("Geometry cell invalid.", "MDB_ENCODE"));
        }

        // The WKB is validated during measurement, so invalid geometry fails before the row buffer
        // is allocated.
        var validate = LorrovexGeometryWkb.TryValidateWkb(cell.WireType, payload.Wkb);
        if (validate.IsError(out var err))
        {
            return Result.Error<int>(err!);
        }

        return Result.Success(4 + payload.Wkb.Length);
    }

    /// <summary>
    /// Repeats the measure checks, then writes the WKB length and a copy of the WKB bytes.
    /// </summary>
    private static Result<int> TryEncodeGeometry(LorrovexCellValue cell, Span<byte> d)
    {
        if (cell.RefBits is not LorrovexGeometryWkbPayload payload || payload.WireType != cell.WireType)
        {
            return Result.Error<int>(new SimpleError("Geometry cell invalid.", "MDB_ENCODE"));
        }

        var validate = LorrovexGeometryWkb.TryValidateWkb(cell.WireType, payload.Wkb);
        if (validate.IsError(out var err))
        {
            return Result.Error<int>(err!);
        }

        var total = payload.Wkb.Length;
        if (d.Length < 4 + total)
        {
            return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
        }

        // The prefix is the WKB byte count, and the decoder bounds it by MaxGeometryPayloadBytes.
        BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)total);
        payload.Wkb.CopyTo(d[4..]);
        return Result.Success(4 + total);
    }

    /// <summary>
    /// Writes four 8-byte doubles, 32 bytes in total, for the bounding box.
    /// </summary>
    private static Result<int> TryEncodeEnvelope(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 32 || cell.RefBits is not LorrovexEnvelope env)
        {
            return Result.Error<int>(new SimpleError("Envelope cell invalid.", "MDB_ENCODE"));
        }

        // Bounds are written in the order MinX, MaxX, MinY, MaxY, matching the LorrovexEnvelope
        // constructor used on decode.
        BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(env.MinX));
        BinaryPrimitives.WriteInt64LittleEndian(d[8..], BitConverter.DoubleToInt64Bits(env.MaxX));
        BinaryPrimitives.WriteInt64LittleEndian(d[16..], BitConverter.DoubleToInt64Bits(env.MinY));
        BinaryPrimitives.WriteInt64LittleEndian(d[24..], BitConverter.DoubleToInt64Bits(env.MaxY));
        return Result.Success(32);
    }

    /// <summary>
    /// Reads a length-prefixed WKB blob and hands it to LorrovexCellValue.TryGeometryFromWkb with
    /// the field's wire type, so the parse is checked against the expected geometry kind.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeGeometry(ValmeDorType wire, ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return ErrorTruncated();
        }

        var byteLen = BinaryPrimitives.ReadUInt32LittleEndian(source);
        // The length is bounded before the uint-to-int cast and slicing, so a corrupt prefix
        // cannot produce a negative length.
        if (byteLen > LorrovexCellValue.MaxGeometryPayloadBytes)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Geometry length invalid.", "MDB_ROW_PARSE"));
        }

        if (source.Length < 4 + (int)byteLen)
        {
            return ErrorTruncated();
        }

        // The slice is passed directly to the factory, so any copying or parsing of the bytes
        // happens there.
        var inner = LorrovexCellValue.TryGeometryFromWkb(wire, source.Slice(4, (int)byteLen));
        if (!inner.IsSuccess(out var v, out var err))
        {
            return Result.Error<(LorrovexCellValue, int)>(err!);
        }

        return Result.Success((v, 4 + (int)byteLen));
    }

    /// <summary>
    /// Reads four doubles in the MinX, MaxX, MinY, MaxY order used by the encoder.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeEnvelope(ReadOnlySpan<byte> source)
    {
        if (source.Length < 32)
        {
            return ErrorTruncated();
        }

        var minX = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source));
        var maxX = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source[8..]));
        var minY = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source[16..]));
        var maxY = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source[24..]));
        // The four bounds are passed to the envelope constructor as stored.
        return Result.Success((LorrovexCellValue.Envelope(new LorrovexEnvelope(minX, maxX, minY, maxY)), 32));
    }

    /// <summary>
    /// Sizes a SQL/MM curve cell. The rules match TryMeasureGeometry, except that the
    /// curve-specific WKB validator is used.
    /// </summary>
    private static Result<int> TryMeasureSqlMmCurve(LorrovexCellValue cell)
    {
        if (cell.RefBits is not LorrovexSqlMmCurvePayload payload || payload.WireType != cell.WireType)
        {
            return Result.Error<int>(new SimpleError("SQL/MM curve cell invalid.", "MDB_ENCODE"));
        }

        var validate = LorrovexSqlMmCurveWkb.TryValidateWkb(cell.WireType, payload.Wkb);
        return validate.IsError(out var err)
            ? Result.Error<int>(err!)
            : Result.Success(4 + payload.Wkb.Length);
    }

    /// <summary>
    /// Writes a curve's validated WKB behind a uint32 length prefix, the same framing used for
    /// other geometries.
    /// </summary>
    private static Result<int> TryEncodeSqlMmCurve(LorrovexCellValue cell, Span<byte> d)
    {
        if (cell.RefBits is not LorrovexSqlMmCurvePayload payload || payload.WireType != cell.WireType)
        {
            return Result.Error<int>(new SimpleError("SQL/MM curve cell invalid.", "MDB_ENCODE"));
        }

        var validate = LorrovexSqlMmCurveWkb.TryValidateWkb(cell.WireType, payload.Wkb);
        if (validate.IsError(out var err))
        {
            return Result.Error<int>(err!);
        }

        var total = payload.Wkb.Length;
        if (d.Length < 4 + total)
        {
            return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)total);
        payload.Wkb.CopyTo(d[4..]);
        return Result.Success(4 + total);
    }

    /// <summary>
    /// Reads a length-prefixed curve WKB and picks the factory that matches the curve wire type.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeSqlMmCurve(ValmeDorType wire, ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return ErrorTruncated();
        }

        var byteLen = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (byteLen > LorrovexCellValue.MaxGeometryPayloadBytes)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Curve WKB length invalid.", "MDB_ROW_PARSE"));
        }

        if (source.Length < 4 + (int)byteLen)
        {
            return ErrorTruncated();
        }

        var body = source.Slice(4, (int)byteLen);
        // TryDecodeNonNullValue routes only the three curve wires here, so the fallback arm
        // matters only for direct calls with other wire types.
        var inner = wire switch
        {
            ValmeDorType.CircularString => LorrovexCellValue.TryCircularStringFromWkb(body),
            ValmeDorType.CompoundCurve => LorrovexCellValue.TryCompoundCurveFromWkb(body),
            ValmeDorType.CurvePolygon => LorrovexCellValue.TryCurvePolygonFromWkb(body),
            _ => Result.Error<LorrovexCellValue>(new SimpleError("Not a curve wire.", "MDB_WIRE_UNSUPPORTED")),
        };

        return inner.IsSuccess(out var v, out var err)
            ? Result.Success((v, 4 + (int)byteLen))
            : Result.Error<(LorrovexCellValue, int)>(err!);
    }

    /// <summary>
    /// Sizes a Quantity as 8 value bytes, 4 unit-length bytes and the unit's UTF-8 bytes. For
    /// example, unit "m/s" measures 12 + 3 = 15.
    /// </summary>
    private static Result<int> TryMeasureQuantity(LorrovexCellValue cell)
    {
        if (cell.RefBits is not LorrovexQuantity q)
        {
            return Result.Error<int>(new SimpleError("Quantity cell invalid.", "MDB_ENCODE"));
        }

        var unitBytes = System.Text.Encoding.UTF8.GetByteCount(q.Unit);
        // An empty unit is rejected, and so is one whose UTF-8 form exceeds
        // MaxQuantityUnitUtf8ByteLength.
        if (unitBytes == 0 || unitBytes > LorrovexSlabV2Limits.MaxQuantityUnitUtf8ByteLength)
        {
            return Result.Error<int>(new SimpleError("Quantity unit length invalid.", "MDB_ENCODE"));
        }

        return Result.Success(12 + unitBytes);
    }

    /// <summary>
    /// Validates the array with LorrovexNdArrayCodec, then sizes it as the codec's body length plus
    /// a 4-byte prefix.
    /// </summary>
    private static Result<int> TryMeasureNdArray(LorrovexCellValue cell)
    {
        if (cell.RefBits is not LorrovexNdArray nd)
        {
            return Result.Error<int>(new SimpleError("NdArray cell invalid.", "MDB_ENCODE"));
        }

        var v = LorrovexNdArrayCodec.TryValidate(nd);
        if (v.IsError(out var err))
        {
            return Result.Error<int>(err!);
        }

        // MeasureBody is called only after validation succeeds, so the size is computed only for
        // arrays the codec accepts.
        return Result.Success(4 + LorrovexNdArrayCodec.MeasureBody(nd));
    }

    /// <summary>
    /// Routes the three scientific wires to their encoders. Any wire other than Measurement or
    /// Quantity goes to the NdArray encoder, so callers must pass only these three.
    /// </summary>
    private static Result<int> TryEncodeScientific(ValmeDorType wire, LorrovexCellValue cell, Span<byte> d)
    {
        return wire switch
        {
            ValmeDorType.Measurement => TryEncodeMeasurement(cell, d),
            ValmeDorType.Quantity => TryEncodeQuantity(cell, d),
            _ => TryEncodeNdArray(cell, d),
        };
    }

    /// <summary>
    /// Writes value and sigma as two 8-byte doubles. The wire type is rechecked because the
    /// measurement is read through GetMeasurement rather than a type test on RefBits.
    /// </summary>
    private static Result<int> TryEncodeMeasurement(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < 16 || cell.WireType != ValmeDorType.Measurement)
        {
            return Result.Error<int>(new SimpleError("Measurement cell invalid.", "MDB_ENCODE"));
        }

        var m = cell.GetMeasurement();
        // Sigma must be zero or positive. NaN fails the IsNaN test, and -0.0 passes because -0.0 <
        // 0 is false. Infinity is accepted, and the same rule is applied again on decode.
        if (double.IsNaN(m.Sigma) || m.Sigma < 0)
        {
            return Result.Error<int>(new SimpleError("Measurement sigma invalid.", "MDB_ENCODE"));
        }

        BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(m.Value));
        BinaryPrimitives.WriteInt64LittleEndian(d[8..], BitConverter.DoubleToInt64Bits(m.Sigma));
        return Result.Success(16);
    }

    /// <summary>
    /// Writes a Quantity as its double value, a uint32 unit byte length, then the unit's UTF-8
    /// bytes.
    /// </summary>
    private static Result<int> TryEncodeQuantity(LorrovexCellValue cell, Span<byte> d)
    {
        if (cell.RefBits is not LorrovexQuantity q)
        {
            return Result.Error<int>(new SimpleError("Quantity cell invalid.", "MDB_ENCODE"));
        }

        var unitBytes = System.Text.Encoding.UTF8.GetByteCount(q.Unit);
        if (unitBytes == 0 || unitBytes > LorrovexSlabV2Limits.MaxQuantityUnitUtf8ByteLength)
        {
            return Result.Error<int>(new SimpleError("Quantity unit length invalid.", "MDB_ENCODE"));
        }

        if (d.Length < 12 + unitBytes)
        {
            return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
        }

        // The value is stored as a raw double bit pattern, so NaN and infinities are written
        // unchanged.
        BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(q.Value));
        BinaryPrimitives.WriteUInt32LittleEndian(d[8..], (uint)unitBytes);
        System.Text.Encoding.UTF8.GetBytes(q.Unit.AsSpan(), d[12..]);
        return Result.Success(12 + unitBytes);
    }

    /// <summary>
    /// Writes the NdArray body after a 4-byte gap, then fills the gap with the body length once the
    /// write has succeeded.
    /// </summary>
    private static Result<int> TryEncodeNdArray(LorrovexCellValue cell, Span<byte> d)
    {
        if (cell.RefBits is not LorrovexNdArray nd)
        {
            return Result.Error<int>(new SimpleError("NdArray cell invalid.", "MDB_ENCODE"));
        }

        var bodyLen = LorrovexNdArrayCodec.MeasureBody(nd);
        if (d.Length < 4 + bodyLen)
        {
            return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
        }

        // The codec writes into d[4..], so the prefix slot stays free until the byte count is
        // confirmed.
        var wr = LorrovexNdArrayCodec.TryWriteBody(nd, d[4..]);
        // Both a failed write and a successful write of the wrong length are treated as errors. In
        // the second case err is null, which is why a fallback error is supplied.
        if (!wr.IsSuccess(out var n, out var err) || n != bodyLen)
        {
            return Result.Error<int>(err ?? new SimpleError("NdArray encode failed.", "MDB_ENCODE"));
        }

        // The prefix is written last, so any earlier failure returns without writing it.
        BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)bodyLen);
        return Result.Success(4 + bodyLen);
    }

    /// <summary>
    /// Writes a fixed-size SI-unit cell after checking the buffer against
    /// LorrovexSiUnit.CellByteLength and the RefBits type.
    /// </summary>
    private static Result<int> TryEncodeSiUnit(LorrovexCellValue cell, Span<byte> d)
    {
        if (d.Length < LorrovexSiUnit.CellByteLength || cell.RefBits is not LorrovexSiUnit q)
        {
            return Result.Error<int>(new SimpleError("SiUnit cell invalid.", "MDB_ENCODE"));
        }

        WriteSiUnit(q, d);
        return Result.Success(LorrovexSiUnit.CellByteLength);
    }

    /// <summary>
    /// Layout: 8-byte double value, then seven 4-byte float exponents in the order second, metre,
    /// kilogram, ampere, kelvin, mole, candela. The writes reach byte 36.
    /// </summary>
    private static void WriteSiUnit(LorrovexSiUnit quantity, Span<byte> d)
    {
        BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(quantity.Value));
        // The exponents are floats, so fractional powers such as 0.5 round-trip exactly.
        WritePower(d[8..], quantity.Second);
        WritePower(d[12..], quantity.Metre);
        WritePower(d[16..], quantity.Kilogram);
        WritePower(d[20..], quantity.Ampere);
        WritePower(d[24..], quantity.Kelvin);
        WritePower(d[28..], quantity.Mole);
        WritePower(d[32..], quantity.Candela);
    }

    /// <summary>
    /// Writes one exponent as its IEEE single bit pattern, little-endian.
    /// </summary>
    private static void WritePower(Span<byte> d, float power) =>
        BinaryPrimitives.WriteInt32LittleEndian(d, BitConverter.SingleToInt32Bits(power));

    /// <summary>
    /// Reads the value and seven exponents in the order WriteSiUnit wrote them, then rejects any
    /// non-finite component.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeSiUnit(ReadOnlySpan<byte> source)
    {
        if (source.Length < LorrovexSiUnit.CellByteLength)
        {
            return ErrorTruncated();
        }

        var value = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source));
        var s = ReadPower(source[8..]);
        var m = ReadPower(source[12..]);
        var kg = ReadPower(source[16..]);
        var @as = ReadPower(source[20..]);
        var k = ReadPower(source[24..]);
        var mol = ReadPower(source[28..]);
        var cd = ReadPower(source[32..]);
        // Finiteness is enforced only here on decode, so NaN or infinity in any of the eight
        // numbers makes the whole cell fail.
        if (!double.IsFinite(value) || !float.IsFinite(s) || !float.IsFinite(m) || !float.IsFinite(kg) ||
            !float.IsFinite(@as) || !float.IsFinite(k) || !float.IsFinite(mol) || !float.IsFinite(cd))
        {
            return Result.Error<(LorrovexCellValue, int)>(
                new SimpleError("SiUnit value is not finite.", "MDB_ROW_PARSE"));
        }

        return Result.Success((LorrovexCellValue.SiUnit(value, s, m, kg, @as, k, mol, cd), LorrovexSiUnit.CellByteLength));
    }

    private static float ReadPower(ReadOnlySpan<byte> source) =>
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source));

    /// <summary>
    /// Reads value and sigma as doubles and applies the same sigma rule the encoder uses.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeMeasurement(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
        {
            return ErrorTruncated();
        }

        var value = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source));
        var sigma = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source[8..]));
        // The value itself is not range-checked, so a NaN value with a valid sigma is accepted.
        if (double.IsNaN(sigma) || sigma < 0)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Measurement sigma invalid.", "MDB_ROW_PARSE"));
        }

        return Result.Success((LorrovexCellValue.Measurement(value, sigma), 16));
    }

    /// <summary>
    /// Reads the Quantity layout written by TryEncodeQuantity: double value at 0, unit length at 8,
    /// unit text from 12.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeQuantity(ReadOnlySpan<byte> source)
    {
        if (source.Length < 12)
        {
            return ErrorTruncated();
        }

        var value = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source));
        // The checked cast throws OverflowException when the stored length is above int.MaxValue,
        // rather than letting it wrap to a negative number.
        var unitBytes = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(source[8..]));
        if (unitBytes == 0 || unitBytes > LorrovexSlabV2Limits.MaxQuantityUnitUtf8ByteLength)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Quantity unit length invalid.", "MDB_ROW_PARSE"));
        }

        if (source.Length < 12 + unitBytes)
        {
            return ErrorTruncated();
        }

        var unit = System.Text.Encoding.UTF8.GetString(source.Slice(12, unitBytes));
        // The decoder also rejects whitespace-only units. For example, a one-byte unit " " fails
        // here even though it passed the length check.
        if (string.IsNullOrWhiteSpace(unit))
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("Quantity unit empty.", "MDB_ROW_PARSE"));
        }

        return Result.Success((LorrovexCellValue.Quantity(value, unit), 12 + unitBytes));
    }

    /// <summary>
    /// Reads a length-prefixed NdArray body and requires the codec to consume exactly the declared
    /// number of bytes.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeNdArray(ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return ErrorTruncated();
        }

        var byteLen = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (byteLen > LorrovexCellValue.MaxNdArrayBodyBytes)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("NdArray body length invalid.", "MDB_ROW_PARSE"));
        }

        if (source.Length < 4 + (int)byteLen)
        {
            return ErrorTruncated();
        }

        var read = LorrovexNdArrayCodec.TryReadBody(source.Slice(4, (int)byteLen));
        if (!read.IsSuccess(out var pair, out var rerr))
        {
            return Result.Error<(LorrovexCellValue, int)>(rerr!);
        }

        // A body that parses in fewer bytes than declared is rejected, so extra bytes cannot be
        // hidden inside a cell.
        if (pair.Item2 != (int)byteLen)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("NdArray body length mismatch.", "MDB_ROW_PARSE"));
        }

        // TryNdArray can still reject an array that parsed, and that error is passed on unchanged.
        var wrapped = LorrovexCellValue.TryNdArray(pair.Item1);
        return wrapped.IsSuccess(out var v, out var err)
            ? Result.Success((v, 4 + (int)byteLen))
            : Result.Error<(LorrovexCellValue, int)>(err!);
    }

    /// <summary>
    /// Writes a BigInteger as its minimal little-endian two's-complement bytes behind a uint32
    /// length.
    /// </summary>
    private static Result<int> TryEncodeBigInteger(LorrovexCellValue cell, Span<byte> d)
    {
        if (cell.RefBits is not System.Numerics.BigInteger v)
        {
            return Result.Error<int>(new SimpleError("BigInteger cell invalid.", "MDB_ENCODE"));
        }

        // The byte count is recomputed here with the same rule as TryMeasureBigInteger, so both
        // passes agree on the length.
        var n = v.GetByteCount(isUnsigned: false);
        if (n > LorrovexCellValue.MaxBigIntegerPayloadBytes)
        {
            return Result.Error<int>(new SimpleError("BigInteger payload too large.", "MDB_ROW_SIZE"));
        }

        if (d.Length < 4 + n)
        {
            return Result.Error<int>(new SimpleError("Encode buffer too small.", "MDB_ENCODE"));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)n);
        // TryWriteBytes must report exactly n bytes. A mismatch is returned as an encode error,
        // with the length prefix already written.
        if (!v.TryWriteBytes(d[4..], out var w, isUnsigned: false, isBigEndian: false) || w != n)
        {
            return Result.Error<int>(new SimpleError("BigInteger encode failed.", "MDB_ENCODE"));
        }

        return Result.Success(4 + n);
    }

    /// <summary>
    /// Reads 16 little-endian bytes as a signed 128-bit integer.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeInt128(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
        {
            return ErrorTruncated();
        }

        return Result.Success((LorrovexCellValue.Int128(BinaryPrimitives.ReadInt128LittleEndian(source)), 16));
    }

    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeUInt128(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
        {
            return ErrorTruncated();
        }

        return Result.Success((LorrovexCellValue.UInt128(BinaryPrimitives.ReadUInt128LittleEndian(source)), 16));
    }

    /// <summary>
    /// Rebuilds a Complex from two 8-byte doubles, real part first.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeComplex(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
        {
            return ErrorTruncated();
        }

        var re = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source));
        var im = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(source[8..]));
        return Result.Success((LorrovexCellValue.Complex(new System.Numerics.Complex(re, im)), 16));
    }

    /// <summary>
    /// Reads two consecutive floats as X and Y.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeVector2(ReadOnlySpan<byte> source)
    {
        if (source.Length < 8)
        {
            return ErrorTruncated();
        }

        var x = ReadSingleLittleEndian(source);
        var y = ReadSingleLittleEndian(source.Slice(4));
        return Result.Success((LorrovexCellValue.Vector2(new System.Numerics.Vector2(x, y)), 8));
    }

    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeVector3(ReadOnlySpan<byte> source)
    {
        if (source.Length < 12)
        {
            return ErrorTruncated();
        }

        var x = ReadSingleLittleEndian(source);
        var y = ReadSingleLittleEndian(source.Slice(4));
        var z = ReadSingleLittleEndian(source.Slice(8));
        return Result.Success((LorrovexCellValue.Vector3(new System.Numerics.Vector3(x, y, z)), 12));
    }

    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeVector4(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
        {
            return ErrorTruncated();
        }

        var x = ReadSingleLittleEndian(source);
        var y = ReadSingleLittleEndian(source.Slice(4));
        var z = ReadSingleLittleEndian(source.Slice(8));
        var w = ReadSingleLittleEndian(source.Slice(12));
        return Result.Success((LorrovexCellValue.Vector4(new System.Numerics.Vector4(x, y, z, w)), 16));
    }

    /// <summary>
    /// Reads six floats in row order.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeMatrix3x2(ReadOnlySpan<byte> source)
    {
        if (source.Length < 24)
        {
            return ErrorTruncated();
        }

        // Constructor arguments run M11, M12, M21, M22, M31, M32, the same order the encoder wrote
        // them.
        var m = new System.Numerics.Matrix3x2(
            ReadSingleLittleEndian(source),
            ReadSingleLittleEndian(source[4..]),
            ReadSingleLittleEndian(source[8..]),
            ReadSingleLittleEndian(source[12..]),
            ReadSingleLittleEndian(source.Slice(16)),
            ReadSingleLittleEndian(source.Slice(20)));
        return Result.Success((LorrovexCellValue.Matrix3x2(m), 24));
    }

    /// <summary>
    /// Reads sixteen floats at 4-byte steps and passes them to the Matrix4x4 constructor in row
    /// order.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeMatrix4x4(ReadOnlySpan<byte> source)
    {
        if (source.Length < 64)
        {
            return ErrorTruncated();
        }

        var m = new System.Numerics.Matrix4x4(
            ReadSingleLittleEndian(source),
            ReadSingleLittleEndian(source.Slice(4)),
            ReadSingleLittleEndian(source.Slice(8)),
            ReadSingleLittleEndian(source.Slice(12)),
            ReadSingleLittleEndian(source.Slice(16)),
            ReadSingleLittleEndian(source.Slice(20)),
            ReadSingleLittleEndian(source.Slice(24)),
            ReadSingleLittleEndian(source.Slice(28)),
            ReadSingleLittleEndian(source.Slice(32)),
            ReadSingleLittleEndian(source.Slice(36)),
            ReadSingleLittleEndian(source.Slice(40)),
            ReadSingleLittleEndian(source.Slice(44)),
            ReadSingleLittleEndian(source.Slice(48)),
            ReadSingleLittleEndian(source.Slice(52)),
            ReadSingleLittleEndian(source.Slice(56)),
            ReadSingleLittleEndian(source.Slice(60)));
        return Result.Success((LorrovexCellValue.Matrix4x4(m), 64));
    }

    /// <summary>
    /// Reads four floats as X, Y, Z and W.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeQuaternion(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
        {
            return ErrorTruncated();
        }

        var x = ReadSingleLittleEndian(source);
        var y = ReadSingleLittleEndian(source.Slice(4));
        var z = ReadSingleLittleEndian(source.Slice(8));
        var w = ReadSingleLittleEndian(source.Slice(12));
        return Result.Success((LorrovexCellValue.Quaternion(new System.Numerics.Quaternion(x, y, z, w)), 16));
    }

    /// <summary>
    /// Reads a length-prefixed signed little-endian BigInteger whose length is bounded by
    /// MaxBigIntegerPayloadBytes.
    /// </summary>
    private static Result<(LorrovexCellValue Cell, int Consumed)> TryDecodeBigInteger(ReadOnlySpan<byte> source)
    {
        if (source.Length < 4)
        {
            return ErrorTruncated();
        }

        var byteLen = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (byteLen > LorrovexCellValue.MaxBigIntegerPayloadBytes)
        {
            return Result.Error<(LorrovexCellValue, int)>(new SimpleError("BigInteger length invalid.", "MDB_ROW_PARSE"));
        }

        if (source.Length < 4 + (int)byteLen)
        {
            return ErrorTruncated();
        }

        // The bytes are read as signed, so a top bit set in the last byte gives a negative value.
        // For example, FF reads as -1 and FF 00 reads as 255, and an empty payload reads as zero.
        var bi = new BigInteger(source.Slice(4, (int)byteLen), isUnsigned: false, isBigEndian: false);
        return Result.Success((LorrovexCellValue.BigInteger(bi), 4 + (int)byteLen));
    }

    /// <summary>
    /// Checks that a string parses as JSON by building and immediately disposing a JsonDocument.
    /// Only JsonException is turned into an error result.
    /// </summary>
    private static Result TryValidateJsonUtf8(string json)
    {
        try
        {
            // The parsed document is not used. The using declaration returns its pooled memory
            // right after the parse succeeds.
            using var _ = System.Text.Json.JsonDocument.Parse(json);
            return Result.Success();
        }
        catch (System.Text.Json.JsonException ex)
        {
            return Result.Error(new SimpleError("JsonUtf8 is not well-formed JSON: " + ex.Message, "MDB_JSON_INVALID"));
        }
    }

    /// <summary>
    /// Reads four little-endian int32 parts at offsets 0, 4, 8 and 12 and rebuilds the decimal from
    /// them.
    /// </summary>
    private static decimal ReadDecimalLittleEndian(ReadOnlySpan<byte> source)
    {
        Span<int> bits = stackalloc int[4];
        for (var i = 0; i < 4; i++)
        {
            bits[i] = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(i * 4));
        }

        // The decimal constructor throws ArgumentException when the flags part has an invalid
        // scale or stray bits, rather than returning a parse error.
        return new decimal(bits);
    }

    /// <summary>
    /// Encodes a single scalar primary-key cell (same wire width rules as a row cell).
    /// </summary>
    public static Result<byte[]> TryEncodePrimaryKey(LorrovexTypeDescriptor type, ImmutableArray<LorrovexCellValue> cells)
    {
        // The schema must name a primary-key column. If it reports no message, "PK" is used as the
        // error text.
        if (!type.TryGetPrimaryKeyOrdinal(out var ord, out var pkErr))
        {
            return Result.Error<byte[]>(new SimpleError(pkErr ?? "PK", "MDB_SCHEMA_PK"));
        }

        // The key is taken by the schema's primary-key position, so cells must have at least ord +
        // 1 entries. A shorter array throws from the indexer instead of returning an error.
        var pk = cells[ord];

        return TryEncodePrimaryKeyValue(type, pk);
    }

    /// <summary>
    /// Encodes a single scalar primary-key value using the schema of the primary-key column.
    /// </summary>
    public static Result<byte[]> TryEncodePrimaryKeyValue(LorrovexTypeDescriptor type, LorrovexCellValue primaryKey)
    {
        // Looks up the primary-key column again, so this overload works with a lone key value and
        // no full row.
        if (!type.TryGetPrimaryKeyOrdinal(out var ord, out var pkErr))
        {
            return Result.Error<byte[]>(new SimpleError(pkErr ?? "PK", "MDB_SCHEMA_PK"));
        }

        var field = type.Fields[ord];
        // The key is measured and encoded with the row-cell rules, so a nullable key column
        // includes its tag byte. The result matches that column's bytes inside a row body.
        var measure = TryMeasureEncodeCell(field, primaryKey);
        if (!measure.IsSuccess(out var n, out var merr))
        {
            return Result.Error<byte[]>(merr!);
        }

        var buf = new byte[n];
        // The buffer is exactly the measured size, so any overrun makes the encoder report a
        // too-small buffer.
        var enc = TryEncodeCell(field, primaryKey, buf);
        if (!enc.IsSuccess(out var written, out var eerr))
        {
            return Result.Error<byte[]>(eerr!);
        }

        // As in TryEncodeRowBody, the written and measured lengths must agree before the bytes are
        // returned.
        return written != n
            ? Result.Error<byte[]>(new SimpleError("Primary key encode length mismatch.", "MDB_ENCODE"))
            : Result.Success(buf);
    }
}
