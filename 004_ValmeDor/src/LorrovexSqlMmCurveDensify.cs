/*
 * Turns SQL/MM curve WKB (CircularString, CompoundCurve, CurvePolygon) into straight-segment NTS
 * geometry. TryDensify checks the argument, has LorrovexSqlMmCurveWkb validate the payload, and
 * dispatches by wire. The private readers walk the bytes by offset and re-read each nested element
 * from its own header. They recurse when needed: a polygon ring may be a compound curve, and its
 * pieces may be circular strings. Each arc of three control points is replaced by segmentsPerArc
 * points sampled on its circle. Any exception raised while reading is returned as an MDB_ENCODE
 * error.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor;

/// <summary>Straight-segment densification of SQL/MM curve WKB.</summary>
public static class LorrovexSqlMmCurveDensify
{
    public static Result<Geometry> TryDensify(ValmeDorType wire, ReadOnlySpan<byte> wkb, int segmentsPerArc)
    {
        // At least one sample per arc is needed; the last sample is the one that lands on the
        // arc's end point.
        if (segmentsPerArc < 1)
        {
            return Result.Error<Geometry>(new SimpleError(
                "segmentsPerArc must be ≥ 1.",
                "MDB_ARG",
                ErrorSeverity.Error));
        }

        // Validation runs before any raw read, and the readers below take counts and doubles
        // straight from the bytes.
        Result validated = LorrovexSqlMmCurveWkb.TryValidateWkb(wire, wkb);
        if (validated.IsError(out IError? err))
        {
            return Result.Error<Geometry>(err);
        }

        var gf = NtsGeometryServices.Instance.CreateGeometryFactory();
        try
        {
            // An unexpected wire throws inside the try, so it also ends up as an error result
            // rather than escaping.
            return wire switch
            {
                ValmeDorType.CircularString => Result.Success<Geometry>(DensifyCircularString(gf, wkb, segmentsPerArc)),
                ValmeDorType.CompoundCurve => Result.Success<Geometry>(DensifyCompoundCurve(gf, wkb, segmentsPerArc)),
                ValmeDorType.CurvePolygon => Result.Success<Geometry>(DensifyCurvePolygon(gf, wkb, segmentsPerArc)),
                _ => throw new InvalidOperationException("Not a curve wire.")
            };
        }
        catch (Exception ex)
        {
            return Result.Error<Geometry>(new SimpleError("Curve densify failed: " + ex.Message, "MDB_ENCODE", ErrorSeverity.Error));
        }
    }

    private static LineString DensifyCircularString(GeometryFactory gf, ReadOnlySpan<byte> wkb, int segmentsPerArc)
    {
        Result<(uint Type, int Offset)> root = LorrovexSqlMmCurveWkb.TryReadRootType(wkb);
        if (!root.IsSuccess(out (uint Type, int Offset) typed, out IError? err))
        {
            throw new InvalidOperationException("Invalid CircularString WKB.");
        }

        // The root offset points just past the type header; a 4-byte point count sits there, and
        // the points start right after it.
        int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(wkb[typed.Offset..]);
        Coordinate[] control = ReadPoints(wkb, typed.Offset + 4, n);
        List<Coordinate> dense = DensifyCircularControlPoints(control, segmentsPerArc);
        return gf.CreateLineString(dense.ToArray());
    }

    private static LineString DensifyCompoundCurve(GeometryFactory gf, ReadOnlySpan<byte> wkb, int segmentsPerArc)
    {
        Result<(uint Type, int Offset)> root = LorrovexSqlMmCurveWkb.TryReadRootType(wkb);
        if (!root.IsSuccess(out (uint Type, int Offset) typed, out IError? err))
        {
            throw new InvalidOperationException("Invalid CompoundCurve WKB.");
        }

        int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(wkb[typed.Offset..]);
        int o = typed.Offset + 4;
        List<Coordinate> coords = new();
        for (int i = 0; i < n; i++)
        {
            // Each element is a complete WKB with its own header, so it is parsed from o rather
            // than from the start of the compound curve.
            Result<(uint Type, int Offset)> et = LorrovexSqlMmCurveWkb.TryReadRootType(wkb[o..]);
            if (!et.IsSuccess(out (uint Type, int Offset) elem, out IError? e2))
            {
                throw new InvalidOperationException("Invalid CompoundCurve element.");
            }

            // LineString elements are measured by the LineString rule, and any other element is
            // measured as a circular string.
            Result<int> len = elem.Type == LorrovexSqlMmCurveWkb.TypeLineString
                ? LorrovexSqlMmCurveWkb.TryValidateLineStringBody(wkb[o..], elem.Offset)
                : LorrovexSqlMmCurveWkb.TryValidateCircularStringBody(wkb[o..], elem.Offset);
            if (!len.IsSuccess(out int eLen, out IError? e3))
            {
                throw new InvalidOperationException("Invalid CompoundCurve element body.");
            }

            // The returned length is treated as the element's whole size from o, header included,
            // because the slice is re-parsed from its header and o then moves past it.
            ReadOnlySpan<byte> slice = wkb.Slice(o, eLen);
            LineString pathPiece = elem.Type == LorrovexSqlMmCurveWkb.TypeLineString
                ? ReadLineString(gf, slice)
                : DensifyCircularString(gf, slice, segmentsPerArc);

            // Each later piece starts where the previous one ended, so its first point is dropped;
            // pieces [A,B] and [B,C,D] join as [A,B,C,D].
            AppendPath(coords, pathPiece.Coordinates, skipFirst: coords.Count > 0);
            o += eLen;
        }

        return gf.CreateLineString(coords.ToArray());
    }

    private static Polygon DensifyCurvePolygon(GeometryFactory gf, ReadOnlySpan<byte> wkb, int segmentsPerArc)
    {
        Result<(uint Type, int Offset)> root = LorrovexSqlMmCurveWkb.TryReadRootType(wkb);
        if (!root.IsSuccess(out (uint Type, int Offset) typed, out IError? err))
        {
            throw new InvalidOperationException("Invalid CurvePolygon WKB.");
        }

        // The ring count comes first; ring 0 becomes the shell and every later ring becomes a
        // hole.
        int rc = (int)BinaryPrimitives.ReadUInt32LittleEndian(wkb[typed.Offset..]);
        int o = typed.Offset + 4;
        LinearRing? shell = null;
        List<LinearRing> holes = new();
        for (int i = 0; i < rc; i++)
        {
            Result<(uint Type, int Offset)> rt = LorrovexSqlMmCurveWkb.TryReadRootType(wkb[o..]);
            if (!rt.IsSuccess(out (uint Type, int Offset) ring, out IError? e2))
            {
                throw new InvalidOperationException("Invalid CurvePolygon ring.");
            }

            // Type code 2 is read as a LineString and 8 as a CircularString; anything else is read
            // as a CompoundCurve, both when measuring the ring and when building its path.
            Result<int> len = ring.Type switch
            {
                2 => LorrovexSqlMmCurveWkb.TryValidateLineStringBody(wkb[o..], ring.Offset),
                8 => LorrovexSqlMmCurveWkb.TryValidateCircularStringBody(wkb[o..], ring.Offset),
                _ => LorrovexSqlMmCurveWkb.TryValidateCompoundCurveBody(wkb[o..], ring.Offset)
            };
            if (!len.IsSuccess(out int ringLen, out IError? e3))
            {
                throw new InvalidOperationException("Invalid CurvePolygon ring body.");
            }

            ReadOnlySpan<byte> slice = wkb.Slice(o, ringLen);
            LineString path = ring.Type switch
            {
                2 => ReadLineString(gf, slice),
                8 => DensifyCircularString(gf, slice, segmentsPerArc),
                _ => DensifyCompoundCurve(gf, slice, segmentsPerArc)
            };

            // NTS linear rings must be closed, and a densified arc's last point is computed on the
            // circle, so it may not equal the start exactly.
            Coordinate[] coords = EnsureClosed(path.Coordinates);
            LinearRing lr = gf.CreateLinearRing(coords);
            if (i == 0)
            {
                shell = lr;
            }
            else
            {
                holes.Add(lr);
            }

            o += ringLen;
        }

        // With no holes, null is passed instead of an empty array.
        return gf.CreatePolygon(shell, holes.Count == 0 ? null : holes.ToArray());
    }

    private static LineString ReadLineString(GeometryFactory gf, ReadOnlySpan<byte> wkb)
    {
        Result<(uint Type, int Offset)> root = LorrovexSqlMmCurveWkb.TryReadRootType(wkb);
        if (!root.IsSuccess(out (uint Type, int Offset) typed, out IError? err))
        {
            throw new InvalidOperationException("Invalid LineString WKB.");
        }

        int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(wkb[typed.Offset..]);
        Coordinate[] coords = ReadPoints(wkb, typed.Offset + 4, n);
        return gf.CreateLineString(coords);
    }

    private static Coordinate[] ReadPoints(ReadOnlySpan<byte> wkb, int offset, int n)
    {
        var coords = new Coordinate[n];
        for (int i = 0; i < n; i++)
        {
            // Each point is two little-endian doubles (X then Y), 16 bytes in total, so point 2
            // begins at offset + 32.
            int p = offset + (i * 16);
            double x = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(wkb[p..]));
            double y = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(wkb[(p + 8)..]));
            coords[i] = new Coordinate(x, y);
        }

        return coords;
    }

    private static List<Coordinate> DensifyCircularControlPoints(Coordinate[] control, int segmentsPerArc)
    {
        // Only the first control point is seeded; each arc then adds its points without its start.
        // With 5 control points and 8 segments per arc, there are two arcs, giving 1 + 8 + 8 = 17
        // coordinates.
        List<Coordinate> dest = new(1) { control[0] };
        // The step is 2 because consecutive arcs share an end point: the arcs here are (0,1,2) and
        // then (2,3,4).
        for (int i = 0; i + 2 < control.Length; i += 2)
        {
            Coordinate p0 = control[i];
            Coordinate p1 = control[i + 1];
            Coordinate p2 = control[i + 2];
            AppendCircularArc(dest, p0, p1, p2, segmentsPerArc, includeStart: false);
        }

        return dest;
    }

    private static void AppendCircularArc(List<Coordinate> dest, Coordinate p0, Coordinate p1, Coordinate p2, int segments,
        bool includeStart)
    {
        // Collinear or coincident points have no circle, so the arc degrades to straight lines
        // through the middle and end points. A triple that ends where it starts is a full circle.
        if (!TryCircumcircle(p0, p1, p2, out double cx, out double cy, out double r)
            && !TryFullCircle(p0, p1, p2, out cx, out cy, out r))
        {
            // The fallback adds only the middle and end points (plus the start if asked), so the
            // arc becomes two straight segments.
            if (includeStart)
            {
                dest.Add(Copy(p0));
            }

            dest.Add(Copy(p1));
            dest.Add(Copy(p2));
            return;
        }

        // Atan2 gives angles in (-π, π] around the centre, and the sweep is measured from a0.
        double a0 = Math.Atan2(p0.Y - cy, p0.X - cx);
        double a1 = Math.Atan2(p1.Y - cy, p1.X - cx);
        double a2 = Math.Atan2(p2.Y - cy, p2.X - cx);
        // The sweep is signed: positive runs counter-clockwise, negative runs clockwise.
        double sweep = NormalizeSweep(a0, a1, a2);
        if (includeStart)
        {
            dest.Add(Copy(p0));
        }

        // k starts at 1, so the start is not repeated. At k = segments the angle is a0 + sweep,
        // which lands on p2 up to rounding; with a sweep of π and 8 segments, each step is π/8.
        for (int k = 1; k <= segments; k++)
        {
            double t = k / (double)segments;
            double a = a0 + (sweep * t);
            dest.Add(new Coordinate(cx + (r * Math.Cos(a)), cy + (r * Math.Sin(a))));
        }
    }

    /// <summary>
    /// The sweep to the end point is kept only if the middle point lies on the way. For a0=0,
    /// a1=π/2, a2=π, mid=π/2 lies inside delta=π, so the sweep is π. With a1=-π/2 the arc goes the
    /// other way: π−2π=−π. For a full circle, delta=0, so the result is 2π.
    /// </summary>
    private static double NormalizeSweep(double a0, double a1, double a2)
    {
        double delta = NormalizeAngle(a2 - a0);
        double mid = NormalizeAngle(a1 - a0);
        if (mid > 0 && delta > 0 && mid < delta)
        {
            return delta;
        }

        if (mid < 0 && delta < 0 && mid > delta)
        {
            return delta;
        }

        if (delta > 0)
        {
            return delta - (2 * Math.PI);
        }

        return delta + (2 * Math.PI);
    }

    /// <summary>
    /// Wraps an angle into (-π, π] by whole turns; for example, 3π/2 becomes -π/2.
    /// </summary>
    private static double NormalizeAngle(double a)
    {
        while (a <= -Math.PI)
        {
            a += 2 * Math.PI;
        }

        while (a > Math.PI)
        {
            a -= 2 * Math.PI;
        }

        return a;
    }

    private static bool TryCircumcircle(Coordinate a, Coordinate b, Coordinate c, out double cx, out double cy, out double r)
    {
        // d is zero when the points are collinear. For a=(0,0), b=(1,1), c=(2,0), d=-4, which
        // gives centre (1,0) and r=1.
        double d = 2 * ((a.X * (b.Y - c.Y)) + (b.X * (c.Y - a.Y)) + (c.X * (a.Y - b.Y)));
        if (Math.Abs(d) < 1e-12)
        {
            cx = cy = r = 0;
            return false;
        }

        double aSq = (a.X * a.X) + (a.Y * a.Y);
        double bSq = (b.X * b.X) + (b.Y * b.Y);
        double cSq = (c.X * c.X) + (c.Y * c.Y);

        cx = ((aSq * (b.Y - c.Y)) + (bSq * (c.Y - a.Y)) + (cSq * (a.Y - b.Y))) / d;
        cy = ((aSq * (c.X - b.X)) + (bSq * (a.X - c.X)) + (cSq * (b.X - a.X))) / d;

        double dx = a.X - cx;
        double dy = a.Y - cy;
        r = Math.Sqrt((dx * dx) + (dy * dy));
        // Coincident points leave r at 0, which counts as no circle.
        return r > 0;
    }

    private static bool TryFullCircle(Coordinate a, Coordinate b, Coordinate c, out double cx, out double cy, out double r)
    {
        // With the end equal to the start, the start and middle points are the ends of a diameter.
        cx = (a.X + b.X) / 2;
        cy = (a.Y + b.Y) / 2;
        double dx = a.X - cx;
        double dy = a.Y - cy;
        r = Math.Sqrt((dx * dx) + (dy * dy));
        // This succeeds only when the end exactly equals the start and the first two points
        // differ. For (0,0),(2,0),(0,0) the centre is (1,0) and r=1.
        return a.X == c.X && a.Y == c.Y && r > 0;
    }

    private static void AppendPath(List<Coordinate> dest, Coordinate[] path, bool skipFirst)
    {
        // Copies each coordinate, so the destination list shares no Coordinate objects with the
        // piece it came from.
        for (int i = skipFirst ? 1 : 0; i < path.Length; i++)
        {
            dest.Add(Copy(path[i]));
        }
    }

    private static Coordinate[] EnsureClosed(Coordinate[] coords)
    {
        // Exact equality of X and Y is required; a single point is never treated as closed.
        if (coords.Length >= 2 && coords[0].X == coords[^1].X && coords[0].Y == coords[^1].Y)
        {
            return coords;
        }

        // Appends a copy of the first point, so [A,B,C] becomes [A,B,C,A]. For an empty array,
        // coords[0] throws, and TryDensify reports that as an error.
        var closed = new Coordinate[coords.Length + 1];
        Array.Copy(coords, closed, coords.Length);
        closed[^1] = Copy(coords[0]);
        return closed;
    }

    private static Coordinate Copy(Coordinate c)
    {
        // Builds a fresh XY coordinate, so the mutable NTS Coordinate is not shared between
        // geometries.
        return new Coordinate(c.X, c.Y);
    }
}
