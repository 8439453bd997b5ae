/*
 * Decodes a row body straight into cells when every field of the type has one fixed-width numeric
 * wire type. TryDecodeFixedLayoutRow asks the Int32 detector first and then the Double detector.
 * It calls the matching decoder only when the body length equals the field count times the element
 * size. Otherwise it returns false, so the caller can fall back to another decoding path. Both
 * decoders reuse a caller-supplied builder when one is given, clearing it first, and return the
 * cells as an immutable array wrapped in a Result.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValmeDor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

internal static class LorrovexSlabV2NumericDecodeFastPath
{
    internal static bool TryDecodeFixedLayoutRow(
        LorrovexTypeDescriptor type,
        ReadOnlySpan<byte> body,
        ImmutableArray<LorrovexCellValue>.Builder cellsBuilder,
        out Result<ImmutableArray<LorrovexCellValue>> result)
    {
        // The out value must be assigned on every path; callers see this default whenever false is
        // returned.
        result = default;
        // Three Int32 fields need a body of exactly 12 bytes; an 11- or 13-byte body falls through
        // to the Double check and then to false.
        if (TryDetectAllNonNullableInt32(type, out var fieldCount, out var expectedBodyLen) && body.Length == expectedBodyLen)
        {
            result = DecodeAllInt32Row(type, body, fieldCount, cellsBuilder);
            return true;
        }

        if (TryDetectAllNonNullableDouble(type, out fieldCount, out expectedBodyLen) && body.Length == expectedBodyLen)
        {
            result = DecodeAllDoubleRow(type, body, fieldCount, cellsBuilder);
            return true;
        }

        return false;
    }

    private static bool TryDetectAllNonNullableInt32(LorrovexTypeDescriptor type, out int fieldCount, out int expectedBodyLen)
    {
        fieldCount = type.Fields.Length;
        // Computed before the empty check so both out values are set on every path. The checked
        // multiply throws OverflowException rather than wrapping to a small length that a short
        // body could match.
        expectedBodyLen = checked(fieldCount * sizeof(int));
        // A type with no fields returns false, so zero-field rows never take this path.
        if (fieldCount == 0)
        {
            return false;
        }

        foreach (var field in type.Fields)
        {
            // A single field with another wire type, or with flag bit 0x0002 set, rejects the
            // whole type.
            if (field.WireType != ValmeDorType.Int32 || ((int)field.Flags & 0x0002) != 0)
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryDetectAllNonNullableDouble(LorrovexTypeDescriptor type, out int fieldCount, out int expectedBodyLen)
    {
        fieldCount = type.Fields.Length;
        expectedBodyLen = checked(fieldCount * sizeof(double));
        if (fieldCount == 0)
        {
            return false;
        }

        foreach (var field in type.Fields)
        {
            if (field.WireType != ValmeDorType.Double || ((int)field.Flags & 0x0002) != 0)
            {
                return false;
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Result<ImmutableArray<LorrovexCellValue>> DecodeAllInt32Row(
        LorrovexTypeDescriptor type,
        ReadOnlySpan<byte> body,
        int fieldCount,
        ImmutableArray<LorrovexCellValue>.Builder cellsBuilder)
    {
        // Without a supplied builder, one sized to fieldCount is created. A supplied builder is
        // cleared so that cells from a previous row are not carried into this one.
        var builder = cellsBuilder ?? ImmutableArray.CreateBuilder<LorrovexCellValue>(fieldCount);
        builder.Clear();
        // A length that is a multiple of 4 lets MemoryMarshal.Cast view the bytes as ints without
        // a copy; ints[i] is the i-th 4-byte group.
        if ((body.Length & 3) == 0 && fieldCount > 0)
        {
            var ints = MemoryMarshal.Cast<byte, int>(body);
            for (var i = 0; i < fieldCount; i++)
            {
                builder.Add(LorrovexCellValue.Int32(ints[i]));
            }
        }
        else
        {
            // This branch reads each 4-byte slice as little-endian; the cursor advances 4 bytes
            // per field.
            var cursor = 0;
            for (var i = 0; i < fieldCount; i++)
            {
                var value = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(cursor, 4));
                cursor += 4;
                builder.Add(LorrovexCellValue.Int32(value));
            }
        }

        // Checks that exactly one cell was added per descriptor field, and returns a recoverable
        // MDB_ROW_PARSE error otherwise.
        if (builder.Count != type.Fields.Length)
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(
                new SimpleError("Fixed Int32 decode shape mismatch.", "MDB_ROW_PARSE", ErrorSeverity.Recoverable));
        }

        return Result.Success(builder.ToImmutable());
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Result<ImmutableArray<LorrovexCellValue>> DecodeAllDoubleRow(
        LorrovexTypeDescriptor type,
        ReadOnlySpan<byte> body,
        int fieldCount,
        ImmutableArray<LorrovexCellValue>.Builder cellsBuilder)
    {
        // Uses the same builder handling; field i is read as a little-endian double at offset i*8,
        // so field 2 starts at byte 16.
        var builder = cellsBuilder ?? ImmutableArray.CreateBuilder<LorrovexCellValue>(fieldCount);
        builder.Clear();
        var cursor = 0;
        for (var i = 0; i < fieldCount; i++)
        {
            var value = BinaryPrimitives.ReadDoubleLittleEndian(body.Slice(cursor, sizeof(double)));
            cursor += sizeof(double);
            builder.Add(LorrovexCellValue.Double(value));
        }

        return Result.Success(builder.ToImmutable());
    }
}
