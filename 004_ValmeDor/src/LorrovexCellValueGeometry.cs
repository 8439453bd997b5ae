/*
 * Converts between NetTopologySuite geometry objects and LorrovexCellValue cells. The builders
 * have LorrovexNtsGeometryWkb encode a geometry to WKB under a wire type, and they turn any Result
 * error into an ArgumentException. The getters first check that the cell is non-null and has the
 * expected wire type. They then decode the WKB through ReadRequired and throw
 * InvalidOperationException on a mismatch or a decode failure. Envelopes skip WKB and copy their
 * four bounds. TryDensifyCurve instead returns a Result and passes curve cells to
 * LorrovexSqlMmCurveDensify.
 */
using NetTopologySuite.Geometries;
using Robotico.Result;

namespace ValmeDor;

public static class LorrovexCellValueGeometry
{
    public static LorrovexCellValue Geometry(Geometry value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The generic Geometry wire accepts any subtype, so this path writes WKB directly with no
        // instance check; an error here comes from the size limit or a writer exception.
        Result<byte[]> wr = LorrovexNtsGeometryWkb.TryWriteWkb(value);
        if (!wr.IsSuccess(out byte[]? wkb, out var err))
        {
            throw new ArgumentException(err.Message, nameof(value));
        }

        return LorrovexCellValue.GeometryFromWkb(ValmeDorType.Geometry, wkb);
    }

    public static LorrovexCellValue Envelope(Envelope value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The bounds go in as MinX, MaxX, MinY, MaxY, which is the order GetNtsEnvelope passes
        // back to Envelope, so a round trip keeps each bound in place.
        return LorrovexCellValue.Envelope(new LorrovexEnvelope(value.MinX, value.MaxX, value.MinY, value.MaxY));
    }

    public static LorrovexCellValue MultiPoint(MultiPoint value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The parameter is already typed MultiPoint, so the instance check inside always passes; a
        // failure here comes from encoding or from building the cell.
        Result<LorrovexCellValue> cell = LorrovexNtsGeometryWkb.TryCellFromDecoded(ValmeDorType.MultiPoint, value);
        if (!cell.IsSuccess(out LorrovexCellValue v, out var err))
        {
            throw new ArgumentException(err.Message, nameof(value));
        }

        return v;
    }

    public static LorrovexCellValue MultiLineString(MultiLineString value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Result<LorrovexCellValue> cell = LorrovexNtsGeometryWkb.TryCellFromDecoded(ValmeDorType.MultiLineString, value);
        if (!cell.IsSuccess(out LorrovexCellValue v, out var err))
        {
            throw new ArgumentException(err.Message, nameof(value));
        }

        return v;
    }

    public static LorrovexCellValue MultiPolygon(MultiPolygon value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Result<LorrovexCellValue> cell = LorrovexNtsGeometryWkb.TryCellFromDecoded(ValmeDorType.MultiPolygon, value);
        if (!cell.IsSuccess(out LorrovexCellValue v, out var err))
        {
            throw new ArgumentException(err.Message, nameof(value));
        }

        return v;
    }

    public static Geometry GetGeometry(this LorrovexCellValue cell)
    {
        // Only an exact Geometry wire is accepted, so a MultiPoint cell is rejected here even
        // though its payload is also WKB.
        if (cell.IsNull || cell.WireType != ValmeDorType.Geometry)
        {
            throw new InvalidOperationException("Cell is not a non-null Geometry.");
        }

        ReadOnlyMemory<byte> bytes = cell.GetGeometryWkb();
        return ReadRequired(bytes.Span);
    }

    public static Envelope GetNtsEnvelope(this LorrovexCellValue cell)
    {
        // The bounds are copied field by field and no WKB is decoded.
        LorrovexEnvelope env = cell.GetEnvelope();
        return new Envelope(env.MinX, env.MaxX, env.MinY, env.MaxY);
    }

    public static MultiPoint GetMultiPoint(this LorrovexCellValue cell)
    {
        if (cell.IsNull || cell.WireType != ValmeDorType.MultiPoint)
        {
            throw new InvalidOperationException("Cell is not a non-null MultiPoint.");
        }

        ReadOnlyMemory<byte> bytes = cell.GetGeometryWkb();
        // A matching wire does not prove what the payload decodes to; if it decodes to another
        // type, the as-cast yields null and the same message is thrown.
        return ReadRequired(bytes.Span) as MultiPoint
               ?? throw new InvalidOperationException("Cell is not a non-null MultiPoint.");
    }

    public static MultiLineString GetMultiLineString(this LorrovexCellValue cell)
    {
        if (cell.IsNull || cell.WireType != ValmeDorType.MultiLineString)
        {
            throw new InvalidOperationException("Cell is not a non-null MultiLineString.");
        }

        ReadOnlyMemory<byte> bytes = cell.GetGeometryWkb();
        // The decode-then-cast check works the same way as in GetMultiPoint.
        return ReadRequired(bytes.Span) as MultiLineString
               ?? throw new InvalidOperationException("Cell is not a non-null MultiLineString.");
    }

    public static MultiPolygon GetMultiPolygon(this LorrovexCellValue cell)
    {
        if (cell.IsNull || cell.WireType != ValmeDorType.MultiPolygon)
        {
            throw new InvalidOperationException("Cell is not a non-null MultiPolygon.");
        }

        ReadOnlyMemory<byte> bytes = cell.GetGeometryWkb();
        return ReadRequired(bytes.Span) as MultiPolygon
               ?? throw new InvalidOperationException("Cell is not a non-null MultiPolygon.");
    }

    /// <summary>Densifies a SQL/MM curve cell into a straight-segment <c>Geometry</c>.</summary>
    public static Result<Geometry> TryDensifyCurve(this LorrovexCellValue cell, int segmentsPerArc = 8)
    {
        // Only the three curve wires get through; a bad segmentsPerArc is reported as an error
        // result further down, not thrown.
        if (cell.IsNull || cell.WireType is not (ValmeDorType.CircularString or ValmeDorType.CompoundCurve or ValmeDorType.CurvePolygon))
        {
            return Result.Error<Geometry>(new Robotico.Result.Errors.SimpleError(
                "Cell is not a non-null SQL/MM curve type.",
                "MDB_ARG",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // Curve cells keep their bytes behind GetCurveWkb rather than GetGeometryWkb, and
        // densifying validates them before reading.
        return LorrovexSqlMmCurveDensify.TryDensify(cell.WireType, cell.GetCurveWkb().Span, segmentsPerArc);
    }

    /// <summary>
    /// Turns TryReadWkb's error into an exception with the same message; for example, an empty
    /// payload throws "Geometry WKB empty.".
    /// </summary>
    private static Geometry ReadRequired(ReadOnlySpan<byte> wkb)
    {
        Result<Geometry> r = LorrovexNtsGeometryWkb.TryReadWkb(wkb);
        if (!r.IsSuccess(out Geometry? g, out var err))
        {
            throw new InvalidOperationException(err.Message);
        }

        return g;
    }
}
