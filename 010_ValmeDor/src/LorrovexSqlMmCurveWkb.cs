/*
 * Builds and structurally checks little-endian WKB for the SQL/MM curve types CircularString,
 * CompoundCurve and CurvePolygon, and accepts LineString as a nested part. Builders either write
 * points directly or join already-encoded child WKBs behind a 9-byte header of byte order, type
 * word and count. Each child is first checked through TryValidateNestedCurveElement. Validation
 * reads each header with TryReadRootType and then runs a per-type body check that returns the
 * offset just past that geometry, so nested elements move a cursor forward by the bytes each one
 * used. TryValidateWkb requires the root type to match the wire type and the geometry to end
 * exactly at the buffer's end.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor;

/// <summary>
/// Full SQL/MM curves; WKB builders + structural validation.
/// </summary>
public static class LorrovexSqlMmCurveWkb
{
    /// <summary>
    /// These codes are compared with the low 8 bits of the type word. ExpectedTypeCode maps no wire
    /// to LineString, so LineString is only accepted as a nested element.
    /// </summary>
    public const uint TypeLineString = 2u;
    public const uint TypeCircularString = 8u;
    public const uint TypeCompoundCurve = 9u;
    public const uint TypeCurvePolygon = 10u;

    /// <summary>Expected ISO WKB primary type code for a curve wire, or <c>0</c> if not a curve wire.</summary>
    public static uint ExpectedTypeCode(ValmeDorType wire) => wire switch
    {
        ValmeDorType.CircularString => TypeCircularString,
        ValmeDorType.CompoundCurve => TypeCompoundCurve,
        ValmeDorType.CurvePolygon => TypeCurvePolygon,
        _ => 0u,
    };

    /// <summary>
    /// Points are written as raw X,Y doubles in little-endian order, with no Z or M, and the result
    /// passes the CircularString body check.
    /// </summary>
    public static Result<byte[]> TryBuildCircularString(ReadOnlySpan<(double X, double Y)> points)
    {
        // Each arc takes three points and consecutive arcs share an endpoint, so valid counts are
        // 3, 5, 7 and so on. Counts of 1, 2 or 4 are rejected here with MDB_ARG, which is the same
        // count rule TryValidateCircularStringBody applies.
        if (points.Length < 3 || (points.Length % 2) == 0)
        {
            return Result.Error<byte[]>(new SimpleError(
                "CircularString requires an odd number of points ≥ 3.",
                "MDB_ARG",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // The header is 1 byte of byte order, 4 bytes of type and 4 bytes of count, giving 9
        // bytes, followed by 16 bytes per point. For 3 points this is 9 + 48 = 57 bytes.
        var bytes = new byte[9 + (points.Length * 16)];
        var span = bytes.AsSpan();
        // Byte order 1 marks little-endian, the only byte order TryReadRootType accepts.
        span[0] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(1), TypeCircularString);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(5), (uint)points.Length);
        var offset = 9;
        for (var i = 0; i < points.Length; i++)
        {
            // Doubles are stored by their bit pattern, so NaN and infinities pass through
            // unchanged.
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset), BitConverter.DoubleToInt64Bits(points[i].X));
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset + 8), BitConverter.DoubleToInt64Bits(points[i].Y));
            offset += 16;
        }

        return Result.Success(bytes);
    }

    /// <summary>
    /// Each element must be a complete LineString or CircularString WKB. Elements are copied byte
    /// for byte after the header without re-encoding, so their order in the list is the order of
    /// segments in the curve.
    /// </summary>
    public static Result<byte[]> TryBuildCompoundCurve(IReadOnlyList<byte[]> elementWkbs)
    {
        // A null list throws, while an empty list, or a null or empty element, returns an error
        // Result instead.
        ArgumentNullException.ThrowIfNull(elementWkbs);
        if (elementWkbs.Count == 0)
        {
            return Result.Error<byte[]>(new SimpleError(
                "CompoundCurve requires at least one curve element.",
                "MDB_ARG",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // The sum starts at 9 for the header and is kept as a long, so many large elements cannot
        // overflow before the size cap is compared.
        var totalLength = 9L;
        foreach (var el in elementWkbs)
        {
            if (el is null || el.Length == 0)
            {
                return Result.Error<byte[]>(new SimpleError(
                    "CompoundCurve element WKB empty.",
                    "MDB_ARG",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null));
            }

            // Elements may not themselves be CompoundCurves, which matches the element types
            // TryValidateCompoundCurveBody accepts. An element with trailing bytes is also
            // rejected here.
            var check = TryValidateNestedCurveElement(el, allowLineString: true, allowCircular: true, allowCompound: false);
            if (check.IsError(out var err))
                return Result.Error<byte[]>(err);

            totalLength += el.Length;
        }

        // The 16 MiB cap is the same one TryValidateWkb applies, so built output always stays
        // within what validation accepts.
        if (totalLength > LorrovexSlabV2Limits.MaxGeometryWkbByteLength)
        {
            return Result.Error<byte[]>(new SimpleError(
                "CompoundCurve WKB too large.",
                "MDB_ROW_SIZE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var bytes = new byte[totalLength];
        var span = bytes.AsSpan();
        span[0] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(1), TypeCompoundCurve);
        // The count is the number of elements, not points, and readers use it to know how many
        // nested headers to walk.
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(5), (uint)elementWkbs.Count);
        var offset = 9;
        foreach (var el in elementWkbs)
        {
            // totalLength already includes every element, so after the last copy the offset equals
            // bytes.Length.
            el.CopyTo(span.Slice(offset));
            offset += el.Length;
        }

        return Result.Success(bytes);
    }

    /// <summary>
    /// Uses the same layout as TryBuildCompoundCurve, but each ring may be a LineString,
    /// CircularString or CompoundCurve WKB, and rings are checked only for structure.
    /// </summary>
    public static Result<byte[]> TryBuildCurvePolygon(IReadOnlyList<byte[]> ringWkbs)
    {
        ArgumentNullException.ThrowIfNull(ringWkbs);
        if (ringWkbs.Count == 0)
        {
            return Result.Error<byte[]>(new SimpleError(
                "CurvePolygon requires at least one ring.",
                "MDB_ARG",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var totalLength = 9L;
        foreach (var ring in ringWkbs)
        {
            if (ring is null || ring.Length == 0)
            {
                return Result.Error<byte[]>(new SimpleError(
                    "CurvePolygon ring WKB empty.",
                    "MDB_ARG",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null));
            }

            // allowCompound is true here, unlike for compound elements, because
            // TryValidateCurvePolygonBody also accepts CompoundCurve rings.
            var check = TryValidateNestedCurveElement(ring, allowLineString: true, allowCircular: true, allowCompound: true);
            if (check.IsError(out var err))
                return Result.Error<byte[]>(err);

            totalLength += ring.Length;
        }

        // Uses the same cap as the compound builder, and exceeding it returns MDB_ROW_SIZE before
        // any array is allocated.
        if (totalLength > LorrovexSlabV2Limits.MaxGeometryWkbByteLength)
        {
            return Result.Error<byte[]>(new SimpleError(
                "CurvePolygon WKB too large.",
                "MDB_ROW_SIZE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var bytes = new byte[totalLength];
        var span = bytes.AsSpan();
        span[0] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(1), TypeCurvePolygon);
        // The count is the number of rings, and each ring follows as a complete nested WKB.
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(5), (uint)ringWkbs.Count);
        var offset = 9;
        foreach (var ring in ringWkbs)
        {
            ring.CopyTo(span.Slice(offset));
            offset += ring.Length;
        }

        return Result.Success(bytes);
    }

    /// <summary>Structural validation: envelope + root type must match wire; nested rings must be curves.</summary>
    public static Result TryValidateWkb(ValmeDorType wire, ReadOnlySpan<byte> wkb)
    {
        // Wires other than the three curve types map to 0 and are refused before any byte is read.
        var expected = ExpectedTypeCode(wire);
        if (expected == 0u)
        {
            return Result.Error(new SimpleError(
                "Not a SQL/MM curve wire type.",
                "MDB_WIRE_UNSUPPORTED",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // The cap is checked on the raw length first, so oversized input is refused without being
        // walked.
        if (wkb.Length > LorrovexSlabV2Limits.MaxGeometryWkbByteLength)
        {
            return Result.Error(new SimpleError(
                "Curve WKB too large.",
                "MDB_ROW_SIZE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var headerResult = TryReadRootType(wkb);
        if (!headerResult.IsSuccess(out var header, out var headerErr))
            return Result.Error(headerErr);

        // Only the low 8 bits are compared. For example, a root LineString (2) under the
        // CircularString wire fails here with MDB_ENCODE.
        if (header.TypeCode != expected)
        {
            return Result.Error(new SimpleError(
                $"WKB type {header.TypeCode} does not match wire {wire} (expected {expected}).",
                "MDB_ENCODE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // Each body check starts after the 5-byte header and returns the offset where the geometry
        // ends. The default arm cannot be reached after the ExpectedTypeCode check, but it keeps
        // the switch total.
        var bodyResult = wire switch
        {
            ValmeDorType.CircularString => TryValidateCircularStringBody(wkb, header.Offset),
            ValmeDorType.CompoundCurve => TryValidateCompoundCurveBody(wkb, header.Offset),
            ValmeDorType.CurvePolygon => TryValidateCurvePolygonBody(wkb, header.Offset),
            _ => Result.Error<int>(new SimpleError(
                "Not a curve wire.",
                "MDB_WIRE_UNSUPPORTED",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null)),
        };

        if (!bodyResult.IsSuccess(out var endOffset, out var err))
            return Result.Error(err);

        // This rejects a valid geometry followed by extra bytes. For example, a 57-byte
        // CircularString in a 60-byte buffer returns 57 and fails here.
        if (endOffset != wkb.Length)
        {
            return Result.Error(new SimpleError(
                "Curve WKB has trailing bytes.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        return Result.Success();
    }

    /// <summary>
    /// Reads only the header of the geometry starting at wkb[0]. The returned Offset is always 5,
    /// the position of the count field relative to that start.
    /// </summary>
    internal static Result<(uint TypeCode, int Offset)> TryReadRootType(ReadOnlySpan<byte> wkb)
    {
        // Fewer than 5 bytes cannot hold both the byte order and the type word.
        if (wkb.Length < 5)
        {
            return Result.Error<(uint, int)>(new SimpleError(
                "Curve WKB truncated.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var byteOrder = wkb[0];
        if (byteOrder != 1)
        {
            return Result.Error<(uint, int)>(new SimpleError(
                "Curve WKB must be little-endian (byte order 1).",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // The mask drops any higher bits of the type word, so for example 0x20000008 reads as 8.
        var typeWord = BinaryPrimitives.ReadUInt32LittleEndian(wkb.Slice(1));
        var typeCode = typeWord & 0xffu;
        return Result.Success((typeCode, 5));
    }

    /// <summary>
    /// The returned end is measured from the start of wkb, which is the same base as offset.
    /// </summary>
    internal static Result<int> TryValidateCircularStringBody(ReadOnlySpan<byte> wkb, int offset)
    {
        if (wkb.Length < offset + 4)
        {
            return Result.Error<int>(new SimpleError(
                "CircularString truncated.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // Counts above int.MaxValue wrap to a negative value and are refused by the range check
        // below.
        var pointCount = unchecked((int)BinaryPrimitives.ReadUInt32LittleEndian(wkb.Slice(offset)));
        if (pointCount < 3 || (pointCount % 2) == 0)
        {
            return Result.Error<int>(new SimpleError(
                "CircularString point count must be odd and ≥ 3.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // The end is computed as a long so a large count cannot overflow. At offset 5 with 3
        // points it is 5 + 4 + 48 = 57. Once end is known not to exceed wkb.Length, the later cast
        // back to int is in range.
        var end = offset + 4L + ((long)pointCount * 16L);
        if (wkb.Length < end)
        {
            return Result.Error<int>(new SimpleError(
                "CircularString points truncated.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        return Result.Success((int)end);
    }

    /// <summary>
    /// Works like the CircularString check but needs at least 2 points and has no odd-count rule;
    /// each point still takes 16 bytes.
    /// </summary>
    internal static Result<int> TryValidateLineStringBody(ReadOnlySpan<byte> wkb, int offset)
    {
        if (wkb.Length < offset + 4)
        {
            return Result.Error<int>(new SimpleError(
                "LineString truncated.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var pointCount = unchecked((int)BinaryPrimitives.ReadUInt32LittleEndian(wkb.Slice(offset)));
        // This check also rejects counts above int.MaxValue, because those wrap to negative
        // values.
        if (pointCount < 2)
        {
            return Result.Error<int>(new SimpleError(
                "LineString requires ≥ 2 points.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var end = offset + 4L + ((long)pointCount * 16L);
        if (wkb.Length < end)
        {
            return Result.Error<int>(new SimpleError(
                "LineString points truncated.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        return Result.Success((int)end);
    }

    /// <summary>
    /// Walks elementCount nested headers in turn. Each nested check runs on a slice that begins at
    /// the cursor, so the end it returns is the element's length, which moves the cursor forward.
    /// </summary>
    internal static Result<int> TryValidateCompoundCurveBody(ReadOnlySpan<byte> wkb, int offset)
    {
        if (wkb.Length < offset + 4)
        {
            return Result.Error<int>(new SimpleError(
                "CompoundCurve truncated.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var elementCount = unchecked((int)BinaryPrimitives.ReadUInt32LittleEndian(wkb.Slice(offset)));
        if (elementCount < 1)
        {
            return Result.Error<int>(new SimpleError(
                "CompoundCurve requires ≥ 1 element.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // cursor is measured from the start of wkb and begins just after the 4-byte count.
        var cursor = offset + 4;
        for (var i = 0; i < elementCount; i++)
        {
            // Stops when the declared count is larger than the number of elements present. A
            // partial header is caught by TryReadRootType's 5-byte check.
            if (cursor >= wkb.Length)
            {
                return Result.Error<int>(new SimpleError(
                    "CompoundCurve element truncated.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null));
            }

            var elementHeader = TryReadRootType(wkb.Slice(cursor));
            if (!elementHeader.IsSuccess(out var hdr, out var hdrErr))
                return Result.Error<int>(hdrErr);

            // Only LineString and CircularString elements are accepted, so a nested CompoundCurve
            // or any other type is an error.
            var elementEnd = hdr.TypeCode switch
            {
                TypeLineString => TryValidateLineStringBody(wkb.Slice(cursor), hdr.Offset),
                TypeCircularString => TryValidateCircularStringBody(wkb.Slice(cursor), hdr.Offset),
                _ => Result.Error<int>(new SimpleError(
                    $"CompoundCurve element type {hdr.TypeCode} must be LineString or CircularString.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null)),
            };

            if (!elementEnd.IsSuccess(out var endOffset, out var err))
                return Result.Error<int>(err);

            // For example, two 2-point LineString elements take 41 bytes each, so starting at
            // offset 5 the cursor moves 9 → 50 → 91, and 91 is returned.
            cursor += endOffset;
        }

        return Result.Success(cursor);
    }

    /// <summary>
    /// Walks rings the same way TryValidateCompoundCurveBody walks elements, except that rings may
    /// also be CompoundCurves, whose own elements are then walked one level deeper.
    /// </summary>
    internal static Result<int> TryValidateCurvePolygonBody(ReadOnlySpan<byte> wkb, int offset)
    {
        if (wkb.Length < offset + 4)
        {
            return Result.Error<int>(new SimpleError(
                "CurvePolygon truncated.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        // Counts that wrap to negative values fail the at-least-one check below.
        var ringCount = unchecked((int)BinaryPrimitives.ReadUInt32LittleEndian(wkb.Slice(offset)));
        if (ringCount < 1)
        {
            return Result.Error<int>(new SimpleError(
                "CurvePolygon requires ≥ 1 ring.",
                "MDB_ROW_PARSE",
                ErrorSeverity.Error,
                innerError: null,
                metadata: null));
        }

        var cursor = offset + 4;
        for (var i = 0; i < ringCount; i++)
        {
            if (cursor >= wkb.Length)
            {
                return Result.Error<int>(new SimpleError(
                    "CurvePolygon ring truncated.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null));
            }

            var ringHeader = TryReadRootType(wkb.Slice(cursor));
            if (!ringHeader.IsSuccess(out var hdr, out var hdrErr))
                return Result.Error<int>(hdrErr);

            var ringEnd = hdr.TypeCode switch
            {
                TypeLineString => TryValidateLineStringBody(wkb.Slice(cursor), hdr.Offset),
                TypeCircularString => TryValidateCircularStringBody(wkb.Slice(cursor), hdr.Offset),
                TypeCompoundCurve => TryValidateCompoundCurveBody(wkb.Slice(cursor), hdr.Offset),
                _ => Result.Error<int>(new SimpleError(
                    $"CurvePolygon ring type {hdr.TypeCode} unsupported.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null)),
            };

            if (!ringEnd.IsSuccess(out var endOffset, out var err))
                return Result.Error<int>(err);

            // Adds the ring's length, because the ring was checked on a slice starting at cursor.
            cursor += endOffset;
        }

        return Result.Success(cursor);
    }

    /// <summary>
    /// Checks one standalone child WKB for the builders. The flags choose which root types are
    /// accepted, and a type whose flag is false falls through to the unsupported-type error. The
    /// child must end exactly at the end of its array, so a child with trailing bytes is never
    /// joined into a parent.
    /// </summary>
    private static Result TryValidateNestedCurveElement(
      ReadOnlySpan<byte> wkb,
      bool allowLineString,
      bool allowCircular,
      bool allowCompound)
    {
        var header = TryReadRootType(wkb);
        if (!header.IsSuccess(out var h, out var err))
            return Result.Error(err);

        if (h.TypeCode == TypeLineString && allowLineString)
        {
            var end = TryValidateLineStringBody(wkb, h.Offset);
            if (!end.IsSuccess(out var endOff, out var endErr))
                return Result.Error(endErr);

            return endOff == wkb.Length
                ? Result.Success()
                : Result.Error(new SimpleError(
                    "Nested LineString trailing bytes.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null));
        }

        if (h.TypeCode == TypeCircularString && allowCircular)
        {
            var end = TryValidateCircularStringBody(wkb, h.Offset);
            if (!end.IsSuccess(out var endOff, out var endErr))
                return Result.Error(endErr);

            return endOff == wkb.Length
                ? Result.Success()
                : Result.Error(new SimpleError(
                    "Nested CircularString trailing bytes.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null));
        }

        if (h.TypeCode == TypeCompoundCurve && allowCompound)
        {
            var end = TryValidateCompoundCurveBody(wkb, h.Offset);
            if (!end.IsSuccess(out var endOff, out var endErr))
                return Result.Error(endErr);

            return endOff == wkb.Length
                ? Result.Success()
                : Result.Error(new SimpleError(
                    "Nested CompoundCurve trailing bytes.",
                    "MDB_ROW_PARSE",
                    ErrorSeverity.Error,
                    innerError: null,
                    metadata: null));
        }

        // Reached both for known types whose flag is false and for unknown types, and both report
        // MDB_ENCODE.
        return Result.Error(new SimpleError(
            $"Unsupported nested curve element type {h.TypeCode}.",
            "MDB_ENCODE",
            ErrorSeverity.Error,
            innerError: null,
            metadata: null));
    }
}
