/*
 * Tests LorrovexSlabV2Codec row bodies and primary keys, and ValmeDorTypeCatalog names and sizes.
 * A helper builds one cell of each of the 47 wire types, in wire-value order. One test round-trips
 * a row of these cells as required and nullable columns and checks the codec's length functions.
 * Others expect error codes for a wrong wire, a null in a required column, a truncated body and
 * bad primary key declarations. The catalog test checks that canonical names parse both ways and
 * that fixed sizes match real encodings.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Numerics;
using NetTopologySuite.Geometries;
using Robotico.Result;
using ValmeDor;

namespace ValmeDor.Tests;

public class SlabCodecTests
{
    /// <summary>
    /// Builds a little-endian 2D LineString WKB. Byte 0 is byte order 1, bytes 1-4 hold geometry
    /// type 2, and bytes 5-8 hold the point count. Each point then takes 16 bytes, X then Y as
    /// doubles, so two points give 9 + 32 = 41 bytes.
    /// </summary>
    internal static byte[] LineStringWkb(params (double X, double Y)[] points)
    {
        var bytes = new byte[9 + (points.Length * 16)];
        bytes[0] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(1), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(5), (uint)points.Length);
        for (var i = 0; i < points.Length; i++)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(9 + (i * 16)), points[i].X);
            BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(17 + (i * 16)), points[i].Y);
        }

        return bytes;
    }

    private static T Ok<T>(Result<T> r)
    {
        Assert.True(r.IsSuccess(out var value, out var error), error?.Code + ": " + error?.Message);
        return value;
    }

    /// <summary>
    /// The order is load-bearing: item i must have wire value i + 1. The round-trip test asserts
    /// this, and the catalog test picks cells by WireValue - 1, so a cell placed out of wire order
    /// breaks both tests.
    /// </summary>
    private static List<LorrovexCellValue> OneCellOfEveryWireType()
    {
        var gf = new GeometryFactory();
        // The arc and the closing line form a closed compound curve, reused for the CompoundCurve
        // cell and as the ring of the CurvePolygon cell.
        byte[] arc = Ok(LorrovexSqlMmCurveWkb.TryBuildCircularString([(0, 0), (1, 1), (2, 0)]));
        byte[] closingLine = LineStringWkb((2, 0), (0, 0));
        // Holds the four doubles 0.5, 1.5, 2.5 and 3.5 in little-endian order: 32 bytes of data
        // for the 2 by 2 Double NdArray.
        var nd = new byte[4 * 8];
        for (var i = 0; i < 4; i++)
            BinaryPrimitives.WriteDoubleLittleEndian(nd.AsSpan(i * 8), i + 0.5);

        var cells = new List<LorrovexCellValue>
        {
            LorrovexCellValue.Int32(-42),
            LorrovexCellValue.Utf8String("héllo wörld"),
            LorrovexCellValue.Boolean(true),
            LorrovexCellValue.Byte(200),
            LorrovexCellValue.SByte(-100),
            LorrovexCellValue.Int16(-30000),
            LorrovexCellValue.UInt16(60000),
            LorrovexCellValue.UInt32(4_000_000_000),
            LorrovexCellValue.Int64(long.MinValue + 7),
            LorrovexCellValue.UInt64(ulong.MaxValue - 3),
            LorrovexCellValue.Single(-1.25f),
            LorrovexCellValue.Double(Math.PI),
            LorrovexCellValue.Decimal(-12345.6789m),
            LorrovexCellValue.Char('ß'),
            LorrovexCellValue.Binary([0, 1, 2, 255]),
            LorrovexCellValue.Guid(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e")),
            LorrovexCellValue.DateTime(new DateTime(2024, 2, 29, 13, 14, 15, DateTimeKind.Utc)),
            LorrovexCellValue.DateTimeOffset(new DateTimeOffset(2024, 2, 29, 13, 14, 15, TimeSpan.FromHours(-5))),
            LorrovexCellValue.TimeSpan(TimeSpan.FromMilliseconds(-1234567)),
            LorrovexCellValue.IntPtr(-77),
            LorrovexCellValue.UIntPtr(77),
            LorrovexCellValue.JsonUtf8("{\"a\":[1,2]}"),
            LorrovexCellValue.DateOnly(new DateOnly(1999, 12, 31)),
            LorrovexCellValue.TimeOnly(new TimeOnly(23, 59, 58, 999)),
            LorrovexCellValue.Half((Half)1.5),
            LorrovexCellValue.Int128(Int128.MinValue + 1),
            LorrovexCellValue.UInt128(UInt128.MaxValue - 1),
            LorrovexCellValue.BigInteger(BigInteger.Parse("-123456789012345678901234567890")),
            LorrovexCellValue.Complex(new Complex(1.5, -2.5)),
            LorrovexCellValue.Vector2(new Vector2(1, 2)),
            LorrovexCellValue.Vector3(new Vector3(1, 2, 3)),
            LorrovexCellValue.Vector4(new Vector4(1, 2, 3, 4)),
            LorrovexCellValue.Matrix3x2(new Matrix3x2(1, 2, 3, 4, 5, 6)),
            LorrovexCellValue.Matrix4x4(new Matrix4x4(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16)),
            LorrovexCellValue.Quaternion(new Quaternion(1, 2, 3, 4)),
            LorrovexCellValueGeometry.Geometry(gf.CreatePolygon([new(0, 0), new(4, 0), new(4, 3), new(0, 0)])),
            LorrovexCellValue.Envelope(new LorrovexEnvelope(-1, 1, -2, 2)),
            LorrovexCellValueGeometry.MultiPoint(gf.CreateMultiPointFromCoords([new(1, 1), new(2, 2)])),
            LorrovexCellValueGeometry.MultiLineString(gf.CreateMultiLineString([gf.CreateLineString([new(0, 0), new(1, 1)])])),
            LorrovexCellValueGeometry.MultiPolygon(gf.CreateMultiPolygon([gf.CreatePolygon([new(0, 0), new(1, 0), new(1, 1), new(0, 0)])])),
            LorrovexCellValue.CircularString([(0, 0), (1, 1), (2, 0)]),
            Ok(LorrovexCellValue.TryCompoundCurve([arc, closingLine])),
            Ok(LorrovexCellValue.TryCurvePolygon([Ok(LorrovexSqlMmCurveWkb.TryBuildCompoundCurve([arc, closingLine]))])),
            LorrovexCellValue.Measurement(9.81, 0.02),
            LorrovexCellValue.Quantity(12.5, "kg"),
            Ok(LorrovexCellValue.TryNdArray(LorrovexNdArrayElementKind.Double, [2, 2], nd)),
            LorrovexCellValue.SiUnit(3.0, -2, 1, 1, 0, 0, 0, 0),
        };
        return cells;
    }

    [Fact]
    public void RowOfEveryCellType_RoundTripsThroughSlabCodec()
    {
        List<LorrovexCellValue> cells = OneCellOfEveryWireType();
        // The count and the loop together pin both the number of wire types and their order in the
        // list.
        Assert.Equal(47, cells.Count);
        for (var i = 0; i < cells.Count; i++)
            Assert.Equal((ValmeDorType)(i + 1), cells[i].WireType);

        // The same wire types again as nullable columns: one NULL, one present value each.
        var fields = ImmutableArray.CreateBuilder<LorrovexFieldDescriptor>();
        var row = ImmutableArray.CreateBuilder<LorrovexCellValue>();
        // The first block holds required columns, with column 0 as the primary key. Each ordinal
        // comes from fields.Count, so ordinals run 0 to 93 across both blocks without a gap.
        for (var i = 0; i < cells.Count; i++)
        {
            LorrovexFieldFlags flags = i == 0 ? LorrovexFieldFlags.PrimaryKey : LorrovexFieldFlags.None;
            fields.Add(new LorrovexFieldDescriptor("c" + i, cells[i].WireType, flags, (ushort)fields.Count));
            row.Add(cells[i]);
        }

        // Index parity picks the value: even i stores NullOf that wire type, odd i repeats the
        // required cell. So n0 (Int32) is null and n1 (Utf8String) holds "héllo wörld".
        for (var i = 0; i < cells.Count; i++)
        {
            fields.Add(new LorrovexFieldDescriptor("n" + i, cells[i].WireType, LorrovexFieldFlags.Nullable, (ushort)fields.Count));
            row.Add(i % 2 == 0 ? LorrovexCellValue.NullOf(cells[i].WireType) : cells[i]);
        }

        var type = new LorrovexTypeDescriptor("every_type", 1, fields.ToImmutable());
        ImmutableArray<LorrovexCellValue> input = row.ToImmutable();

        byte[] body = Ok(LorrovexSlabV2Codec.TryEncodeRowBody(type, input));
        // The body length must match TryComputeEncodedRowBodyByteLength exactly and must not
        // exceed TryComputeMaxRowBodyByteLength for the type.
        Assert.Equal(Ok(LorrovexSlabV2Codec.TryComputeEncodedRowBodyByteLength(type, input)), body.Length);
        Assert.True(body.Length <= LorrovexSlabV2Codec.TryComputeMaxRowBodyByteLength(type));

        ImmutableArray<LorrovexCellValue> decoded = Ok(LorrovexSlabV2Codec.TryDecodeRowBody(type, body));
        Assert.Equal(input.Length, decoded.Length);
        // Every column is compared with Equals, null cells included. The failure message names the
        // column and its wire type.
        for (var i = 0; i < input.Length; i++)
            Assert.True(input[i].Equals(decoded[i]), $"column {fields[i].NameUtf8} ({fields[i].WireType}) differs after decode");

        // Spot checks use typed getters at known list positions: 28 is the Complex cell and 44 the
        // Quantity cell.
        Assert.Equal(-42, decoded[0].GetInt32());
        Assert.Equal("héllo wörld", decoded[1].GetUtf8String());
        Assert.Equal(new Complex(1.5, -2.5), decoded[28].GetComplex());
        Assert.Equal(new LorrovexQuantity(12.5, "kg"), decoded[44].GetQuantity());

        // The primary key of the row encodes from the PrimaryKey column alone.
        Assert.Equal(
            Ok(LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(type, input[0])),
            Ok(LorrovexSlabV2Codec.TryEncodePrimaryKey(type, input)));
    }

    [Fact]
    public void Codec_RefusesMismatchedCellAndNullInRequiredColumn()
    {
        // One required Int32 column flagged as primary key, at ordinal 0.
        var type = new LorrovexTypeDescriptor(
            "t",
            1,
            [new LorrovexFieldDescriptor("id", ValmeDorType.Int32, LorrovexFieldFlags.PrimaryKey, 0)]);

        // An Int64 cell in the Int32 column fails with MDB_WIRE_MISMATCH before any bytes are
        // returned.
        Result<byte[]> wrongWire = LorrovexSlabV2Codec.TryEncodeRowBody(type, [LorrovexCellValue.Int64(1)]);
        Assert.True(wrongWire.IsError(out var e1));
        Assert.Equal("MDB_WIRE_MISMATCH", e1.Code);

        // NullOf(Int32) matches the column's wire type but is refused with MDB_NULL, because the
        // column lacks the Nullable flag.
        Result<byte[]> nullInRequired = LorrovexSlabV2Codec.TryEncodeRowBody(type, [LorrovexCellValue.NullOf(ValmeDorType.Int32)]);
        Assert.True(nullInRequired.IsError(out var e2));
        Assert.Equal("MDB_NULL", e2.Code);

        // A body cut short does not decode.
        byte[] body = Ok(LorrovexSlabV2Codec.TryEncodeRowBody(type, [LorrovexCellValue.Int32(7)]));
        // Dropping the last byte of a valid body must make decoding fail.
        Assert.True(LorrovexSlabV2Codec.TryDecodeRowBody(type, body.AsSpan(0, body.Length - 1)).IsError(out _));
    }

    [Fact]
    public void TypeCatalog_NamesRoundTripAndFixedSizesMatchTheCodec()
    {
        // AllSupported lists wire values 1 through 47 in order, with no gaps and no extras.
        Assert.Equal(Enumerable.Range(1, 47).Select(i => (ValmeDorType)i), ValmeDorTypeCatalog.AllSupported.Select(i => i.WireType));
        List<LorrovexCellValue> cells = OneCellOfEveryWireType();
        foreach (ValmeDorTypeInfo info in ValmeDorTypeCatalog.AllSupported)
        {
            // Each canonical name must parse back to its wire type, and ToCanonicalName must give
            // that same name again.
            Assert.True(ValmeDorTypeCatalog.TryParseCanonical(info.CanonicalName, out ValmeDorType parsed));
            Assert.Equal((info.WireType, info.CanonicalName), (parsed, ValmeDorTypeCatalog.ToCanonicalName(info.WireType)));
            var type = new LorrovexTypeDescriptor("one", 1, [new("c", info.WireType, LorrovexFieldFlags.PrimaryKey, 0)]);
            // For a type with FixedPayloadBytes, a one-column required row body has exactly that
            // length, so the body carries no bytes beyond the payload.
            if (info.FixedPayloadBytes is { } size)
                Assert.Equal(size, Ok(LorrovexSlabV2Codec.TryEncodeRowBody(type, [cells[info.WireValue - 1]])).Length);
        }

        // The entries the build mends renamed.
        Assert.True(ValmeDorTypeCatalog.TryParseCanonical("string", out ValmeDorType text));
        Assert.True(ValmeDorTypeCatalog.TryParseCanonical("binary", out ValmeDorType bytes));
        Assert.Equal((ValmeDorType.Utf8String, ValmeDorType.Binary), (text, bytes));
        // Parsing is case-sensitive: "String" fails where "string" succeeds.
        Assert.False(ValmeDorTypeCatalog.TryParseCanonical("String", out _));
    }

    [Fact]
    public void PrimaryKey_IsTheOneFlaggedFieldWhateverItsOrdinal()
    {
        const LorrovexFieldFlags Pk = LorrovexFieldFlags.PrimaryKey, No = LorrovexFieldFlags.None;
        // Builds two fields with flags chosen per call: Int32 "n" at ordinal 0 and Utf8String "id"
        // at ordinal 1.
        static LorrovexTypeDescriptor Type(LorrovexFieldFlags first, LorrovexFieldFlags second) => new("t", 1,
            [new("n", ValmeDorType.Int32, first, 0), new("id", ValmeDorType.Utf8String, second, 1)]);
        ImmutableArray<LorrovexCellValue> row = [LorrovexCellValue.Int32(5), LorrovexCellValue.Utf8String("k")];

        // With the flag on the second field, the key is bytes 1, 0, 0, 0 followed by 'k': only the
        // string column, whose one-byte length reads as a little-endian 32-bit count. The Int32
        // value 5 is left out.
        Assert.Equal([1, 0, 0, 0, (byte)'k'], Ok(LorrovexSlabV2Codec.TryEncodePrimaryKey(Type(No, Pk), row)));
        // A type with no flagged field yields MDB_SCHEMA_PK with the exact message checked below.
        Assert.True(LorrovexSlabV2Codec.TryEncodePrimaryKey(Type(No, No), row).IsError(out var none));
        Assert.Equal(("MDB_SCHEMA_PK", "No primary key field (LorrovexFieldFlags.PrimaryKey) declared."), (none.Code, none.Message));
        // Two flagged fields are refused even by TryEncodePrimaryKeyValue, which is given only one
        // cell.
        Assert.True(LorrovexSlabV2Codec.TryEncodePrimaryKeyValue(Type(Pk, Pk), row[0]).IsError(out var two));
        Assert.Equal(("MDB_SCHEMA_PK", "Multiple primary key fields are not supported."), (two.Code, two.Message));
    }
}
