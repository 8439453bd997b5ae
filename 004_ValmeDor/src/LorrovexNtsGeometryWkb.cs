/*
 * Encodes NTS geometries to WKB and decodes them back, reporting failures as Result errors instead
 * of letting exceptions escape. TryCellFromDecoded chains three steps: check the runtime type
 * against the wire, write WKB, then have LorrovexCellValue.TryGeometryFromWkb build the cell. It
 * stops at the first error. The error codes separate encoding problems (MDB_ENCODE, MDB_ROW_SIZE)
 * from unreadable payloads (MDB_ROW_PARSE).
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace ValmeDor;

/// <summary>Explicit WKB encode/decode for wire 36/38–40; instance type must match <see cref="ValmeDorType"/>.</summary>
public static class LorrovexNtsGeometryWkb
{
    public static Result<byte[]> TryWriteWkb(Geometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        try
        {
            // HandleSRID makes the writer put the geometry's SRID into the bytes, so the SRID
            // survives a round trip through TryReadWkb.
            var writer = new WKBWriter { Strict = false, HandleSRID = true };
            byte[] bytes = writer.Write(geometry);
            // The 16 MiB limit is checked after encoding, so an oversized shape is fully written
            // before being rejected.
            if (bytes.Length > LorrovexSlabV2Limits.MaxGeometryWkbByteLength)
            {
                return Result.Error<byte[]>(new SimpleError(
                    "Geometry WKB payload too large.",
                    "MDB_ROW_SIZE",
                    ErrorSeverity.Error));
            }

            return Result.Success(bytes);
        }
        catch (Exception ex)
        {
            // Any writer exception becomes an MDB_ENCODE error, with the exception message
            // appended to the text.
            return Result.Error<byte[]>(new SimpleError("Geometry WKB encode failed: " + ex.Message, "MDB_ENCODE", ErrorSeverity.Error));
        }
    }

    public static Result<Geometry> TryReadWkb(ReadOnlySpan<byte> wkb)
    {
        // An empty span is caught before a reader is created, so it gets its own message instead
        // of a reader exception.
        if (wkb.IsEmpty)
        {
            return Result.Error<Geometry>(new SimpleError("Geometry WKB empty.", "MDB_ROW_PARSE", ErrorSeverity.Error));
        }

        try
        {
            var reader = new WKBReader();
            // ToArray copies the span because Read is given a byte array; a malformed payload
            // throws inside and is reported as MDB_ROW_PARSE.
            Geometry g = reader.Read(wkb.ToArray());
            return Result.Success(g);
        }
        catch (Exception ex)
        {
            return Result.Error<Geometry>(new SimpleError("Geometry WKB decode failed: " + ex.Message, "MDB_ROW_PARSE", ErrorSeverity.Error));
        }
    }

    /// <summary>Checks that <paramref name="geometry"/> matches the declared wire (36, 38–40).</summary>
    public static Result TryValidateWireInstance(ValmeDorType wire, Geometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // Geometry accepts any instance, and the three multi wires need the matching runtime
        // subtype. Every other wire, including the curve wires, is refused; a Polygon offered
        // under MultiPolygon fails with a message naming both.
        bool ok = wire switch
        {
            ValmeDorType.Geometry => true,
            ValmeDorType.MultiPoint => geometry is MultiPoint,
            ValmeDorType.MultiLineString => geometry is MultiLineString,
            ValmeDorType.MultiPolygon => geometry is MultiPolygon,
            _ => false
        };
        if (!ok)
        {
            return Result.Error(new SimpleError(
                $"Geometry type {geometry.GeometryType} does not match wire {wire}.",
                "MDB_ENCODE",
                ErrorSeverity.Error));
        }

        return Result.Success();
    }

    public static Result<LorrovexCellValue> TryCellFromDecoded(ValmeDorType wire, Geometry geometry)
    {
        // The type check runs first, so a mismatched geometry is rejected without being encoded.
        Result instanceOk = TryValidateWireInstance(wire, geometry);
        if (instanceOk.IsError(out IError? ie))
        {
            return Result.Error<LorrovexCellValue>(ie);
        }

        Result<byte[]> wkbR = TryWriteWkb(geometry);
        if (!wkbR.IsSuccess(out byte[]? wkb, out var e1))
        {
            return Result.Error<LorrovexCellValue>(e1);
        }

        // Building and checking the cell is left to TryGeometryFromWkb, and its error is returned
        // unchanged.
        return LorrovexCellValue.TryGeometryFromWkb(wire, wkb);
    }
}
