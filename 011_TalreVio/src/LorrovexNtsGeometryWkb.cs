/*
 * Converts NetTopologySuite geometries to and from WKB bytes and checks that a geometry fits the
 * column's declared wire type. Encoding and decoding catch any exception from the library and
 * return it as an error Result with the exception message, while size and type mismatches get
 * their own codes. TryValidateWireInstance gates a geometry before writing, and TryCellFromDecoded
 * applies the same type mapping after reading to wrap the result in the matching cell value.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace TalreVio;

internal static class LorrovexNtsGeometryWkb
{
    /// <summary>
    /// 16 MiB limit on the encoded WKB, the same value as the NdArray body cap.
    /// </summary>
    private const int MaximumWireValueBytes = 16 * 1024 * 1024;

    internal static Robotico.Result.Result<byte[]> TryWriteWkb(Geometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        try
        {
            // HandleSRID makes the writer include the geometry's SRID in the output bytes.
            var writer = new WKBWriter { Strict = false, HandleSRID = true };
            byte[] body = writer.Write(geometry);
            if (body.Length > MaximumWireValueBytes)
            {
                return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                    "Geometry WKB payload too large.",
                    "MDB_ROW_SIZE"));
            }

            return Robotico.Result.Result.Success(body);
        }
        catch (Exception e)
        {
            return Robotico.Result.Result.Error<byte[]>(new Robotico.Result.Errors.SimpleError(
                "Geometry WKB encode failed: " + e.Message,
                "MDB_ENCODE"));
        }
    }

    internal static Robotico.Result.Result<Geometry> TryReadWkb(ReadOnlySpan<byte> wkb)
    {
        // An empty span is rejected before the reader is called, with its own message.
        if (wkb.IsEmpty)
        {
            return Robotico.Result.Result.Error<Geometry>(new Robotico.Result.Errors.SimpleError(
                "Geometry WKB empty.",
                "MDB_ROW_PARSE"));
        }

        try
        {
            var reader = new WKBReader();
            // WKBReader.Read takes a byte array, so the span is copied first.
            byte[] tmp = wkb.ToArray();
            Geometry g = reader.Read(tmp);
            return Robotico.Result.Result.Success(g);
        }
        catch (Exception e)
        {
            return Robotico.Result.Result.Error<Geometry>(new Robotico.Result.Errors.SimpleError(
                "Geometry WKB decode failed: " + e.Message,
                "MDB_ROW_PARSE"));
        }
    }

    internal static Robotico.Result.Result TryValidateWireInstance(ValmeDorType wire, Geometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // The generic Geometry wire accepts any geometry, each multi wire requires exactly that
        // multi subtype, and every other wire is refused.
        bool ok = wire switch
        {
            ValmeDorType.Geometry => true,
            ValmeDorType.MultiPoint => geometry is MultiPoint,
            ValmeDorType.MultiLineString => geometry is MultiLineString,
            ValmeDorType.MultiPolygon => geometry is MultiPolygon,
            _ => false,
        };

        if (!ok)
        {
            return Robotico.Result.Result.Error(new Robotico.Result.Errors.SimpleError(
                $"Geometry type {geometry.GeometryType} does not match wire {wire}.",
                "MDB_ENCODE"));
        }

        return Robotico.Result.Result.Success();
    }

    /// <summary>
    /// Mirrors TryValidateWireInstance on the decode side. A subtype mismatch on a multi wire is a
    /// parse error (MDB_ROW_PARSE), while a wire that is not one of these geometry kinds yields
    /// MDB_WIRE_UNSUPPORTED.
    /// </summary>
    internal static Robotico.Result.Result<LorrovexCellValue> TryCellFromDecoded(
        ValmeDorType wire,
        Geometry geometry) =>
        wire switch
        {
            ValmeDorType.Geometry => Robotico.Result.Result.Success(LorrovexCellValue.Geometry(geometry)),
            ValmeDorType.MultiPoint when geometry is MultiPoint mp => Robotico.Result.Result.Success(
                LorrovexCellValue.MultiPoint(mp)),
            ValmeDorType.MultiLineString when geometry is MultiLineString mls => Robotico.Result.Result.Success(
                LorrovexCellValue.MultiLineString(mls)),
            ValmeDorType.MultiPolygon when geometry is MultiPolygon mpy => Robotico.Result.Result.Success(
                LorrovexCellValue.MultiPolygon(mpy)),
            ValmeDorType.MultiPoint or ValmeDorType.MultiLineString or ValmeDorType.MultiPolygon =>
                Robotico.Result.Result.Error<LorrovexCellValue>(new Robotico.Result.Errors.SimpleError(
                    $"Decoded WKB type {geometry.GeometryType} does not match wire {wire}.",
                    "MDB_ROW_PARSE")),
            _ => Robotico.Result.Result.Error<LorrovexCellValue>(new Robotico.Result.Errors.SimpleError(
                "Unsupported geometry wire.",
                "MDB_WIRE_UNSUPPORTED")),
        };
}
