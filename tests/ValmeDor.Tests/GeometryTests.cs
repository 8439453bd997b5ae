/*
 * Round-trips geometry cells through WKB and the slab row codec, and checks how curves are
 * densified. An NTS polygon with a hole goes to WKB, into a Geometry cell, through a one-column
 * row and back, and must keep its shape and SRID. SQL/MM circular and compound curves are built as
 * WKB, stored, decoded and densified into rings whose points and area are checked against the
 * circle. A hand-built ISO WKB with Z coordinates checks that the multi-point wire accepts 3D
 * input.
 */
using System.Buffers.Binary;
using NetTopologySuite.Geometries;
using Robotico.Result;
using ValmeDor;

namespace ValmeDor.Tests;

public class GeometryTests
{
    private static T Ok<T>(Result<T> r)
    {
        Assert.True(r.IsSuccess(out var value, out var error), error?.Code + ": " + error?.Message);
        return value;
    }

    /// <summary>
    /// Wraps the cell in a one-field type whose field uses the cell's own wire type at ordinal 0.
    /// It then encodes and decodes a single row body, so any cell can be checked against the codec.
    /// </summary>
    private static LorrovexCellValue ThroughCodec(LorrovexCellValue cell)
    {
        var type = new LorrovexTypeDescriptor(
            "g",
            1,
            [new LorrovexFieldDescriptor("g", cell.WireType, LorrovexFieldFlags.None, 0)]);
        byte[] body = Ok(LorrovexSlabV2Codec.TryEncodeRowBody(type, [cell]));
        return Ok(LorrovexSlabV2Codec.TryDecodeRowBody(type, body))[0];
    }

    [Fact]
    public void NtsGeometry_RoundTripsThroughWkbAndCodec_AndWrongWireIsRefused()
    {
        // SRID 4326 is set on the factory so the test can check that it survives WKB and the
        // codec.
        var gf = new GeometryFactory(new PrecisionModel(), 4326);
        // A 10 by 10 square with a triangular hole; the hole checks that interior rings survive
        // the round trip.
        Polygon polygon = gf.CreatePolygon(
            gf.CreateLinearRing([new(0, 0), new(10, 0), new(10, 10), new(0, 10), new(0, 0)]),
            [gf.CreateLinearRing([new(2, 2), new(4, 2), new(4, 4), new(2, 2)])]);

        byte[] wkb = Ok(LorrovexNtsGeometryWkb.TryWriteWkb(polygon));
        LorrovexCellValue cell = Ok(LorrovexCellValue.TryGeometryFromWkb(ValmeDorType.Geometry, wkb));
        Geometry back = ThroughCodec(cell).GetGeometry();

        Assert.True(polygon.EqualsExact(back));
        Assert.Equal(4326, back.SRID);
        Assert.Equal(polygon.Area, back.Area, 9);

        // A polygon is not a MultiPolygon.
        Assert.True(LorrovexCellValue.TryGeometryFromWkb(ValmeDorType.MultiPolygon, wkb).IsError(out _));
    }

    [Fact]
    public void SqlMmCurve_RoundTripsThroughCodec_AndDensifiesOntoTheArc()
    {
        // Half circle of radius 1 around (1, 0), through (1, 1), then a straight line back to the start.
        byte[] arc = Ok(LorrovexSqlMmCurveWkb.TryBuildCircularString([(0, 0), (1, 1), (2, 0)]));
        // The straight segment runs from the arc's end (2, 0) back to its start (0, 0), so the
        // compound curve is a closed path.
        byte[] line = SlabCodecTests.LineStringWkb((2, 0), (0, 0));
        LorrovexCellValue curve = Ok(LorrovexCellValue.TryCompoundCurve([arc, line]));

        LorrovexCellValue back = ThroughCodec(curve);
        Assert.Equal(curve, back);
        // Re-parsing the decoded curve WKB must give the same bytes, so TryCompoundCurveFromWkb
        // keeps the encoding unchanged.
        Assert.Equal(curve.GetCurveWkb().ToArray(), Ok(LorrovexCellValue.TryCompoundCurveFromWkb(back.GetCurveWkb().Span)).GetCurveWkb().ToArray());

        // Densifying yields a single LineString; it starts and ends at (0, 0) because the straight
        // segment closes the path, and (2, 0) must appear as the arc's end.
        Geometry dense = Ok(back.TryDensifyCurve(segmentsPerArc: 8));
        var path = Assert.IsType<LineString>(dense);
        Coordinate[] pts = path.Coordinates;
        Assert.True(pts.Length > 4, "the arc must be split into several segments");
        Assert.Equal(new Coordinate(0, 0), pts[0]);
        Assert.Equal(new Coordinate(0, 0), pts[^1]);
        Assert.Contains(pts, p => Math.Abs(p.X - 2) < 1e-9 && Math.Abs(p.Y) < 1e-9);
        for (var i = 0; i < pts.Length - 1; i++)
        {
            // Every point before the closing line lies on the circle, on the upper side.
            Assert.Equal(1.0, pts[i].Distance(new Coordinate(1, 0)), 9);
            Assert.True(pts[i].Y >= -1e-9);
        }

        // The closed path is the upper half of a disc of radius 1, so its area is π/2 ≈ 1.571. The
        // 0.05 tolerance allows for the area lost to chords.
        Assert.True(Math.Abs(new Polygon(new LinearRing(pts)).Area - (Math.PI / 2)) < 0.05);

        // A circular string with an even number of points is refused.
        Assert.True(LorrovexSqlMmCurveWkb.TryBuildCircularString([(0, 0), (1, 1), (2, 0), (3, 1)]).IsError(out _));
    }

    [Fact]
    public void SqlMmCurve_FullCircleRing_DensifiesToTheDisc()
    {
        // An arc that ends where it starts is a full circle; (2, 0) is the far end of its diameter.
        byte[] circle = Ok(LorrovexSqlMmCurveWkb.TryBuildCircularString([(0, 0), (2, 0), (0, 0)]));
        // A circle through (0, 0) with (2, 0) at the opposite end has radius 1 and centre (1, 0),
        // so its disc area is π ≈ 3.1416.
        LorrovexCellValue polygon = Ok(LorrovexCellValue.TryCurvePolygon([circle]));

        Geometry dense = Ok(polygon.TryDensifyCurve(segmentsPerArc: 32));
        Assert.True(Math.Abs(dense.Area - Math.PI) < 0.05);
    }

    [Fact]
    public void IsoWkbWithZ_IsAcceptedForItsMultiWire()
    {
        // ISO MultiPoint Z (type 1004) holding one Point Z (type 1001).
        var wkb = new byte[38];
        // Layout: byte 0 is byte order 1, bytes 1-4 hold type 1004, and bytes 5-8 hold count 1.
        // The nested point has its order at byte 9, type 1001 at bytes 10-13, and X, Y, Z = 1, 2,
        // 3 in bytes 14-37. That makes 1+4+4+1+4+24 = 38 bytes.
        wkb[0] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(1), 1004);
        BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(5), 1);
        wkb[9] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(wkb.AsSpan(10), 1001);
        BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(14), 1);
        BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(22), 2);
        BinaryPrimitives.WriteDoubleLittleEndian(wkb.AsSpan(30), 3);

        // Ok fails the test unless the MultiPoint wire accepts this Z input; the returned cell is
        // not inspected.
        Ok(LorrovexCellValue.TryGeometryFromWkb(ValmeDorType.MultiPoint, wkb));
    }
}
