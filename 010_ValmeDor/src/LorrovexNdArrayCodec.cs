/*
 * Validates, writes and reads the byte body of an NdArray column. TryCreate builds an array from a
 * caller's shape and bytes, TryValidate rechecks an array already built, and TryWriteBody runs
 * that check before emitting the 4-byte header, the dimensions and the payload. TryReadBody parses
 * the same layout back and reports how many bytes it used. TryCreate and TryValidate share
 * TryValidateShape for the rank and dimension rules, while the reader applies the same limits
 * inline. Rule failures come back as Result errors carrying MDB_ARG, MDB_ENCODE, MDB_ROW_PARSE or
 * MDB_ROW_SIZE codes.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor;

/// <summary>
/// In-blob wire format for <see cref="LorrovexNdArray"/> column bodies.
/// <para>
/// Body layout (little-endian): <c>u8 version</c> (must be 1), <c>u8 ElementKind</c>,
/// <c>u8 rank</c> (1..4), <c>u8 reserved</c> (must be 0),
/// <c>i32[rank] dims</c> (each ≥ 1), then raw packed payload in row-major (C) order,
/// sized <c>product(dims) × element_size</c> with no padding or alignment slack.
/// </para>
/// </summary>
public static class LorrovexNdArrayCodec
{
    /// <summary>
    /// Written as the first body byte by TryWriteBody; TryReadBody rejects a body whose first byte
    /// differs.
    /// </summary>
    internal const byte FormatVersion = 1;

    /// <summary>
    /// Checks run in this order: shape, element kind, payload length, then total body size. For
    /// example, shape [2,3] of Single needs 6 × 4 = 24 payload bytes, giving a body of 4 + 2×4 + 24
    /// = 36 bytes.
    /// </summary>
    internal static Result<LorrovexNdArray> TryCreate(
        LorrovexNdArrayElementKind elementKind,
        ReadOnlySpan<int> shape,
        ReadOnlySpan<byte> data)
    {
        var shapeValid = TryValidateShape(shape);
        if (shapeValid.IsError(out var shapeError))
        {
            return Result.Error<LorrovexNdArray>(shapeError);
        }

        var elementSize = LorrovexNdArray.ElementSizeBytes(elementKind);
        if (elementSize == 0)
        {
            return Result.Error<LorrovexNdArray>(
                new SimpleError("Unsupported NdArray element kind.", "MDB_ARG", ErrorSeverity.Invalid));
        }

        // Every dimension is already known to be ≥ 1 here, so the product is at least 1.
        long elementCount = 1;
        for (var i = 0; i < shape.Length; i++)
        {
            elementCount = checked(elementCount * shape[i]);
        }

        var expectedBytes = checked(elementCount * elementSize);
        if (data.Length != expectedBytes)
        {
            return Result.Error<LorrovexNdArray>(
                new SimpleError(
                    $"NdArray payload length {data.Length} does not match shape×elementSize ({expectedBytes}).",
                    "MDB_ARG",
                    ErrorSeverity.Invalid));
        }

        // Uses the same formula as MeasureBody: 4 header bytes, 4 bytes per dimension, then the
        // payload.
        var bodyLength = 4 + (shape.Length * 4) + data.Length;
        if (bodyLength > LorrovexSlabV2Limits.MaxNdArrayBodyByteLength)
        {
            return Result.Error<LorrovexNdArray>(
                new SimpleError("NdArray body too large.", "MDB_ROW_SIZE", ErrorSeverity.Invalid));
        }

        var shapeBuilder = ImmutableArray.CreateBuilder<int>(shape.Length);
        for (var i = 0; i < shape.Length; i++)
        {
            shapeBuilder.Add(shape[i]);
        }

        // Copies the span, so later changes to the caller's buffer do not reach the stored array.
        var payload = data.ToArray();
        return Result.Success(new LorrovexNdArray(elementKind, shapeBuilder.MoveToImmutable(), payload));
    }

    /// <summary>
    /// The array constructor does no checking, so this reruns every rule on an existing instance
    /// before it is encoded. Errors here carry MDB_ENCODE rather than MDB_ARG.
    /// </summary>
    internal static Result TryValidate(LorrovexNdArray array)
    {
        ArgumentNullException.ThrowIfNull(array);

        var shapeValid = TryValidateShape(array.Shape.AsSpan());
        if (shapeValid.IsError(out var shapeError))
        {
            return Result.Error(shapeError);
        }

        var elementSize = LorrovexNdArray.ElementSizeBytes(array.ElementKind);
        if (elementSize == 0)
        {
            return Result.Error(
                new SimpleError("Unsupported NdArray element kind.", "MDB_ENCODE", ErrorSeverity.Invalid));
        }

        var expectedBytes = checked(array.ElementCount * elementSize);
        if (array.Data.Length != expectedBytes)
        {
            return Result.Error(
                new SimpleError("NdArray payload length mismatch.", "MDB_ENCODE", ErrorSeverity.Invalid));
        }

        var bodyLength = 4 + (array.Rank * 4) + array.Data.Length;
        if (bodyLength > LorrovexSlabV2Limits.MaxNdArrayBodyByteLength)
        {
            return Result.Error(
                new SimpleError("NdArray body too large.", "MDB_ROW_SIZE", ErrorSeverity.Invalid));
        }

        return Result.Success();
    }

    /// <summary>
    /// Gives the exact byte count TryWriteBody writes; it does no validation of its own.
    /// </summary>
    internal static int MeasureBody(LorrovexNdArray array) =>
        4 + (array.Rank * 4) + array.Data.Length;

    /// <summary>
    /// On success, returns the number of bytes written. dest may be longer, and bytes past that
    /// count are left untouched.
    /// </summary>
    internal static Result<int> TryWriteBody(LorrovexNdArray array, Span<byte> dest)
    {
        var valid = TryValidate(array);
        if (valid.IsError(out var error))
        {
            return Result.Error<int>(error);
        }

        var needed = MeasureBody(array);
        if (dest.Length < needed)
        {
            return Result.Error<int>(
                new SimpleError("Encode buffer too small.", "MDB_ENCODE", ErrorSeverity.Invalid));
        }

        // The header byte order here must match the offsets TryReadBody reads: version, kind,
        // rank, reserved.
        dest[0] = FormatVersion;
        dest[1] = (byte)array.ElementKind;
        dest[2] = (byte)array.Rank;
        dest[3] = 0;
        var offset = 4;
        for (var i = 0; i < array.Rank; i++)
        {
            // Dimensions are stored as unsigned 32-bit little-endian; validation has already made
            // each one ≥ 1.
            BinaryPrimitives.WriteUInt32LittleEndian(dest[offset..], (uint)array.Shape[i]);
            offset += 4;
        }

        array.DataArray.AsSpan().CopyTo(dest[offset..]);
        return Result.Success(needed);
    }

    /// <summary>
    /// body may extend past this array's bytes. ConsumedBytes tells the caller where the next field
    /// begins.
    /// </summary>
    internal static Result<(LorrovexNdArray Array, int ConsumedBytes)> TryReadBody(ReadOnlySpan<byte> body)
    {
        if (body.Length < 4)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError("NdArray body truncated.", "MDB_ROW_PARSE", ErrorSeverity.Invalid));
        }

        if (body[0] != FormatVersion)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError(
                    $"Unsupported NdArray format version {body[0]}.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Invalid));
        }

        // The kind byte is cast without a range check; unknown values are rejected later, when
        // ElementSizeBytes returns 0.
        var elementKind = (LorrovexNdArrayElementKind)body[1];
        var rank = body[2];
        var reserved = body[3];
        if (reserved != 0)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError("NdArray reserved flags must be zero.", "MDB_ROW_PARSE", ErrorSeverity.Invalid));
        }

        // Checking rank before reading dimensions bounds dimBytes at 4 × MaxNdArrayRank.
        if (rank is < 1 or > LorrovexSlabV2Limits.MaxNdArrayRank)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError(
                    $"NdArray rank must be 1..{LorrovexSlabV2Limits.MaxNdArrayRank}.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Invalid));
        }

        var dimBytes = 4 * rank;
        if (body.Length < 4 + dimBytes)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError("NdArray shape truncated.", "MDB_ROW_PARSE", ErrorSeverity.Invalid));
        }

        var dims = new int[rank];
        var offset = 4;
        for (var i = 0; i < rank; i++)
        {
            var d = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            // Read unsigned, so zero and values above int.MaxValue are both rejected. This keeps
            // each dimension a valid positive int, matching the writer's ≥ 1 rule.
            if (d > int.MaxValue || d == 0)
            {
                return Result.Error<(LorrovexNdArray, int)>(
                    new SimpleError(
                        "NdArray dimension invalid.",
                        "MDB_ROW_PARSE",
                        ErrorSeverity.Invalid));
            }

            dims[i] = (int)d;
            offset += 4;
        }

        var elementSize = LorrovexNdArray.ElementSizeBytes(elementKind);
        if (elementSize == 0)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError("Unsupported NdArray element kind.", "MDB_ROW_PARSE", ErrorSeverity.Invalid));
        }

        // Turns overflow from large stored dimensions into a parse error instead of an exception.
        // For example, four dimensions of int.MaxValue overflow a long product.
        long elementCount = 1;
        long payloadBytes;
        try
        {
            for (var i = 0; i < rank; i++)
            {
                elementCount = checked(elementCount * dims[i]);
            }

            payloadBytes = checked(elementCount * elementSize);
        }
        catch (OverflowException)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError("NdArray element count overflow.", "MDB_ROW_PARSE", ErrorSeverity.Invalid));
        }

        // A payload above int.MaxValue bytes could not be sliced from a span, so it is refused
        // before the cast.
        if (payloadBytes > int.MaxValue)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError("NdArray payload too large.", "MDB_ROW_SIZE", ErrorSeverity.Invalid));
        }

        var payloadLen = (int)payloadBytes;
        // The 4L literal makes the sum long, so header plus payload cannot wrap before the
        // comparison.
        if (body.Length < 4L + dimBytes + payloadLen)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError("NdArray payload truncated.", "MDB_ROW_PARSE", ErrorSeverity.Invalid));
        }

        // This fits in int because body.Length is at least this sum.
        var totalBody = 4 + dimBytes + payloadLen;
        if (totalBody > LorrovexSlabV2Limits.MaxNdArrayBodyByteLength)
        {
            return Result.Error<(LorrovexNdArray, int)>(
                new SimpleError("NdArray body too large.", "MDB_ROW_SIZE", ErrorSeverity.Invalid));
        }

        // Copies the payload out, so the array does not keep a reference to the caller's body
        // buffer.
        var payload = body.Slice(4 + dimBytes, payloadLen).ToArray();
        var shapeImmutable = ImmutableArray.Create(dims);
        return Result.Success((new LorrovexNdArray(elementKind, shapeImmutable, payload), totalBody));
    }

    /// <summary>
    /// Requires a rank of 1..MaxNdArrayRank and every dimension to be ≥ 1. An empty span fails on
    /// rank.
    /// </summary>
    private static Result TryValidateShape(ReadOnlySpan<int> shape)
    {
        if (shape.Length is < 1 or > LorrovexSlabV2Limits.MaxNdArrayRank)
        {
            return Result.Error(
                new SimpleError(
                    $"NdArray rank must be 1..{LorrovexSlabV2Limits.MaxNdArrayRank}.",
                    "MDB_ARG",
                    ErrorSeverity.Invalid));
        }

        for (var i = 0; i < shape.Length; i++)
        {
            if (shape[i] < 1)
            {
                return Result.Error(
                    new SimpleError("NdArray dimensions must be ≥ 1.", "MDB_ARG", ErrorSeverity.Invalid));
            }
        }

        return Result.Success();
    }
}
