/*
 * Produces deterministic sample cell values for each codec-supported wire type from a row index,
 * so the same index always yields the same value. AllSupported lists the wire types that Create
 * accepts, after a filter on codec support. For wire types stored as SQLite BLOBs,
 * CreateSqlitePeerBlob first builds the cell with Create and then reads its components back into
 * raw bytes. Numeric parts are written as little-endian IEEE bits and shapes as WKB.
 * RecommendedBenchmarkRowCount and UsesSqliteBlobAffinity are plain lookup tables keyed by wire
 * type.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using Robotico.Result;

namespace TalreVio;

/// <summary>Representative CLR values for roundtrip tests and benchmarks (all SlabV2 wire types).</summary>
public static class ValmeDorTypeSampleFactory
{
    /// <summary>
    /// Evaluated once, on first access. It keeps the order that Enum.GetValues returns and drops
    /// None and every wire the SlabV2 codec rejects, which is the same test Create applies.
    /// </summary>
    private static readonly Lazy<ImmutableArray<ValmeDorType>> AllSupportedLazy = new(() =>
    {
        var values = Enum.GetValues<ValmeDorType>();
        var builder = ImmutableArray.CreateBuilder<ValmeDorType>();
        foreach (var wire in values)
        {
            if (wire == ValmeDorType.None || !LorrovexSlabV2Codec.IsSupportedWireType(wire))
                continue;
            builder.Add(wire);
        }

        return builder.ToImmutable();
    });

    /// <summary>Codec-supported wires (excludes <see cref="ValmeDorType.None"/>).</summary>
    public static IReadOnlyList<ValmeDorType> AllSupported => AllSupportedLazy.Value;

    /// <summary>
    /// Does not check codec support: None, and any wire not listed, fall through to 8000.
    /// </summary>
    public static int RecommendedBenchmarkRowCount(ValmeDorType wire) =>
        wire switch
        {
            ValmeDorType.Binary => 6000,
            ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString or ValmeDorType.MultiPolygon or ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon or ValmeDorType.NdArray => 2000,
            ValmeDorType.Matrix3x2 or ValmeDorType.Matrix4x4 => 4000,
            _ => 8000,
        };

    /// <summary>
    /// The wires that return true here are the only ones CreateSqlitePeerBlob accepts. Every other
    /// value, including None, returns false.
    /// </summary>
    public static bool UsesSqliteBlobAffinity(ValmeDorType wire) =>
        wire switch
        {
            ValmeDorType.Binary or ValmeDorType.Guid or ValmeDorType.Vector2 or ValmeDorType.Vector3 or ValmeDorType.Vector4 or ValmeDorType.Quaternion or ValmeDorType.Matrix3x2 or ValmeDorType.Matrix4x4 or ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString or ValmeDorType.MultiPolygon or ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon or ValmeDorType.Envelope or ValmeDorType.Measurement or ValmeDorType.Quantity or ValmeDorType.NdArray => true,
            _ => false,
        };

    public static LorrovexCellValue Create(ValmeDorType wire, int rowIndex)
    {
        // Unsupported wires are rejected here, before the switch. The switch's final arm is
        // reached only by a supported wire that has no arm of its own.
        if (wire == ValmeDorType.None || !LorrovexSlabV2Codec.IsSupportedWireType(wire))
            throw new ArgumentOutOfRangeException(nameof(wire), wire, "Wire type is not SlabV2-supported.");

        // Worked values for rowIndex 3: Boolean is false because (3 & 1) is 1; SByte is (3 % 127)
        // + 1 = 4; Char is 'D'; Utf8String is "sensor-000003-payload"; Single is 0.75. For
        // rowIndex 300, Byte is 300 & 0xFF = 44. TimeSpan and TimeOnly use rowIndex * 10,000
        // ticks, which is rowIndex milliseconds. DateTime adds rowIndex minutes to the Unix epoch.
        // Int128 and UInt128 put rowIndex in the low 64 bits and zero in the high 64 bits.
        return wire switch
        {
            ValmeDorType.Int32 => LorrovexCellValue.Int32(rowIndex),
            ValmeDorType.Int64 => LorrovexCellValue.Int64(rowIndex),
            ValmeDorType.UInt32 => LorrovexCellValue.UInt32((uint)rowIndex),
            ValmeDorType.UInt64 => LorrovexCellValue.UInt64((ulong)rowIndex),
            ValmeDorType.Boolean => LorrovexCellValue.Boolean((rowIndex & 1) == 0),
            ValmeDorType.Byte => LorrovexCellValue.Byte((byte)(rowIndex & 0xFF)),
            ValmeDorType.SByte => LorrovexCellValue.SByte((sbyte)((rowIndex % 127) + 1)),
            ValmeDorType.Int16 => LorrovexCellValue.Int16((short)rowIndex),
            ValmeDorType.UInt16 => LorrovexCellValue.UInt16((ushort)(rowIndex & 0xFFFF)),
            ValmeDorType.Single => LorrovexCellValue.Single(rowIndex * 0.25f),
            ValmeDorType.Double => LorrovexCellValue.Double(rowIndex * 0.1),
            ValmeDorType.Decimal => LorrovexCellValue.Decimal(rowIndex / (decimal)10),
            ValmeDorType.Char => LorrovexCellValue.Char((char)('A' + (rowIndex % 26))),
            ValmeDorType.Utf8String => LorrovexCellValue.Utf8String($"sensor-{rowIndex:000000}-payload"),
            ValmeDorType.JsonUtf8 => LorrovexCellValue.JsonUtf8(string.Create(CultureInfo.InvariantCulture, $"{{\"sensor\":{rowIndex}}}")),
            ValmeDorType.Binary => LorrovexCellValue.Binary(BinaryPayload(rowIndex)),
            ValmeDorType.Guid => LorrovexCellValue.Guid(GuidForRow(rowIndex)),
            ValmeDorType.DateTime => LorrovexCellValue.DateTime(DateTime.UnixEpoch.AddMinutes(rowIndex)),
            ValmeDorType.DateTimeOffset => LorrovexCellValue.DateTimeOffset(new DateTimeOffset(2024, 6, 1, 0, 0, 0, TimeSpan.Zero).AddMinutes(rowIndex)),
            ValmeDorType.TimeSpan => LorrovexCellValue.TimeSpan(TimeSpan.FromTicks(rowIndex * 10_000L)),
            ValmeDorType.DateOnly => LorrovexCellValue.DateOnly(DateOnly.FromDayNumber(730_000 + rowIndex)),
            ValmeDorType.TimeOnly => LorrovexCellValue.TimeOnly(new TimeOnly(rowIndex * 10_000L)),
            ValmeDorType.Half => LorrovexCellValue.Half((Half)(rowIndex * 0.25f)),
            ValmeDorType.Int128 => LorrovexCellValue.Int128(new Int128(0, (ulong)rowIndex)),
            ValmeDorType.UInt128 => LorrovexCellValue.UInt128(new UInt128(0, (ulong)rowIndex)),
            ValmeDorType.BigInteger => LorrovexCellValue.BigInteger(new BigInteger(rowIndex)),
            ValmeDorType.Complex => LorrovexCellValue.Complex(new Complex(rowIndex * 0.1, rowIndex * -0.05)),
            ValmeDorType.Vector2 => LorrovexCellValue.Vector2(new System.Numerics.Vector2(rowIndex, rowIndex * 0.5f)),
            ValmeDorType.Vector3 => LorrovexCellValue.Vector3(new System.Numerics.Vector3(rowIndex, rowIndex * 0.5f, rowIndex * 0.25f)),
            ValmeDorType.Vector4 => LorrovexCellValue.Vector4(new System.Numerics.Vector4(rowIndex, 1f, 2f, 3f)),
            ValmeDorType.Matrix3x2 => LorrovexCellValue.Matrix3x2(new System.Numerics.Matrix3x2(1f, 0f, 0f, 1f, rowIndex, 0f)),
            ValmeDorType.Matrix4x4 => LorrovexCellValue.Matrix4x4(Matrix4x4.CreateTranslation(rowIndex, 0f, 0f)),
            ValmeDorType.Quaternion => LorrovexCellValue.Quaternion(System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitY, rowIndex * 0.01f)),
            ValmeDorType.Geometry => LorrovexCellValueGeometry.Geometry(NtsGeometryServices.Instance.CreateGeometryFactory(srid: 4326).CreatePoint(new Coordinate(rowIndex, rowIndex * 0.5))),
            ValmeDorType.Envelope => LorrovexCellValueGeometry.Envelope(new Envelope(rowIndex, rowIndex + 1, 0, 1)),
            ValmeDorType.MultiPoint => BuildMultiPoint(rowIndex),
            ValmeDorType.MultiLineString => BuildMultiLineString(rowIndex),
            ValmeDorType.MultiPolygon => BuildMultiPolygon(),
            ValmeDorType.CircularString => LorrovexCellValue.CircularString([(0d, 0d), (rowIndex + 1, 1d), (1d, 0d)]),
            ValmeDorType.CompoundCurve => BuildCompoundCurve(rowIndex),
            ValmeDorType.CurvePolygon => BuildCurvePolygon(rowIndex),
            ValmeDorType.Measurement => LorrovexCellValue.Measurement(rowIndex * 0.1, 0.01),
            ValmeDorType.Quantity => LorrovexCellValue.Quantity(rowIndex * 0.5, "m"),
            ValmeDorType.NdArray => BuildNdArray(rowIndex),
            ValmeDorType.IntPtr => LorrovexCellValue.IntPtr(rowIndex),
            ValmeDorType.UIntPtr => LorrovexCellValue.UIntPtr((nuint)rowIndex),
            _ => throw new ArgumentOutOfRangeException(nameof(wire), wire, "Unhandled wire type."),
        };
    }

    public static byte[] CreateSqlitePeerBlob(ValmeDorType wire, int rowIndex)
    {
        // This guard limits the method to BLOB wires. The Create call below then also checks codec
        // support.
        if (!UsesSqliteBlobAffinity(wire))
            throw new ArgumentOutOfRangeException(nameof(wire), wire, "Wire does not use SQLite BLOB affinity.");

        // The typed components are read back from the built cell, so the bytes follow the stored
        // value. Binary and Guid are instead recomputed from rowIndex by the same helpers Create
        // uses. GuidForRow builds the Guid from a byte span, and ToByteArray returns those same 16
        // bytes.
        var cell = Create(wire, rowIndex);
        // Byte sizes: Vector2 gives 8, Vector3 12, Vector4 and Quaternion 16 (in X, Y, Z, W
        // order), Matrix3x2 24 and Matrix4x4 64. Quantity is UTF-8 text "value|unit" in invariant
        // culture, for example "1.5|m" for rowIndex 3. NdArray and curve wires copy the cell's
        // stored bytes.
        return wire switch
        {
            ValmeDorType.Binary => BinaryPayload(rowIndex),
            ValmeDorType.Guid => GuidForRow(rowIndex).ToByteArray(),
            ValmeDorType.Vector2 => FloatsToBytes(cell.GetVector2().X, cell.GetVector2().Y),
            ValmeDorType.Vector3 => FloatsToBytes(cell.GetVector3().X, cell.GetVector3().Y, cell.GetVector3().Z),
            ValmeDorType.Vector4 => FloatsToBytes(cell.GetVector4().X, cell.GetVector4().Y, cell.GetVector4().Z, cell.GetVector4().W),
            ValmeDorType.Quaternion => FloatsToBytes(cell.GetQuaternion().X, cell.GetQuaternion().Y, cell.GetQuaternion().Z, cell.GetQuaternion().W),
            ValmeDorType.Matrix3x2 => EncodeMatrix3x2(cell.GetMatrix3x2()),
            ValmeDorType.Matrix4x4 => EncodeMatrix4x4(cell.GetMatrix4x4()),
            ValmeDorType.Measurement => EncodeMeasurement(cell.GetMeasurement()),
            ValmeDorType.Quantity => Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{cell.GetQuantity().Value}|{cell.GetQuantity().Unit}")),
            ValmeDorType.NdArray => cell.GetNdArray().Data.ToArray(),
            ValmeDorType.Envelope => EncodeEnvelope(cell.GetNtsEnvelope()),
            ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon => cell.GetCurveWkb().ToArray(),
            ValmeDorType.Geometry or ValmeDorType.MultiPoint or ValmeDorType.MultiLineString or ValmeDorType.MultiPolygon => EncodeGeometryWkb(cell),
            _ => throw new ArgumentOutOfRangeException(nameof(wire), wire, "Unhandled BLOB peer wire."),
        };
    }

    private static byte[] EncodeGeometryWkb(LorrovexCellValue cell)
    {
        // The getter is chosen by the cell's own wire type. Plain Geometry falls through to
        // GetGeometry.
        var geometry = cell.WireType switch
        {
            ValmeDorType.MultiPoint => cell.GetMultiPoint(),
            ValmeDorType.MultiLineString => cell.GetMultiLineString(),
            ValmeDorType.MultiPolygon => cell.GetMultiPolygon(),
            _ => cell.GetGeometry(),
        };

        var wkb = LorrovexNtsGeometryWkb.TryWriteWkb(geometry);
        // A failed Result becomes an InvalidOperationException. It uses the error's message, or a
        // fixed text when there is no error object.
        return wkb.IsSuccess(out var bytes, out var error)
            ? bytes
            : throw new InvalidOperationException(error?.Message ?? "WKB encode failed.");
    }

    private static byte[] EncodeMeasurement(LorrovexMeasurement m)
    {
        // Layout: the bits of Value at offset 0, then the bits of Sigma at offset 8. For rowIndex
        // 2 these are 0.2 and 0.01.
        var buffer = new byte[16];
        BinaryPrimitives.WriteInt64LittleEndian(buffer, BitConverter.DoubleToInt64Bits(m.Value));
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8), BitConverter.DoubleToInt64Bits(m.Sigma));
        return buffer;
    }

    private static byte[] EncodeEnvelope(Envelope e)
    {
        // Layout: MinX, MaxX, MinY, MaxY at offsets 0, 8, 16 and 24, each as little-endian double
        // bits. This is the same x1, x2, y1, y2 order that Create passes to the Envelope
        // constructor.
        var buffer = new byte[32];
        BinaryPrimitives.WriteInt64LittleEndian(buffer, BitConverter.DoubleToInt64Bits(e.MinX));
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8), BitConverter.DoubleToInt64Bits(e.MaxX));
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(16), BitConverter.DoubleToInt64Bits(e.MinY));
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(24), BitConverter.DoubleToInt64Bits(e.MaxY));
        return buffer;
    }

    /// <summary>
    /// Row-major order M11, M12, M21, M22, M31, M32. M31 carries rowIndex, the translation set in
    /// Create.
    /// </summary>
    private static byte[] EncodeMatrix3x2(System.Numerics.Matrix3x2 m) =>
        FloatsToBytes(m.M11, m.M12, m.M21, m.M22, m.M31, m.M32);

    private static byte[] EncodeMatrix4x4(Matrix4x4 m) =>
        FloatsToBytes(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

    private static byte[] FloatsToBytes(params float[] values)
    {
        // Each float takes four bytes at offset i * 4. Writing the raw bits through a
        // little-endian int write makes the bytes independent of host byte order.
        var buffer = new byte[values.Length * sizeof(float)];
        for (var i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(i * sizeof(float)), BitConverter.SingleToInt32Bits(values[i]));
        return buffer;
    }

    private static LorrovexCellValue BuildMultiPoint(int rowIndex)
    {
        var factory = NtsGeometryServices.Instance.CreateGeometryFactory(srid: 4326);
        // A single point at (rowIndex, 0) with SRID 4326.
        var mp = factory.CreateMultiPoint([factory.CreatePoint(new Coordinate(rowIndex, 0))]);
        return LorrovexCellValueGeometry.MultiPoint(mp);
    }

    private static LorrovexCellValue BuildMultiLineString(int rowIndex)
    {
        var factory = NtsGeometryServices.Instance.CreateGeometryFactory(srid: 4326);
        // One two-point line from (0, 0) to (rowIndex, 1). Its end point differs from its start
        // point even when rowIndex is 0.
        var ls = factory.CreateLineString([new Coordinate(0, 0), new Coordinate(rowIndex, 1)]);
        var m = factory.CreateMultiLineString([ls]);
        return LorrovexCellValueGeometry.MultiLineString(m);
    }

    private static LorrovexCellValue BuildMultiPolygon()
    {
        var factory = NtsGeometryServices.Instance.CreateGeometryFactory(srid: 4326);
        // A closed unit square: the first and last coordinates match, as a linear ring requires.
        // The polygon is the same for every row.
        var ring = factory.CreateLinearRing([
            new Coordinate(0, 0),
            new Coordinate(1, 0),
            new Coordinate(1, 1),
            new Coordinate(0, 1),
            new Coordinate(0, 0),
        ]);
        var poly = factory.CreatePolygon(ring);
        var mp = factory.CreateMultiPolygon([poly]);
        return LorrovexCellValueGeometry.MultiPolygon(mp);
    }

    private static LorrovexCellValue BuildCompoundCurve(int rowIndex)
    {
        // The first arc ends at (1, 0), where the second arc starts. The second arc then returns
        // to (0, 0), so the two parts join end to end.
        var part1 = LorrovexSqlMmCurveWkb.TryBuildCircularString([
            (0, 0),
            (1 + rowIndex, 1),
            (1, 0),
        ]);
        var part2 = LorrovexSqlMmCurveWkb.TryBuildCircularString([
            (1, 0),
            (0.5, -0.5),
            (0, 0),
        ]);
        // Any failed part build stops the sample with an exception and no partial value.
        if (!part1.IsSuccess(out var p1, out _) || !part2.IsSuccess(out var p2, out _))
            throw new InvalidOperationException("Sample CircularString build failed.");

        var compound = LorrovexCellValue.TryCompoundCurve([p1, p2]);
        return compound.IsSuccess(out var cell, out var error)
            ? cell
            : throw new InvalidOperationException(error?.Message ?? "CompoundCurve sample failed.");
    }

    private static LorrovexCellValue BuildCurvePolygon(int rowIndex)
    {
        // The side cycles through 2, 3, 4 as the row advances. For example, rowIndex 4 gives 2 + 1
        // = 3.
        var side = 2 + rowIndex % 3;
        // Five points with the first equal to the last close the ring as two arcs that share the
        // middle point.
        var ring = LorrovexSqlMmCurveWkb.TryBuildCircularString([
            (0, 0),
            (side, 0),
            (side, side),
            (0, side),
            (0, 0),
        ]);
        if (!ring.IsSuccess(out var ringBytes, out _))
            throw new InvalidOperationException("Sample ring build failed.");

        var curvePolygon = LorrovexCellValue.TryCurvePolygon([ringBytes]);
        return curvePolygon.IsSuccess(out var cell, out var error)
            ? cell
            : throw new InvalidOperationException(error?.Message ?? "CurvePolygon sample failed.");
    }

    private static LorrovexCellValue BuildNdArray(int rowIndex)
    {
        // The four little-endian bytes of rowIndex. For example, 258 gives [2, 1, 0, 0].
        var data = new byte[] { (byte)(rowIndex & 0xFF), (byte)((rowIndex >> 8) & 0xFF), (byte)((rowIndex >> 16) & 0xFF), (byte)((rowIndex >> 24) & 0xFF) };
        // A 2×2 shape holds four Byte elements, which matches the four data bytes.
        var array = LorrovexCellValue.TryNdArray(LorrovexNdArrayElementKind.Byte, [2, 2], data);
        return array.IsSuccess(out var cell, out var error)
            ? cell
            : throw new InvalidOperationException(error?.Message ?? "NdArray sample failed.");
    }

    private static Guid GuidForRow(int rowIndex)
    {
        // Bytes 0–3 hold rowIndex, bytes 4–7 hold its bitwise complement, and bytes 8–15 are zero.
        // For row 1 that is 01 00 00 00, FE FF FF FF, then zeros.
        Span<byte> bytes = stackalloc byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, rowIndex);
        BinaryPrimitives.WriteInt32LittleEndian(bytes[4..], ~rowIndex);
        bytes[8..].Clear();
        return new Guid(bytes);
    }

    private static byte[] BinaryPayload(int rowIndex)
    {
        // A fixed 64 bytes. Bytes 0–3 hold rowIndex and bytes 4–7 its complement, both
        // little-endian. Each later byte i is (rowIndex + i) & 0xFF, so for row 250, byte 8 is 258
        // & 0xFF = 2.
        var buffer = new byte[64];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, rowIndex);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), ~rowIndex);
        for (var i = 8; i < buffer.Length; i++)
            buffer[i] = (byte)((rowIndex + i) & 0xFF);
        return buffer;
    }
}
