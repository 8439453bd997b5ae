/*
 * Builds, checks and densifies little-endian WKB for three SQL/MM curve types: circular strings,
 * compound curves made of line strings and circular strings, and curve polygons whose rings may be
 * any of those. The builders either encode points directly or concatenate element WKBs after
 * checking each one with the nested validator. TryValidateWkb reads the root header and dispatches
 * to a body validator by wire type. Each body validator returns the offset just past what it
 * consumed, so callers can walk nested elements and reject trailing bytes. TryDensify runs that
 * validation first, then re-parses the same bytes without checks and turns every arc into straight
 * segments for NetTopologySuite geometries.
 */
namespace TalreVio;

/// <summary>
/// Minimal WKB helpers for SQL/MM curve types (little-endian, OGC type codes):
/// CircularString = 8, CompoundCurve = 9, CurvePolygon = 10, LineString = 2.
/// </summary>
internal static class LorrovexSqlMmCurveWkb
{
    /// <summary>
    /// Type codes are matched against the low byte of the WKB type field, which TryReadRootType
    /// isolates by masking with 0xFF.
    /// </summary>
    internal const uint TypeLineString = 2;
    internal const uint TypeCircularString = 8;
    internal const uint TypeCompoundCurve = 9;
    internal const uint TypeCurvePolygon = 10;

    /// <summary>
    /// Maps a wire type to the root type code its WKB must carry. Any other wire value gives 0,
    /// which no curve code uses, and TryValidateWkb treats that 0 as "not a curve wire".
    /// </summary>
    internal static uint ExpectedTypeCode(ValmeDorType wire) => wire switch
    {
        ValmeDorType.CircularString => TypeCircularString,
        ValmeDorType.CompoundCurve => TypeCompoundCurve,
        ValmeDorType.CurvePolygon => TypeCurvePolygon,
        _ => 0,
    };

    /// <summary>
    /// Encodes 2D points as a single CircularString: one byte-order byte, the type, the point
    /// count, then x and y as 8-byte doubles per point. Neighbouring arcs share an endpoint, so n
    /// points form (n - 1) / 2 arcs.
    /// </summary>
    internal static Robotico.Result.Result<byte[]> TryBuildCircularString(ReadOnlySpan<(double x, double y)> points)
    {
        // Every arc needs a start, middle and end, and adjacent arcs share an endpoint, so only 3,
        // 5, 7 and so on are valid counts. The body validator enforces the same rule on read.
        if (points.Length < 3 || points.Length % 2 == 0)
        {
            return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                "CircularString requires an odd number of points ≥ 3.",
                "MDB_ARG",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // The header is 9 bytes plus 16 per point; for 3 points that is 9 + 48 = 57 bytes.
        var buf = new byte[1 + 4 + 4 + points.Length * 16];
        var span = buf.AsSpan();
        // Byte order 1 marks little-endian, the only order TryReadRootType accepts.
        span[0] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[1..], TypeCircularString);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[5..], (uint)points.Length);
        var o = 9;
        for (var i = 0; i < points.Length; i++)
        {
            // Each double is written through its raw 64-bit pattern, so the bytes are its IEEE 754
            // encoding in little-endian order whatever the host order.
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span[o..], BitConverter.DoubleToInt64Bits(points[i].x));
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span[(o + 8)..], BitConverter.DoubleToInt64Bits(points[i].y));
            o += 16;
        }

        return Robotico.Result.Result.Success(buf);
    }

    /// <summary>
    /// Wraps already-encoded LineString or CircularString WKBs into one CompoundCurve by writing a
    /// 9-byte header and copying each element's bytes unchanged after it. Every element is checked
    /// before anything is allocated.
    /// </summary>
    internal static Robotico.Result.Result<byte[]> TryBuildCompoundCurve(IReadOnlyList<byte[]> elementWkbs)
    {
        ArgumentNullException.ThrowIfNull(elementWkbs);
        if (elementWkbs.Count == 0)
        {
            return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                "CompoundCurve requires at least one curve element.",
                "MDB_ARG",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // The running size is a long so that summing many large elements cannot overflow int
        // before the cap check.
        long total = 1 + 4 + 4;
        foreach (var el in elementWkbs)
        {
            if (el is null || el.Length == 0)
            {
                return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                    "CompoundCurve element WKB empty.",
                    "MDB_ARG",
                    Robotico.Result.Errors.ErrorSeverity.Error));
            }

            // Each element is its own array, so the nested check also requires it to end exactly
            // at its length. CompoundCurve elements may not themselves be compound.
            var sub = TryValidateNestedCurveElement(el, allowLineString: true, allowCircular: true, allowCompound: false);
            if (sub.IsError(out var subErr))
            {
                return Robotico.Result.Result.Error<byte[]>(subErr);
            }

            // Example: a 3-point CircularString (57 bytes) plus a 2-point LineString (9 + 32 = 41
            // bytes) gives 9 + 57 + 41 = 107 bytes.
            total += el.Length;
        }

        // This is the same 16 MiB (16,777,216 byte) limit TryValidateWkb applies on read, so a
        // compound built here is not refused for size by that check.
        if (total > 16 * 1024 * 1024)
        {
            return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                "CompoundCurve WKB too large.",
                "MDB_ROW_SIZE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // total is at most 16 MiB here, so the long fits an array length.
        var outWkb = new byte[total];
        var span = outWkb.AsSpan();
        span[0] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[1..], TypeCompoundCurve);
        // The count is the number of elements, not points; readers use it to know how many nested
        // headers follow.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[5..], (uint)elementWkbs.Count);
        var o = 9;
        foreach (var el in elementWkbs)
        {
            // Bytes are copied as they are, so each element keeps its own byte-order byte and
            // header inside the compound.
            el.CopyTo(span[o..]);
            o += el.Length;
        }

        return Robotico.Result.Result.Success(outWkb);
    }

    /// <summary>
    /// Performs the same concatenation as TryBuildCompoundCurve, but for rings: when densified, the
    /// first list entry becomes the exterior ring and the rest interior rings. Rings may be
    /// LineString, CircularString or CompoundCurve.
    /// </summary>
    internal static Robotico.Result.Result<byte[]> TryBuildCurvePolygon(IReadOnlyList<byte[]> ringWkbs)
    {
        ArgumentNullException.ThrowIfNull(ringWkbs);
        if (ringWkbs.Count == 0)
        {
            return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                "CurvePolygon requires at least one ring.",
                "MDB_ARG",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        long total = 1 + 4 + 4;
        foreach (var el in ringWkbs)
        {
            if (el is null || el.Length == 0)
            {
                return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                    "CurvePolygon ring WKB empty.",
                    "MDB_ARG",
                    Robotico.Result.Errors.ErrorSeverity.Error));
            }

            // Unlike compound elements, rings may be CompoundCurves, whose inner elements are then
            // checked by the compound body validator.
            var sub = TryValidateNestedCurveElement(el, allowLineString: true, allowCircular: true, allowCompound: true);
            if (sub.IsError(out var subErr))
            {
                return Robotico.Result.Result.Error<byte[]>(subErr);
            }

            total += el.Length;
        }

        if (total > 16 * 1024 * 1024)
        {
            return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                "CurvePolygon WKB too large.",
                "MDB_ROW_SIZE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        var outWkb = new byte[total];
        var span = outWkb.AsSpan();
        span[0] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[1..], TypeCurvePolygon);
        // The count is the number of rings.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[5..], (uint)ringWkbs.Count);
        var o = 9;
        foreach (var el in ringWkbs)
        {
            el.CopyTo(span[o..]);
            o += el.Length;
        }

        return Robotico.Result.Result.Success(outWkb);
    }

    /// <summary>
    /// Checks that wkb is exactly one well-formed curve of the kind wire names. The steps run in
    /// order: wire to type code, size cap, root header, type match, body walk, and finally a check
    /// that the body ends at the last byte.
    /// </summary>
    internal static Robotico.Result.Result TryValidateWkb(ValmeDorType wire, ReadOnlySpan<byte> wkb)
    {
        var expected = ExpectedTypeCode(wire);
        if (expected == 0)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Not a SQL/MM curve wire type.",
                "MDB_WIRE_UNSUPPORTED",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // The cap is checked before any parsing, so oversized input is refused without walking it.
        if (wkb.Length > 16 * 1024 * 1024)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Curve WKB too large.",
                "MDB_ROW_SIZE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        var rootHdr = TryReadRootType(wkb);
        if (!rootHdr.IsSuccess(out var rootHeader, out var rootErr))
        {
            return Robotico.Result.Result.Error(rootErr);
        }

        // bodyOffset is always 5: one byte-order byte plus the 4-byte type.
        var (rootType, bodyOffset) = rootHeader;
        if (rootType != expected)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                $"WKB type {rootType} does not match wire {wire} (expected {expected}).",
                "MDB_ENCODE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // Each body validator returns the absolute offset just past the bytes it consumed, not a
        // length.
        var bodyEndRes = wire switch
        {
            ValmeDorType.CircularString => TryValidateCircularStringBody(wkb, bodyOffset),
            ValmeDorType.CompoundCurve => TryValidateCompoundCurveBody(wkb, bodyOffset),
            ValmeDorType.CurvePolygon => TryValidateCurvePolygonBody(wkb, bodyOffset),
            _ => Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "Not a curve wire.",
                "MDB_WIRE_UNSUPPORTED",
                Robotico.Result.Errors.ErrorSeverity.Error)),
        };

        if (!bodyEndRes.IsSuccess(out var end, out var bodyErr))
        {
            return Robotico.Result.Result.Error(bodyErr);
        }

        // Body validators stop after the declared count, so extra bytes after a valid geometry
        // would otherwise pass unnoticed.
        if (end != wkb.Length)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                "Curve WKB has trailing bytes.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Converts a curve WKB into a NetTopologySuite LineString (for CircularString and
    /// CompoundCurve) or Polygon (for CurvePolygon), replacing every arc with segmentsPerArc
    /// straight segments. Example: a 5-point CircularString with segmentsPerArc 4 has two arcs and
    /// yields 1 + 2 × 4 = 9 coordinates.
    /// </summary>
    internal static Robotico.Result.Result<NetTopologySuite.Geometries.Geometry> TryDensify(ValmeDorType wire, ReadOnlySpan<byte> wkb, int segmentsPerArc)
    {
        if (segmentsPerArc < 1)
        {
            return Robotico.Result.Result.Error<NetTopologySuite.Geometries.Geometry>(new Robotico.Result.Errors.SimpleError(
                "segmentsPerArc must be ≥ 1.",
                "MDB_ARG",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // The densify helpers parse without bounds checks, so this validation must run first; they
        // rely on counts and lengths already being consistent.
        var v = TryValidateWkb(wire, wkb);
        if (v.IsError(out var verr))
        {
            return Robotico.Result.Result.Error<NetTopologySuite.Geometries.Geometry>(verr);
        }

        var gf = NetTopologySuite.NtsGeometryServices.Instance.CreateGeometryFactory();
        // The helpers report bad headers by throwing, and factory calls can throw as well; the
        // catch turns any of these into an error Result, so callers get a Result instead of an
        // exception.
        try
        {
            NetTopologySuite.Geometries.Geometry g = wire switch
            {
                ValmeDorType.CircularString => DensifyCircularString(gf, wkb, segmentsPerArc),
                ValmeDorType.CompoundCurve => DensifyCompoundCurve(gf, wkb, segmentsPerArc),
                ValmeDorType.CurvePolygon => DensifyCurvePolygon(gf, wkb, segmentsPerArc),
                _ => throw new InvalidOperationException("Not a curve wire."),
            };
            return Robotico.Result.Result.Success<NetTopologySuite.Geometries.Geometry>(g);
        }
        catch (Exception ex)
        {
            return Robotico.Result.Result.Error<NetTopologySuite.Geometries.Geometry>(new Robotico.Result.Errors.SimpleError(
                "Curve densify failed: " + ex.Message,
                "MDB_ENCODE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }
    }

    /// <summary>
    /// Validates one standalone element array for the builders. The allow flags choose which root
    /// types are accepted; a known type that is not allowed gets the same "unsupported" error as an
    /// unknown one.
    /// </summary>
    private static Robotico.Result.Result TryValidateNestedCurveElement(
        ReadOnlySpan<byte> wkb,
        bool allowLineString,
        bool allowCircular,
        bool allowCompound)
    {
        var h = TryReadRootType(wkb);
        if (!h.IsSuccess(out var header, out var he))
        {
            return Robotico.Result.Result.Error(he);
        }

        // off is where the body starts inside this element; because the element is its own array,
        // all offsets are relative to its first byte.
        var (t, off) = header;
        if (t == TypeLineString && allowLineString)
        {
            var r = TryValidateLineStringBody(wkb, off);
            if (!r.IsSuccess(out var rEnd, out var re))
            {
                return Robotico.Result.Result.Error(re);
            }

            // Each element array must hold exactly one geometry, since the builder copies the
            // whole array into the parent.
            if (rEnd != wkb.Length)
            {
                return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                    "Nested LineString trailing bytes.",
                    "MDB_ROW_PARSE",
                    Robotico.Result.Errors.ErrorSeverity.Error));
            }

            return Robotico.Result.Result.Success();
        }

        if (t == TypeCircularString && allowCircular)
        {
            var r = TryValidateCircularStringBody(wkb, off);
            if (!r.IsSuccess(out var rEnd, out var re))
            {
                return Robotico.Result.Result.Error(re);
            }

            if (rEnd != wkb.Length)
            {
                return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                    "Nested CircularString trailing bytes.",
                    "MDB_ROW_PARSE",
                    Robotico.Result.Errors.ErrorSeverity.Error));
            }

            return Robotico.Result.Result.Success();
        }

        if (t == TypeCompoundCurve && allowCompound)
        {
            var r = TryValidateCompoundCurveBody(wkb, off);
            if (!r.IsSuccess(out var rEnd, out var re))
            {
                return Robotico.Result.Result.Error(re);
            }

            if (rEnd != wkb.Length)
            {
                return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                    "Nested CompoundCurve trailing bytes.",
                    "MDB_ROW_PARSE",
                    Robotico.Result.Errors.ErrorSeverity.Error));
            }

            return Robotico.Result.Result.Success();
        }

        return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
            $"Unsupported nested curve element type {t}.",
            "MDB_ENCODE",
            Robotico.Result.Errors.ErrorSeverity.Error));
    }

    /// <summary>
    /// Reads the 5-byte header shared by every WKB value and returns the type code plus the offset
    /// where the body starts.
    /// </summary>
    private static Robotico.Result.Result<(uint Type, int BodyOffset)> TryReadRootType(ReadOnlySpan<byte> wkb)
    {
        // Five bytes are the byte-order flag plus the 4-byte type; a shorter span cannot hold a
        // header.
        if (wkb.Length < 5)
        {
            return Robotico.Result.Result.Error<(uint, int)>(new Robotico.Result.Errors.SimpleError(
                "Curve WKB truncated.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // Only byte order 1 is accepted, so every read below can use little-endian without
        // branching; 0 and any other value fail.
        if (wkb[0] != 1)
        {
            return Robotico.Result.Result.Error<(uint, int)>(new Robotico.Result.Errors.SimpleError(
                "Curve WKB must be little-endian (byte order 1).",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // Only the low 8 bits are kept: a type field of 0x108 reads as 8 and 0x10A reads as 10,
        // and the higher bits are ignored.
        var t = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[1..]) & 0xFF;
        return Robotico.Result.Result.Success(((uint)t, 5));
    }

    /// <summary>
    /// Checks a CircularString body that starts at offset, just after its header, and returns the
    /// absolute end offset. Example: at offset 5 with 3 points the body is 4 + 48 bytes, so the end
    /// is 57.
    /// </summary>
    private static Robotico.Result.Result<int> TryValidateCircularStringBody(ReadOnlySpan<byte> wkb, int offset)
    {
        if (wkb.Length < offset + 4)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "CircularString truncated.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // The count is an untrusted uint. Casting it to int unchecked turns values above
        // int.MaxValue into negatives, which the range check below rejects as an error Result.
        // The end is computed in long so n * 16 cannot wrap.
        var n = unchecked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[offset..]));
        if (n < 3 || n % 2 == 0)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "CircularString point count must be odd and ≥ 3.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        var end = offset + 4 + (long)n * 16;
        if (wkb.Length < end)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "CircularString points truncated.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // The cast back to int cannot lose data, because end was just shown to be no larger than
        // wkb.Length.
        return Robotico.Result.Result.Success((int)end);
    }

    /// <summary>
    /// Follows the CircularString check but for a LineString body: at least 2 points, any count, 16
    /// bytes each. A count above int.MaxValue turns negative after the cast and fails the n &lt; 2
    /// test. Example: 2 points at offset 5 end at 41.
    /// </summary>
    private static Robotico.Result.Result<int> TryValidateLineStringBody(ReadOnlySpan<byte> wkb, int offset)
    {
        if (wkb.Length < offset + 4)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "LineString truncated.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        var n = unchecked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[offset..]));
        if (n < 2)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "LineString requires ≥ 2 points.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        var end = offset + 4 + (long)n * 16;
        if (wkb.Length < end)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "LineString points truncated.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        return Robotico.Result.Result.Success((int)end);
    }

    /// <summary>
    /// Walks a CompoundCurve body and returns the absolute end offset. Each element is read as a
    /// full WKB value with its own header. Only LineString and CircularString are allowed inside,
    /// so nested compounds are rejected here.
    /// </summary>
    private static Robotico.Result.Result<int> TryValidateCompoundCurveBody(ReadOnlySpan<byte> wkb, int offset)
    {
        if (wkb.Length < offset + 4)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "CompoundCurve truncated.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // A count above int.MaxValue turns negative after the cast and fails n < 1; a large
        // positive count is bounded by the truncation check on each pass.
        var n = unchecked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[offset..]));
        if (n < 1)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "CompoundCurve requires ≥ 1 element.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        var pos = offset + 4;
        for (var i = 0; i < n; i++)
        {
            // This gives an element-specific message when the input runs out before the declared
            // number of elements.
            if (pos >= wkb.Length)
            {
                return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                    "CompoundCurve element truncated.",
                    "MDB_ROW_PARSE",
                    Robotico.Result.Errors.ErrorSeverity.Error));
            }

            // Slicing at pos makes each element's offsets relative to its own header, so the body
            // validator returns the element's length rather than an absolute offset.
            var eh = TryReadRootType(wkb[pos..]);
            if (!eh.IsSuccess(out var elemHeader, out var eerr))
            {
                return Robotico.Result.Result.Error<int>(eerr);
            }

            var (et, eoff) = elemHeader;
            var subEnd = et switch
            {
                TypeLineString => TryValidateLineStringBody(wkb[pos..], eoff),
                TypeCircularString => TryValidateCircularStringBody(wkb[pos..], eoff),
                _ => Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                    $"CompoundCurve element type {et} must be LineString or CircularString.",
                    "MDB_ROW_PARSE",
                    Robotico.Result.Errors.ErrorSeverity.Error)),
            };
            if (!subEnd.IsSuccess(out var subEndValue, out var sErr))
            {
                return Robotico.Result.Result.Error<int>(sErr);
            }

            // Adding that length moves pos to the next element's first byte. Example: starting
            // from pos 9, a 57-byte CircularString moves pos to 66.
            pos += subEndValue;
        }

        // pos is now absolute within wkb, which matches what the other body validators return.
        return Robotico.Result.Result.Success(pos);
    }

    /// <summary>
    /// Walks CurvePolygon: exterior ring then interior rings. Each ring is LineString | CircularString | CompoundCurve.
    /// First validated element is the exterior (SQL/MM recommends consistent orientation; not enforced here).
    /// </summary>
    private static Robotico.Result.Result<int> TryValidateCurvePolygonBody(ReadOnlySpan<byte> wkb, int offset)
    {
        if (wkb.Length < offset + 4)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "CurvePolygon truncated.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        // As in the compound walk, a count above int.MaxValue turns negative and fails n < 1.
        var n = unchecked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[offset..]));
        if (n < 1)
        {
            return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                "CurvePolygon requires ≥ 1 ring.",
                "MDB_ROW_PARSE",
                Robotico.Result.Errors.ErrorSeverity.Error));
        }

        var pos = offset + 4;
        for (var i = 0; i < n; i++)
        {
            if (pos >= wkb.Length)
            {
                return Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                    "CurvePolygon ring truncated.",
                    "MDB_ROW_PARSE",
                    Robotico.Result.Errors.ErrorSeverity.Error));
            }

            var eh = TryReadRootType(wkb[pos..]);
            if (!eh.IsSuccess(out var elemHeader, out var eerr))
            {
                return Robotico.Result.Result.Error<int>(eerr);
            }

            var (et, eoff) = elemHeader;
            var subEnd = et switch
            {
                TypeLineString => TryValidateLineStringBody(wkb[pos..], eoff),
                TypeCircularString => TryValidateCircularStringBody(wkb[pos..], eoff),
                TypeCompoundCurve => TryValidateCompoundCurveBody(wkb[pos..], eoff),
                _ => Robotico.Result.Result.Error<int>(new Robotico.Result.Errors.SimpleError(
                    $"CurvePolygon ring type {et} unsupported.",
                    "MDB_ROW_PARSE",
                    Robotico.Result.Errors.ErrorSeverity.Error)),
            };
            if (!subEnd.IsSuccess(out var subEndValue, out var sErr))
            {
                return Robotico.Result.Result.Error<int>(sErr);
            }

            pos += subEndValue;
        }

        return Robotico.Result.Result.Success(pos);
    }

    /// <summary>
    /// Densifies one CircularString from its bytes. The count is read without checks because
    /// validation has already confirmed it is odd, at least 3 and fully present.
    /// </summary>
    private static NetTopologySuite.Geometries.LineString DensifyCircularString(
        NetTopologySuite.Geometries.GeometryFactory gf,
        ReadOnlySpan<byte> wkb,
        int segmentsPerArc)
    {
        var h = TryReadRootType(wkb);
        if (!h.IsSuccess(out var header, out _))
        {
            throw new InvalidOperationException("Invalid CircularString WKB.");
        }

        var (_, offset) = header;
        var n = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[offset..]);
        var pts = ReadPoints(wkb, offset + 4, n);
        var control = pts;
        // The resulting list starts with the first control point and then gains segmentsPerArc
        // points per arc.
        var dest = DensifyCircularControlPoints(control, segmentsPerArc);
        return gf.CreateLineString(dest.ToArray());
    }

    /// <summary>
    /// Densifies each element in order and joins them into one LineString. After the first element,
    /// each element's first coordinate is dropped, because it is expected to repeat the previous
    /// element's last point.
    /// </summary>
    private static NetTopologySuite.Geometries.LineString DensifyCompoundCurve(
        NetTopologySuite.Geometries.GeometryFactory gf,
        ReadOnlySpan<byte> wkb,
        int segmentsPerArc)
    {
        var h = TryReadRootType(wkb);
        if (!h.IsSuccess(out var header, out _))
        {
            throw new InvalidOperationException("Invalid CompoundCurve WKB.");
        }

        var (_, offset) = header;
        var count = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[offset..]);
        var pos = offset + 4;
        var dest = new List<NetTopologySuite.Geometries.Coordinate>();
        for (var i = 0; i < count; i++)
        {
            var eh = TryReadRootType(wkb[pos..]);
            if (!eh.IsSuccess(out var elemHeader, out _))
            {
                throw new InvalidOperationException("Invalid CompoundCurve element.");
            }

            var (et, eoff) = elemHeader;
            // Validation has already limited elements to LineString or CircularString, so anything
            // that is not LineString is read as CircularString. The body validator is run again
            // only to learn the element's length for slicing.
            var subRes = et == TypeLineString
                ? TryValidateLineStringBody(wkb[pos..], eoff)
                : TryValidateCircularStringBody(wkb[pos..], eoff);
            if (!subRes.IsSuccess(out var subEnd, out _))
            {
                throw new InvalidOperationException("Invalid CompoundCurve element body.");
            }

            // subEnd is relative to the slice at pos, so pos + subEnd is the element's absolute
            // end.
            var elemSlice = wkb[pos..(pos + subEnd)];
            var path = et == TypeLineString
                ? ReadLineString(gf, elemSlice).Coordinates
                : DensifyCircularString(gf, elemSlice, segmentsPerArc).Coordinates;
            // skipFirst is false only for the first element. Example: a 3-point LineString
            // followed by a CircularString densified to 9 points gives 3 + 8 = 11 coordinates.
            AppendPath(dest, path, dest.Count > 0);
            pos += subEnd;
        }

        return gf.CreateLineString(dest.ToArray());
    }

    /// <summary>
    /// Builds a polygon whose first ring is the shell and whose later rings are holes, densifying
    /// each ring according to its own type.
    /// </summary>
    private static NetTopologySuite.Geometries.Polygon DensifyCurvePolygon(
        NetTopologySuite.Geometries.GeometryFactory gf,
        ReadOnlySpan<byte> wkb,
        int segmentsPerArc)
    {
        var h = TryReadRootType(wkb);
        if (!h.IsSuccess(out var header, out _))
        {
            throw new InvalidOperationException("Invalid CurvePolygon WKB.");
        }

        var (_, offset) = header;
        var count = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[offset..]);
        var pos = offset + 4;
        NetTopologySuite.Geometries.LinearRing? shell = null;
        var holes = new List<NetTopologySuite.Geometries.LinearRing>();
        for (var i = 0; i < count; i++)
        {
            var eh = TryReadRootType(wkb[pos..]);
            if (!eh.IsSuccess(out var elemHeader, out _))
            {
                throw new InvalidOperationException("Invalid CurvePolygon ring.");
            }

            var (et, eoff) = elemHeader;
            // The default branch covers CompoundCurve, the only other ring type validation lets
            // through.
            var subRes = et switch
            {
                TypeLineString => TryValidateLineStringBody(wkb[pos..], eoff),
                TypeCircularString => TryValidateCircularStringBody(wkb[pos..], eoff),
                _ => TryValidateCompoundCurveBody(wkb[pos..], eoff),
            };
            if (!subRes.IsSuccess(out var subEnd, out _))
            {
                throw new InvalidOperationException("Invalid CurvePolygon ring body.");
            }

            var elemSlice = wkb[pos..(pos + subEnd)];
            var ringCoords = et switch
            {
                TypeLineString => ReadLineString(gf, elemSlice).Coordinates,
                TypeCircularString => DensifyCircularString(gf, elemSlice, segmentsPerArc).Coordinates,
                _ => DensifyCompoundCurve(gf, elemSlice, segmentsPerArc).Coordinates,
            };
            // A densified arc's last point is computed with cosine and sine, so it can differ from
            // the exact start by rounding; in that case EnsureClosed adds a copy of the first
            // point so that CreateLinearRing gets a closed ring.
            var closed = EnsureClosed(ringCoords);
            var lr = gf.CreateLinearRing(closed);
            if (i == 0)
            {
                shell = lr;
            }
            else
            {
                holes.Add(lr);
            }

            pos += subEnd;
        }

        // shell is set because validation required at least one ring; passing null when there are
        // no holes yields a polygon with only the shell.
        return gf.CreatePolygon(shell, holes.Count == 0 ? null : holes.ToArray());
    }

    /// <summary>
    /// Reads a LineString's count and points; the bytes were validated earlier, so no bounds checks
    /// are repeated here.
    /// </summary>
    private static NetTopologySuite.Geometries.LineString ReadLineString(NetTopologySuite.Geometries.GeometryFactory gf, ReadOnlySpan<byte> wkb)
    {
        var h = TryReadRootType(wkb);
        if (!h.IsSuccess(out var header, out _))
        {
            throw new InvalidOperationException("Invalid LineString WKB.");
        }

        var (_, offset) = header;
        var n = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(wkb[offset..]);
        var coords = ReadPoints(wkb, offset + 4, n);
        return gf.CreateLineString(coords);
    }

    /// <summary>
    /// Decodes n consecutive (x, y) pairs, 16 bytes each, starting at offset.
    /// </summary>
    private static NetTopologySuite.Geometries.Coordinate[] ReadPoints(ReadOnlySpan<byte> wkb, int offset, int n)
    {
        var arr = new NetTopologySuite.Geometries.Coordinate[n];
        for (var i = 0; i < n; i++)
        {
            var o = offset + i * 16;
            var x = BitConverter.Int64BitsToDouble(System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(wkb[o..]));
            var y = BitConverter.Int64BitsToDouble(System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(wkb[(o + 8)..]));
            arr[i] = new NetTopologySuite.Geometries.Coordinate(x, y);
        }

        return arr;
    }

    /// <summary>
    /// Densifies a run of arcs that share endpoints: arc k uses control points 2k, 2k+1 and 2k+2.
    /// The first control point is added once up front, and each arc then appends only the points
    /// after its start, so shared endpoints are not duplicated. Example: 5 points give arcs (0,1,2)
    /// and (2,3,4).
    /// </summary>
    private static List<NetTopologySuite.Geometries.Coordinate> DensifyCircularControlPoints(
        NetTopologySuite.Geometries.Coordinate[] control,
        int segmentsPerArc)
    {
        var dest = new List<NetTopologySuite.Geometries.Coordinate>(1) { control[0] };
        // The condition i + 2 < Length stops after the last full triple; validated input has an
        // odd length, so no point is left over.
        for (var i = 0; i + 2 < control.Length; i += 2)
        {
            var p0 = control[i];
            var p1 = control[i + 1];
            var p2 = control[i + 2];
            AppendCircularArc(dest, p0, p1, p2, segmentsPerArc, includeStart: false);
        }

        return dest;
    }

    /// <summary>
    /// Appends one arc's densified points to dest, sampling the circle at evenly spaced angles from
    /// p0 through p1 to p2.
    /// </summary>
    private static void AppendCircularArc(
        List<NetTopologySuite.Geometries.Coordinate> dest,
        NetTopologySuite.Geometries.Coordinate p0,
        NetTopologySuite.Geometries.Coordinate p1,
        NetTopologySuite.Geometries.Coordinate p2,
        int segments,
        bool includeStart)
    {
        // Collinear or coincident control points have no circumcircle. The arc is then kept as the
        // straight polyline p1, p2, with p0 added first when includeStart is set. A triple that
        // ends where it starts is a full circle.
        if (!TryCircumcircle(p0, p1, p2, out var cx, out var cy, out var r)
            && !TryFullCircle(p0, p1, p2, out cx, out cy, out r))
        {
            if (includeStart)
            {
                dest.Add(Copy(p0));
            }

            dest.Add(Copy(p1));
            dest.Add(Copy(p2));
            return;
        }

        // Angles are measured around the circle centre, in the range Atan2 returns, (−π, π].
        var a0 = Math.Atan2(p0.Y - cy, p0.X - cx);
        var a1 = Math.Atan2(p1.Y - cy, p1.X - cx);
        var a2 = Math.Atan2(p2.Y - cy, p2.X - cx);
        // sweep is signed: positive runs counter-clockwise and negative runs clockwise.
        var sweep = NormalizeSweep(a0, a1, a2);
        if (includeStart)
        {
            dest.Add(Copy(p0));
        }

        // The loop starts at j = 1 so the start point is not generated again; j = segments gives t
        // = 1, the computed end point. Example: with segments 4, a0 0 and sweep π it produces
        // angles π/4, π/2, 3π/4 and π.
        for (var j = 1; j <= segments; j++)
        {
            var t = j / (double)segments;
            var ang = a0 + sweep * t;
            var x = cx + r * Math.Cos(ang);
            var y = cy + r * Math.Sin(ang);
            dest.Add(new NetTopologySuite.Geometries.Coordinate(x, y));
        }
    }

    /// <summary>
    /// Picks the signed angle from a0 to a2 whose path passes a1. If the short way already contains
    /// the middle angle it is used; otherwise the long way around is used, which is the short
    /// difference shifted by one full turn.
    /// </summary>
    private static double NormalizeSweep(double a0, double a1, double a2)
    {
        var diff = NormalizeAngle(a2 - a0);
        var mid = NormalizeAngle(a1 - a0);
        // Example: a0 0, a1 π/2 and a2 π give mid π/2 and diff π, so the sweep is π
        // counter-clockwise.
        if (mid > 0 && diff > 0 && mid < diff)
        {
            return diff;
        }

        if (mid < 0 && diff < 0 && mid > diff)
        {
            return diff;
        }

        // Example: a0 0, a1 −π/2 and a2 π/2 give mid −π/2 and diff π/2; p1 is not on the short
        // path, so the sweep is π/2 − 2π = −3π/2, clockwise through −π/2.
        if (diff > 0)
        {
            return diff - 2 * Math.PI;
        }

        // For a full circle a2 equals a0, so diff is 0 and the sweep is +2π, counter-clockwise.
        return diff + 2 * Math.PI;
    }

    /// <summary>
    /// Brings an angle into (−π, π]. The inputs here are differences of two Atan2 results, so at
    /// most one loop pass runs.
    /// </summary>
    private static double NormalizeAngle(double a)
    {
        while (a <= -Math.PI) a += 2 * Math.PI;
        while (a > Math.PI) a -= 2 * Math.PI;
        return a;
    }

    /// <summary>
    /// Computes the circle through three points with the determinant formula. d is proportional to
    /// the triangle's signed area, so a d near zero means the points are collinear or coincide.
    /// </summary>
    private static bool TryCircumcircle(
        NetTopologySuite.Geometries.Coordinate a,
        NetTopologySuite.Geometries.Coordinate b,
        NetTopologySuite.Geometries.Coordinate c,
        out double cx,
        out double cy,
        out double r)
    {
        var d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(d) < 1e-12)
        {
            cx = cy = r = 0;
            return false;
        }

        var a2 = a.X * a.X + a.Y * a.Y;
        var b2 = b.X * b.X + b.Y * b.Y;
        var c2 = c.X * c.X + c.Y * c.Y;
        // Example: a (0,0), b (1,1) and c (2,0) give d −4, cx 1, cy 0 and r 1.
        cx = (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d;
        cy = (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d;
        var dx = a.X - cx;
        var dy = a.Y - cy;
        r = Math.Sqrt(dx * dx + dy * dy);
        return r > 0;
    }

    /// <summary>
    /// Handles the one degenerate triple that still forms a circle: the start and end coincide and
    /// the middle point differs.
    /// </summary>
    private static bool TryFullCircle(
        NetTopologySuite.Geometries.Coordinate a,
        NetTopologySuite.Geometries.Coordinate b,
        NetTopologySuite.Geometries.Coordinate c,
        out double cx,
        out double cy,
        out double r)
    {
        // With the end equal to the start, the start and middle points are the ends of a diameter.
        cx = (a.X + b.X) / 2;
        cy = (a.Y + b.Y) / 2;
        var dx = a.X - cx;
        var dy = a.Y - cy;
        r = Math.Sqrt(dx * dx + dy * dy);
        // Exact equality is required. A fully coincident triple gives r 0 and is refused, so the
        // caller emits the straight fallback.
        return a.X == c.X && a.Y == c.Y && r > 0;
    }

    /// <summary>
    /// Appends copies of path to dest, optionally dropping its first point so that joined elements
    /// share one vertex.
    /// </summary>
    private static void AppendPath(
        List<NetTopologySuite.Geometries.Coordinate> dest,
        NetTopologySuite.Geometries.Coordinate[] path,
        bool skipFirst)
    {
        for (var i = skipFirst ? 1 : 0; i < path.Length; i++)
        {
            dest.Add(Copy(path[i]));
        }
    }

    /// <summary>
    /// Returns the ring closed. It is returned unchanged if its first and last coordinates match
    /// exactly in X and Y; otherwise a new array is returned with a copy of the first point
    /// appended, so 4 open points become 5. Existing coordinates are shared with the input, and
    /// only the closing point is a new instance.
    /// </summary>
    private static NetTopologySuite.Geometries.Coordinate[] EnsureClosed(NetTopologySuite.Geometries.Coordinate[] coords)
    {
        if (coords.Length >= 2 && coords[0].X == coords[^1].X && coords[0].Y == coords[^1].Y)
        {
            return coords;
        }

        var c = new NetTopologySuite.Geometries.Coordinate[coords.Length + 1];
        Array.Copy(coords, c, coords.Length);
        c[^1] = Copy(coords[0]);
        return c;
    }

    /// <summary>
    /// NetTopologySuite's Coordinate is a mutable class, so a new instance keeps one output
    /// geometry's points from aliasing another's. Only X and Y are carried over.
    /// </summary>
    private static NetTopologySuite.Geometries.Coordinate Copy(NetTopologySuite.Geometries.Coordinate c) =>
        new(c.X, c.Y);
}
