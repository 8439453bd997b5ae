/*
 * Stores one typed table cell value, or a typed null, as an immutable struct made of a wire-type
 * tag and five payload slots. Static factories pack each supported value into the slot that fits
 * it. That covers .NET scalars, System.Numerics types, NetTopologySuite geometry, SQL/MM curves,
 * measurements, quantities and N-dimensional arrays. The Get methods check the tag and nullness
 * before unpacking from that same slot. Curve and array factories first pass their input through
 * LorrovexSqlMmCurveWkb or LorrovexNdArrayCodec, then either throw or return a Result on failure.
 * Equality, hashing and the payload size estimate all switch on the tag to decide which slots
 * count.
 */
namespace TalreVio;

/// <summary>Storage representation of a value (including nulls).</summary>
public readonly struct LorrovexCellValue : IEquatable<LorrovexCellValue>
{
    /// <summary>
    /// Selects which payload slot is meaningful; every factory sets it, and the getters and each
    /// Equals branch dispatch on it.
    /// </summary>
    private readonly ValmeDorType _wire;
    /// <summary>
    /// True only for cells made by NullOf; such cells keep their wire type but have every payload
    /// slot zero or null.
    /// </summary>
    private readonly bool _null;
    /// <summary>
    /// Holds integers up to 64 bits, and booleans as 1 or 0. It also holds the raw bits of Half,
    /// Single and Double, the DateTime binary form, ticks, day numbers, DateTimeOffset UTC ticks
    /// and the Measurement value bits.
    /// </summary>
    private readonly long _i64;
    /// <summary>
    /// Holds UInt64 and UIntPtr values, the DateTimeOffset offset in minutes and the Measurement
    /// sigma bits; the factories leave it zero for every other wire type.
    /// </summary>
    private readonly ulong _u64;
    /// <summary>
    /// Used only by Decimal cells, since a decimal does not fit in the 64-bit slots.
    /// </summary>
    private readonly decimal _dec;
    /// <summary>
    /// Holds strings, byte arrays, geometry and payload objects by reference. It also holds boxed
    /// copies of 128-bit integers, Guid, BigInteger, Complex, vectors, matrices and quaternions.
    /// </summary>
    private readonly object? _ref;

    /// <summary>
    /// Private so that only the factories can pair a wire type with a payload layout; each factory
    /// passes zero or null for the slots its type does not use, so equal values built the same way
    /// have identical slots for hashing.
    /// </summary>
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

    public ValmeDorType WireType => _wire;

    public bool IsNull => _null;

    public static LorrovexCellValue Int32(int value) =>
        new(ValmeDorType.Int32, false, value, 0, 0m, null);

    public static LorrovexCellValue Int64(long value) =>
        new(ValmeDorType.Int64, false, value, 0, 0m, null);

    /// <summary>
    /// The uint widens into the signed 64-bit slot without loss, so 4294967295 is stored as the
    /// positive long 4294967295.
    /// </summary>
    public static LorrovexCellValue UInt32(uint value) =>
        new(ValmeDorType.UInt32, false, value, 0, 0m, null);

    /// <summary>
    /// Stored in the unsigned slot because values above long.MaxValue would not survive a cast to
    /// long.
    /// </summary>
    public static LorrovexCellValue UInt64(ulong value) =>
        new(ValmeDorType.UInt64, false, 0, value, 0m, null);

    /// <summary>
    /// Kept as 1 or 0 so that Equals can compare the raw slot like any other integer.
    /// </summary>
    public static LorrovexCellValue Boolean(bool value) =>
        new(ValmeDorType.Boolean, false, value ? 1 : 0, 0, 0m, null);

    public static LorrovexCellValue Byte(byte value) =>
        new(ValmeDorType.Byte, false, value, 0, 0m, null);

    public static LorrovexCellValue SByte(sbyte value) =>
        new(ValmeDorType.SByte, false, value, 0, 0m, null);

    public static LorrovexCellValue Int16(short value) =>
        new(ValmeDorType.Int16, false, value, 0, 0m, null);

    public static LorrovexCellValue UInt16(ushort value) =>
        new(ValmeDorType.UInt16, false, value, 0, 0m, null);

    /// <summary>
    /// Stores the IEEE bit pattern sign-extended to 64 bits. Because Equals compares bits, 0.0f and
    /// -0.0f cells differ, while two NaN cells with identical bits are equal.
    /// </summary>
    public static LorrovexCellValue Single(float value) =>
        new(ValmeDorType.Single, false, BitConverter.SingleToInt32Bits(value), 0, 0m, null);

    /// <summary>
    /// Stores the raw 64-bit pattern, so the same bitwise equality rules as Single apply.
    /// </summary>
    public static LorrovexCellValue Double(double value) =>
        new(ValmeDorType.Double, false, BitConverter.DoubleToInt64Bits(value), 0, 0m, null);

    public static LorrovexCellValue Decimal(decimal value) =>
        new(ValmeDorType.Decimal, false, 0, 0, value, null);

    public static LorrovexCellValue Char(char value) =>
        new(ValmeDorType.Char, false, value, 0, 0m, null);

    /// <summary>
    /// The string itself is kept; its UTF-8 byte count only comes into play in
    /// EstimateRetainedPayloadBytes.
    /// </summary>
    public static LorrovexCellValue Utf8String(string value) =>
        new(ValmeDorType.Utf8String, false, 0, 0, 0m, value);

    /// <summary>Uninterpreted UTF-8 text (typically a JSON document). No JSON parsing or validation.</summary>
    public static LorrovexCellValue JsonUtf8(string value) =>
        new(ValmeDorType.JsonUtf8, false, 0, 0, 0m, value);

    /// <summary>
    /// The array reference is stored as given. Equals and GetHashCode read its contents, so later
    /// writes to that array change how the cell compares.
    /// </summary>
    public static LorrovexCellValue Binary(byte[] value) =>
        new(ValmeDorType.Binary, false, 0, 0, 0m, value);

    public static LorrovexCellValue Guid(Guid value) =>
        new(ValmeDorType.Guid, false, 0, 0, 0m, value);

    /// <summary>
    /// ToBinary keeps the DateTimeKind together with the ticks, so equal ticks with different kinds
    /// give unequal cells.
    /// </summary>
    public static LorrovexCellValue DateTime(DateTime value) =>
        new(ValmeDorType.DateTime, false, value.ToBinary(), 0, 0m, null);

    /// <summary>
    /// Stores the instant as UTC ticks and the offset as whole minutes; a -08:00 offset gives -480,
    /// which the ulong cast wraps to 18446744073709551136. Equals compares both slots, so the same
    /// instant at two different offsets is unequal.
    /// </summary>
    public static LorrovexCellValue DateTimeOffset(DateTimeOffset value) =>
        new(
            ValmeDorType.DateTimeOffset,
            false,
            value.UtcTicks,
            (ulong)(int)value.Offset.TotalMinutes,
            0m,
            null);

    /// <summary>
    /// Ticks are a long, so they round-trip exactly through the signed slot; TimeOnly below uses
    /// the same slot.
    /// </summary>
    public static LorrovexCellValue TimeSpan(TimeSpan value) =>
        new(ValmeDorType.TimeSpan, false, value.Ticks, 0, 0m, null);

    /// <summary>
    /// DayNumber is an int day count that GetDateOnly turns back into a date with FromDayNumber.
    /// </summary>
    public static LorrovexCellValue DateOnly(DateOnly value) =>
        new(ValmeDorType.DateOnly, false, value.DayNumber, 0, 0m, null);

    public static LorrovexCellValue TimeOnly(TimeOnly value) =>
        new(ValmeDorType.TimeOnly, false, value.Ticks, 0, 0m, null);

    /// <summary>
    /// Stores the 16-bit pattern sign-extended; GetHalf casts it back to short before rebuilding
    /// the Half.
    /// </summary>
    public static LorrovexCellValue Half(Half value) =>
        new(ValmeDorType.Half, false, BitConverter.HalfToInt16Bits(value), 0, 0m, null);

    /// <summary>
    /// Int128, UInt128 and BigInteger exceed the 64-bit slots, so they are boxed into the reference
    /// slot.
    /// </summary>
    public static LorrovexCellValue Int128(Int128 value) =>
        new(ValmeDorType.Int128, false, 0, 0, 0m, value);

    public static LorrovexCellValue UInt128(UInt128 value) =>
        new(ValmeDorType.UInt128, false, 0, 0, 0m, value);

    public static LorrovexCellValue BigInteger(System.Numerics.BigInteger value) =>
        new(ValmeDorType.BigInteger, false, 0, 0, 0m, value);

    /// <summary>
    /// These System.Numerics values are structs, so the reference slot holds a boxed copy taken at
    /// this call.
    /// </summary>
    public static LorrovexCellValue Complex(System.Numerics.Complex value) =>
        new(ValmeDorType.Complex, false, 0, 0, 0m, value);

    public static LorrovexCellValue Vector2(System.Numerics.Vector2 value) =>
        new(ValmeDorType.Vector2, false, 0, 0, 0m, value);

    public static LorrovexCellValue Vector3(System.Numerics.Vector3 value) =>
        new(ValmeDorType.Vector3, false, 0, 0, 0m, value);

    public static LorrovexCellValue Vector4(System.Numerics.Vector4 value) =>
        new(ValmeDorType.Vector4, false, 0, 0, 0m, value);

    public static LorrovexCellValue Matrix3x2(System.Numerics.Matrix3x2 value) =>
        new(ValmeDorType.Matrix3x2, false, 0, 0, 0m, value);

    public static LorrovexCellValue Matrix4x4(System.Numerics.Matrix4x4 value) =>
        new(ValmeDorType.Matrix4x4, false, 0, 0, 0m, value);

    public static LorrovexCellValue Quaternion(System.Numerics.Quaternion value) =>
        new(ValmeDorType.Quaternion, false, 0, 0, 0m, value);

    /// <summary>
    /// Null is rejected here, so a non-null Geometry cell always carries an instance; the four
    /// spatial factories below apply the same check.
    /// </summary>
    public static LorrovexCellValue Geometry(NetTopologySuite.Geometries.Geometry value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(ValmeDorType.Geometry, false, 0, 0, 0m, value);
    }

    public static LorrovexCellValue Envelope(NetTopologySuite.Geometries.Envelope value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(ValmeDorType.Envelope, false, 0, 0, 0m, value);
    }

    public static LorrovexCellValue MultiPoint(NetTopologySuite.Geometries.MultiPoint value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(ValmeDorType.MultiPoint, false, 0, 0, 0m, value);
    }

    public static LorrovexCellValue MultiLineString(NetTopologySuite.Geometries.MultiLineString value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(ValmeDorType.MultiLineString, false, 0, 0, 0m, value);
    }

    public static LorrovexCellValue MultiPolygon(NetTopologySuite.Geometries.MultiPolygon value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(ValmeDorType.MultiPolygon, false, 0, 0, 0m, value);
    }

    /// <summary>
    /// Builds a <see cref="ValmeDorType.CircularString"/> cell from <paramref name="points"/> (see
    /// <see cref="LorrovexSqlMmCurveWkb"/>).
    /// </summary>
    /// <exception cref="ArgumentException">When <paramref name="points"/> are not valid for this wire type (builder error message in <see cref="Exception.Message"/>).</exception>
    public static LorrovexCellValue CircularString(ReadOnlySpan<(double X, double Y)> points)
    {
        // The builder returns a Result, and on failure its message becomes an ArgumentException,
        // whereas the Try factories pass the error on.
        var built = LorrovexSqlMmCurveWkb.TryBuildCircularString(points);
        if (!built.IsSuccess(out var wkb, out var err))
        {
            throw new ArgumentException(err.Message, nameof(points));
        }

        // The built WKB is already a fresh array, so it is wrapped without a copy or a second
        // validation.
        return FromValidatedCurve(ValmeDorType.CircularString, wkb);
    }

    /// <summary>Result-based CircularString construction from canonical WKB.</summary>
    public static Robotico.Result.Result<LorrovexCellValue> TryCircularStringFromWkb(
        ReadOnlySpan<byte> wkb) =>
        TryCurveFromWkb(ValmeDorType.CircularString, wkb);

    public static Robotico.Result.Result<LorrovexCellValue> TryCompoundCurve(
        IReadOnlyList<byte[]> elementWkbs)
    {
        // The builder assembles and checks the compound WKB from the element blobs; any error is
        // returned unchanged and no cell is built.
        var built = LorrovexSqlMmCurveWkb.TryBuildCompoundCurve(elementWkbs);
        if (!built.IsSuccess(out var wkb, out var err))
        {
            return Robotico.Result.Result.Error<LorrovexCellValue>(err);
        }

        return Robotico.Result.Result.Success(FromValidatedCurve(ValmeDorType.CompoundCurve, wkb));
    }

    public static Robotico.Result.Result<LorrovexCellValue> TryCompoundCurveFromWkb(ReadOnlySpan<byte> wkb) =>
        TryCurveFromWkb(ValmeDorType.CompoundCurve, wkb);

    /// <summary>
    /// Builds a <see cref="ValmeDorType.CurvePolygon"/> cell from ring WKB blobs in order.
    /// </summary>
    public static Robotico.Result.Result<LorrovexCellValue> TryCurvePolygon(
        IReadOnlyList<byte[]> ringWkbs)
    {
        // Rings go to the builder in list order; any builder error is returned unchanged and no
        // cell is built.
        var built = LorrovexSqlMmCurveWkb.TryBuildCurvePolygon(ringWkbs);
        if (!built.IsSuccess(out var wkb, out var err))
        {
            return Robotico.Result.Result.Error<LorrovexCellValue>(err);
        }

        return Robotico.Result.Result.Success(FromValidatedCurve(ValmeDorType.CurvePolygon, wkb));
    }

    public static Robotico.Result.Result<LorrovexCellValue> TryCurvePolygonFromWkb(ReadOnlySpan<byte> wkb) =>
        TryCurveFromWkb(ValmeDorType.CurvePolygon, wkb);

    /// <summary>
    /// Shared by the three FromWkb factories, so all of them validate the same way.
    /// </summary>
    private static Robotico.Result.Result<LorrovexCellValue> TryCurveFromWkb(
        ValmeDorType wire,
        ReadOnlySpan<byte> wkb)
    {
        // The caller's bytes are validated against the requested wire type before anything is
        // stored.
        var val = LorrovexSqlMmCurveWkb.TryValidateWkb(wire, wkb);
        if (val.IsError(out var err))
        {
            return Robotico.Result.Result.Error<LorrovexCellValue>(err);
        }

        // ToArray copies the span because a span cannot be kept in the struct; the cell never
        // refers to the caller's buffer.
        return Robotico.Result.Result.Success(FromValidatedCurve(wire, wkb.ToArray()));
    }

    /// <summary>
    /// The payload keeps its own copy of the wire type. TryDensifyCurve reads it, and Equals
    /// compares it in addition to the cell's tag.
    /// </summary>
    private static LorrovexCellValue FromValidatedCurve(ValmeDorType wire, byte[] wkb) =>
        new(wire, false, 0, 0, 0m, new LorrovexSqlMmCurvePayload(wire, wkb));

    public static LorrovexCellValue Measurement(double value, double sigma) =>
        Measurement(new LorrovexMeasurement(value, sigma));

    /// <summary>
    /// Both doubles are stored as raw bits, with sigma reinterpreted as ulong, so equality is
    /// bitwise and GetMeasurement restores the exact values.
    /// </summary>
    public static LorrovexCellValue Measurement(LorrovexMeasurement measurement) =>
        new(
            ValmeDorType.Measurement,
            false,
            BitConverter.DoubleToInt64Bits(measurement.Value),
            (ulong)BitConverter.DoubleToInt64Bits(measurement.Sigma),
            0m,
            null);

    /// <summary>
    /// Builds a <see cref="ValmeDorType.Quantity"/> cell. UTF-8 length of <paramref name="unit"/> must not
    /// exceed 256 bytes.
    /// </summary>
    public static LorrovexCellValue Quantity(double value, string unit) =>
        Quantity(new LorrovexQuantity(value, unit));

    /// <summary>Same rules as <see cref="Quantity(double, string)"/>.</summary>
    public static LorrovexCellValue Quantity(LorrovexQuantity quantity)
    {
        ArgumentNullException.ThrowIfNull(quantity);
        // The limit counts UTF-8 bytes, not characters: 128 copies of a two-byte letter give 256
        // and pass, while 129 give 258 and throw.
        var n = System.Text.Encoding.UTF8.GetByteCount(quantity.Unit);
        if (n > 256)
        {
            throw new ArgumentException(
                $"Unit UTF-8 length {n} exceeds max 256.",
                nameof(quantity));
        }

        // The quantity object is stored by reference, and Equals defers to its own Equals.
        return new(ValmeDorType.Quantity, false, 0, 0, 0m, quantity);
    }

    /// <summary>
    /// Validates and wraps a compact N-dimensional tensor (<see cref="LorrovexNdArrayCodec"/> rules).
    /// </summary>
    public static Robotico.Result.Result<LorrovexCellValue> TryNdArray(
        LorrovexNdArrayElementKind elementKind,
        ReadOnlySpan<int> shape,
        ReadOnlySpan<byte> data)
    {
        // The codec checks element kind, shape and data together and yields the array object that
        // becomes the payload.
        var built = LorrovexNdArrayCodec.TryCreate(elementKind, shape, data);
        if (!built.IsSuccess(out var nd, out var err))
        {
            return Robotico.Result.Result.Error<LorrovexCellValue>(err);
        }

        return Robotico.Result.Result.Success(new LorrovexCellValue(
            ValmeDorType.NdArray,
            false,
            0,
            0,
            0m,
            nd));
    }

    /// <summary>Validates (<see cref="LorrovexNdArrayCodec.TryValidate"/>) and wraps an existing array.</summary>
    public static Robotico.Result.Result<LorrovexCellValue> TryNdArray(LorrovexNdArray array)
    {
        // An existing array is checked by the same codec and then stored by reference rather than
        // rebuilt.
        ArgumentNullException.ThrowIfNull(array);
        var val = LorrovexNdArrayCodec.TryValidate(array);
        if (val.IsError(out var err))
        {
            return Robotico.Result.Result.Error<LorrovexCellValue>(err);
        }

        return Robotico.Result.Result.Success(new LorrovexCellValue(
            ValmeDorType.NdArray,
            false,
            0,
            0,
            0m,
            array));
    }

    /// <summary>
    /// nint always fits in long, so the signed slot holds it; nuint likewise goes to the unsigned
    /// slot.
    /// </summary>
    public static LorrovexCellValue IntPtr(nint value) =>
        new(ValmeDorType.IntPtr, false, value, 0, 0m, null);

    public static LorrovexCellValue UIntPtr(nuint value) =>
        new(ValmeDorType.UIntPtr, false, 0, value, 0m, null);

    /// <summary>
    /// Any wire type can be null. All payload slots are zero, so two nulls of the same wire type
    /// are equal and hash alike.
    /// </summary>
    public static LorrovexCellValue NullOf(ValmeDorType wire) =>
        new(wire, true, 0, 0, 0m, null);

    public int GetInt32()
    {
        // Every getter checks nullness and the wire tag before reading, so a value is never
        // reinterpreted from another type's slot layout.
        if (_null || _wire != ValmeDorType.Int32)
        {
            throw new InvalidOperationException("Cell is not a non-null Int32.");
        }

        // The narrowing cast keeps the value because only the Int32 factory writes this tag, and
        // it always stores an int.
        return (int)_i64;
    }

    public string GetUtf8String()
    {
        // Reference-slot getters also pattern-match the stored object, so a tag without an object
        // of the expected type throws as well.
        if (_null || _wire != ValmeDorType.Utf8String || _ref is not string s)
        {
            throw new InvalidOperationException("Cell is not a non-null Utf8String.");
        }

        return s;
    }

    public string GetJsonUtf8String()
    {
        if (_null || _wire != ValmeDorType.JsonUtf8 || _ref is not string s)
        {
            throw new InvalidOperationException("Cell is not a non-null JsonUtf8.");
        }

        return s;
    }

    public DateOnly GetDateOnly()
    {
        if (_null || _wire != ValmeDorType.DateOnly)
        {
            throw new InvalidOperationException("Cell is not a non-null DateOnly.");
        }

        // Reverses DayNumber; the int cast is exact because the factory stored an int.
        return System.DateOnly.FromDayNumber((int)_i64);
    }

    public TimeOnly GetTimeOnly()
    {
        if (_null || _wire != ValmeDorType.TimeOnly)
        {
            throw new InvalidOperationException("Cell is not a non-null TimeOnly.");
        }

        // The factory stored ticks taken from a TimeOnly, so they fall within the range this
        // constructor accepts.
        return new TimeOnly(_i64);
    }

    public Half GetHalf()
    {
        if (_null || _wire != ValmeDorType.Half)
        {
            throw new InvalidOperationException("Cell is not a non-null Half.");
        }

        // The short cast recovers the original 16 bits from the sign-extended slot.
        return BitConverter.Int16BitsToHalf((short)_i64);
    }

    public Int128 GetInt128()
    {
        // The pattern unboxes the stored Int128; a boxed value of any other type fails the match
        // and throws.
        if (_null || _wire != ValmeDorType.Int128 || _ref is not Int128 v)
        {
            throw new InvalidOperationException("Cell is not a non-null Int128.");
        }

        return v;
    }

    public UInt128 GetUInt128()
    {
        if (_null || _wire != ValmeDorType.UInt128 || _ref is not UInt128 v)
        {
            throw new InvalidOperationException("Cell is not a non-null UInt128.");
        }

        return v;
    }

    public System.Numerics.BigInteger GetBigInteger()
    {
        if (_null || _wire != ValmeDorType.BigInteger || _ref is not System.Numerics.BigInteger v)
        {
            throw new InvalidOperationException("Cell is not a non-null BigInteger.");
        }

        return v;
    }

    public System.Numerics.Complex GetComplex()
    {
        if (_null || _wire != ValmeDorType.Complex || _ref is not System.Numerics.Complex v)
        {
            throw new InvalidOperationException("Cell is not a non-null Complex.");
        }

        return v;
    }

    public System.Numerics.Vector2 GetVector2()
    {
        if (_null || _wire != ValmeDorType.Vector2 || _ref is not System.Numerics.Vector2 v)
        {
            throw new InvalidOperationException("Cell is not a non-null Vector2.");
        }

        return v;
    }

    public System.Numerics.Vector3 GetVector3()
    {
        if (_null || _wire != ValmeDorType.Vector3 || _ref is not System.Numerics.Vector3 v)
        {
            throw new InvalidOperationException("Cell is not a non-null Vector3.");
        }

        return v;
    }

    public System.Numerics.Vector4 GetVector4()
    {
        if (_null || _wire != ValmeDorType.Vector4 || _ref is not System.Numerics.Vector4 v)
        {
            throw new InvalidOperationException("Cell is not a non-null Vector4.");
        }

        return v;
    }

    public System.Numerics.Matrix3x2 GetMatrix3x2()
    {
        if (_null || _wire != ValmeDorType.Matrix3x2 || _ref is not System.Numerics.Matrix3x2 v)
        {
            throw new InvalidOperationException("Cell is not a non-null Matrix3x2.");
        }

        return v;
    }

    public System.Numerics.Matrix4x4 GetMatrix4x4()
    {
        if (_null || _wire != ValmeDorType.Matrix4x4 || _ref is not System.Numerics.Matrix4x4 v)
        {
            throw new InvalidOperationException("Cell is not a non-null Matrix4x4.");
        }

        return v;
    }

    public System.Numerics.Quaternion GetQuaternion()
    {
        if (_null || _wire != ValmeDorType.Quaternion || _ref is not System.Numerics.Quaternion v)
        {
            throw new InvalidOperationException("Cell is not a non-null Quaternion.");
        }

        return v;
    }

    public NetTopologySuite.Geometries.Geometry GetGeometry()
    {
        if (_null || _wire != ValmeDorType.Geometry || _ref is not NetTopologySuite.Geometries.Geometry v)
        {
            throw new InvalidOperationException("Cell is not a non-null Geometry.");
        }

        return v;
    }

    public NetTopologySuite.Geometries.Envelope GetEnvelope()
    {
        if (_null || _wire != ValmeDorType.Envelope || _ref is not NetTopologySuite.Geometries.Envelope v)
        {
            throw new InvalidOperationException("Cell is not a non-null Envelope.");
        }

        return v;
    }

    public NetTopologySuite.Geometries.MultiPoint GetMultiPoint()
    {
        if (_null || _wire != ValmeDorType.MultiPoint || _ref is not NetTopologySuite.Geometries.MultiPoint v)
        {
            throw new InvalidOperationException("Cell is not a non-null MultiPoint.");
        }

        return v;
    }

    public NetTopologySuite.Geometries.MultiLineString GetMultiLineString()
    {
        if (_null || _wire != ValmeDorType.MultiLineString || _ref is not NetTopologySuite.Geometries.MultiLineString v)
        {
            throw new InvalidOperationException("Cell is not a non-null MultiLineString.");
        }

        return v;
    }

    public NetTopologySuite.Geometries.MultiPolygon GetMultiPolygon()
    {
        if (_null || _wire != ValmeDorType.MultiPolygon || _ref is not NetTopologySuite.Geometries.MultiPolygon v)
        {
            throw new InvalidOperationException("Cell is not a non-null MultiPolygon.");
        }

        return v;
    }

    /// <summary>
    /// SQL/MM canonical WKB for a non-null <see cref="ValmeDorType.CircularString"/>,
    /// <see cref="ValmeDorType.CompoundCurve"/>, or <see cref="ValmeDorType.CurvePolygon"/> cell. Views
    /// array backing.
    /// </summary>
    public ReadOnlyMemory<byte> GetCurveWkb()
    {
        // Accepts any of the three curve tags, and also requires the payload object those
        // factories store.
        if (_null
            || _ref is not LorrovexSqlMmCurvePayload p
            || _wire is not (
                ValmeDorType.CircularString or ValmeDorType.CompoundCurve or
                ValmeDorType.CurvePolygon))
        {
            throw new InvalidOperationException("Cell is not a non-null SQL/MM curve type.");
        }

        return p.Wkb;
    }

    public LorrovexMeasurement GetMeasurement()
    {
        if (_null || _wire != ValmeDorType.Measurement)
        {
            throw new InvalidOperationException("Cell is not a non-null Measurement.");
        }

        // Reinterprets the stored bits back to doubles, so NaN payloads and signed zeros come back
        // unchanged.
        return new LorrovexMeasurement(
            BitConverter.Int64BitsToDouble(_i64),
            BitConverter.Int64BitsToDouble((long)_u64));
    }

    /// <summary>Non-null, <see cref="ValmeDorType.Quantity"/> only.</summary>
    public LorrovexQuantity GetQuantity()
    {
        // Like GetNdArray below, this returns the stored reference rather than a copy.
        if (_null || _wire != ValmeDorType.Quantity || _ref is not LorrovexQuantity q)
        {
            throw new InvalidOperationException("Cell is not a non-null Quantity.");
        }

        return q;
    }

    /// <summary>Non-null <see cref="ValmeDorType.NdArray"/> only.</summary>
    public LorrovexNdArray GetNdArray()
    {
        if (_null || _wire != ValmeDorType.NdArray || _ref is not LorrovexNdArray a)
        {
            throw new InvalidOperationException("Cell is not a non-null NdArray.");
        }

        return a;
    }

    /// <summary>
    /// Densifies a non-null SQL/MM curve cell to a linear <see cref="NetTopologySuite.Geometries.Geometry"/> (see
    /// <see cref="LorrovexSqlMmCurveWkb.TryDensify"/>).
    /// </summary>
    public Robotico.Result.Result<NetTopologySuite.Geometries.Geometry> TryDensifyCurve(
        int segmentsPerArc = 8)
    {
        // Only nullness and the payload type are checked here. The payload's own wire type, not
        // the cell tag, chooses how the WKB is densified.
        if (_null || _ref is not LorrovexSqlMmCurvePayload p)
        {
            return Robotico.Result.Result.Error<NetTopologySuite.Geometries.Geometry>(
                new Robotico.Result.Errors.SimpleError(
                    "Cell is not a non-null SQL/MM curve type.",
                    "MDB_ARG"));
        }

        // segmentsPerArc is passed through as given, and any error from the densifier is returned
        // as the result.
        return LorrovexSqlMmCurveWkb.TryDensify(p.WireType, p.Wkb, segmentsPerArc);
    }

    /// <summary>
    /// These internal accessors expose the raw slots without any tag or null check, for assembly
    /// code that already knows the layout.
    /// </summary>
    internal long Int64Bits => _i64;

    internal ulong UInt64Bits => _u64;

    internal decimal DecimalBits => _dec;

    internal object? RefBits => _ref;

    /// <summary>Structural equality: wire type, nullness, and payload bits (not <see cref="object.ReferenceEquals"/> for refs).</summary>
    public bool Equals(LorrovexCellValue other)
    {
        // Tag and nullness must match before any payload is examined, so an Int32 cell and an
        // Int64 cell both holding 5 are unequal.
        if (_wire != other._wire || _null != other._null)
        {
            return false;
        }

        // Two nulls of the same wire type are equal whatever else the slots hold.
        if (_null)
        {
            return true;
        }

        // Each branch compares only the slots its wire type uses: value equality for
        // reference-slot types and raw bits for scalars. A non-null None cell, or any tag not
        // listed, compares unequal even to itself.
        return _wire switch
        {
            ValmeDorType.None => false,
            ValmeDorType.Decimal => _dec == other._dec,
            ValmeDorType.Utf8String or ValmeDorType.JsonUtf8 =>
                _ref is string a && other._ref is string b && a == b,
            ValmeDorType.Binary => _ref is byte[] x && other._ref is byte[] y
                                       && x.AsSpan().SequenceEqual(y),
            ValmeDorType.Guid => _ref is Guid g1 && other._ref is Guid g2 && g1.Equals(g2),
            ValmeDorType.Int128 => _ref is Int128 i1 && other._ref is Int128 i2 && i1 == i2,
            ValmeDorType.UInt128 => _ref is UInt128 u1 && other._ref is UInt128 u2 && u1 == u2,
            ValmeDorType.BigInteger => _ref is System.Numerics.BigInteger v1
                                          && other._ref is System.Numerics.BigInteger v2 && v1 == v2,
            ValmeDorType.Complex => _ref is System.Numerics.Complex c1
                                       && other._ref is System.Numerics.Complex c2 && c1.Equals(c2),
            ValmeDorType.Vector2 => _ref is System.Numerics.Vector2 p1
                                       && other._ref is System.Numerics.Vector2 p2 && p1.Equals(p2),
            ValmeDorType.Vector3 => _ref is System.Numerics.Vector3 q1
                                       && other._ref is System.Numerics.Vector3 q2 && q1.Equals(q2),
            ValmeDorType.Vector4 => _ref is System.Numerics.Vector4 r1
                                       && other._ref is System.Numerics.Vector4 r2 && r1.Equals(r2),
            ValmeDorType.Matrix3x2 => _ref is System.Numerics.Matrix3x2 s1
                                         && other._ref is System.Numerics.Matrix3x2 s2 && s1.Equals(s2),
            ValmeDorType.Matrix4x4 => _ref is System.Numerics.Matrix4x4 t1
                                         && other._ref is System.Numerics.Matrix4x4 t2 && t1.Equals(t2),
            ValmeDorType.Quaternion => _ref is System.Numerics.Quaternion u1
                                          && other._ref is System.Numerics.Quaternion u2 && u1.Equals(u2),
            ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString
                or ValmeDorType.MultiPolygon =>
                _ref is NetTopologySuite.Geometries.Geometry h1
                && other._ref is NetTopologySuite.Geometries.Geometry h2
                && h1.EqualsExact(h2),
            ValmeDorType.CircularString or ValmeDorType.CompoundCurve
                or ValmeDorType.CurvePolygon =>
                _ref is LorrovexSqlMmCurvePayload p1
                && other._ref is LorrovexSqlMmCurvePayload p2 && p1.WireType == p2.WireType
                && p1.Wkb.AsSpan().SequenceEqual(p2.Wkb),
            ValmeDorType.Envelope => _ref is NetTopologySuite.Geometries.Envelope e1
                                        && other._ref is NetTopologySuite.Geometries.Envelope e2
                                        && e1.Equals(e2),
            ValmeDorType.Measurement => _i64 == other._i64 && _u64 == other._u64,
            ValmeDorType.Quantity =>
                _ref is LorrovexQuantity qy1 && other._ref is LorrovexQuantity qy2 && qy1.Equals(qy2),
            ValmeDorType.NdArray =>
                _ref is LorrovexNdArray a1 && other._ref is LorrovexNdArray a2 && a1.Equals(a2),
            ValmeDorType.DateTimeOffset => _i64 == other._i64 && _u64 == other._u64,
            ValmeDorType.Int32 or ValmeDorType.Boolean or ValmeDorType.Byte or ValmeDorType.SByte
                or ValmeDorType.Int16 or ValmeDorType.UInt16 or ValmeDorType.UInt32
                or ValmeDorType.Int64 or ValmeDorType.UInt64 or ValmeDorType.Single
                or ValmeDorType.Double or ValmeDorType.Char or ValmeDorType.DateTime
                or ValmeDorType.TimeSpan or ValmeDorType.IntPtr or ValmeDorType.UIntPtr
                or ValmeDorType.DateOnly or ValmeDorType.TimeOnly or ValmeDorType.Half =>
                _i64 == other._i64 && _u64 == other._u64,
            _ => false,
        };
    }

    public override bool Equals(object? obj) =>
        obj is LorrovexCellValue o && Equals(o);

    /// <summary>
    /// Hashes every slot at once. Unused slots are zero or null from the factories, so scalar cells
    /// that are equal by bits hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var h = new HashCode();
        h.Add(_wire);
        h.Add(_null);
        h.Add(_i64);
        h.Add(_u64);
        h.Add(_dec);
        // Byte arrays are hashed by content, matching the SequenceEqual in Equals, so two equal
        // Binary cells built from different arrays hash the same.
        if (_ref is byte[] bytes)
        {
            h.AddBytes(bytes);
        }
        else
        {
            // Other references, including boxed structs, hash through their own GetHashCode; a
            // null reference is also accepted here.
            h.Add(_ref);
        }

        return h.ToHashCode();
    }

    /// <summary>
    /// Both operators forward to Equals, so == compares payload contents rather than references.
    /// </summary>
    public static bool operator ==(LorrovexCellValue left, LorrovexCellValue right) =>
        left.Equals(right);

    public static bool operator !=(LorrovexCellValue left, LorrovexCellValue right) =>
        !left.Equals(right);

    /// <summary>
    /// Approximate managed bytes reserved for this cell's variable-width payload (strings, geometry, etc.).
    /// Fixed scalar areas in columnar layouts are not included here.
    /// </summary>
    internal static long EstimateRetainedPayloadBytes(in LorrovexCellValue cell)
    {
        if (cell._null)
        {
            // A null cell counts a flat 16 bytes regardless of its wire type.
            return 16;
        }

        // Variable-size payloads count 24 plus their byte length. For example, "héllo" is 6 UTF-8
        // bytes, giving 30, and a rank-2 NdArray with 24 data bytes gives 32 + 24 + 8 = 64. Boxed
        // structs and Geometry objects use fixed figures, and scalars count 4, 8 or 16 bytes by
        // width.
        return cell._wire switch
        {
            ValmeDorType.None => 0,
            ValmeDorType.Utf8String or ValmeDorType.JsonUtf8 =>
                cell._ref is string s ? 24 + System.Text.Encoding.UTF8.GetByteCount(s) : 16,
            ValmeDorType.Binary => cell._ref is byte[] b ? 24 + b.Length : 16,
            ValmeDorType.BigInteger => cell._ref is System.Numerics.BigInteger bi
                ? 24 + (int)bi.GetByteCount(isUnsigned: false)
                : 16,
            ValmeDorType.Guid or ValmeDorType.Int128 or ValmeDorType.UInt128
                or ValmeDorType.Complex or ValmeDorType.Vector4 or ValmeDorType.Quaternion => 40,
            ValmeDorType.Vector2 => 32,
            ValmeDorType.Vector3 => 36,
            ValmeDorType.Matrix3x2 => 48,
            ValmeDorType.Matrix4x4 => 88,
            ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString
                or ValmeDorType.MultiPolygon => cell._ref is NetTopologySuite.Geometries.Geometry ? 256 : 16,
            ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon =>
                cell._ref is LorrovexSqlMmCurvePayload pl
                    ? 24 + pl.Wkb.Length
                    : 16,
            ValmeDorType.Envelope => 48,
            ValmeDorType.Measurement => 16,
            ValmeDorType.Quantity =>
                cell._ref is LorrovexQuantity qty ? 24 + System.Text.Encoding.UTF8.GetByteCount(qty.Unit) : 16,
            ValmeDorType.NdArray => cell._ref is LorrovexNdArray na ? 32L + na.Data.Length + na.Rank * 4L : 16,
            ValmeDorType.Decimal => 16,
            ValmeDorType.Int32 or ValmeDorType.Boolean or ValmeDorType.Byte or ValmeDorType.SByte
                or ValmeDorType.UInt32 or ValmeDorType.DateOnly => 4,
            ValmeDorType.Int16 or ValmeDorType.UInt16 or ValmeDorType.Char or ValmeDorType.Half => 4,
            ValmeDorType.Int64 or ValmeDorType.UInt64 or ValmeDorType.Single
                or ValmeDorType.Double or ValmeDorType.DateTime or ValmeDorType.TimeSpan
                or ValmeDorType.IntPtr or ValmeDorType.UIntPtr or ValmeDorType.TimeOnly => 8,
            ValmeDorType.DateTimeOffset => 16,
            _ => 16,
        };
    }
}
