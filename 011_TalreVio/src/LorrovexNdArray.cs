/*
 * Holds dense row-major arrays of rank 1 to 4 and converts them to and from a length-checked
 * binary body. The array class stores an element kind, a shape and a raw payload, and compares by
 * kind, shape and exact bytes. Its constructor does no checks, so the codec's TryCreate and
 * TryReadBody validate rank, dimensions, element kind and payload length before building one.
 * TryWriteBody revalidates, then emits a 4-byte header, one little-endian uint32 per dimension,
 * and the payload. Creation, validation and reading all cap the body at 16 MiB.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace TalreVio;

/// <summary>
/// In-memory dense row-major N-dimensional array (rank 1–4).
/// </summary>
public sealed class LorrovexNdArray : IEquatable<LorrovexNdArray>
{
    /// <summary>
    /// Payload bytes held by this instance; TryCreate and TryReadBody pass in a fresh copy, and the
    /// public surface exposes only a read-only view.
    /// </summary>
    private readonly byte[] _data;

    /// <summary>
    /// Performs no validation: callers must already have checked the rank, that every dimension is
    /// ≥ 1, and that the data length equals element count × element size. ElementCount is computed
    /// once here and not recomputed.
    /// </summary>
    internal LorrovexNdArray(
        LorrovexNdArrayElementKind elementKind,
        ImmutableArray<int> shape,
        byte[] data)
    {
        ElementKind = elementKind;
        Shape = shape;
        _data = data;
        ElementCount = ComputeElementCount(shape);
    }

    /// <summary>Gets the logical element scalar kind.</summary>
    public LorrovexNdArrayElementKind ElementKind { get; }

    /// <summary>Gets the immutable extent vector (length = <see cref="Rank"/>, each entry ≥ 1).</summary>
    public ImmutableArray<int> Shape { get; }

    /// <summary>Gets the rank (count of dimensions).</summary>
    public int Rank => Shape.Length;

    /// <summary>Gets the total number of scalar slots = product of shape entries.</summary>
    public long ElementCount { get; }

    /// <summary>Gets the dense little-endian scalar payload in logical row-major element order.</summary>
    public ReadOnlyMemory<byte> Data => _data;

    /// <summary>
    /// Raw array access for the codec, so TryWriteBody can copy the payload directly.
    /// </summary>
    internal byte[] DataArray => _data;

    /// <summary>Scalar widths for fixed wire encodings per kind.</summary>
    public static int ElementSizeBytes(LorrovexNdArrayElementKind kind) => kind switch
    {
        LorrovexNdArrayElementKind.None => 0,
        LorrovexNdArrayElementKind.Double => sizeof(long),
        LorrovexNdArrayElementKind.Single => sizeof(int),
        LorrovexNdArrayElementKind.Half => 2,
        LorrovexNdArrayElementKind.Complex => 16,
        LorrovexNdArrayElementKind.Int32 => sizeof(int),
        LorrovexNdArrayElementKind.Int16 => 2,
        LorrovexNdArrayElementKind.Byte => 1,
        _ => 0
    };

    /// <inheritdoc/>
    public bool Equals(LorrovexNdArray? other)
    {
        // Kind and rank are compared before the per-dimension loop, so other.Shape[i] is always in
        // range there.
        if (other == null || ElementKind != other.ElementKind || Rank != other.Rank)
        {
            return false;
        }

        for (int i = 0; i < Shape.Length; i++)
        {
            if (Shape[i] != other.Shape[i])
            {
                return false;
            }
        }

        // With equal kind and shape, equality needs every payload byte to match; for
        // floating-point kinds this is bitwise, so +0 and -0 differ, as do different NaN bit
        // patterns.
        return _data.AsSpan().SequenceEqual(other._data);
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is LorrovexNdArray other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var h = new HashCode();
        h.Add(ElementKind);
        foreach (int dim in Shape)
        {
            h.Add(dim);
        }

        // The whole payload is hashed, which keeps GetHashCode consistent with the byte-wise
        // Equals at a cost proportional to its length.
        h.AddBytes(_data);
        return h.ToHashCode();
    }

    /// <summary>
    /// Multiplies the dimensions into a long, and checked makes an overflowing product throw
    /// OverflowException instead of wrapping. An empty shape yields 1. Example: [3, 4, 5] gives 60.
    /// </summary>
    internal static long ComputeElementCount(ImmutableArray<int> shape)
    {
        long product = 1;
        foreach (int dim in shape)
        {
            checked
            {
                product *= dim;
            }
        }

        return product;
    }
}

/// <summary>
/// Encodes and decodes the NdArray body. Error codes separate bad caller arguments (MDB_ARG),
/// write-side validation (MDB_ENCODE), malformed input (MDB_ROW_PARSE) and size-limit failures
/// (MDB_ROW_SIZE).
/// </summary>
internal static class LorrovexNdArrayCodec
{
    /// <summary>
    /// Written as the first body byte; TryReadBody rejects any other value there.
    /// </summary>
    internal const byte FormatVersion = 1;

    /// <summary>
    /// 16 MiB (16,777,216 bytes) cap on the whole body, header and shape included.
    /// </summary>
    private const int MaximumWireValueBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Rank is stored in a single header byte and is checked against this limit on create and on
    /// read.
    /// </summary>
    private const int MaximumNdArrayRank = 4;

    /// <summary>
    /// Validates the shape, the element kind and the payload length, then builds the array from
    /// copies of both spans, so later changes to the caller's buffers do not reach it. Example:
    /// kind Int16 with shape [2, 3] needs data of exactly 2 × 3 × 2 = 12 bytes.
    /// </summary>
    internal static Robotico.Result.Result<LorrovexNdArray> TryCreate(
        LorrovexNdArrayElementKind elementKind,
        ReadOnlySpan<int> shape,
        ReadOnlySpan<byte> data)
    {
        Robotico.Result.Result shapeCheck = TryValidateShape(shape);
        if (shapeCheck.IsError(out var e1))
        {
            return Robotico.Result.Result.Error<LorrovexNdArray>(e1);
        }

        // An element size of 0 marks None or an unrecognized kind.
        int elemBytes = LorrovexNdArray.ElementSizeBytes(elementKind);
        if (elemBytes == 0)
        {
            return Robotico.Result.Result.Error<LorrovexNdArray>(Failure("Unsupported NdArray element kind.", "MDB_ARG"));
        }

        // The shape was checked above, so every dimension is ≥ 1 and the product is at least 1.
        long expectedBytes = checked(LorrovexNdArray.ComputeElementCount(shape.ToImmutableArray()) * elemBytes);
        if (data.Length != expectedBytes)
        {
            return Robotico.Result.Result.Error<LorrovexNdArray>(Failure(
                $"NdArray payload length {data.Length} does not match shape×elementSize ({expectedBytes}).",
                "MDB_ARG"));
        }

        // Same size as MeasureBody: 4 header bytes, 4 bytes per dimension, then the payload.
        long bodyBytes = 4 + (shape.Length * 4) + data.Length;
        if (bodyBytes > MaximumWireValueBytes)
        {
            return Robotico.Result.Result.Error<LorrovexNdArray>(Failure("NdArray body too large.", "MDB_ROW_SIZE"));
        }

        // The builder's capacity equals the rank and exactly that many items are added, which
        // MoveToImmutable requires.
        ImmutableArray<int>.Builder b = ImmutableArray.CreateBuilder<int>(shape.Length);
        for (int i = 0; i < shape.Length; i++)
        {
            b.Add(shape[i]);
        }

        byte[] copy = data.ToArray();
        return Robotico.Result.Result.Success(new LorrovexNdArray(elementKind, b.MoveToImmutable(), copy));
    }

    /// <summary>
    /// Re-checks an existing array against the same rules as TryCreate. Its own checks report
    /// MDB_ENCODE or MDB_ROW_SIZE, while shape errors keep the MDB_ARG code that TryValidateShape
    /// assigns.
    /// </summary>
    internal static Robotico.Result.Result TryValidate(LorrovexNdArray array)
    {
        ArgumentNullException.ThrowIfNull(array);
        Robotico.Result.Result shapeCheck = TryValidateShape(array.Shape.AsSpan());
        if (shapeCheck.IsError(out var e0))
        {
            return Robotico.Result.Result.Error(e0);
        }

        int eb = LorrovexNdArray.ElementSizeBytes(array.ElementKind);
        if (eb == 0)
        {
            return Robotico.Result.Result.Error(Failure("Unsupported NdArray element kind.", "MDB_ENCODE"));
        }

        long expectedBytes = checked(array.ElementCount * eb);
        if (array.Data.Length != expectedBytes)
        {
            return Robotico.Result.Result.Error(Failure("NdArray payload length mismatch.", "MDB_ENCODE"));
        }

        long bodyBytes = 4 + (array.Rank * 4) + array.Data.Length;
        if (bodyBytes > MaximumWireValueBytes)
        {
            return Robotico.Result.Result.Error(Failure("NdArray body too large.", "MDB_ROW_SIZE"));
        }

        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Example: a rank 2 Double array of shape [3, 4] gives 4 + 8 + 96 = 108 bytes.
    /// </summary>
    internal static int MeasureBody(LorrovexNdArray array) =>
        4 + (array.Rank * 4) + array.Data.Length;

    /// <summary>
    /// Returns the number of bytes written, which equals MeasureBody. dest may be larger, and bytes
    /// past that count are left untouched.
    /// </summary>
    internal static Robotico.Result.Result<int> TryWriteBody(LorrovexNdArray array, Span<byte> dest)
    {
        Robotico.Result.Result v = TryValidate(array);
        if (v.IsError(out var e))
        {
            return Robotico.Result.Result.Error<int>(e);
        }

        int need = MeasureBody(array);
        if (dest.Length < need)
        {
            return ErrorInt("Encode buffer too small.", "MDB_ENCODE");
        }

        // Header layout is version, element kind as its byte value, rank, and a reserved byte that
        // must be zero for TryReadBody to accept the body.
        dest[0] = FormatVersion;
        dest[1] = (byte)array.ElementKind;
        dest[2] = (byte)array.Rank;
        dest[3] = 0;
        int o = 4;
        // Dimensions follow as little-endian uint32 values starting at offset 4.
        for (int i = 0; i < array.Rank; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(dest[o..], (uint)array.Shape[i]);
            o += 4;
        }

        // The payload starts at offset 4 + 4 × rank and is copied verbatim.
        array.DataArray.CopyTo(dest[o..]);
        return Robotico.Result.Result.Success(need);
    }

    /// <summary>
    /// Parses one body from the start of the span and returns the array together with the bytes
    /// consumed. Any bytes after the body are ignored, so the caller can advance past it. Checks
    /// run in layout order, so a truncated header is reported before any later field.
    /// </summary>
    internal static Robotico.Result.Result<(LorrovexNdArray Array, int ConsumedBytes)> TryReadBody(
        ReadOnlySpan<byte> body)
    {
        if (body.Length < 4)
        {
            return ErrorBodyParse("NdArray body truncated.");
        }

        if (body[0] != FormatVersion)
        {
            return ErrorBodyParse($"Unsupported NdArray format version {body[0]}.");
        }

        // The kind byte is cast without a range check; ElementSizeBytes below returns 0 for any
        // value it does not recognize, which rejects it.
        var elemKind = (LorrovexNdArrayElementKind)body[1];
        int rank = body[2];
        if (body[3] != 0)
        {
            return ErrorBodyParse("NdArray reserved flags must be zero.");
        }

        if (rank is < 1 or > MaximumNdArrayRank)
        {
            return ErrorBodyParse($"NdArray rank must be 1..{MaximumNdArrayRank}.");
        }

        // Header plus shape length, at most 4 + 16 = 20 bytes because rank is ≤ 4.
        int shapeBytes = 4 + (rank * 4);
        if (body.Length < shapeBytes)
        {
            return ErrorBodyParse("NdArray shape truncated.");
        }

        var dims = new int[rank];
        int o = 4;
        for (int i = 0; i < rank; i++)
        {
            uint raw = BinaryPrimitives.ReadUInt32LittleEndian(body[o..]);
            // Zero is rejected to keep the ≥ 1 dimension rule, and values above int.MaxValue are
            // rejected because Shape stores int.
            if (raw > int.MaxValue || raw == 0)
            {
                return ErrorBodyParse("NdArray dimension invalid.");
            }

            dims[i] = (int)raw;
            o += 4;
        }

        int elemBytes = LorrovexNdArray.ElementSizeBytes(elemKind);
        if (elemBytes == 0)
        {
            return ErrorBodyParse("Unsupported NdArray element kind.");
        }

        // Each dimension can reach int.MaxValue, so four of them can overflow the long product.
        // That case is returned as a parse error instead of escaping as an exception.
        long count = 1;
        try
        {
            for (int i = 0; i < rank; i++)
            {
                checked
                {
                    count *= dims[i];
                }
            }
        }
        catch (OverflowException)
        {
            return ErrorBodyParse("NdArray element count overflow.");
        }

        long payloadLong;
        try
        {
            // Overflow here is treated as a size failure, not as malformed input.
            payloadLong = checked(count * elemBytes);
        }
        catch (OverflowException)
        {
            return Robotico.Result.Result.Error<(LorrovexNdArray Array, int ConsumedBytes)>(
                Failure("NdArray payload too large.", "MDB_ROW_SIZE"));
        }

        // Slice and the int ConsumedBytes both need an int length.
        if (payloadLong > int.MaxValue)
        {
            return Robotico.Result.Result.Error<(LorrovexNdArray Array, int ConsumedBytes)>(
                Failure("NdArray payload too large.", "MDB_ROW_SIZE"));
        }

        int payload = (int)payloadLong;
        // The sum is widened to long so it cannot wrap before the comparison. Once this check
        // passes, shapeBytes + payload fits within the span's int length, so the addition in the
        // next check cannot overflow.
        if (body.Length < (long)shapeBytes + payload)
        {
            return ErrorBodyParse("NdArray payload truncated.");
        }

        if (shapeBytes + payload > MaximumWireValueBytes)
        {
            return Robotico.Result.Result.Error<(LorrovexNdArray Array, int ConsumedBytes)>(
                Failure("NdArray body too large.", "MDB_ROW_SIZE"));
        }

        // Copies the payload out of the input span so the array does not depend on the caller's
        // buffer.
        byte[] data = body.Slice(shapeBytes, payload).ToArray();
        ImmutableArray<int> shape = ImmutableArray.Create(dims);
        var arr = new LorrovexNdArray(elemKind, shape, data);
        return Robotico.Result.Result.Success<(LorrovexNdArray Array, int ConsumedBytes)>((arr, shapeBytes + payload));
    }

    /// <summary>
    /// Shared by TryCreate and TryValidate. It enforces rank 1 to 4 and every dimension ≥ 1, and
    /// reports either failure with code MDB_ARG.
    /// </summary>
    private static Robotico.Result.Result TryValidateShape(ReadOnlySpan<int> shape)
    {
        int rank = shape.Length;
        if (rank is < 1 or > MaximumNdArrayRank)
        {
            return Robotico.Result.Result.Error(Failure($"NdArray rank must be 1..{MaximumNdArrayRank}.", "MDB_ARG"));
        }

        for (int i = 0; i < shape.Length; i++)
        {
            if (shape[i] < 1)
            {
                return Robotico.Result.Result.Error(Failure("NdArray dimensions must be ≥ 1.", "MDB_ARG"));
            }
        }

        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Every codec error is a SimpleError carrying a message and one of the string codes above.
    /// </summary>
    private static Robotico.Result.Errors.IError Failure(string message, string code) =>
        new Robotico.Result.Errors.SimpleError(message, code);

    private static Robotico.Result.Result<int> ErrorInt(string message, string code) =>
        Robotico.Result.Result.Error<int>(Failure(message, code));

    private static Robotico.Result.Result<(LorrovexNdArray Array, int ConsumedBytes)> ErrorBodyParse(string message) =>
        Robotico.Result.Result.Error<(LorrovexNdArray Array, int ConsumedBytes)>(Failure(message, "MDB_ROW_PARSE"));
}
