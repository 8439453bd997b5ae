using System.Buffers.Binary;
using System.Numerics;
using System.Text.Json;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor;

/// <summary>
/// One column slot in a Lorrovex DataTable.
/// Holds a single typed value or a SQL-style NULL with its declared wire type. Stored by
/// value as a readonly struct.
/// </summary>
/// <remarks>
/// <para>
/// Always pair a <see cref="LorrovexCellValue"/> with a <see cref="ValmeDorType"/>.
/// <see cref="IsNull"/> reports SQL NULL; for non-null cells use one of the typed
/// <c>Get*</c> accessors, which throw <see cref="InvalidOperationException"/> on the
/// wrong kind. NULL is expressed as a wire type plus the <c>null</c> flag.
/// </para>
/// </remarks>
public readonly struct LorrovexCellValue : IEquatable<LorrovexCellValue>
{
    /// <summary>Largest UTF-8 payload of a string or JSON cell (<see cref="LorrovexSlabV2Limits.MaxUtf8ByteLength"/>).</summary>
    public const int MaxUtf8PayloadBytes = LorrovexSlabV2Limits.MaxUtf8ByteLength;
    /// <summary>Largest binary payload (<see cref="LorrovexSlabV2Limits.MaxBinaryByteLength"/>).</summary>
    public const int MaxBinaryPayloadBytes = LorrovexSlabV2Limits.MaxBinaryByteLength;
    /// <summary>Largest two's-complement BigInteger payload (<see cref="LorrovexSlabV2Limits.MaxBigIntegerByteLength"/>).</summary>
    public const int MaxBigIntegerPayloadBytes = LorrovexSlabV2Limits.MaxBigIntegerByteLength;
    /// <summary>Largest geometry WKB payload (<see cref="LorrovexSlabV2Limits.MaxGeometryWkbByteLength"/>).</summary>
    public const int MaxGeometryPayloadBytes = LorrovexSlabV2Limits.MaxGeometryWkbByteLength;
    /// <summary>Largest NdArray body (<see cref="LorrovexSlabV2Limits.MaxNdArrayBodyByteLength"/>).</summary>
    public const int MaxNdArrayBodyBytes = LorrovexSlabV2Limits.MaxNdArrayBodyByteLength;

    private readonly ValmeDorType _wire;
    private readonly bool _null;
    private readonly long _i64;
    private readonly ulong _u64;
    private readonly decimal _dec;
    private readonly object? _ref;

    private LorrovexCellValue(
        ValmeDorType wire,
        bool isNull,
        long i64,
        ulong u64,
        decimal dec,
        object? refValue)
    {
        _wire = wire;
        _null = isNull;
        _i64 = i64;
        _u64 = u64;
        _dec = dec;
        _ref = refValue;
    }

    /// <summary>Value kind or ghost-null type when <see cref="IsNull"/> is true.</summary>
    public ValmeDorType WireType => _wire;

    /// <summary>True when this slot holds SQL NULL of <see cref="WireType"/>.</summary>
    public bool IsNull => _null;

    // --- Factories ---

    /// <summary>Wraps an int32 value (<see cref="ValmeDorType.Int32"/>).</summary>
    public static LorrovexCellValue Int32(int value) =>
        new(ValmeDorType.Int32, false, value, 0, 0m, null);

    /// <summary>Wraps an int64 value (<see cref="ValmeDorType.Int64"/>).</summary>
    public static LorrovexCellValue Int64(long value) =>
        new(ValmeDorType.Int64, false, value, 0, 0m, null);

    /// <summary>Wraps a uint32 value (<see cref="ValmeDorType.UInt32"/>).</summary>
    public static LorrovexCellValue UInt32(uint value) =>
        new(ValmeDorType.UInt32, false, value, 0, 0m, null);

    /// <summary>Wraps a uint64 value (<see cref="ValmeDorType.UInt64"/>).</summary>
    public static LorrovexCellValue UInt64(ulong value) =>
        new(ValmeDorType.UInt64, false, 0, value, 0m, null);

    /// <summary>Wraps a boolean value (<see cref="ValmeDorType.Boolean"/>).</summary>
    public static LorrovexCellValue Boolean(bool value) =>
        new(ValmeDorType.Boolean, false, value ? 1 : 0, 0, 0m, null);

    /// <summary>Wraps a byte value (<see cref="ValmeDorType.Byte"/>).</summary>
    public static LorrovexCellValue Byte(byte value) =>
        new(ValmeDorType.Byte, false, value, 0, 0m, null);

    /// <summary>Wraps a signed byte value (<see cref="ValmeDorType.SByte"/>).</summary>
    public static LorrovexCellValue SByte(sbyte value) =>
        new(ValmeDorType.SByte, false, value, 0, 0m, null);

    /// <summary>Wraps an int16 value (<see cref="ValmeDorType.Int16"/>).</summary>
    public static LorrovexCellValue Int16(short value) =>
        new(ValmeDorType.Int16, false, value, 0, 0m, null);

    /// <summary>Wraps a uint16 value (<see cref="ValmeDorType.UInt16"/>).</summary>
    public static LorrovexCellValue UInt16(ushort value) =>
        new(ValmeDorType.UInt16, false, value, 0, 0m, null);

    /// <summary>Wraps a 32-bit float (<see cref="ValmeDorType.Single"/>); stored via <see cref="BitConverter.SingleToInt32Bits"/>.</summary>
    public static LorrovexCellValue Single(float value) =>
        new(ValmeDorType.Single, false, BitConverter.SingleToInt32Bits(value), 0, 0m, null);

    /// <summary>Wraps a 64-bit float (<see cref="ValmeDorType.Double"/>); stored via <see cref="BitConverter.DoubleToInt64Bits"/>.</summary>
    public static LorrovexCellValue Double(double value) =>
        new(ValmeDorType.Double, false, BitConverter.DoubleToInt64Bits(value), 0, 0m, null);

    /// <summary>Wraps a <see cref="decimal"/> value (<see cref="ValmeDorType.Decimal"/>).</summary>
    public static LorrovexCellValue Decimal(decimal value) =>
        new(ValmeDorType.Decimal, false, 0, 0, value, null);

    /// <summary>Wraps a UTF-16 code unit value (<see cref="ValmeDorType.Char"/>).</summary>
    public static LorrovexCellValue Char(char value) =>
        new(ValmeDorType.Char, false, value, 0, 0m, null);

    /// <summary>Wraps a UTF-8 string (<see cref="ValmeDorType.Utf8String"/>); the string is held verbatim.</summary>
    public static LorrovexCellValue Utf8String(string value) =>
        new(ValmeDorType.Utf8String, false, 0, 0, 0m, value);

    /// <summary>Wraps a pre-serialised JSON UTF-8 string (<see cref="ValmeDorType.JsonUtf8"/>); the string is held verbatim.</summary>
    public static LorrovexCellValue JsonUtf8(string value) =>
        new(ValmeDorType.JsonUtf8, false, 0, 0, 0m, value);

    /// <summary>Wraps an opaque byte payload (<see cref="ValmeDorType.Binary"/>); the array is held by reference.</summary>
    public static LorrovexCellValue Binary(byte[] value) =>
        new(ValmeDorType.Binary, false, 0, 0, 0m, value);

    /// <summary>Wraps a <see cref="System.Guid"/> value (<see cref="ValmeDorType.Guid"/>).</summary>
    public static LorrovexCellValue Guid(Guid value) =>
        new(ValmeDorType.Guid, false, 0, 0, 0m, value);

    /// <summary>Wraps a <see cref="DateTime"/> value (<see cref="ValmeDorType.DateTime"/>); stored via <see cref="DateTime.ToBinary"/>.</summary>
    public static LorrovexCellValue DateTime(DateTime value) =>
        new(ValmeDorType.DateTime, false, value.ToBinary(), 0, 0m, null);

    /// <summary>Wraps a <see cref="DateTimeOffset"/> value (<see cref="ValmeDorType.DateTimeOffset"/>); the offset is stored separately as a minute count.</summary>
    public static LorrovexCellValue DateTimeOffset(DateTimeOffset value) =>
        new(ValmeDorType.DateTimeOffset, false, value.UtcTicks, (ulong)(int)value.Offset.TotalMinutes, 0m, null);

    /// <summary>Wraps a <see cref="TimeSpan"/> value (<see cref="ValmeDorType.TimeSpan"/>).</summary>
    public static LorrovexCellValue TimeSpan(TimeSpan value) =>
        new(ValmeDorType.TimeSpan, false, value.Ticks, 0, 0m, null);

    /// <summary>Wraps a <see cref="DateOnly"/> day-number value (<see cref="ValmeDorType.DateOnly"/>).</summary>
    public static LorrovexCellValue DateOnly(DateOnly value) =>
        new(ValmeDorType.DateOnly, false, value.DayNumber, 0, 0m, null);

    /// <summary>Wraps a <see cref="TimeOnly"/> tick-of-day value (<see cref="ValmeDorType.TimeOnly"/>).</summary>
    public static LorrovexCellValue TimeOnly(TimeOnly value) =>
        new(ValmeDorType.TimeOnly, false, value.Ticks, 0, 0m, null);

    /// <summary>Wraps a 16-bit <see cref="System.Half"/> value (<see cref="ValmeDorType.Half"/>); stored via <see cref="BitConverter.HalfToInt16Bits"/>.</summary>
    public static LorrovexCellValue Half(Half value) =>
        new(ValmeDorType.Half, false, BitConverter.HalfToInt16Bits(value), 0, 0m, null);

    /// <summary>Wraps a signed 128-bit integer (<see cref="ValmeDorType.Int128"/>).</summary>
    public static LorrovexCellValue Int128(Int128 value) =>
        new(ValmeDorType.Int128, false, 0, 0, 0m, value);

    /// <summary>Wraps an unsigned 128-bit integer (<see cref="ValmeDorType.UInt128"/>).</summary>
    public static LorrovexCellValue UInt128(UInt128 value) =>
        new(ValmeDorType.UInt128, false, 0, 0, 0m, value);

    /// <summary>Wraps an arbitrary-precision integer (<see cref="ValmeDorType.BigInteger"/>).</summary>
    public static LorrovexCellValue BigInteger(BigInteger value) =>
        new(ValmeDorType.BigInteger, false, 0, 0, 0m, value);

    /// <summary>Wraps a double-precision complex number (<see cref="ValmeDorType.Complex"/>).</summary>
    public static LorrovexCellValue Complex(System.Numerics.Complex value) =>
        new(ValmeDorType.Complex, false, 0, 0, 0m, value);

    /// <summary>Wraps a 2-element <see cref="System.Numerics.Vector2"/> (<see cref="ValmeDorType.Vector2"/>).</summary>
    public static LorrovexCellValue Vector2(System.Numerics.Vector2 value) =>
        new(ValmeDorType.Vector2, false, 0, 0, 0m, value);

    /// <summary>Wraps a 3-element <see cref="System.Numerics.Vector3"/> (<see cref="ValmeDorType.Vector3"/>).</summary>
    public static LorrovexCellValue Vector3(System.Numerics.Vector3 value) =>
        new(ValmeDorType.Vector3, false, 0, 0, 0m, value);

    /// <summary>Wraps a 4-element <see cref="System.Numerics.Vector4"/> (<see cref="ValmeDorType.Vector4"/>).</summary>
    public static LorrovexCellValue Vector4(System.Numerics.Vector4 value) =>
        new(ValmeDorType.Vector4, false, 0, 0, 0m, value);

    /// <summary>Wraps a <see cref="System.Numerics.Matrix3x2"/> (<see cref="ValmeDorType.Matrix3x2"/>).</summary>
    public static LorrovexCellValue Matrix3x2(Matrix3x2 value) =>
        new(ValmeDorType.Matrix3x2, false, 0, 0, 0m, value);

    /// <summary>Wraps a <see cref="System.Numerics.Matrix4x4"/> (<see cref="ValmeDorType.Matrix4x4"/>).</summary>
    public static LorrovexCellValue Matrix4x4(Matrix4x4 value) =>
        new(ValmeDorType.Matrix4x4, false, 0, 0, 0m, value);

    /// <summary>Wraps a <see cref="System.Numerics.Quaternion"/> (<see cref="ValmeDorType.Quaternion"/>).</summary>
    public static LorrovexCellValue Quaternion(Quaternion value) =>
        new(ValmeDorType.Quaternion, false, 0, 0, 0m, value);

    /// <summary>Wraps a SQL-CLR <see cref="ValmeDorType.Envelope"/> value.</summary>
    public static LorrovexCellValue Envelope(LorrovexEnvelope value) =>
        new(ValmeDorType.Envelope, false, 0, 0, 0m, value);

    /// <summary>
    /// Validates and wraps a SQL-CLR geometry payload from Well-Known Binary bytes.
    /// The supplied bytes are copied before being retained by the cell.
    /// </summary>
    /// <param name="wire">Geometry wire type: <see cref="ValmeDorType.Geometry"/>, <see cref="ValmeDorType.MultiPoint"/>, <see cref="ValmeDorType.MultiLineString"/>, or <see cref="ValmeDorType.MultiPolygon"/>.</param>
    /// <param name="wkb">WKB bytes.</param>
    /// <exception cref="ArgumentException">The supplied WKB fails validation for <paramref name="wire"/>.</exception>
    public static LorrovexCellValue GeometryFromWkb(ValmeDorType wire, ReadOnlySpan<byte> wkb)
    {
        // Validation runs on the caller's span before anything is copied, so invalid input never
        // allocates a retained array.
        Result validation = LorrovexGeometryWkb.TryValidateWkb(wire, wkb);
        if (validation.IsError(out IError? validationError))
            throw new ArgumentException(validationError!.Message, nameof(wkb));
        // The span is copied with ToArray so that later changes to the caller's buffer cannot
        // alter a cell that has already been validated.
        return FromValidatedGeometryWkb(wire, wkb.ToArray());
    }

    /// <summary>
    /// Validates and wraps a SQL-CLR geometry payload from Well-Known Binary bytes.
    /// The supplied bytes are copied before being retained by the cell.
    /// </summary>
    /// <param name="wire">Geometry wire type: <see cref="ValmeDorType.Geometry"/>, <see cref="ValmeDorType.MultiPoint"/>, <see cref="ValmeDorType.MultiLineString"/>, or <see cref="ValmeDorType.MultiPolygon"/>.</param>
    /// <param name="wkb">WKB bytes.</param>
    public static Result<LorrovexCellValue> TryGeometryFromWkb(ValmeDorType wire, ReadOnlySpan<byte> wkb)
    {
        Result validation = LorrovexGeometryWkb.TryValidateWkb(wire, wkb);
        if (validation.IsError(out IError? error))
            return Result.Error<LorrovexCellValue>(error!);
        // The validated span is copied here for the same reason as in GeometryFromWkb.
        return Result.Success(FromValidatedGeometryWkb(wire, wkb.ToArray()));
    }

    /// <summary>
    /// This is only reached with bytes that have already passed validation for this wire. The
    /// payload records the wire, so GetGeometryWkb can check it against the cell's own wire.
    /// </summary>
    private static LorrovexCellValue FromValidatedGeometryWkb(ValmeDorType wire, byte[] wkb)
        => new(wire, false, 0, 0, 0m, new LorrovexGeometryWkbPayload(wire, wkb));

    /// <summary>
    /// Wraps a SQL/MM <c>CircularString</c> curve built from its points.
    /// </summary>
    /// <exception cref="ArgumentException">The points do not form a valid circular string.</exception>
    public static LorrovexCellValue CircularString(ReadOnlySpan<(double X, double Y)> points)
    {
        Result<byte[]> transcode = LorrovexSqlMmCurveWkb.TryBuildCircularString(points);
        if (!transcode.IsSuccess(out byte[]? wkb, out IError? transcodeError))
            throw new ArgumentException(transcodeError!.Message, nameof(points));
        // The byte array comes from the builder, so it is retained without a further copy.
        return FromValidatedCurve(ValmeDorType.CircularString, wkb!);
    }

    /// <summary>Validates and wraps a <c>CircularString</c> payload.</summary>
    public static Result<LorrovexCellValue> TryCircularStringFromWkb(ReadOnlySpan<byte> wkb) =>
        TryCurveFromWkb(ValmeDorType.CircularString, wkb);

    /// <summary>
    /// Wraps a SQL/MM compound curve built from its element WKBs.
    /// </summary>
    public static Result<LorrovexCellValue> TryCompoundCurve(IReadOnlyList<byte[]> elementWkbs)
    {
        Result<byte[]> transcode = LorrovexSqlMmCurveWkb.TryBuildCompoundCurve(elementWkbs);
        if (!transcode.IsSuccess(out byte[]? wkb, out IError? transcodeError))
            return Result.Error<LorrovexCellValue>(transcodeError!);
        // The builder output is held as-is; only the element list was validated, by the builder.
        return Result.Success(FromValidatedCurve(ValmeDorType.CompoundCurve, wkb!));
    }

    /// <summary>Validates and wraps a <c>CompoundCurve</c> payload.</summary>
    public static Result<LorrovexCellValue> TryCompoundCurveFromWkb(ReadOnlySpan<byte> wkb) =>
        TryCurveFromWkb(ValmeDorType.CompoundCurve, wkb);

    /// <summary>Wraps a SQL/MM curve polygon built from its ring WKBs.</summary>
    public static Result<LorrovexCellValue> TryCurvePolygon(IReadOnlyList<byte[]> ringWkbs)
    {
        Result<byte[]> transcode = LorrovexSqlMmCurveWkb.TryBuildCurvePolygon(ringWkbs);
        if (!transcode.IsSuccess(out byte[]? wkb, out IError? transcodeError))
            return Result.Error<LorrovexCellValue>(transcodeError!);
        return Result.Success(FromValidatedCurve(ValmeDorType.CurvePolygon, wkb!));
    }

    /// <summary>Validates and wraps a curve polygon payload.</summary>
    public static Result<LorrovexCellValue> TryCurvePolygonFromWkb(ReadOnlySpan<byte> wkb) =>
        TryCurveFromWkb(ValmeDorType.CurvePolygon, wkb);

    /// <summary>
    /// This is shared by the three curve FromWkb entry points. It validates against the curve wire
    /// first and then copies the span, as the geometry path does.
    /// </summary>
    private static Result<LorrovexCellValue> TryCurveFromWkb(ValmeDorType wire, ReadOnlySpan<byte> wkb)
    {
        Result validation = LorrovexSqlMmCurveWkb.TryValidateWkb(wire, wkb);
        if (validation.IsError(out IError? validationError))
            return Result.Error<LorrovexCellValue>(validationError!);
        // The copy detaches the cell from the caller's buffer.
        return Result.Success(FromValidatedCurve(wire, wkb.ToArray()));
    }

    /// <summary>
    /// The payload records its own wire type, which Equals compares alongside the bytes.
    /// </summary>
    private static LorrovexCellValue FromValidatedCurve(ValmeDorType wire, byte[] wkb)
        => new(wire, false, 0, 0, 0m, new LorrovexSqlMmCurvePayload(wire, wkb));

    // --- Measurement ---

    /// <summary>
    /// Wraps a numeric measurement (value + absolute one-sigma uncertainty).
    /// </summary>
    public static LorrovexCellValue Measurement(double value, double sigma) =>
        Measurement(new LorrovexMeasurement(value, sigma));

    /// <summary>Wraps a pre-validated <see cref="LorrovexMeasurement"/>.</summary>
    public static LorrovexCellValue Measurement(LorrovexMeasurement measurement)
    {
        long valueBits = BitConverter.DoubleToInt64Bits(measurement.Value);
        long sigmaBits = BitConverter.DoubleToInt64Bits(measurement.Sigma);
        // The sigma bits are reinterpreted as unsigned with no change in bit pattern, so
        // GetMeasurement can recover the exact double, including NaN payloads and negative zero.
        return new(ValmeDorType.Measurement, false, valueBits, unchecked((ulong)sigmaBits), 0m, null);
    }

    // --- Quantity ---

    /// <summary>
    /// Wraps a physical quantity (value + UTF-8-encoded unit symbol up to 256
    /// bytes). Throws <see cref="ArgumentException"/> if the unit UTF-8 encoding
    /// exceeds 256 bytes.
    /// </summary>
    public static LorrovexCellValue Quantity(double value, string unit) =>
        Quantity(new LorrovexQuantity(value, unit));

    /// <summary>Wraps a pre-validated <see cref="LorrovexQuantity"/>.</summary>
    public static LorrovexCellValue Quantity(LorrovexQuantity quantity)
    {
        ArgumentNullException.ThrowIfNull(quantity);
        // The limit counts UTF-8 bytes, not chars, so non-ASCII symbols reach it sooner. For
        // example, a unit of 100 three-byte characters encodes to 300 bytes and is rejected.
        int unitByteCount = System.Text.Encoding.UTF8.GetByteCount(quantity.Unit);
        if (unitByteCount > LorrovexSlabV2Limits.MaxQuantityUnitUtf8ByteLength)
        {
            throw new ArgumentException(
                $"Unit UTF-8 length {unitByteCount} exceeds max {LorrovexSlabV2Limits.MaxQuantityUnitUtf8ByteLength}.",
                nameof(quantity));
        }
        // The quantity object is held by reference and is not copied.
        return new(ValmeDorType.Quantity, false, 0, 0, 0m, quantity);
    }

    /// <summary>
    /// Builds a typed <see cref="ValmeDorType.NdArray"/> value from its element kind, shape and
    /// raw data; returns the codec's error when they do not form a valid array.
    /// </summary>
    public static Result<LorrovexCellValue> TryNdArray(
        LorrovexNdArrayElementKind elementKind,
        ReadOnlySpan<int> shape,
        ReadOnlySpan<byte> data)
    {
        Result<LorrovexNdArray> created = LorrovexNdArrayCodec.TryCreate(elementKind, shape, data);
        if (!created.IsSuccess(out LorrovexNdArray? array, out IError? error))
            return Result.Error<LorrovexCellValue>(error!);
        // The codec's array is stored directly; its validation happened inside TryCreate.
        return Result.Success(new LorrovexCellValue(ValmeDorType.NdArray, false, 0, 0, 0m, array!));
    }

    /// <summary>Validates and wraps an existing <see cref="LorrovexNdArray"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="array"/> is <see langword="null"/>.</exception>
    public static Result<LorrovexCellValue> TryNdArray(LorrovexNdArray array)
    {
        // A null argument throws instead of returning an error Result, which differs from the
        // other Try factories.
        ArgumentNullException.ThrowIfNull(array);
        // An array built elsewhere is re-checked by the codec before a cell will hold it.
        Result validation = LorrovexNdArrayCodec.TryValidate(array);
        if (validation.IsError(out IError? error))
            return Result.Error<LorrovexCellValue>(error!);
        return Result.Success(new LorrovexCellValue(ValmeDorType.NdArray, false, 0, 0, 0m, array));
    }

    // --- IntPtr / UIntPtr ---

    /// <summary>
    /// Wraps a signed pointer-sized integer (<see cref="ValmeDorType.IntPtr"/>).
    /// </summary>
    public static LorrovexCellValue IntPtr(nint value) =>
        new(ValmeDorType.IntPtr, false, value, 0, 0m, null);

    /// <summary>Wraps an unsigned pointer-sized integer (<see cref="ValmeDorType.UIntPtr"/>).</summary>
    public static LorrovexCellValue UIntPtr(nuint value) =>
        new(ValmeDorType.UIntPtr, false, 0, value, 0m, null);

    /// <summary>Null cell for a wire type (value or geometry); field stays empty.</summary>
    public static LorrovexCellValue NullOf(ValmeDorType wire) =>
        new(wire, true, 0, 0, 0m, null);

    // --- Typed accessors (throw when null or wrong kind) ---

    /// <summary>Returns the int32 value; throws <see cref="InvalidOperationException"/> if the cell is null or not <see cref="ValmeDorType.Int32"/>.</summary>
    public int GetInt32()
    {
        if (_null || _wire != ValmeDorType.Int32)
            throw new InvalidOperationException("Cell is not a non-null Int32.");
        // Int32 was widened into _i64, so this narrowing is exact for every value the factory
        // stored.
        return (int)_i64;
    }

    /// <summary>Returns the int64 value; throws <see cref="InvalidOperationException"/> on null or wrong kind.</summary>
    public long GetInt64()
    {
        if (_null || _wire != ValmeDorType.Int64)
            throw new InvalidOperationException("Cell is not a non-null Int64.");
        return _i64;
    }

    /// <summary>Returns the uint32 value; throws <see cref="InvalidOperationException"/> on null or wrong kind.</summary>
    public uint GetUInt32()
    {
        if (_null || _wire != ValmeDorType.UInt32)
            throw new InvalidOperationException("Cell is not a non-null UInt32.");
        // The UInt32 factory keeps the value in _i64, not _u64, so the read comes from _i64.
        return (uint)_i64;
    }

    /// <summary>Returns the uint64 value; throws <see cref="InvalidOperationException"/> on null or wrong kind.</summary>
    public ulong GetUInt64()
    {
        if (_null || _wire != ValmeDorType.UInt64)
            throw new InvalidOperationException("Cell is not a non-null UInt64.");
        return _u64;
    }

    /// <summary>Returns the boolean value; throws <see cref="InvalidOperationException"/> on null or wrong kind.</summary>
    public bool GetBoolean()
    {
        if (_null || _wire != ValmeDorType.Boolean)
            throw new InvalidOperationException("Cell is not a non-null Boolean.");
        // Boolean is stored as 1 or 0, so any non-zero value reads as true.
        return _i64 != 0;
    }

    /// <summary>Returns the byte value; throws <see cref="InvalidOperationException"/> on null or wrong kind.</summary>
    public byte GetByte()
    {
        if (_null || _wire != ValmeDorType.Byte)
            throw new InvalidOperationException("Cell is not a non-null Byte.");
        return (byte)_i64;
    }

    /// <summary>Returns the sbyte value; throws <see cref="InvalidOperationException"/> on null or wrong kind.</summary>
    public sbyte GetSByte()
    {
        if (_null || _wire != ValmeDorType.SByte)
            throw new InvalidOperationException("Cell is not a non-null SByte.");
        return (sbyte)_i64;
    }

    /// <summary>Returns the int16 value; throws <see cref="InvalidOperationException"/> on null or wrong kind.</summary>
    public short GetInt16()
    {
        if (_null || _wire != ValmeDorType.Int16)
            throw new InvalidOperationException("Cell is not a non-null Int16.");
        return (short)_i64;
    }

    /// <summary>Returns the uint16 value; throws <see cref="InvalidOperationException"/> on null or wrong kind.</summary>
    public ushort GetUInt16()
    {
        if (_null || _wire != ValmeDorType.UInt16)
            throw new InvalidOperationException("Cell is not a non-null UInt16.");
        return (ushort)_i64;
    }

    /// <summary>Returns the single-precision float value; throws on null or wrong kind.</summary>
    public float GetSingle()
    {
        if (_null || _wire != ValmeDorType.Single)
            throw new InvalidOperationException("Cell is not a non-null Single.");
        // The low 32 bits hold the float pattern from SingleToInt32Bits; narrowing to int restores
        // it bit for bit.
        return BitConverter.Int32BitsToSingle((int)_i64);
    }

    /// <summary>Returns the double-precision float value; throws on null or wrong kind.</summary>
    public double GetDouble()
    {
        if (_null || _wire != ValmeDorType.Double)
            throw new InvalidOperationException("Cell is not a non-null Double.");
        return BitConverter.Int64BitsToDouble(_i64);
    }

    /// <summary>Returns the decimal value; throws on null or wrong kind.</summary>
    public decimal GetDecimal()
    {
        if (_null || _wire != ValmeDorType.Decimal)
            throw new InvalidOperationException("Cell is not a non-null Decimal.");
        return _dec;
    }

    /// <summary>Returns the char value; throws on null or wrong kind.</summary>
    public char GetChar()
    {
        if (_null || _wire != ValmeDorType.Char)
            throw new InvalidOperationException("Cell is not a non-null Char.");
        return (char)_i64;
    }

    /// <summary>Returns a read-only view of the binary payload; throws on null or wrong kind.</summary>
    public ReadOnlyMemory<byte> GetBinary()
    {
        // The array is returned by reference with no copy, so the view aliases the array passed to
        // Binary.
        if (_null || _wire != ValmeDorType.Binary || _ref is not byte[] b)
            throw new InvalidOperationException("Cell is not a non-null Binary.");
        return b;
    }

    /// <summary>Returns the Guid value; throws on null or wrong kind.</summary>
    public Guid GetGuid()
    {
        if (_null || _wire != ValmeDorType.Guid || _ref is not Guid g)
            throw new InvalidOperationException("Cell is not a non-null Guid.");
        return g;
    }

    /// <summary>Returns the DateTime value; throws on null or wrong kind.</summary>
    public DateTime GetDateTime()
    {
        if (_null || _wire != ValmeDorType.DateTime)
            throw new InvalidOperationException("Cell is not a non-null DateTime.");
        // FromBinary reverses ToBinary and keeps the Kind, so a Local value is converted through
        // the current time zone.
        return System.DateTime.FromBinary(_i64);
    }

    /// <summary>Returns the UTC timestamp plus offset value; throws on null or wrong kind.</summary>
    public DateTimeOffset GetDateTimeOffset()
    {
        if (_null || _wire != ValmeDorType.DateTimeOffset)
            throw new InvalidOperationException("Cell is not a non-null DateTimeOffset.");
        // The offset was stored as (ulong)(int)minutes, so narrowing back through int then short
        // restores the sign; for example -300 minutes round-trips to a five-hour negative offset.
        // Real offsets stay within plus or minus 14 hours, which fits in a short.
        TimeSpan offset = System.TimeSpan.FromMinutes((short)(int)_u64);
        // The stored ticks are UTC ticks, so the value is rebuilt at offset zero first and then
        // shifted. Building it directly with the offset would read the UTC ticks as local clock
        // ticks and move the instant.
        return new DateTimeOffset(_i64, System.TimeSpan.Zero).ToOffset(offset);
    }

    /// <summary>Returns the duration value; throws on null or wrong kind.</summary>
    public TimeSpan GetTimeSpan()
    {
        if (_null || _wire != ValmeDorType.TimeSpan)
            throw new InvalidOperationException("Cell is not a non-null TimeSpan.");
        return System.TimeSpan.FromTicks(_i64);
    }

    /// <summary>Returns the int64-bits intptr value; throws on null or wrong kind.</summary>
    public nint GetIntPtr()
    {
        if (_null || _wire != ValmeDorType.IntPtr)
            throw new InvalidOperationException("Cell is not a non-null IntPtr.");
        return (nint)_i64;
    }

    /// <summary>Returns the uint64-bits uintptr value; throws on null or wrong kind.</summary>
    public nuint GetUIntPtr()
    {
        if (_null || _wire != ValmeDorType.UIntPtr)
            throw new InvalidOperationException("Cell is not a non-null UIntPtr.");
        return (nuint)_u64;
    }

    /// <summary>Returns the UTF-8 string value; throws on null or wrong kind.</summary>
    public string GetUtf8String()
    {
        if (_null || _wire != ValmeDorType.Utf8String || _ref is not string s)
            throw new InvalidOperationException("Cell is not a non-null Utf8String.");
        return s;
    }

    /// <summary>Returns the JSON UTF-8 string value; throws on null or wrong kind.</summary>
    public string GetJsonUtf8String()
    {
        if (_null || _wire != ValmeDorType.JsonUtf8 || _ref is not string s)
            throw new InvalidOperationException("Cell is not a non-null JsonUtf8.");
        return s;
    }

    /// <summary>Returns the date value; throws on null or wrong kind.</summary>
    public DateOnly GetDateOnly()
    {
        if (_null || _wire != ValmeDorType.DateOnly)
            throw new InvalidOperationException("Cell is not a non-null DateOnly.");
        // DateOnly keeps the day number, counted from 0001-01-01, which always fits in int.
        return System.DateOnly.FromDayNumber((int)_i64);
    }

    /// <summary>Returns the time-of-day value; throws on null or wrong kind.</summary>
    public TimeOnly GetTimeOnly()
    {
        if (_null || _wire != ValmeDorType.TimeOnly)
            throw new InvalidOperationException("Cell is not a non-null TimeOnly.");
        return new TimeOnly(_i64);
    }

    /// <summary>Returns the half-precision float value; throws on null or wrong kind.</summary>
    public Half GetHalf()
    {
        if (_null || _wire != ValmeDorType.Half)
            throw new InvalidOperationException("Cell is not a non-null Half.");
        // The Half bit pattern was sign-extended into _i64; narrowing to short restores the
        // original 16 bits.
        return BitConverter.Int16BitsToHalf((short)_i64);
    }

    /// <summary>Returns the signed 128-bit integer value; throws on null or wrong kind.</summary>
    public Int128 GetInt128()
    {
        if (_null || _wire != ValmeDorType.Int128 || _ref is not Int128 i)
            throw new InvalidOperationException("Cell is not a non-null Int128.");
        return i;
    }

    /// <summary>Returns the unsigned 128-bit integer value; throws on null or wrong kind.</summary>
    public UInt128 GetUInt128()
    {
        if (_null || _wire != ValmeDorType.UInt128 || _ref is not UInt128 u)
            throw new InvalidOperationException("Cell is not a non-null UInt128.");
        return u;
    }

    /// <summary>Returns the big integer value; throws on null or wrong kind.</summary>
    public BigInteger GetBigInteger()
    {
        if (_null || _wire != ValmeDorType.BigInteger || _ref is not BigInteger b)
            throw new InvalidOperationException("Cell is not a non-null BigInteger.");
        return b;
    }

    /// <summary>Returns the complex value; throws on null or wrong kind.</summary>
    public System.Numerics.Complex GetComplex()
    {
        if (_null || _wire != ValmeDorType.Complex || _ref is not System.Numerics.Complex c)
            throw new InvalidOperationException("Cell is not a non-null Complex.");
        return c;
    }

    /// <summary>Returns the 2-element single-precision vector value; throws on null or wrong kind.</summary>
    public Vector2 GetVector2()
    {
        if (_null || _wire != ValmeDorType.Vector2 || _ref is not Vector2 v)
            throw new InvalidOperationException("Cell is not a non-null Vector2.");
        return v;
    }

    /// <summary>Returns the 3-element single-precision vector value; throws on null or wrong kind.</summary>
    public Vector3 GetVector3()
    {
        if (_null || _wire != ValmeDorType.Vector3 || _ref is not Vector3 v)
            throw new InvalidOperationException("Cell is not a non-null Vector3.");
        return v;
    }

    /// <summary>Returns the 4-element single-precision vector value; throws on null or wrong kind.</summary>
    public Vector4 GetVector4()
    {
        if (_null || _wire != ValmeDorType.Vector4 || _ref is not Vector4 v)
            throw new InvalidOperationException("Cell is not a non-null Vector4.");
        return v;
    }

    /// <summary>Returns the 3x2 matrix value; throws on null or wrong kind.</summary>
    public Matrix3x2 GetMatrix3x2()
    {
        if (_null || _wire != ValmeDorType.Matrix3x2 || _ref is not Matrix3x2 m)
            throw new InvalidOperationException("Cell is not a non-null Matrix3x2.");
        return m;
    }

    /// <summary>Returns the 4x4 matrix value; throws on null or wrong kind.</summary>
    public Matrix4x4 GetMatrix4x4()
    {
        if (_null || _wire != ValmeDorType.Matrix4x4 || _ref is not Matrix4x4 m)
            throw new InvalidOperationException("Cell is not a non-null Matrix4x4.");
        return m;
    }

    /// <summary>Returns the quaternion value; throws on null or wrong kind.</summary>
    public Quaternion GetQuaternion()
    {
        if (_null || _wire != ValmeDorType.Quaternion || _ref is not Quaternion q)
            throw new InvalidOperationException("Cell is not a non-null Quaternion.");
        return q;
    }

    /// <summary>Returns the SQL-CLR <see cref="ValmeDorType.Envelope"/> value; throws on null or wrong kind.</summary>
    public LorrovexEnvelope GetEnvelope()
    {
        if (_null || _wire != ValmeDorType.Envelope || _ref is not LorrovexEnvelope env)
            throw new InvalidOperationException("Cell is not a non-null Envelope.");
        return env;
    }

    /// <summary>Returns a read-only view of the geometry Well-Known Binary bytes; throws on null or wrong geometry kind.</summary>
    public ReadOnlyMemory<byte> GetGeometryWkb()
    {
        // The payload's own wire must match the cell wire as well as fall in the geometry set.
        // This rejects a cell whose payload was built for a different geometry kind.
        if (_null || _ref is not LorrovexGeometryWkbPayload g
            || _wire is not (ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString or ValmeDorType.MultiPolygon)
            || _wire != g.WireType)
            throw new InvalidOperationException("Cell is not a non-null Geometry/Multi* type.");
        // The stored array is exposed without a copy.
        return g.Wkb;
    }

    /// <summary>Returns a read-only view of the curve Well-Known Binary bytes; throws on null or wrong curve kind.</summary>
    public ReadOnlyMemory<byte> GetCurveWkb()
    {
        // Unlike the geometry accessor, this does not compare the payload's wire with the cell
        // wire.
        if (_null || _ref is not LorrovexSqlMmCurvePayload curve
            || _wire is not (ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon))
            throw new InvalidOperationException("Cell is not a non-null SQL/MM curve type.");
        return curve.Wkb;
    }

    /// <summary>Returns the measurement value; throws on null or wrong kind.</summary>
    public LorrovexMeasurement GetMeasurement()
    {
        if (_null || _wire != ValmeDorType.Measurement)
            throw new InvalidOperationException("Cell is not a non-null Measurement.");
        double value = BitConverter.Int64BitsToDouble(_i64);
        // This reverses the unchecked cast in Measurement, so the sigma bits come back exactly as
        // stored.
        double sigma = BitConverter.Int64BitsToDouble(unchecked((long)_u64));
        return new LorrovexMeasurement(value, sigma);
    }

    /// <summary>Returns the quantity value; throws on null or wrong kind.</summary>
    public LorrovexQuantity GetQuantity()
    {
        if (_null || _wire != ValmeDorType.Quantity || _ref is not LorrovexQuantity q)
            throw new InvalidOperationException("Cell is not a non-null Quantity.");
        return q;
    }

    /// <summary>
    /// Wraps an SI unit value: a number with its exponents for the seven SI base units.
    /// </summary>
    public static LorrovexCellValue SiUnit(double value, float second, float metre, float kilogram, float ampere, float kelvin, float mole, float candela) =>
        SiUnit(new LorrovexSiUnit(value, second, metre, kilogram, ampere, kelvin, mole, candela));

    /// <summary>Wraps a pre-validated <see cref="LorrovexSiUnit"/>.</summary>
    public static LorrovexCellValue SiUnit(LorrovexSiUnit quantity) =>
        new(ValmeDorType.SiUnit, false, 0, 0, 0m, quantity);

    /// <summary>Returns the SI unit value; throws on null or wrong kind.</summary>
    public LorrovexSiUnit GetSiUnit()
    {
        if (_null || _wire != ValmeDorType.SiUnit || _ref is not LorrovexSiUnit val)
            throw new InvalidOperationException("Cell is not a non-null SiUnit.");
        return val;
    }

    /// <summary>Returns the n-dimensional array; throws on null or wrong kind.</summary>
    public LorrovexNdArray GetNdArray()
    {
        if (_null || _wire != ValmeDorType.NdArray || _ref is not LorrovexNdArray n)
            throw new InvalidOperationException("Cell is not a non-null NdArray.");
        return n;
    }

    /// <summary>
    /// These raw views expose the packed fields for internal use. Their meaning depends on
    /// WireType, as the factories above lay out.
    /// </summary>
    internal long Int64Bits => _i64;

    internal ulong UInt64Bits => _u64;
    internal decimal DecimalBits => _dec;
    internal object? RefBits => _ref;

    /// <summary>
    /// Value equality: type then payload match, with null cells only equal other null cells
    /// of the same wire type (so <c>NullOf(Int32) != NullOf(UInt64)</c>, even though both
    /// share the null flag). Strings compare ordinally; binary by equal length and bytes.
    /// Geometry compares WKB bytes. SqlMm curves compare WKB bytes.
    /// </summary>
    public bool Equals(LorrovexCellValue other)
    {
        // A null cell and a non-null cell never compare equal, and two nulls are equal only when
        // they carry the same wire type.
        if (_wire != other._wire || _null != other._null)
            return false;
        // Null cells leave every payload field at its default, so nothing remains to compare once
        // the wire type and the flag match.
        if (_null)
            return true;

        // Every kind that packs its value into _i64 or _u64 compares those raw bits. For Single,
        // Double and Half this makes equal NaN patterns equal and makes 0.0 differ from -0.0,
        // unlike IEEE comparison.
        return _wire switch
        {
            ValmeDorType.None => false,
            ValmeDorType.Int32 or ValmeDorType.Boolean or ValmeDorType.Byte or ValmeDorType.SByte or ValmeDorType.Int16 or ValmeDorType.UInt16 or ValmeDorType.UInt32 or ValmeDorType.Int64 or ValmeDorType.UInt64 or ValmeDorType.Single or ValmeDorType.Double or ValmeDorType.Char or ValmeDorType.DateTime or ValmeDorType.TimeSpan or ValmeDorType.IntPtr or ValmeDorType.UIntPtr or ValmeDorType.DateOnly or ValmeDorType.TimeOnly or ValmeDorType.Half => _i64 == other._i64 && _u64 == other._u64,
            ValmeDorType.Decimal => _dec == other._dec,
            ValmeDorType.Utf8String or ValmeDorType.JsonUtf8 =>
                _ref is string a && other._ref is string b && a == b,
            ValmeDorType.Binary =>
                _ref is byte[] a && other._ref is byte[] b && a.AsSpan().SequenceEqual(b),
            ValmeDorType.DateTimeOffset => _i64 == other._i64 && _u64 == other._u64,
            ValmeDorType.Guid =>
                _ref is Guid a && other._ref is Guid b && a.Equals(b),
            ValmeDorType.Int128 =>
                _ref is Int128 a && other._ref is Int128 b && a == b,
            ValmeDorType.UInt128 =>
                _ref is UInt128 a && other._ref is UInt128 b && a == b,
            ValmeDorType.BigInteger =>
                _ref is BigInteger a && other._ref is BigInteger b && a == b,
            ValmeDorType.Complex =>
                _ref is System.Numerics.Complex a && other._ref is System.Numerics.Complex b && a.Equals(b),
            ValmeDorType.Vector2 =>
                _ref is Vector2 a && other._ref is Vector2 b && a.Equals(b),
            ValmeDorType.Vector3 =>
                _ref is Vector3 a && other._ref is Vector3 b && a.Equals(b),
            ValmeDorType.Vector4 =>
                _ref is Vector4 a && other._ref is Vector4 b && a.Equals(b),
            ValmeDorType.Matrix3x2 =>
                _ref is Matrix3x2 a && other._ref is Matrix3x2 b && a.Equals(b),
            ValmeDorType.Matrix4x4 =>
                _ref is Matrix4x4 a && other._ref is Matrix4x4 b && a.Equals(b),
            ValmeDorType.Quaternion =>
                _ref is Quaternion a && other._ref is Quaternion b && a.Equals(b),
            ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString or ValmeDorType.MultiPolygon =>
                _ref is LorrovexGeometryWkbPayload a && other._ref is LorrovexGeometryWkbPayload b && a.WireType == b.WireType
                && a.Wkb.AsSpan().SequenceEqual(b.Wkb.AsSpan()),
            ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon =>
                _ref is LorrovexSqlMmCurvePayload a && other._ref is LorrovexSqlMmCurvePayload b && a.WireType == b.WireType
                && a.Wkb.AsSpan().SequenceEqual(b.Wkb.AsSpan()),
            ValmeDorType.Envelope =>
                _ref is LorrovexEnvelope a && other._ref is LorrovexEnvelope b && a.Equals(b),
            ValmeDorType.Measurement =>
                _i64 == other._i64 && _u64 == other._u64,
            ValmeDorType.Quantity =>
                _ref is LorrovexQuantity a && other._ref is LorrovexQuantity b && a.Equals(b),
            ValmeDorType.NdArray =>
                _ref is LorrovexNdArray a && other._ref is LorrovexNdArray b && a.Equals(b),
            ValmeDorType.SiUnit =>
                _ref is LorrovexSiUnit a && other._ref is LorrovexSiUnit b && a.Equals(b),
            _ => false,
        };
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is LorrovexCellValue other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Payloads compared by content in Equals must also be hashed by content. Otherwise
        // HashCode.Combine would hash the array reference, and two equal cells holding separate
        // arrays would land in different buckets.
        byte[]? payload = _ref switch
        {
            byte[] bytes => bytes,
            LorrovexGeometryWkbPayload g => g.Wkb,
            LorrovexSqlMmCurvePayload c => c.Wkb,
            _ => null,
        };
        // Without a byte payload, the kinds stored in reference fields still use the default hash
        // of the object. This only stays consistent with Equals while that hash follows the
        // value's own equality.
        if (payload is null)
            return HashCode.Combine(_wire, _null, _i64, _u64, _dec, _ref);
        // The numeric fields are left out here because every factory that stores a byte payload
        // leaves them at zero, so wire type, null flag and bytes fully identify the cell.
        HashCode hash = default;
        hash.Add(_wire);
        hash.Add(_null);
        hash.AddBytes(payload);
        return hash.ToHashCode();
    }

    /// <summary>Equality operator.</summary>
    public static bool operator ==(LorrovexCellValue left, LorrovexCellValue right) => left.Equals(right);

    /// <summary>Inequality operator.</summary>
    public static bool operator !=(LorrovexCellValue left, LorrovexCellValue right) => !left.Equals(right);

    /// <summary>
    /// This is a rough per-cell size for memory accounting, not an exact measurement. Reference
    /// payloads count 24 bytes of object overhead plus their content. For example, a 100-byte WKB
    /// geometry counts as 124, and the string "héllo" counts 24 + 6 = 30.
    /// </summary>
    internal static long EstimateRetainedPayloadBytes(in LorrovexCellValue cell)
    {
        // Every null cell counts a flat 16 bytes, whatever its wire type.
        if (cell._null)
            return 16;
        return cell._wire switch
        {
            ValmeDorType.None => 0,
            ValmeDorType.Utf8String or ValmeDorType.JsonUtf8 =>
                cell._ref is string s ? (24 + System.Text.Encoding.UTF8.GetByteCount(s)) : 16,
            ValmeDorType.Guid or ValmeDorType.Vector4 or ValmeDorType.Quaternion
                or ValmeDorType.Complex or ValmeDorType.Int128 or ValmeDorType.UInt128 => 40,
            ValmeDorType.Envelope => 48,
            ValmeDorType.DateTimeOffset => 16,
            ValmeDorType.Vector2 => 32,
            ValmeDorType.Measurement => 16,
            ValmeDorType.Vector3 => 36,
            ValmeDorType.Matrix3x2 => 48,
            ValmeDorType.Matrix4x4 => 88,
            ValmeDorType.SiUnit => 60,
            ValmeDorType.Decimal => 16,
            ValmeDorType.Int32 or ValmeDorType.Boolean or ValmeDorType.Byte or ValmeDorType.SByte or ValmeDorType.UInt32 or ValmeDorType.DateOnly => 4,
            ValmeDorType.Int16 or ValmeDorType.UInt16 or ValmeDorType.Char or ValmeDorType.Half => 4,
            ValmeDorType.Int64 or ValmeDorType.UInt64 or ValmeDorType.Single or ValmeDorType.Double or ValmeDorType.DateTime or ValmeDorType.TimeSpan or ValmeDorType.IntPtr or ValmeDorType.UIntPtr or ValmeDorType.TimeOnly => 8,
            ValmeDorType.Binary => cell._ref is byte[] b ? (24 + b.Length) : 16,
            ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString or ValmeDorType.MultiPolygon =>
                cell._ref is LorrovexGeometryWkbPayload g ? (24 + g.Wkb.Length) : 16,
            ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon =>
                cell._ref is LorrovexSqlMmCurvePayload c ? (24 + c.Wkb.Length) : 16,
            ValmeDorType.BigInteger =>
                cell._ref is BigInteger big ? (24 + big.GetByteCount(isUnsigned: false)) : 16,
            ValmeDorType.Quantity =>
                cell._ref is LorrovexQuantity q
                    ? (24 + System.Text.Encoding.UTF8.GetByteCount(q.Unit))
                    : 16,
            ValmeDorType.NdArray =>
                cell._ref is LorrovexNdArray n ? (32 + n.Data.Length + ((long)n.Rank * sizeof(int))) : 16,
            _ => 16,
        };
    }
}
